/*
 * Runs the startup screen. It creates the cache folder, sets the static model path, and checks
 * license state and updates. It then either stays on the page or forces a full load of the license
 * page. From here the user can download the Whisper model or open an offered update. Model
 * readiness depends only on the file reaching a minimum size. That size check drives the Continue
 * button, the download button and the message shown after a download.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.Maui.Storage;
using Transcribe2Text.Services.Licensing;
using Transcribe2Text.Update;

namespace Transcribe2Text.Components.Pages;

[Route("/")]
[Layout(typeof(Layout.StartupLayout))]
public partial class Startup
{
    private const string WhisperModelUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-small.en.bin";
    /// <summary>
    /// A model file shorter than this counts as missing or partial, whatever server it came from.
    /// </summary>
    private const long MinimumWhisperModelBytes = 450_000_000L;

    /// <summary>
    /// These stay at their defaults until OnInitializedAsync assigns them, and being static they
    /// keep their values after the page is gone.
    /// </summary>
    public static string CacheFolder { get; private set; } = default!;
    public static string WhisperModelPath { get; private set; } = default!;

    [Inject]
    private IUpdateService UpdateService { get; set; } = default!;

    [Inject]
    private ILicenseService LicenseService { get; set; } = default!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    private string statusMessage = "Checking available downloads...";
    private bool isDownloading;
    private bool isOpeningUpdate;
    private bool isContinuing;
    private UpdateCheckResult? availableUpdate;
    private string? updateActionError;

    protected override async Task OnInitializedAsync()
    {
        // The paths are set before the try block, so they exist even if the license or update
        // check throws.
        CacheFolder = Path.Combine(FileSystem.CacheDirectory, Constants.DataFolder);
        if (!Directory.Exists(CacheFolder))
        {
            Directory.CreateDirectory(CacheFolder);
        }

        WhisperModelPath = Path.Combine(CacheFolder, Constants.WhisperModel);

        try
        {
            var licenseState = await LicenseService.GetLocalStateAsync();
            // If either call throws, the navigation decision is skipped and the page stays,
            // showing the error text.
            availableUpdate = await UpdateService.CheckForNewVersionAsync();

            var whisperReady = IsWhisperModelReady();
            var licensed = licenseState.IsAuthorizedForCurrentVersion;

            // The page stays if any one of three holds: the model is ready, the app is licensed,
            // or an update URL exists. With no model file, no license and no update URL, the user
            // is redirected.
            if (whisperReady || licensed || !string.IsNullOrWhiteSpace(availableUpdate?.DownloadUrl))
            {
                statusMessage = GetStatusMessage(whisperReady);
            }
            else
            {
                // forceLoad true makes this a full page load rather than in-app routing.
                NavigationManager.NavigateTo(Constants.LicenseUrl, true);
                return;
            }
        }
        catch (Exception ex)
        {
            statusMessage = $"Unable to check available downloads.{Environment.NewLine}{ex.Message}";
        }
    }

    private bool ShouldShowWhisperDownloadButton()
    {
        // While an update download is offered, the model download button is hidden.
        return !IsWhisperModelReady() && !HasPendingUpdateDownload();
    }

    private bool HasPendingUpdateDownload()
    {
        return !string.IsNullOrWhiteSpace(availableUpdate?.DownloadUrl);
    }

    private bool CanContinue()
    {
        // isContinuing is never reset, so after Continue is pressed the button stays disabled and
        // cannot trigger a second navigation.
        if (isDownloading || isOpeningUpdate || isContinuing)
        {
            return false;
        }
        return IsWhisperModelReady();
    }

    private void Continue()
    {
        isContinuing = true;
        NavigationManager.NavigateTo(Constants.MainWindowUrl);
    }

    private async Task DownloadAsync()
    {
        isDownloading = true;
        statusMessage = $"Downloading Whisper model (~466 MB){Environment.NewLine}It may take a few minutes...";

        try
        {
            // TRANSCRIBE2TEXT_WHISPER_MODEL_URL can point the download at another server.
            await DownloadModelAsync(Environment.GetEnvironmentVariable("TRANSCRIBE2TEXT_WHISPER_MODEL_URL") ?? WhisperModelUrl, WhisperModelPath);
            // Re-checking the size tells a complete file from a short one. A stream that ended
            // below 450,000,000 bytes produces the "incomplete" message.
            statusMessage = IsWhisperModelReady()
                ? "Whisper download complete."
                : "Whisper download finished, but the model file is still incomplete. Please run the download again.";
        }
        catch (Exception ex)
        {
            statusMessage = $"Check internet connection and try again{Environment.NewLine}{ex.Message}";
        }
        finally
        {
            isDownloading = false;
        }
    }

    private async Task InstallUpdateAsync()
    {
        // Returns without changing any state when there is no update or its DownloadUrl is null or
        // empty.
        if (availableUpdate is not { DownloadUrl: not null and not "" })
        {
            return;
        }

        isOpeningUpdate = true;
        updateActionError = null;
        statusMessage = "Opening the update download in your browser...";

        try
        {
            await UpdateService.StartDownloadAsync(availableUpdate);
            // Only after the service call returns is the license page loaded in full; a throw
            // keeps the user here with the error.
            NavigationManager.NavigateTo(Constants.LicenseUrl, true);
        }
        catch (Exception ex)
        {
            updateActionError = ex.Message;
            statusMessage = string.IsNullOrWhiteSpace(ex.Message)
                ? "Unable to open the update download."
                : $"Unable to open the update download.{Environment.NewLine}{ex.Message}";
        }
        finally
        {
            isOpeningUpdate = false;
        }
    }

    private async Task DownloadModelAsync(string url, string destinationPath)
    {
        // Each download uses a new client with a 30-minute timeout.
        using var http = new HttpClient()
        {
            Timeout = TimeSpan.FromMinutes(30)
        };

        // Check remote size first
        using (var head = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, url)))
        {
            // A failed HEAD request throws before the destination file is touched.
            head.EnsureSuccessStatusCode();
            // The download is skipped only if this header exists, parses as a long and exactly
            // equals the local file's length. For example, a header of 487601967 and a local file
            // of that length returns early. A missing header or any length mismatch falls through
            // to a full download.
            if (head.Headers.TryGetValues("X-Linked-Size", out var vals))
            {
                if (long.TryParse(vals.FirstOrDefault(), out var remoteSize))
                {
                    // if local file exists check size
                    if (File.Exists(destinationPath))
                    {
                        var fi = new FileInfo(destinationPath);
                        if (fi.Length == remoteSize)
                        {
                            // already have full file
                            return;
                        }
                    }
                }
            }
        }

        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        var total = response.Content.Headers.ContentLength;

        using var remoteStream = await response.Content.ReadAsStreamAsync();
        // FileMode.Create truncates any existing file, so a partial file is rewritten from the
        // start, not resumed. An interrupted download leaves a short file that IsWhisperModelReady
        // rejects.
        using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);

        var buffer = new byte[81920];
        long totalRead = 0;
        int read;

        while ((read = await remoteStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            await fileStream.WriteAsync(buffer, 0, read);
            totalRead += read;

            if (total.HasValue)
            {
                // For example, 233,000,000 of 466,000,000 bytes shows 50. The cast truncates, so
                // 99.9% shows as 99.
                var percent = (int)((double)totalRead / total.Value * 100);
                statusMessage = $"Downloading Whisper model... {percent}%";
            }
            else
            {
                // No content-length header: still update status with bytes read
                statusMessage = $"Downloading Whisper model... {totalRead / 1_000_000} MB";
            }

            // InvokeAsync runs the re-render on the component's dispatcher, so progress refreshes
            // after every chunk of up to 81,920 bytes.
            await InvokeAsync(StateHasChanged);
        }
    }

    private string GetStatusMessage(bool whisperReady)
    {
        // An available update takes priority over model readiness in the message.
        if (availableUpdate?.IsUpdateAvailable == true)
        {
            return $"A new version is available: v{availableUpdate.LatestVersion}.";
        }

        return whisperReady ? "Ready when transcription is needed." : "Select Continue to verify whether the Whisper model is available.";
    }

    private bool IsWhisperModelReady()
    {
        // Exists is checked first so FileInfo.Length is never read for a missing file.
        return File.Exists(WhisperModelPath) && new FileInfo(WhisperModelPath).Length >= MinimumWhisperModelBytes;
    }
}
