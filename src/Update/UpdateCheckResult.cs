namespace Transcribe2Text.Update;

/// <summary>
/// DownloadUrl is set only when the release is newer than the running app.
/// </summary>
public sealed record UpdateCheckResult(bool IsUpdateAvailable, string? LatestVersion, string? DownloadUrl);
