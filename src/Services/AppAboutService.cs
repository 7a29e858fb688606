namespace Transcribe2Text;

public interface IAppAboutService
{
    Task<string> GetNoticeTextAsync();
}

/// <summary>
/// Reads the third-party notice that ships in the app package.
/// </summary>
public sealed class AppAboutService : IAppAboutService
{
    public const string NoticeFileName = "THIRD-PARTY-NOTICES.txt";

    public async Task<string> GetNoticeTextAsync()
    {
        await using var stream = await FileSystem.OpenAppPackageFileAsync(NoticeFileName);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }
}
