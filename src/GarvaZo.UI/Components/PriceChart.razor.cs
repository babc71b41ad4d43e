using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using GarvaZo.Web;
using GarvaZo.Web.Models;
using GarvaZo.Web.Services;
using System.Globalization;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;

namespace GarvaZo.UI.Components;

/// <summary>Security price history, one symbol at a time, with a line, OHLC bar, or candlestick view.</summary>
public class PriceChart : ComponentBase, IAsyncDisposable
{
    // -------------------------------------------------------------------
    //  Symbol search / typeahead
    // -------------------------------------------------------------------

    [Inject] private IPriceHistoryService Prices { get; set; } = default!;
    /// <summary>
    /// Used only to import the optional arrow-key navigation module; focus moves go through
    /// `ElementReference.FocusAsync` instead.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Session-wide record of the applied indicator set. It is read at initialization, written only
    /// through `PublishSession`, and its `Changed` event is subscribed in `OnInitializedAsync` and
    /// unsubscribed in `DisposeAsync`.
    /// </summary>
    [Inject] private IIndicatorSetState SetState { get; set; } = default!;
    /// <summary>
    /// Server calls for saved indicator sets; its `CanManageAsync` answer decides whether the set
    /// select, the Manage button and the manager modal render at all.
    /// </summary>
    [Inject] private IIndicatorSetClient Sets { get; set; } = default!;
    /// <summary>
    /// Fetches the visitor's watchlists and adds symbols to them; the lists are fetched again after
    /// every successful add so the quick-add button sees the new membership.
    /// </summary>
    [Inject] private IChartWatchlistsClient Watchlists { get; set; } = default!;
    [Inject] private IChartHoldingsClient Holdings { get; set; } = default!;
    /// <summary>
    /// Typeahead lookups; each call receives the cancellation token of the newest keystroke so
    /// earlier searches can be abandoned.
    /// </summary>
    [Inject] private ISymbolSearchClient Search { get; set; } = default!;
    /// <summary>
    /// `IsAiConfigured` decides whether the synthesize button renders, and `ExplainAsync` produces
    /// the synthesis text and the remaining-quota figures.
    /// </summary>
    [Inject] private IChartCommentaryClient Commentary { get; set; } = default!;

    /// <summary>
    /// Read once, during `OnInitializedAsync`, where it is trimmed, upper-cased and loaded when it
    /// is not blank.
    /// </summary>
    [Parameter] public string? Symbol { get; set; }

    /// <summary>
    /// Optional left-rail symbol list. When non-empty, the chart shows the list instead of the user's
    /// holdings and watchlists and can step through it with the arrow keys.
    /// See <see cref="ChartSymbolList"/>.
    /// </summary>
    [Parameter] public ChartSymbolList? SymbolList { get; set; }

    // Search + load:
    private string _symbolInput = "";
    /// <summary>
    /// Upper-cased symbol that `LoadAsync` requests; empty means nothing has been requested yet.
    /// Rail items compare against it case-insensitively to mark the active row.
    /// </summary>
    private string _symbol = "";
    /// <summary>
    /// Starts at one year; `SetRange` refetches when it changes, and a host symbol list can replace
    /// it at initialization.
    /// </summary>
    private ChartRange _range = ChartRange.OneYear;
    /// <summary>
    /// Pure view setting passed to the chart; switching it never refetches.
    /// </summary>
    private ChartType _type = ChartType.Candle;
    private bool _showVolume = true;
    /// <summary>
    /// Results of the latest completed search. An empty array is used instead of null so the render
    /// check on `Count` needs no null test.
    /// </summary>
    private IReadOnlyList<SymbolMatch> _matches = Array.Empty<SymbolMatch>();
    /// <summary>
    /// Hides the menu without discarding `_matches`; the menu renders only when this is true and
    /// there are matches.
    /// </summary>
    private bool _showMatches;
    /// <summary>
    /// Token source of the newest pending search. Every keystroke, Enter and Escape cancels it so a
    /// slower, older search cannot reopen the menu.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Empty rather than null when the lookup is skipped or fails, which lets the rail checks test
    /// `Count` directly.
    /// </summary>
    private IReadOnlyList<HoldingDto> _holdings = Array.Empty<HoldingDto>();
    private IReadOnlyList<WatchlistDto> _watchlists = Array.Empty<WatchlistDto>();
    /// <summary>
    /// A search fires only after this many milliseconds pass with no further keystroke, because
    /// each new keystroke cancels the delay.
    /// </summary>
    private const int SearchDebounceMs = 250;

    // Right-rail tabs (Holdings | Watchlist).
    private enum RailTab { Holdings, Watchlist }
    /// <summary>
    /// Starts on Holdings; initialization switches it to Watchlist when there are no holdings but
    /// at least one watchlist.
    /// </summary>
    private RailTab _railTab = RailTab.Holdings;

    // Watchlist tab:
    private Guid? _selectedWatchlistId;
    private string _pendingAddSymbol = "";  // symbol awaiting list selection (>1 lists)
    private bool _watchlistBusy;            // collapse rapid clicks while the add request is in flight
    private string? _watchlistAddNote;      // feedback under the add button; cleared when a new chart loads
    private bool _watchlistPickerOpen;      // >1 watchlists: a modal is choosing which list gets the symbol
    /// <summary>
    /// Set when the picker opens and cleared in `OnAfterRenderAsync`, so focus moves to the picker
    /// title once, after the title element exists.
    /// </summary>
    private bool _pickerNeedsFocus;
    private ElementReference _pickerTitle;       // receives focus when the picker opens
    private ElementReference _addWatchlistBtn;   // returned to when the picker closes

    // Shared range and chart-type definitions:
    private static readonly ChartRange[] AllRanges =
    {
        ChartRange.OneMonth, ChartRange.ThreeMonths, ChartRange.SixMonths, ChartRange.OneYear, ChartRange.FiveYears,
    };
    /// <summary>
    /// Radio options in display order, each paired with the label shown next to its button.
    /// </summary>
    private static readonly (ChartType Value, string Label)[] ChartTypes =
    {
        (ChartType.Candle, "Candles"), (ChartType.OhlcBar, "OHLC bars"), (ChartType.Line, "Line"),
    };

    /// <summary>
    /// Reselecting the current range does nothing. Without a symbol the new range is only stored
    /// and is used by the next load.
    /// </summary>
    private async Task SetRange(ChartRange r)
    {
        if (r == _range) return;

        _range = r;
        if (_symbol.Length > 0) await LoadAsync();
    }
    /// <summary>
    /// The next render passes the new type straight to the chart.
    /// </summary>
    private void SetType(ChartType t) { _type = t; }   // pure view change: no re-fetch
    /// <summary>
    /// The checkbox change carries a boolean; any other value, including null, turns the volume
    /// bars off.
    /// </summary>
    private void ToggleVolume(ChangeEventArgs e)
        => _showVolume = e.Value is true;

    // -------------------------------------------------------------------
    //  Indicators
    // -------------------------------------------------------------------

    private const int MaxIndicators = 12;     // overlays colour-cycle; this keeps the legend readable
    /// <summary>
    /// Mutated in place by add, remove and parameter edits; every change is followed by
    /// `BuildSeries`, and the list order decides the colour slots.
    /// </summary>
    private readonly List<IndicatorSpec> _active = new();   // evaluated study instances, in chart order
    /// <summary>
    /// Counter for `IndicatorSpec.Instance`, starting at 1 and only ever increasing. Removal
    /// matches on `Instance`, so two studies of the same kind stay distinct.
    /// </summary>
    private int _nextInstance = 1;
    /// <summary>
    /// Points at the same object held in `_active`, so parameter edits made through the popover
    /// change the charted study directly.
    /// </summary>
    private IndicatorSpec? _editing;          // the active study whose popover is open
    private string? _pickerNote;

    // Output:
    private IReadOnlyList<ChartSeries> _overlays = Array.Empty<ChartSeries>();
    private IReadOnlyList<IndicatorPane> _panes = Array.Empty<IndicatorPane>();
    /// <summary>
    /// Swatch text and colour pairs, cleared and refilled by `BuildSeries`; an empty list hides the
    /// legend row.
    /// </summary>
    private readonly List<(string Text, string Colour)> _legend = new();

    /// <summary>
    /// The most recent full history, kept so the indicators can be recomputed
    /// from the data that is already on the page, without another round trip.
    /// </summary>
    private PriceHistory? _history;

    /// <summary>
    /// One row of the indicator commentary: the study, its textbook lesson, the plain-English reading
    /// of its current value, and its impersonal Bullish/Bearish/Neutral classification.
    /// </summary>
    private sealed record IndicatorReadingRow(
        string Label, IndicatorLesson? Lesson, string Reading, Favorability Favorability);

    /// <summary>
    /// One row for each study that produced output in the latest `BuildSeries`. An empty list hides
    /// the whole commentary section, the AI button included.
    /// </summary>
    private readonly List<IndicatorReadingRow> _readings = new();

    /// <summary>
    /// The last close of the displayed history, used to frame indicator readings in terms of where the
    /// price stands (a SAR dot above or below it, a band relative to it).
    /// </summary>
    private double? _lastClose;

    // Load and commentary state:
    private bool _loading;
    /// <summary>
    /// Compared after the fetch and again in the catch and finally blocks, so only the newest load
    /// sets the error or clears `_loading`.
    /// </summary>
    private int _loadSeq;          // bumped per load; a result from an older load is dropped
    /// <summary>
    /// Non-null while the latest load failed. The card shows this text in place of the chart even
    /// if an older `_history` is still held.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Set when the fetch returned null or no bars; shown after the loading and error states take
    /// no precedence.
    /// </summary>
    private bool _noData;
    /// <summary>
    /// True while a synthesis request is in flight; disables the button and replaces the output
    /// with a progress line.
    /// </summary>
    private bool _aiLoading;
    private string? _aiText;
    private string? _aiNote;
    /// <summary>
    /// Mirrors `result.Generated` and controls whether the advice disclaimer follows the synthesis
    /// text.
    /// </summary>
    private bool _aiGenerated;

    // Indicator-set state:
    private bool _canManageSets;
    private IReadOnlyList<IndicatorSetDto> _sets = Array.Empty<IndicatorSetDto>();
    /// <summary>
    /// Value of the set select. Null selects the "No set applied" option, and a host symbol list's
    /// studies clear it because they are not a saved set.
    /// </summary>
    private Guid? _selectedSetId;
    /// <summary>
    /// Disables set buttons and inputs while a delete or save call is running; reset in finally
    /// blocks so a failure cannot leave it stuck.
    /// </summary>
    private bool _setBusy;
    /// <summary>
    /// Feedback text shown in whichever modal view is open; `OpenManager` and `StartEditor` clear
    /// it.
    /// </summary>
    private string? _setNote;
    /// <summary>
    /// Live status next to the set select, describing the last apply or clear.
    /// </summary>
    private string? _applyNote;

    // Manager modal state:
    private bool _managerOpen;
    /// <summary>
    /// Switches the one modal between the set list and the create/edit form; the wide layout is
    /// used for the form.
    /// </summary>
    private bool _editorOpen;
    private Guid? _editingSetId;        // null while creating a new set
    private Guid? _confirmingDeleteId;  // the row whose Delete is armed; the next click commits
    /// <summary>
    /// Focus returns here when the manager closes.
    /// </summary>
    private ElementReference _manageTrigger;
    /// <summary>
    /// First focus target when the manager opens, and the wrap target when Tab leaves the end of
    /// the dialog.
    /// </summary>
    private ElementReference _closeButton;
    /// <summary>
    /// Rendered with tabindex -1 so script can focus it without adding it to the Tab order; it
    /// receives focus after view swaps and deletes.
    /// </summary>
    private ElementReference _modalTitle;
    private ElementReference _lastFocusable; // rendered with the footer in either view; receives shift+tab

    /// <summary>
    /// Flags where focus should move once the modal's next render has happened. Actions that swap
    /// one view for another would otherwise strand focus on the element that was just removed from
    /// the screen, which keyboard and screen-reader users experience as having lost the page.
    /// </summary>
    private enum ModalFocus { None, Close, Title }
    /// <summary>
    /// Consumed by `OnAfterRenderAsync` only while the manager is open.
    /// </summary>
    private ModalFocus _pendingFocus;

    // Inline editor state inside the modal (the create/edit form):
    private readonly List<IndicatorSpec> _editorActive = new();
    /// <summary>
    /// Reset to 1 each time an editor opens, so draft instance numbers are local to that draft.
    /// </summary>
    private int _editorNextInstance = 1;
    /// <summary>
    /// The draft study whose parameter popover is open inside the form; Escape closes this before
    /// anything else.
    /// </summary>
    private IndicatorSpec? _editorEditing;
    private string? _editorPickerNote;

    /// <summary>DataAnnotations form model for the create/edit set form.</summary>
    private sealed class SetEditModel
    {
        /// <summary>
        /// Checked when `TrySaveEditor` calls `Validate`, through the `DataAnnotationsValidator`
        /// rendered inside the form; failures appear in the name's `ValidationMessage`.
        /// </summary>
        [Required(ErrorMessage = "Name your set."), MaxLength(120, ErrorMessage = "Keep the name under 120 characters.")]
        public string Name { get; set; } = "";

        [MaxLength(200, ErrorMessage = "Keep the description under 200 characters.")]
        public string? Description { get; set; }

        /// <summary>
        /// Bound to the checkbox in the form. Saving calls `SetDefaultAsync` only when this is true
        /// and the set is not already the default.
        /// </summary>
        public bool MakeDefault { get; set; }
    }

    /// <summary>
    /// Replaced each time an editor opens; `StartEditor` then builds a new `_editContext` around
    /// it, because an `EditContext` is tied to one model instance.
    /// </summary>
    private SetEditModel _editModel = new();
    private EditContext? _editContext;

    // Left-rail arrow-key keyboard nav (optional JS module; degrades cleanly without it):
    private IJSObjectReference? _navModule;
    /// <summary>
    /// Handed to the script so key presses can call back into `StepSymbol`; disposed in
    /// `DisposeAsync`.
    /// </summary>
    private DotNetObjectReference<PriceChart>? _navRef;
    /// <summary>
    /// Set only by `StepSymbol`, so focus follows keyboard steps but not mouse clicks.
    /// </summary>
    private bool _focusActiveRail;

    /// <summary>
    /// Pinned reference glyphs. Inline SVG, decorative only: every affected control carries its own
    /// accessible name, and user-supplied values are never injected this way.
    /// </summary>
    private static readonly MarkupString PencilIcon = new(
        """<svg viewBox="0 0 16 16" width="15" height="15" fill="none" stroke="currentColor" stroke-width="1.4" stroke-linecap="round" stroke-linejoin="round" aria-hidden="true"><path d="M11.3 2.4l2.3 2.3L6 12.3l-2.9.6.6-2.9z"/><path d="M10.1 3.6l2.3 2.3"/></svg>""");
    /// <summary>
    /// Replaced by the "Yes, delete" text while its row's delete is armed.
    /// </summary>
    private static readonly MarkupString TrashIcon = new(
        """<svg viewBox="0 0 16 16" width="15" height="15" fill="none" stroke="currentColor" stroke-width="1.4" stroke-linecap="round" stroke-linejoin="round" aria-hidden="true"><path d="M3 4.5h10"/><path d="M6.4 4.5V3h3.2v1.5"/><path d="M4.6 4.5l.5 8h5.8l.5-8"/></svg>""");

    // -------------------------------------------------------------------
    //  Markup
    // -------------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are literals fixed to each call site, so the renderer's diff can match
        // frames across renders. The layout holds a main column (toolbar, then chart card)
        // followed by at most one rail; the modals are emitted after the layout element closes.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pi-chart-layout");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "pi-chart-main");
        RenderToolbar(builder);
        builder.AddMarkupContent(165, "\n");
        RenderChartCard(builder);
        builder.CloseElement();

        // The host symbol list wins whenever it has items. Without it, the portfolio rail appears
        // only if there is at least one holding or watchlist; otherwise no rail renders.
        if (SymbolList is { Items: { Count: > 0 } } list)
            RenderSymbolListRail(builder, list);
        else if (_holdings.Count > 0 || _watchlists.Count > 0)
            RenderPortfolioRail(builder);

        builder.CloseElement();

        // The modal also needs `_canManageSets`, so a failed capability check keeps it hidden even
        // if it was opened.
        if (_managerOpen && _canManageSets)
            RenderSetManager(builder);

