// Stands in for Microsoft.AspNetCore.Components.WebView.Maui's RootComponent: a component type
// rendered into the host page element matched by Selector.
namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class RootComponent
{
    public string? Selector { get; set; }

    public Type? ComponentType { get; set; }

    public IDictionary<string, object?>? Parameters { get; set; }
}
