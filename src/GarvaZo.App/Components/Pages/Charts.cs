/*
 * Serves the /charts route as a mostly static page. It shows a fixed heading block, then the
 * shared price chart component from the UI library, then a fixed disclaimer. Both text blocks are
 * constant markup emitted around that single child component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace GarvaZo.App.Components.Pages
{
    [Route("/charts")]
    public class Charts : ComponentBase
    {
        /// <summary>
        /// This h1 is where the router's focus-on-navigate selector moves focus when the page
        /// opens.
        /// </summary>
        private const string PageHead = @"<div class=""pi-page-head""><div class=""pi-eyebrow"">Public-Market Research</div>
    <h1 class=""pi-h1"">Price Charts</h1>
    <p class=""pi-subtle mb-0"">
        Chart any public stock, fund, or ETF with candlestick, OHLC-bar, or line views, plus
        volume and transparently-calculated technical indicators. These are objective analytics.
        Each indicator also shows an impersonal, mechanical Bullish, Bearish, or Neutral reading
        of its own current value.
    </p></div>

";

        private const string Disclaimer = @"<p class=""pi-disclaimer mt-3"">
    Price charts, technical indicators, and their Bullish, Bearish, or Neutral readings are
    objective price data and standard mathematical classifications of each indicator's own
    value. They are impersonal and mechanical, <strong>not personalized investment advice</strong>
    and not a recommendation to buy, sell, or hold any security. Market data is sourced from public feeds (Yahoo Finance)
    and may be delayed. GarvaZo<sup class=""pi-tm"">™</sup> analytics are offered under
    common-law rights and used under license from the owner of the GARVAZO<sup class=""pi-r"">®</sup> registration,
    which currently covers investor-matching services.
</p>";

        /// <summary>
        /// There is no branching here, so the constant sequence numbers 0 to 3 stay stable across
        /// renders. The chart component gets no parameters from this page.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, PageHead);
            builder.OpenComponent<GarvaZo.UI.Components.PriceChart>(1);
            builder.CloseComponent();
            builder.AddMarkupContent(2, "\r\n\r\n");
            builder.AddMarkupContent(3, Disclaimer);
        }
    }
}
