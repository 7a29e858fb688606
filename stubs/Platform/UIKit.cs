// Stand-in for Apple's UIKit (the .NET for Mac Catalyst binding): the menu types AppDelegate builds its menu
// bar with, and the pasteboard. UIMenuBuilder is the menu bar itself: a list of top-level menus.
namespace UIKit;

/// <summary>
/// Unlike UIKit, which shows the children of a DisplayInline menu inline, this stub ignores both
/// the image and the options passed to UIMenu.Create.
/// </summary>
public enum UIMenuIdentifier { None, About, File, Close, Edit, Find, Window, Help }

[Flags]
public enum UIMenuOptions { None = 0, DisplayInline = 1 }

public class UIImage;

public abstract class UIMenuElement(string title)
{
    public string Title { get; } = title;
}

public delegate void UIActionHandler(UIAction action);

public sealed class UIAction(string title, UIActionHandler handler) : UIMenuElement(title)
{
    public UIActionHandler Handler { get; } = handler;

    public static UIAction Create(string title, UIImage? image, string? identifier, UIActionHandler handler) => new(title, handler);
}

public sealed class UIMenu(string title, UIMenuIdentifier identifier, UIMenuElement[] children) : UIMenuElement(title)
{
    public UIMenuIdentifier Identifier { get; } = identifier;
    public UIMenuElement[] Children { get; } = children;

    public static UIMenu Create(string title, UIImage? image, UIMenuIdentifier identifier, UIMenuOptions options, UIMenuElement[] children)
        => new(title, identifier, children);
}

public interface IUIMenuBuilder
{
    void RemoveMenu(UIMenuIdentifier identifier);
    void InsertSiblingMenuAfter(UIMenu menu, UIMenuIdentifier siblingIdentifier);
}

public sealed class UIMenuBuilder : IUIMenuBuilder
{
    public List<UIMenu> Menus { get; } = [];

    public IEnumerable<UIAction> Actions => Menus.SelectMany(menu => menu.Children).OfType<UIAction>();

    public void RemoveMenu(UIMenuIdentifier identifier) => Menus.RemoveAll(menu => menu.Identifier == identifier);

    public void InsertSiblingMenuAfter(UIMenu menu, UIMenuIdentifier siblingIdentifier)
        => Menus.Insert(Menus.FindIndex(existing => existing.Identifier == siblingIdentifier) + 1, menu);
}

public sealed class UIPasteboard
{
    public static UIPasteboard General { get; } = new();

    /// <summary>
    /// This text lives only in this object, unlike UIKit, whose general pasteboard is the system
    /// one.
    /// </summary>
    public string? String { get; set; }
}
