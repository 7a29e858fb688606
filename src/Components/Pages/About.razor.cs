/*
 * Loads notice text through the injected about service when the page initializes. A loading flag
 * is kept while it loads, and any failure becomes a readable error message instead of an
 * exception. The back action returns to the main window.
 */
using System.Net.Http;
using System.Text.Json;

namespace Transcribe2Text.Components.Pages;

[Route("/about")]
public partial class About : ComponentBase
{
    private string noticeText = string.Empty;
    private string loadError = string.Empty;
    private bool isLoading;

    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private IAppAboutService AboutService { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        isLoading = true;
        try
        {
            noticeText = await AboutService.GetNoticeTextAsync();
        }
        catch (Exception ex)
        {
            loadError = $"The notice could not be loaded: {ex.Message}";
        }
        finally
        {
            // Cleared in finally, so the loading state ends after success and failure alike.
            isLoading = false;
        }
    }

    private void GoBack() => NavigationManager.NavigateTo(Constants.MainWindowUrl);
}
