using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using GarvaZo.Web.Models;

namespace GarvaZo.UI.Components;

/// <summary>
/// Dependency-free SVG chart: a price pane (candlestick, bar or line), an optional
/// volume histogram, indicator panes, then a shared date axis.
///
/// Interactive: move the pointer across the chart for an OHLCV + indicator
/// readout and a vertical crosshair. The readout is pure Blazor state — hover
/// is a plain re-render, never an interop round-trip.
///
/// Geometry:
///   * 1000 px wide viewBox; height follows the number of panes
///   * main pane: 300 px tall plot area, bars spaced by _slot
///   * volume histogram: up to 70 px at pane bottom, bar height ∝ volume / maxVol, anchored to pane bottom
///   * indicator panes (RSI, MACD, …): 14 px title row, 92 px plot, 14 px gap after each
///   * shared date axis: bottom 24 px
///   * value axis: right gutter (plotRight + 4), labels 3 px below their line
///   * gutters reserved: 6 px left, 62 px right
///
/// Candles and bars use the gain/loss classes; the close line is a single
/// unfilled stroke.
/// </summary>
public class PriceChartSvg : ComponentBase
{
    [Parameter, EditorRequired] public PriceHistory History { get; set; } = null!;
    [Parameter] public ChartType ChartType { get; set; } = ChartType.Candle;
    [Parameter] public bool ShowVolume { get; set; } = true;
    [Parameter] public IReadOnlyList<ChartSeries> Overlays { get; set; } = Array.Empty<ChartSeries>();
    [Parameter] public IReadOnlyList<IndicatorPane> Panes { get; set; } = Array.Empty<IndicatorPane>();
    /// <summary>Note markers anchored to bar dates; unmatched dates are simply omitted.</summary>
    [Parameter] public IReadOnlyList<ChartMarker> Markers { get; set; } = Array.Empty<ChartMarker>();

    // Geometry
    private const double W = 1000;
    private const double PadL = 6;          // minimal left gutter — chart nearly fills the row
    private const double PadR = 62;          // right gutter reserved for value-axis labels
    private const double PadT = 10;          // top padding above main pane
    private const double MainH = 300;        // main pane plot height
    private const double VolH = 70;          // volume histogram height (overlaid at pane bottom)
    private const double DateAxisH = 24;     // height of shared date-axis band
    private const double PaneTitleH = 14;    // height of per-pane title row
    private const double PanePlotH = 92;     // indicator pane plot height
    private const double PaneGap = 14;       // gap between stacked panes

    private double _totalH = PadT + MainH + DateAxisH;   // recomputed in Build()
    private double _contentBottom = PadT + MainH;        // bottom of the last plot pane (the axis)

    private readonly List<Seg> _grid = new();
    private readonly List<Rect> _volRects = new();
    private readonly List<Rect> _priceRects = new();
    private readonly List<Seg> _priceLines = new();
    private readonly List<PathOp> _pricePaths = new();
    private readonly List<PathOp> _overlayPaths = new();
    private readonly List<Dot> _overlayDots = new();
    private double _dotR = 1.5;
    private readonly List<Seg> _paneGuides = new();
    private readonly List<Rect> _paneRects = new();
    private readonly List<PathOp> _panePaths = new();
    private readonly List<Txt> _texts = new();

    // Lane geometry, set by Build() and read by the render path.
    private double _plotLeft;
    private double _plotRight;
    private double _plotW;
    private double _slot;

    // Index of the bar under the pointer, if any.
    private int? _hover;

    /// <summary>
    /// All geometry is precomputed on each parameter change, so hover re-renders only replay these
    /// lists.
    /// </summary>
    protected override void OnParametersSet() => Build();

    /// <summary>
    /// Note markers stack vertically when their x-positions are close, so nearby
    /// notes never overlap. Each entry carries its badge geometry and titles.
    /// </summary>
    private readonly List<MarkerGroup> _markerGroups = new();

    // Marker badge geometry.
    private const double MarkerBadgeH = 15;
    private const double MarkerRowGap = 3;

