// Stands in for the platform's start of GarvaZo.App (on Windows: WinUI's App plus MAUI's
// BlazorWebView handler): builds the MAUI app, creates its window, finds the BlazorWebView in the
// window's page and serves it to any browser on 127.0.0.1 until SIGINT/SIGTERM.
using System.Net;
using System.Runtime.InteropServices;
using GarvaZo.App.Host;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

// Where the app is served: --urls URL (or --urls=URL), else GARVAZO_APP_URL, else the default.
var url = Environment.GetEnvironmentVariable("GARVAZO_APP_URL") is { Length: > 0 } fromEnv ? fromEnv : "http://127.0.0.1:5080/";
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--urls" && i + 1 < args.Length) url = args[++i];
    else if (args[i].StartsWith("--urls=", StringComparison.Ordinal)) url = args[i]["--urls=".Length..];
}
var baseUri = new Uri(url.Split(';')[0].TrimEnd('/') + "/");
if (baseUri.IsLoopback && baseUri.Host == "localhost") baseUri = new UriBuilder(baseUri) { Host = "127.0.0.1" }.Uri;
if (baseUri.Scheme != "http" || !IPAddress.TryParse(baseUri.Host, out var address) || !IPAddress.IsLoopback(address))
{
    Console.Error.WriteLine($"Expected an http://127.0.0.1:PORT/ URL, got {url}.");
    return 2;
}

EssentialsStandIns.Install();

var mauiApp = GarvaZo.App.MauiProgram.CreateMauiApp();
var application = mauiApp.Services.GetRequiredService<IApplication>();
var window = application.CreateWindow(new ActivationState(new MauiContext(mauiApp.Services)));
var webView = ((IVisualTreeElement)window).GetVisualTreeDescendants().OfType<BlazorWebView>().FirstOrDefault()
    ?? throw new InvalidOperationException("The app's window holds no BlazorWebView.");

var stop = new TaskCompletionSource();
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);

IAsyncDisposable server;
try
{
    server = await webView.StartAsync(mauiApp.Services, baseUri);
}
catch (HttpListenerException e)
{
    Console.Error.WriteLine($"Cannot listen on {baseUri}: {e.Message}. Pick another port with --urls or GARVAZO_APP_URL.");
    return 1;
}
await using (server)
{
    Console.WriteLine($"GarvaZo.App is running at {baseUri}");
    Console.WriteLine("Open it in a browser. Press Ctrl+C to stop.");
    await stop.Task;
}
await mauiApp.DisposeAsync();
return 0;

void Stop(PosixSignalContext context)
{
    context.Cancel = true; // shut down here, in order, rather than being killed
    stop.TrySetResult();
}
