/*
 * Renders a chart-indicator picker as a Blazor component built by hand with RenderTreeBuilder, in
 * one of two layouts chosen by Layout. In the CompactList layout a button toggles an inline panel.
 * Its search box filters studies into _nav, arrow keys move _highlight through _nav, and Enter or
 * a click adds a study through OnAdd. Focus moves into the search box via the _focusSearch flag,
 * which OnAfterRenderAsync consumes, and returns to the button on close. In the Grid layout,
 * category checklists are filtered by RowVisible, and checkbox and ± buttons raise OnAdd,
 * OnRemoveKind and OnRemoveOne. Per-kind counts come only from the Active parameter, which the
 * component reads but never changes, so the parent must pass an updated list for counts to change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GarvaZo.Web.Models;
using GarvaZo.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace GarvaZo.UI.Components
{
    /// <summary>
    /// Catalog-driven indicator picker. Studies are grouped by category.
    /// Two layouts share this component: the CompactList layout (a button opens an
    /// inline panel with the search above a listbox of studies) and the Grid
    /// layout (a search box above per-category checklists, each row shown as
    /// "[☑ name] · [−] N [+]").
    /// </summary>
    public class IndicatorPicker : ComponentBase
    {
        /// <summary>
        /// Sets both the rendering order of the category groups and the order of _nav when the
        /// query is empty, so the two stay aligned; a category missing here is not rendered in
        /// either layout.
        /// </summary>
        private static readonly IndicatorCategory[] Categories =
        {
            IndicatorCategory.Overlay,
            IndicatorCategory.Momentum,
            IndicatorCategory.Volatility,
            IndicatorCategory.Volume,
        };

        /// <summary>
        /// Panel open state; only the CompactList layout reads or changes it.
        /// </summary>
        private bool _open;
        /// <summary>
        /// Index into _nav, not into the catalog. End on an empty list sets it to -1, so every
        /// reader checks its range first.
        /// </summary>
        private int _highlight;
        /// <summary>
        /// Captured when the toggle button renders; focus returns here when the panel closes.
        /// </summary>
        private ElementReference _trigger;
        /// <summary>
        /// Captured only while the panel is rendered, so it is stale once the panel closes.
        /// </summary>
        private ElementReference _searchInput;
        /// <summary>
        /// Focus request consumed after the next render, because the search input does not exist
        /// until the panel has been rendered.
        /// </summary>
        private bool _focusSearch;
        /// <summary>
        /// Raw text shown in the input and echoed in the no-match message; always reset together
        /// with _normQuery.
        /// </summary>
        private string _query = "";
        /// <summary>
        /// Normalized form of _query; its emptiness decides between the grouped and the ranked or
        /// filtered views.
        /// </summary>
        private string _normQuery = "";

        /// <summary>Controls the overall shape of the picker so the same
        /// search logic serves both the CompactList and the Grid layout without
        /// duplication.</summary>
        [Parameter]
        public PickerLayout Layout { get; set; } = PickerLayout.CompactList;

        /// <summary>Prefix for the listbox and option ids, so several pickers
        /// can coexist without clashes.</summary>
        [Parameter]
        public string IdPrefix { get; set; } = "pi-pick";

        /// <summary>
        /// Currently active studies; a kind may appear several times, and null is treated as an
        /// empty list.
        /// </summary>
        [Parameter] public IReadOnlyList<IndicatorSpec>? Active { get; set; }

        /// <summary>Adds one more instance of the kind.</summary>
        [Parameter] public EventCallback<IndicatorKind> OnAdd { get; set; }

        /// <summary>Removes every instance of a kind.</summary>
        [Parameter] public EventCallback<IndicatorKind> OnRemoveKind { get; set; }

        /// <summary>Removes one instance of a kind (the − button on a grid row).</summary>
        [Parameter] public EventCallback<IndicatorKind> OnRemoveOne { get; set; }

        /// <summary>Optional footer note.</summary>
        [Parameter] public string? Note { get; set; }

        private IReadOnlyList<IndicatorSpec> ActiveSafe => Active ?? Array.Empty<IndicatorSpec>();

        /// <summary>
        /// Linear scan of the active list, run once for each rendered row or option.
        /// </summary>
        private int Count(IndicatorKind kind) => ActiveSafe.Count(a => a.Kind == kind);
        /// <summary>
        /// True once the active list reaches the maximum; the grid then disables every add control,
        /// while remove controls stay usable.
        /// </summary>
        private bool AtCap => ActiveSafe.Count >= IndicatorSetSerialization.MaxIndicators;

        /// <summary>
        /// A query that normalizes to empty shows every row.
        /// </summary>
        private bool RowVisible(IndicatorInfo info) =>
            _normQuery.Length == 0 || IndicatorCatalog.Matches(info, _normQuery);

        // ---- ARIA combobox/listbox -------------------------
        private string ListId => IdPrefix + "-list";
        /// <summary>
        /// Ids are unique per kind within one prefix, and aria-activedescendant refers to them.
        /// </summary>
        private string OptionId(IndicatorInfo info) => $"{IdPrefix}-opt-{info.Kind}";
        /// <summary>
        /// Null when the highlight index is outside _nav, for example -1 after End on an empty
        /// list.
        /// </summary>
        private string? ActiveOptionId =>
            (_highlight >= 0 && _highlight < _nav.Count) ? OptionId(_nav[_highlight]) : null;
        private bool IsHighlighted(IndicatorInfo info) => ActiveOptionId == OptionId(info);

        /// <summary>
        /// The grid counts catalog rows that match the query. The list counts ranked search
        /// results, or the whole catalog when the query is empty.
        /// </summary>
        private int VisibleCount => Layout == PickerLayout.Grid
            ? IndicatorCatalog.All.Count(RowVisible)
            : (_normQuery.Length > 0 ? _nav.Count : IndicatorCatalog.All.Count);

        private string CountText
        {
            get
            {
                int n = VisibleCount;
                // Pluralizes by hand: 1 gives "1 study", 0 gives "0 studies", 12 gives "12
                // studies".
                return $"{n} stud{(n == 1 ? "y" : "ies")}";
            }
        }

        /// <summary>
        /// Sequence numbers are fixed literals that Blazor's diff uses to match frames between
        /// renders. Loops reuse the same number for each iteration, so these literals must not be
        /// renumbered at runtime.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            if (Layout == PickerLayout.CompactList)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "pi-indi-add");
                // Stops keydown from bubbling out of the picker only while the panel is open, so
                // arrow keys and Escape inside the panel do not reach outer handlers.
                __builder.AddEventStopPropagationAttribute(2, "onkeydown", _open);

                __builder.OpenElement(3, "button");
                __builder.AddAttribute(4, "type", "button");
                __builder.AddAttribute(5, "class", "btn btn-sm btn-pi");
                __builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleOpen));
                __builder.AddAttribute(7, "aria-haspopup", "listbox");
                __builder.AddAttribute(8, "aria-expanded", _open ? "true" : "false");
                // Keeps the reference current on every render so that CloseAndFocusTrigger can
                // focus the button.
                __builder.AddElementReferenceCapture(9, value => _trigger = value);
                __builder.AddContent(10, "+ Add indicator(s)");
                __builder.CloseElement();

                // The whole panel, including the search input, exists only while _open is true.
                if (_open)
                {
                    __builder.OpenElement(11, "div");
                    __builder.AddAttribute(12, "class", "pi-indi-menu pi-indi-menu--search");

                    __builder.OpenElement(13, "input");
                    __builder.AddAttribute(14, "type", "text");
                    __builder.AddAttribute(15, "class", "pi-indi-search-input pi-indi-sets-input");
                    __builder.AddAttribute(16, "role", "combobox");
                    __builder.AddAttribute(17, "aria-label", "Search studies by name or abbreviation");
                    __builder.AddAttribute(18, "aria-controls", ListId);
                    __builder.AddAttribute(19, "aria-expanded", "true");
                    __builder.AddAttribute(20, "aria-autocomplete", "list");
                    // Tells assistive technology which option is highlighted while keyboard focus
                    // stays in the input.
                    __builder.AddAttribute(21, "aria-activedescendant", ActiveOptionId);
                    __builder.AddAttribute(22, "autocomplete", "off");
                    __builder.AddAttribute(23, "placeholder", "Search studies...");
                    // One-way value; OnQueryInput stores each keystroke in _query, so the
                    // re-render writes back the same text.
                    __builder.AddAttribute(24, "value", _query);
                    __builder.AddAttribute(25, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnQueryInput));
                    __builder.AddAttribute(26, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnListKey));
                    __builder.AddElementReferenceCapture(27, value => _searchInput = value);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(28, "\n");

                    __builder.OpenElement(29, "div");
                    __builder.AddAttribute(30, "class", "pi-indi-search-count pi-subtle");
                    __builder.AddAttribute(31, "role", "status");
                    __builder.AddAttribute(32, "aria-live", "polite");
                    __builder.AddContent(33, CountText);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(34, "\n");

                    __builder.OpenElement(35, "ul");
                    __builder.AddAttribute(36, "class", "pi-indi-optlist");
                    __builder.AddAttribute(37, "id", ListId);
                    __builder.AddAttribute(38, "role", "listbox");
                    __builder.AddAttribute(39, "aria-label", "Studies");
                    // Three cases: an empty query shows all studies grouped under category
                    // headings, a query with no results shows a message, and otherwise the ranked
                    // results appear as one flat list without headings.
                    if (_normQuery.Length == 0)
                    {
                        foreach (var category in Categories)
                        {
                            __builder.OpenElement(40, "li");
                            __builder.AddAttribute(41, "class", "pi-indi-opt-head");
                            __builder.AddAttribute(42, "role", "presentation");
                            __builder.AddContent(43, CategoryLabel(category));
                            __builder.CloseElement();
                            // In the grouped view, the visual order matches _nav, so the highlight
                            // index points at the option shown in that position.
                            foreach (var info in IndicatorCatalog.InCategory(category))
                                __builder.AddContent(44, RenderOption(info));
                        }
                    }
                    else if (_nav.Count == 0)
                    {
                        __builder.OpenElement(45, "li");
                        __builder.AddAttribute(46, "class", "pi-indi-opt-empty");
                        __builder.AddAttribute(47, "role", "presentation");
                        // Only the quote marks are markup; the user's query goes through
                        // AddContent and is rendered as text.
                        __builder.AddMarkupContent(48, "No studies match “");
                        __builder.AddContent(49, _query);
                        __builder.AddMarkupContent(50, "”.");
                        __builder.CloseElement();
                    }
                    else
                    {
                        foreach (var info in _nav)
                            __builder.AddContent(51, RenderOption(info));
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(52, "\n");

                    __builder.OpenElement(53, "div");
                    __builder.AddAttribute(54, "class", "pi-indi-menu-done");
                    __builder.OpenElement(55, "button");
                    __builder.AddAttribute(56, "type", "button");
                    __builder.AddAttribute(57, "class", "btn btn-sm btn-pi");
                    // Closes the panel and moves focus back to the toggle button.
                    __builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAndFocusTrigger));
                    __builder.AddContent(59, "Done");
                    __builder.CloseElement();
                    __builder.CloseElement();

                    __builder.CloseElement();
                }

                // The note renders whether or not the panel is open.
                if (Note != null)
                {
                    __builder.OpenElement(60, "p");
                    __builder.AddAttribute(61, "class", "pi-subtle mb-0");
                    __builder.AddAttribute(62, "style", "font-size:.75rem;flex-basis:100%;");
                    __builder.AddAttribute(63, "role", "status");
                    __builder.AddContent(64, Note);
                    __builder.CloseElement();
                }

                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(65, "div");
                __builder.AddAttribute(66, "class", "pi-indi-gridwrap");

                __builder.OpenElement(67, "div");
                __builder.AddAttribute(68, "class", "pi-indi-search");
                // Unlike the list layout's combobox, this search has no keydown handler, so the
                // grid keeps no highlight.
                __builder.OpenElement(69, "input");
                __builder.AddAttribute(70, "type", "search");
                __builder.AddAttribute(71, "class", "pi-indi-search-input pi-indi-sets-input");
                __builder.AddAttribute(72, "autocomplete", "off");
                __builder.AddAttribute(73, "aria-label", "Search studies by name or abbreviation");
                __builder.AddAttribute(74, "placeholder", "Search studies...");
                __builder.AddAttribute(75, "value", _query);
                __builder.AddAttribute(76, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnQueryInput));
                __builder.CloseElement();
                __builder.AddMarkupContent(77, "\n");
                __builder.OpenElement(78, "div");
                __builder.AddAttribute(79, "class", "pi-indi-search-count pi-subtle");
                __builder.AddAttribute(80, "role", "status");
                __builder.AddAttribute(81, "aria-live", "polite");
                __builder.AddContent(82, CountText);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(83, "\n");

                __builder.OpenElement(84, "div");
                __builder.AddAttribute(85, "class", "pi-indi-grid");
                foreach (var category in Categories)
                {
                    // Categories with no visible rows are skipped entirely, legend included.
                    var rows = IndicatorCatalog.InCategory(category).Where(RowVisible).ToList();
                    if (rows.Count == 0) continue;

                    __builder.OpenElement(86, "fieldset");
                    __builder.AddAttribute(87, "class", "pi-indi-col");
                    __builder.OpenElement(88, "legend");
                    __builder.AddContent(89, CategoryLabel(category));
                    __builder.CloseElement();

                    foreach (var info in rows)
                    {
                        var kind = info.Kind;
                        // The count is read at render time and captured by the checkbox handler
                        // below.
                        int cnt = Count(kind);

                        __builder.OpenElement(90, "div");
                        // The extra class applies only when a kind is active more than once.
                        __builder.AddAttribute(91, "class", "pi-indi-check-row " + (cnt > 1 ? "pi-indi-check--multi" : ""));

                        __builder.OpenElement(92, "label");
                        __builder.AddAttribute(93, "class", "pi-indi-check");
                        __builder.OpenElement(94, "input");
                        __builder.AddAttribute(95, "type", "checkbox");
                        __builder.AddAttribute(96, "checked", cnt > 0);
                        // Disables only unchecked rows at the cap, so removal stays possible. At
                        // the cap, a kind with count 0 is disabled, while a kind with count 2
                        // stays enabled.
                        __builder.AddAttribute(97, "disabled", cnt == 0 && AtCap);
                        // kind and cnt are declared inside the loop, so each row's closure
                        // captures its own values rather than the last iteration's.
                        __builder.AddAttribute(98, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleAsync(kind, cnt)));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(99, "\n");
                        __builder.OpenElement(100, "span");
                        __builder.AddAttribute(101, "class", "pi-indi-menu-name");
                        __builder.AddContent(102, info.Name);
                        __builder.CloseElement();
                        __builder.CloseElement();

                        // The − button and count show only for two or more instances; a single
                        // instance is removed by unchecking its box.
                        if (cnt > 1)
                        {
                            __builder.OpenElement(103, "button");
                            __builder.AddAttribute(104, "type", "button");
                            __builder.AddAttribute(105, "class", "pi-indi-chip-btn");
                            __builder.AddAttribute(106, "aria-label", "Remove one " + info.Name);
                            __builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRemoveOne.InvokeAsync(kind)));
                            __builder.AddMarkupContent(108, "−");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(109, "\n");
                            __builder.OpenElement(110, "span");
                            __builder.AddAttribute(111, "class", "pi-indi-menu-count");
                            __builder.AddAttribute(112, "aria-label", cnt + " active");
                            __builder.AddContent(113, cnt);
                            __builder.CloseElement();
                        }

                        // + appears for any active kind. It is disabled at the cap, and inactive
                        // kinds are added through the checkbox instead.
                        if (cnt > 0)
                        {
                            __builder.OpenElement(114, "button");
                            __builder.AddAttribute(115, "type", "button");
                            __builder.AddAttribute(116, "class", "pi-indi-chip-btn");
                            __builder.AddAttribute(117, "aria-label", "Add another " + info.Name);
                            __builder.AddAttribute(118, "disabled", AtCap);
                            __builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAdd.InvokeAsync(kind)));
                            __builder.AddContent(120, "+");
                            __builder.CloseElement();
                        }

                        __builder.CloseElement();
                    }

                    __builder.CloseElement();
                }
                __builder.CloseElement();

                // No visible rows means the query filtered out everything; this message takes
                // precedence over the cap message.
                if (VisibleCount == 0)
                {
                    __builder.OpenElement(121, "p");
                    __builder.AddAttribute(122, "class", "pi-subtle mb-0");
                    __builder.AddAttribute(123, "style", "font-size:.8rem;");
                    __builder.AddMarkupContent(124, "No studies match “");
                    __builder.AddContent(125, _query);
                    __builder.AddMarkupContent(126, "”.");
                    __builder.CloseElement();
                }
                else if (AtCap)
                {
                    __builder.OpenElement(127, "p");
                    __builder.AddAttribute(128, "class", "pi-subtle mb-0");
                    __builder.AddAttribute(129, "style", "font-size:.78rem;");
                    __builder.AddAttribute(130, "role", "status");
                    // The whitespace in these markup strings is emitted as-is into the paragraph.
                    __builder.AddMarkupContent(131, "\n                You've added the maximum of ");
                    __builder.AddContent(132, IndicatorSetSerialization.MaxIndicators);
                    __builder.AddMarkupContent(133, " studies. Remove one to add another.\n            ");
                    __builder.CloseElement();
                }

                if (Note != null)
                {
                    __builder.OpenElement(134, "p");
                    __builder.AddAttribute(135, "class", "pi-subtle mb-0");
                    __builder.AddAttribute(136, "style", "font-size:.75rem;");
                    __builder.AddAttribute(137, "role", "status");
                    __builder.AddContent(138, Note);
                    __builder.CloseElement();
                }

                __builder.CloseElement();
            }
        }

        // ---- focus management: move focus into the search on open;
        //      return it to the trigger button on close ------------------
        private async Task CloseAndFocusTrigger()
        {
            // Clears the flag before awaiting, so the re-render that follows removes the panel.
            // The catch ignores a failed focus call when the element is gone.
            _open = false;
            try { await _trigger.FocusAsync(); } catch { /* teardown race */ }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Runs after each render but acts only once per request, because the flag is cleared
            // before awaiting. The _open check skips the request if the panel closed in the
            // meantime.
            if (_focusSearch && _open)
            {
                _focusSearch = false;
                try { await _searchInput.FocusAsync(); } catch { /* teardown race */ }
            }
        }

        /// <summary>List layout: the "+ Add indicator(s)" button toggles the
        /// inline panel with the search above the option list.</summary>
        private void ToggleOpen()
        {
            // Closing keeps the query, but every opening starts from an empty query with the first
            // study highlighted.
            _open = !_open;
            if (_open)
            {
                _query = "";
                _normQuery = "";
                _highlight = 0;
                // Rebuilt after clearing the query so that _nav holds the full category order that
                // the grouped view renders.
                RebuildNav();
                _focusSearch = true; // move focus into the search, not the button
            }
        }

        private void OnQueryInput(ChangeEventArgs e)
        {
            // A null input value becomes an empty string.
            _query = e.Value?.ToString() ?? "";
            _normQuery = IndicatorCatalog.NormalizeQuery(_query);
            if (Layout == PickerLayout.CompactList)
            {
                // Only the list layout drives _highlight/ARIA off _nav;
                // the grid filters rows directly.
                RebuildNav();
                // After a new query, the top-ranked result is highlighted.
                _highlight = 0;
            }
        }

        // ---- ranked nav ------------
        private List<IndicatorInfo> _nav = new();

        /// <summary>Rebuilds the navigation order: every study in category
        /// order when the query is empty, otherwise the ranked
        /// IndicatorCatalog.Search(q) result.</summary>
        private void RebuildNav()
        {
            // The ranked search receives the raw _query, while the choice between the two branches
            // depends on the normalized query.
            _nav = _normQuery.Length == 0
                ? Categories.SelectMany(c => IndicatorCatalog.InCategory(c)).ToList()
                : IndicatorCatalog.Search(_query).ToList();
            // Clamps a stale index. A highlight of 5 with 3 results becomes 2, and with no results
            // it becomes 0.
            if (_highlight >= _nav.Count) _highlight = Math.Max(0, _nav.Count - 1);
            if (_highlight < 0) _highlight = 0;
        }

        /// <summary>Listbox keyboard handling: arrows follow the ranked order,
        /// Home/End jump to the bounds, Enter adds the highlighted study and
        /// keeps the panel open, Escape clears the query first, then closes
        /// the panel.</summary>
        private async Task OnListKey(KeyboardEventArgs e)
        {
            switch (e.Key)
            {
                case "ArrowDown":
                    // Stops at the last option without wrapping; with 4 options, a highlight of 3
                    // stays 3.
                    if (_nav.Count > 0) _highlight = Math.Min(_highlight + 1, _nav.Count - 1);
                    break;
                case "ArrowUp":
                    if (_nav.Count > 0) _highlight = Math.Max(_highlight - 1, 0);
                    break;
                case "Home": _highlight = 0; break;
                // On an empty list this yields -1, which the range checks in ActiveOptionId and
                // Enter handle.
                case "End": _highlight = _nav.Count - 1; break;
                case "Enter":
                    // Enter does nothing when no option is highlighted.
                    if (_highlight >= 0 && _highlight < _nav.Count)
                        await AddAndKeepOpen(_nav[_highlight].Kind);
                    break;
                case "Escape":
                    // Escape works in two steps: a non-empty query is cleared first, and only an
                    // empty query closes the panel.
                    if (_query.Length > 0)
                    {
                        _query = "";
                        _normQuery = "";
                        _highlight = 0;
                        RebuildNav();
                    }
                    else
                    {
                        await CloseAndFocusTrigger();
                    }
                    break;
            }
        }

        private async Task AddAndKeepOpen(IndicatorKind kind)
        {
            // Waits for the parent's handler. It then asks for focus to return to the search
            // input, since clicking an option would otherwise leave focus elsewhere.
            await OnAdd.InvokeAsync(kind);
            _focusSearch = true;
        }

        /// <summary>Grid layout checkbox: an unchecked kind adds one instance,
        /// a checked kind removes ALL instances of the kind.</summary>
        private async Task ToggleAsync(IndicatorKind kind, int cnt)
        {
            // cnt is the render-time count captured by the checkbox, so the action matches what
            // the box showed when it was clicked.
            if (cnt == 0) await OnAdd.InvokeAsync(kind);
            else await OnRemoveKind.InvokeAsync(kind);
        }

        /// <summary>
        /// Unknown categories fall back to the enum member's name.
        /// </summary>
        private static string CategoryLabel(IndicatorCategory c) => c switch
        {
            IndicatorCategory.Overlay => "Overlays",
            IndicatorCategory.Momentum => "Momentum",
            IndicatorCategory.Volatility => "Volatility",
            IndicatorCategory.Volume => "Volume",
            _ => c.ToString(),
        };

        /// <summary>
        /// The fragment writes into its own frame region, so its sequence numbers start at 0
        /// independently of the caller's.
        /// </summary>
        private RenderFragment RenderOption(IndicatorInfo info) => __builder =>
        {
            // The count is read when the fragment runs during render, so it reflects the Active
            // list of that render.
            int cnt = Count(info.Kind);
            __builder.OpenElement(0, "li");
            __builder.AddAttribute(1, "class", "pi-indi-opt " + (IsHighlighted(info) ? "pi-indi-opt--active" : ""));
            __builder.AddAttribute(2, "id", OptionId(info));
            __builder.AddAttribute(3, "role", "option");
            __builder.AddAttribute(4, "aria-selected", IsHighlighted(info) ? "true" : "false");
            // Clicking an option adds one instance of its kind and leaves the panel open.
            __builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await AddAndKeepOpen(info.Kind)));
            __builder.OpenElement(6, "span");
            __builder.AddAttribute(7, "class", "pi-indi-menu-name");
            __builder.AddContent(8, info.Name);
            __builder.CloseElement();
            if (cnt > 0)
            {
                __builder.OpenElement(9, "span");
                __builder.AddAttribute(10, "class", "pi-indi-menu-count");
                __builder.AddAttribute(11, "aria-label", cnt + " active");
                __builder.AddContent(12, cnt);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        };
    }
}
