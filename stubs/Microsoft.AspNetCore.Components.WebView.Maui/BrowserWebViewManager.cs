// Stands in for the platform webview behind Microsoft.AspNetCore.Components.WebView.Maui's
// BlazorWebView handler: any browser is the webview. Files come through WebViewManager's
// TryGetResponseContent over HTTP on 127.0.0.1; the IPC channel is one WebSocket per page.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.FileProviders;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

internal sealed class BrowserWebViewManager : WebViewManager
{
    private const string SocketPath = "/_webview/ipc";

    // Injected into the host page before its scripts: what a real webview provides natively.
    // Messages sent before the socket opens are buffered; Blazor starts once the page has loaded.
    private const string BridgeScript = $$"""
        <script>
        (function () {
          var queue = [], listeners = [];
          var ws = new WebSocket((location.protocol === 'https:' ? 'wss://' : 'ws://') + location.host + '{{SocketPath}}');
          ws.onopen = function () { queue.splice(0).forEach(function (m) { ws.send(m); }); };
          ws.onmessage = function (e) { listeners.forEach(function (f) { f(e.data); }); };
          window.external = {
            sendMessage: function (m) { if (ws.readyState === 1) ws.send(m); else queue.push(m); },
            receiveMessage: function (f) { listeners.push(f); }
          };
          window.addEventListener('DOMContentLoaded', function () { Blazor.start(); });
        })();
        </script>
        """;

    private readonly Uri _baseUri;
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stopping = new();
    private Connection? _current; // the one attached page (the newest socket)

    public BrowserWebViewManager(IServiceProvider services, Uri baseUri, IFileProvider files, string hostPage)
        : base(services, Dispatcher.CreateDefault(), baseUri, files, new JSComponentConfigurationStore(), hostPage)
    {
        _baseUri = baseUri;
        _listener.Prefixes.Add(baseUri.GetLeftPart(UriPartial.Authority) + "/");
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    // A browser navigates itself: the user opens the printed URL.
    protected override void NavigateCore(Uri absoluteUri) { }

    /// <summary>
    /// MAUI's platform webview managers post each message straight to their own native webview.
    /// Here a message goes only to the page on the newest socket, and when no page is attached,
    /// _current is null and the message is dropped.
    /// </summary>
    protected override void SendMessage(string message) => _current?.Outbox.Writer.TryWrite(message);

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            catch (HttpListenerException) { continue; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private async Task Handle(HttpListenerContext context)
    {
        try
        {
            if (context.Request.IsWebSocketRequest && context.Request.Url!.AbsolutePath == SocketPath)
                await RunSocket((await context.AcceptWebSocketAsync(null)).WebSocket);
            else
                await Serve(context.Request, context.Response);
        }
        catch (Exception) { try { context.Response.Abort(); } catch (Exception) { } }
    }

    private async Task Serve(HttpListenerRequest request, HttpListenerResponse response)
    {
        // Client routes (a path with no file extension that is no file) get the host page; a
        // missing file gets a 404.
        var url = new Uri(_baseUri, request.Url!.PathAndQuery).ToString();
        var fallback = !Path.HasExtension(request.Url.AbsolutePath);
        if (!TryGetResponseContent(url, fallback, out var status, out var statusMessage, out var content, out var headers))
        {
            response.StatusCode = 404;
            response.Close();
            return;
        }
        response.StatusCode = status;
        response.StatusDescription = statusMessage;
        foreach (var (name, value) in headers)
        {
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) response.ContentType = value;
            else if (!name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) response.Headers[name] = value;
        }
        await using (content)
        {
            var body = response.ContentType?.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) == true
                ? await WithBridge(content) : content;
            if (request.HttpMethod != "HEAD") await body.CopyToAsync(response.OutputStream);
        }
        response.Close();
    }

    private static async Task<Stream> WithBridge(Stream page)
    {
        var html = await new StreamReader(page).ReadToEndAsync();
        var head = Regex.Match(html, "<head\\b[^>]*>", RegexOptions.IgnoreCase);
        html = head.Success ? html.Insert(head.Index + head.Length, BridgeScript) : BridgeScript + html;
        return new MemoryStream(Encoding.UTF8.GetBytes(html));
    }

    // A new socket is a new page (first load, reload or another tab): it replaces the previous
    // one, and its "AttachPage" message starts a new Blazor session in the manager.
    private async Task RunSocket(WebSocket socket)
    {
        var connection = new Connection(socket);
        var previous = Interlocked.Exchange(ref _current, connection);
        previous?.Close();
        var sending = SendLoop(connection);
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, _stopping.Token);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                if (_current == connection)
                    await Dispatcher.InvokeAsync(() => MessageReceived(_baseUri, text));
            }
        }
        catch (Exception) when (socket.State != WebSocketState.Open || _stopping.IsCancellationRequested) { }
        finally
        {
            Interlocked.CompareExchange(ref _current, null, connection);
            connection.Close();
            await sending;
            socket.Dispose();
        }
    }

    private static async Task SendLoop(Connection connection)
    {
        try
        {
            await foreach (var message in connection.Outbox.Reader.ReadAllAsync())
                await connection.Socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception) { }
        try { await connection.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); }
        catch (Exception) { }
    }

    protected override async ValueTask DisposeAsyncCore()
    {
        _stopping.Cancel();
        _listener.Close();
        _current?.Close();
        await base.DisposeAsyncCore();
    }

    private sealed class Connection(WebSocket socket)
    {
        public WebSocket Socket { get; } = socket;
        public Channel<string> Outbox { get; } = Channel.CreateUnbounded<string>(new() { SingleReader = true });
        public void Close() => Outbox.Writer.TryComplete();
    }
}
