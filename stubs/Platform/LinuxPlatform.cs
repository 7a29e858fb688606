// The Linux host's part of MAUI Essentials: on a Mac the platform supplies FileSystem, AppInfo, Launcher,
// Clipboard and the main thread; on plain net10.0 MAUI has none of them, so these stand in. The launcher
// prints what it opens (and hands it to xdg-open where the machine has one); the clipboard keeps its text in
// memory. The main thread is the web view's Blazor dispatcher, as the UI thread is on a Mac.
using System.Diagnostics;
using System.Reflection;
using Dispatcher = Microsoft.AspNetCore.Components.Dispatcher;

namespace Transcribe2Text.Linux;

public static class LinuxPlatform
{
    public static Dispatcher MainDispatcher { get; private set; } = Dispatcher.CreateDefault();

    /// <summary>
    /// Sets the Essentials parts. The folders sit under <paramref name="dataRoot"/> when one is given,
    /// else in the user's XDG cache and data folders.
    /// </summary>
    public static void Initialize(Assembly app, string? dataRoot = null, Dispatcher? mainDispatcher = null)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var cache = dataRoot is null ? Environment.GetEnvironmentVariable("XDG_CACHE_HOME") ?? Path.Combine(home, ".cache") : Path.Combine(dataRoot, "cache");
        var data = dataRoot is null ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify) : Path.Combine(dataRoot, "data");
        MainDispatcher = mainDispatcher ?? MainDispatcher;

        SetInternal(typeof(FileSystem), "SetCurrent", new LinuxFileSystem(cache, data));
        SetInternal(typeof(AppInfo), "SetCurrent", new LinuxAppInfo(app.GetName()));
        SetInternal(typeof(Launcher), "SetDefault", new LinuxLauncher());
        SetInternal(typeof(Clipboard), "SetDefault", new LinuxClipboard());
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [(Func<bool>)(() => MainDispatcher.CheckAccess()), (Action<Action>)(action => _ = MainDispatcher.InvokeAsync(action))]);
    }

    private static void SetInternal(Type facade, string setter, object implementation)
        => facade.GetMethod(setter, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [implementation]);

    private sealed class LinuxFileSystem(string cache, string data) : IFileSystem
    {
        public string CacheDirectory => Directory.CreateDirectory(cache).FullName;

        public string AppDataDirectory => Directory.CreateDirectory(data).FullName;

        public Task<Stream> OpenAppPackageFileAsync(string filename)
            => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename)
            => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    private sealed class LinuxAppInfo(AssemblyName app) : IAppInfo
    {
        public string PackageName => app.Name!;
        public string Name => app.Name!;
        public string VersionString => Version.ToString(3);
        public Version Version => app.Version!;
        public string BuildString => Version.Revision.ToString();
        public AppTheme RequestedTheme => AppTheme.Unspecified;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

        public void ShowSettingsUI()
        {
        }
    }

    private sealed class LinuxLauncher : ILauncher
    {
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

        public Task<bool> OpenAsync(Uri uri) => Task.FromResult(Open(uri.AbsoluteUri));

        public Task<bool> OpenAsync(OpenFileRequest request) => Task.FromResult(Open(request.File!.FullPath));

        public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);

        private static bool Open(string target)
        {
            Console.WriteLine($"[launcher] open {target}");
            try
            {
                Process.Start(new ProcessStartInfo("xdg-open", [target]) { UseShellExecute = false })?.Dispose();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // No desktop opener on this machine: the printed line is the hand-over.
            }

            return true;
        }
    }

    private sealed class LinuxClipboard : IClipboard
    {
        private string? text;

        public event EventHandler<EventArgs>? ClipboardContentChanged;

        public bool HasText => !string.IsNullOrEmpty(text);

        public Task SetTextAsync(string? value)
        {
            text = value;
            ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public Task<string?> GetTextAsync() => Task.FromResult(text);
    }
}
