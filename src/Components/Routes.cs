/*
 * Builds the app's router in code. Routes are found by scanning the assembly that holds Program,
 * and each matched page renders through a RouteView.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Transcribe2Text.Components.Layout;

namespace Transcribe2Text.Components;

public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddAttribute(1, nameof(Router.AppAssembly), typeof(Program).Assembly);
        builder.AddAttribute(2, nameof(Router.Found), (RenderFragment<RouteData>)(routeData => routeBuilder =>
        {
            // The route fragment writes to its own builder, so its sequence numbers stand apart
            // from the outer ones.
            routeBuilder.OpenComponent<RouteView>(3);
            routeBuilder.AddAttribute(4, nameof(RouteView.RouteData), routeData);
            // Pages that declare no layout of their own get MainLayout.
            routeBuilder.AddAttribute(5, nameof(RouteView.DefaultLayout), typeof(MainLayout));
            routeBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