        // The watchlist picker renders independently of the set manager.
        if (_watchlistPickerOpen)
            RenderWatchlistPicker(builder);
    }

    /// <summary>Search box, range and type switches, volume toggle, indicator picker and set controls.</summary>
    private void RenderToolbar(RenderTreeBuilder builder)
    {
        // The toolbar card holds the controls row, then the active-study chips, then the parameter
        // popover for the study being edited.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "pi-card mb-3");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "pi-chart-controls");

        // Symbol typeahead and Load button.
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "pi-typeahead");
        builder.AddMarkupContent(10, "<label class=\"form-label\" style=\"font-size:.8rem;\">Symbol or company</label>\n");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "d-flex gap-2 align-items-start");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "pi-typeahead-box");
        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "class", "form-control");
        builder.AddAttribute(17, "style", "max-width:15rem;");
        builder.AddAttribute(18, "placeholder", "e.g. AAPL or Apple");
        builder.AddAttribute(19, "value", _symbolInput);
        // Each keystroke goes to `OnSymbolInput`, which debounces, cancels older searches and
        // fills `_matches`.
        builder.AddAttribute(20, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSymbolInput));
        // Enter loads the typed text and Escape closes the menu; both cancel a pending search.
        builder.AddAttribute(21, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        // The blur handler waits briefly before hiding the menu so a click on a suggestion can
        // still land.
        builder.AddAttribute(22, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBoxBlur));
        builder.AddAttribute(23, "autocomplete", "off");
        builder.CloseElement();

        // Both conditions are needed: `_showMatches` hides stale results without clearing them,
        // and an empty result set never opens an empty menu.
        if (_showMatches && _matches.Count > 0)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "pi-typeahead-menu");
            foreach (var match in _matches)
            {
                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "type", "button");
                builder.AddAttribute(28, "class", "pi-typeahead-item");
                // Since C# 5 each foreach iteration gets its own `match` variable, so every
                // suggestion button loads its own symbol.
                builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickMatch(match)));
                builder.OpenElement(30, "span");
                builder.AddAttribute(31, "class", "pi-typeahead-sym");
                builder.AddContent(32, match.Symbol);
                builder.CloseElement();
                builder.AddMarkupContent(33, "\n");
                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "pi-typeahead-name");
                builder.AddContent(36, match.Name);
                builder.CloseElement();
                // The asset-type tag is left out entirely when the search result carries none.
                if (!string.IsNullOrEmpty(match.AssetType))
                {
                    builder.OpenElement(37, "span");
                    builder.AddAttribute(38, "class", "pi-typeahead-type");
                    builder.AddContent(39, match.AssetType);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(40, "\n");
        builder.OpenElement(41, "button");
        builder.AddAttribute(42, "class", "btn btn-pi");
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadFromInput));
        // Disabled during a load to cut down on overlapping requests; `LoadAsync` still discards
        // any result that an even later load supersedes.
        builder.AddAttribute(44, "disabled", _loading);
        builder.AddContent(45, "Load");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Range buttons.
        builder.AddMarkupContent(46, "\n");
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "d-flex gap-1 flex-wrap");
        foreach (var range in AllRanges)
        {
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "class", "pi-chart-typebtn " + (range == _range ? "active" : ""));
            // `SetRange` returns a Task, and the event callback awaits it, so the refetch it may
            // start runs inside the click.
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRange(range)));
            builder.AddContent(52, ChartRangeInfo.Label(range));
            builder.CloseElement();
        }
        builder.CloseElement();

        // Chart type radio group.
        builder.AddMarkupContent(53, "\n");
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "pi-chart-radio");
        builder.AddAttribute(56, "role", "radiogroup");
        builder.AddAttribute(57, "aria-label", "Chart type");
        // Each option is a real radio input sharing one name, so the browser provides arrow-key
        // movement within the group.
        foreach (var (value, label) in ChartTypes)
        {
            builder.OpenElement(58, "label");
            builder.AddAttribute(59, "class", "pi-chart-radio-opt " + (value == _type ? "active" : ""));
            builder.OpenElement(60, "input");
            builder.AddAttribute(61, "type", "radio");
            builder.AddAttribute(62, "name", "pi-charttype");
            builder.AddAttribute(63, "checked", value == _type);
            // Changing the type only sets a field; the chart picks up the new type on the next
            // render with no fetch.
            builder.AddAttribute(64, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => SetType(value)));
            builder.CloseElement();
            builder.AddMarkupContent(65, "\n");
            builder.OpenElement(66, "span");
            builder.AddContent(67, label);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Volume toggle.
        builder.AddMarkupContent(68, "\n");
        builder.OpenElement(69, "label");
        builder.AddAttribute(70, "class", "pi-indi-toggle");
        builder.OpenElement(71, "input");
        builder.AddAttribute(72, "type", "checkbox");
        // Checked state comes from `_showVolume`, and `ToggleVolume` reads the boolean the change
        // event carries.
        builder.AddAttribute(73, "checked", _showVolume);
        builder.AddAttribute(74, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleVolume));
        builder.CloseElement();
        builder.AddMarkupContent(75, " Volume");
        builder.CloseElement();

        builder.AddMarkupContent(76, "\n");
        // The toolbar picker gets the live `_active` list and a compact layout; its add requests
        // run through `AddIndicator`, which enforces the cap.
        builder.OpenComponent<IndicatorPicker>(77);
        builder.AddComponentParameter(78, "Layout", PickerLayout.CompactList);
        builder.AddComponentParameter(79, "Active", _active);
        builder.AddComponentParameter(80, "OnAdd", EventCallback.Factory.Create<IndicatorKind>(this, AddIndicator));
        // `AddIndicator` fills this note when the cap is reached, and `BuildSeries` fills it when
        // a study fails to compute.
        builder.AddComponentParameter(81, "Note", _pickerNote);
        // The editor's picker uses a different prefix and is on the page at the same time while
        // the manager is open.
        builder.AddComponentParameter(82, "IdPrefix", "pi-pick-tb");
        builder.CloseComponent();

        // All set controls, the select, Manage button and status, render only when the visitor may
        // manage sets.
        if (_canManageSets)
        {
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "pi-indi-sets");
            builder.AddMarkupContent(85, "<span class=\"pi-indi-sets-label\">Sets</span>\n");
            builder.OpenElement(86, "select");
            builder.AddAttribute(87, "class", "pi-indi-sets-select");
            builder.AddAttribute(88, "aria-label", "Apply a saved indicator set");
            builder.AddAttribute(89, "aria-describedby", "pi-sets-hint");
            // An empty value selects the first option, "No set applied", whenever no set is
            // selected.
            builder.AddAttribute(90, "value", _selectedSetId?.ToString() ?? "");
            // Every change applies the chosen set, or clears it, immediately; there is no separate
            // Apply button.
            builder.AddAttribute(91, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSelectAndApply));
            // Disabled while a set delete or save is running, because those calls can change
            // `_sets` and the selection.
            builder.AddAttribute(92, "disabled", _setBusy);
            builder.OpenElement(93, "option");
            builder.AddAttribute(94, "value");
            builder.AddContent(95, "No set applied");
            builder.CloseElement();
            foreach (var set in _sets)
            {
                builder.OpenElement(96, "option");
                // The option value is the set's Guid; `OnSelectAndApply` parses it back, and the
                // empty first option fails that parse, which means clear.
                builder.AddAttribute(97, "value", set.Id);
                builder.AddContent(98, set.IsDefault ? set.Name + " (default)" : set.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(99, "\n");
            builder.AddMarkupContent(100, "<span id=\"pi-sets-hint\" class=\"visually-hidden\">Changing this applies the set to the chart immediately.</span>\n");
            builder.OpenElement(101, "button");
            builder.AddAttribute(102, "type", "button");
            builder.AddAttribute(103, "class", "btn btn-sm pi-indi-sets-btn");
            builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenManager));
            builder.AddAttribute(105, "aria-haspopup", "dialog");
            // Reflects the modal's state for assistive technology on the button that opens it.
            builder.AddAttribute(106, "aria-expanded", _managerOpen ? "true" : "false");
            // Captured so `CloseManager` can return focus to this button.
            builder.AddElementReferenceCapture(107, r => _manageTrigger = r);
            builder.AddContent(108, "Manage sets");
            builder.CloseElement();
            builder.AddMarkupContent(109, "\n");
            builder.OpenElement(110, "span");
            builder.AddAttribute(111, "class", "pi-subtle pi-indi-sets-status");
            builder.AddAttribute(112, "role", "status");
            builder.AddAttribute(113, "aria-live", "polite");
            // Lives in a polite live region so apply and clear messages are announced without
            // moving focus.
            builder.AddContent(114, _applyNote);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Active indicator chips.
        if (_active.Count > 0)
        {
            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "pi-indi-bar mt-3");
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "pi-indi-chips");
            builder.AddAttribute(119, "role", "list");
            builder.AddAttribute(120, "aria-label", "Active indicators");
            foreach (var spec in _active)
            {
                builder.OpenElement(121, "span");
                builder.AddAttribute(122, "class", "pi-indi-chip");
                builder.AddAttribute(123, "role", "listitem");
                builder.OpenElement(124, "span");
                builder.AddAttribute(125, "class", "pi-indi-chip-label");
                builder.AddContent(126, spec.Label);
                builder.CloseElement();
                // The gear button appears only for studies that have parameters; parameterless
                // studies show just the remove button.
                if (IndicatorCatalog.Get(spec.Kind).Params.Count > 0)
                {
                    builder.OpenElement(127, "button");
                    builder.AddAttribute(128, "class", "pi-indi-chip-btn");
                    builder.AddAttribute(129, "aria-label", "Edit " + spec.Label + " parameters");
                    // Opens the popover on this exact spec object, so edits change the charted
                    // study.
                    builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditIndicator(spec)));
                    builder.AddMarkupContent(131, "⚙");
                    builder.CloseElement();
                }
                builder.OpenElement(132, "button");
                builder.AddAttribute(133, "class", "pi-indi-chip-btn");
                builder.AddAttribute(134, "aria-label", "Remove " + spec.Label);
                // `RemoveIndicator` removes by instance number and closes the popover when it
                // belonged to the removed study.
                builder.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveIndicator(spec)));
                builder.AddMarkupContent(136, "×");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Parameter popover for the study being edited.
        if (_editing is not null)
        {
            var info = IndicatorCatalog.Get(_editing.Kind);
            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "pi-indi-popover");
            builder.AddAttribute(139, "role", "dialog");
            builder.AddAttribute(140, "aria-label", info.Name + " parameters");
            builder.OpenElement(141, "div");
            builder.AddAttribute(142, "class", "pi-indi-popover-title");
            builder.AddContent(143, info.Name);
            builder.AddContent(144, " parameters");
            builder.CloseElement();
            builder.AddMarkupContent(145, "\n");
            builder.OpenElement(146, "div");
            builder.AddAttribute(147, "class", "d-flex gap-2 flex-wrap");
            for (int i = 0; i < info.Params.Count; i++)
            {
                // `i` is one variable shared by every iteration of a for loop. Without this copy,
                // each input's handler would write to index `Params.Count` once the loop had
                // finished.
                int idx = i;
                var def = info.Params[idx];
                builder.OpenElement(148, "label");
                builder.AddAttribute(149, "class", "pi-indi-param");
                builder.OpenElement(150, "span");
                builder.AddContent(151, def.Name);
                builder.CloseElement();
                builder.AddMarkupContent(152, "\n");
                builder.OpenElement(153, "input");
                builder.AddAttribute(154, "type", "number");
                // Integer parameters step by whole numbers and the rest by hundredths;
                // `SetParamCore` rounds integer values in any case.
                builder.AddAttribute(155, "step", def.Integer ? "1" : "0.01");
                // Bounds and values go through `N` so a culture with comma decimals cannot produce
                // a value the number input rejects.
                builder.AddAttribute(156, "min", N(def.Min));
                builder.AddAttribute(157, "max", N(def.Max));
                builder.AddAttribute(158, "value", N(_editing.Params[idx]));
                // `_editing` is read when the event fires. `SetParam` clamps, rounds and stores
                // the value, then rebuilds every series.
                builder.AddAttribute(159, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => SetParam(_editing!, idx, e.Value)));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(160, "\n");
            builder.OpenElement(161, "button");
            builder.AddAttribute(162, "class", "btn btn-sm btn-pi mt-2");
            // Closing only clears `_editing`; the values already entered stay applied.
            builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditor));
            builder.AddContent(164, "Done");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>The chart card: load status, the chart itself, event notes and the indicator commentary.</summary>
    private void RenderChartCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(166, "div");
        builder.AddAttribute(167, "class", "pi-card");

        // Loading takes precedence over an error, an error over no-data, and no-data over the
        // chart. A stale `_history` is therefore hidden while a newer load fails.
        if (_loading)
        {
            builder.AddMarkupContent(168, "<p class=\"pi-subtle mb-0\" role=\"status\">Loading chart…</p>");
        }
        else if (_error is not null)
        {
            builder.OpenElement(169, "p");
            builder.AddAttribute(170, "class", "pi-subtle mb-0");
            builder.AddAttribute(171, "role", "alert");
            builder.AddContent(172, _error);
            builder.CloseElement();
        }
        else if (_noData)
        {
            builder.OpenElement(173, "p");
            builder.AddAttribute(174, "class", "pi-subtle mb-0");
            builder.AddAttribute(175, "role", "status");
            builder.AddMarkupContent(176, "No price history is available for ");
            // The fetch can return null, and then the requested symbol names the missing history
            // instead.
            builder.AddContent(177, _history?.Symbol ?? _symbol);
            builder.AddMarkupContent(178, " right now.");
            builder.CloseElement();
        }
        else if (_history is not null)
        {
            RenderHistory(builder, _history);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Draws the header, the legend, the chart, the event notes for the loaded symbol, and the
    /// indicator commentary with its optional AI synthesis, in that order.
    /// </summary>
    private void RenderHistory(RenderTreeBuilder builder, PriceHistory history)
    {
        // Header: symbol, name, watchlist shortcut, fundamentals link and bar summary.
        builder.OpenElement(179, "div");
        builder.AddAttribute(180, "class", "d-flex justify-content-between align-items-baseline mb-2 flex-wrap gap-2");
        builder.OpenElement(181, "div");
        builder.AddAttribute(182, "class", "d-flex align-items-baseline flex-wrap gap-2");
        builder.OpenElement(183, "h3");
        builder.AddAttribute(184, "class", "mb-0");
        builder.AddContent(185, history.Symbol);
        // The company name is shown only when present and different from the symbol, so
        // symbol-only results do not repeat themselves.
        if (!string.IsNullOrWhiteSpace(history.Name) && history.Name != history.Symbol)
        {
            builder.OpenElement(186, "span");
            builder.AddAttribute(187, "class", "pi-subtle");
            builder.AddAttribute(188, "style", "font-weight:400;font-size:.85rem;");
            builder.AddMarkupContent(189, "· ");
            builder.AddContent(190, history.Name);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The button hides when there are no watchlists, no bars, or when the symbol is already on
        // the list it would target.
        if (CanAddToWatchlist())
        {
            builder.OpenElement(191, "button");
            builder.AddAttribute(192, "type", "button");
            builder.AddAttribute(193, "class", "pi-add-watchlist-btn");
            builder.AddAttribute(194, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAddToWatchlist));
            // Disabled while an add is in flight so repeated clicks cannot send duplicate adds.
            builder.AddAttribute(195, "disabled", _watchlistBusy);
            builder.AddAttribute(196, "title", "Add " + history.Symbol + " to a watchlist");
            // Captured so closing the watchlist picker can return focus here.
            builder.AddElementReferenceCapture(197, r => _addWatchlistBtn = r);
            builder.AddContent(198, "+ Watchlist");
            builder.CloseElement();
        }

        builder.OpenElement(199, "a");
        builder.AddAttribute(200, "href", "/fundamentals/" + history.Symbol);
        builder.AddAttribute(201, "class", "pi-subtle");
        builder.AddAttribute(202, "style", "font-size:.8rem;text-decoration:underline;");
        builder.AddAttribute(203, "title", "View fundamentals for " + history.Symbol);
        builder.AddMarkupContent(204, "Fundamentals →");
        builder.CloseElement();
        builder.AddMarkupContent(205, "\n");
        builder.OpenElement(206, "span");
        builder.AddAttribute(207, "class", "pi-subtle");
        builder.AddAttribute(208, "style", "font-size:.75rem;");
        builder.AddAttribute(209, "role", "status");
        builder.AddAttribute(210, "aria-live", "polite");
        // Cleared by every new load, so an add message never sits under a different symbol.
        builder.AddContent(211, _watchlistAddNote);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(212, "\n");
        builder.OpenElement(213, "span");
        builder.AddAttribute(214, "class", "pi-subtle");
        builder.AddAttribute(215, "style", "font-size:.8rem;");
        // Bar count, range label and generation time summarize what the chart was built from.
        builder.AddContent(216, history.Count);
        builder.AddMarkupContent(217, " bars · ");
        builder.AddContent(218, ChartRangeInfo.Label(_range));
        builder.AddMarkupContent(219, " · daily · ");
        builder.AddContent(220, history.GeneratedUtc.ToString("MMM d, yyyy HH:mm"));
        builder.AddMarkupContent(221, " UTC");
        builder.CloseElement();
        builder.CloseElement();

        // Only band overlays, moving-average lines, SAR dots and multi-line panes add legend
        // entries.
        if (_legend.Count > 0)
        {
            builder.OpenElement(222, "div");
            builder.AddAttribute(223, "class", "pi-chart-legend mb-2");
            foreach (var (text, colour) in _legend)
            {
                builder.OpenElement(224, "span");
                builder.OpenElement(225, "span");
                builder.AddAttribute(226, "class", "pi-chart-swatch");
                builder.AddAttribute(227, "style", "border-top-color:" + colour);
                builder.CloseElement();
                builder.AddContent(228, text);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Computed once and used twice: for the chart's markers and for the numbered list below
        // it.
        var notes = CurrentNotes();

        builder.OpenComponent<PriceChartSvg>(229);
        builder.AddComponentParameter(230, "History", history);
        builder.AddComponentParameter(231, "ChartType", _type);
        builder.AddComponentParameter(232, "ShowVolume", _showVolume);
        builder.AddComponentParameter(233, "Overlays", _overlays);
        builder.AddComponentParameter(234, "Panes", _panes);
        // Only notes that carry a date become markers; undated notes still appear in the list.
        builder.AddComponentParameter(235, "Markers", MarkersFor(notes));
        builder.CloseComponent();

        if (notes.Count > 0)
        {
            // A set of bar dates gives constant-time membership tests for each note's date.
            var barDates = BarDates();
            builder.OpenElement(236, "div");
            builder.AddAttribute(237, "class", "pi-chart-notes mt-3");
            builder.OpenElement(238, "h4");
            builder.AddAttribute(239, "class", "mb-1");
            // Notes exist only when `CurrentNotes` found the loaded symbol in `SymbolList`, so the
            // list is non-null here.
            builder.AddContent(240, SymbolList!.NotesTitle);
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(SymbolList.NotesCaption))
            {
                builder.OpenElement(241, "p");
                builder.AddAttribute(242, "class", "pi-subtle mb-2");
                builder.AddAttribute(243, "style", "font-size:.8rem;");
                builder.AddContent(244, SymbolList.NotesCaption);
                builder.CloseElement();
            }
            builder.OpenElement(245, "ol");
            builder.AddAttribute(246, "class", "pi-chart-notes-list");
            foreach (var note in notes)
            {
                builder.OpenElement(247, "li");
                builder.OpenElement(248, "span");
                builder.AddAttribute(249, "class", "pi-chart-notes-num");
                builder.AddAttribute(250, "aria-hidden", "true");
                // The visible number is hidden from screen readers and a visually hidden "N. "
                // copy is read instead, so the number is announced once, as part of the item text.
                builder.AddContent(251, note.Number);
                builder.CloseElement();
                builder.AddMarkupContent(252, "\n");
                builder.OpenElement(253, "span");
                builder.OpenElement(254, "span");
                builder.AddAttribute(255, "class", "visually-hidden");
                builder.AddContent(256, note.Number);
                builder.AddContent(257, ". ");
                builder.CloseElement();
                builder.AddMarkupContent(258, "\n");
                builder.OpenElement(259, "span");
                builder.AddAttribute(260, "class", "pi-chart-notes-label");
                builder.AddContent(261, note.Label);
                builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(note.Detail))
                {
                    builder.OpenElement(262, "span");
                    builder.AddAttribute(263, "class", "pi-num");
                    builder.AddContent(264, ": ");
                    builder.AddContent(265, note.Detail);
                    builder.CloseElement();
                }
                // The date is formatted with the invariant culture so it reads the same for every
                // visitor.
                if (note.DateUtc is { } date)
                {
                    builder.OpenElement(266, "span");
                    builder.AddAttribute(267, "class", "pi-subtle");
                    builder.AddContent(268, " on ");
                    builder.AddContent(269, date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    builder.CloseElement();
                    // Only the calendar date is compared, so a note is flagged when none of the
                    // loaded bars falls on its day, for example after choosing a shorter range.
                    if (!barDates.Contains(date.Date))
                        builder.AddMarkupContent(270, "<span class=\"pi-subtle\"> (not in the range shown)</span>");
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // The commentary block appears only after `BuildSeries` has produced at least one reading.
        if (_readings.Count > 0)
        {
            builder.OpenElement(271, "div");
            builder.AddAttribute(272, "class", "pi-indi-commentary mt-4");
            builder.AddMarkupContent(273, "<h4 class=\"mb-1\">What these indicators are showing</h4>\n");
            builder.AddMarkupContent(274,
                "<p class=\"pi-subtle mb-3\" style=\"font-size:.8rem;\">" +
                "A textbook definition, the current reading, and an impersonal, mechanical Bullish, " +
                "Bearish, or Neutral classification of each active study's own value. Each badge " +
                "classifies one indicator's own value; the badges are not combined into an overall " +
                "reading of the security. This is objective technical analysis for education and " +
                "research, not personalized investment advice and not a recommendation to buy, sell, " +
                "or hold any security.</p>");

            foreach (var row in _readings)
            {
                builder.OpenElement(275, "div");
                builder.AddAttribute(276, "class", "pi-indi-lesson");
                builder.OpenElement(277, "div");
                builder.AddAttribute(278, "class", "pi-indi-lesson-head");
                builder.OpenElement(279, "span");
                builder.AddAttribute(280, "class", "pi-indi-lesson-name");
                // The lesson's own name is preferred; the study label is the fallback when the
                // study has no lesson.
                builder.AddContent(281, row.Lesson?.Name ?? row.Label);
                builder.CloseElement();
                // Neutral readings get no badge; only Bullish and Bearish classifications are
                // shown as one.
                if (row.Favorability is Favorability.Bullish or Favorability.Bearish)
                {
                    builder.OpenElement(282, "span");
                    builder.AddAttribute(283, "class", "pi-indi-fav " + FavClass(row.Favorability));
                    builder.AddContent(284, IndicatorEducation.FavorabilityWord(row.Favorability));
                    builder.CloseElement();
                }
                builder.OpenElement(285, "span");
                builder.AddAttribute(286, "class", "pi-indi-lesson-reading");
                builder.AddContent(287, row.Reading);
                builder.CloseElement();
                builder.CloseElement();
                // Studies without a lesson show just their name, badge and reading line.
                if (row.Lesson is not null)
                {
                    builder.OpenElement(288, "p");
                    builder.AddAttribute(289, "class", "pi-indi-lesson-body mb-1");
                    builder.AddContent(290, row.Lesson.WhatItMeasures);
                    builder.AddContent(291, " ");
                    builder.AddContent(292, row.Lesson.HowItsRead);
                    builder.CloseElement();
                    builder.AddMarkupContent(293, "\n");
                    builder.OpenElement(294, "p");
                    builder.AddAttribute(295, "class", "pi-indi-lesson-formula mb-0");
                    builder.AddMarkupContent(296, "<span>Formula:</span> ");
                    builder.AddContent(297, row.Lesson.Formula);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Without a configured AI service the button, note and output are left out entirely.
            if (Commentary.IsAiConfigured)
            {
                builder.OpenElement(298, "div");
                builder.AddAttribute(299, "class", "pi-indi-ai mt-3");
                builder.OpenElement(300, "button");
                builder.AddAttribute(301, "class", "btn btn-pi btn-sm");
                builder.AddAttribute(302, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SynthesizeAsync));
                // Disabled during a request; `SynthesizeAsync` also returns early when one is
                // already running.
                builder.AddAttribute(303, "disabled", _aiLoading);
                builder.AddContent(304, _aiLoading ? "Synthesizing…" : "Synthesize these indicators with GarvaZo™ AI");
                builder.CloseElement();
                if (_aiNote is not null)
                {
                    builder.OpenElement(305, "span");
                    builder.AddAttribute(306, "class", "pi-subtle ms-2");
                    builder.AddAttribute(307, "style", "font-size:.75rem;");
                    builder.AddContent(308, _aiNote);
                    builder.CloseElement();
                }
                // The output region appears as soon as a request starts, so its polite live status
                // announces the progress line and then the result.
                if (_aiLoading || _aiText is not null)
                {
                    builder.OpenElement(309, "div");
                    builder.AddAttribute(310, "class", "pi-ai mt-2");
                    builder.AddAttribute(311, "role", "status");
                    builder.AddAttribute(312, "aria-live", "polite");
                    builder.AddContent(313, _aiLoading ? "Reading the active indicators together for " + history.Symbol + "…" : _aiText);
                    builder.CloseElement();
                    // The disclaimer follows only text the service reports as generated; fallback
                    // or error text has none.
                    if (_aiGenerated)
                        builder.AddMarkupContent(314, "<p class=\"pi-ai-note\">Educational, structural observations and mechanical indicator classifications only: not personalized investment advice, and not a recommendation to buy, sell, or hold any security.</p>");
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    /// <summary>The host page's own symbol list, stepped through with the arrow keys.</summary>
    private void RenderSymbolListRail(RenderTreeBuilder builder, ChartSymbolList list)
    {
        builder.OpenElement(315, "aside");
        builder.AddAttribute(316, "class", "pi-chart-rail");
        builder.AddAttribute(317, "aria-labelledby", "pi-rail-list-title");
        builder.OpenElement(318, "div");
        builder.AddAttribute(319, "class", "pi-card pi-chart-rail-card");

        if (!string.IsNullOrEmpty(list.BackHref))
        {
            builder.OpenElement(320, "a");
            builder.AddAttribute(321, "href", list.BackHref);
            builder.AddAttribute(322, "class", "pi-chart-rail-back");
            builder.AddContent(323, list.BackLabel);
            builder.CloseElement();
        }

        builder.OpenElement(324, "h2");
        builder.AddAttribute(325, "id", "pi-rail-list-title");
        builder.AddAttribute(326, "class", "pi-chart-rail-title");
        builder.AddContent(327, list.Title);
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(list.Subtitle))
        {
            builder.OpenElement(328, "p");
            builder.AddAttribute(329, "class", "pi-subtle pi-chart-rail-sub");
            builder.AddContent(330, list.Subtitle);
            builder.CloseElement();
        }

        builder.OpenElement(331, "ul");
        builder.AddAttribute(332, "class", "pi-chart-rail-list pi-chart-rail-list--nav");
        builder.AddAttribute(333, "role", "list");
        foreach (var item in list.Items)
        {
            var sym = item.Symbol;
            // Case-insensitive comparison, so "aapl" in the list still marks the loaded "AAPL" as
            // active.
            bool active = string.Equals(sym, _symbol, StringComparison.OrdinalIgnoreCase);
            builder.OpenElement(334, "li");
            builder.OpenElement(335, "button");
            builder.AddAttribute(336, "type", "button");
            builder.AddAttribute(337, "class", "pi-chart-rail-item " + (active ? "active" : ""));
            // A null value leaves the attribute out entirely, so only the active item announces
            // itself as current.
            builder.AddAttribute(338, "aria-current", active ? "true" : null);
            builder.AddAttribute(339, "aria-keyshortcuts", "ArrowUp ArrowDown");
            // `LoadSymbol` normalizes the symbol and starts the load; this click handler does not
            // move focus.
            builder.AddAttribute(340, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadSymbol(sym)));
            builder.OpenElement(341, "span");
            builder.AddAttribute(342, "class", "pi-chart-rail-top");
            builder.OpenElement(343, "span");
            builder.AddAttribute(344, "class", "pi-chart-rail-sym");
            builder.AddContent(345, sym);
            builder.CloseElement();
            builder.CloseElement();
            // The name line is skipped when it would only repeat the symbol.
            if (!string.IsNullOrWhiteSpace(item.Name) && !string.Equals(item.Name, sym, StringComparison.OrdinalIgnoreCase))
            {
                builder.OpenElement(346, "span");
                builder.AddAttribute(347, "class", "pi-chart-rail-name");
                builder.AddAttribute(348, "title", item.Name);
                builder.AddContent(349, item.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The hint shows under the same condition, more than one item, that `OnAfterRenderAsync`
        // uses to attach the arrow-key module.
        if (list.Items.Count > 1)
            builder.AddMarkupContent(350, "<p class=\"pi-chart-rail-foot pi-subtle\">Press ↑ or ↓ to chart the previous or next symbol.</p>");

        if (!string.IsNullOrWhiteSpace(list.Footnote))
        {
            builder.OpenElement(351, "p");
            builder.AddAttribute(352, "class", "pi-chart-rail-foot pi-subtle");
            builder.AddContent(353, list.Footnote);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The visitor's holdings and watchlists, as two tabs.</summary>
    private void RenderPortfolioRail(RenderTreeBuilder builder)
    {
        builder.OpenElement(354, "aside");
        builder.AddAttribute(355, "class", "pi-chart-rail");
        builder.OpenElement(356, "div");
        builder.AddAttribute(357, "class", "pi-card pi-chart-rail-card");

        builder.OpenElement(358, "div");
        builder.AddAttribute(359, "class", "pi-chart-rail-tabs");
        builder.AddAttribute(360, "role", "tablist");
        builder.AddAttribute(361, "aria-label", "Securities to chart");

        // Only the selected tab's panel is rendered, and each tab's aria-controls names that
        // panel's id.
        bool holdingsTab = _railTab == RailTab.Holdings;
        builder.OpenElement(362, "button");
        builder.AddAttribute(363, "type", "button");
        builder.AddAttribute(364, "role", "tab");
        builder.AddAttribute(365, "id", "pi-rail-tab-holdings");
        builder.AddAttribute(366, "class", "pi-chart-rail-tab " + (holdingsTab ? "active" : ""));
        builder.AddAttribute(367, "aria-selected", holdingsTab ? "true" : "false");
        builder.AddAttribute(368, "aria-controls", "pi-rail-panel-holdings");
        // Switching tabs is pure view state and needs no fetch.
        builder.AddAttribute(369, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _railTab = RailTab.Holdings; }));
        builder.AddContent(370, "Holdings");
        builder.CloseElement();
        builder.AddMarkupContent(371, "\n");

        bool watchlistTab = _railTab == RailTab.Watchlist;
        builder.OpenElement(372, "button");
        builder.AddAttribute(373, "type", "button");
        builder.AddAttribute(374, "role", "tab");
        builder.AddAttribute(375, "id", "pi-rail-tab-watchlist");
        builder.AddAttribute(376, "class", "pi-chart-rail-tab " + (watchlistTab ? "active" : ""));
        builder.AddAttribute(377, "aria-selected", watchlistTab ? "true" : "false");
        builder.AddAttribute(378, "aria-controls", "pi-rail-panel-watchlist");
        builder.AddAttribute(379, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _railTab = RailTab.Watchlist; }));
        builder.AddContent(380, "Watchlist");
        builder.CloseElement();
        builder.CloseElement();

        if (holdingsTab)
        {
            builder.OpenElement(381, "div");
            builder.AddAttribute(382, "id", "pi-rail-panel-holdings");
            builder.AddAttribute(383, "role", "tabpanel");
            builder.AddAttribute(384, "aria-labelledby", "pi-rail-tab-holdings");
            if (_holdings.Count > 0)
            {
                builder.AddMarkupContent(385, "<p class=\"pi-subtle pi-chart-rail-sub\">Jump to a holding: unrealized gain/loss and today's move at current quotes.</p>\n");
                builder.OpenElement(386, "ul");
                builder.AddAttribute(387, "class", "pi-chart-rail-list");
                builder.AddAttribute(388, "role", "list");
                foreach (var holding in _holdings)
                {
                    var sym = holding.Symbol;
                    builder.OpenElement(389, "li");
                    builder.OpenElement(390, "button");
                    builder.AddAttribute(391, "type", "button");
                    builder.AddAttribute(392, "class", "pi-chart-rail-item " + (string.Equals(sym, _symbol, StringComparison.OrdinalIgnoreCase) ? "active" : ""));
                    builder.AddAttribute(393, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadSymbol(sym)));
                    builder.OpenElement(394, "span");
                    builder.AddAttribute(395, "class", "pi-chart-rail-top");
                    builder.OpenElement(396, "span");
                    builder.AddAttribute(397, "class", "pi-chart-rail-sym");
                    builder.AddContent(398, sym);
                    builder.CloseElement();
                    // Holdings without a quote get no day-change figure and show "No quote" in
                    // place of the gain/loss line.
                    if (holding.HasQuote)
                    {
                        builder.OpenElement(399, "span");
                        // `Format.GainClass` picks the class from the sign of the value it is
                        // given, used for both the day move and the gain/loss.
                        builder.AddAttribute(400, "class", "pi-chart-rail-day " + Format.GainClass(holding.DayChangePct));
                        builder.AddContent(401, Format.SignedPct(holding.DayChangePct));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    if (!string.IsNullOrWhiteSpace(holding.Name) && !string.Equals(holding.Name, sym, StringComparison.OrdinalIgnoreCase))
                    {
                        builder.OpenElement(402, "span");
                        builder.AddAttribute(403, "class", "pi-chart-rail-name");
                        builder.AddContent(404, holding.Name);
                        builder.CloseElement();
                    }
                    if (holding.HasQuote)
                    {
                        builder.OpenElement(405, "span");
                        builder.AddAttribute(406, "class", "pi-chart-rail-gl " + Format.GainClass(holding.GainLoss));
                        builder.AddContent(407, Format.Signed(holding.GainLoss));
                        builder.AddContent(408, " (");
                        builder.AddContent(409, Format.SignedPct(holding.GainLossPct));
                        builder.AddContent(410, ")");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(411, "<span class=\"pi-chart-rail-gl pi-subtle\">No quote</span>");
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(412, "\n");
                builder.AddMarkupContent(413, "<p class=\"pi-chart-rail-foot pi-subtle\">Unrealized, at current quotes; today's % is vs. the prior close. Not investment advice.</p>");
            }
            else
            {
                builder.AddMarkupContent(414, "<p class=\"pi-subtle pi-chart-rail-sub mb-0\">You have no holdings yet. Record a buy to see your positions here.</p>");
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(415, "div");
            builder.AddAttribute(416, "id", "pi-rail-panel-watchlist");
            builder.AddAttribute(417, "role", "tabpanel");
            builder.AddAttribute(418, "aria-labelledby", "pi-rail-tab-watchlist");
            if (_watchlists.Count > 0)
            {
                builder.AddMarkupContent(419, "<p class=\"pi-subtle pi-chart-rail-sub\">Jump to any symbol you're tracking. Today's move at current quotes.</p>");
                // The filter select appears only with more than one watchlist; with a single list
                // there is nothing to choose between.
                if (_watchlists.Count > 1)
                {
                    builder.OpenElement(420, "select");
                    builder.AddAttribute(421, "class", "pi-chart-rail-select");
                    builder.AddAttribute(422, "aria-label", "Filter by watchlist");
                    // An empty value selects "All watchlists", which `OnSelectWatchlist` turns
                    // back into null.
                    builder.AddAttribute(423, "value", _selectedWatchlistId?.ToString() ?? "");
                    builder.AddAttribute(424, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSelectWatchlist));
                    builder.OpenElement(425, "option");
                    builder.AddAttribute(426, "value");
                    builder.AddContent(427, "All watchlists");
                    builder.CloseElement();
                    foreach (var list in _watchlists)
                    {
                        builder.OpenElement(428, "option");
                        builder.AddAttribute(429, "value", list.Id);
                        builder.AddContent(430, list.Name);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // Either the chosen list's items or all lists merged, with repeated symbols
                // dropped.
                var items = WatchlistItemsToShow();
                if (items is { Count: > 0 })
                {
                    builder.OpenElement(431, "ul");
                    builder.AddAttribute(432, "class", "pi-chart-rail-list");
                    builder.AddAttribute(433, "role", "list");
                    foreach (var item in items)
                    {
                        var sym = item.Symbol;
                        builder.OpenElement(434, "li");
                        builder.OpenElement(435, "button");
                        builder.AddAttribute(436, "type", "button");
                        builder.AddAttribute(437, "class", "pi-chart-rail-item " + (string.Equals(sym, _symbol, StringComparison.OrdinalIgnoreCase) ? "active" : ""));
                        builder.AddAttribute(438, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadSymbol(sym)));
                        builder.OpenElement(439, "span");
                        builder.AddAttribute(440, "class", "pi-chart-rail-top");
                        builder.OpenElement(441, "span");
                        builder.AddAttribute(442, "class", "pi-chart-rail-sym");
                        builder.AddContent(443, sym);
                        builder.CloseElement();
                        // Items whose day change is unknown show the symbol alone.
                        if (item.DayChangePct is { } dayPct)
                        {
                            builder.OpenElement(444, "span");
                            builder.AddAttribute(445, "class", "pi-chart-rail-day " + Format.GainClass(dayPct));
                            builder.AddContent(446, Format.SignedPct(dayPct));
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(447, "\n");
                    builder.AddMarkupContent(448, "<p class=\"pi-chart-rail-foot pi-subtle\">Today's % is vs. the prior close. Not investment advice.</p>");
                }
                else
                {
                    // Shown when the chosen list is empty, or when every item in scope has a blank
                    // symbol.
                    builder.AddMarkupContent(449, "<p class=\"pi-subtle pi-chart-rail-sub mb-0\">No symbols on this watchlist yet.</p>");
                }
            }
            else
            {
                builder.AddMarkupContent(450, "<p class=\"pi-subtle pi-chart-rail-sub mb-0\">You have no watchlists yet. Create one on the Watchlists page to track symbols here.</p>");
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The indicator-set manager: the list of saved sets, or the create/edit form.</summary>
    private void RenderSetManager(RenderTreeBuilder builder)
    {
        builder.OpenElement(451, "div");
        builder.AddAttribute(452, "class", "pi-modal-backdrop");
        // A click on the backdrop closes the manager; clicks inside the dialog stop propagating,
        // so they never reach this handler.
        builder.AddAttribute(453, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseManager));

        // Focus-trap sentinels: tabbing off either end of the dialog wraps round to the other.
        builder.OpenElement(454, "span");
        builder.AddAttribute(455, "class", "pi-modal-sentinel");
        builder.AddAttribute(456, "tabindex", "0");
        builder.AddAttribute(457, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, FocusLast));
        builder.CloseElement();
        builder.AddMarkupContent(458, "\n");

        builder.OpenElement(459, "div");
        builder.AddAttribute(460, "class", "pi-modal " + (_editorOpen ? "pi-modal--wide" : ""));
        builder.AddAttribute(461, "role", "dialog");
        builder.AddAttribute(462, "aria-modal", "true");
        builder.AddAttribute(463, "aria-labelledby", "pi-sets-title");
        // Without this, every click inside the dialog would bubble to the backdrop and close the
        // manager.
        builder.AddEventStopPropagationAttribute(464, "onclick", true);
        // Escape peels off one layer at a time: the parameter popover, then the form, then the
        // whole dialog.
        builder.AddAttribute(465, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnModalKey));

        builder.OpenElement(466, "div");
        builder.AddAttribute(467, "class", "pi-modal-head");
        builder.OpenElement(468, "h3");
        builder.AddAttribute(469, "id", "pi-sets-title");
        builder.AddAttribute(470, "class", "pi-modal-title");
        builder.AddAttribute(471, "tabindex", "-1");
        builder.AddElementReferenceCapture(472, r => _modalTitle = r);
        // "Indicator sets" in list view; in form view, "New set" when no set id is being edited
        // and "Edit set" otherwise.
        builder.AddContent(473, !_editorOpen ? "Indicator sets" : _editingSetId is null ? "New set" : "Edit set");
        builder.CloseElement();
        builder.AddMarkupContent(474, "\n");
        builder.OpenElement(475, "button");
        builder.AddAttribute(476, "type", "button");
        builder.AddAttribute(477, "class", "pi-icon-btn");
        builder.AddAttribute(478, "aria-label", "Close");
        builder.AddAttribute(479, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseManager));
        builder.AddElementReferenceCapture(480, r => _closeButton = r);
        builder.AddMarkupContent(481, "×");
        builder.CloseElement();
        builder.CloseElement();

        if (!_editorOpen)
        {
            RenderSetList(builder);
        }
        else
        {
            // The form is bound to `_editContext`, which `StartEditor` builds before `_editorOpen`
            // turns true, so it is set whenever this branch renders.
            builder.OpenComponent<EditForm>(556);
            builder.AddComponentParameter(557, "EditContext", _editContext);
            builder.AddComponentParameter(558, "class", "pi-modal-form");
            // The fragment ignores its `EditContext` argument; `RenderSetEditor` reads the
            // component's own fields instead.
            builder.AddComponentParameter(559, "ChildContent", (RenderFragment<EditContext>)(context => RenderSetEditor));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.AddMarkupContent(700, "\n");
        builder.OpenElement(701, "span");
        builder.AddAttribute(702, "class", "pi-modal-sentinel");
        builder.AddAttribute(703, "tabindex", "0");
        builder.AddAttribute(704, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, FocusClose));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders either the empty state with a create button, or one row per set with edit and
    /// two-step delete, plus the note and the "+ Add set" footer.
    /// </summary>
    private void RenderSetList(RenderTreeBuilder builder)
    {
        builder.OpenElement(482, "div");
        builder.AddAttribute(483, "class", "pi-modal-body");

        if (_sets.Count == 0)
        {
            builder.OpenElement(484, "div");
            builder.AddAttribute(485, "class", "pi-set-empty");
            builder.AddMarkupContent(486, "<h3>No saved sets yet</h3>\n");
            builder.AddMarkupContent(487, "<p class=\"pi-subtle\">Save the indicators you use most as a named set, then apply them to any chart in one click.</p>\n");
            builder.OpenElement(488, "button");
            builder.AddAttribute(489, "type", "button");
            builder.AddAttribute(490, "class", "btn-gold");
            builder.AddAttribute(491, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNewEditor));
            // Only one of the three `_lastFocusable` captures is rendered in any view: this
            // button, "+ Add set", or the save button. The leading sentinel therefore always
            // reaches the last control on screen.
            builder.AddElementReferenceCapture(492, r => _lastFocusable = r);
            builder.AddContent(493, "Create your first set");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(494, "div");
            builder.AddAttribute(495, "class", "pi-set-list");
            builder.AddAttribute(496, "role", "list");
            foreach (var set in _sets)
            {
                // At most one row is armed at a time, since arming stores a single id.
                bool armed = _confirmingDeleteId == set.Id;

                builder.OpenElement(497, "div");
                builder.AddAttribute(498, "class", "pi-set-row");
                builder.AddAttribute(499, "role", "listitem");
                builder.OpenElement(500, "div");
                builder.AddAttribute(501, "class", "pi-set-main");
                builder.OpenElement(502, "div");
                builder.AddAttribute(503, "class", "pi-set-name");
                builder.AddContent(504, set.Name);
                if (set.IsDefault)
                    builder.AddMarkupContent(505, "<span class=\"pi-set-default\">Default</span>");
                builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(set.Description))
                {
                    builder.OpenElement(506, "div");
                    builder.AddAttribute(507, "class", "pi-set-desc pi-subtle");
                    builder.AddContent(508, set.Description);
                    builder.CloseElement();
                }
                builder.OpenElement(509, "div");
                builder.AddAttribute(510, "class", "pi-set-summary pi-subtle");
                // Summarizes the set's studies, for example "SMA, EMA, RSI, MACD +2 more".
                builder.AddContent(511, SetSummary(set));
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(512, "\n");
                builder.OpenElement(513, "div");
                builder.AddAttribute(514, "class", "pi-set-actions");
                builder.OpenElement(515, "button");
                builder.AddAttribute(516, "type", "button");
                builder.AddAttribute(517, "class", "pi-icon-btn");
                builder.AddAttribute(518, "aria-label", "Edit " + set.Name);
                // Opens the form already filled with this set's name, description, default flag
                // and studies.
                builder.AddAttribute(519, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditor(set)));
                builder.AddAttribute(520, "disabled", _setBusy);
                builder.AddContent(521, PencilIcon);
                builder.CloseElement();
                builder.AddMarkupContent(522, "\n");
                builder.OpenElement(523, "button");
                builder.AddAttribute(524, "type", "button");
                builder.AddAttribute(525, "disabled", _setBusy);
                // The armed row swaps the trash icon for a labelled danger button, and its
                // accessible name changes to match.
                builder.AddAttribute(526, "class", armed ? "btn btn-sm pi-indi-sets-danger" : "pi-icon-btn");
                builder.AddAttribute(527, "aria-label", armed ? "Confirm delete " + set.Name : "Delete " + set.Name);
                // The first click arms this row; a second click on the same row commits the
                // delete.
                builder.AddAttribute(528, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDeleteRow(set.Id)));
                if (armed)
                    builder.AddContent(529, "Yes, delete");
                else
                    builder.AddContent(530, TrashIcon);
                builder.CloseElement();
                if (armed)
                {
                    builder.OpenElement(531, "button");
                    builder.AddAttribute(532, "type", "button");
                    builder.AddAttribute(533, "class", "btn btn-sm pi-indi-sets-btn");
                    builder.AddAttribute(534, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
                    builder.AddAttribute(535, "disabled", _setBusy);
                    builder.AddContent(536, "Cancel");
                    builder.CloseElement();
                }
                builder.OpenElement(537, "span");
                builder.AddAttribute(538, "class", "pi-set-confirm");
                builder.AddAttribute(539, "role", "status");
                builder.AddAttribute(540, "aria-live", "polite");
                // The live region is always rendered, empty when not armed, so filling it counts
                // as a change that gets announced.
                builder.AddContent(541, armed ? "Delete \"" + set.Name + "\"? This cannot be undone." : "");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (_setNote is not null)
        {
            builder.OpenElement(542, "p");
            builder.AddAttribute(543, "class", "pi-subtle mt-3 mb-0");
            builder.AddAttribute(544, "role", "status");
            builder.AddAttribute(545, "aria-live", "polite");
            builder.AddContent(546, _setNote);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The footer appears only when sets exist; the empty state carries its own create button.
        if (_sets.Count > 0)
        {
            builder.OpenElement(547, "div");
            builder.AddAttribute(548, "class", "pi-modal-foot");
            builder.OpenElement(549, "button");
            builder.AddAttribute(550, "type", "button");
            builder.AddAttribute(551, "class", "btn btn-pi btn-sm");
            builder.AddAttribute(552, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNewEditor));
            builder.AddAttribute(553, "disabled", _setBusy);
            builder.AddElementReferenceCapture(554, r => _lastFocusable = r);
            builder.AddContent(555, "+ Add set");
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>The create/edit form's content, rendered inside its EditForm.</summary>
    private void RenderSetEditor(RenderTreeBuilder builder)
    {
        // Connects the DataAnnotations attributes on `SetEditModel` to the cascaded `EditContext`,
        // so `Validate` checks them.
        builder.OpenComponent<DataAnnotationsValidator>(560);
        builder.CloseComponent();
        builder.AddMarkupContent(561, "\n");

        builder.OpenElement(562, "div");
        builder.AddAttribute(563, "class", "pi-modal-body");
        builder.OpenElement(564, "button");
        builder.AddAttribute(565, "type", "button");
        builder.AddAttribute(566, "class", "pi-set-back");
        builder.AddAttribute(567, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
        builder.AddMarkupContent(568, "‹ Back to sets");
        builder.CloseElement();

        // Name.
        builder.AddMarkupContent(569, "\n");
        builder.OpenElement(570, "label");
        builder.AddAttribute(571, "class", "pi-set-field");
        builder.AddMarkupContent(572, "<span>Name</span>\n");
        builder.OpenComponent<InputText>(573);
        builder.AddComponentParameter(574, "class", "pi-indi-sets-input");
        builder.AddComponentParameter(575, "maxlength", "120");
        builder.AddComponentParameter(576, "placeholder", "e.g. Trend basics");
        builder.AddComponentParameter(577, "disabled", _setBusy);
        builder.AddComponentParameter(578, "Value", _editModel.Name);
        // Hand-written two-way binding: `ValueChanged` writes the model, and `ValueExpression`
        // names the field so validation messages attach to it.
        builder.AddComponentParameter(579, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _editModel.Name = value));
        builder.AddComponentParameter(580, "ValueExpression", (Expression<Func<string>>)(() => _editModel.Name));
        builder.CloseComponent();
        builder.AddMarkupContent(581, "\n");
        builder.OpenComponent<ValidationMessage<string>>(582);
        builder.AddComponentParameter(583, "For", (Expression<Func<string>>)(() => _editModel.Name));
        builder.CloseComponent();
        builder.CloseElement();

        // Description.
        builder.AddMarkupContent(584, "\n");
        builder.OpenElement(585, "label");
        builder.AddAttribute(586, "class", "pi-set-field");
        builder.AddMarkupContent(587, "<span>Description <span class=\"pi-subtle\">(optional)</span></span>\n");
        builder.OpenComponent<InputText>(588);
        builder.AddComponentParameter(589, "class", "pi-indi-sets-input");
        builder.AddComponentParameter(590, "maxlength", "200");
        builder.AddComponentParameter(591, "placeholder", "What this set is for");
        builder.AddComponentParameter(592, "disabled", _setBusy);
        builder.AddComponentParameter(593, "Value", _editModel.Description);
        builder.AddComponentParameter(594, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _editModel.Description = value));
        // The expression is typed as non-null string to fit `InputText`, although the property is
        // nullable; this binds the same field.
        builder.AddComponentParameter(595, "ValueExpression", (Expression<Func<string>>)(() => _editModel.Description!));
        builder.CloseComponent();
        builder.AddMarkupContent(596, "\n");
        builder.OpenComponent<ValidationMessage<string>>(597);
        builder.AddComponentParameter(598, "For", (Expression<Func<string>>)(() => _editModel.Description!));
        builder.CloseComponent();
        builder.CloseElement();

        // The studies in the set.
        builder.AddMarkupContent(599, "\n");
        builder.OpenElement(600, "div");
        builder.AddAttribute(601, "class", "pi-set-tray");
        builder.OpenElement(602, "div");
        builder.AddAttribute(603, "class", "pi-set-tray-head");
        // The tray heading shows a live count of studies in the draft.
        builder.AddContent(604, "In this set (");
        builder.AddContent(605, _editorActive.Count);
        builder.AddContent(606, ")");
        builder.CloseElement();

        if (_editorActive.Count > 0)
        {
            builder.OpenElement(607, "div");
            builder.AddAttribute(608, "class", "pi-indi-chips");
            builder.AddAttribute(609, "role", "list");
            builder.AddAttribute(610, "aria-label", "Studies in this set");
            foreach (var spec in _editorActive)
            {
                builder.OpenElement(611, "span");
                builder.AddAttribute(612, "class", "pi-indi-chip");
                builder.AddAttribute(613, "role", "listitem");
                builder.OpenElement(614, "span");
                builder.AddAttribute(615, "class", "pi-indi-chip-label");
                builder.AddContent(616, spec.Label);
                builder.CloseElement();
                if (IndicatorCatalog.Get(spec.Kind).Params.Count > 0)
                {
                    builder.OpenElement(617, "button");
                    builder.AddAttribute(618, "type", "button");
                    builder.AddAttribute(619, "class", "pi-indi-chip-btn");
                    builder.AddAttribute(620, "aria-label", "Edit " + spec.Label + " parameters");
                    builder.AddAttribute(621, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditEditorIndicator(spec)));
                    builder.AddMarkupContent(622, "⚙");
                    builder.CloseElement();
                }
                builder.OpenElement(623, "button");
                builder.AddAttribute(624, "type", "button");
                builder.AddAttribute(625, "class", "pi-indi-chip-btn");
                builder.AddAttribute(626, "aria-label", "Remove " + spec.Label);
                builder.AddAttribute(627, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveEditorIndicator(spec)));
                builder.AddMarkupContent(628, "×");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(629, "<p class=\"pi-subtle mb-0\" style=\"font-size:.8rem;\">No studies yet. Tick studies below to build this set.</p>");
        }

        if (_editorEditing is not null)
        {
            // The spec is copied to a local so each input's handler keeps writing to this study
            // even if `_editorEditing` changes later.
            var editing = _editorEditing;
            var info = IndicatorCatalog.Get(editing.Kind);
            builder.OpenElement(630, "div");
            builder.AddAttribute(631, "class", "pi-indi-popover");
            builder.AddAttribute(632, "role", "dialog");
            builder.AddAttribute(633, "aria-label", info.Name + " parameters");
            builder.OpenElement(634, "div");
            builder.AddAttribute(635, "class", "pi-indi-popover-title");
            builder.AddContent(636, info.Name);
            builder.AddContent(637, " parameters");
            builder.CloseElement();
            builder.AddMarkupContent(638, "\n");
            builder.OpenElement(639, "div");
            builder.AddAttribute(640, "class", "d-flex gap-2 flex-wrap");
            for (int i = 0; i < info.Params.Count; i++)
            {
                int idx = i;
                var def = info.Params[idx];
                builder.OpenElement(641, "label");
                builder.AddAttribute(642, "class", "pi-indi-param");
                builder.OpenElement(643, "span");
                builder.AddContent(644, def.Name);
                builder.CloseElement();
                builder.AddMarkupContent(645, "\n");
                builder.OpenElement(646, "input");
                builder.AddAttribute(647, "type", "number");
                builder.AddAttribute(648, "step", def.Integer ? "1" : "0.01");
                builder.AddAttribute(649, "min", N(def.Min));
                builder.AddAttribute(650, "max", N(def.Max));
                builder.AddAttribute(651, "value", N(editing.Params[idx]));
                // Edits change only the draft spec, and no series are rebuilt because the chart is
                // not involved.
                builder.AddAttribute(652, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => SetEditorParam(editing, idx, e.Value)));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(653, "\n");
            builder.OpenElement(654, "button");
            builder.AddAttribute(655, "type", "button");
            builder.AddAttribute(656, "class", "btn btn-sm btn-pi mt-2");
            builder.AddAttribute(657, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditorParam));
            builder.AddContent(658, "Done");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(659, "\n");
        // The grid picker receives extra callbacks to remove all instances of a kind, or just the
        // latest one, from the draft.
        builder.OpenComponent<IndicatorPicker>(660);
        builder.AddComponentParameter(661, "Layout", PickerLayout.Grid);
        builder.AddComponentParameter(662, "Active", _editorActive);
        builder.AddComponentParameter(663, "OnAdd", EventCallback.Factory.Create<IndicatorKind>(this, AddEditorIndicator));
        builder.AddComponentParameter(664, "OnRemoveKind", EventCallback.Factory.Create<IndicatorKind>(this, RemoveEditorKind));
        builder.AddComponentParameter(665, "OnRemoveOne", EventCallback.Factory.Create<IndicatorKind>(this, RemoveOneEditorKind));
        builder.AddComponentParameter(666, "Note", _editorPickerNote);
        builder.AddComponentParameter(667, "IdPrefix", "pi-pick-ed");
        builder.CloseComponent();

        // Make default.
        builder.AddMarkupContent(668, "\n");
        builder.OpenElement(669, "label");
        builder.AddAttribute(670, "class", "pi-set-check");
        builder.OpenElement(671, "input");
        builder.AddAttribute(672, "type", "checkbox");
        builder.AddAttribute(673, "disabled", _setBusy);
        // Hand-written form of a checkbox binding: the binder converts the change event to a
        // boolean and assigns it, and `SetUpdatesAttributeName` tells the renderer the browser
        // itself updates `checked`.
        builder.AddAttribute(674, "checked", BindConverter.FormatValue(_editModel.MakeDefault));
        builder.AddAttribute(675, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _editModel.MakeDefault = value, _editModel.MakeDefault));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(676, "\n");
        builder.AddMarkupContent(677, "<span>Make this my default set</span>");
        builder.CloseElement();

        if (_setNote is not null)
        {
            builder.OpenElement(678, "p");
            builder.AddAttribute(679, "class", "pi-subtle mt-2 mb-0");
            builder.AddAttribute(680, "role", "status");
            builder.AddAttribute(681, "aria-live", "polite");
            builder.AddContent(682, _setNote);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Footer.
        builder.AddMarkupContent(683, "\n");
        builder.OpenElement(684, "div");
        builder.AddAttribute(685, "class", "pi-modal-foot");
        builder.OpenElement(686, "button");
        builder.AddAttribute(687, "type", "button");
        builder.AddAttribute(688, "class", "btn btn-sm pi-indi-sets-btn");
        builder.AddAttribute(689, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
        builder.AddAttribute(690, "disabled", _setBusy);
        builder.AddContent(691, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(692, "\n");
        builder.OpenElement(693, "button");
        builder.AddAttribute(694, "type", "button");
        builder.AddAttribute(695, "class", "btn btn-pi btn-sm");
        // Every button here is type="button", so nothing submits the form; saving always goes
        // through `TrySaveEditor`, which validates first.
        builder.AddAttribute(696, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TrySaveEditor));
        builder.AddAttribute(697, "disabled", _setBusy);
        builder.AddElementReferenceCapture(698, r => _lastFocusable = r);
        // The label follows create versus edit mode, which is known from whether a set id is being
        // edited.
        builder.AddContent(699, _editingSetId is null ? "Create set" : "Save changes");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Chooses which watchlist gets the charted symbol when there is more than one.</summary>
    private void RenderWatchlistPicker(RenderTreeBuilder builder)
    {
        builder.OpenElement(705, "div");
        builder.AddAttribute(706, "class", "pi-modal-backdrop");
        builder.AddAttribute(707, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseWatchlistPicker));
        builder.OpenElement(708, "div");
        builder.AddAttribute(709, "class", "pi-modal pi-modal--narrow");
        builder.AddAttribute(710, "role", "dialog");
        builder.AddAttribute(711, "aria-modal", "true");
        builder.AddAttribute(712, "aria-labelledby", "pi-wl-pick-title");
        // Clicks inside the dialog do not bubble to the backdrop, which would close the picker.
        builder.AddEventStopPropagationAttribute(713, "onclick", true);
        builder.AddAttribute(714, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnPickerKey));

        builder.OpenElement(715, "div");
        builder.AddAttribute(716, "class", "pi-modal-head");
        builder.OpenElement(717, "h3");
        builder.AddAttribute(718, "id", "pi-wl-pick-title");
        builder.AddAttribute(719, "class", "pi-modal-title");
        builder.AddAttribute(720, "tabindex", "-1");
        builder.AddElementReferenceCapture(721, r => _pickerTitle = r);
        builder.AddMarkupContent(722, "Add ");
        builder.AddContent(723, _pendingAddSymbol);
        builder.AddMarkupContent(724, " to a watchlist");
        builder.CloseElement();
        builder.AddMarkupContent(725, "\n");
        builder.OpenElement(726, "button");
        builder.AddAttribute(727, "type", "button");
        builder.AddAttribute(728, "class", "pi-icon-btn");
        builder.AddAttribute(729, "aria-label", "Close");
        builder.AddAttribute(730, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseWatchlistPicker));
        builder.AddMarkupContent(731, "×");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(732, "\n");
        builder.OpenElement(733, "div");
        builder.AddAttribute(734, "class", "pi-modal-body");
        builder.OpenElement(735, "div");
        builder.AddAttribute(736, "class", "pi-wl-pick-list");
        builder.AddAttribute(737, "role", "list");
        // Every list is offered, including any that already holds the symbol.
        foreach (var list in _watchlists)
        {
            builder.OpenElement(738, "button");
            builder.AddAttribute(739, "type", "button");
            builder.AddAttribute(740, "class", "pi-wl-pick-item");
            builder.AddAttribute(741, "role", "listitem");
            builder.AddAttribute(742, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickWatchlist(list.Id)));
            builder.AddAttribute(743, "disabled", _watchlistBusy);
            builder.OpenElement(744, "span");
            builder.AddAttribute(745, "class", "pi-wl-pick-name");
            builder.AddContent(746, list.Name);
            builder.CloseElement();
            builder.AddMarkupContent(747, "\n");
            builder.OpenElement(748, "span");
            builder.AddAttribute(749, "class", "pi-subtle");
            builder.AddAttribute(750, "style", "font-size:.78rem;");
            builder.AddContent(751, list.Items.Count);
            builder.AddContent(752, " ");
            // Singular or plural label from the item count, for example "1 symbol" and "3
            // symbols".
            builder.AddContent(753, list.Items.Count == 1 ? "symbol" : "symbols");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    // -------------------------------------------------------------------
    //  First render: restore holdings, watchlists and saved sets, then run
    //  any symbol the host page already supplied.
    // -------------------------------------------------------------------

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the awaits below means a set change published while they run is not
        // missed.
        SetState.Changed += OnActiveSetChanged;

        // Without a SymbolList the rail shows the visitor's own holdings and watchlists. With one
        // the list itself is the rail, so the holdings lookup is skipped.
        if (SymbolList?.Items is not { Count: > 0 })
        {
            // Holdings feed only the portfolio rail, so they are fetched only when the host list
            // cannot take its place.
            await LoadHoldingsAsync();
        }
        // Watchlists are fetched even with a host list because the "+ Watchlist" quick-add button
        // uses them.
        await LoadWatchlistsAsync();   // harmless when the user has none

        // Also sets `_selectedSetId` from the session, before the adoption step below.
        await LoadSetsAsync();

        // Default to the watchlist view only when there are no holdings to show.
        if (_holdings.Count == 0 && _watchlists.Count > 0)
            _railTab = RailTab.Watchlist;

        // Adopt the active set the rest of the session is already using — a trader who picked
        // "Trend basics" elsewhere expects the same studies here.
        var sessionItems = SetState.ActiveItems;
        if (sessionItems is not null)
        {
            _active.Clear();
            // `Materialize` advances `_nextInstance` by reference, so later additions continue
            // numbering after the adopted studies.
            _active.AddRange(IndicatorSetSerialization.Materialize(sessionItems, ref _nextInstance));
            // Falls back to the selection `LoadSetsAsync` made when the session has items but no
            // set id.
            _selectedSetId = SetState.ActiveSetId ?? _selectedSetId;
        }

        // A pre-loaded analysis symbol list wins over restored state: its studies and range are the
        // curriculum a lesson is built on, not a trader's last session.
        if (SymbolList?.Items is { Count: > 0 })
        {
            // An empty studies list keeps whatever the session supplied rather than clearing the
            // chart.
            if (SymbolList!.Studies.Count > 0)
            {
                _active.Clear();
                _active.AddRange(IndicatorSetSerialization.Materialize(SymbolList.Studies, ref _nextInstance));
                _selectedSetId = null;   // the trader picks a set here; these studies are not one
            }

            // A range outside `AllRanges` is ignored, because no button could show it as selected.
            if (SymbolList.Range is ChartRange listRange &&
                Array.Exists(AllRanges, r => r == listRange))
            {
                _range = listRange;
            }
        }

        if (!string.IsNullOrWhiteSpace(Symbol))
        {
            // Both the search box and the loaded symbol get the normalized value, so the box shows
            // what was charted.
            _symbol = _symbolInput = Symbol.Trim().ToUpperInvariant();
            await LoadAsync();
        }
    }

    /// <summary>
    /// Releases the session subscription, the arrow-key module and the callback reference, in that
    /// order.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Stops the shared state from calling back into this component once it is gone.
        SetState.Changed -= OnActiveSetChanged;

        if (_navModule is not null)
        {
            try
            {
                // The script is detached before the module is released, so it stops calling
                // `StepSymbol` first.
                await _navModule.InvokeVoidAsync("detachArrowNav");
                await _navModule.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // Circuit is gone; nothing left to tear down.
            }
            catch {/* detach is best-effort; the module disposes with the page */}
        }
        // Disposed after the module, so the script loses its handle to this component only after
        // it has been detached.
        _navRef?.Dispose();
    }

    /// <summary>Loads the keyboard-nav module once the left rail is on screen.</summary>
    private async Task AttachArrowNavAsync()
    {
        try
        {
            // The path points at the module under this library's static content.
            _navModule = await JS.InvokeAsync<IJSObjectReference>(
                "import", "./_content/GarvaZo.UI/Components/PriceChart.razor.js");
            _navRef = DotNetObjectReference.Create(this);
            // The script receives the callback reference it will use to invoke `StepSymbol`.
            await _navModule.InvokeVoidAsync("attachArrowNav", _navRef);
        }
        catch
        {
            // The module is progressive enhancement. Without it the rail is an ordinary
            // keyboard-focusable list where up/down arrow keys act as native scrolling.
        }
    }

    /// <summary>Charts the symbol one step above (<paramref name="delta"/> &lt; 0) or below the open one.</summary>
    [JSInvokable]
    public async Task StepSymbol(int delta)
    {
        // Nothing happens without a host list or with a zero step.
        if (SymbolList?.Items is not { Count: > 0 } items || delta == 0) return;

        int current = -1;
        // Finds the loaded symbol's index case-insensitively; -1 means it is not in the list.
        for (int i = 0; i < items.Count; i++)
            if (string.Equals(items[i].Symbol, _symbol, StringComparison.OrdinalIgnoreCase)) { current = i; break; }

        // Example with items A, B, C: B loaded and delta -3 gives index 0 (A); A loaded and delta
        // -1 clamps to 0, which matches the current item, so nothing loads.
        int target = current < 0
            ? (delta > 0 ? 0 : items.Count - 1)                  // nothing loaded yet: down starts at the top
            : Math.Clamp(current + Math.Sign(delta), 0, items.Count - 1);

        if (target == current) return;

        _focusActiveRail = true;   // stepping moves the visitor's attention to the rail item they acted on
        await LoadSymbol(items[target].Symbol);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Runs on the first render only, and only when there are at least two items to step
            // through.
            IReadOnlyList<ChartSymbolListItem>? items = SymbolList?.Items;
            if (items is not null && items.Count > 1)
            {
                await AttachArrowNavAsync();
            }
        }

        // A keyboard step moved to another rail item; move focus with it.
        // Mouse-driven loads leave focus where the visitor's pointer put it.
        if (_focusActiveRail && _navModule is not null)
        {
            // Cleared before the awaited call so a failure cannot repeat the focus move on every
            // later render.
            _focusActiveRail = false;
            try { await _navModule.InvokeVoidAsync("focusActiveRailItem"); }
            catch { /* focus is a courtesy only; the chart itself already updated */ }
        }

        // The "add to list" prompt steals keyboard focus so screen readers and Tab order reach it.
        if (_watchlistPickerOpen && _pickerNeedsFocus)
        {
            // Cleared first, so focus moves to the picker title once per opening.
            _pickerNeedsFocus = false;
            try { await _pickerTitle.FocusAsync(); }
            catch { /* the dialog is already usable without the focus move */ }
        }

        // Nothing further to do unless the manager is open and a focus move is pending.
        if (!_managerOpen || _pendingFocus is ModalFocus.None) return;

        // Consume it: a focus move must never run on a later render.
        ModalFocus target = _pendingFocus;
        _pendingFocus = ModalFocus.None;
        try
        {
            switch (target)
            {
                // The close button is the target after opening; the title is the target after a
                // view swap, a save or a delete.
                case ModalFocus.Close: await _closeButton.FocusAsync(); break;
                case ModalFocus.Title: await _modalTitle.FocusAsync();  break;
            }
        }
        catch
        {
            // Focus is an enhancement; the modal is fully usable without it.
        }
    }

    // -------------------------------------------------------------------
    //  Indicator-set lifecycle
    // -------------------------------------------------------------------

    private async Task LoadSetsAsync()
    {
        // A failed capability check counts as "cannot manage".
        try { _canManageSets = await Sets.CanManageAsync(); }
        catch { _canManageSets = false; }

        if (!_canManageSets)
        {
            _sets = Array.Empty<IndicatorSetDto>();
            return;
        }

        try
        {
            // An error leaves an empty list and a note that the manager shows when opened.
            _sets = await Sets.GetSetsAsync();
        }
        catch
        {
            _sets = Array.Empty<IndicatorSetDto>();
            _setNote = "Couldn't load your sets. Please try again.";
        }

        // Reached even when the fetch failed.
        _selectedSetId = SetState.ActiveSetId;   // the set the rest of the session is using
    }

    /// <summary>
    /// Handles changes published by other components sharing the session state, rebuilding this
    /// chart from the new active set.
    /// </summary>
    private void OnActiveSetChanged()
    {
        // This component is the instigator: it published the change itself (see PublishSession).
        if (_applyingLocally) return;

        // The notification can arrive off the component's sync context, so marshal before
        // touching state.
        _ = InvokeAsync(() =>
        {
            // A cleared session has null items, which leaves the chart with no studies.
            _active.Clear();
            if (SetState.ActiveItems is { } items)
                _active.AddRange(IndicatorSetSerialization.Materialize(items, ref _nextInstance));
            _selectedSetId = SetState.ActiveSetId;
            // The popover's spec was dropped from `_active`, so the popover is closed as well.
            _editing = null;
            // Rebuilt inside the marshalled callback, so the new series are computed on the
            // component's context.
            BuildSeries();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Fetches the sets again and keeps the selection only when the session's active set is still
    /// among them.
    /// </summary>
    private async Task ReloadSets()
    {
        try
        {
            _sets = await Sets.GetSetsAsync();
            // When the active set is gone, the select falls back to "No set applied".
            _selectedSetId = SetState.ActiveSetId is { } active &&
                             _sets.Any(s => s.Id == active) ? active : null;
        }
        catch
        {
            // On failure the previous `_sets` and selection stay as they were.
            _setNote = "Couldn't refresh your sets. Please try again.";
        }
    }

    /// <summary>
    /// Changing the select applies immediately — a deferred model would leave the chart out of
    /// step with the control if the trader touches anything else.
    /// </summary>
    private void OnSelectAndApply(ChangeEventArgs e)
    {
        // The "No set applied" option has an empty value, which fails the Guid parse and clears
        // the set.
        if (Guid.TryParse(e.Value?.ToString(), out var id))
        {
            _selectedSetId = id;
            ApplySelectedSet();
            var applied = _sets.FirstOrDefault(s => s.Id == id);
            // No note is written when the id is not in `_sets`, which is also the case where
            // `ApplySelectedSet` applied nothing.
            _applyNote = applied is null ? null : $"Applied {applied.Name}.";
        }
        else
        {
            ClearActiveSet();
            _applyNote = "Cleared the active set.";
        }
    }

    private void ApplySelectedSet()
    {
        // The selection must match a loaded set; an unknown id applies nothing.
        var set = _sets.FirstOrDefault(s => _selectedSetId is { } sel && s.Id == sel);
        if (set is null) return;

        ApplyItems(set.Id, set.Items);
    }

    /// <summary>
    /// The one path every adoption takes: the in-page list, the chart, and the session record.
    /// The guard suppresses the echo back into this circuit.
    /// </summary>
    private void ApplyItems(Guid? setId, IReadOnlyList<IndicatorSetItemDto> items)
    {
        // Clearing before adding means the set replaces the chart's studies outright rather than
        // joining them.
        _active.Clear();
        _active.AddRange(IndicatorSetSerialization.Materialize(items, ref _nextInstance));
        _editing = null;
        _pickerNote = null;
        BuildSeries();
        // Publishing comes last, after the chart has been rebuilt, and inside the guard so this
        // component ignores its own broadcast.
        PublishSession(() => SetState.Apply(setId, items));
    }

    /// <summary>
    /// Empties the chart's studies, the selection and the session's active set together.
    /// </summary>
    private void ClearActiveSet()
    {
        _active.Clear();
        _editing = null;
        _pickerNote = null;
        _selectedSetId = null;
        BuildSeries();
        PublishSession(() => SetState.Clear());
    }

    // -------------------------------------------------------------------
    //  Manager modal
    // -------------------------------------------------------------------

    private void OpenManager()
    {
        _managerOpen = true;
        _editorOpen = false;
        _confirmingDeleteId = null;
        _setNote = null;
        _pendingFocus = ModalFocus.Close;
    }

    /// <summary>
    /// Clears every modal flag so the next open starts on the list view, then returns focus to the
    /// Manage button.
    /// </summary>
    private async Task CloseManager()
    {
        _managerOpen = false;
        _editorOpen = false;
        _confirmingDeleteId = null;
        _editorEditing = null;

        // WCAG 2.4.3: return focus to the control that opened the dialog.
        try { await _manageTrigger.FocusAsync(); }
        catch { /* trigger may not be focusable in this frame; modal close still works */ }
    }

    private async Task FocusClose()
    {
        // Errors are swallowed because the sentinel's focus move is only a convenience.
        try { await _closeButton.FocusAsync(); } catch { }
    }

    private async Task FocusLast()
    {
        try { await _lastFocusable.FocusAsync(); } catch { }
    }

    private async Task OnModalKey(KeyboardEventArgs e)
    {
        // Every key except Escape is ignored.
        if (e.Key != "Escape") return;

        // Innermost layer first: the per-indicator parameter popover inside the create/edit form.
        if (_editorEditing is not null)
        {
            _editorEditing = null;
            return;
        }

        // Then the full-size create/edit view: back out to the list rather than straight through to the chart.
        if (_editorOpen)
        {
            BackToList();
            return;
        }

        await CloseManager();
    }

    /// <summary>
    /// One button does double duty: the first click arms it as "Yes, delete", the second commits.
    /// </summary>
    private async Task OnDeleteRow(Guid id)
    {
        // Clicking delete on another row moves the arm there, because the stored id no longer
        // matches.
        if (_confirmingDeleteId != id)
        {
            _confirmingDeleteId = id;
            return;
        }

        await DeleteSet(id);
    }

    private void CancelDelete() => _confirmingDeleteId = null;

    /// <summary>
    /// Deletes on the server, then clears the session set if it was the deleted one, reloads the
    /// list and moves focus to the title.
    /// </summary>
    private async Task DeleteSet(Guid id)
    {
        _setBusy = true;
        try
        {
            // A false result means the server did not delete the set; the note asks the visitor to
            // retry.
            if (await Sets.DeleteAsync(id))
            {
                // Deleting the applied set clears the session's active set with it.
                if (SetState.ActiveSetId == id)
                {
                    PublishSession(() => SetState.Clear());
                    _selectedSetId = null;
                }

                await ReloadSets();
                _confirmingDeleteId = null;
                _setNote = "Deleted the set.";
                // The deleted row's button no longer exists, so focus goes to the title instead of
                // vanishing.
                _pendingFocus = ModalFocus.Title;
            }
            else
            {
                _setNote = "Couldn't delete the set. Please try again.";
            }
        }
        finally
        {
            _setBusy = false;
        }
    }

    /// <summary>Create and edit are one full-size editor view inside the same modal: no nested popups.</summary>
    private void OpenNewEditor()
    {
        _editingSetId  = null;
        _editModel     = new SetEditModel();

        // Start from what's already charted, so a new set is a genuine head start.
        _editorActive.Clear();
        _editorNextInstance = 1;
        foreach (var spec in _active)
            _editorActive.Add(new IndicatorSpec(spec.Kind, (double[])spec.Params.Clone(), _editorNextInstance++));

        StartEditor();
    }

    /// <summary>
    /// Fills the form from the stored set and materializes its saved studies as a fresh draft.
    /// </summary>
    private void OpenEditor(IndicatorSetDto set)
    {
        _editingSetId = set.Id;
        _editModel = new SetEditModel
        {
            Name        = set.Name,
            Description = set.Description,
            MakeDefault = set.IsDefault,
        };

        _editorActive.Clear();
        _editorNextInstance = 1;
        // `Materialize` advances the draft counter by reference, so studies added afterwards get
        // new instance numbers.
        _editorActive.AddRange(IndicatorSetSerialization.Materialize(set.Items, ref _editorNextInstance));

        StartEditor();
    }

    private void StartEditor()
    {
        // A new `EditContext` is needed because `_editModel` has just been replaced.
        _editContext = new EditContext(_editModel);
        _editorEditing = null;
        _editorPickerNote = null;
        _confirmingDeleteId = null;
        _setNote = null;
        _editorOpen = true;
        // The form's title gets focus after the view swap.
        _pendingFocus = ModalFocus.Title;
    }

    /// <summary>
    /// Leaves the draft lists as they are; the next editor opening rebuilds them.
    /// </summary>
    private void BackToList()
    {
        _editorOpen = false;
        _editorEditing = null;
        _editorPickerNote = null;
        _pendingFocus = ModalFocus.Title;
    }

    /// <summary>
    /// Checks the name, the draft's size and the per-user cap, creates or updates the set, applies
    /// the default flag, reloads, re-applies the set if it is active, and returns to the list.
    /// </summary>
    private async Task SaveEditorAsync()
    {
        // Trimming means a name of spaces counts as empty.
        var name = (_editModel.Name ?? "").Trim();
        if (name.Length == 0) return;   // mirrors the server rule (a name is required)

        if (_editorActive.Count == 0)
        {
            // The note appears beside the grid picker, where studies are added.
            _editorPickerNote = "Add at least one indicator to save a set.";
            return;
        }

        // A blank description is sent as null; any other description is trimmed.
        var description = string.IsNullOrWhiteSpace(_editModel.Description)
            ? null
            : _editModel.Description.Trim();

        var isNew = _editingSetId is null;
        // Only creating a set is capped; editing an existing set never counts against the limit.
        if (isNew && _sets.Count >= IndicatorSetSerialization.MaxSetsPerUser)
        {
            _setNote = "You've reached the limit of 100 saved sets. Delete one to add another.";
            return;
        }

        // The draft is serialized before the busy flag is set, so no server call has started yet.
        var items = IndicatorSetSerialization.Capture(_editorActive);

        _setBusy = true;
        try
        {
            Guid? savedId;
            if (isNew)
            {
                var created = await Sets.CreateAsync(name, description, items);
                // A null result from create counts as failure.
                savedId = created?.Id;
            }
            else
            {
                var ok = await Sets.UpdateAsync(_editingSetId!.Value, name, description, items);
                // Update reports only success or failure; on success the id being edited is the
                // saved id.
                savedId = ok ? _editingSetId : null;
            }

            if (savedId is null)
            {
                _setNote = "Couldn't save the set. Please try again.";
                // This return still runs the finally block, so the busy flag is cleared.
                return;
            }

            // SetDefault is authoritative on its own, so a "make this my default" checkbox must be
            // honoured explicitly rather than assuming the save carried it across.
            if (_editModel.MakeDefault && !_sets.Any(s => s.Id == savedId && s.IsDefault))
                await Sets.SetDefaultAsync(savedId.Value);

            await ReloadSets();

            // Saving the applied set applies the new snapshot to this chart and pushes it so other
            // open charts follow suit.
            if (SetState.ActiveSetId == savedId)
            {
                // The reloaded copy is applied rather than the draft, so the chart and the session
                // hold what the server stored.
                var refreshed = _sets.FirstOrDefault(s => s.Id == savedId);
                if (refreshed is not null)
                    ApplyItems(refreshed.Id, refreshed.Items);
            }

            // `BackToList` does not clear `_setNote`, so the confirmation set next shows in the
            // list view.
            BackToList();
            _setNote = isNew ? $"Saved \"{name}\"." : "Saved your changes.";
        }
        finally
        {
            _setBusy = false;
        }
    }

    // -------------------------------------------------------------------
    //  Editor add / remove / params / save
    // -------------------------------------------------------------------

    /// <summary>
    /// The chart's indicator mutation, shared with the create/edit editor: a set is just a
    /// detachable snapshot of the same list.
    /// </summary>
    private bool AddIndicatorCore(List<IndicatorSpec> target, IndicatorKind kind, ref int nextInstance)
    {
        // Refuses at the cap and returns false, and the caller picks the message.
        if (target.Count >= MaxIndicators) return false;

        var info = IndicatorCatalog.Get(kind);
        // Each new study starts from its catalogue defaults and takes the next instance number.
        target.Add(new IndicatorSpec(kind, info.DefaultParams(), nextInstance++));
        return true;
    }

    private static void RemoveIndicatorCore(List<IndicatorSpec> target, IndicatorSpec spec, ref IndicatorSpec? editingRef)
    {
        // Removal matches by instance number, so another instance of the same kind stays.
        target.RemoveAll(s => s.Instance == spec.Instance);
        // The popover closes when it was showing the removed study.
        if (editingRef?.Instance == spec.Instance) editingRef = null;
    }

    /// <summary>
    /// Parses the raw input with the invariant culture, clamps it to the parameter's bounds, rounds
    /// integer parameters, and stores it in place.
    /// </summary>
    private static void SetParamCore(IndicatorSpec spec, int index, object? raw)
    {
        var info = IndicatorCatalog.Get(spec.Kind);
        // An index outside the catalogue's parameter list is ignored.
        if (index < 0 || index >= info.Params.Count) return;
        var def = info.Params[index];

        // Unparsable input, empty text for example, is ignored and the previous value stays.
        if (!double.TryParse(raw?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
            return;

        // Example for an integer parameter with bounds 2 to 200: "250.7" becomes 200, and "3.6"
        // becomes 4 after rounding.
        v = Math.Clamp(v, def.Min, def.Max);
        if (def.Integer) v = Math.Round(v);
        spec.Params[index] = v;
    }

    /// <summary>
    /// A successful add clears the draft's note; a refusal names the cap.
    /// </summary>
    private void AddEditorIndicator(IndicatorKind kind)
        => _editorPickerNote = AddIndicatorCore(_editorActive, kind, ref _editorNextInstance)
            ? null
            : $"A set can hold up to {MaxIndicators} indicators.";

    private void RemoveEditorIndicator(IndicatorSpec spec)
        => RemoveIndicatorCore(_editorActive, spec, ref _editorEditing);

    private void EditEditorIndicator(IndicatorSpec spec) => _editorEditing = spec;
    private void CloseEditorParam() => _editorEditing = null;

    private void SetEditorParam(IndicatorSpec spec, int index, object? raw)
        => SetParamCore(spec, index, raw);

    /// <summary>Removes every instance of a study from the set being edited.</summary>
    private void RemoveEditorKind(IndicatorKind kind)
    {
        _editorActive.RemoveAll(s => s.Kind == kind);
        if (_editorEditing?.Kind == kind) _editorEditing = null;
        _editorPickerNote = null;
    }

    /// <summary>Removes the most recently added instance of a study, however many are in the set.</summary>
    private void RemoveOneEditorKind(IndicatorKind kind)
    {
        var last = _editorActive.FindLast(s => s.Kind == kind);
        if (last is not null) RemoveIndicatorCore(_editorActive, last, ref _editorEditing);
        _editorPickerNote = null;
    }

    /// <summary>The save button validates the form before saving.</summary>
    private async Task TrySaveEditor()
    {
        // A missing context or a failing validation stops the save; validation messages then
        // appear beside the fields.
        if (_editContext is null || !_editContext.Validate()) return;
        await SaveEditorAsync();
    }

    /// <summary>
    /// A mutation the initiating circuit already applied locally, about to be broadcast.
    /// The echo that arrives back must not re-apply those indicators under fresh instances —
    /// that would double the chart's legend and panes.
    /// </summary>
    private bool _applyingLocally;

    /// <summary>
    /// Sets the guard only for the duration of `publish`, so only a `Changed` notification raised
    /// during that call is ignored.
    /// </summary>
    private void PublishSession(Action publish)
    {
        _applyingLocally = true;
        // The finally block resets the guard even if publishing throws, so later changes from
        // elsewhere are still applied.
        try { publish(); }
        finally { _applyingLocally = false; }
    }

    /// <summary>
    /// Adds a study to the chart with its default parameters, or explains the cap; on success the
    /// series are rebuilt.
    /// </summary>
    private void AddIndicator(IndicatorKind kind)
    {
        if (!AddIndicatorCore(_active, kind, ref _nextInstance))
        {
            _pickerNote = $"You can chart up to {MaxIndicators} indicators at once. Remove one to add another.";
            return;
        }

        _pickerNote = null;
        BuildSeries();
    }

    /// <summary>
    /// Removes the study by instance number, clears any cap note and rebuilds, so its legend entry,
    /// pane and reading disappear.
    /// </summary>
    private void RemoveIndicator(IndicatorSpec spec)
    {
        RemoveIndicatorCore(_active, spec, ref _editing);
        _pickerNote = null;
        BuildSeries();
    }

    private void EditIndicator(IndicatorSpec spec) => _editing = spec;
    private void CloseEditor() => _editing = null;

    /// <summary>
    /// Every parameter change recomputes every study, not just the edited one.
    /// </summary>
    private void SetParam(IndicatorSpec spec, int index, object? raw)
    {
        SetParamCore(spec, index, raw);
        BuildSeries();
    }

    // -------------------------------------------------------------------
    //  Symbol typeahead
    // -------------------------------------------------------------------

    private async Task OnKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            // Cancelling the pending search keeps its results from reopening the menu once the
            // chart starts loading.
            _searchCts?.Cancel();
            _showMatches = false;
            await LoadFromInput();
        }
        else if (e.Key == "Escape")
        {
            _searchCts?.Cancel();
            _showMatches = false;
        }
    }

    private async Task OnSymbolInput(ChangeEventArgs e)
    {
        // The box text is kept as typed, case and spacing included; only the search query is
        // trimmed.
        _symbolInput = e.Value?.ToString() ?? "";
        var q = _symbolInput.Trim();

        // Every keystroke supersedes the previous search, including one still in its delay.
        _searchCts?.Cancel();

        // Fewer than two characters close the menu without searching.
        if (q.Length < 2)
        {
            _matches = Array.Empty<SymbolMatch>();
            _showMatches = false;
            return;
        }

        // The local `cts` lets this call check its own cancellation even after `_searchCts` points
        // to a newer source.
        var cts = new CancellationTokenSource();
        _searchCts = cts;

        try
        {
            // The delay throws when a later keystroke cancels it, so the search is never sent.
            await Task.Delay(SearchDebounceMs, cts.Token);
            var result = await Search.SearchAsync(q, cts.Token);
            // Checked again after the search in case it finished despite a cancellation.
            if (cts.IsCancellationRequested) return;
            _matches = result;
            _showMatches = result.Count > 0;
            // Renders the menu as soon as results arrive.
            StateHasChanged();
        }
        catch (OperationCanceledException)
        {
            // A later keystroke superseded this search; it has nothing to report.
        }
        catch
        {
            // Any other failure just closes the menu; no error is shown for the typeahead.
            _matches = Array.Empty<SymbolMatch>();
            _showMatches = false;
        }
    }

    private async Task OnBoxBlur()
    {
        // Let a click on a suggestion (whose mousedown may race this blur) land first.
        await Task.Delay(150);
        // The render is skipped when a pick already closed the menu.
        if (_showMatches)
        {
            _showMatches = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Fills the box with the chosen symbol and clears the suggestions before loading.
    /// </summary>
    private async Task PickMatch(SymbolMatch match)
    {
        _symbolInput = match.Symbol;
        _showMatches = false;
        _matches = Array.Empty<SymbolMatch>();
        await LoadSymbol(match.Symbol);
    }

    /// <summary>Loads a symbol picked from a suggestion or a rail list; blank input is ignored.</summary>
    private async Task LoadSymbol(string symbol)
    {
        // Normalizes the symbol, writes it back into the box, and loads it; blank input is
        // ignored.
        var s = (symbol ?? "").Trim().ToUpperInvariant();
        if (s.Length == 0) return;

        _symbolInput = s;
        _showMatches = false;
        _symbol = s;
        await LoadAsync();
    }

    private async Task LoadFromInput()
    {
        // Unlike `LoadSymbol`, the box keeps the text as typed while the normalized value is
        // loaded.
        var s = (_symbolInput ?? "").Trim().ToUpperInvariant();
        if (s.Length == 0) return;

        _showMatches = false;
        _symbol = s;
        await LoadAsync();
    }

    // -------------------------------------------------------------------
    //  Holdings — the right rail's Holdings tab.
    // -------------------------------------------------------------------

    private async Task LoadHoldingsAsync()
    {
        // A failure leaves no holdings, and the rail then falls back to watchlists or disappears.
        try
        {
            _holdings = await Holdings.GetHoldingsAsync();
        }
        catch
        {
            _holdings = Array.Empty<HoldingDto>();
        }
    }

    // -------------------------------------------------------------------
    //  Watchlists — the right panel's Watchlist tab (the default tab when there
    //  are no holdings), a "+ Watchlist"
    //  quick-add shortcut, and 0/1/many target resolution for the button.
    // -------------------------------------------------------------------

    private async Task LoadWatchlistsAsync()
    {
        try
        {
            // A failure leaves no watchlists, which also hides the quick-add button.
            _watchlists = await Watchlists.GetWatchlistsAsync();
        }
        catch
        {
            _watchlists = Array.Empty<WatchlistDto>();
        }
    }

    /// <summary>
    /// The empty "All watchlists" option fails the Guid parse and becomes null.
    /// </summary>
    private void OnSelectWatchlist(ChangeEventArgs e)
        => _selectedWatchlistId = Guid.TryParse(e.Value?.ToString(), out var id) ? id : null;

    /// <summary>
    /// What the Watchlist tab lists: the chosen watchlist's items, or every watchlist's combined with
    /// repeats of the same symbol collapsed (first occurrence wins).
    /// </summary>
    private IReadOnlyList<WatchlistItemDto> WatchlistItemsToShow()
    {
        // With a selected id only that list is in scope; an id that matches no list gives an empty
        // scope.
        var scope = _selectedWatchlistId is { } id
            ? _watchlists.Where(w => w.Id == id)
            : _watchlists;

        // Example: lists [AAPL, msft] and [MSFT, TSLA] show AAPL, msft, TSLA, because MSFT matches
        // "msft" case-insensitively and the first spelling wins.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<WatchlistItemDto>();
        foreach (var item in scope.SelectMany(w => w.Items))
        {
            // Blank symbols are skipped before the duplicate check.
            if (!string.IsNullOrWhiteSpace(item.Symbol) && seen.Add(item.Symbol))
                result.Add(item);
        }
        return result;
    }

    /// <summary>The symbol currently charted, as the loaded history spells it.</summary>
    private string LoadedSymbol => _history?.Symbol ?? "";

    /// <summary>Whether this watchlist already tracks the symbol on the chart.</summary>
    private bool SymbolOnList(WatchlistDto w)
        => w.Items.Any(i => string.Equals(i.Symbol, LoadedSymbol, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True when any watchlist already holds the loaded symbol.
    /// </summary>
    private bool SymbolOnAnyList()
        => _watchlists.Any(SymbolOnList);

    /// <summary>
    /// The watchlist the quick-add button targets right now, or null when the visitor must choose: more
    /// than one list exists and none is currently selected.
    /// </summary>
    private WatchlistDto? TargetWatchlist()
    {
        // A single list is always the target, whatever the filter says.
        if (_watchlists.Count == 1) return _watchlists[0];
        // A selected id that no longer matches any list gives null, so the picker opens instead.
        if (_selectedWatchlistId is { } id) return _watchlists.FirstOrDefault(w => w.Id == id);
        return null;
    }

    /// <summary>
    /// Requires a loaded history with bars, so the button never appears for an error or an empty
    /// result.
    /// </summary>
    private bool CanAddToWatchlist()
        => _watchlists.Count > 0
           && _history is { Count: > 0 }
           && !string.IsNullOrEmpty(LoadedSymbol)
           // With a target, hide the button when the symbol is already on it; with none selected, hide
           // it only when the symbol already appears somewhere.
           && (TargetWatchlist() is { } target ? !SymbolOnList(target) : !SymbolOnAnyList());

    /// <summary>
    /// Adds straight to the target list when there is one; otherwise records the symbol and opens
    /// the picker, with focus to follow after the render.
    /// </summary>
    private async Task OnAddToWatchlist()
    {
        var target = TargetWatchlist();
        // Null means several lists and no filter chosen, so the visitor must pick one.
        if (target is null)
        {
            _pendingAddSymbol = LoadedSymbol;
            _watchlistPickerOpen = true;
            _pickerNeedsFocus = true;
            return;
        }

        await AddSymbolToList(target.Id);
    }

    /// <summary>
    /// Closes the picker before the add so it does not stay open during the server call.
    /// </summary>
    private async Task PickWatchlist(Guid listId)
    {
        _watchlistPickerOpen = false;
        await AddSymbolToList(listId);
        _pendingAddSymbol = "";
    }

    private async Task AddSymbolToList(Guid listId)
    {
        var symbol = LoadedSymbol;
        // The symbol is read from the loaded history, so a blank or missing history adds nothing.
        if (string.IsNullOrEmpty(symbol)) return;

        _watchlistBusy = true;
        try
        {
            // A false result from the client is reported as a failure with a retry hint.
            if (await Watchlists.AddSymbolAsync(listId, symbol))
            {
                // Fetching the lists again updates membership, so the quick-add button hides once
                // the symbol is on its target.
                await LoadWatchlistsAsync();
                // The note falls back to the bare symbol when the list is no longer in the fetched
                // results.
                var listName = _watchlists.FirstOrDefault(w => w.Id == listId)?.Name;
                _watchlistAddNote = listName is not null
                    ? $"Added {symbol} to {listName}."
                    : $"Added {symbol}.";
            }
            else
            {
                _watchlistAddNote = $"Couldn't add {symbol}. Please try again.";
            }
        }
        finally
        {
            // Cleared in finally, so a failed or throwing add re-enables the buttons.
            _watchlistBusy = false;
        }
    }

    private async Task CloseWatchlistPicker()
    {
        _watchlistPickerOpen = false;
        _pendingAddSymbol = "";
        // WCAG 2.4.3: return focus to the control that opened the dialog (the quick-add button),
        // not to the panel-level tabs above it.
        try { await _addWatchlistBtn.FocusAsync(); }
        catch { /* the button may not be focusable in this frame; the dialog still closes */ }
    }

    /// <summary>
    /// Other keys are left to their default behaviour inside the picker.
    /// </summary>
    private async Task OnPickerKey(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") await CloseWatchlistPicker();
    }

    // -------------------------------------------------------------------
    //  Search + load
    // -------------------------------------------------------------------

    private async Task LoadAsync()
    {
        // With no symbol chosen there is nothing to fetch.
        if (_symbol.Length == 0) return;

        // Each load takes a fresh number; a load whose number is no longer the newest is ignored
        // afterwards.
        var seq = ++_loadSeq;

        _loading = true;
        _error = null;
        _noData = false;
        _watchlistAddNote = null;   // feedback is per-load, and the add button is symbol-aware
        // Renders the loading state before the await, so the card shows it while the fetch runs.
        StateHasChanged();

        try
        {
            var history = await Prices.GetHistoryAsync(_symbol, _range, BarInterval.Daily);
            if (seq != _loadSeq) return;   // superseded by a later Load click; drop this result

            // The history is kept even when it has no bars, so the no-data message can name the
            // symbol the service returned.
            _history = history;
            if (_history is null || _history.Count == 0)
            {
                _noData = true;
                // The return still runs the finally block, which clears the loading flag for this
                // newest load.
                return;
            }

            // Recomputes the indicators, legend and readings for the new bars.
            BuildSeries();
        }
        catch
        {
            if (seq != _loadSeq) return;
            _error = "Couldn't load price history right now. Please try again.";
        }
        finally
        {
            // A superseded load neither clears `_loading` nor renders, leaving the newer load's
            // state alone.
            if (seq == _loadSeq)
            {
                _loading = false;
                StateHasChanged();
            }
        }
    }

    // -------------------------------------------------------------------
    //  Series construction
    // -------------------------------------------------------------------

    private void BuildSeries()
    {
        var overlays = new List<ChartSeries>();
        var panes    = new List<IndicatorPane>();
        _legend.Clear();
        _readings.Clear();
        // Any previous synthesis described the old readings, so it is dropped with them.
        _aiText = null;
        _aiNote = null;
        _aiGenerated = false;

        // Without bars there is nothing to compute, so empty lists are published and the last
        // close is cleared.
        if (_history is null || _history.Count == 0)
        {
            _overlays = overlays;
            _panes = panes;
            _lastClose = null;
            return;
        }

        var bars = OhlcvArrays.From(_history.Bars);
        // The last finite close lets readings describe a study's value relative to the price.
        _lastClose = LastFinite(bars.Close);

        try
        {
            // Colour slots restart at zero on every build, so a study's colour depends on its
            // position among the overlays in `_active`.
            int maSlot = 0;
            int bandSlot = 0;

            foreach (var spec in _active)
            {
                var info = IndicatorCatalog.Get(spec.Kind);

                // The catalogue decides whether a study draws over the price or in its own pane.
                if (info.IsOverlay)
                    BuildOverlay(spec, overlays, ref maSlot, ref bandSlot, bars);
                else
                    BuildPane(spec, info, panes, bars);
            }
        }
        catch
        {
            // One unusable parameter set leaves the chart without indicators rather than broken.
            overlays.Clear();
            panes.Clear();
            _legend.Clear();
            _readings.Clear();
            _pickerNote = "Couldn't compute one of the indicators for this data. " +
                          "Try different parameters or another symbol.";
        }

        // New list instances on every build let `SynthesizeAsync` detect a rebuild by reference.
        _overlays = overlays;
        _panes = panes;
    }

    /// <summary>
    /// Scans backward for the last value that is neither NaN nor infinite. Example: [1, 2, NaN]
    /// gives 2; an all-NaN or empty array gives null.
    /// </summary>
    private static double? LastFinite(double[] values)
    {
        for (int i = values.Length - 1; i >= 0; i--)
            if (!double.IsNaN(values[i]) && !double.IsInfinity(values[i]))
                return values[i];
        return null;
    }

    /// <summary>
    /// Records the commentary lesson for one indicator: the textbook (definition, formula, standard
    /// reading) and the plain-English reading of its current value. <paramref name="primary"/> is the
    /// series the reading is classified from; <paramref name="secondary"/> is the companion for
    /// cross-shaped studies (e.g. the lower Bollinger band, to classify position within both bands).
    /// </summary>
    private void RecordReading(IndicatorSpec spec, double[] primary, double? secondary = null)
    {
        var latest = LastFinite(primary);
        var fav = IndicatorEducation.Classify(spec.Kind, latest, _lastClose, secondary);
        var reading = IndicatorEducation.ReadingSentence(spec.Kind, latest, _lastClose, secondary);
        _readings.Add(new IndicatorReadingRow(
            spec.Label, IndicatorEducation.Lesson(spec.Kind), reading, fav));
    }

    /// <summary>
    /// Maps a classification to a badge class; anything but Bullish or Bearish falls back to the
    /// neutral class.
    /// </summary>
    private static string FavClass(Favorability f) => f switch
    {
        Favorability.Bullish => "pi-indi-fav--bull",
        Favorability.Bearish => "pi-indi-fav--bear",
        _ => "pi-indi-fav--neutral",
    };

    /// <summary>The second-to-last finite value.</summary>
    private static double? PrevFinite(double[] values)
    {
        bool foundLast = false;
        for (int i = values.Length - 1; i >= 0; i--)
        {
            if (double.IsNaN(values[i]) || double.IsInfinity(values[i])) continue;
            if (foundLast) return values[i];
            foundLast = true;
        }
        return null;
    }

    /// <summary>
    /// Sends every active indicator's current reading to GarvaZo™ AI for an impartial
    /// plain-English synthesis. A failed round trip is shown as a message, never a stack trace.
    /// </summary>
    private async Task SynthesizeAsync()
    {
        // Nothing is sent without readings, and a second click while a request runs is ignored.
        if (_history is null || _readings.Count == 0 || _aiLoading) return;

        _aiLoading = true;
        _aiText = null;
        _aiNote = null;
        _aiGenerated = false;
        // Renders the in-progress state before the await, so the button disables and the progress
        // line shows.
        StateHasChanged();

        try
        {
            // The request carries each reading's label and sentence, not the bars or the series.
            var request = new ChartExplainRequest
            {
                Symbol = _history.Symbol,
                Name = _history.Name,
                RangeLabel = ChartRangeInfo.Label(_range),
                Indicators = _readings
                    .Select(r => new IndicatorSnapshotDto { Name = r.Label, Reading = r.Reading })
                    .ToList(),
            };

            // The symbol and the built series are captured before the await, so the check
            // afterwards can tell whether the visitor moved to another symbol, or BuildSeries
            // rebuilt the studies (a new range or indicator), meanwhile.
            var forSymbol = _history.Symbol;
            // Captured before the await because `BuildSeries` replaces `_overlays` with a new list
            // on every rebuild.
            var forSeries = _overlays;
            var result = await Commentary.ExplainAsync(request);

            // Ignore a synthesis that finished after the user moved to another symbol or the
            // readings it describes were rebuilt.
            if (_history is null || !string.Equals(_history.Symbol, forSymbol, StringComparison.OrdinalIgnoreCase)
                || !ReferenceEquals(_overlays, forSeries))
                return;

            _aiText = result.Text;
            _aiGenerated = result.Generated;
            // The quota note appears only when the service reports AI as configured with a
            // positive daily limit.
            if (result.AiConfigured && result.Limit > 0)
                _aiNote = $"{result.Remaining} of {result.Limit} AI actions left today.";
        }
        catch
        {
            // Any failure shows a fixed message in place of the synthesis.
            _aiText = "GarvaZo AI is temporarily unavailable. Please try again in a moment.";
        }
        finally
        {
            // Runs even after an early return for a stale result, so the button is re-enabled in
            // every case.
            _aiLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Computes one overlay study and routes it by kind: the band kinds become three lines,
    /// Parabolic SAR becomes dots, and every other kind a single line.
    /// </summary>
    private void BuildOverlay(IndicatorSpec spec,
                              List<ChartSeries> overlays,
                              ref int maSlot,
                              ref int bandSlot,
                              OhlcvArrays bars)
    {
        var outputs = IndicatorOutputs.Compute(spec, bars);
        // A study with no outputs adds nothing: no series, legend entry or reading.
        if (outputs.Count == 0) return;

        switch (spec.Kind)
        {
            case IndicatorKind.BollingerBands:
            case IndicatorKind.Keltner:
            case IndicatorKind.Donchian:
            case IndicatorKind.StandardErrorBands:
            case IndicatorKind.MaEnvelope:
                // The band outputs are looked up by name and sized to the bar count, so all three
                // lines align with the bars.
                AddBand(spec, overlays, ref bandSlot,
                        upper:  IndicatorOutputs.ValuesOf(outputs, "Upper",  bars.Count),
                        middle: IndicatorOutputs.ValuesOf(outputs, "Middle", bars.Count),
                        lower:  IndicatorOutputs.ValuesOf(outputs, "Lower",  bars.Count));
                break;

            case IndicatorKind.ParabolicSar:
                // SAR uses its first output only.
                AddSarDots(spec, overlays, outputs[0].Values);
                break;

            default:
                // Every other overlay is a single line.
                AddLine(spec, overlays, ref maSlot, outputs[0].Values);
                break;
        }
    }

    private void BuildPane(IndicatorSpec spec, IndicatorInfo info,
                           List<IndicatorPane> panes, OhlcvArrays bars)
    {
        // Computes one pane study and lays out its lines by kind, choosing a companion value for
        // the reading where the classification needs one.
        var outputs = IndicatorOutputs.Compute(spec, bars);
        if (outputs.Count == 0) return;

        var series = new List<ChartSeries>();

        // Looks up one named output of the study.
        IndicatorOutput O(string key) => outputs.First(p => p.Key == key);

        double? secondarySignal = null;

        switch (spec.Kind)
        {
            case IndicatorKind.Macd:
                // Histogram first so the MACD and signal lines draw over its bars.
                var hist = O("Histogram");
                // The histogram gets no line css class; it is drawn with the histogram shape.
                series.Add(new ChartSeries(hist.Name, "", hist.Values, SeriesShape.Histogram));
                series.Add(L1(O("Macd")));
                series.Add(L2(O("Signal")));
                // The histogram's last value is the companion; the primary is the MACD line, the
                // first line series.
                secondarySignal = LastFinite(hist.Values);   // histogram above/below zero = bullish/bearish
                break;

            case IndicatorKind.Stochastic:
            case IndicatorKind.StochRsi:
                // Two-line studies use the first two colour slots: the fast line in slot 1, its
                // signal or average in slot 2.
                series.Add(L1(O("K")));
                series.Add(L2(O("D")));
                break;

            case IndicatorKind.Adx:
                // ADX, +DI and -DI take three slots; the reading is taken from the ADX line, the
                // first of them.
                series.Add(L1(O("Adx")));
                series.Add(L2(O("PlusDi")));
                series.Add(L3(O("MinusDi")));
                break;

            case IndicatorKind.Aroon:
                var aroonDn = O("Down");
                series.Add(L1(O("Up")));
                series.Add(L2(aroonDn));
                // Aroon is classified from the Up line, with the Down line's last value as the
                // companion.
                secondarySignal = LastFinite(aroonDn.Values);
                break;

            case IndicatorKind.Ppo:
                var ppoHist = O("Histogram");
                series.Add(new ChartSeries(ppoHist.Name, "", ppoHist.Values, SeriesShape.Histogram));
                series.Add(L1(O("Ppo")));
                series.Add(L2(O("Signal")));
                // Same layout as MACD: the histogram's last value is the companion for the PPO
                // line.
                secondarySignal = LastFinite(ppoHist.Values);   // histogram above/below zero = bullish/bearish
                break;

            case IndicatorKind.Tsi:
                series.Add(L1(O("Tsi")));
                series.Add(L2(O("Signal")));
                break;

            case IndicatorKind.Kst:
                series.Add(L1(O("Kst")));
                series.Add(L2(O("Signal")));
                break;

            case IndicatorKind.Fisher:
                series.Add(L1(O("Fisher")));
                series.Add(L2(O("Trigger")));
                break;

            case IndicatorKind.ElderRay:
                series.Add(L1(O("Bull")));
                series.Add(L2(O("Bear")));
                break;

            case IndicatorKind.Vortex:
                var vortDn = O("MinusVi");
                series.Add(L1(O("PlusVi")));
                series.Add(L2(vortDn));
                // Vortex is classified from +VI, with -VI's last value as the companion.
                secondarySignal = LastFinite(vortDn.Values);
                break;

            case IndicatorKind.Sentimentum:
                var sen = O("Sentimentum");
                series.Add(L1(sen));
                // The companion is the previous finite value.
                secondarySignal = PrevFinite(sen.Values);
                break;

            default:
                // Single-line panes.
                if (outputs.Count == 1)
                    series.Add(L1(outputs[0]));
                break;
        }

        // With no series the study adds neither a reading nor a pane.
        if (series.Count == 0) return;

        // Classify from the last value of the first line (the pane's headline line) and, where needed,
        // its companion.
        var first = series.FirstOrDefault(s => s.Shape == SeriesShape.Line) ?? series[0];
        RecordReading(spec, first.Values, secondarySignal);

        // Legend: one entry per line. The pane title alone is ambiguous for multi-line panes.
        var lines = series.Where(s => s.Shape == SeriesShape.Line).ToList();
        // Single-line panes get no legend entry, since the pane title already names them.
        if (lines.Count > 1)
        {
            foreach (var s in lines)
                _legend.Add(($"{spec.Label} · {s.Name}", LineColor(s.CssClass)));
        }

        // Fixed bounds and guide levels come from the catalogue, so each oscillator keeps its own
        // scale.
        panes.Add(new IndicatorPane
        {
            Title = spec.Label,
            FixedMin = info.FixedMin,
            FixedMax = info.FixedMax,
            Guides = info.GuideLevels,
            Series = series,
        });
    }

    /// <summary>
    /// Example: the third single-line overlay in `_active` takes slot 2, class "pi-chart-ma3",
    /// drawn purple with a purple legend swatch.
    /// </summary>
    private void AddLine(IndicatorSpec spec, List<ChartSeries> overlays, ref int maSlot, double[] values)
    {
        var cssClass = MaClass(maSlot++);
        overlays.Add(new ChartSeries(spec.Label, cssClass, values, SeriesShape.Line));
        _legend.Add((spec.Label, MaColor(cssClass)));
        RecordReading(spec, values);
    }

    /// <summary>
    /// Parabolic SAR's "line" is a scatter of dots either side of the price.
    /// </summary>
    private void AddSarDots(IndicatorSpec spec, List<ChartSeries> overlays, double[] values)
    {
        // The dots use a fixed class, so SAR never takes a moving-average colour slot.
        overlays.Add(new ChartSeries(spec.Label, "pi-chart-sar", values, SeriesShape.Dots));
        _legend.Add((spec.Label + " — red above / green below price", "var(--pi-loss)"));
        RecordReading(spec, values);
    }

    /// <summary>
    /// Adds the upper, middle and lower lines of one band study with a shared colour slot, one
    /// legend entry and one reading.
    /// </summary>
    private void AddBand(IndicatorSpec spec, List<ChartSeries> overlays, ref int bandSlot,
                         double[] upper, double[] middle, double[] lower)
    {
        // Rotate the hue per band so stacked envelopes stay distinguishable.
        int slot = (bandSlot++ % 3) + 1;
        var edgeClass = $"pi-chart-band{slot}";
        var midClass  = $"pi-chart-band{slot}mid";

        overlays.Add(new ChartSeries(spec.Label + " upper",  edgeClass, upper,  SeriesShape.Line));
        overlays.Add(new ChartSeries(spec.Label + " middle", midClass,  middle, SeriesShape.Line));
        overlays.Add(new ChartSeries(spec.Label + " lower",  edgeClass, lower,  SeriesShape.Line));
        _legend.Add((spec.Label, BandColor(slot)));

        // Classified from the upper band, with the lower band's last value as the companion.
        RecordReading(spec, upper, LastFinite(lower));
    }

    // -------------------------------------------------------------------
    //  Series builders and colours
    // -------------------------------------------------------------------

    /// <summary>Pane line builders, one colour slot each.</summary>
    private static ChartSeries L1(IndicatorOutput o) => new(o.Name, "pi-chart-line1", o.Values, SeriesShape.Line);
    /// <summary>
    /// Second pane line; every two- and three-line pane draws its companion line in this slot.
    /// </summary>
    private static ChartSeries L2(IndicatorOutput o) => new(o.Name, "pi-chart-line2", o.Values, SeriesShape.Line);
    private static ChartSeries L3(IndicatorOutput o) => new(o.Name, "pi-chart-line3", o.Values, SeriesShape.Line);

    /// <summary>Legend swatch colour for a lesson-pane line, by its css slot.</summary>
    private static string LineColor(string css) => css switch
    {
        "pi-chart-line1" => "#2563eb",   // blue
        "pi-chart-line2" => "var(--pi-gold-ink)",
        "pi-chart-line3" => "#9333ea",   // purple
        "pi-chart-line4" => "#0891b2",   // teal
        "pi-chart-line5" => "#db2777",   // pink
        "pi-chart-line6" => "#059669",   // emerald
        _ => "#2563eb",
    };

    /// <summary>
    /// Matches the three band slots; any slot other than 1 or 2 is amber.
    /// </summary>
    private static string BandColor(int slot) => slot switch
    {
        1 => "#0891b2",   // teal
        2 => "#9333ea",   // purple
        _ => "#b45309",   // amber
    };

    /// <summary>
    /// Moving-average stroke, also used as the legend's swatch colour.
    /// Cycles through themed hues (gold, blue, purple, teal, amber, pink) before repeating.
    /// </summary>
    private static string MaClass(int slot) => "pi-chart-ma" + ((slot % 6) + 1);

    /// <summary>
    /// Example: the seventh single-line overlay takes slot 6, which wraps to "pi-chart-ma1" and is
    /// gold again.
    /// </summary>
    private static string MaColor(string css) => css switch
    {
        "pi-chart-ma1" => "var(--pi-gold-ink)",   // gold
        "pi-chart-ma2" => "#2563eb",   // blue
        "pi-chart-ma3" => "#9333ea",   // purple
        "pi-chart-ma4" => "#0891b2",   // teal
        "pi-chart-ma5" => "#b45309",   // amber
        _              => "#db2777",   // pink
    };

    /// <summary>Invariant number for an input's initial value (avoids locale commas).</summary>
    private static string N(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// The notes drawn under the chart. Only the loaded symbol's: the list spans every instrument
    /// in one lesson, but the chart belongs to one of them.
    /// </summary>
    private IReadOnlyList<ChartEventNote> CurrentNotes()
    {
        // Notes are read only from the host list's entry for the loaded symbol; without a host
        // list or a loaded history there are none.
        var loaded = _history?.Symbol;
        // A symbol missing from the host list also yields no notes, through the null-coalescing
        // fallback below.
        if (SymbolList is null || string.IsNullOrEmpty(loaded)) return Array.Empty<ChartEventNote>();
        return SymbolList.Items.FirstOrDefault(i =>
                       string.Equals(i.Symbol, loaded, StringComparison.OrdinalIgnoreCase))?.Notes
               ?? Array.Empty<ChartEventNote>();
    }

    /// <summary>
    /// Each dated note becomes a marker labelled "number: label" for the chart.
    /// </summary>
    private static IReadOnlyList<ChartMarker> MarkersFor(IReadOnlyList<ChartEventNote> notes) =>
        notes.Count == 0
            ? Array.Empty<ChartMarker>()
            : notes.Where(n => n.DateUtc is not null)
                   .Select(n => new ChartMarker(n.DateUtc!.Value, n.Number, $"{n.Number}: {n.Label}"))
                   .ToList();

    /// <summary>
    /// Only the calendar date of each bar is kept, to match the note dates.
    /// </summary>
    private HashSet<DateTime> BarDates() =>
        _history is null
            ? new HashSet<DateTime>()
            : _history.Bars.Select(b => b.DateUtc.Date).ToHashSet();

    /// <summary>
    /// One-line summary of a set's studies for the manage modal rows ("SMA, EMA, RSI +N more"),
    /// counting repeated studies individually since the list can hold up to twelve.
    /// </summary>
    private static string SetSummary(IndicatorSetDto set)
    {
        // A throwaway counter, because the summary only needs labels and must not advance any real
        // instance numbering.
        int n = 1;
        var specs = IndicatorSetSerialization.Materialize(set.Items, ref n);
        if (specs.Count == 0) return "No indicators";

        // Example: six studies give the first four labels followed by "+2 more"; four or fewer are
        // listed in full.
        var names = string.Join(", ", specs.Take(4).Select(s => s.Label));
        return specs.Count > 4 ? $"{names} +{specs.Count - 4} more" : names;
    }
}
