/*
 * Configures and builds the app host: it sets up the MAUI app, the community toolkit and the
 * Blazor web view, then registers the services in the dependency container. Release-manager
 * options are filled once from DisplayInfo and registered as a singleton, so whatever resolves
 * them gets that same object.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using Transcribe2Text.Update;

namespace Transcribe2Text;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .UseMauiCommunityToolkitCore()
            .ConfigureFonts(fonts => { });
        builder.Services.AddMauiBlazorWebView();
        // TraceSource is explicitly left null here.
        var releaseManagerOptions = new ReleaseManagerOptions
        {
            AppName = DisplayInfo.AppName,
            AssetName = DisplayInfo.AppName,
            GitHubRepositoryUrl = DisplayInfo.AppRepositoryUrl,
            UpdateFileName = DisplayInfo.UpdateFileName,
            TraceSource = null
        };
        builder.Services.AddSingleton(releaseManagerOptions);
        builder.Services.AddSingleton<IReleaseManager, GitHubReleaseManager>();
        builder.Services.AddSingleton<IUpdaterBootstrapper, UpdaterBootstrapper>();
        builder.Services.AddSingleton<IUpdaterArgumentsProvider, DefaultUpdaterArgumentsProvider>();
        // Registered as scoped, so each DI scope gets its own update service, while the singletons
        // around it are shared across scopes.
        builder.Services.AddScoped<IUpdateService, AvaloniaUpdateService>();
        builder.Services.AddSingleton<IAppAboutService, AppAboutService>();
        builder.Services.AddSingleton<ILicenseService, LicenseService>();
        // The Transcribe page's services: local Whisper, the Mac recorder and player, the save dialog.
        builder.Services.AddSingleton<WhisperLocalService>();
        builder.Services.AddSingleton<IAudioRecorderService, MacAudioRecorderService>();
        builder.Services.AddSingleton<IAudioPlaybackService, MacAudioPlaybackService>();
        // Hands the container the toolkit's existing FileSaver.Default instance instead of letting
        // it construct one.
        builder.Services.AddSingleton<IFileSaver>(FileSaver.Default);
        return builder.Build();
    }
}
