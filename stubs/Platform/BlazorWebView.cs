// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui (not served here): the BlazorWebView control that
// MainPage.xaml declares, its root components, its initialized event and AddMauiBlazorWebView. Start does
// the platform handler's work: a WebViewManager with the app's services, shown to a browser on 127.0.0.1.
using System.Collections.ObjectModel;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.FileProviders;
using Transcribe2Text.Linux;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView
{
    /// <summary>
    /// These event args carry no WebView, unlike the library's, which give the platform's web view.
    /// </summary>
    public class BlazorWebViewInitializedEventArgs : EventArgs;
}

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class RootComponent
    {
        public string? Selector { get; set; }
        public Type? ComponentType { get; set; }
        public IDictionary<string, object?>? Parameters { get; set; }
    }

    public class BlazorWebView : View
    {
        public string? HostPage { get; set; }

        public ObservableCollection<RootComponent> RootComponents { get; } = [];

        public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;

        /// <summary>Serves the host page on 127.0.0.1 at <paramref name="port"/> and returns its address.</summary>
        public async Task<Uri> StartAsync(IServiceProvider services, int port)
        {
            var hostPage = HostPage ?? throw new InvalidOperationException("BlazorWebView needs a HostPage.");
            var contentRoot = Path.Combine(AppContext.BaseDirectory, Path.GetDirectoryName(hostPage) ?? "");
            var manager = new LinuxWebViewManager(services, LinuxPlatform.MainDispatcher, new Uri($"http://127.0.0.1:{port}/"),
                new PhysicalFileProvider(contentRoot), Path.GetFileName(hostPage));
            foreach (var component in RootComponents)
            {
                await manager.AddRootComponentAsync(component.ComponentType!, component.Selector!,
                    ParameterView.FromDictionary(component.Parameters ?? new Dictionary<string, object?>()));
            }

            BlazorWebViewInitialized?.Invoke(this, new BlazorWebViewInitializedEventArgs());
            manager.Navigate("/");
            return manager.Start();
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>
        /// Only adds the core web view services, unlike the library's AddMauiBlazorWebView, which
        /// also registers the MAUI handler and returns a builder.
        /// </summary>
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services) => services.AddBlazorWebView();
    }
}
