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
}