    private readonly record struct Seg(double X1, double Y1, double X2, double Y2, string Cls);
    private readonly record struct Rect(double X, double Y, double W, double H, string Cls);
    private readonly record struct Dot(double X, double Y, string Cls);
    private readonly record struct PathOp(string D, string Cls);
    private readonly record struct Txt(double X, double Y, string S, string Cls, string Anchor);
    private sealed record MarkerGroup(int Index, double X, double BadgeY, double BadgeW, IReadOnlyList<string> Titles);

    // ---------------------------------------------------------------- render

    /// <summary>Explicit render tree: the readout line, then the SVG layers in
    /// paint order, with the hit lanes last.</summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (History is null || History.Count == 0)
        {
            // BuildRenderTree returns early here, so no SVG, hit lanes or hover handlers exist
            // when there is no data.
            __builder.AddMarkupContent(0, "<div class=\"pi-chart-empty pi-subtle\">No price data available for this security.</div>");
            return;
        }

        // Readout sits above the chart, outside the SVG, so it never paints over a bar.
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "pi-chart-hoverwrap");
        __builder.AddAttribute(3, "onpointerleave",
            Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.PointerEventArgs>(this, ClearHover));

        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "pi-chart-readout");
        __builder.AddAttribute(6, "role", "status");
        __builder.AddAttribute(7, "aria-live", "polite");
        // The range check also guards a hover index left over from a previous data set.
        if (_hover is int hi && hi >= 0 && hi < History.Count)
        {
            PriceBar b = History.Bars[hi];
            __builder.OpenElement(8, "span");
            __builder.AddAttribute(9, "class", "pi-chart-ro-date");
            __builder.AddContent(10, b.DateUtc.ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture));
            __builder.CloseElement();
            // Notes on the hovered bar, in order.
            foreach (MarkerGroup mg in _markerGroups)
            {
                if (mg.Index != hi)
                {
                    continue;
                }
                foreach (string mt in mg.Titles)
                {
                    __builder.OpenElement(11, "span");
                    __builder.AddAttribute(12, "class", "pi-chart-ro-marker");
                    __builder.AddContent(13, mt);
                    __builder.CloseElement();
                }
            }
            __builder.OpenElement(14, "span");
            __builder.AddContent(15, "O ");
            __builder.OpenElement(16, "b");
            __builder.AddContent(17, Fmt((double)b.Open));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(18, "\r\n                ");
            __builder.OpenElement(19, "span");
            __builder.AddContent(20, "H ");
            __builder.OpenElement(21, "b");
            __builder.AddContent(22, Fmt((double)b.High));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(23, "\r\n                ");
            __builder.OpenElement(24, "span");
            __builder.AddContent(25, "L ");
            __builder.OpenElement(26, "b");
            __builder.AddContent(27, Fmt((double)b.Low));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(28, "\r\n                ");
            __builder.OpenElement(29, "span");
            __builder.AddContent(30, "C ");
            __builder.OpenElement(31, "b");
            __builder.AddContent(32, Fmt((double)b.Close));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(33, "\r\n                ");
            __builder.OpenElement(34, "span");
            __builder.AddContent(35, "Vol ");
            __builder.OpenElement(36, "b");
            __builder.AddContent(37, FmtVol(b.Volume));
            __builder.CloseElement();
            __builder.CloseElement();
            foreach (ChartSeries s in Overlays)
            {
                // A series shorter than the bar list, or one with a non-finite value at this bar,
                // is left out of the readout rather than shown as n/a.
                if (hi < s.Values.Length && IsFinite(s.Values[hi]))
                {
                    __builder.OpenElement(38, "span");
                    __builder.AddContent(39, s.Name);
                    __builder.AddContent(40, " ");
                    __builder.OpenElement(41, "b");
                    __builder.AddContent(42, Fmt(s.Values[hi]));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            foreach (IndicatorPane p in Panes)
            {
                foreach (ChartSeries s in p.Series)
                {
                    if (hi < s.Values.Length && IsFinite(s.Values[hi]))
                    {
                        __builder.OpenElement(43, "span");
                        __builder.AddContent(44, s.Name);
                        __builder.AddContent(45, " ");
                        __builder.OpenElement(46, "b");
                        __builder.AddContent(47, Fmt(s.Values[hi]));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                }
            }
        }
        else
        {
            __builder.AddMarkupContent(48, "<span>Hover the chart to read price, volume, and indicator values at any point in time.</span>");
        }
        __builder.CloseElement();

        __builder.AddMarkupContent(49, "\r\n    ");
        __builder.OpenElement(50, "svg");
        __builder.AddAttribute(51, "class", "pi-chart-svg");
        __builder.AddAttribute(52, "viewBox", "0 0 " + N(W) + " " + N(_totalH));
        __builder.AddAttribute(53, "preserveAspectRatio", "xMidYMid meet");
        __builder.AddAttribute(54, "role", "img");
        __builder.AddAttribute(55, "aria-label", "Price chart for " + History.Symbol);

        foreach (Seg s in _grid) { __builder.OpenElement(56, "line"); __builder.AddAttribute(57, "class", "pi-chart-grid");  __builder.AddAttribute(58, "x1", N(s.X1));  __builder.AddAttribute(59, "y1", N(s.Y1));  __builder.AddAttribute(60, "x2", N(s.X2));  __builder.AddAttribute(61, "y2", N(s.Y2)); __builder.CloseElement(); }
        foreach (Rect s in _volRects) { __builder.OpenElement(62, "rect");  __builder.AddAttribute(63, "class", "pi-chart-vol");   __builder.AddAttribute(64, "x", N(s.X));    __builder.AddAttribute(65, "y", N(s.Y));    __builder.AddAttribute(66, "width", N(s.W));  __builder.AddAttribute(67, "height", N(s.H)); __builder.CloseElement(); }
        foreach (Rect s in _priceRects) { __builder.OpenElement(68, "rect"); __builder.AddAttribute(69, "class", s.Cls); __builder.AddAttribute(70, "x", N(s.X));    __builder.AddAttribute(71, "y", N(s.Y));    __builder.AddAttribute(72, "width", N(s.W));  __builder.AddAttribute(73, "height", N(s.H)); __builder.CloseElement(); }
        foreach (Seg s in _priceLines) { __builder.OpenElement(74, "line"); __builder.AddAttribute(75, "class", s.Cls);   __builder.AddAttribute(76, "x1", N(s.X1));  __builder.AddAttribute(77, "y1", N(s.Y1));  __builder.AddAttribute(78, "x2", N(s.X2));  __builder.AddAttribute(79, "y2", N(s.Y2)); __builder.CloseElement(); }
        foreach (PathOp p in _pricePaths) { __builder.OpenElement(80, "path"); __builder.AddAttribute(81, "class", p.Cls);  __builder.AddAttribute(82, "d", p.D);    __builder.AddAttribute(83, "fill", "none"); __builder.CloseElement(); }
        foreach (PathOp p in _overlayPaths) { __builder.OpenElement(84, "path"); __builder.AddAttribute(85, "class", p.Cls); __builder.AddAttribute(86, "d", p.D);    __builder.AddAttribute(87, "fill", "none"); __builder.CloseElement(); }
        foreach (Dot d in _overlayDots) { __builder.OpenElement(88, "circle"); __builder.AddAttribute(89, "class", d.Cls); __builder.AddAttribute(90, "cx", N(d.X));  __builder.AddAttribute(91, "cy", N(d.Y));  __builder.AddAttribute(92, "r", N(_dotR)); __builder.CloseElement(); }
        foreach (Seg s in _paneGuides) { __builder.OpenElement(93, "line"); __builder.AddAttribute(94, "class", "pi-chart-guide"); __builder.AddAttribute(95, "x1", N(s.X1)); __builder.AddAttribute(96, "y1", N(s.Y1)); __builder.AddAttribute(97, "x2", N(s.X2)); __builder.AddAttribute(98, "y2", N(s.Y2)); __builder.CloseElement(); }
        foreach (Rect s in _paneRects) { __builder.OpenElement(99, "rect");  __builder.AddAttribute(100, "class", s.Cls); __builder.AddAttribute(101, "x", N(s.X));   __builder.AddAttribute(102, "y", N(s.Y));   __builder.AddAttribute(103, "width", N(s.W)); __builder.AddAttribute(104, "height", N(s.H)); __builder.CloseElement(); }
        foreach (PathOp p in _panePaths) { __builder.OpenElement(105, "path"); __builder.AddAttribute(106, "class", p.Cls); __builder.AddAttribute(107, "d", p.D);    __builder.AddAttribute(108, "fill", "none"); __builder.CloseElement(); }

        // Note markers: a vertical rule down to the date axis with a number badge
        // over the price pane, so each anchor is visible without hovering. The
        // readout above carries the titles.
        foreach (MarkerGroup mg in _markerGroups)
        {
            __builder.OpenElement(109, "line");
            __builder.AddAttribute(110, "class", "pi-chart-marker-rule");
            __builder.AddAttribute(111, "x1", N(mg.X)); __builder.AddAttribute(112, "y1", N(PadT));
            __builder.AddAttribute(113, "x2", N(mg.X)); __builder.AddAttribute(114, "y2", N(_contentBottom));
            __builder.CloseElement();
            __builder.AddMarkupContent(115, "\r\n            ");
            __builder.OpenElement(116, "rect");
            __builder.AddAttribute(117, "class", "pi-chart-marker-badge");
            __builder.AddAttribute(118, "x", N(mg.X - (mg.BadgeW / 2))); __builder.AddAttribute(119, "y", N(mg.BadgeY - (MarkerBadgeH / 2)));
            __builder.AddAttribute(120, "width", N(mg.BadgeW)); __builder.AddAttribute(121, "height", N(MarkerBadgeH));
            __builder.AddAttribute(122, "rx", N(MarkerBadgeH / 2));
            __builder.CloseElement();
        }
        // Axis, pane title and badge number labels above the glyph geometry.
        __builder.AddContent(123, RenderTexts);

        // Crosshair over the hovered bar, showing which bar the readout refers to.
        if (_hover is int ch && ch >= 0 && ch < History.Count)
        {
            double hx = CenterX(ch);
            __builder.OpenElement(124, "line");
            __builder.AddAttribute(125, "class", "pi-chart-cross");
            __builder.AddAttribute(126, "x1", N(hx)); __builder.AddAttribute(127, "y1", N(PadT));
            __builder.AddAttribute(128, "x2", N(hx)); __builder.AddAttribute(129, "y2", N(_contentBottom));
            __builder.CloseElement();
        }

        // Full-height hit lane per bar, drawn last so it owns pointer events over
        // the whole plot.
        for (int i = 0; i < History.Count; i++)
        {
            // Copies the loop variable so each lambda keeps its own bar index.
            int idx = i; // capture
            __builder.OpenElement(130, "rect");
            __builder.AddAttribute(131, "class", "pi-chart-hit");
            __builder.AddAttribute(132, "x", N(_plotLeft + idx * _slot));
            __builder.AddAttribute(133, "y", N(PadT));
            __builder.AddAttribute(134, "width", N(_slot));
            // Clamped at zero so a negative height is never written.
            __builder.AddAttribute(135, "height", N(Math.Max(0, _contentBottom - PadT)));
            __builder.AddAttribute(136, "onpointerenter",
                Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.PointerEventArgs>(this, () => SetHover(idx)));
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
    }

    // ----------------------------------------------------------- construction

    private void Build()
    {
        var bars = History?.Bars;
        int n = bars?.Count ?? 0;
        _grid.Clear();
        _volRects.Clear();
        _priceRects.Clear();
        _priceLines.Clear();
        _pricePaths.Clear();
        _overlayPaths.Clear();
        _overlayDots.Clear();
        _paneGuides.Clear();
        _paneRects.Clear();
        _panePaths.Clear();
        _texts.Clear();
        _markerGroups.Clear();

        // No data: reset the layout to the empty-chart defaults.
        if (bars is null || n == 0)
        {
            _totalH = PadT + MainH + DateAxisH;
            _contentBottom = PadT + MainH;
            return;
        }

        // Drops a hover index that points past the new bar count. A smaller index that is still in
        // range is kept and now refers to whatever bar sits at that position.
        if (_hover is int hh && hh >= n) _hover = null; // series swapped under the cursor

        // Horizontal plot band shared by every pane — price, volume and indicators
        // all use the same x positions.
        _plotLeft = PadL;
        _plotRight = W - PadR;
        _plotW = _plotRight - _plotLeft;
        // One equal slot per bar across the 932 px plot band (1000 − 6 − 62). For example, 250
        // bars give slots of 3.728 px.
        _slot = _plotW / n;
        // The dot radius follows bar density but stays between 1 and 2.6 px. For example, a 3.728
        // px slot gives about 0.82, which clamps to 1.
        _dotR = Math.Clamp(_slot * 0.22, 1.0, 2.6);

        double mainTop = PadT;
        double mainBottom = mainTop + MainH;
        double pMin = double.MaxValue, pMax = double.MinValue;
        foreach (PriceBar b in bars)
        {
            pMin = Math.Min(pMin, (double)b.Low);
            pMax = Math.Max(pMax, (double)b.High);
        }
        foreach (ChartSeries s in Overlays)
        {
            foreach (double v in s.Values)
            {
                if (!IsFinite(v)) continue;
                pMin = Math.Min(pMin, v);
                pMax = Math.Max(pMax, v);
            }
        }
        // No finite value was found at all, so a unit range stands in and Yp never divides by
        // zero.
        if (pMin > pMax) { pMin = 0; pMax = 1; }
        // A 4% margin on each side keeps the extreme wicks off the pane edges. A flat series (max
        // equals min) instead gets 2% of its magnitude plus 1. For example, a flat 50 spans 48 to
        // 52.
        double pPad = (pMax > pMin) ? (pMax - pMin) * 0.04 : Math.Abs(pMax) * 0.02 + 1.0;
        pMin -= pPad;
        pMax += pPad;
        double pRange = pMax - pMin;
        if (pRange <= 0) pRange = 1.0;
        // SVG y grows downward, so pMin maps to the pane bottom and pMax to its top.
        double Yp(double v) => mainBottom - (v - pMin) / pRange * MainH;

        // Gridlines + right-edge value axis.
        for (int g = 0; g <= 4; g++)
        {
            // Five gridlines at 0%, 25%, 50%, 75% and 100% of the padded range, labelled in the
            // right gutter.
            double value = pMin + pRange * g / 4.0;
            double gy = Yp(value);
            _grid.Add(new Seg(_plotLeft, gy, _plotRight, gy, "pi-chart-grid"));
            _texts.Add(new Txt(_plotRight + 4, gy + 3, value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), "pi-chart-axis", "start"));
        }

        // Volume histogram overlaid at the bottom of the price pane; heights are
        // volume over max.
        if (ShowVolume)
        {
            long maxVol = 0;
            foreach (PriceBar b in bars) maxVol = Math.Max(maxVol, b.Volume);
            // An all-zero volume series draws no histogram, which also avoids dividing by zero
            // below.
            if (maxVol > 0)
            {
                double bodyW = BarBodyWidth();
                for (int i = 0; i < n; i++)
                {
                    long v = bars[i].Volume;
                    if (v <= 0) continue;
                    // The histogram is scaled to the busiest bar: that bar reaches 70 px and half
                    // its volume reaches 35 px. The bars are drawn from the price-pane bottom
                    // upward, so they share space with the candles.
                    double h = ((double)v / maxVol) * VolH;
                    double cx = CenterX(i);
                    _volRects.Add(new Rect(cx - bodyW / 2, mainBottom - h, bodyW, h, "pi-chart-vol"));
                }
            }
        }

        BuildPriceSeries(bars, n, Yp);
        foreach (ChartSeries s in Overlays)
        {
            if (s.Shape == SeriesShape.Dots) BuildOverlayDots(s, bars, n, Yp);
            else
            {
                string d = BuildPath(s.Values, Yp);
                if (d.Length > 0) _overlayPaths.Add(new PathOp(d, s.CssClass));
            }
        }

        double axisY = mainBottom;
        double paneTop = mainBottom + PadT;
        foreach (IndicatorPane pane in Panes)
        {
            double plotTop = paneTop + PaneTitleH;
            double plotBottom = plotTop + PanePlotH;
            // Each bound that is fixed is kept exactly and never padded; only the unfixed bounds
            // are widened from the data and guides.
            double pm = pane.FixedMin ?? double.MaxValue, pM = pane.FixedMax ?? double.MinValue;
            if (pane.FixedMin == null || pane.FixedMax == null)
            {
                foreach (ChartSeries s in pane.Series)
                    foreach (double v in s.Values)
                        if (IsFinite(v)) { pm = Math.Min(pm, v); pM = Math.Max(pM, v); }
                // Guide levels are folded into the range so lines such as 30 or 70 always stay
                // inside the pane.
                foreach (double g in pane.Guides) { pm = Math.Min(pm, g); pM = Math.Max(pM, g); }
                if (pm > pM) { pm = 0; pM = 1; }
                // An 8% pad for indicators; a flat series gets a pad of 1 instead.
                double pp = pM > pm ? (pM - pm) * 0.08 : 1.0;
                if (pane.FixedMin == null) pm -= pp;
                if (pane.FixedMax == null) pM += pp;
            }
            double pr = pM - pm; if (pr <= 0) pr = 1.0;
            double Ys(double v) => plotBottom - (v - pm) / pr * PanePlotH;

            _texts.Add(new Txt(_plotLeft, paneTop + PadT, pane.Title, "pi-chart-panetitle", "start"));

            foreach (double g in pane.Guides)
            {
                double gy = Ys(g);
                _paneGuides.Add(new Seg(_plotLeft, gy, _plotRight, gy, "pi-chart-guide"));
                _texts.Add(new Txt(_plotRight + 4, gy + 3, g.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture), "pi-chart-axis", "start"));
            }

            // Histogram series anchored to zero; other indicators are ordinary lines.
            double zeroY = pm <= 0 && pM >= 0 ? Ys(0) : plotBottom;
            foreach (ChartSeries s in pane.Series)
            {
                if (s.Shape == SeriesShape.Histogram)
                {
                    double bodyW = BarBodyWidth();
                    for (int i = 0; i < s.Values.Length && i < n; i++)
                    {
                        double v = s.Values[i];
                        if (!IsFinite(v)) continue;
                        double vy = Ys(v);
                        double topY = Math.Min(vy, zeroY);
                        // The 0.5 px floor keeps values near zero visible as a sliver.
                        double h = Math.Max(0.5, Math.Abs(vy - zeroY));
                        string cls = v >= 0 ? "pi-chart-hist-up" : "pi-chart-hist-down";
                        _paneRects.Add(new Rect(CenterX(i) - bodyW / 2, topY, bodyW, h, cls));
                    }
                }
                else
                {
                    string d = BuildPath(s.Values, Ys);
                    if (d.Length > 0) _panePaths.Add(new PathOp(d, s.CssClass));
                }
            }

            paneTop = plotBottom + PaneGap;
            // axisY tracks the bottom of the last pane drawn, so the date axis, the marker rules,
            // the crosshair and the hit lanes all end there.
            axisY = plotBottom;
        }

        // Date axis lane -----------------------------------------------------
        const int Ticks = 6;
        // Up to 6 labels spread evenly, with the first and last pinned to the ends. For example,
        // 250 bars give a step of 49.8 and indices 0, 50, 100, 149, 199 and 249.
        int target = Math.Min(Ticks, n);
        // A single bar gets no date labels, which also avoids dividing by zero when computing
        // step.
        if (target > 1)
        {
            double step = (n - 1) / (double)(target - 1);
            bool longRange = History.Range == ChartRange.FiveYears;
            for (int i = 0; i < target; i++)
            {
                int idx = (int)Math.Round(i * step);
                if (idx >= n) idx = n - 1;
                DateTime d = bars[idx].DateUtc;
                string label = longRange ? d.ToString("MMM yy", System.Globalization.CultureInfo.InvariantCulture)
                                          : d.ToString("MMM d", System.Globalization.CultureInfo.InvariantCulture);
                // The end labels are anchored inward so they are not clipped at the plot edges.
                string anchor = i == 0 ? "start" : (i == target - 1 ? "end" : "middle");
                _texts.Add(new Txt(CenterX(idx), axisY + 16, label, "pi-chart-axis", anchor));
            }
        }

        // Markers run after the price pane has been laid out but before axisY is stored; their
        // rules read _contentBottom at render time.
        BuildMarkers(bars, n, mainTop);
        _contentBottom = axisY;
        _totalH = axisY + DateAxisH;
    }

    // ----------------------------------------------------------- markers

    /// <summary>
    /// Anchors note markers to bars: a numbered badge just over the price pane and
    /// a vertical rule down to the date axis. A date with no on-chart bar is
    /// omitted. Badges too close to fit side by side stack onto successive rows
    /// so dense clusters never overlap.
    /// </summary>
    private void BuildMarkers(List<PriceBar> bars, int n, double mainTop)
    {
        if (Markers.Count == 0) { return; }

        var indexByDate = new Dictionary<DateTime, int>();
        // If two bars share a calendar day, the later index wins, so a marker on that day anchors
        // to the last of them.
        for (int i = 0; i < n; i++) indexByDate[bars[i].DateUtc.Date] = i;

        // Group markers sharing a bar index so their badge numbers are joined
        // and they stack rather than overlap.
        var groups = Markers.Where(m => indexByDate.ContainsKey(m.DateUtc.Date))
            .GroupBy(m => indexByDate[m.DateUtc.Date])
            .OrderBy(g => g.Key);

        // Last badge right-edge per row lets us place the next badge on the first
        // row that has room.
        var rowRightEdges = new List<double>();

        foreach (var g in groups)
        {
            // Within one bar, the numbers are joined in ascending order and the titles keep the
            // same order, so the readout lists notes in badge order.
            var sorted = g.OrderBy(m => m.Number).ToList();
            string label = string.Join(", ", sorted.Select(m => m.Number.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            double cx = CenterX(g.Key);
            // About 7 px per character plus 8 px padding, never narrower than the badge height.
            // For example, the label "3, 12" has 5 characters and gives 43 px, while "7" gives 15
            // px.
            double badgeW = Math.Max(MarkerBadgeH, (7 * label.Length) + 8);
            double left = cx - (badgeW / 2);

            // First-fit row packing: a badge goes on the first row whose last right edge sits more
            // than 2 px left of this badge's left edge. Groups arrive in ascending bar order, so
            // only each row's last edge needs checking.
            int rowIdx = rowRightEdges.FindIndex(right => left > right + 2);
            // No row has room, so open a new one; the MinValue seed is overwritten just below with
            // this badge's right edge.
            if (rowIdx < 0) { rowRightEdges.Add(double.MinValue); rowIdx = rowRightEdges.Count - 1; }
            rowRightEdges[rowIdx] = cx + (badgeW / 2);

            // Row 0 centres the badge 1 px below the top of the price pane; each further row drops
            // by 18 px (15 badge plus 3 gap). For example, row 2 has its centre at PadT + 7.5 + 1
            // + 36 = 54.5.
            double badgeY = mainTop + (MarkerBadgeH / 2) + 1 + (rowIdx * (MarkerBadgeH + MarkerRowGap));

            _markerGroups.Add(new MarkerGroup(g.Key, cx, badgeY, badgeW, sorted.Select(m => m.Title).ToList()));
            _texts.Add(new Txt(cx, badgeY + 3.5, label, "pi-chart-marker-num", "middle"));
        }
    }

    // ----------------------------------------------------------- hover

    private void SetHover(int i)
    {
        _hover = i;
    }

    private void ClearHover()
    {
        _hover = null;
    }

    private static string Fmt(double v) =>
        double.IsNaN(v) || double.IsInfinity(v) ? "n/a" : v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    private static string FmtVol(long v) => v.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);

    // ----------------------------------------------------------- primitives

    private void BuildPriceSeries(List<PriceBar> bars, int n, Func<double, double> yPrice)
    {
        if (ChartType == ChartType.Line)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < n; i++)
            {
                double x = CenterX(i);
                double y = yPrice((double)bars[i].Close);
                // The line chart assumes every close is finite; unlike BuildPath, it never lifts
                // the pen.
                sb.Append(i == 0 ? "M " : " L ");
                sb.Append(N(x)); sb.Append(' '); sb.Append(N(y));
            }
            _pricePaths.Add(new PathOp(sb.ToString(), "pi-chart-line"));
            return;
        }

        // Candlesticks and bars: the body uses the same width as the indicator
        // histograms, so every column on the chart reads alike.
        double bodyW = BarBodyWidth();
        // The open and close ticks reach out 35% of the slot, capped at 6 px.
        double armW = Math.Min(_slot * 0.35, 6);
        for (int i = 0; i < n; i++)
        {
            PriceBar b = bars[i];
            double cx = CenterX(i);
            string tone = b.Close >= b.Open ? "pi-chart-up" : "pi-chart-down";
            double hi = yPrice((double)b.High);
            double lo = yPrice((double)b.Low);
            double oy = yPrice((double)b.Open);
            double cy2 = yPrice((double)b.Close);
            if (ChartType == ChartType.Candle)
            {
                _priceLines.Add(new Seg(cx, hi, cx, lo, tone + " pi-chart-wick"));
                double top = Math.Min(oy, cy2);
                // The 0.6 px minimum keeps a bar with open equal to close (a doji) visible.
                double bodyH = Math.Max(0.6, Math.Abs(oy - cy2));
                _priceRects.Add(new Rect(cx - bodyW / 2, top, bodyW, bodyH, tone + " pi-chart-body"));
            }
            else
            {
                _priceLines.Add(new Seg(cx, hi, cx, lo, tone + " pi-chart-bar"));
                _priceLines.Add(new Seg(cx - armW, oy, cx, oy, tone + " pi-chart-bar"));
                _priceLines.Add(new Seg(cx, cy2, cx + armW, cy2, tone + " pi-chart-bar"));
            }
        }
    }

    private void BuildOverlayDots(ChartSeries s, List<PriceBar> bars, int n, Func<double, double> yPrice)
    {
        // Dot series (e.g. Parabolic SAR) are classed by their side relative to price.
        for (int i = 0; i < s.Values.Length && i < n; i++)
        {
            double v = s.Values[i];
            if (!IsFinite(v)) continue;
            PriceBar b = bars[i];
            // && binds tighter than ||, so this reads: above the high, OR (not below the low AND
            // above the close).
            string cls = v > (double)b.High || (v < (double)b.Low) == false && v > (double)b.Close
                ? "pi-chart-sar-above" : "pi-chart-sar-below";
            _overlayDots.Add(new Dot(CenterX(i), yPrice(v), cls));
        }
    }

    private string BuildPath(double[] values, Func<double, double> yfun)
    {
        var sb = new System.Text.StringBuilder();
        bool pen = false;
        // The x positions come from the array index, so values must line up with the bars. Values
        // past the bar count would be placed beyond the plot band.
        for (int i = 0; i < values.Length; i++)
        {
            double v = values[i];
            // A non-finite value lifts the pen, so the next finite point starts a new subpath, and
            // warm-up gaps stay blank instead of being bridged.
            if (!IsFinite(v)) { pen = false; continue; }
            double x = CenterX(i);
            double y = yfun(v);
            sb.Append(pen ? " L " : " M ");
            sb.Append(N(x)); sb.Append(' '); sb.Append(N(y));
            pen = true;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Sequence numbers restart at 0 inside this fragment, so they do not collide with the outer
    /// builder's fixed numbers.
    /// </summary>
    private RenderFragment RenderTexts => builder =>
    {
        int seq = 0;
        foreach (Txt t in _texts)
        {
            builder.OpenElement(seq++, "text");
            builder.AddAttribute(seq++, "class", t.Cls);
            builder.AddAttribute(seq++, "x", N(t.X));
            builder.AddAttribute(seq++, "y", N(t.Y));
            builder.AddAttribute(seq++, "text-anchor", t.Anchor);
            builder.AddContent(seq++, t.S);
            builder.CloseElement();
        }
    };

    /// <summary>
    /// This is the centre of slot i. For example, with a 3.728 px slot, bar 0 sits at 6 + 1.864 =
    /// 7.864.
    /// </summary>
    private double CenterX(int i) => _plotLeft + (i + 0.5) * _slot;

    /// <summary>Body width shared by bars, candles and indicator histograms, so
    /// every column on the chart reads as one vocabulary.</summary>
    private double BarBodyWidth() => Math.Max(1, Math.Min(_slot * 0.7, 14));

    private static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
    /// <summary>
    /// The invariant culture keeps a '.' decimal separator in the SVG attributes whatever the
    /// server locale.
    /// </summary>
    private static string N(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}
