/*
 * Tests that the menu commands, raised as static AppMenuCommands events, move the routed app
 * between screens, and that they stop doing so once MainLayout is gone. Also checks that the About
 * page shows a notice load failure, and that the native menu AppDelegate builds on the UIKit stub
 * runs its handlers.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Transcribe2Text.Components;
using UIKit;

namespace Transcribe2Text.Tests;

public class MenuAndAboutTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// An about service that always throws, to reach the page's error path.
    /// </summary>
    private sealed class UnreadableNotice : IAppAboutService
    {
        public Task<string> GetNoticeTextAsync() => throw new FileNotFoundException("THIRD-PARTY-NOTICES.txt is missing.");
    }

    [Fact]
    public void MenuCommandsMoveTheAppToTheirScreensUntilTheLayoutIsGone()
    {
        TestApp.Reset();
        // The releases API sits on a free port, so the update check on Startup fails with its
        // message.
        Environment.SetEnvironmentVariable("TRANSCRIBE2TEXT_GITHUB_API_URL", $"http://127.0.0.1:{TestApp.FreePort()}");
        using var context = TestApp.CreateContext();
        // Navigates before rendering so that Routes starts on the licence screen, inside
        // MainLayout.
        context.Services.GetRequiredService<NavigationManager>().NavigateTo(Constants.LicenseUrl);
        var app = context.Render<Routes>();

        AppMenuCommands.RequestAbout();
        app.WaitForAssertion(() => Assert.Contains("Transcribe2Text uses the following libraries.", app.Markup), Wait);

        AppMenuCommands.RequestLicense();
        app.WaitForAssertion(() => Assert.NotEmpty(app.FindAll("#activate-license")), Wait);

        // The Startup screen has its own layout, so MainLayout is disposed and stops listening.
        AppMenuCommands.RequestUpdateCheck();
        app.WaitForAssertion(() => Assert.Contains("Unable to check available downloads.", app.Markup), Wait);
        AppMenuCommands.RequestAbout();
        // The last navigation is still Startup, so the About request went unheard.
        Assert.Equal(Constants.StartupUrl, TestApp.LastNavigation(context, out _));
    }

    [Fact]
    public void ANoticeThatCannotBeReadShowsTheLoadError()
    {
        using var context = TestApp.CreateContext(services => services.AddSingleton<IAppAboutService>(new UnreadableNotice()));

        var page = context.Render<Components.Pages.About>();

        page.WaitForAssertion(() => Assert.Contains("The notice could not be loaded: THIRD-PARTY-NOTICES.txt is missing.", page.Find("p.error").TextContent), Wait);
    }

    [Fact]
    public void TheNativeMenuOpensSupportAndTheSettingsOpenTheLicence()
    {
        var menuBar = new UIMenuBuilder();
        new AppDelegate().BuildMenu(menuBar);
        var licenseRequests = 0;
        Action onLicense = () => licenseRequests++;
        // The handler is static and shared with other tests, so it is removed in finally.
        AppMenuCommands.LicenseRequested += onLicense;
        var console = TestApp.CaptureConsole();

        try
        {
            // InsertSiblingMenuAfter in the stub places each menu straight after its sibling, so
            // this checks the order of the titles.
            Assert.Equal(["About", "", "File", "Edit", "Window", "Help"], menuBar.Menus.Select(menu => menu.Title));
            // Invokes every action handler once, as clicking each menu item would.
            foreach (var action in menuBar.Actions)
                action.Handler(action);
        }
        finally
        {
            AppMenuCommands.LicenseRequested -= onLicense;
        }

        Assert.Equal(1, licenseRequests);
        // Splitting on the launcher line and subtracting one counts its occurrences: two actions
        // open the support page.
        Assert.Equal(2, console.ToString().Split("[launcher] open https://www.vendor.example/support").Length - 1);
    }
}
