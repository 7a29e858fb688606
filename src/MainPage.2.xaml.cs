using Microsoft.AspNetCore.Components.WebView;

namespace Transcribe2Text;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        // Builds the XAML-declared web view and wires its initialized event before use.
        InitializeComponent();
    }

    private void OnBlazorWebViewInitialized(object sender, BlazorWebViewInitializedEventArgs e)
    {

    }
}
