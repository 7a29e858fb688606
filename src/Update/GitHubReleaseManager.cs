using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Transcribe2Text.Update;

public interface IReleaseManager
{
    Task<GitHubRelease?> GetLatestReleaseAsync();
}

public sealed record GitHubRelease(
    [property: JsonPropertyName("tag_name")] string TagName,
    [property: JsonPropertyName("assets")] IReadOnlyList<GitHubReleaseAsset> Assets);

public sealed record GitHubReleaseAsset(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("browser_download_url")] string BrowserDownloadUrl);

/// <summary>
/// Reads the latest release of the options' repository from the GitHub releases API. The
/// TRANSCRIBE2TEXT_GITHUB_API_URL setting points it at another server that speaks the same API.
/// </summary>
public sealed class GitHubReleaseManager(ReleaseManagerOptions options) : IReleaseManager
{
    private const string DefaultApiUrl = "https://api.github.com";

    public async Task<GitHubRelease?> GetLatestReleaseAsync()
    {
        // "https://github.com/owner/repo" -> "/repos/owner/repo/releases/latest"
        var repository = new Uri(options.GitHubRepositoryUrl).AbsolutePath.Trim('/');
        var apiUrl = Environment.GetEnvironmentVariable("TRANSCRIBE2TEXT_GITHUB_API_URL") ?? DefaultApiUrl;

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // GitHub refuses requests without a User-Agent.
        http.DefaultRequestHeaders.UserAgent.ParseAdd(options.AppName);
        var release = await http.GetFromJsonAsync<GitHubRelease>($"{apiUrl.TrimEnd('/')}/repos/{repository}/releases/latest");
        options.TraceSource?.TraceEvent(TraceEventType.Information, 0, "Latest release: {0}", release?.TagName);
        return release;
    }
}
