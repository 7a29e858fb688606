/*
 * Lets the user enter, apply or clear a license key and shows the stored license state returned by
 * the licensing service. On load the page reads the local state. Activation passes the typed key
 * to the service, and ApplyResult copies the returned state, message and success flag into the
 * page. Only a successful activation navigates away, either to the main window or back to the
 * startup page. Both actions set isBusy and render before their first await, then reset it and
 * render again in finally.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Maui.ApplicationModel;
using Transcribe2Text.Services.Licensing;

namespace Transcribe2Text.Components.Pages;

[Route("/license")]
public partial class License
{
    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    private ILicenseService LicenseService { get; set; } = default!;

    private LicenseLocalState? licenseState;
    private string licenseKey = string.Empty;
    private string? feedbackMessage;
    private bool isBusy;
    private bool lastActionSucceeded;

    protected override async Task OnInitializedAsync()
    {
        licenseState = await LicenseService.GetLocalStateAsync();
    }

    private async Task ActivateLicenseAsync()
    {
        isBusy = true;
        // Rendering before the first await lets the page show the busy state while the service
        // call is still running.
        StateHasChanged();

        try
        {
            var result = await LicenseService.ApplyLicenseKeyAsync(licenseKey);
            ApplyResult(result);
        }
        catch (Exception ex)
        {
            // An exception leaves licenseState as it was before the attempt, so only the message
            // and flag change.
            feedbackMessage = $"License validation failed: {ex.Message}";
            lastActionSucceeded = false;
        }
        finally
        {
            isBusy = false;
            StateHasChanged();
        }
    }

    private async Task ClearLicenseAsync()
    {
        isBusy = true;
        StateHasChanged();

        try
        {
            await LicenseService.ClearLicenseAsync();
            licenseKey = string.Empty;
            // State is re-read from the service rather than assumed empty, so the page shows
            // whatever the service now holds.
            licenseState = await LicenseService.GetLocalStateAsync();
            feedbackMessage = "Stored license cleared.";
            lastActionSucceeded = false;
        }
        catch (Exception ex)
        {
            // Reloading after a failed clear shows what is still stored, which may be the old
            // license.
            licenseState = await LicenseService.GetLocalStateAsync();
            feedbackMessage = $"License clear failed: {ex.Message}";
            lastActionSucceeded = false;
        }
        finally
        {
            isBusy = false;
            StateHasChanged();
        }
    }

    private string DisplayVersion => AppInfo.Current.VersionString;

    private void ApplyResult(LicenseOperationResult result)
    {
        licenseState = result.State;
        feedbackMessage = result.Message;
        lastActionSucceeded = result.Success;

        // Failed results keep the user on this page with the service's message shown.
        if (result.Success)
        {
            ContinueToApp();
        }
    }

    private void ContinueToApp()
    {
        // Success alone is not enough: a null state or one not authorized for the running version
        // sends the user to the startup page instead of the main window.
        var navigationTarget = licenseState?.IsAuthorizedForCurrentVersion == true
            ? Constants.MainWindowUrl
            : Constants.StartupUrl;

        NavigationManager.NavigateTo(navigationTarget);
    }
}
