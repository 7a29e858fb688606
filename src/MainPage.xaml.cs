using Microsoft.AspNetCore.Components.WebView;
#if IOS || MACCATALYST
using Foundation;
#endif

namespace Transcribe2Text;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Partial class: the XAML file supplies the BlazorWebView and wires its initialized event
    /// here.
    /// </summary>
    public MainPage()
    {
        // Initialize MAUI XAML components and wire up lifecycle events
        InitializeComponent();
        blazorWebView.BlazorWebViewInitialized += OnBlazorWebViewInitialized;
    }

    /// <summary>
    /// Raised once the embedded web view is ready; debug builds enable its developer tools.
    /// </summary>
    private void OnBlazorWebViewInitialized(
        object? sender,
        BlazorWebViewInitializedEventArgs e)
    {
        // Enable web debugging aids in DEBUG or DEVELOPMENT builds.
#if DEBUG || DEVELOPMENT
#if IOS || MACCATALYST
        // iOS/macOS: WKWebView supports Safari Web Inspector — look for
        // "Transcribe2Text ▸ Show Inspector" in your Safari Develop menu.
        e.WebView.Configuration.Preferences
            .SetValueForKey((NSNumber)true, new NSString("developerExtrasEnabled"));
#elif ANDROID
        e.WebView.Settings.JavaScriptEnabled = true;
        Android.Webkit.WebView.SetWebContentsDebuggingEnabled(true);
#elif WINDOWS
        e.WebView.CoreWebView2.Settings.AreDevToolsEnabled = true;
#endif
#endif
    }
}
