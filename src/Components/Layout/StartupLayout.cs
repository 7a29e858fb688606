/*
 * A layout that renders only the routed page body, with no surrounding chrome.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace Transcribe2Text.Components.Layout;

public class StartupLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddContent(0, Body);
    }
}
