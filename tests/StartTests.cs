/*
 * Runs the Linux host as its own process on a free port, with an empty home folder and a releases
 * API that cannot answer. It reads the host's first output line, the launcher's open line, to
 * learn that the app has started. It then loads that address in headless Chromium and reads the
 * text of #app over the DevTools protocol, polling until the expected text shows up or the tries
 * run out.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Transcribe2Text.Tests;

public class StartTests
{
    [Fact]
    public async Task TheHostStartsTheAppAndABrowserShowsTheStartupScreen()
    {
        var port = TestApp.FreePort();
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Transcribe2Text.LinuxHost.dll"), port.ToString()])
        {
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
        };
        // A fresh HOME gives empty cache and data folders, so there is no model and no licence.
        start.Environment["HOME"] = Directory.CreateTempSubdirectory("t2t-home-").FullName;
        // The update check is expected to fail here, which puts its failure message on the Startup
        // screen.
        start.Environment["TRANSCRIBE2TEXT_GITHUB_API_URL"] = "http://127.0.0.1:9";
        using var host = Process.Start(start)!;
        try
        {
            // The launcher prints its open line before anything else, so the first line shows the
            // address being served.
            var line = await host.StandardOutput.ReadLineAsync();
            Assert.Contains($"open http://127.0.0.1:{port}/", line);

            var shown = await ReadInBrowserAsync($"http://127.0.0.1:{port}/", "Unable to check available downloads.");
            Assert.Contains("Unable to check available downloads.", shown);
            Assert.Contains("Download Whisper model", shown);
        }
        finally
        {
            // Kill(true) also ends the processes the host started.
            host.Kill(true);
        }
    }

    /// <summary>Opens the address in headless Chromium and reads the app's text over the DevTools protocol.</summary>
    private static async Task<string> ReadInBrowserAsync(string url, string expected)
    {
        var debugPort = TestApp.FreePort();
        using var browser = Process.Start("chromium", ["--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
            "--disable-background-networking", "--disable-component-update", "--disable-sync",
            $"--user-data-dir={Directory.CreateTempSubdirectory("t2t-browser-").FullName}", $"--remote-debugging-port={debugPort}", url]);
        try
        {
            using var http = new HttpClient();
            var text = "";
            // Up to 60 tries 500 ms apart, so about 30 seconds before whatever text was last read
            // is returned.
            for (var attempt = 0; attempt < 60 && !text.Contains(expected); attempt++)
            {
                await Task.Delay(500);
                try
                {
                    using var targets = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{debugPort}/json/list"));
                    // First throws InvalidOperationException until Chromium has a page target, and
                    // that exception is caught below as still starting.
                    var page = targets.RootElement.EnumerateArray().First(target => target.GetProperty("type").GetString() == "page");
                    using var socket = new ClientWebSocket();
                    await socket.ConnectAsync(new Uri(page.GetProperty("webSocketDebuggerUrl").GetString()!), default);
                    // Evaluates to an empty string while #app does not exist yet.
                    const string evaluate = """{"id":1,"method":"Runtime.evaluate","params":{"expression":"document.getElementById('app')?.innerText ?? ''"}}""";
                    await socket.SendAsync(Encoding.UTF8.GetBytes(evaluate), WebSocketMessageType.Text, true, default);
                    var buffer = new byte[1 << 16];
                    // Reads a single frame into a 64 KiB buffer. The reply is expected to fit in
                    // it.
                    var received = await socket.ReceiveAsync(buffer, default);
                    using var answer = JsonDocument.Parse(buffer.AsMemory(0, received.Count));
                    // The DevTools reply carries the evaluated value at result.result.value.
                    text = answer.RootElement.GetProperty("result").GetProperty("result").GetProperty("value").GetString() ?? "";
                }
                catch (Exception ex) when (ex is HttpRequestException or WebSocketException or InvalidOperationException)
                {
                    // The browser is still starting.
                }
            }

            return text;
        }
        finally
        {
            browser.Kill(true);
        }
    }
}
