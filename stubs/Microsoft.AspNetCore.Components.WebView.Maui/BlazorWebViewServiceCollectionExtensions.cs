// Stands in for Microsoft.AspNetCore.Components.WebView.Maui's AddMauiBlazorWebView: registers the
// Blazor WebView services (from Microsoft.AspNetCore.Components.WebView).
namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
    {
        services.AddBlazorWebView();
        return services;
    }
}
