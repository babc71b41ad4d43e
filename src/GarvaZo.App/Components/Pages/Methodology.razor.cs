/*
 * Page at /methodology that renders the shared MethodologyContent component with no parameters and
 * no markup of its own.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using GarvaZo.UI.Components;

namespace GarvaZo.App.Components.Pages;

[Route("/methodology")]
public class Methodology : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MethodologyContent>(0);
        builder.CloseComponent();
    }
}
