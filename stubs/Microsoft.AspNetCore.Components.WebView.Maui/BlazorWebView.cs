// Stands in for Microsoft.AspNetCore.Components.WebView.Maui's BlazorWebView control: the public
// surface the app uses (HostPage, RootComponents), plus StartAsync, which the start program
// (stubs/GarvaZo.App.Host) calls as the platform's handler would: it serves the page to any
// browser on 127.0.0.1 (see BrowserWebViewManager).
using System.Collections.ObjectModel;
using Microsoft.Extensions.FileProviders;
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class BlazorWebView : View
{
    public string? HostPage { get; set; }

    public ObservableCollection<RootComponent> RootComponents { get; } = new();

    /// <summary>
    /// Serves the host page (relative to the app's output folder, e.g. "wwwroot/index.html") and
    /// the files beside it on <paramref name="baseUri"/> (http://127.0.0.1:PORT/), and renders the
    /// root components into each page that a browser opens there. Dispose the result to stop.
    /// </summary>
    public async Task<IAsyncDisposable> StartAsync(IServiceProvider services, Uri baseUri)
    {
        var hostPage = HostPage ?? throw new InvalidOperationException("HostPage is not set.");
        var root = Path.Combine(AppContext.BaseDirectory, Path.GetDirectoryName(hostPage) ?? "");
        var manager = new BrowserWebViewManager(services, baseUri, new PhysicalFileProvider(root), Path.GetFileName(hostPage));
        foreach (var component in RootComponents)
        {
            var parameters = ParameterView.FromDictionary(component.Parameters ?? new Dictionary<string, object?>());
            await manager.Dispatcher.InvokeAsync(() =>
                manager.AddRootComponentAsync(component.ComponentType!, component.Selector!, parameters));
        }
        try
        {
            manager.Start();
        }
        catch
        {
            await manager.DisposeAsync();
            throw;
        }
        return manager;
    }
}
