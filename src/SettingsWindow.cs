namespace Transcribe2Text;

/// <summary>
/// The app has one window and its only settings are the licence, so the Settings… menu item opens
/// the licence screen in that window.
/// </summary>
public static class SettingsWindow
{
    public static void Show() => AppMenuCommands.RequestLicense();
}
