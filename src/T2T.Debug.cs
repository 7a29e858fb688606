#pragma warning disable

namespace Transcribe2Text
{
	public partial class MainPage : global::Microsoft.Maui.Controls.ContentPage
	{
		
		/// <summary>
		/// Partial class: the XAML file supplies the BlazorWebView and wires its initialized event
		/// here.
		/// </summary>
		public MainPage()
		{
			InitializeComponent();
		}
		
		/// <summary>
		/// Raised once the embedded web view is ready; currently makes no changes to it.
		/// </summary>
		void OnBlazorWebViewInitialized(object? sender, global::Microsoft.AspNetCore.Components.WebView.BlazorWebViewInitializedEventArgs e)
		{
		}
	}
}
