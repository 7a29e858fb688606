using Transcribe2Text;

namespace Transcribe2Text.Components.Layout;

public partial class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
}
