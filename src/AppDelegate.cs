using Foundation;
using Microsoft.Maui.ApplicationModel;
using UIKit;

namespace Transcribe2Text;

[Register("AppDelegate")]
public class AppDelegate : Microsoft.Maui.MauiUIApplicationDelegate
{
    private const string SupportUrl = "https://www.vendor.example/support";

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

    [Export("buildMenuWithBuilder:")]
    public override void BuildMenu(IUIMenuBuilder builder)
    {
        // The base call builds the standard menus first, so the removals and insertions below have
        // something to act on.
        base.BuildMenu(builder);

        // Remove Find... (Cmd+F) — not implemented
        builder.RemoveMenu(UIMenuIdentifier.Find);
        // Remove Close (Cmd+W) — app only has one window
        builder.RemoveMenu(UIMenuIdentifier.Close);
        // Rebuild Help menu: remove built-in search, add Apple Support and Support actions
        builder.RemoveMenu(UIMenuIdentifier.Help);

        // Reusing the Help identifier puts this menu where the system Help menu was; both actions
        // open the same support page.
        var helpCmd = UIMenu.Create("Help", null,
            UIMenuIdentifier.Help,
            UIMenuOptions.None,
            new UIMenuElement[]
            {
                UIAction.Create("Apple Support", null, null, b => OpenSupport()),
                UIAction.Create("Transcribe2Text Support", null, null, b => OpenSupport()),
            });

        // Placed after Window so Help stays the last menu, as on macOS.
        builder.InsertSiblingMenuAfter(helpCmd, UIMenuIdentifier.Window);

        // Add Transcribe2Text Settings… to the application menu
        var settingsCmd = UIMenu.Create(string.Empty, null, UIMenuIdentifier.None, UIMenuOptions.DisplayInline,
            new UIMenuElement[] { UIAction.Create("Transcribe2Text Settings…", null, null, b => SettingsWindow.Show()) });

        // An inline menu with no title shows its item directly in the application menu, just below
        // About.
        builder.InsertSiblingMenuAfter(settingsCmd, UIMenuIdentifier.About);
    }

    /// <summary>
    /// Async void because menu handlers can't await; an exception here is not seen by the caller.
    /// </summary>
    private static async void OpenSupport()
    {
        await Launcher.OpenAsync(SupportUrl);
    }
}
