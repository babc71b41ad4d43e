/*
 * Renders a signed-in user's portfolio dashboard as a hand-built render tree. Depending on state
 * it shows a sign-in prompt, a loading or error note, an empty-portfolio welcome, or the full
 * page: summary cards, health score, allocation, holdings, AI briefing and review panels, and
 * fundamentals. Load fetches the dashboard and AI state, renders, then fetches fundamentals in a
 * second step so that card fills in later. The briefing and review buttons write the returned text
 * and quota back into the one AI state object both panels read. An auth-state subscription reloads
 * everything when sign-in changes and is removed on disposal.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GarvaZo.App.Services;
using GarvaZo.Web;
using GarvaZo.Web.Models;

namespace GarvaZo.App.Components.Pages;

/// <summary>
/// Served at /dashboard; the page writes its own markup in BuildRenderTree and implements
/// IDisposable so the auth-event subscription can be dropped.
/// </summary>
[Route("/dashboard")]
public class Dashboard : ComponentBase, IDisposable
{
    /// <summary>
    /// Auth supplies IsAuthenticated, Email and the StateChanged event that drives reloads; Dash
    /// fetches the dashboard and fundamentals; AiApi reads AI state and generates the briefing and
    /// review.
    /// </summary>
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private DashboardAiApiClient AiApi { get; set; } = default!;
    [Inject] private DashboardApiClient Dash { get; set; } = default!;

    /// <summary>
    /// Null before the first load, after sign-out, and when the dashboard fetch returns nothing;
    /// render treats the last case as a connection failure.
    /// </summary>
    private DashboardDto? _dash;
    /// <summary>
    /// Starts as an empty object and is only ever replaced by another object, since a null fetch
    /// falls back to a new one, so render code reads _ai members without checking _ai itself for
    /// null.
    /// </summary>
    private DashboardAiDto _ai = new();
    /// <summary>
    /// Null means fundamentals have not arrived yet, and the fundamentals card shows a status line
    /// until Load fills it.
    /// </summary>
    private PortfolioFundamentalsDto? _fundamentals;
    /// <summary>
    /// _loading hides the whole page during Load; the two panel flags are independent, so one AI
    /// panel can show progress while the other stays usable, and each hides its own button while
    /// its request runs.
    /// </summary>
    private bool _loading;
    private bool _briefingLoading;
    private bool _reviewLoading;

    /// <summary>
    /// Raw markup reused by the signed-out and error views; AiNote follows every piece of AI text
    /// that is shown.
    /// </summary>
    private const string PageHead =
        "<div class=\"pi-page-head\"><h1 class=\"pi-h1\">Dashboard</h1></div>\r\n    ";

    private const string AiNote =
        "<p class=\"pi-ai-note\">Educational, structural observations only: not investment advice, and not a recommendation to buy, sell, or hold any security.</p>";

    /// <summary>
    /// Whole hours until the daily quota resets, rounded up and clamped to at least
    /// one so the blurb never shows "0 hours" immediately after a request. The
    /// countdown comes from the server so every device sees the same value.
    /// </summary>
    private int ResetHours => Math.Max(1, (int)Math.Ceiling(_ai.Usage.ResetInSeconds / 3600.0));

    /// <summary>
    /// The checks run in a fixed order, and each early return renders one standalone state: signed
    /// out, loading, failed fetch, empty portfolio. Loading is tested before null so a reload shows
    /// neither stale data nor a false error while a fetch runs. Sequence numbers are literals tied
    /// to source positions so the renderer can diff renders; helpers take a base number and reserve
    /// a fixed range after it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Auth.IsAuthenticated)
        {
            builder.AddMarkupContent(0, PageHead);
            builder.AddMarkupContent(1, "<div class=\"pi-card\"><p class=\"pi-subtle mb-2\">Sign in to see your portfolio dashboard and AI insights, synced with the website.</p>\r\n        <a class=\"btn btn-gold\" href=\"login\">Sign in</a></div>");
            return;
        }

        if (_loading)
        {
            builder.AddMarkupContent(2, "<p class=\"pi-subtle\" role=\"status\">Loading your portfolio…</p>");
            return;
        }

        if (_dash is null)
        {
            builder.AddMarkupContent(3, PageHead);
            builder.AddMarkupContent(4, "<div class=\"pi-card\"><p class=\"pi-subtle mb-0\" role=\"alert\">Couldn't reach GarvaZo. Check your connection and try again.</p></div>");
            return;
        }

        // Counts as a new portfolio only with no holdings and cash of exactly zero; any nonzero
        // cash, even with no holdings, shows the full dashboard.
        if (_dash.Holdings.Count == 0 && _dash.CashPosition == 0m)
        {
            builder.AddMarkupContent(5, "<div class=\"pi-card text-center py-5\"><h1 class=\"pi-h1\">Welcome to GarvaZo<sup class=\"pi-tm\">™</sup></h1>\r\n        <p class=\"pi-subtle\">You don't have any holdings yet. Add transactions on the website and they'll appear here.</p></div>");
            return;
        }

        // Each helper opens and closes all of its own elements, so this call order is the
        // on-screen order of the sections.
        RenderHeader(builder);
        RenderBriefing(builder);
        RenderSummaryCards(builder, _dash);
        RenderHealthAndHoldings(builder, _dash);
        RenderFundamentals(builder);
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "pi-page-head d-flex justify-content-between align-items-center flex-wrap gap-2");
        builder.AddMarkupContent(8, "<h1 class=\"pi-h1 mb-0\">Your dashboard</h1>\r\n        ");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "pi-subtle");
        builder.AddAttribute(11, "style", "font-size:.82rem;");
        builder.AddContent(12, "Signed in as ");
        // The email goes through AddContent, so it is encoded as text rather than parsed as
        // markup.
        builder.AddContent(13, Auth.Email);
        builder.AddContent(14, ", synced with the website.");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The quota count appears only when AI is configured; the body below picks one of five states.
    /// </summary>
    private void RenderBriefing(RenderTreeBuilder builder)
    {
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "pi-card mb-3");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "d-flex justify-content-between align-items-center mb-2");
        builder.AddMarkupContent(19, "<h3 class=\"mb-0\">☀\uFE0F Daily briefing</h3>\r\n            ");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "d-flex align-items-center gap-2");
        if (_ai.IsConfigured)
        {
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "pi-subtle");
            builder.AddAttribute(24, "style", "font-size:.76rem;");
            builder.AddContent(25, _ai.Usage.Used);
            builder.AddContent(26, " of ");
            builder.AddContent(27, _ai.Usage.Limit);
            builder.AddContent(28, " AI actions used today");
            builder.CloseElement();
        }
        // Generate needs AI configured, no briefing text yet, no request running and quota left;
        // once a briefing exists there is no button to regenerate it.
        if (_ai.IsConfigured && string.IsNullOrEmpty(_ai.BriefingText) && !_briefingLoading && _ai.Usage.Remaining > 0)
        {
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "class", "btn btn-sm btn-gold");
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadBriefing));
            builder.AddContent(32, "Generate");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Branch order matters: progress text wins, then any existing briefing (still shown when
        // quota is now zero), then the unavailable note, the quota message, and only then the
        // intro.
        if (_briefingLoading)
        {
            builder.AddMarkupContent(33, "<p class=\"pi-subtle mb-0\">Writing your briefing…</p>");
        }
        else if (!string.IsNullOrEmpty(_ai.BriefingText))
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "pi-ai");
            // AddContent renders the AI text as encoded plain text, so any markup inside it is
            // shown literally.
            builder.AddContent(36, _ai.BriefingText);
            builder.CloseElement();
            builder.AddMarkupContent(37, "\r\n            ");
            builder.AddMarkupContent(38, AiNote);
        }
        else if (!_ai.IsConfigured)
        {
            builder.AddMarkupContent(39, "<p class=\"pi-subtle mb-0\">The AI daily briefing isn't available right now.</p>");
        }
        else if (_ai.Usage.Remaining == 0)
        {
            // The quota paragraph takes sequence numbers 40 to 48, which is why the last branch
            // starts at 49.
            RenderQuotaExhausted(builder, 40);
        }
        else
        {
            builder.AddMarkupContent(49, "<p class=\"pi-subtle mb-0\">Your personalized \"good morning\" briefing of how things stand and what to note today.</p>");
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Four cards: total value with today's change, total gain or loss against cost, cash with
    /// invested value, and dividend estimates. Each gain colour class comes from Format.GainClass
    /// applied to the same figure that is displayed.
    /// </summary>
    private static void RenderSummaryCards(RenderTreeBuilder builder, DashboardDto dash)
    {
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "row g-3 mb-3");

        // OpenSummaryCard uses five numbers (52 to 56), so this card's content continues at 57;
        // the same gap of five precedes every card's content below.
        OpenSummaryCard(builder, 52, "Total value");
        builder.OpenElement(57, "span");
        builder.AddAttribute(58, "class", "value");
        builder.AddContent(59, Format.Money(dash.TotalValue));
        builder.CloseElement();
        builder.AddMarkupContent(60, "\r\n                ");
        builder.OpenElement(61, "span");
        builder.AddAttribute(62, "class", "sub " + Format.GainClass(dash.DayChange));
        builder.AddContent(63, Format.Signed(dash.DayChange));
        builder.AddContent(64, " (");
        builder.AddContent(65, Format.SignedPct(dash.DayChangePct));
        builder.AddMarkupContent(66, ") today\r\n                ");
        // These three closes end the change span, then the card and the column that
        // OpenSummaryCard opened.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(67, "\r\n        ");

        OpenSummaryCard(builder, 68, "Total gain / loss");
        builder.OpenElement(73, "span");
        builder.AddAttribute(74, "class", "value " + Format.GainClass(dash.TotalGainLoss));
        builder.AddContent(75, Format.Signed(dash.TotalGainLoss));
        builder.CloseElement();
        builder.AddMarkupContent(76, "\r\n                ");
        builder.OpenElement(77, "span");
        builder.AddAttribute(78, "class", "sub " + Format.GainClass(dash.TotalGainLoss));
        builder.AddContent(79, Format.SignedPct(dash.TotalGainLossPct));
        builder.AddContent(80, " vs cost");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(81, "\r\n        ");

        OpenSummaryCard(builder, 82, "Cash");
        builder.OpenElement(87, "span");
        builder.AddAttribute(88, "class", "value");
        builder.AddContent(89, Format.Money(dash.CashPosition));
        builder.CloseElement();
        builder.AddMarkupContent(90, "\r\n                ");
        builder.OpenElement(91, "span");
        builder.AddAttribute(92, "class", "sub pi-subtle");
        builder.AddContent(93, Format.Money(dash.InvestedValue));
        builder.AddContent(94, " invested");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(95, "\r\n        ");

        OpenSummaryCard(builder, 96, "Est. annual dividends");
        builder.OpenElement(101, "span");
        builder.AddAttribute(102, "class", "value");
        builder.AddContent(103, Format.Money(dash.AnnualDividendIncome));
        builder.CloseElement();
        builder.AddMarkupContent(104, "\r\n                ");
        builder.OpenElement(105, "span");
        builder.AddAttribute(106, "class", "sub pi-subtle");
        builder.AddContent(107, Format.Money(dash.MonthlyDividendIncome));
        builder.AddMarkupContent(108, "/mo · ");
        builder.AddContent(109, Format.Money(dash.DividendIncomeReceived));
        builder.AddContent(110, " received");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Closes the row that holds all four cards.
        builder.CloseElement();
    }

    /// <summary>
    /// Opens the column and card of one summary metric and writes its label; the
    /// caller adds the value lines and closes both elements.
    /// </summary>
    private static void OpenSummaryCard(RenderTreeBuilder builder, int seq, string label)
    {
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", "col-6 col-md-3");
        builder.OpenElement(seq + 2, "div");
        builder.AddAttribute(seq + 3, "class", "pi-card pi-metric");
        // The label is inserted as raw markup, not encoded text, so callers pass literal labels;
        // the trailing whitespace separates it from the value spans the caller adds.
        builder.AddMarkupContent(seq + 4, "<span class=\"label\">" + label + "</span>\r\n                ");
    }

    /// <summary>
    /// Builds one row with two columns: health and allocation on the left, the AI review and
    /// holdings table on the right.
    /// </summary>
    private void RenderHealthAndHoldings(RenderTreeBuilder builder, DashboardDto dash)
    {
        builder.OpenElement(111, "div");
        builder.AddAttribute(112, "class", "row g-3");

        // Left column: health score and allocation.
        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "class", "col-md-4");

        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "pi-card mb-3");
        builder.AddMarkupContent(117, "<h3>Portfolio health</h3>\r\n                ");
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "pi-health mb-3");
        builder.OpenElement(120, "span");
        builder.AddAttribute(121, "class", "score");
        // HealthOverall and HealthGrade are written as given; the "out of 100" caption is static
        // text.
        builder.AddContent(122, dash.HealthOverall);
        builder.CloseElement();
        builder.AddMarkupContent(123, "\r\n                    ");
        builder.OpenElement(124, "div");
        builder.OpenElement(125, "span");
        builder.AddAttribute(126, "class", "pi-badge");
        builder.AddContent(127, dash.HealthGrade);
        builder.CloseElement();
        builder.AddMarkupContent(128, "\r\n                        ");
        builder.AddMarkupContent(129, "<div class=\"pi-subtle\" style=\"font-size:.8rem;\">out of 100</div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(130, "\r\n                ");
        // Each subscore takes five sequence numbers, so the spacers sit at the next free number
        // (136, 142, 148) and each following base skips past them.
        RenderSubscore(builder, 131, "Diversification", dash.HealthDiversification);
        builder.AddMarkupContent(136, "\r\n                ");
        RenderSubscore(builder, 137, "Concentration", dash.HealthConcentration);
        builder.AddMarkupContent(142, "\r\n                ");
        RenderSubscore(builder, 143, "Income", dash.HealthIncome);
        builder.AddMarkupContent(148, "\r\n                ");
        RenderSubscore(builder, 149, "Cash allocation", dash.HealthCashAllocation);
        builder.CloseElement();
        builder.AddMarkupContent(154, "\r\n\r\n            ");

        builder.OpenElement(155, "div");
        builder.AddAttribute(156, "class", "pi-card");
        builder.AddMarkupContent(157, "<h3>Allocation</h3>");
        // Every slice reuses the range 158 to 171 because one loop body is one source position;
        // the next fixed number after the loop is 172.
        foreach (var slice in dash.AllocationByAssetType)
        {
            RenderAllocationRow(builder, 158, slice, "\r\n                        ");
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(172, "\r\n\r\n        \r\n        ");

        // Right column: AI review and holdings table.
        builder.OpenElement(173, "div");
        builder.AddAttribute(174, "class", "col-md-8");
        RenderReview(builder);
        builder.AddMarkupContent(210, "\r\n\r\n            ");
        RenderHoldings(builder, dash);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// value is typed object so numbers or strings both render through AddContent's text
    /// conversion; as in OpenSummaryCard, the label goes in as raw markup.
    /// </summary>
    private static void RenderSubscore(RenderTreeBuilder builder, int seq, string label, object value)
    {
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", "pi-subscore");
        builder.AddMarkupContent(seq + 2, "<span>" + label + "</span>");
        builder.OpenElement(seq + 3, "strong");
        builder.AddContent(seq + 4, value);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shared by the asset-type allocation and the sector breakdown, so the caller passes the base
    /// sequence and the spacer text, and the row uses fourteen numbers, seq to seq+13. The bar
    /// width comes from Width, which clamps the weight, while the figure beside it is Format.Pct of
    /// the weight as given.
    /// </summary>
    private static void RenderAllocationRow(RenderTreeBuilder builder, int seq, AllocationSliceDto slice, string whitespace)
    {
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", "pi-alloc-row");
        builder.OpenElement(seq + 2, "span");
        builder.AddContent(seq + 3, slice.Label);
        builder.CloseElement();
        builder.AddMarkupContent(seq + 4, whitespace);
        builder.OpenElement(seq + 5, "div");
        builder.AddAttribute(seq + 6, "class", "pi-alloc-track");
        builder.OpenElement(seq + 7, "div");
        builder.AddAttribute(seq + 8, "class", "pi-alloc-fill");
        builder.AddAttribute(seq + 9, "style", "width:" + Width(slice.Weight));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(seq + 10, whitespace);
        builder.OpenElement(seq + 11, "span");
        builder.AddAttribute(seq + 12, "class", "pi-num");
        builder.AddContent(seq + 13, Format.Pct(slice.Weight));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Unlike the briefing, the review keeps a button once text exists, labelled Regenerate. Both
    /// buttons call LoadReview and appear only when AI is configured, no review request runs and
    /// quota remains.
    /// </summary>
    private void RenderReview(RenderTreeBuilder builder)
    {
        builder.OpenElement(175, "div");
        builder.AddAttribute(176, "class", "pi-card mb-3");

        builder.OpenElement(177, "div");
        builder.AddAttribute(178, "class", "d-flex justify-content-between align-items-center mb-2");
        builder.AddMarkupContent(179, "<h3 class=\"mb-0\">🤖 AI portfolio review</h3>");
        if (_ai.IsConfigured && !_reviewLoading && _ai.Usage.Remaining > 0)
        {
            if (string.IsNullOrEmpty(_ai.ReviewText))
            {
                builder.OpenElement(180, "button");
                builder.AddAttribute(181, "class", "btn btn-sm btn-gold");
                builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadReview));
                builder.AddContent(183, "Review my portfolio");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(184, "button");
                builder.AddAttribute(185, "class", "btn btn-sm btn-pi");
                builder.AddAttribute(186, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadReview));
                builder.AddContent(187, "Regenerate");
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // Branch order mirrors the briefing panel: progress text, existing review, unavailable
        // note, quota message, intro.
        if (_reviewLoading)
        {
            builder.AddMarkupContent(188, "<p class=\"pi-subtle mb-0\">Analyzing your portfolio…</p>");
        }
        else if (!string.IsNullOrEmpty(_ai.ReviewText))
        {
            // The timestamp shows only when ReviewUtc holds a value; the stored UTC time is
            // converted to the device's local zone and printed as abbreviated month, day, year and
            // 12-hour time.
            if (_ai.ReviewUtc is DateTime generatedUtc)
            {
                builder.OpenElement(189, "div");
                builder.AddAttribute(190, "class", "pi-subtle");
                builder.AddAttribute(191, "style", "font-size:.78rem;margin-bottom:.4rem;");
                builder.AddContent(192, "Review generated on ");
                builder.AddContent(193, generatedUtc.ToLocalTime().ToString("MMM d, yyyy h:mm tt"));
                builder.CloseElement();
            }
            builder.OpenElement(194, "div");
            builder.AddAttribute(195, "class", "pi-ai");
            builder.AddContent(196, _ai.ReviewText);
            builder.CloseElement();
            builder.AddMarkupContent(197, "\r\n                    ");
            builder.AddMarkupContent(198, AiNote);
        }
        else if (!_ai.IsConfigured)
        {
            builder.AddMarkupContent(199, "<p class=\"pi-subtle mb-0\">AI portfolio reviews aren't available right now.</p>");
        }
        else if (_ai.Usage.Remaining == 0)
        {
            // Takes 200 to 208, so the intro paragraph uses 209 and the spacer after RenderReview
            // uses 210.
            RenderQuotaExhausted(builder, 200);
        }
        else
        {
            builder.AddMarkupContent(209, "<p class=\"pi-subtle mb-0\">Get a clear, educational read on your diversification, concentration, and income.</p>");
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Wording follows ResetHours: a ResetInSeconds of 5400 gives 1.5, rounded up to "about 2
    /// hours"; at 3600 or less, including zero, it reads "about 1 hour", with no plural s.
    /// </summary>
    private void RenderQuotaExhausted(RenderTreeBuilder builder, int seq)
    {
        builder.OpenElement(seq, "p");
        builder.AddAttribute(seq + 1, "class", "pi-subtle mb-0");
        builder.AddContent(seq + 2, "You've used all ");
        builder.AddContent(seq + 3, _ai.Usage.Limit);
        builder.AddContent(seq + 4, " of today's AI actions. They reset in about ");
        builder.AddContent(seq + 5, ResetHours);
        builder.AddContent(seq + 6, " hour");
        builder.AddContent(seq + 7, ResetHours == 1 ? "" : "s");
        builder.AddContent(seq + 8, ".");
        builder.CloseElement();
    }

    /// <summary>
    /// One table row per holding; every row reuses sequence numbers 220 to 250, and cellGap
    /// supplies the whitespace between cells.
    /// </summary>
    private static void RenderHoldings(RenderTreeBuilder builder, DashboardDto dash)
    {
        builder.OpenElement(211, "div");
        builder.AddAttribute(212, "class", "pi-card");
        builder.AddMarkupContent(213, "<h3>Holdings</h3>\r\n                ");
        builder.OpenElement(214, "div");
        builder.AddAttribute(215, "class", "pi-table-wrap");
        builder.OpenElement(216, "table");
        builder.AddAttribute(217, "class", "pi-table");
        builder.AddMarkupContent(218, "<thead><tr><th>Symbol</th><th class=\"pi-num\">Qty</th><th class=\"pi-num\">Price</th>\r\n                            <th class=\"pi-num\">Value</th><th class=\"pi-num\">Gain/Loss</th><th class=\"pi-num\">Weight</th></tr></thead>\r\n                    ");
        builder.OpenElement(219, "tbody");
        foreach (var holding in dash.Holdings)
        {
            const string cellGap = "\r\n                                ";

            builder.OpenElement(220, "tr");

            builder.OpenElement(221, "td");
            builder.OpenElement(222, "strong");
            builder.AddContent(223, holding.Symbol);
            builder.CloseElement();
            builder.OpenElement(224, "div");
            builder.AddAttribute(225, "class", "pi-subtle");
            builder.AddAttribute(226, "style", "font-size:.78rem;");
            builder.AddContent(227, holding.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(228, cellGap);

            builder.OpenElement(229, "td");
            builder.AddAttribute(230, "class", "pi-num");
            // "0.####" prints up to four decimals and drops trailing zeros: 12.5000 shows as
            // "12.5", 3 as "3", and 0.123456 rounds to "0.1235". The current culture decides the
            // decimal separator.
            builder.AddContent(231, holding.Quantity.ToString("0.####"));
            builder.CloseElement();
            builder.AddMarkupContent(232, cellGap);

            builder.OpenElement(233, "td");
            builder.AddAttribute(234, "class", "pi-num");
            builder.AddContent(235, Format.Money(holding.LastPrice));
            builder.CloseElement();
            builder.AddMarkupContent(236, cellGap);

            builder.OpenElement(237, "td");
            builder.AddAttribute(238, "class", "pi-num");
            builder.AddContent(239, Format.Money(holding.MarketValue));
            builder.CloseElement();
            builder.AddMarkupContent(240, cellGap);

            builder.OpenElement(241, "td");
            // The gain cell holds the signed amount with the signed percentage on a smaller second
            // line, both coloured by the amount's class.
            builder.AddAttribute(242, "class", "pi-num " + Format.GainClass(holding.GainLoss));
            builder.AddContent(243, Format.Signed(holding.GainLoss));
            builder.OpenElement(244, "div");
            builder.AddAttribute(245, "style", "font-size:.78rem;");
            builder.AddContent(246, Format.SignedPct(holding.GainLossPct));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(247, cellGap);

            builder.OpenElement(248, "td");
            builder.AddAttribute(249, "class", "pi-num");
            builder.AddContent(250, Format.Pct(holding.PortfolioWeight));
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The card has three states: pending while _fundamentals is null, a no-data note when no
    /// metric has a Value (including when there are no metrics), and otherwise metric tiles
    /// followed by the sector breakdown. The disclaimer is written in every state.
    /// </summary>
    private void RenderFundamentals(RenderTreeBuilder builder)
    {
        builder.OpenElement(251, "div");
        builder.AddAttribute(252, "class", "row g-3 mt-0");
        builder.OpenElement(253, "div");
        builder.AddAttribute(254, "class", "col-12");
        builder.OpenElement(255, "div");
        builder.AddAttribute(256, "class", "pi-card");
        builder.AddMarkupContent(257, "<h3 class=\"mb-1\">Portfolio fundamentals</h3>\r\n                ");
        builder.AddMarkupContent(258, "<p class=\"pi-subtle mb-3\" style=\"font-size:.85rem;\">Objective, value-weighted fundamentals across your holdings. Descriptive reference data, not a valuation judgment.</p>");

        if (_fundamentals is null)
        {
            builder.AddMarkupContent(259, "<p class=\"pi-subtle mb-0\" role=\"status\">Aggregating your fundamentals…</p>");
        }
        else if (!_fundamentals.Metrics.Any(m => m.Value != null))
        {
            builder.AddMarkupContent(260, "<p class=\"pi-subtle mb-0\">No fundamental data is available for your current holdings.</p>");
        }
        else
        {
            builder.OpenElement(261, "div");
            builder.AddAttribute(262, "class", "row g-3 mb-1");
            foreach (var metric in _fundamentals.Metrics)
            {
                const string lineGap = "\r\n                                    ";

                builder.OpenElement(263, "div");
                builder.AddAttribute(264, "class", "col-6 col-md-3");
                builder.OpenElement(265, "div");
                builder.AddAttribute(266, "class", "pi-card pi-metric");
                builder.OpenElement(267, "span");
                builder.AddAttribute(268, "class", "label");
                builder.AddContent(269, metric.Label);
                builder.CloseElement();
                builder.AddMarkupContent(270, lineGap);
                builder.OpenElement(271, "span");
                builder.AddAttribute(272, "class", "value");
                // MetricValue chooses percent or ratio formatting by Kind; the coverage line below
                // is Format.Pct of the metric's Coverage.
                builder.AddContent(273, MetricValue(metric));
                builder.CloseElement();
                builder.AddMarkupContent(274, lineGap);
                builder.OpenElement(275, "span");
                builder.AddAttribute(276, "class", "sub pi-subtle");
                builder.AddContent(277, Format.Pct(metric.Coverage));
                builder.AddContent(278, " of equity value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(279, "\r\n                    ");
            builder.AddMarkupContent(280, "<p class=\"pi-subtle mb-3\" style=\"font-size:.8rem;\">Value-weighted across your stock holdings.</p>");
            builder.AddMarkupContent(281, "<h4 class=\"mb-2\" style=\"font-size:1rem;\">Sector breakdown</h4>");
            foreach (var sector in _fundamentals.Sectors)
            {
                // Sector rows start at base 282 and use 282 to 295, apart from the asset-type
                // rows' range, so the note after them takes 296.
                RenderAllocationRow(builder, 282, sector, "\r\n                            ");
            }
            builder.AddMarkupContent(296, "<p class=\"pi-subtle mb-0\" style=\"font-size:.8rem;\">Share of total portfolio value, including cash.</p>");
        }

        builder.AddMarkupContent(297, "<p class=\"pi-disclaimer mt-3\">\r\n                    These are objective reported figures and standard financial ratios only. Data is sourced from\r\n                    public feeds (Yahoo Finance) and may be delayed or incomplete. This readout is\r\n                    <strong>not investment advice</strong>, not a recommendation to buy, sell, or hold any security,\r\n                    and not a valuation judgment. GarvaZo<sup class=\"pi-tm\">™</sup> software and analytics are\r\n                    offered under common-law rights and used under license from the owner of the GARVAZO<sup class=\"pi-r\">®</sup>\r\n                    registration, which currently covers investor-matching services.\r\n                </p>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes before the first load so a sign-in change during loading still triggers a reload;
    /// Dispose removes the handler.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Auth.StateChanged += OnAuthChanged;
        await Load();
    }

    /// <summary>
    /// When signed out, all three data fields are cleared so nothing from the previous session
    /// stays on screen, and no fetch is made; the next render shows the sign-in prompt.
    /// </summary>
    private async Task Load()
    {
        if (!Auth.IsAuthenticated)
        {
            _dash = null;
            _ai = new DashboardAiDto();
            _fundamentals = null;
            return;
        }

        // Clears fundamentals and renders the loading note before awaiting, so a reload shows
        // neither the old dashboard nor the old fundamentals while fetching.
        _loading = true;
        _fundamentals = null;
        StateHasChanged();
        // A null result leaves _dash null, which render shows as the connection error; the AI
        // state is still fetched either way.
        _dash = await Dash.GetAsync();
        // The AI state rides alongside the dashboard so the page and the AI
        // panels render together; a missing field collapses to configured-off and
        // an empty quota rather than breaking the dashboard.
        _ai = await AiApi.GetStateAsync() ?? new DashboardAiDto();
        _loading = false;

        // Fundamentals are fetched only once the dashboard itself has rendered,
        // and failure-tolerant (an unavailable endpoint just leaves its own card
        // without data, it never blocks the dashboard above).
        if (_dash is not null)
        {
            // This render shows the dashboard with the fundamentals card pending while the second
            // fetch runs.
            StateHasChanged();
            // The final render with fundamentals comes from the caller: ComponentBase after
            // OnInitializedAsync finishes, or the explicit StateHasChanged in OnAuthChanged.
            _fundamentals = await Dash.GetFundamentalsAsync() ?? new PortfolioFundamentalsDto();
        }
    }

    /// <summary>
    /// Display string for one aggregated metric, formatted the same way the price
    /// detail's headline ratios are.
    /// </summary>
    private static string MetricValue(WeightedMetricDto m) => m.Kind == 1 ? Format.PctOrNa(m.Value) : Format.Ratio(m.Value);

    // ---- AI panels (regenerated on demand; the server counts daily) ----

    private async Task LoadBriefing()
    {
        // Setting the flag before the await shows progress text and hides Generate, because the
        // event callback re-renders once the handler yields and again when it finishes. A null
        // result keeps the earlier text and usage; otherwise both are replaced, and BriefingUtc is
        // stamped from the device clock only when Generated is true.
        _briefingLoading = true;
        var result = await AiApi.GenerateBriefingAsync();
        if (result is not null)
        {
            _ai.BriefingText = result.Text;
            _ai.Usage = result.Usage;
            if (result.Generated) _ai.BriefingUtc = DateTime.UtcNow;
        }
        _briefingLoading = false;
    }

    private async Task LoadReview()
    {
        // Same flow as LoadBriefing; here the stamped ReviewUtc feeds the "Review generated on"
        // line.
        _reviewLoading = true;
        var result = await AiApi.GenerateReviewAsync();
        if (result is not null)
        {
            _ai.ReviewText = result.Text;
            _ai.Usage = result.Usage;
            if (result.Generated) _ai.ReviewUtc = DateTime.UtcNow;
        }
        _reviewLoading = false;
    }

    private static string Width(decimal weight)
    {
        // Example: a weight of 0.375 gives "37.5%". Values outside 0 to 1 are clamped so the bar
        // never overflows its track or goes negative. Invariant culture keeps the point CSS needs.
        var pct = Math.Clamp((double)weight, 0, 1) * 100;   // weight is 0..1
        // "0.#" keeps at most one decimal, so 0.33333 becomes "33.3%".
        return pct.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    private void OnAuthChanged()
    {
        // InvokeAsync runs the reload on the renderer's dispatcher, which a handler raised by a
        // service event needs. The explicit StateHasChanged is required because neither a
        // lifecycle method nor a UI event re-renders after this path. The returned task is
        // discarded.
        _ = InvokeAsync(async () => { await Load(); StateHasChanged(); });
    }

    /// <summary>
    /// Removing the handler keeps the auth service from calling into this component, or holding it,
    /// after the page is gone.
    /// </summary>
    public void Dispose() => Auth.StateChanged -= OnAuthChanged;
}
