// Stand-ins for the servers Transcribe2Text reaches that can't be had here, on one port of 127.0.0.1:
//   /repos/{owner}/{repo}/releases/latest  the GitHub releases API, serving the release it is given (404 without one)
//   /license/activate, /license/validate   the licence server, which refuses every key
//   /files/{name}                          a file server over a folder (the Whisper model download)
// Usage: Transcribe2Text.Servers [--port 5090] [--release 1.2.0] [--files <folder>]
using System.Net;
using System.Text;
using System.Text.Json;

public static class StandInServers
{
    public const string UpdateAssetName = "Transcribe2Text.dmg";

    public static async Task Main(string[] args)
    {
        string? Option(string name) => args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault();
        var port = int.Parse(Option("--port") ?? "5090");
        using var listener = Start(port, Option("--release"), Option("--files"));
        Console.WriteLine($"Stand-in servers on http://127.0.0.1:{port}/ (releases API, licence server, /files). Ctrl+C stops them.");
        await Task.Delay(Timeout.Infinite);
    }

    public static HttpListener Start(int port, string? releaseTag, string? filesFolder)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => Answer(context, port, releaseTag, filesFolder));
            }
        });
        return listener;
    }

    private static async Task Answer(HttpListenerContext context, int port, string? releaseTag, string? filesFolder)
    {
        var path = context.Request.Url!.AbsolutePath;
        var response = context.Response;
        try
        {
            // Unlike GitHub, which answers for the named repository with many more fields, this
            // stub gives every owner and repo the same release: only tag_name and one asset, whose
            // download link points back at this server's /files.
            if (path.StartsWith("/repos/", StringComparison.Ordinal) && path.EndsWith("/releases/latest", StringComparison.Ordinal) && releaseTag is not null)
            {
                await WriteJson(response, 200, new Dictionary<string, object>
                {
                    ["tag_name"] = releaseTag,
                    ["assets"] = new[] { new Dictionary<string, string> { ["name"] = UpdateAssetName, ["browser_download_url"] = $"http://127.0.0.1:{port}/files/{UpdateAssetName}" } },
                });
            }
            else if (path is "/license/activate" or "/license/validate")
            {
                await WriteJson(response, 403, new { valid = false, message = "This license key was not accepted by the license server." });
            }
            else if (path.StartsWith("/files/", StringComparison.Ordinal) && filesFolder is not null
                     && File.Exists(Path.Combine(filesFolder, Path.GetFileName(path))))
            {
                await using var file = File.OpenRead(Path.Combine(filesFolder, Path.GetFileName(path)));
                response.ContentType = "application/octet-stream";
                response.ContentLength64 = file.Length;
                // A HEAD request gets the length and no body here, so a client can size the file
                // before downloading it.
                if (context.Request.HttpMethod != "HEAD")
                    await file.CopyToAsync(response.OutputStream);
            }
            else
            {
                response.StatusCode = 404;
            }

            response.Close();
        }
        catch (HttpListenerException)
        {
            // The client went away.
        }
    }

    private static async Task WriteJson(HttpListenerResponse response, int status, object body)
    {
        response.StatusCode = status;
        response.ContentType = "application/json";
        await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body)));
    }
}
