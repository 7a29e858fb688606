using Transcribe2Text;

namespace Transcribe2Text.Components.Layout;

public partial class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;

    /// <summary>
    /// The menu commands are static events, so the layout subscribes once here and unsubscribes in
    /// Dispose.
    /// </summary>
    protected override void OnInitialized()
    {
        AppMenuCommands.AboutRequested += OnAboutRequested;
        AppMenuCommands.LicenseRequested += OnLicenseRequested;
        AppMenuCommands.UpdateCheckRequested += OnUpdateCheckRequested;
    }

    // Menu actions arrive on the platform's thread, so navigation is marshalled to the renderer.
    private void OnAboutRequested() => _ = InvokeAsync(() => NavigationManager.NavigateTo("/about"));

    private void OnLicenseRequested() => _ = InvokeAsync(() => NavigationManager.NavigateTo(Constants.LicenseUrl));

    // The Startup screen is where updates are checked.
    private void OnUpdateCheckRequested() => _ = InvokeAsync(() => NavigationManager.NavigateTo(Constants.StartupUrl));

    public void Dispose()
    {
        AppMenuCommands.AboutRequested -= OnAboutRequested;
        AppMenuCommands.LicenseRequested -= OnLicenseRequested;
        AppMenuCommands.UpdateCheckRequested -= OnUpdateCheckRequested;
    }
}
