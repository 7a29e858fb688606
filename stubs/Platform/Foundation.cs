// Stand-in for Apple's Foundation framework (the .NET for Mac Catalyst binding): only the members that
// Transcribe2Text's Mac code calls. Not a real Objective-C bridge.
namespace Foundation;

[AttributeUsage(AttributeTargets.Class)]
public sealed class RegisterAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
public sealed class ExportAttribute(string selector) : Attribute
{
    public string Selector { get; } = selector;
}

public class NSObject : IDisposable
{
    public virtual void Dispose()
    {
    }
}

public sealed class NSUrl(string path) : NSObject
{
    public string Path { get; } = path;

    public static NSUrl FromFilename(string path) => new(path);
}

public sealed class NSError(string description) : NSObject
{
    public string LocalizedDescription { get; } = description;
}
