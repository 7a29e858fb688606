// The web view half of the BlazorWebView stand-in: where a Mac has a WKWebView, this serves the host page,
// the static files and _framework/blazor.webview.js to a browser on 127.0.0.1, and carries the IPC messages,
// in order, over one WebSocket. blazor.webview.js talks to its host through window.external, which the
// script served in front of it connects to that socket; like the Mac web view's user script, it also starts
// Blazor once the page has loaded (the host page loads blazor.webview.js with autostart="false").
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Components;
using Dispatcher = Microsoft.AspNetCore.Components.Dispatcher;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Extensions.FileProviders;

namespace Transcribe2Text.Linux;

internal sealed class LinuxWebViewManager : WebViewManager
{
    private const string ExternalBridge = """
        (() => {
          const pending = [], socket = new WebSocket(`ws://${location.host}/_ipc`);
          let receive = () => {};
          socket.onopen = () => pending.splice(0).forEach(m => socket.send(m));
          socket.onmessage = e => receive(e.data);
          socket.onclose = () => document.body.insertAdjacentHTML('beforeend', '<p id="host-disconnected">The app has stopped.</p>');
          window.external = { sendMessage: m => socket.readyState === 1 ? socket.send(m) : pending.push(m), receiveMessage: f => receive = f };
          document.addEventListener('DOMContentLoaded', () => Blazor.start());
        })();

        """;

    private readonly HttpListener listener = new();
    private readonly Channel<string> outgoing = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Uri appBaseUri;
    private WebSocket? page;

    public LinuxWebViewManager(IServiceProvider services, Dispatcher dispatcher, Uri appBaseUri, IFileProvider files, string hostPage)
        : base(services, dispatcher, appBaseUri, files, new JSComponentConfigurationStore(), hostPage)
    {
        this.appBaseUri = appBaseUri;
        StartUrl = appBaseUri;
    }

    public Uri StartUrl { get; private set; }

    public Uri Start()
    {
        listener.Prefixes.Add(appBaseUri.AbsoluteUri);
        listener.Start();
        _ = Task.Run(AcceptAsync);
        _ = Task.Run(SendAsync);
        return StartUrl;
    }

    protected override void NavigateCore(Uri absoluteUri) => StartUrl = absoluteUri;

    protected override void SendMessage(string message) => outgoing.Writer.TryWrite(message);

    private async Task AcceptAsync()
    {
        while (listener.IsListening)
        {
            var context = await listener.GetContextAsync();
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            if (context.Request.IsWebSocketRequest)
            {
                page = (await context.AcceptWebSocketAsync(null)).WebSocket;
                await ReceiveAsync(page);
                return;
            }

            var url = context.Request.Url!.GetLeftPart(UriPartial.Path);
            if (url.Contains("/_framework/", StringComparison.Ordinal)
                && typeof(LinuxWebViewManager).Assembly.GetManifestResourceStream(Path.GetFileName(url)) is { } framework)
            {
                // blazor.webview.js and its module list ship in the WebView package, not in the app.
                if (url.EndsWith(".js", StringComparison.Ordinal))
                {
                    response.ContentType = "text/javascript";
                    await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(ExternalBridge));
                }

                await framework.CopyToAsync(response.OutputStream);
            }
            else if (TryGetResponseContent(url, true, out var status, out _, out var content, out var headers))
            {
                response.StatusCode = status;
                foreach (var (name, value) in headers)
                    response.Headers[name] = value;
                await using (content)
                    await content.CopyToAsync(response.OutputStream);
            }
            else
            {
                response.StatusCode = 404;
            }

            response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or WebSocketException or IOException)
        {
            // The browser went away mid-request.
        }
    }

    private async Task ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
                break;

            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                MessageReceived(appBaseUri, Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                message.SetLength(0);
            }
        }
    }

    private async Task SendAsync()
    {
        await foreach (var message in outgoing.Reader.ReadAllAsync())
        {
            try
            {
                if (page is { State: WebSocketState.Open } socket)
                    await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (WebSocketException)
            {
                // That page is gone; the next one attaches afresh.
            }
        }
    }
}
