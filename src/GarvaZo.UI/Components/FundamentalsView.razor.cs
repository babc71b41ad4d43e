/*
 * Renders a fundamentals panel for one ticker symbol as a Blazor component whose markup is built
 * by hand in BuildRenderTree. OnParametersSetAsync fetches data through IFundamentalsClient only
 * when the trimmed symbol differs, ignoring case, from the last one; it then resets the tab and
 * ignores late replies from earlier fetches. BuildRenderTree reads the shared fields _loading,
 * _data, _activeTab and _freq to draw a loading line, an unavailable notice, or a header card plus
 * a tabbed card. The metrics tab formats snapshot values through SnapshotGroups. The three
 * statement tabs pick an annual or quarterly block via SectionFor and FreqFor, and BuildStatement
 * pivots it into a period-by-line table.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GarvaZo.Web;
using GarvaZo.Web.Models;
using GarvaZo.Web.Services;
namespace GarvaZo.UI.Components
{
    /// <summary>
    /// Component state lives in private fields. Any click handler created through
    /// EventCallback.Factory with this as receiver makes Blazor re-render after it runs, so
    /// handlers only need to assign a field.
    /// </summary>
    public class FundamentalsView : ComponentBase
    {
        /// <summary>
        /// Trimmed symbol of the last accepted parameter set. It is null before the first call and
        /// empty for a blank symbol. It serves both as the skip-if-unchanged key and as the guard
        /// that drops replies for superseded symbols.
        /// </summary>
        private string? _loadedSymbol;
        /// <summary>
        /// True from the start of a fetch until the fetch for the current symbol settles. While
        /// set, BuildRenderTree emits only the status line.
        /// </summary>
        private bool _loading;
        // Data for the symbol we last bound. Null while loading or when nothing's available.
        private SecurityFundamentals? _data;
        // Active tab — one of four views over a single dataset (no extra round-trips on switch).
        private FundTab _activeTab = FundTab.Metrics;
        // Per-statement period toggle. Annual is the default when nothing has been chosen yet.
        private readonly Dictionary<string, StatementFrequency> _freq = new();
        /// <summary>
        /// Whitespace around the value is trimmed and case is ignored when deciding whether to
        /// refetch, so "aapl" after "AAPL" keeps the current data.
        /// </summary>
        [Parameter] public string Symbol { get; set; } = "";
        /// <summary>
        /// Assigned by dependency injection; the null! initializer only silences the nullable
        /// warning, so the service must be registered before the component runs.
        /// </summary>
        [Inject] private IFundamentalsClient Fundamentals { get; set; } = null!;
        // Tabs surfaced as the pill row at the top of the card: the key metrics followed by the
        // three financial statements.
        private static readonly (FundTab key, string label)[] TabDefs = new[]
        {
            (FundTab.Metrics,  "Key Metrics"),
            (FundTab.Income,   "Income Statement"),
            (FundTab.Balance,  "Balance Sheet"),
            (FundTab.CashFlow, "Cash Flow"),
        };

        // Display name. Falls back to the symbol when the payload carries no name, so the header
        // reads sensibly either way.
        private string DisplayName =>
            string.IsNullOrWhiteSpace(_data?.Name) ? _data?.Symbol ?? _loadedSymbol ?? "" : _data!.Name!;

        /// <summary>
        /// Sequence numbers are fixed per source position and are reused on every loop iteration,
        /// which is how Blazor's diff matches elements between renders. A new element needs its own
        /// unused number rather than a renumbering of the existing ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Returns early with only the status paragraph, so neither card nor the disclaimer
            // appears while a fetch is pending.
            if (_loading)
            {
                builder.AddMarkupContent(0, "<p class=\"pi-subtle\" role=\"status\">Loading fundamentals…</p>");
                return;
            }

            // Null data covers a failed fetch, an empty result, and the state before any symbol
            // was set.
            if (_data is null)
            {
                // A blank symbol renders nothing at all, not even the unavailable notice.
                if (string.IsNullOrWhiteSpace(_loadedSymbol)) return;

                builder.OpenElement(1, "div");
                builder.AddAttribute(2, "class", "pi-card");
                builder.OpenElement(3, "p");
                builder.AddAttribute(4, "class", "pi-subtle mb-0");
                builder.AddContent(5, "Fundamentals are not available for ");
                builder.AddContent(6, _loadedSymbol);
                builder.AddContent(7, " right now.");
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            // ---- header card -----------------------------------------------------------------
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "pi-card mb-3");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "d-flex justify-content-between align-items-baseline flex-wrap gap-2 mb-1");
            builder.OpenElement(12, "h3");
            builder.AddAttribute(13, "class", "mb-0");
            // DisplayName falls back to the payload symbol, then to the requested symbol.
            builder.AddContent(14, DisplayName);
            builder.AddMarkupContent(15, "\n                ");
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "pi-subtle");
            builder.AddAttribute(18, "style", "font-weight:400;font-size:.85rem;");
            builder.AddMarkupContent(19, "· ");
            builder.AddContent(20, _data.Symbol);
            builder.CloseElement();
            // The sector tag is emitted only when the payload carries a non-blank sector.
            if (!string.IsNullOrWhiteSpace(_data.Sector))
            {
                builder.OpenElement(21, "span");
                builder.AddAttribute(22, "class", "pi-subtle");
                builder.AddAttribute(23, "style", "font-weight:400;font-size:.85rem;");
                builder.AddMarkupContent(24, "· ");
                builder.AddContent(25, _data.Sector);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n            ");
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "pi-subtle");
            builder.AddAttribute(29, "style", "font-size:.8rem;");
            // The date prefix and its separator appear only when the snapshot has an as-of time.
            // The format gives an abbreviated month, the day and a four-digit year in the current
            // culture. The source attribution below is always written.
            if (_data.Snapshot.AsOfUtc is { } asOf)
            {
                builder.AddContent(30, "As of ");
                builder.AddContent(31, asOf.ToString("MMM d, yyyy"));
                builder.AddMarkupContent(32, " · ");
            }
            builder.AddContent(33, _data.SourceAttribution);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // ---- tabbed card -----------------------------------------------------------------
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "pi-card mb-3");
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "d-flex flex-wrap gap-1 mb-3");
            builder.AddAttribute(38, "role", "tablist");
            builder.AddAttribute(39, "aria-label", "Fundamentals sections");
            // TabDefs fixes both the button order and the labels. _activeTab decides which button
            // gets the active class and aria-selected.
            foreach (var tab in TabDefs)
            {
                var isActive = _activeTab == tab.key;
                builder.OpenElement(40, "button");
                builder.AddAttribute(41, "type", "button");
                // Inactive buttons keep a trailing space after the base class, which has no visual
                // effect.
                builder.AddAttribute(42, "class", "pi-chart-typebtn " + (isActive ? "active" : ""));
                builder.AddAttribute(43, "role", "tab");
                builder.AddAttribute(44, "aria-selected", isActive ? "true" : "false");
                // The foreach variable is fresh per iteration, so each lambda captures its own tab
                // key. Only the active tab changes; _data is reused without another fetch.
                builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _activeTab = tab.key; }));
                builder.AddContent(46, tab.label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n\n        ");
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "role", "tabpanel");
            // Metrics renders snapshot ratios; any other tab falls to the statement branch below.
            if (_activeTab == FundTab.Metrics)
            {
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "pi-table-wrap");
                builder.OpenElement(52, "table");
                builder.AddAttribute(53, "class", "pi-table");
                builder.OpenElement(54, "tbody");
                // Each group emits a two-column header row followed by one label/value row per
                // metric, all pre-formatted as strings by SnapshotGroups.
                foreach (var (group, rows) in SnapshotGroups(_data.Snapshot))
                {
                    builder.OpenElement(55, "tr");
                    builder.OpenElement(56, "th");
                    builder.AddAttribute(57, "colspan", "2");
                    builder.AddAttribute(58, "scope", "colgroup");
                    builder.AddAttribute(59, "class", "pi-subtle");
                    builder.AddAttribute(60, "style", "font-size:.78rem;text-transform:uppercase;letter-spacing:.04em;");
                    builder.AddContent(61, group);
                    builder.CloseElement();
                    builder.CloseElement();
                    foreach (var (label, value) in rows)
                    {
                        builder.OpenElement(62, "tr");
                        builder.OpenElement(63, "th");
                        builder.AddAttribute(64, "scope", "row");
                        builder.AddAttribute(65, "style", "font-weight:400;");
                        builder.AddContent(66, label);
                        builder.CloseElement();
                        builder.AddMarkupContent(67, "\n                                        ");
                        builder.OpenElement(68, "td");
                        builder.AddAttribute(69, "class", "pi-num");
                        builder.AddContent(70, value);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // SectionFor is reached only when _data is non-null, because the early returns
                // above guarantee it; Sections dereferences _data with the null-forgiving
                // operator.
                var section = SectionFor(_activeTab);
                // Each statement keeps its own period choice, defaulting to Annual until its
                // toggle is clicked.
                var freq = FreqFor(section.key);
                // For example, on the Balance tab with Quarterly chosen, this pivots
                // QuarterlyBalanceSheet.
                var (periods, statementRows) = BuildStatement(freq == StatementFrequency.Annual ? section.annual : section.quarterly);

                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "d-flex justify-content-end mb-2");
                builder.OpenElement(73, "div");
                builder.AddAttribute(74, "class", "d-flex gap-1");
                builder.AddAttribute(75, "role", "group");
                builder.AddAttribute(76, "aria-label", section.name + " reporting period");
                builder.OpenElement(77, "button");
                builder.AddAttribute(78, "type", "button");
                builder.AddAttribute(79, "class", "pi-chart-typebtn " + (freq == StatementFrequency.Annual ? "active" : ""));
                builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SetFreq(section.key, StatementFrequency.Annual); }));
                builder.AddContent(81, "Annual");
                builder.CloseElement();
                builder.AddMarkupContent(82, "\n                        ");
                builder.OpenElement(83, "button");
                builder.AddAttribute(84, "type", "button");
                builder.AddAttribute(85, "class", "pi-chart-typebtn " + (freq == StatementFrequency.Quarterly ? "active" : ""));
                builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SetFreq(section.key, StatementFrequency.Quarterly); }));
                builder.AddContent(87, "Quarterly");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // The period toggle above is still rendered, so a user can switch to the other
                // frequency when only one of them is empty.
                if (periods.Count == 0 || statementRows.Count == 0)
                {
                    builder.OpenElement(88, "p");
                    builder.AddAttribute(89, "class", "pi-subtle mb-0");
                    builder.AddContent(90, "Not available for ");
                    builder.AddContent(91, _data.Symbol);
                    builder.AddContent(92, " right now.");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(93, "div");
                    builder.AddAttribute(94, "class", "pi-table-wrap");
                    builder.OpenElement(95, "table");
                    builder.AddAttribute(96, "class", "pi-table");
                    builder.OpenElement(97, "thead");
                    builder.OpenElement(98, "tr");
                    // The first column heads the row labels; the remaining columns are one per
                    // period, in block order.
                    builder.AddMarkupContent(99, "<th scope=\"col\">Line item</th>");
                    foreach (var period in periods)
                    {
                        builder.OpenElement(100, "th");
                        builder.AddAttribute(101, "scope", "col");
                        builder.AddAttribute(102, "class", "pi-num");
                        // PeriodHeader formats each column by the active frequency, so the same
                        // period end reads as a year or as a quarter end.
                        builder.AddContent(103, PeriodHeader(period, freq));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(104, "\n                            ");
                    builder.OpenElement(105, "tbody");
                    foreach (var row in statementRows)
                    {
                        builder.OpenElement(106, "tr");
                        builder.OpenElement(107, "th");
                        builder.AddAttribute(108, "scope", "row");
                        builder.AddAttribute(109, "style", "font-weight:400;");
                        builder.AddContent(110, row.Label);
                        builder.CloseElement();
                        // Values holds one entry per period in the same order as periods, so cells
                        // line up under their headers.
                        foreach (var cell in row.Values)
                        {
                            builder.OpenElement(111, "td");
                            builder.AddAttribute(112, "class", "pi-num");
                            // Cells for periods that lack this line are null and still pass
                            // through Format.MoneyShortOrNa.
                            builder.AddContent(113, Format.MoneyShortOrNa(cell));
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();

            // Static disclaimer, emitted after both cards whenever data is present.
            builder.AddMarkupContent(114, "<p class=\"pi-disclaimer mt-3\">\n        These are objective reported figures and standard financial ratios only. Data is sourced from\n        public feeds (Yahoo Finance) and may be delayed or incomplete. This readout is\n        <strong>not investment advice</strong>, not a recommendation to buy, sell, or hold any security,\n        and not a valuation judgment. GarvaZo<sup class=\"pi-tm\">™</sup> software and analytics are\n        offered under common-law rights and used under license from the owner of the GARVAZO<sup class=\"pi-r\">®</sup>\n        registration, which currently covers investor-matching services.\n    </p>");
        }

        /// <summary>
        /// The await below lets Blazor render the loading state before the client call completes.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            var symbol = (Symbol ?? "").Trim();
            // Returning here keeps the current data, tab and loading flag untouched when the
            // parameter set repeats the same symbol.
            if (string.Equals(symbol, _loadedSymbol, System.StringComparison.OrdinalIgnoreCase)) return;

            // This is set before the await, so the equality checks after the await can tell
            // whether a newer symbol arrived meanwhile.
            _loadedSymbol = symbol;
            _data = null;
            // Every new symbol opens on the metrics tab. The per-statement period choices in _freq
            // are not cleared, so they carry over to the next symbol.
            _activeTab = FundTab.Metrics;

            // A blank symbol records "" as loaded and clears the loading flag; BuildRenderTree
            // then draws nothing.
            if (string.IsNullOrWhiteSpace(symbol)) { _loading = false; return; }

            _loading = true;
            // Any failure from the client is turned into null data, which renders the same "not
            // available" card as an empty result. A fetch that finishes after the symbol changed
            // leaves _data and _loading to the newer symbol's fetch.
            try { var data = await Fundamentals.GetFundamentalsAsync(symbol); if (symbol == _loadedSymbol) _data = data; }
            catch { if (symbol == _loadedSymbol) _data = null; }
            finally { if (symbol == _loadedSymbol) _loading = false; }
        }

        // ---- statement helpers ---------------------------------------------------------------

        private StatementFrequency FreqFor(string key) =>
            _freq.TryGetValue(key, out var f) ? f : StatementFrequency.Annual;
        /// <summary>
        /// Keys are the section keys from Sections, so each statement remembers its own period
        /// toggle.
        /// </summary>
        private void SetFreq(string key, StatementFrequency f) => _freq[key] = f;

        // Section definitions — same shape across IncomeStatement / BalanceSheet / CashFlow
        // (annual + quarterly). One generic block type keeps the body switch uniform.
        private IReadOnlyList<(string key, string name, StatementBlock annual, StatementBlock quarterly)> Sections =>
            new[]
            {
                ("income",   "Income statement", _data!.Statements.AnnualIncome,    _data.Statements.QuarterlyIncome),
                ("balance",  "Balance sheet",    _data.Statements.AnnualBalanceSheet, _data.Statements.QuarterlyBalanceSheet),
                ("cashflow", "Cash flow",        _data.Statements.AnnualCashFlow,    _data.Statements.QuarterlyCashFlow),
            };

        /// <summary>
        /// Sections builds a new array on every access, so each call reads the current _data.
        /// Income, and any tab not listed, maps to the income entry at index 0.
        /// </summary>
        private (string key, string name, StatementBlock annual, StatementBlock quarterly) SectionFor(FundTab tab) =>
            tab switch
            {
                FundTab.Balance  => Sections[1],
                FundTab.CashFlow => Sections[2],
                _                => Sections[0],
            };

        /// <summary>
        /// Pure formatting of the snapshot; the array order here is the on-screen order of the six
        /// groups and their rows.
        /// </summary>
        private static (string group, (string label, string value)[] rows)[] SnapshotGroups(FundamentalsSnapshot s) =>
            new[]
            {
                ("Valuation", new[]
                {
                    ("Trailing P/E",  Format.Ratio(s.TrailingPe)),
                    ("Forward P/E",   Format.Ratio(s.ForwardPe)),
                    ("Price / book",  Format.Ratio(s.PriceToBook)),
                    ("Price / sales", Format.Ratio(s.PriceToSales)),
                    ("EV / EBITDA",   Format.Ratio(s.EvToEbitda)),
                }),
                ("Profitability", new[]
                {
                    ("Gross margin",     Format.PctOrNa(s.GrossMargin)),
                    ("Operating margin", Format.PctOrNa(s.OperatingMargin)),
                    ("Net margin",       Format.PctOrNa(s.NetMargin)),
                    ("Return on equity", Format.PctOrNa(s.ReturnOnEquity)),
                    ("Return on assets", Format.PctOrNa(s.ReturnOnAssets)),
                }),
                ("Growth", new[]
                {
                    ("Revenue growth",  Format.PctOrNa(s.RevenueGrowth)),
                    ("Earnings growth", Format.PctOrNa(s.EarningsGrowth)),
                }),
                ("Financial health", new[]
                {
                    ("Debt / equity",   Format.Ratio(s.DebtToEquity)),
                    ("Current ratio",   Format.Ratio(s.CurrentRatio)),
                    ("Quick ratio",     Format.Ratio(s.QuickRatio)),
                }),
                ("Income", new[]
                {
                    ("Dividend yield",  Format.PctOrNa(s.DividendYield)),
                    ("Payout ratio",    Format.PctOrNa(s.PayoutRatio)),
                }),
                ("Scale", new[]
                {
                    ("Market cap",       Format.MoneyShortOrNa(s.MarketCap)),
                    ("Enterprise value", Format.MoneyShortOrNa(s.EnterpriseValue)),
                }),
            };

        // Reshape one StatementBlock into column headers (period end) + per-line value arrays so
        // the table can render period-as-column markup. Lines keep the order in which they are
        // first seen across the periods.
        private static (IReadOnlyList<StatementPeriod> periods, IReadOnlyList<StatementRow> rows) BuildStatement(StatementBlock block)
        {
            // Takes the periods in the order the block holds them. An empty block yields no
            // periods and no rows, which the renderer treats as unavailable.
            var periods = block.Periods;
            // Records the order in which each line key first appears while walking periods in
            // order and lines within each period.
            var seenOrder = new List<string>();
            // The first label seen for a key wins when later periods use a different label.
            var labelByKey = new Dictionary<string, string>();
            // With period A holding [rev, cost] and period B holding [rev, tax], seenOrder becomes
            // [rev, cost, tax].
            foreach (var p in periods)
                foreach (var l in p.Lines)
                    if (!labelByKey.ContainsKey(l.Key)) { labelByKey[l.Key] = l.Label; seenOrder.Add(l.Key); }

            // One row per distinct line key, in first-seen order.
            var rows = new List<StatementRow>(seenOrder.Count);
            foreach (var key in seenOrder)
            {
                // One slot per period, so the row aligns with the column headers.
                var values = new decimal?[periods.Count];
                for (var i = 0; i < periods.Count; i++)
                    values[i] = periods[i].Lines.FirstOrDefault(l => l.Key == key)?.Value;
                // The label comes from the first occurrence recorded above, not from the period
                // the value came from.
                rows.Add(new StatementRow(labelByKey[key], key, values));
            }
            // Returns the block's own period list so headers and value arrays share one ordering.
            return (periods, rows);
        }

        // Column header: year for annual, "Q ending <month year>" for quarterly. A dash when the
        // period carries no period-end timestamp.
        private static string PeriodHeader(StatementPeriod p, StatementFrequency freq)
        {
            // Quarterly headers name only the month and year of the period end, for example "Q
            // ending" followed by an abbreviated month and a four-digit year.
            if (p.PeriodEndUtc is not { } d) return "—";
            return freq == StatementFrequency.Annual ? d.ToString("yyyy") : "Q ending " + d.ToString("MMM yyyy");
        }

        /// <summary>
        /// Metrics is the default value and the tab restored on every new symbol; TabDefs lists
        /// these in display order.
        /// </summary>
        private enum FundTab { Metrics, Income, Balance, CashFlow }

        /// <summary>
        /// Values is indexed by period position from BuildStatement and may hold nulls for missing
        /// lines.
        /// </summary>
        private sealed record StatementRow(string Label, string Key, decimal?[] Values);
    }
}
