/*
 * Page at /fundamentals that lets the user type a ticker and, when the route carries one, renders
 * FundamentalsView for it. Typed text is kept in _lookup. Enter or the button runs Go, which
 * normalises the text and navigates to /fundamentals/{symbol}, so a lookup goes through the route
 * instead of setting the child's parameter directly. When the new route value arrives,
 * OnParametersSet copies it back into the box.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GarvaZo.UI.Components;

namespace GarvaZo.App.Components.Pages;

[Route("/fundamentals")]
[Route("/fundamentals/{Symbol}")]
public class Fundamentals : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>Route parameter, e.g. <c>/fundamentals/AAPL</c>. When empty, only the lookup box is shown.</summary>
    [Parameter] public string? Symbol { get; set; }

    /// <summary>
    /// Holds the raw box text exactly as typed; it is only trimmed and upper-cased inside Go.
    /// </summary>
    private string _lookup = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"pi-page-head\"><div class=\"pi-eyebrow\">Company Fundamentals</div>\n    <h1 class=\"pi-h1\">Fundamentals</h1>\n    <p class=\"pi-subtle mb-0\">\n        Objective valuation, profitability, and financial-health metrics, where available, plus recent\n        income, balance-sheet, and cash-flow statements. This is reference data: not investment advice\n        and not a recommendation to buy, sell, or hold any security.\n    </p></div>\n\n");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "pi-card mb-3");
        builder.AddMarkupContent(3, "<label class=\"form-label\" style=\"font-size:.8rem;\">Symbol</label>\n    ");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex gap-2 align-items-start");

        builder.OpenElement(6, "input");
        builder.AddAttribute(7, "class", "form-control");
        builder.AddAttribute(8, "style", "max-width:15rem;");
        builder.AddAttribute(9, "placeholder", "e.g. AAPL");
        builder.AddAttribute(10, "value", _lookup);
        // Writes every keystroke into _lookup so the button's disabled state and Go see the
        // current text; the value attribute above pushes it back into the box on each render.
        builder.AddAttribute(11, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _lookup = e.Value?.ToString() ?? string.Empty;
        }));
        builder.AddAttribute(12, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddAttribute(13, "autocomplete", "off");
        builder.AddAttribute(14, "aria-label", "Symbol to look up");
        builder.CloseElement();

        builder.AddMarkupContent(15, "\n        ");

        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "btn btn-pi");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Go));
        // Whitespace-only input disables the button, matching the empty check in Go; Enter still
        // reaches Go, which then returns early.
        builder.AddAttribute(19, "disabled", _lookup.Trim().Length == 0);
        builder.AddContent(20, "Look up");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // FundamentalsView is added only for a non-blank route symbol, so plain /fundamentals
        // shows just the header and the lookup box.
        if (!string.IsNullOrWhiteSpace(Symbol))
        {
            builder.OpenComponent<FundamentalsView>(21);
            builder.AddComponentParameter(22, "Symbol", Symbol);
            builder.CloseComponent();
        }
    }

    protected override void OnParametersSet()
    {
        // A blank or missing route symbol leaves _lookup untouched, so text being typed survives;
        // otherwise the box mirrors the route, e.g. arriving at /fundamentals/MSFT fills the box
        // with MSFT.
        if (!string.IsNullOrWhiteSpace(Symbol))
            _lookup = Symbol;
    }

    private void OnKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
            Go();
    }

    private void Go()
    {
        // Example: "  aapl " becomes "AAPL" and navigates to /fundamentals/AAPL; EscapeDataString
        // keeps characters such as a slash inside one path segment, so "BRK/B" is sent as BRK%2FB
        // instead of adding a route segment.
        var s = _lookup.Trim().ToUpperInvariant();
        if (s.Length == 0)
            return;
        Nav.NavigateTo("/fundamentals/" + Uri.EscapeDataString(s));
    }
}
