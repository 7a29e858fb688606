namespace Transcribe2Text;

/// <summary>
/// The app's temporary audio lives under one folder in the cache: uploads (one scoped folder per
/// import), recordings, and the kept copy of the transcribed audio. Only folders under it are
/// ever deleted here.
/// </summary>
public static class TemporaryAudioLifecycle
{
    public static string GetTemporaryAudioDirectory() =>
        Directory.CreateDirectory(Path.Combine(FileSystem.CacheDirectory, Constants.DataFolder, "audio")).FullName;

    public static string GetUploadRootDirectory() => Path.Combine(GetTemporaryAudioDirectory(), "uploads");

    public static string GetRecordingDirectory() =>
        Directory.CreateDirectory(Path.Combine(GetTemporaryAudioDirectory(), "recordings")).FullName;

    public static string GetSessionAudioDirectory() =>
        Directory.CreateDirectory(Path.Combine(GetTemporaryAudioDirectory(), "session")).FullName;

    public static string CreateUploadScopedDirectory() =>
        Directory.CreateDirectory(Path.Combine(GetUploadRootDirectory(), Guid.NewGuid().ToString("N"))).FullName;

    public static void DeleteManagedDirectory(string path)
    {
        var fullPath = Path.GetFullPath(path);
        if (!fullPath.StartsWith(GetTemporaryAudioDirectory() + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !Directory.Exists(fullPath))
            return;

        try
        {
            Directory.Delete(fullPath, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LicenseLog.Warning("Temporary audio folder could not be deleted.", ("exceptionType", ex.GetType().FullName));
        }
    }
}
