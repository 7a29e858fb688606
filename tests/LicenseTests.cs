/*
 * Tests the licence rules as the pages and LicenseService apply them: a fresh install starts a
 * trial, an ended trial stops Transcribe and sends the user to /license, and keys are checked
 * locally and then with the licence server. Each test first calls TestApp.Reset and then sets up
 * its own state. That state is shared: the licence file at TestApp.LicensePath, and the
 * process-wide TRANSCRIBE2TEXT_LICENSE_SERVER_URL variable, which some tests point at a free port
 * so that requests to the server fail.
 */
using System.Text.Json;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Transcribe2Text.Components.Pages;
using Transcribe2Text.Services.Licensing;

namespace Transcribe2Text.Tests;

public class LicenseTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Writes the licence file the way the app stores it. The trial starts 14 days before
    /// trialEndsAt, so an end one day ago gives a start 15 days ago. LicensedVersion is "1" only
    /// when a key is given.
    /// </summary>
    private static void StoreLicense(DateTimeOffset trialEndsAt, string? key = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(TestApp.LicensePath)!);
        File.WriteAllText(TestApp.LicensePath, JsonSerializer.Serialize(new { TrialStartedAt = trialEndsAt.AddDays(-14), TrialEndsAt = trialEndsAt, LicenseKey = key, LicensedVersion = key is null ? null : "1" }));
    }

    [Fact]
    public async Task ANewInstallStartsItsTrialAndTranscribeOpens()
    {
        TestApp.Reset();
        using var context = TestApp.CreateContext();

        var page = context.Render<Transcribe>();

        // Reaching the missing-model message shows that the licence check let Transcribe open
        // rather than navigate away.
        page.WaitForAssertion(() => Assert.Contains("O modelo Whisper não foi baixado", page.Markup), Wait);
        Assert.Null(TestApp.LastNavigation(context, out _));
        var licenses = context.Services.GetRequiredService<ILicenseService>();
        var state = await licenses.GetLocalStateAsync();
        Assert.Equal("trial", state.Status);
        // A second call to initialise gives the same end date, so the trial is started only once.
        Assert.Equal(state.TrialEndsAt, (await licenses.EnsureLocalTrialInitializedAsync()).TrialEndsAt);
    }

    [Fact]
    public void AnEndedTrialStopsTranscribeAndOpensTheLicenceScreen()
    {
        TestApp.Reset();
        // The trial ended a day ago and there is no key, so access must be refused.
        StoreLicense(DateTimeOffset.UtcNow.AddDays(-1));
        using var context = TestApp.CreateContext();

        var page = context.Render<Transcribe>();

        page.WaitForAssertion(() => Assert.Equal("/license", TestApp.LastNavigation(context, out _)), Wait);
        Assert.Contains("Seu teste terminou. Para continuar a transcrição, adicione uma licença.", page.Markup);
        // The record button stays disabled as well as the navigation happening.
        Assert.True(page.Find("#record").HasAttribute("disabled"));
    }

    [Fact]
    public void TheLicenceServerRefusesAKeyAndTheUserStays()
    {
        TestApp.Reset();
        using var servers = TestApp.StartServers(release: null);
        using var context = TestApp.CreateContext();
        var page = context.Render<License>();

        page.Find("#license-key").Input("AAAA-BBBB-CCCC");
        page.Find("#activate-license").Click();

        page.WaitForAssertion(() => Assert.Contains("not accepted by the license server", page.Find("p.error").TextContent), Wait);
        Assert.Null(TestApp.LastNavigation(context, out _));
        // A refused key leaves no licence file behind.
        Assert.False(File.Exists(TestApp.LicensePath));
    }

    [Fact]
    public void ABlankKeyIsRejectedWithoutAskingTheServer()
    {
        TestApp.Reset();
        // The server URL is on a free port, so this message can only come from the check on the
        // blank key.
        Environment.SetEnvironmentVariable("TRANSCRIBE2TEXT_LICENSE_SERVER_URL", $"http://127.0.0.1:{TestApp.FreePort()}/license");
        using var context = TestApp.CreateContext();
        var page = context.Render<License>();

        page.Find("#license-key").Input("   ");
        page.Find("#activate-license").Click();

        page.WaitForAssertion(() => Assert.Equal("Enter a license key.", page.Find("p.error").TextContent), Wait);
    }

    [Fact]
    public void ClearDropsTheStoredKeyAndKeepsTheTrial()
    {
        TestApp.Reset();
        var trialEnds = DateTimeOffset.UtcNow.AddDays(3);
        StoreLicense(trialEnds, key: "STORED-KEY");
        using var context = TestApp.CreateContext();
        var page = context.Render<License>();
        page.WaitForAssertion(() => Assert.Contains("licensed", page.Markup), Wait);

        page.Find("#clear-license").Click();

        page.WaitForAssertion(() => Assert.Contains("Stored license cleared.", page.Markup), Wait);
        Assert.Contains("trial", page.Find("dl.license-state").TextContent);
        Assert.DoesNotContain("STORED-KEY", File.ReadAllText(TestApp.LicensePath));
        // The first 19 characters of the round-trip format are the date and time to the second, so
        // the match does not depend on how fractions or the offset are written.
        Assert.Contains(trialEnds.ToString("O")[..19], File.ReadAllText(TestApp.LicensePath));
    }

    [Fact]
    public async Task AStoredKeyIsCheckedWithTheServerAndStandsAsTransientWhenItCannotBeReached()
    {
        TestApp.Reset();
        // A key is stored but the trial has ended, so access rests entirely on the server's answer
        // about the key.
        StoreLicense(DateTimeOffset.UtcNow.AddDays(-1), key: "STORED-KEY");
        var licenses = new LicenseService();
        Environment.SetEnvironmentVariable("TRANSCRIBE2TEXT_LICENSE_SERVER_URL", $"http://127.0.0.1:{TestApp.FreePort()}/license");

        var offline = await licenses.EnsureLocalTrialInitializedAsync();
        // An unreachable server counts as transient, and the stored key keeps access.
        Assert.True(offline.IsTransient);
        Assert.True(licenses.HasValidAccess(offline));

        using var servers = TestApp.StartServers(release: null);
        var refused = await licenses.EnsureLocalTrialInitializedAsync();
        Assert.False(refused.IsTransient);
        Assert.False(refused.IsAuthorizedForCurrentVersion);
        Assert.False(licenses.HasValidAccess(refused));
    }
}
