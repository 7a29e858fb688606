namespace Transcribe2Text;

[Microsoft.Maui.Controls.Xaml.XamlFilePath("MainPage.xaml")]
public class MainPage
#nullable disable
: 
global::Microsoft.Maui.Controls.ContentPage
 {
public MainPage()
{
	InitializeComponent();
}
private void OnBlazorWebViewInitialized(global::System.Object sender,global::Microsoft.AspNetCore.Components.WebView.BlazorWebViewInitializedEventArgs e)
{
			#if WINDOWS
				e.WebView.CoreWebView2.Settings.AreDevToolsEnabled = true;
			#endif
}
private void InitializeComponent() => global::Microsoft.Maui.Controls.Xaml.Extensions.LoadFromXaml(this, typeof(global::Transcribe2Text.MainPage));
}
