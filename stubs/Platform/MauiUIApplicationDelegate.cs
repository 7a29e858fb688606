// Stand-in for MAUI's Mac Catalyst MauiUIApplicationDelegate: what the platform does when the app has
// launched (build the MauiApp, create the app's window, build the menu bar), without UIKit.
using UIKit;

namespace Microsoft.Maui;

public abstract class MauiUIApplicationDelegate
{
    protected abstract MauiApp CreateMauiApp();

    public IServiceProvider Services { get; private set; } = default!;

    public IWindow Window { get; private set; } = default!;

    public UIMenuBuilder MenuBar { get; } = new();

    public virtual void BuildMenu(IUIMenuBuilder builder)
    {
        // The standard menus, each placed after the one before it.
        var previous = UIMenuIdentifier.None;
        foreach (var identifier in new[] { UIMenuIdentifier.About, UIMenuIdentifier.File, UIMenuIdentifier.Close, UIMenuIdentifier.Edit, UIMenuIdentifier.Find, UIMenuIdentifier.Window, UIMenuIdentifier.Help })
        {
            builder.InsertSiblingMenuAfter(UIMenu.Create(identifier.ToString(), null, identifier, UIMenuOptions.None, []), previous);
            previous = identifier;
        }
    }

    public bool FinishedLaunching()
    {
        var app = CreateMauiApp();
        Services = app.Services;
        var application = Services.GetRequiredService<IApplication>();
        Window = application.CreateWindow(new ActivationState(new MauiContext(Services)));
        BuildMenu(MenuBar);
        return true;
    }
}
