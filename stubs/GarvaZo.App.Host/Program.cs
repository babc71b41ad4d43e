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

// Where the app is served: --urls URL, else http://127.0.0.1:5080/.
var url = "http://127.0.0.1:5080/";
for (var i = 0; i + 1 < args.Length; i++)
    if (args[i] == "--urls") url = args[++i];
var baseUri = new Uri(url.TrimEnd('/') + "/");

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
    Console.Error.WriteLine($"Cannot listen on {baseUri}: {e.Message}. Pick another port with --urls.");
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
