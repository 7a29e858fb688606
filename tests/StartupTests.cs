using Bunit;
using Transcribe2Text.Components.Pages;

namespace Transcribe2Text.Tests;

public class StartupTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public void WithNoModelNoLicenceAndNoUpdateTheAppGoesToTheLicenceScreen()
    {
        TestApp.Reset();
        // Release 1.0.0 is not offered as an update. With no model and no licence, Startup moves
        // on to /license.
        using var servers = TestApp.StartServers(release: "1.0.0");
        using var context = TestApp.CreateContext();

        var page = context.Render<Startup>();

        page.WaitForAssertion(() => Assert.Equal("/license", TestApp.LastNavigation(context, out _)), Wait);
        TestApp.LastNavigation(context, out var reload);
        // The move to the licence screen is a forced reload.
        Assert.True(reload);
    }

    [Fact]
    public void AFullSizeModelIsReadyAndContinueOpensTranscribe()
    {
        TestApp.Reset();
        using var servers = TestApp.StartServers(release: "0.9.0");
        Directory.CreateDirectory(TestApp.CacheFolder);
        using (var model = File.Create(TestApp.ModelPath))
            model.SetLength(450_000_000);
        using var context = TestApp.CreateContext();

        var page = context.Render<Startup>();
        page.WaitForAssertion(() => Assert.Contains("Ready when transcription is needed.", page.Markup), Wait);
        // An older release, 0.9.0, offers no update.
        Assert.Empty(page.FindAll("#install-update"));
        page.Find("#continue").Click();

        Assert.Equal(Constants.MainWindowUrl, TestApp.LastNavigation(context, out _));
    }

    [Fact]
    public void TheModelDownloadReportsAnIncompleteFileAndAFailingServer()
    {
        TestApp.Reset();
        var files = Directory.CreateTempSubdirectory("t2t-files-").FullName;
        // The served model is only 300,000 bytes, so the download finishes short.
        File.WriteAllBytes(Path.Combine(files, Constants.WhisperModel), new byte[300_000]);
        using var servers = TestApp.StartServers(release: null, files);
        using var context = TestApp.CreateContext();

        // The release server answers 404, so the check fails and the screen offers the download.
        var page = context.Render<Startup>();
        page.WaitForAssertion(() => Assert.Contains("Unable to check available downloads.", page.Markup), Wait);
        page.Find("#download-model").Click();
        page.WaitForAssertion(() => Assert.Contains("the model file is still incomplete", page.Markup), Wait);
        // The short file is left at the model path as downloaded.
        Assert.Equal(300_000, new FileInfo(TestApp.ModelPath).Length);

        // With the file gone, /files answers 404 and the download reports a failing server.
        File.Delete(Path.Combine(files, Constants.WhisperModel));
        page.Find("#download-model").Click();
        page.WaitForAssertion(() => Assert.Contains("Check internet connection and try again", page.Markup), Wait);
    }

    [Fact]
    public void ANewerReleaseIsOfferedAndItsDownloadOpensInTheBrowser()
    {
        TestApp.Reset();
        using var servers = TestApp.StartServers(release: "v9.9.9");
        var console = TestApp.CaptureConsole();
        using var context = TestApp.CreateContext();

        var page = context.Render<Startup>();
        page.WaitForAssertion(() => Assert.Contains("A new version is available: v9.9.9.", page.Markup), Wait);
        // While an update is offered, the model download button is not shown.
        Assert.Empty(page.FindAll("#download-model"));
        page.Find("#install-update").Click();

        page.WaitForAssertion(() => Assert.Equal("/license", TestApp.LastNavigation(context, out _)), Wait);
        Assert.Contains($"[launcher] open {servers.Prefixes.Single()}files/{StandInServers.UpdateAssetName}", console.ToString());
    }

    [Fact]
    public void AnUnreachableReleaseServerLeavesTheCheckMessageOnScreen()
    {
        TestApp.Reset();
        // Nothing listens on this port, so the release check fails.
        Environment.SetEnvironmentVariable("TRANSCRIBE2TEXT_GITHUB_API_URL", $"http://127.0.0.1:{TestApp.FreePort()}");
        using var context = TestApp.CreateContext();

        var page = context.Render<Startup>();

        page.WaitForAssertion(() => Assert.Contains("Unable to check available downloads.", page.Markup), Wait);
        // A failed check leaves the user on Startup with no navigation.
        Assert.Null(TestApp.LastNavigation(context, out _));
    }
}
