/*
 * Renders the rankings page as a hand-built Blazor render tree: a header, a universe selector with
 * export buttons, one slider per ranking factor, and the re-blended table. On start and on every
 * sign-in change, LoadAsync resets the choices, restores a signed-in user's saved universe and
 * weights, and calls ReloadBase. ReloadBase fetches the base result for the universe, and
 * Recompute blends it under the slider weights into _custom, which is the only result the table is
 * given. Dragging a slider only recomputes locally, while releasing it, changing universe or
 * resetting also saves the choices for a signed-in user. Exports download a file built with the
 * same weights and universe, write it to the cache directory and open it with the device's default
 * handler.
 */
using System.Net;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GarvaZo.App.Services;
using GarvaZo.UI.Components;
using GarvaZo.Web.Models;
using GarvaZo.Web.Services;

namespace GarvaZo.App.Components.Pages;

// Build-your-own-weights rankings page. IRankingService supplies the universes and the base result,
// the shared RankingsView renders it, and RankingReweighter re-blends it locally as the sliders move.
[Route("/")]
public class Rankings : ComponentBase, IDisposable
{
    [Inject] private HttpClient Http { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private RankingPrefsApiClient Prefs { get; set; } = default!;
    [Inject] private IRankingService Ranking { get; set; } = default!;

    /// <summary>
    /// Universe id sent to the ranking service and to exports; only ids found in Ranking.Universes
    /// are taken from saved preferences.
    /// </summary>
    private string _universe = "all";
    /// <summary>
    /// One slider value per entry of RankingWeights.Order, by position; OnSlide keeps each value in
    /// 0–100, while ParseWeights only rejects negatives.
    /// </summary>
    private int[] _weights = RankingWeights.Defaults();
    private RankingResult? _base;    // result loaded for the selected universe
    private RankingResult? _custom;  // local re-blend under the current slider weights
    private string? _error;
    /// <summary>
    /// Set when the service answers 401; the render then shows a sign-in prompt instead of the
    /// table.
    /// </summary>
    private bool _needsSignIn;
    /// <summary>
    /// True while an export runs; it both disables the two buttons and makes OpenExport return at
    /// once, so only one download runs at a time.
    /// </summary>
    private bool _exporting;
    private string? _exportNote;

    /// <summary>
    /// Zero when every slider is at 0, which the render and Normalized treat as an equal blend.
    /// </summary>
    private int TotalPoints => _weights.Sum();

    /// <summary>
    /// Compares element by element against a fresh defaults array; it drives the disabled state of
    /// the reset button.
    /// </summary>
    private bool IsAtDefaults => _weights.AsSpan().SequenceEqual(RankingWeights.Defaults());

    /// <summary>
    /// The integer sequence numbers are fixed per call site so the renderer can match frames
    /// between renders; the slider loop reuses the same numbers on every pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Page header
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pi-page-head");
        builder.AddMarkupContent(2, "<div class=\"pi-eyebrow\">Public-Market Research</div> ");
        builder.AddMarkupContent(3, "<h1 class=\"pi-h1\">Build Your Own Rankings</h1> ");
        builder.OpenElement(4, "p");
        builder.AddAttribute(5, "class", "pi-subtle mb-0");
        builder.AddMarkupContent(6, " Rank the universe by the factors you care about. Every security is scored 0–100 on eight transparently-disclosed factors; you decide how much each one counts, and the table re-ranks instantly. ");
        if (Auth.IsAuthenticated)
        {
            builder.OpenElement(7, "span");
            builder.AddContent(8, "Signed in as ");
            builder.AddContent(9, Auth.Email);
            builder.AddContent(10, ". Your weights sync with the website.");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(11, "<span><a href=\"login\">Sign in</a> to save your weights and keep them in sync with the website.</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(12, " ");
        builder.AddMarkupContent(13, "<p class=\"pi-subtle mt-1 mb-0\" style=\"font-size:.82rem;\"> Rankings are objective, algorithm-based analytics: not investment advice and not a recommendation to buy, sell, or hold any security. </p>");
        builder.CloseElement();
        builder.AddMarkupContent(14, " ");

        // Universe picker and export buttons
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "pi-card mb-3");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "d-flex flex-wrap gap-3 align-items-end justify-content-between");
        builder.OpenElement(19, "div");
        builder.AddMarkupContent(20, "<label class=\"form-label\" style=\"font-size:.8rem;\">Universe</label> ");
        builder.OpenElement(21, "select");
        builder.AddAttribute(22, "class", "form-select");
        builder.AddAttribute(23, "style", "max-width:16rem;");
        // Value plus a binder on onchange is two-way binding: CreateBinder passes the chosen
        // option as a string, and the callback stores it before reloading.
        builder.AddAttribute(24, "value", BindConverter.FormatValue(_universe));
        builder.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            _universe = value;
            await OnUniverseChanged();
        }, _universe));
        // Tells the renderer the browser updates the select's value attribute itself, so diffing
        // keeps the control and _universe in step.
        builder.SetUpdatesAttributeName("value");
        foreach (var (id, label) in Ranking.Universes)
        {
            builder.OpenElement(26, "option");
            builder.AddAttribute(27, "value", id);
            builder.AddContent(28, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(29, " ");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "d-flex gap-2 align-items-center");
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "class", "btn btn-pi");
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenExport("export.csv")));
        // The button reflects the in-flight flag, and OpenExport checks the same flag again.
        builder.AddAttribute(35, "disabled", _exporting);
        builder.AddMarkupContent(36, "⬇ Download CSV");
        builder.CloseElement();
        builder.AddMarkupContent(37, " ");
        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "class", "btn btn-gold");
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenExport("report")));
        builder.AddAttribute(41, "disabled", _exporting);
        builder.AddMarkupContent(42, "⬇ PDF report");
        builder.CloseElement();
        if (_exportNote is not null)
        {
            builder.OpenElement(43, "span");
            builder.AddAttribute(44, "class", "pi-subtle");
            builder.AddAttribute(45, "style", "font-size:.8rem;");
            builder.AddAttribute(46, "role", "status");
            builder.AddAttribute(47, "aria-live", "polite");
            builder.AddContent(48, _exportNote);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(49, " ");

        // Factor weight sliders
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "pi-card mb-3");
        builder.AddMarkupContent(52, "<div class=\"mb-3\"><h3 class=\"mb-1\">Your factor weights</h3> <p class=\"pi-subtle mb-0\" style=\"max-width:46rem;\"> Drag any factor up or down. Only the <em>relative</em> weights matter (they're normalized to 100%). The 0–100 factor scores never change; you're choosing how to blend them into the ranking below. </p></div>");
        // One row per factor in RankingWeights.Order; row idx reads and writes _weights[idx].
        for (var i = 0; i < RankingWeights.Order.Count; i++)
        {
            // The for variable is shared across iterations, so lambdas capturing i would all see
            // its final value; idx gives each row its own copy.
            var idx = i;
            // First throws if RankingModel.Factors has no entry for a factor in the order list.
            var def = RankingModel.Factors.First(f => f.Factor == RankingWeights.Order[idx]);

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "pi-weight-row");

            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "pi-weight-name");
            builder.AddAttribute(57, "title", def.Measures);
            builder.OpenElement(58, "strong");
            builder.AddContent(59, def.Name);
            builder.CloseElement();
            builder.AddMarkupContent(60, " ");
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "pi-subtle");
            builder.AddAttribute(63, "style", "font-size:.74rem;");
            builder.AddContent(64, def.ScoresHigher);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(65, " ");

            builder.OpenElement(66, "input");
            builder.AddAttribute(67, "type", "range");
            builder.AddAttribute(68, "class", "form-range pi-weight-slider");
            builder.AddAttribute(69, "min", "0");
            builder.AddAttribute(70, "max", "100");
            builder.AddAttribute(71, "step", "5");
            builder.AddAttribute(72, "value", _weights[idx]);
            // oninput fires continuously while dragging and only re-blends locally; onchange fires
            // on release and saves once, so dragging does not send a save for every step.
            builder.AddAttribute(73, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnSlide(idx, e)));
            builder.AddAttribute(74, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Persist));
            builder.AddAttribute(75, "aria-label", def.Name + " weight");
            builder.CloseElement();
            builder.AddMarkupContent(76, " ");

            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "pi-weight-val");
            builder.OpenElement(79, "strong");
            // The percentage is this slider's share of all points, recomputed from scratch for
            // each row.
            builder.AddContent(80, Normalized(idx));
            builder.AddContent(81, "%");
            builder.CloseElement();
            builder.AddMarkupContent(82, " ");
            builder.OpenElement(83, "span");
            builder.AddAttribute(84, "class", "pi-subtle");
            builder.AddAttribute(85, "style", "font-size:.74rem;");
            builder.AddContent(86, "(");
            builder.AddContent(87, _weights[idx]);
            builder.AddContent(88, ")");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "d-flex flex-wrap gap-2 align-items-center justify-content-between mt-3");
        builder.OpenElement(91, "span");
        builder.AddAttribute(92, "class", "pi-subtle");
        builder.AddAttribute(93, "style", "font-size:.82rem;");
        // Matches Normalized, which falls back to an equal share when the total is zero.
        if (TotalPoints == 0)
        {
            builder.AddMarkupContent(94, "<span>All weights are zero, so factors are blended equally.</span>");
        }
        else
        {
            builder.OpenElement(95, "span");
            builder.AddContent(96, "Weights normalized to 100% from ");
            builder.AddContent(97, TotalPoints);
            builder.AddContent(98, " slider points.");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(99, " ");
        builder.OpenElement(100, "button");
        builder.AddAttribute(101, "class", "btn btn-sm btn-pi");
        builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetDefaults));
        builder.AddAttribute(103, "disabled", IsAtDefaults);
        builder.AddMarkupContent(104, "↺ Reset to default weights");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Result
        if (_needsSignIn)
        {
            builder.AddMarkupContent(105, "<div class=\"pi-card\"><p class=\"pi-subtle mb-0\"><a href=\"login\">Sign in</a> to view and build your rankings.</p></div>");
            return;
        }
        if (_error is not null)
        {
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "pi-card");
            builder.OpenElement(108, "p");
            builder.AddAttribute(109, "class", "pi-subtle mb-0");
            builder.AddContent(110, "Couldn't load rankings: ");
            builder.AddContent(111, _error);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }
        builder.OpenComponent<RankingsView>(112);
        // _custom stays null until a base result has loaded and been re-blended.
        builder.AddComponentParameter(113, "Result", _custom);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Reload (and drop back to sign-in) if the user signs in, out, or into a different account.
        Auth.StateChanged += OnAuthChanged;
        // Subscribing before the first load means an auth change during that load still triggers a
        // reload.
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Choices are reset before the saved preferences are read, so signing out or switching
        // account drops the previous user's universe and weights.
        _universe = "all";
        _weights = RankingWeights.Defaults();

        if (Auth.IsAuthenticated)
        {
            // Preferences are only read for a signed-in user, and each field is applied only if it
            // passes its check.
            var prefs = await Prefs.GetAsync();
            if (prefs is { } p)
            {
                if (!string.IsNullOrWhiteSpace(p.Universe) && Ranking.Universes.Any(u => u.Key == p.Universe))
                    _universe = p.Universe;
                // A missing, wrong-length or negative weight list leaves the defaults in place.
                var parsed = ParseWeights(p.Weights);
                if (parsed is not null) _weights = parsed;
            }
        }

        // Always runs, signed in or not, so a signed-out user still sees the ranking or the
        // sign-in prompt.
        await ReloadBase();
    }

    private async Task ReloadBase()
    {
        try
        {
            _error = null;
            _needsSignIn = false;
            // On failure _base keeps the previous universe's result, but _error makes the render
            // return before the stale table is shown. A result for a universe the user has since
            // left is dropped, so a slow earlier request cannot overwrite the later one.
            var universe = _universe;
            var result = await Ranking.GetRankingsAsync(universe);
            if (universe != _universe) return;
            _base = result;
            Recompute();
        }
        catch (HttpRequestException e) when (e.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            _needsSignIn = true;
            _base = _custom = null;
        }
        catch (Exception e)
        {
            // The exception text is shown as is in the error card.
            _error = e.Message;
        }
    }

    /// <summary>Instant local re-blend under the current slider weights. No-op before the base lands.</summary>
    private void Recompute()
    {
        if (_base is null) return;
        var weights = new Dictionary<RankingFactor, double>();
        // _weights is indexed by position in RankingWeights.Order, so this map stays correct only while
        // the array length and that order agree.
        for (var i = 0; i < RankingWeights.Order.Count; i++) weights[RankingWeights.Order[i]] = _weights[i];
        // The blended result replaces _custom, while _base stays untouched so later blends always
        // start from the loaded scores.
        _custom = RankingReweighter.Reweight(_base, weights);
    }

    private void OnSlide(int idx, ChangeEventArgs e)
    {
        // A value that does not parse as an integer is ignored and the weights stay as they were.
        if (int.TryParse(e.Value?.ToString(), out var v))
        {
            // The clamp keeps the weight within the slider's 0–100 range whatever value the event
            // carries.
            _weights[idx] = Math.Clamp(v, 0, 100);
            Recompute();
        }
    }

    private async Task OnUniverseChanged()
    {
        // ReloadBase catches its own errors, so the universe is saved even when loading it failed.
        await ReloadBase();
        await Persist();
    }

    private async Task ResetDefaults()
    {
        // Replacing the array rather than editing it keeps IsAtDefaults true right after the
        // reset.
        _weights = RankingWeights.Defaults();
        Recompute();
        await Persist();
    }

    private async Task Persist()
    {
        // Signed-out users keep their choices only in this page's fields.
        if (!Auth.IsAuthenticated) return;
        // The weights are saved in the same query form the export URL uses, together with the
        // universe id.
        await Prefs.SaveAsync(new RankingPrefsDto { Weights = RankingWeights.ToQuery(_weights), Universe = _universe });
    }

    // Download a snapshot artifact (CSV / report) with the same weights and universe as the
    // on-screen table, save it to the cache directory, then open it with the platform's default handler.
    private async Task OpenExport(string path)
    {
        if (_exporting) return;
        if (!Auth.IsAuthenticated) { _exportNote = "Sign in to export."; return; }
        _exporting = true;
        // A Blazor event handler renders again at its first await, so this note shows while the
        // download is running.
        _exportNote = "Preparing…";
        try
        {
            var q = RankingWeights.ToQuery(_weights);
            // The server builds the file from the same universe and weights as the table, so the
            // download matches the screen.
            var url = $"/rankings/{path}?universe={_universe}&w={q}";

            using var resp = await Http.GetAsync(url);
            if (!resp.IsSuccessStatusCode)
            {
                // A 401 asks the user to sign in; any other failure status gives the generic retry
                // message.
                _exportNote = resp.StatusCode == HttpStatusCode.Unauthorized
                    ? "Sign in to export."
                    : "Couldn't prepare the export. Please try again.";
                return;
            }
            // A 200 can still be the sign-in page after a session redirect; never hand that off as a file.
            if (resp.RequestMessage?.RequestUri?.AbsolutePath.Contains("/Account/Login", StringComparison.OrdinalIgnoreCase) == true)
            {
                _exportNote = "Sign in to export.";
                return;
            }

            // Any path other than the CSV one is treated as an HTML report.
            var isCsv = path == "export.csv";
            var bytes = await resp.Content.ReadAsByteArrayAsync();
            // The swap is a plain text replace of that exact tag, so a report written with any
            // other spelling of the base element is left as it came.
            if (!isCsv) // stamp the report's <base> so its relative links resolve once opened locally
            {
                var html = System.Text.Encoding.UTF8.GetString(bytes)
                    .Replace("<base href=\"/\" />", "<base href=\"https://www.rankings-portal.example/\" />");
                bytes = System.Text.Encoding.UTF8.GetBytes(html);
            }

            // The file goes into the app's cache directory under the server's file name when it
            // gives one; a later export with the same name overwrites it.
            var file = Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, ExportFileName(resp, isCsv));
            await File.WriteAllBytesAsync(file, bytes);
            await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(new Microsoft.Maui.ApplicationModel.OpenFileRequest
            {
                Title = isCsv ? "Rankings CSV" : "Rankings report",
                File = new Microsoft.Maui.Storage.ReadOnlyFile(file)
            });
            // A successful export clears the note rather than leaving a success message.
            _exportNote = null;
        }
        catch
        {
            // Any failure from download, file write or launch ends in the same retry message.
            _exportNote = "Couldn't prepare the export. Please try again.";
        }
        finally
        {
            // Runs on every exit path, including the early returns, so the buttons are always
            // enabled again.
            _exporting = false;
        }
    }

    /// <summary>
    /// Prefers the header's encoded file name over the plain one, then strips quotes and any
    /// directory part, so "reports/x.csv" becomes "x.csv" and the file stays inside the cache
    /// directory.
    /// </summary>
    private static string ExportFileName(HttpResponseMessage resp, bool isCsv)
    {
        var cd = resp.Content.Headers.ContentDisposition;
        var name = cd?.FileNameStar ?? cd?.FileName;
        name = Path.GetFileName(name?.Trim('"'));
        // Blank names and the "." and ".." entries fall back to the fixed name for the file type.
        if (!string.IsNullOrWhiteSpace(name) && name != "." && name != "..") return name;
        return isCsv ? "garvazo-rankings.csv" : "garvazo-rankings-report.html";
    }

    /// <summary>
    /// The auth event may be raised off the renderer's context, so the reload is marshalled through
    /// InvokeAsync, and StateHasChanged is needed because no UI event is driving this render.
    /// </summary>
    private void OnAuthChanged() => InvokeAsync(async () =>
    {
        await LoadAsync();
        StateHasChanged();
    });

    /// <summary>Parses a comma-separated weight list; null if it is empty, the wrong length, or holds a bad value.</summary>
    private static int[]? ParseWeights(string? csv)
    {
        if (string.IsNullOrWhiteSpace(csv)) return null;
        var parts = csv.Split(',');
        // With an eight-factor order, "10,20" has two parts and is rejected; the count must match
        // exactly.
        if (parts.Length != RankingWeights.Order.Count) return null;
        var result = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            // A part such as "-5" or "x" rejects the whole list rather than being skipped.
            if (!int.TryParse(parts[i], out result[i]) || result[i] < 0) return null;
        }
        return result;
    }

    /// <summary>
    /// Returns a whole-number percent: weights 30 and 10 with the rest at zero give 75 and 25.
    /// </summary>
    private string Normalized(int i)
    {
        var total = _weights.Sum();
        // With an all-zero total each row shows an equal share; for eight factors 100/8 = 12.5,
        // which Math.Round takes to the even 12.
        if (total <= 0) return Math.Round(100d / RankingWeights.Order.Count).ToString("0");
        return Math.Round(100d * _weights[i] / total).ToString("0");
    }

    /// <summary>
    /// Removes the handler taken in OnInitializedAsync so the auth service no longer calls into a
    /// disposed page.
    /// </summary>
    public void Dispose() => Auth.StateChanged -= OnAuthChanged;
}
