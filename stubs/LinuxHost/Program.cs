// The Linux host: the platform's part of starting Transcribe2Text, which a Mac does through AppDelegate.
// It sets the Linux Essentials parts, launches the app delegate (MauiProgram.CreateMauiApp, App's window),
// starts MainPage's BlazorWebView on 127.0.0.1, prints the address, and runs until stopped. Lines typed on
// the console choose a menu bar item by its title, as a click on the Mac's menu bar does.
using Microsoft.AspNetCore.Components.WebView.Maui;
using Transcribe2Text;
using Transcribe2Text.Linux;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
LinuxPlatform.Initialize(typeof(MauiProgram).Assembly);

var appDelegate = new AppDelegate();
appDelegate.FinishedLaunching();
var page = (ContentPage)((Window)appDelegate.Window).Page!;
var address = await ((BlazorWebView)page.Content).StartAsync(appDelegate.Services, port);

Console.WriteLine($"Transcribe2Text is running: open {address} in a browser. Ctrl+C stops it.");
Console.WriteLine($"Menu bar: {string.Join(" | ", appDelegate.MenuBar.Actions.Select(action => action.Title))}");
while (Console.ReadLine() is { } line)
{
    if (appDelegate.MenuBar.Actions.FirstOrDefault(action => action.Title.Equals(line.Trim(), StringComparison.OrdinalIgnoreCase)) is { } chosen)
        chosen.Handler(chosen);
}

await Task.Delay(Timeout.Infinite);
