/*
 * Static page at /not-found, rendered inside MainLayout, that shows a fixed heading and a message
 * saying the requested content does not exist.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using GarvaZo.App.Components.Layout;

namespace GarvaZo.App.Components.Pages;

[Layout(typeof(MainLayout))]
[Route("/not-found")]
public class NotFound : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h3>Not Found</h3>\r\n");
        builder.AddMarkupContent(1, "<p>Sorry, the content you are looking for does not exist.</p>");
    }
}
