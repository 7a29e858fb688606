// Stand-in for CommunityToolkit.Maui (not served here): the builder extensions MauiProgram calls and the file
// saver. The save dialog stand-in writes the file into the folder TRANSCRIBE2TEXT_SAVE_FOLDER names (the user's
// documents folder by default) and reports its path, as the picker does once the user has chosen a place.

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkitCore(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Storage
{
    public sealed record FileSaverResult(string? FilePath, Exception? Exception)
    {
        public bool IsSuccessful => Exception is null;
    }

    public interface IFileSaver
    {
        Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken);
    }

    public sealed class FileSaver : IFileSaver
    {
        public static IFileSaver Default { get; } = new FileSaver();

        public async Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken)
        {
            try
            {
                var folder = Environment.GetEnvironmentVariable("TRANSCRIBE2TEXT_SAVE_FOLDER") is { Length: > 0 } chosen
                    ? chosen
                    : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                var path = Path.Combine(Directory.CreateDirectory(folder).FullName, fileName);
                await using var file = File.Create(path);
                await stream.CopyToAsync(file, cancellationToken);
                return new FileSaverResult(path, null);
            }
            catch (Exception ex)
            {
                return new FileSaverResult(null, ex);
            }
        }
    }
}
