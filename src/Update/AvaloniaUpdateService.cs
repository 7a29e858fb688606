namespace Transcribe2Text.Update;

public interface IUpdateService
{
    Task<UpdateCheckResult> CheckForNewVersionAsync();

    Task StartDownloadAsync(UpdateCheckResult update);
}

public interface IUpdaterArgumentsProvider
{
    Uri GetDownloadUri(UpdateCheckResult update);
}

public interface IUpdaterBootstrapper
{
    Task LaunchAsync(Uri downloadUri);
}

/// <summary>
/// The update download address, checked to be an absolute web address before anything opens it.
/// </summary>
public sealed class DefaultUpdaterArgumentsProvider : IUpdaterArgumentsProvider
{
    public Uri GetDownloadUri(UpdateCheckResult update)
    {
        if (!Uri.TryCreate(update.DownloadUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            throw new InvalidOperationException("The update has no valid download address.");

        return uri;
    }
}

/// <summary>
/// Hands the download to the system browser; the installer is run by the user from there.
/// </summary>
public sealed class UpdaterBootstrapper : IUpdaterBootstrapper
{
    public async Task LaunchAsync(Uri downloadUri)
    {
        if (!await Launcher.Default.OpenAsync(downloadUri))
            throw new InvalidOperationException("No browser could open the update download.");
    }
}

/// <summary>
/// Compares the latest release with the running app's version; only a newer one is offered.
/// </summary>
public sealed class AvaloniaUpdateService(
    IReleaseManager releaseManager,
    IUpdaterArgumentsProvider argumentsProvider,
    IUpdaterBootstrapper bootstrapper,
    ReleaseManagerOptions options) : IUpdateService
{
    public async Task<UpdateCheckResult> CheckForNewVersionAsync()
    {
        var release = await releaseManager.GetLatestReleaseAsync();
        var latest = release?.TagName.TrimStart('v', 'V');
        if (release is null || !Version.TryParse(latest, out var latestVersion) || latestVersion <= AppInfo.Current.Version)
            return new UpdateCheckResult(false, latest, null);

        var asset = release.Assets.FirstOrDefault(a => a.Name == options.UpdateFileName)
            ?? release.Assets.FirstOrDefault(a => a.Name.Contains(options.AssetName, StringComparison.OrdinalIgnoreCase));
        return new UpdateCheckResult(true, latest, asset?.BrowserDownloadUrl);
    }

    public Task StartDownloadAsync(UpdateCheckResult update) => bootstrapper.LaunchAsync(argumentsProvider.GetDownloadUri(update));
}
