/*
 * Gives the running app's version string prefixed with v, such as v1.2.3.
 */
namespace Transcribe2Text;

public static class AppVersionProvider
{
    public static string GetDisplayVersion() => $"v{AppInfo.Current.VersionString}";
}
