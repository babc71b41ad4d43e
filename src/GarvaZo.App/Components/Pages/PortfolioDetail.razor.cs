/*
 * Renders one portfolio's page directly through RenderTreeBuilder: a sign-in prompt, a loading
 * notice, an error card, or the full layout with metrics, health scores, the AI review, holdings,
 * transactions and an entry form. Load fills the summary, detail and AI-usage fields that
 * BuildRenderTree reads. It runs on first initialization and again whenever AuthService raises
 * StateChanged. AddTransaction and DeleteTxnConfirmed call the portfolio API, clear any shown
 * review and then reload, so the figures on screen come from the server after each change. Each
 * render helper opens its own region, so its sequence numbers can restart at zero without clashing
 * with the caller's.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GarvaZo.App.Services;
using GarvaZo.Web;
using GarvaZo.Web.Models;

namespace GarvaZo.App.Components.Pages;

// Per-portfolio detail, synced with the website (/portfolios/{id}): headline metrics,
// health scores, holdings, transactions, recording new transactions and deleting one,
// and an AI review of the portfolio. Requires sign-in.
[Route("/portfolios/{Id:guid}")]
public class PortfolioDetail : ComponentBase, IDisposable
{
    /// <summary>
    /// Filled from the route's guid segment and passed to the summary, detail, review and
    /// add-transaction calls.
    /// </summary>
    [Parameter] public Guid Id { get; set; }

    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private DashboardAiApiClient AiApi { get; set; } = default!;
    [Inject] private PortfoliosApiClient Api { get; set; } = default!;

    /// <summary>
    /// Stays null until Load fills it, and is reset to null when signed out; while not loading, a
    /// null here or in _detail makes BuildRenderTree show the connection error card.
    /// </summary>
    private DashboardDto? _summary;
    private PortfolioDetailDto? _detail;
    private bool _loading;
    /// <summary>
    /// Id of the single transaction row that currently shows Confirm and Cancel; null means every
    /// row shows the plain delete button. Clicking another row's button moves the prompt to that
    /// row.
    /// </summary>
    private Guid? _confirmDeleteTxn;

    // AI portfolio review state.
    private string? _review;
    /// <summary>
    /// True while a review request is in flight; it disables the review button and replaces the
    /// card body with the analyzing notice.
    /// </summary>
    private bool _reviewLoading;
    /// <summary>
    /// Set when ReviewAsync returns null and cleared at the start of each new attempt.
    /// </summary>
    private bool _reviewError;
    /// <summary>
    /// False when GetStateAsync returns null, which hides the usage counter and the review button.
    /// </summary>
    private bool _aiConfigured;
    private AiUsageDto _usage = new();
    /// <summary>
    /// Whole hours until the AI quota resets, rounded up and never below one: 5400 seconds gives
    /// ceil(1.5) = 2, and 0 seconds gives max(1, 0) = 1.
    /// </summary>
    private int ResetHours => Math.Max(1, (int)Math.Ceiling(_usage.ResetInSeconds / 3600.0));

    // Inline transaction form.
    private TransactionType _type = TransactionType.Buy;
    private string? _symbol;
    /// <summary>
    /// Only editable for Buy and Sell; for other types the form hides it, but its last value is
    /// still sent.
    /// </summary>
    private decimal _quantity;
    /// <summary>
    /// Holds the price for Buy and Sell and the Amount for every other type, since each branch of
    /// the form writes here.
    /// </summary>
    private decimal _price;
    private decimal _fees;
    /// <summary>
    /// Local midnight of today; AddTransaction relabels the date as UTC without shifting it, so the
    /// chosen calendar day is kept.
    /// </summary>
    private DateTime _tradeDate = DateTime.Today;
    private string? _notes;
    // Optional investment-journal entry, added by a buy/sell transaction.
    private bool _addJournal;
    private string? _jReason;
    private string? _jExpected;
    private string? _jRisks;
    private string? _jFalsifier;
    private ThesisHorizon _jHorizon = ThesisHorizon.Unspecified;
    /// <summary>
    /// Driven by a 1 to 5 range slider; 3 is the starting point and the value ResetForm restores.
    /// </summary>
    private int _jConfidence = 3;
    private bool _saving;
    private string? _txnError;

    /// <summary>
    /// Decides both whether the symbol input is rendered and whether AddTransaction sends a symbol
    /// at all.
    /// </summary>
    private bool NeedsSymbol => _type is TransactionType.Buy or TransactionType.Sell or TransactionType.Dividend;

    /// <summary>
    /// Array order is the dropdown order; each option's value is the enum member, and its label is
    /// the text shown.
    /// </summary>
    private static readonly (ThesisHorizon Value, string Label)[] HorizonOptions =
    {
        (ThesisHorizon.Unspecified, "Not specified"),
        (ThesisHorizon.Under1Yr, "Under 1 year"),
        (ThesisHorizon.OneToThreeYr, "1–3 years"),
        (ThesisHorizon.ThreeToFiveYr, "3–5 years"),
        (ThesisHorizon.FivePlusYr, "5+ years"),
    };

    /// <summary>
    /// Checks run in a fixed order: signed out, then loading, then missing data. Only when both
    /// DTOs are present is the two-column layout built.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Auth.IsAuthenticated)
        {
            builder.AddMarkupContent(0, "<div class=\"pi-page-head\"><h1 class=\"pi-h1\">Portfolio</h1></div>\n    <div class=\"pi-card\"><p class=\"pi-subtle mb-2\">Sign in to view this portfolio, synced with the website.</p>\n        <a class=\"btn btn-gold\" href=\"login\">Sign in</a></div>");
            return;
        }
        if (_loading)
        {
            builder.AddMarkupContent(1, "<p class=\"pi-subtle\" role=\"status\">Loading your portfolio…</p>");
            return;
        }
        if (_summary is null || _detail is null)
        {
            builder.AddMarkupContent(2, "<div class=\"pi-page-head\"><h1 class=\"pi-h1\">Portfolio</h1></div>\n    <div class=\"pi-card\"><p class=\"pi-subtle mb-0\" role=\"alert\">Couldn't reach GarvaZo. Check your connection and try again.</p></div>");
            return;
        }

        // Copied to locals after the null check so the helpers receive non-null references.
        var summary = _summary;
        var detail = _detail;

        RenderPageHead(builder, 3, detail);
        RenderMetrics(builder, 4, summary);

        // Bootstrap row with a narrow left column holding health and the entry form, and a wider
        // right column holding the review, holdings and transactions.
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "row g-3");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "col-md-4");
        RenderHealthCard(builder, 9, summary);
        RenderTransactionForm(builder, 10);
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "col-md-8");
        RenderReviewCard(builder, 13);
        RenderHoldingsCard(builder, 14, summary);
        RenderTransactionsCard(builder, 15, detail);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Back link, portfolio name and an optional description, all inside one region so the inner
    /// sequence numbers stay local.
    /// </summary>
    private static void RenderPageHead(RenderTreeBuilder builder, int sequence, PortfolioDetailDto detail)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pi-page-head");
        builder.AddMarkupContent(2, "<a class=\"pi-subtle\" href=\"portfolios\" style=\"font-size:.85rem;\">← Portfolios</a>\n        ");
        builder.OpenElement(3, "h1");
        builder.AddAttribute(4, "class", "pi-h1 mb-0");
        builder.AddContent(5, detail.Name);
        builder.CloseElement();
        // The description paragraph is left out entirely when the text is null, empty or only
        // whitespace.
        if (!string.IsNullOrWhiteSpace(detail.Description))
        {
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "pi-subtle mb-0");
            builder.AddContent(8, detail.Description);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Builds four metric cards. Each card passes its sub-line as a RenderFragment, so the line can
    /// be plain text or, for Health, a badge element.
    /// </summary>
    private static void RenderMetrics(RenderTreeBuilder builder, int sequence, DashboardDto summary)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row g-3 mb-3");
        // Colors the day-change line by the sign of DayChange through Format.GainClass, while the
        // headline value itself keeps the neutral class.
        RenderMetric(builder, 2, "Total value", "value", Format.Money(summary.TotalValue),
            "sub " + Format.GainClass(summary.DayChange),
            b => b.AddContent(0, $"{Format.Signed(summary.DayChange)} ({Format.SignedPct(summary.DayChangePct)}) today"));
        // Here the headline value and the sub-line both take the gain or loss class, so a negative
        // total colors both.
        RenderMetric(builder, 3, "Gain / loss", "value " + Format.GainClass(summary.TotalGainLoss), Format.Signed(summary.TotalGainLoss),
            "sub " + Format.GainClass(summary.TotalGainLoss),
            b => b.AddContent(0, $"{Format.SignedPct(summary.TotalGainLossPct)} vs cost"));
        RenderMetric(builder, 4, "Cash", "value", Format.Money(summary.CashPosition),
            "sub pi-subtle",
            b => b.AddContent(0, $"{Format.Money(summary.InvestedValue)} invested"));
        RenderMetric(builder, 5, "Health", "value", summary.HealthOverall,
            "sub",
            b =>
            {
                b.OpenElement(0, "span");
                b.AddAttribute(1, "class", "pi-badge");
                b.AddContent(2, summary.HealthGrade);
                b.CloseElement();
            });
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shared card markup for one metric: a label, a value span whose class the caller chooses, and
    /// a sub span that renders the supplied fragment.
    /// </summary>
    private static void RenderMetric(RenderTreeBuilder builder, int sequence, string label, string valueClass, object? value, string subClass, RenderFragment sub)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-6 col-md-3");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "pi-card pi-metric");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "label");
        builder.AddContent(6, label);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", valueClass);
        builder.AddContent(10, value);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", subClass);
        builder.AddContent(14, sub);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows the overall score with its grade badge, then one row for each of the four sub-scores
    /// taken from the summary.
    /// </summary>
    private static void RenderHealthCard(RenderTreeBuilder builder, int sequence, DashboardDto summary)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pi-card mb-3");
        builder.AddMarkupContent(2, "<h3>Portfolio health</h3>\n");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "pi-health mb-3");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "score");
        builder.AddContent(7, summary.HealthOverall);
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n");
        builder.OpenElement(9, "div");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "pi-badge");
        builder.AddContent(12, summary.HealthGrade);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n<div class=\"pi-subtle\" style=\"font-size:.8rem;\">out of 100</div>");
        builder.CloseElement();
        builder.CloseElement();
        RenderSubscore(builder, 14, "Diversification", summary.HealthDiversification);
        RenderSubscore(builder, 15, "Concentration", summary.HealthConcentration);
        RenderSubscore(builder, 16, "Income", summary.HealthIncome);
        RenderSubscore(builder, 17, "Cash allocation", summary.HealthCashAllocation);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// One label and value pair; the score is an object, so AddContent renders whatever value the
    /// summary holds.
    /// </summary>
    private static void RenderSubscore(RenderTreeBuilder builder, int sequence, string label, object? score)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pi-subscore");
        builder.OpenElement(2, "span");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.OpenElement(4, "strong");
        builder.AddContent(5, score);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Which fields appear depends on _type. Each branch uses its own fixed sequence numbers, so
    /// the diff can tell the elements apart as they appear and disappear.
    /// </summary>
    private void RenderTransactionForm(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pi-card");
        builder.AddMarkupContent(2, "<h3>Record transaction</h3>\n");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mb-2");
        builder.AddMarkupContent(5, "<label class=\"form-label\">Type</label>\n");
        builder.OpenElement(6, "select");
        builder.AddAttribute(7, "class", "form-select");
        builder.AddAttribute(8, "value", BindConverter.FormatValue<TransactionType>(_type));
        // The binder parses the selected option back into a TransactionType.
        // SetUpdatesAttributeName tells the renderer that this handler updates value, which is the
        // same pairing each bound input below uses.
        builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, (TransactionType value) => _type = value, _type));
        builder.SetUpdatesAttributeName("value");
        // One option per enum member, with the member name as both the value and the visible text.
        foreach (var type in Enum.GetValues<TransactionType>())
        {
            builder.OpenElement(10, "option");
            builder.AddAttribute(11, "value", type);
            builder.AddContent(12, type);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (NeedsSymbol)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "mb-2");
            builder.AddMarkupContent(15, "<label class=\"form-label\">Symbol</label>\n");
            builder.OpenElement(16, "input");
            builder.AddAttribute(17, "class", "form-control text-uppercase");
            builder.AddAttribute(18, "placeholder", "AAPL");
            builder.AddAttribute(19, "value", BindConverter.FormatValue(_symbol));
            builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _symbol = value, _symbol));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Buy and Sell show quantity, price and fees; Dividend shows amount and fees; any other
        // type shows only an amount. Every amount field writes to _price.
        if (_type is TransactionType.Buy or TransactionType.Sell)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "row g-2");
            RenderNumberInput(builder, 23, "col-6 mb-2", "Quantity", _quantity, value => _quantity = value);
            RenderNumberInput(builder, 24, "col-6 mb-2", "Price", _price, value => _price = value);
            builder.CloseElement();
            RenderNumberInput(builder, 25, "mb-2", "Fees", _fees, value => _fees = value);
        }
        else if (_type == TransactionType.Dividend)
        {
            RenderNumberInput(builder, 26, "mb-2", "Amount", _price, value => _price = value);
            RenderNumberInput(builder, 27, "mb-2", "Fees", _fees, value => _fees = value);
        }
        else
        {
            RenderNumberInput(builder, 28, "mb-2", "Amount", _price, value => _price = value);
        }

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "mb-2");
        builder.AddMarkupContent(31, "<label class=\"form-label\">Date</label>\n");
        builder.OpenElement(32, "input");
        builder.AddAttribute(33, "class", "form-control");
        builder.AddAttribute(34, "type", "date");
        // yyyy-MM-dd in the invariant culture is the format an HTML date input reads and posts, so
        // parsing and formatting match.
        builder.AddAttribute(35, "value", BindConverter.FormatValue(_tradeDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(36, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => _tradeDate = value, _tradeDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "mb-2");
        builder.AddMarkupContent(39, "<label class=\"form-label\">Notes <span class=\"pi-subtle\">(optional)</span></label>\n");
        builder.OpenElement(40, "input");
        builder.AddAttribute(41, "class", "form-control");
        builder.AddAttribute(42, "value", BindConverter.FormatValue(_notes));
        builder.AddAttribute(43, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _notes = value, _notes));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // The journal toggle only exists for Buy and Sell. _addJournal keeps its value if the type
        // changes, so AddTransaction checks the type again.
        if (_type is TransactionType.Buy or TransactionType.Sell)
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "mb-2 form-check");
            builder.OpenElement(46, "input");
            builder.AddAttribute(47, "type", "checkbox");
            builder.AddAttribute(48, "class", "form-check-input");
            builder.AddAttribute(49, "id", "journalToggle");
            builder.AddAttribute(50, "checked", BindConverter.FormatValue(_addJournal));
            builder.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _addJournal = value, _addJournal));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(52, "\n<label class=\"form-check-label\" for=\"journalToggle\">📓 Add investment journal entry</label>");
            builder.CloseElement();

            if (_addJournal)
            {
                RenderJournalText(builder, 53, "Why are you making this trade?", _jReason, value => _jReason = value);
                RenderJournalText(builder, 54, "What do you expect to happen?", _jExpected, value => _jExpected = value);
                RenderJournalText(builder, 55, "Risks you considered", _jRisks, value => _jRisks = value);
                RenderJournalText(builder, 56, "What would prove this thesis wrong?", _jFalsifier, value => _jFalsifier = value, "A specific, checkable condition");

                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "class", "mb-2");
                builder.AddMarkupContent(59, "<label class=\"form-label\">Intended horizon</label>\n");
                builder.OpenElement(60, "select");
                builder.AddAttribute(61, "class", "form-select");
                builder.AddAttribute(62, "value", BindConverter.FormatValue<ThesisHorizon>(_jHorizon));
                builder.AddAttribute(63, "onchange", EventCallback.Factory.CreateBinder(this, (ThesisHorizon value) => _jHorizon = value, _jHorizon));
                builder.SetUpdatesAttributeName("value");
                // Options come from HorizonOptions so the readable labels appear instead of raw
                // enum names.
                foreach (var option in HorizonOptions)
                {
                    builder.OpenElement(64, "option");
                    builder.AddAttribute(65, "value", option.Value);
                    builder.AddContent(66, option.Label);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "mb-2");
                builder.OpenElement(69, "label");
                builder.AddAttribute(70, "class", "form-label");
                builder.AddContent(71, $"Confidence: {_jConfidence}/5");
                builder.CloseElement();
                builder.AddMarkupContent(72, "\n");
                builder.OpenElement(73, "input");
                builder.AddAttribute(74, "class", "form-range");
                builder.AddAttribute(75, "type", "range");
                builder.AddAttribute(76, "min", "1");
                builder.AddAttribute(77, "max", "5");
                builder.AddAttribute(78, "value", BindConverter.FormatValue(_jConfidence));
                // The range input posts a string, and the int binder parses it into _jConfidence;
                // the label above reflects it on the next render.
                builder.AddAttribute(79, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _jConfidence = value, _jConfidence));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // Holds a validation or API failure message from the last AddTransaction attempt, shown
        // just above the button.
        if (_txnError != null)
        {
            builder.OpenElement(80, "p");
            builder.AddAttribute(81, "class", "mb-2 pi-loss");
            builder.AddAttribute(82, "style", "font-size:.85rem;");
            builder.AddContent(83, _txnError);
            builder.CloseElement();
        }

        // The button is disabled while saving, and AddTransaction also returns early on _saving,
        // so a second click cannot submit twice.
        builder.OpenElement(84, "button");
        builder.AddAttribute(85, "class", "btn btn-gold w-100");
        builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddTransaction));
        builder.AddAttribute(87, "disabled", _saving);
        builder.AddContent(88, _saving ? "Recording…" : "Record transaction");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Number field that formats and parses with the invariant culture, so 12.5 is written as
    /// "12.5" to match the browser's number input. The setter decides which field receives the
    /// value.
    /// </summary>
    private void RenderNumberInput(RenderTreeBuilder builder, int sequence, string wrapperClass, string label, decimal value, Action<decimal> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", wrapperClass);
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "form-label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n");
        builder.OpenElement(6, "input");
        builder.AddAttribute(7, "class", "form-control");
        builder.AddAttribute(8, "type", "number");
        builder.AddAttribute(9, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Two-row textarea bound through the given setter; the placeholder attribute is added only
    /// when one is passed.
    /// </summary>
    private void RenderJournalText(RenderTreeBuilder builder, int sequence, string label, string? value, Action<string?> setter, string? placeholder = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-2");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "form-label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n");
        builder.OpenElement(6, "textarea");
        builder.AddAttribute(7, "class", "form-control");
        builder.AddAttribute(8, "rows", "2");
        if (placeholder != null)
        {
            builder.AddAttribute(9, "placeholder", placeholder);
        }
        builder.AddAttribute(10, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Header with the usage counter and the run button, then exactly one body state chosen by the
    /// else-if chain below.
    /// </summary>
    private void RenderReviewCard(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pi-card mb-3");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-center mb-2");
        builder.AddMarkupContent(4, "<h3 class=\"mb-0\">🤖 AI portfolio review</h3>\n");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "d-flex align-items-center gap-2");
        if (_aiConfigured)
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "pi-subtle");
            builder.AddAttribute(9, "style", "font-size:.76rem;");
            builder.AddContent(10, $"{_usage.Used} of {_usage.Limit} AI actions used today");
            builder.CloseElement();
        }
        // The button needs both a configured service and remaining quota. It reads "Review my
        // portfolio" until a review exists and "Regenerate" after that.
        if (_aiConfigured && _usage.Remaining > 0)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "btn btn-sm " + (string.IsNullOrEmpty(_review) ? "btn-gold" : "btn-pi"));
            builder.AddAttribute(13, "disabled", _reviewLoading);
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadReview));
            builder.AddContent(15, _reviewLoading ? "Reviewing…" : string.IsNullOrEmpty(_review) ? "Review my portfolio" : "Regenerate");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Order matters: a shown review wins over the unavailable, error and quota messages, so an
        // earlier review stays visible even after a failed rerun.
        if (_reviewLoading)
        {
            builder.AddMarkupContent(16, "<p class=\"pi-subtle mb-0\">Analyzing your portfolio…</p>");
        }
        else if (!string.IsNullOrEmpty(_review))
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "pi-ai");
            builder.AddContent(19, _review);
            builder.CloseElement();
            builder.AddMarkupContent(20, "\n<p class=\"pi-ai-note\">Educational, structural observations only: not investment advice, and not a recommendation to buy, sell, or hold any security.</p>");
        }
        else if (!_aiConfigured)
        {
            builder.AddMarkupContent(21, "<p class=\"pi-subtle mb-0\">AI portfolio reviews aren't available right now.</p>");
        }
        else if (_reviewError)
        {
            builder.AddMarkupContent(22, "<p class=\"pi-subtle mb-0\">Couldn't run the review right now (you may have reached today's AI limit).</p>");
        }
        else if (_usage.Remaining == 0)
        {
            builder.OpenElement(23, "p");
            builder.AddAttribute(24, "class", "pi-subtle mb-0");
            // Pluralizes on ResetHours; for example, 1 gives "1 hour" and 2 gives "2 hours".
            builder.AddContent(25, $"You've used all {_usage.Limit} of today's AI actions. They reset in about {ResetHours} hour{(ResetHours == 1 ? "" : "s")}.");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(26, "<p class=\"pi-subtle mb-0\">Get a clear, educational read on this portfolio's diversification, concentration, and income.</p>");
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows an empty-state hint when there are no holdings, otherwise one table row per holding in
    /// the order the summary lists them.
    /// </summary>
    private static void RenderHoldingsCard(RenderTreeBuilder builder, int sequence, DashboardDto summary)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pi-card mb-3");
        builder.AddMarkupContent(2, "<h3>Holdings</h3>");
        if (summary.Holdings.Count == 0)
        {
            builder.AddMarkupContent(3, "<p class=\"pi-subtle mb-0\">No holdings yet. Record a Buy transaction to get started.</p>");
        }
        else
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "pi-table-wrap");
            builder.OpenElement(6, "table");
            builder.AddAttribute(7, "class", "pi-table");
            builder.AddMarkupContent(8, "<thead><tr><th>Symbol</th><th class=\"pi-num\">Qty</th><th class=\"pi-num\">Avg cost</th><th class=\"pi-num\">Price</th>\n                                <th class=\"pi-num\">Value</th><th class=\"pi-num\">Gain/Loss</th><th class=\"pi-num\">Weight</th></tr></thead>\n");
            builder.OpenElement(9, "tbody");
            foreach (var holding in summary.Holdings)
            {
                builder.OpenElement(10, "tr");

                builder.OpenElement(11, "td");
                builder.OpenElement(12, "strong");
                builder.AddContent(13, holding.Symbol);
                builder.CloseElement();
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "pi-subtle");
                builder.AddAttribute(16, "style", "font-size:.78rem;");
                builder.AddContent(17, holding.Name);
                builder.CloseElement();
                builder.CloseElement();

                // "0.####" prints up to four decimals and drops trailing zeros, so 12.50 becomes
                // "12.5" and 3 becomes "3".
                RenderCell(builder, 18, "pi-num", holding.Quantity.ToString("0.####"));
                RenderCell(builder, 19, "pi-num", Format.Money(holding.AverageCost));
                RenderCell(builder, 20, "pi-num", Format.Money(holding.LastPrice));
                RenderCell(builder, 21, "pi-num", Format.Money(holding.MarketValue));

                builder.OpenElement(22, "td");
                builder.AddAttribute(23, "class", "pi-num " + Format.GainClass(holding.GainLoss));
                builder.AddContent(24, Format.Signed(holding.GainLoss));
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "style", "font-size:.78rem;");
                builder.AddContent(27, Format.SignedPct(holding.GainLossPct));
                builder.CloseElement();
                builder.CloseElement();

                RenderCell(builder, 28, "pi-num", Format.Pct(holding.PortfolioWeight));

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Instance method, unlike the other cards, because the delete buttons read _confirmDeleteTxn
    /// and register handlers on this component.
    /// </summary>
    private void RenderTransactionsCard(RenderTreeBuilder builder, int sequence, PortfolioDetailDto detail)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pi-card");
        builder.AddMarkupContent(2, "<h3>Transactions</h3>");
        if (detail.Transactions.Count == 0)
        {
            builder.AddMarkupContent(3, "<p class=\"pi-subtle mb-0\">No transactions recorded yet.</p>");
        }
        else
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "pi-table-wrap");
            builder.OpenElement(6, "table");
            builder.AddAttribute(7, "class", "pi-table");
            builder.AddMarkupContent(8, "<thead><tr><th>Date</th><th>Type</th><th>Symbol</th><th class=\"pi-num\">Qty</th><th class=\"pi-num\">Price</th><th class=\"pi-num\">Fees</th><th class=\"pi-num\">Cash flow</th><th></th></tr></thead>\n");
            builder.OpenElement(9, "tbody");
            foreach (var txn in detail.Transactions)
            {
                builder.OpenElement(10, "tr");

                // The trade date is stored as midnight UTC of the chosen day, so it is shown as
                // that day.
                RenderCell(builder, 11, null, txn.TradeDateUtc.ToString("MMM d, yyyy"));
                // Appends the notebook mark when the transaction carries a journal entry.
                RenderCell(builder, 12, null, $"{txn.Type} {(txn.HasJournal ? "📓" : "")}");
                RenderCell(builder, 13, null, txn.Symbol ?? "n/a");
                // A zero quantity, as for cash-only types, is shown as "n/a" instead of 0.
                RenderCell(builder, 14, "pi-num", txn.Quantity == 0 ? "n/a" : txn.Quantity.ToString("0.####"));
                RenderCell(builder, 15, "pi-num", Format.Money(txn.Price));
                RenderCell(builder, 16, "pi-num", Format.Money(txn.Fees));
                RenderCell(builder, 17, "pi-num " + Format.GainClass(txn.CashFlow), Format.Signed(txn.CashFlow));

                builder.OpenElement(18, "td");
                builder.AddAttribute(19, "class", "pi-num");
                // Only the row whose id matches _confirmDeleteTxn shows Confirm and Cancel. Cancel
                // just clears the id, and the event callback re-renders the page.
                if (_confirmDeleteTxn == txn.Id)
                {
                    builder.OpenElement(20, "button");
                    builder.AddAttribute(21, "class", "btn btn-sm btn-outline-danger");
                    // Each lambda captures the current loop variable, so every button acts on its
                    // own row's id.
                    builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteTxnConfirmed(txn.Id)));
                    builder.AddContent(23, "Confirm");
                    builder.CloseElement();
                    builder.AddMarkupContent(24, "\n");
                    builder.OpenElement(25, "button");
                    builder.AddAttribute(26, "class", "btn btn-sm btn-pi");
                    builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmDeleteTxn = null));
                    builder.AddContent(28, "Cancel");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(29, "button");
                    builder.AddAttribute(30, "class", "btn btn-sm btn-outline-danger");
                    builder.AddAttribute(31, "aria-label", "Delete transaction");
                    builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmDeleteTxn = txn.Id));
                    builder.AddMarkupContent(33, "✕");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Single table cell inside its own region, so callers can pass any sequence number for the
    /// cell.
    /// </summary>
    private static void RenderCell(RenderTreeBuilder builder, int sequence, string? cssClass, object? content)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddContent(2, content);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Subscribes before the first load; Dispose removes the same handler.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Auth.StateChanged += OnAuthChanged;
        await Load();
    }

    /// <summary>
    /// Signed-out users get both DTOs cleared without any API call, which makes BuildRenderTree
    /// show the sign-in card.
    /// </summary>
    private async Task Load()
    {
        if (!Auth.IsAuthenticated) { _summary = null; _detail = null; return; }
        _loading = true;
        // Forces a render now so the loading notice appears while the awaits below are pending.
        StateHasChanged();
        // The summary, detail and AI state are requested one after another, not in parallel.
        _summary = await Api.GetSummaryAsync(Id);
        _detail = await Api.GetDetailAsync(Id);
        // A null AI state is treated as not configured with a fresh, empty usage object.
        var ai = await AiApi.GetStateAsync(); _aiConfigured = ai?.IsConfigured ?? false; _usage = ai?.Usage ?? new AiUsageDto();
        _loading = false;
    }

    /// <summary>
    /// Marks loading and clears any old error, then renders immediately so the button shows
    /// "Reviewing…" during the call.
    /// </summary>
    private async Task LoadReview()
    {
        _reviewLoading = true; _reviewError = false; StateHasChanged();
        try
        {
            var result = await Api.ReviewAsync(Id);
            // On a null result, the previous review text, if there is one, is kept.
            if (result is null) { _reviewError = true; return; }
            // Usage comes back with the review, so the counter and the button's availability
            // update without another state call.
            _review = result.Text; _usage = result.Usage;
        }
        finally { _reviewLoading = false; }
    }

    /// <summary>
    /// Builds the request from the form fields, validates it locally, posts it, and on success
    /// resets the form and reloads the page data.
    /// </summary>
    private async Task AddTransaction()
    {
        if (_saving) return;
        // Clears the previous message up front, so a stale error does not stay beside a new
        // attempt.
        _txnError = null;
        var request = new AddTransactionRequest
        {
            Type = _type,
            Symbol = NeedsSymbol ? _symbol?.Trim() : null,
            Quantity = _quantity,
            Price = _price,
            Fees = _fees,
            TradeDateUtc = DateTime.SpecifyKind(_tradeDate, DateTimeKind.Utc),
            Notes = string.IsNullOrWhiteSpace(_notes) ? null : _notes,
            // Journal only rides along for buy/sell, matching the per-type visibility of the form.
            Journal = _addJournal && _type is TransactionType.Buy or TransactionType.Sell ? new JournalInputDto
            {
                Reason = _jReason,
                ExpectedOutcome = _jExpected,
                RisksConsidered = _jRisks,
                Falsifier = _jFalsifier,
                Horizon = _jHorizon,
                Confidence = _jConfidence
            } : null
        };

        // Validation runs before _saving is set, so a rejected request never disables the button;
        // the returned message is shown in the form.
        var validationError = TransactionInputValidator.Validate(request);
        if (validationError is not null) { _txnError = validationError; return; }

        _saving = true;
        try
        {
            if (!await Api.AddTransactionAsync(Id, request))
            {
                _txnError = "Couldn't record the transaction right now. Please try again.";
                return;
            }
            // ResetForm leaves _type and _tradeDate alone, so the next entry starts with the same
            // type and date. The review is cleared because it described the holdings before this
            // change.
            ResetForm();
            _review = null;
            await Load();
        }
        finally { _saving = false; }
    }

    /// <summary>
    /// Returns the text, number and journal fields to their starting values.
    /// </summary>
    private void ResetForm()
    {
        _symbol = null;
        _quantity = 0;
        _price = 0;
        _fees = 0;
        _notes = null;
        _addJournal = false;
        _jReason = _jExpected = _jRisks = _jFalsifier = null;
        _jHorizon = ThesisHorizon.Unspecified;
        _jConfidence = 3;
    }

    /// <summary>
    /// Clears the confirmation prompt first, then deletes, drops the review that described the old
    /// holdings, and reloads the summary and detail.
    /// </summary>
    private async Task DeleteTxnConfirmed(Guid txnId)
    {
        _confirmDeleteTxn = null;
        await Api.DeleteTransactionAsync(txnId);
        _review = null;
        await Load();
    }

    // Another component may have signed in or out; refetch
    // with the now-current token instead of waiting for a navigation event.
    private void OnAuthChanged()
    {
        // The event can arrive outside the renderer's context, so InvokeAsync moves the work onto
        // it. StateHasChanged is needed because no UI event follows to trigger a render.
        _ = InvokeAsync(async () => { await Load(); StateHasChanged(); });
    }

    /// <summary>
    /// Unsubscribes so AuthService stops calling Load on a page that has been removed.
    /// </summary>
    public void Dispose() => Auth.StateChanged -= OnAuthChanged;
}
