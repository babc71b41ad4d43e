/*
 * Renders a ranking result as a card built by hand with RenderTreeBuilder. The card holds a header
 * with universe, count, model version and generation time, an optional note about unpriced
 * securities, a table with one row per security and a bar cell per factor, and then a fixed
 * disclaimer. Until Result is set, it shows only a placeholder line. Factor columns follow
 * FactorOrder, and the static header markup must list them in the same order. Money, percentage
 * and gain/loss styling come from the Format helpers.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using GarvaZo.Web;
using GarvaZo.Web.Models;

namespace GarvaZo.UI.Components;

public class RankingsView : ComponentBase
{
    /// <summary>
    /// Null until rankings are available, and the render method shows a placeholder line in that
    /// case.
    /// </summary>
    [Parameter] public RankingResult? Result { get; set; }

    /// <summary>
    /// Fixes the left-to-right order of the factor columns, and the header markup must list the
    /// same factors in this order.
    /// </summary>
    private static readonly RankingFactor[] FactorOrder =
    [ RankingFactor.Value, RankingFactor.Income, RankingFactor.Momentum, RankingFactor.Quality,
      RankingFactor.Stability, RankingFactor.Profitability, RankingFactor.FinancialHealth, RankingFactor.Growth ];

    /// <summary>
    /// Maps a grade to a CSS suffix and ignores plus signs; any grade outside A+ through C, such as
    /// D or an empty string, falls to "d".
    /// </summary>
    private static string GradeClass(string grade) => grade switch
    {
        "A+" or "A"  => "a",
        "B+" or "B"  => "b",
        "C+" or "C"  => "c",
        _            => "d"
    };

    /// <summary>
    /// Sequence numbers are literal constants in source order, so Blazor's diff can match frames
    /// between renders. Keep them fixed and increasing when adding markup, and reuse the same
    /// numbers inside loops as is done here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The placeholder path uses sequence 0, which the full layout doesn't use, and returns
        // before any element is opened.
        if (Result is null)
        {
            builder.AddMarkupContent(0, "<p class=\"pi-subtle\">Computing rankings…</p>");
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "pi-card");

        // Header: universe, count, model version and generation time
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "d-flex justify-content-between align-items-baseline mb-2");
        builder.OpenElement(5, "h3");
        builder.AddAttribute(6, "class", "mb-0");
        builder.AddContent(7, Result.UniverseLabel);
        builder.AddContent(8, " ");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "pi-subtle");
        builder.AddAttribute(11, "style", "font-weight:400;font-size:.85rem;");
        builder.AddMarkupContent(12, "· ");
        builder.AddContent(13, Result.Count);
        builder.AddContent(14, " securities");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n            ");
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "pi-subtle");
        builder.AddAttribute(18, "style", "font-size:.8rem;");
        builder.AddContent(19, "Model v" + Result.ModelVersion + " · ");
        // Uses the current culture's month abbreviation and a 24-hour clock; the UTC suffix is
        // added separately.
        builder.AddContent(20, Result.GeneratedUtc.ToString("MMM d, yyyy HH:mm"));
        builder.AddContent(21, " UTC");
        builder.CloseElement();
        builder.CloseElement();

        if (Result.UnpricedCount > 0)
        {
            // Picks singular or plural verbs, so a count of 1 gives "has" and "is".
            var single = Result.UnpricedCount == 1;
            builder.OpenElement(22, "p");
            builder.AddAttribute(23, "class", "pi-subtle");
            builder.AddAttribute(24, "role", "status");
            builder.AddAttribute(25, "style", "font-size:.85rem;");
            builder.AddContent(26, Result.UnpricedCount);
            builder.AddContent(27, " of ");
            // The denominator adds the unpriced securities back to the ranked count; for example,
            // 3 unpriced and 497 ranked reads "3 of 500 covered securities".
            builder.AddContent(28, Result.Count + Result.UnpricedCount);
            builder.AddMarkupContent(29, " covered securities\n                ");
            builder.AddContent(30, single ? "has" : "have");
            builder.AddMarkupContent(31, " no current price from the data provider and\n                ");
            builder.AddContent(32, single ? "is" : "are");
            builder.AddMarkupContent(33, " not ranked here.\n                Ranking compares securities against each other, so one without a price cannot take part.\n            ");
            builder.CloseElement();
        }

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "pi-table-wrap");
        builder.OpenElement(36, "table");
        builder.AddAttribute(37, "class", "pi-table pi-rank-table");
        // Static header markup whose eight factor columns must stay in FactorOrder's order,
        // because each row writes its factor cells by looping over that array.
        builder.AddMarkupContent(38, "<thead><tr><th>#</th>\n                        <th>Security</th>\n                        <th class=\"pi-num\">Score</th>\n                        <th>Grade</th>\n                        <th class=\"pi-num\" title=\"Value factor score, 0–100\">Value</th>\n                        <th class=\"pi-num\" title=\"Income factor score, 0–100\">Income</th>\n                        <th class=\"pi-num\" title=\"Momentum factor score, 0–100\">Momentum</th>\n                        <th class=\"pi-num\" title=\"Quality factor score, 0–100\">Quality</th>\n                        <th class=\"pi-num\" title=\"Stability factor score, 0–100\">Stability</th>\n                        <th class=\"pi-num\" title=\"Profitability factor score, 0–100\">Profitability</th>\n                        <th class=\"pi-num\" title=\"Financial Health factor score, 0–100\">Fin. Health</th>\n                        <th class=\"pi-num\" title=\"Growth factor score, 0–100\">Growth</th>\n                        <th class=\"pi-num\">Price</th>\n                        <th class=\"pi-num\">Day</th></tr></thead>\n                ");
        builder.OpenElement(39, "tbody");

        // Rows render in the order Result.Securities supplies them, and the Rank shown comes from
        // the data, not from the loop position. No key is set, so rows are diffed by position.
        foreach (var row in Result.Securities)
        {
            builder.OpenElement(40, "tr");

            builder.OpenElement(41, "td");
            builder.AddAttribute(42, "class", "pi-rank-n");
            builder.AddContent(43, row.Rank);
            builder.CloseElement();
            builder.AddMarkupContent(44, "\n                            ");

            builder.OpenElement(45, "td");
            builder.OpenElement(46, "strong");
            builder.AddContent(47, row.Security.Symbol);
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n                                ");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "pi-subtle");
            builder.AddAttribute(51, "style", "font-size:.76rem;");
            builder.AddContent(52, row.Security.Name);
            builder.AddMarkupContent(53, " · ");
            builder.AddContent(54, row.Security.Sector);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(55, "\n                            ");

            builder.OpenElement(56, "td");
            builder.AddAttribute(57, "class", "pi-num");
            builder.OpenElement(58, "strong");
            // Composite score with one decimal place; for example, 71.46 shows as "71.5".
            builder.AddContent(59, row.Composite.ToString("0.0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(60, "\n                            ");

            builder.OpenElement(61, "td");
            builder.OpenElement(62, "span");
            // Builds the class from the grade, so "B+" becomes "pi-grade pi-grade-b".
            builder.AddAttribute(63, "class", "pi-grade pi-grade-" + GradeClass(row.Grade));
            builder.AddContent(64, row.Grade);
            builder.CloseElement();
            builder.CloseElement();

            foreach (var factor in FactorOrder)
            {
                // Every row must carry a score for each factor in FactorOrder, or First throws
                // InvalidOperationException.
                var score = row.Factors.First(s => s.Factor == factor);
                var fillClass = score.IsNeutral ? "pi-fbar-fill pi-fbar-na" : "pi-fbar-fill";
                // The bar width is the score rounded to a whole percent, so 72.6 gives "73%". This
                // relies on scores lying in 0–100, as the header titles state.
                var width = score.Score.ToString("0") + "%";
                // Neutral scores get the pi-fbar-na fill class and a tooltip noting that the
                // factor was not applicable.
                var title = score.IsNeutral ? score.Detail + " (n/a, neutral)" : score.Detail;

                builder.OpenElement(65, "td");
                builder.AddAttribute(66, "class", "pi-num");
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "pi-fbar");
                builder.AddAttribute(69, "title", title);
                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", fillClass);
                builder.AddAttribute(72, "style", "width:" + width);
                builder.CloseElement();
                builder.AddMarkupContent(73, "\n                                        ");
                builder.OpenElement(74, "span");
                builder.AddContent(75, score.Score.ToString("0"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(76, "td");
            builder.AddAttribute(77, "class", "pi-num");
            // Price cell in en-US currency with two decimals.
            builder.AddContent(78, Format.Money(row.Security.LastPrice));
            builder.CloseElement();
            builder.AddMarkupContent(79, "\n                            ");
            builder.OpenElement(80, "td");
            // The colour class comes from the absolute DayChange while the text shows
            // DayChangePct, and a zero change counts as a gain.
            builder.AddAttribute(81, "class", "pi-num " + Format.GainClass(row.Security.DayChange));
            builder.AddContent(82, Format.SignedPct(row.Security.DayChangePct));
            builder.CloseElement();

            builder.CloseElement();
        }

        // Closes tbody, table, the table wrapper div and the card div, in that order, matching the
        // opens above.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The disclaimer is emitted as static markup after the card whenever a result is present.
        builder.AddMarkupContent(83, "<p class=\"pi-disclaimer mt-3\">\n        Rankings are objective analytics generated by a fixed, disclosed algorithm. They are\n        <strong>not investment advice</strong> and not a recommendation to buy, sell, or hold any security.\n        Market data is sourced from public feeds (Yahoo Finance) and may be delayed. GarvaZo<sup class=\"pi-tm\">™</sup>\n        software and analytics are offered under common-law rights and used under license from the owner of\n        the GARVAZO<sup class=\"pi-r\">®</sup> registration, which currently covers investor-matching services.\n    </p>");
    }
}
