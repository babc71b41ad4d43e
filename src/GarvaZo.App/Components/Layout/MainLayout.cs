/*
 * Wraps every routed page in a shell made of a header with the brand, sign-in-dependent navigation
 * links, and a main area holding the page body. Sign-in state and the shown email come from the
 * auth service. The layout subscribes to that service's change event when it initializes and
 * rerenders on each change, so the menu switches between Sign in and the account links without a
 * reload. It unsubscribes when disposed.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace GarvaZo.App.Components.Layout
{
    public class MainLayout : LayoutComponentBase, IDisposable
    {
        /// <summary>
        /// Added as a bare attribute on each element, including inside the brand markup string, so
        /// stylesheet rules keyed to this attribute match only this layout's elements.
        /// </summary>
        private const string CssScope = "b-on7438ntgw";

        [Inject] private NavigationManager Nav { get; set; } = default!;
        [Inject] private GarvaZo.App.Services.AuthService Auth { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pi-app");
            builder.AddAttribute(2, CssScope);

            builder.OpenElement(3, "header");
            builder.AddAttribute(4, "class", "pi-app-header");
            builder.AddAttribute(5, CssScope);
            builder.AddMarkupContent(6, $"<span class=\"pi-app-brand\" {CssScope}>GarvaZo<sup class=\"pi-tm\" {CssScope}>™</sup></span>");

            builder.OpenElement(7, "nav");
            builder.AddAttribute(8, "class", "pi-app-nav");
            builder.AddAttribute(9, CssScope);
            // Uses an exact match, because with prefix matching the empty href would mark Rankings
            // active on every page.
            AddNavLink(builder, 10, "", "Rankings", NavLinkMatch.All);
            AddNavLink(builder, 11, "charts", "Charts");
            AddNavLink(builder, 12, "fundamentals", "Fundamentals");
            AddNavLink(builder, 13, "methodology", "Methodology");
            // The branches use distinct sequence numbers (14 to 27 versus 28), so the diff treats
            // signed-in and signed-out content as different frames.
            if (Auth.IsAuthenticated)
            {
                AddNavLink(builder, 14, "dashboard", "Dashboard");
                AddNavLink(builder, 15, "portfolios", "Portfolios");
                AddNavLink(builder, 16, "journal", "Journal");
                AddNavLink(builder, 17, "watchlists", "Watchlists");

                builder.OpenElement(18, "span");
                builder.AddAttribute(19, "class", "pi-app-user");
                builder.AddAttribute(20, CssScope);
                builder.AddContent(21, Auth.Email);
                builder.CloseElement();

                builder.OpenElement(22, "a");
                // The empty href keeps this a link, and the prevent-default flag below stops the
                // browser from following it, so only SignOut runs.
                builder.AddAttribute(23, "href", "");
                builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignOut));
                builder.AddEventPreventDefaultAttribute(25, "onclick", true);
                builder.AddAttribute(26, CssScope);
                builder.AddContent(27, "Sign out");
                builder.CloseElement();
            }
            else
            {
                AddNavLink(builder, 28, "login", "Sign in");
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(29, "main");
            builder.AddAttribute(30, "class", "pi-app-main");
            builder.AddAttribute(31, CssScope);
            builder.AddContent(32, Body);
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// The region scopes the inner sequence numbers 0 to 3, so repeated calls don't clash with
        /// each other or with the caller's numbers.
        /// </summary>
        private static void AddNavLink(RenderTreeBuilder builder, int sequence, string href, string text, NavLinkMatch match = NavLinkMatch.Prefix)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<NavLink>(0);
            builder.AddComponentParameter(1, "href", href);
            builder.AddComponentParameter(2, nameof(NavLink.Match), match);
            builder.AddComponentParameter(3, nameof(NavLink.ChildContent), (RenderFragment)(content => content.AddContent(0, text)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        protected override void OnInitialized() => Auth.StateChanged += OnAuthChanged;

        /// <summary>
        /// The event may fire outside the renderer's synchronization context, so the rerender goes
        /// through InvokeAsync and the returned task is discarded.
        /// </summary>
        void OnAuthChanged() => _ = InvokeAsync(StateHasChanged);

        void SignOut()
        {
            Auth.Logout();
            Nav.NavigateTo("/", forceLoad: false);
        }

        /// <summary>
        /// AuthService is registered as a singleton, so without this the disposed layout would stay
        /// subscribed and keep receiving calls.
        /// </summary>
        public void Dispose() => Auth.StateChanged -= OnAuthChanged;
    }
}
