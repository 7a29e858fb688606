namespace Transcribe2Text;

public static class BrowserAudioImportValidator
{
    /// <summary>
    /// The file name alone, without any folder, for logs.
    /// </summary>
    public static string GetSafeFileName(string fileName)
    {
        var name = Path.GetFileName(fileName.Replace('\\', '/'));
        return string.IsNullOrWhiteSpace(name) ? "(unnamed)" : name;
    }
}
