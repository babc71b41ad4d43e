/*
 * Signed-in page listing the user's journal entries from JournalApiClient, with a per-entry AI
 * reflection button when the AI service reports it is configured and quota remains.
 * OnInitializedAsync subscribes to auth changes and runs Load, which fetches the entries and then
 * the AI state. BuildRenderTree picks a screen by checking Auth, then _loading, then _entries, in
 * that order. Reflect asks the server to reflect on one entry, swaps the returned entry into the
 * list in place and re-reads quota. Auth changes reload everything through the component's
 * dispatcher, and Dispose removes that handler.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GarvaZo.App.Services;
using GarvaZo.Web.Models;

namespace GarvaZo.App.Components.Pages;

/// <summary>Mobile, read-mostly view of the synced Investment Journal.</summary>
[Route("/journal")]
public class Journal : ComponentBase, IDisposable
{
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private DashboardAiApiClient AiApi { get; set; } = default!;
    [Inject] private JournalApiClient Api { get; set; } = default!;

    /// <summary>
    /// Null means either signed out or the list call returned null; past the auth check, null
    /// renders the connection error card, while an empty list renders the empty-state card.
    /// </summary>
    private List<JournalDto>? _entries;
    private bool _loading;
    private bool _aiConfigured;
    /// <summary>
    /// Starts as an empty usage object so _usage.Remaining can be read before the first state
    /// fetch; RefreshAiState also falls back to a new instance when the state call returns null.
    /// </summary>
    private AiUsageDto _usage = new();

    /// <summary>
    /// Id of the entry whose reflection request is in flight; only that entry's button shows busy
    /// and is disabled, the other buttons stay clickable.
    /// </summary>
    private Guid? _reflecting;
    /// <summary>
    /// Set when ReflectAsync returns null and cleared when the next attempt starts; it is shown
    /// once for the page, not next to the entry that failed.
    /// </summary>
    private bool _reflectError;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sign-in prompt takes precedence over the loading and error screens, and the error
        // screen is only reached once loading has ended with _entries still null.
        if (!Auth.IsAuthenticated)
        {
            builder.AddMarkupContent(0, "<div class=\"pi-page-head\"><h1 class=\"pi-h1\">Investment Journal</h1></div>\n    ");
            builder.AddMarkupContent(1, "<div class=\"pi-card\"><p class=\"pi-subtle mb-2\">Sign in to see your Investment Journal, synced with the website.</p>\n        <a class=\"btn btn-gold\" href=\"login\">Sign in</a></div>");
            return;
        }

        if (_loading)
        {
            builder.AddMarkupContent(2, "<p class=\"pi-subtle\" role=\"status\">Loading your journal…</p>");
            return;
        }

        if (_entries is null)
        {
            builder.AddMarkupContent(3, "<div class=\"pi-page-head\"><h1 class=\"pi-h1\">Investment Journal</h1></div>\n    ");
            builder.AddMarkupContent(4, "<div class=\"pi-card\"><p class=\"pi-subtle mb-0\" role=\"alert\">Couldn't reach GarvaZo. Check your connection and try again.</p></div>");
            return;
        }

        builder.AddMarkupContent(5, "<div class=\"pi-page-head\"><h1 class=\"pi-h1 mb-1\">Investment Journal</h1>\n        <p class=\"pi-subtle mb-0\">Record why you trade. Later, GarvaZo<sup class=\"pi-tm\">™</sup> AI revisits your thesis and reflects on how it held up.</p></div>");

        if (!_aiConfigured)
            builder.AddMarkupContent(6, "<p class=\"pi-subtle mb-3\">AI reflections aren't available right now.</p>");

        if (_reflectError)
            builder.AddMarkupContent(7, "<p class=\"pi-subtle mb-3\" role=\"alert\">Couldn't reflect right now (you may have reached today's AI limit).</p>");

        if (_entries.Count == 0)
        {
            builder.AddMarkupContent(8, "<div class=\"pi-card pi-subtle\">\n            No journal entries yet. When you record a Buy or Sell, check \"Add investment journal entry\" to capture your thinking.\n        </div>");
            return;
        }

        // Each entry reuses the same sequence numbers and no key is set, so the renderer matches
        // entries by their position in the list.
        foreach (var entry in _entries)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "pi-card mb-3");

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "d-flex justify-content-between align-items-start mb-2");

            builder.OpenElement(13, "div");
            builder.OpenElement(14, "h3");
            builder.AddAttribute(15, "class", "mb-0");
            builder.AddContent(16, entry.Action);
            builder.AddContent(17, " ");
            builder.AddContent(18, entry.Symbol);
            builder.AddMarkupContent(19, "\n                            ");
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "pi-badge");
            builder.AddContent(22, "Confidence ");
            builder.AddContent(23, entry.Confidence);
            builder.AddContent(24, "/5");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n                        ");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "pi-subtle");
            builder.AddAttribute(28, "style", "font-size:.8rem;");
            // CreatedUtc is converted to the device's local time before formatting, so near
            // midnight the date shown can differ from the UTC date.
            builder.AddContent(29, entry.CreatedUtc.ToLocalTime().ToString("MMM d, yyyy"));
            builder.CloseElement();
            builder.CloseElement();

            // A button appears only when AI is configured, the entry has no reflection yet and
            // quota remains; with Remaining at 0 no entry shows one, and after a successful
            // reflect the replaced entry carries a reflection, so its button disappears.
            if (_aiConfigured && entry.AiReflection == null && _usage.Remaining > 0)
            {
                var busy = _reflecting == entry.Id;
                builder.OpenElement(30, "button");
                builder.AddAttribute(31, "class", "btn btn-sm btn-gold");
                builder.AddAttribute(32, "disabled", busy);
                // The lambda captures this iteration's entry, so each button sends its own entry
                // to Reflect.
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reflect(entry)));
                builder.AddContent(34, busy ? "Reflecting…" : "Reflect on this thesis");
                builder.CloseElement();
            }

            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(entry.Reason))
            {
                builder.OpenElement(35, "p");
                builder.AddAttribute(36, "class", "mb-1");
                builder.AddMarkupContent(37, "<strong>Why:</strong> ");
                builder.AddContent(38, entry.Reason);
                builder.CloseElement();
            }

            if (!string.IsNullOrWhiteSpace(entry.ExpectedOutcome))
            {
                builder.OpenElement(39, "p");
                builder.AddAttribute(40, "class", "mb-1");
                builder.AddMarkupContent(41, "<strong>Expected:</strong> ");
                builder.AddContent(42, entry.ExpectedOutcome);
                builder.CloseElement();
            }

            if (!string.IsNullOrWhiteSpace(entry.RisksConsidered))
            {
                builder.OpenElement(43, "p");
                builder.AddAttribute(44, "class", "mb-1");
                builder.AddMarkupContent(45, "<strong>Risks:</strong> ");
                builder.AddContent(46, entry.RisksConsidered);
                builder.CloseElement();
            }

            if (!string.IsNullOrWhiteSpace(entry.Falsifier))
            {
                builder.OpenElement(47, "p");
                builder.AddAttribute(48, "class", "mb-1");
                builder.AddMarkupContent(49, "<strong>Would prove wrong:</strong> ");
                builder.AddContent(50, entry.Falsifier);
                builder.CloseElement();
            }

            // A horizon equal to the enum's default (zero) value hides this line; any other value
            // goes through HorizonLabel, whose fallback arm prints "Not specified".
            if (entry.Horizon != default)
            {
                builder.OpenElement(51, "p");
                builder.AddAttribute(52, "class", "mb-1");
                builder.AddMarkupContent(53, "<strong>Horizon:</strong> ");
                builder.AddContent(54, HorizonLabel(entry.Horizon));
                if (entry.ReviewOnUtc is DateTime reviewOn)
                {
                    builder.OpenElement(55, "span");
                    builder.AddAttribute(56, "class", "pi-subtle");
                    builder.AddAttribute(57, "style", "font-size:.8rem;");
                    builder.AddMarkupContent(58, "· first check-in ");
                    builder.AddContent(59, reviewOn.ToLocalTime().ToString("MMM d, yyyy"));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            if (entry.AiReflection != null)
            {
                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "pi-ai mt-2");
                builder.AddMarkupContent(62, "<strong>🤖 AI reflection</strong>");
                if (entry.AiReflectionUtc is DateTime reflectedOn)
                {
                    builder.OpenElement(63, "span");
                    builder.AddAttribute(64, "class", "pi-subtle");
                    builder.AddAttribute(65, "style", "font-size:.78rem;");
                    builder.AddContent(66, " Reflected on ");
                    builder.AddContent(67, reflectedOn.ToLocalTime().ToString("MMM d, yyyy"));
                    builder.CloseElement();
                }
                // AddContent encodes text, so the reflection is shown as plain text and any markup
                // in it is not interpreted.
                builder.AddContent(68, "\n");
                builder.AddContent(69, entry.AiReflection);
                builder.CloseElement();
                builder.AddMarkupContent(70, "\n                    ");
                builder.AddMarkupContent(71, "<p class=\"pi-ai-note\">Educational, structural observations only: not investment advice, and not a recommendation to buy, sell, or hold any security.</p>");
            }

            builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the first load so a sign-in or sign-out during or after it triggers a
        // reload; Dispose removes the handler.
        Auth.StateChanged += OnAuthChanged;
        await Load();
    }

    private async Task Load()
    {
        // Signed out: entries are cleared without calling the API, and because the render checks
        // Auth first, this null shows the sign-in prompt instead of the error card.
        if (!Auth.IsAuthenticated)
        {
            _entries = null;
            return;
        }

        _loading = true;
        // Forces a render of the loading message before the awaits; the render after completion
        // comes from the framework after initialisation, or from the explicit StateHasChanged in
        // OnAuthChanged.
        StateHasChanged();
        _entries = await Api.ListAsync();
        // AI state is fetched after the list, so the buttons' conditions are known before _loading
        // is cleared.
        await RefreshAiState();
        _loading = false;
    }

    private async Task RefreshAiState()
    {
        var state = await AiApi.GetStateAsync();
        // A null state counts as not configured with empty usage, which hides every reflect button
        // and shows the unavailable note.
        _aiConfigured = state?.IsConfigured ?? false;
        _usage = state?.Usage ?? new AiUsageDto();
    }

    private async Task Reflect(JournalDto entry)
    {
        // Marks this entry busy and clears an earlier error; the framework re-renders at the
        // handler's first await, so the button reads "Reflecting…" while the request runs.
        _reflecting = entry.Id;
        _reflectError = false;
        try
        {
            var result = await Api.ReflectAsync(entry.Id);
            if (result is null)
            {
                _reflectError = true;
                return;
            }
            if (_entries is not null)
            {
                // Replaces the entry by Id with the server's returned copy, which carries the new
                // reflection; if the entry is no longer in the list, nothing is replaced but quota
                // is still re-read.
                var i = _entries.FindIndex(e => e.Id == entry.Id);
                if (i >= 0)
                    _entries[i] = result;
                // Re-check remaining quota after the call so the button hides once it hits zero.
                await RefreshAiState();
            }
        }
        finally
        {
            // Runs on every exit, including the early return for a null result, so the busy marker
            // is always cleared.
            _reflecting = null;
        }
    }

    private static string HorizonLabel(ThesisHorizon h) => h switch
    {
        ThesisHorizon.Under1Yr => "Under 1 year",
        ThesisHorizon.OneToThreeYr => "1–3 years",
        ThesisHorizon.ThreeToFiveYr => "3–5 years",
        ThesisHorizon.FivePlusYr => "5+ years",
        _ => "Not specified",
    };

    /// <summary>
    /// InvokeAsync runs the reload and the explicit re-render on the component's dispatcher,
    /// because the auth event is not a UI event and the framework will not re-render after it on
    /// its own.
    /// </summary>
    private void OnAuthChanged() => InvokeAsync(async () => { await Load(); StateHasChanged(); });

    public void Dispose() => Auth.StateChanged -= OnAuthChanged;
}
