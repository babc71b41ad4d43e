/*
 * Builds the app's router. Pages are found by their route attributes, matched routes render inside
 * MainLayout, and unknown paths show the NotFound page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace GarvaZo.App.Components
{
    public class Routes : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Router>(0);
            // Any routed component in the assembly that contains MauiProgram, such as Charts,
            // becomes reachable.
            builder.AddComponentParameter(1, nameof(Router.AppAssembly), typeof(MauiProgram).Assembly);
            builder.AddComponentParameter(2, nameof(Router.NotFoundPage), typeof(GarvaZo.App.Components.Pages.NotFound));
            builder.AddComponentParameter(3, nameof(Router.Found), (RenderFragment<RouteData>)RenderFound);
            builder.CloseComponent();
        }

        /// <summary>
        /// After each matched navigation, FocusOnNavigate moves focus to the first h1 of the
        /// rendered page.
        /// </summary>
        private static RenderFragment RenderFound(RouteData routeData) => content =>
        {
            content.OpenComponent<RouteView>(0);
            content.AddComponentParameter(1, nameof(RouteView.RouteData), routeData);
            content.AddComponentParameter(2, nameof(RouteView.DefaultLayout), typeof(GarvaZo.App.Components.Layout.MainLayout));
            content.CloseComponent();

            content.OpenComponent<FocusOnNavigate>(3);
            content.AddComponentParameter(4, nameof(FocusOnNavigate.RouteData), routeData);
            content.AddComponentParameter(5, nameof(FocusOnNavigate.Selector), "h1");
            content.CloseComponent();
        };
    }
}
