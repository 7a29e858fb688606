using System;

namespace Transcribe2Text;

/// <summary>
/// Central menu command dispatcher that decouples native menu actions
/// from page-specific handlers.
/// </summary>
public static class AppMenuCommands
{
    /// <summary>
    /// Static events outlive any page; a handler that subscribes must unsubscribe, or the page
    /// stays referenced.
    /// </summary>
    public static event Action? AboutRequested;
    public static event Action? LicenseRequested;
    public static event Action? UpdateCheckRequested;

    /// <summary>
    /// With no subscriber the request is silently dropped.
    /// </summary>
    public static void RequestAbout() => AboutRequested?.Invoke();
    public static void RequestLicense() => LicenseRequested?.Invoke();
    public static void RequestUpdateCheck() => UpdateCheckRequested?.Invoke();
}
