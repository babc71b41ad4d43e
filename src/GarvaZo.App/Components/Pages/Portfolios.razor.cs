/*
 * Renders the portfolios page: it lists the signed-in user's portfolios, creates new ones and
 * deletes existing ones after a second confirming click. BuildRenderTree picks one of four views
 * in a fixed order: signed out, loading, load failed (null list) or loaded list with the create
 * form beside it. Load fetches the list from the API, and Create and DeleteConfirmed each call the
 * API and then reload, so the list shows server data after every change. The component subscribes
 * to the auth service's StateChanged event when it initializes, reloads whenever sign-in state
 * changes and unsubscribes in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GarvaZo.App.Services;
using GarvaZo.Web.Models;

namespace GarvaZo.App.Components.Pages;

[Route("/portfolios")]
public class Portfolios : ComponentBase, IDisposable
{
    /// <summary>
    /// Heading markup shared by the signed-out, failed and loaded views.
    /// </summary>
    private const string PageHeading = "<div class=\"pi-page-head\"><h1 class=\"pi-h1\">Portfolios</h1></div>";

    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private PortfoliosApiClient Api { get; set; } = default!;

    /// <summary>
    /// An empty list means the load succeeded with no portfolios. Null after signing in means the
    /// load produced no list, and the render shows it as a connection failure.
    /// </summary>
    private List<PortfolioListItemDto>? _portfolios;
    private bool _loading;
    /// <summary>
    /// Id of the card whose Delete was clicked. Only that card shows Confirm and Cancel, so at most
    /// one card is in that state at a time.
    /// </summary>
    private Guid? _confirmDelete;

    private string _newName = string.Empty;
    private string? _newDescription;
    private bool _creating;
    private string? _createError;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Auth is checked before _loading so a signed-out user never sees the loading text.
        if (!Auth.IsAuthenticated)
        {
            builder.AddMarkupContent(0, PageHeading + "\n    ");
            builder.AddMarkupContent(1, "<div class=\"pi-card\"><p class=\"pi-subtle mb-2\">Sign in to manage your portfolios, synced with the website.</p>\n        <a class=\"btn btn-gold\" href=\"login\">Sign in</a></div>");
            return;
        }

        // While loading, only the status line renders, not even the heading.
        if (_loading)
        {
            builder.AddMarkupContent(2, "<p class=\"pi-subtle\" role=\"status\">Loading your portfolios…</p>");
            return;
        }

        if (_portfolios is null)
        {
            builder.AddMarkupContent(3, PageHeading + "\n    ");
            builder.AddMarkupContent(4, "<div class=\"pi-card\"><p class=\"pi-subtle mb-0\" role=\"alert\">Couldn't reach GarvaZo. Check your connection and try again.</p></div>");
            return;
        }

        builder.AddMarkupContent(5, PageHeading);
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "row g-3");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "col-md-8");
        if (_portfolios.Count == 0)
        {
            builder.AddMarkupContent(10, "<div class=\"pi-card pi-subtle\">No portfolios yet. Create your first one to start tracking holdings.</div>");
        }
        else
        {
            // Each card reuses sequence numbers 11 to 49. With no key set, Blazor pairs cards with
            // the previous render by their position.
            foreach (var p in _portfolios)
            {
                RenderPortfolio(builder, p);
            }
        }
        builder.CloseElement();

        // Numbering resumes at 50, after the range used by the cards, so sequence numbers keep
        // rising within this parent element.
        builder.AddMarkupContent(50, "\n\n        ");
        RenderCreateForm(builder);

        builder.CloseElement();
    }

    private void RenderPortfolio(RenderTreeBuilder builder, PortfolioListItemDto p)
    {
        var link = $"portfolios/{p.Id}";

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "pi-card mb-3");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "d-flex justify-content-between align-items-start");

        builder.OpenElement(15, "div");
        builder.OpenElement(16, "h3");
        builder.AddAttribute(17, "class", "mb-1");
        builder.OpenElement(18, "a");
        builder.AddAttribute(19, "href", link);
        builder.AddContent(20, p.Name);
        builder.CloseElement();
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(p.Description))
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "pi-subtle");
            builder.AddAttribute(23, "style", "font-size:.88rem;");
            builder.AddContent(24, p.Description);
            builder.CloseElement();
        }
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "pi-subtle");
        builder.AddAttribute(27, "style", "font-size:.8rem;");
        builder.AddContent(28, "created ");
        // The UTC creation time is converted to the local zone of the machine running the code,
        // then shown as abbreviated month, day without a leading zero and four-digit year.
        builder.AddContent(29, p.CreatedUtc.ToLocalTime().ToString("MMM d, yyyy"));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(30, "\n                            ");
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "d-flex gap-2");
        builder.OpenElement(33, "a");
        builder.AddAttribute(34, "class", "btn btn-sm btn-pi");
        builder.AddAttribute(35, "href", link);
        builder.AddContent(36, "Open");
        builder.CloseElement();
        // Compares a nullable Guid with the card's Guid, so it is false for every card while
        // nothing is pending.
        if (_confirmDelete == p.Id)
        {
            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "class", "btn btn-sm btn-outline-danger");
            // The lambda captures this card's p, so each Confirm button deletes its own portfolio.
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteConfirmed(p.Id)));
            builder.AddContent(40, "Confirm");
            builder.CloseElement();
            builder.AddMarkupContent(41, "\n                                    ");
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "class", "btn btn-sm btn-pi");
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDelete = null; }));
            builder.AddContent(45, "Cancel");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(46, "button");
            builder.AddAttribute(47, "class", "btn btn-sm btn-outline-danger");
            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDelete = p.Id; }));
            builder.AddContent(49, "Delete");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderCreateForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "col-md-4");
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "pi-card");
        builder.AddMarkupContent(55, "<h3>New portfolio</h3>\n                ");

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "mb-2");
        builder.AddMarkupContent(58, "<label class=\"form-label\">Name</label>\n                    ");
        builder.OpenElement(59, "input");
        builder.AddAttribute(60, "class", "form-control");
        builder.AddAttribute(61, "placeholder", "e.g. Retirement");
        // Hand-written two-way binding: the field is formatted into value, and the binder writes
        // input back on change. The change event fires when the field loses focus, not on each
        // keystroke.
        builder.AddAttribute(62, "value", BindConverter.FormatValue(_newName));
        builder.AddAttribute(63, "onchange", EventCallback.Factory.CreateBinder(this, value => _newName = value, _newName));
        // Marks value as changeable by the browser, so the renderer keeps the field and the DOM in
        // step.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(64, "\n                ");
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "mb-3");
        builder.AddMarkupContent(67, "<label class=\"form-label\">Description <span class=\"pi-subtle\">(optional)</span></label>\n                    ");
        builder.OpenElement(68, "input");
        builder.AddAttribute(69, "class", "form-control");
        builder.AddAttribute(70, "value", BindConverter.FormatValue(_newDescription));
        builder.AddAttribute(71, "onchange", EventCallback.Factory.CreateBinder(this, value => _newDescription = value, _newDescription));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        if (_createError is not null)
        {
            builder.OpenElement(72, "p");
            builder.AddAttribute(73, "class", "mb-2 pi-loss");
            builder.AddAttribute(74, "style", "font-size:.85rem;");
            builder.AddContent(75, _createError);
            builder.CloseElement();
        }

        builder.OpenElement(76, "button");
        builder.AddAttribute(77, "class", "btn btn-gold w-100");
        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Create));
        // The button is disabled while a create request is running.
        builder.AddAttribute(79, "disabled", _creating);
        builder.AddContent(80, _creating ? "Creating…" : "Create portfolio");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribe before the first load so a sign-in change during that load still triggers a
        // reload.
        Auth.StateChanged += OnAuthChanged;
        await Load();
    }

    private async Task Load()
    {
        // Signed out clears the list, and the render shows the sign-in card.
        if (!Auth.IsAuthenticated) { _portfolios = null; return; }
        _loading = true;
        // Forces a render so the loading text appears before the await. The caller's event or
        // lifecycle handling renders the result afterwards.
        StateHasChanged();
        _portfolios = await Api.ListAsync();
        _loading = false;
    }

    private async Task Create()
    {
        // Blocks a second request while one is running, in addition to the disabled button.
        if (_creating) return;
        _createError = null;
        if (string.IsNullOrWhiteSpace(_newName))
        {
            _createError = "Name is required.";
            return;
        }
        _creating = true;
        // Only the name is trimmed. The description is sent as entered, which may be null or
        // blank.
        var created = await Api.CreateAsync(new CreatePortfolioRequest { Name = _newName.Trim(), Description = _newDescription });
        _creating = false;
        // A null result counts as failure. The inputs are kept so the user can retry without
        // retyping.
        if (created is null)
        {
            _createError = "Couldn't create the portfolio right now. Please try again.";
            return;
        }
        _newName = string.Empty;
        _newDescription = null;
        await Load();
    }

    private async Task DeleteConfirmed(Guid id)
    {
        // Cleared before the await so the Confirm and Cancel buttons go away at once. The delete
        // result is not checked, and the reload shows whatever the server now holds.
        _confirmDelete = null;
        await Api.DeleteAsync(id);
        await Load();
    }

    private void OnAuthChanged()
    {
        // The event may fire outside the renderer's context, so InvokeAsync moves the work onto
        // it. No UI event is running here, so StateHasChanged must be called explicitly.
        _ = InvokeAsync(async () =>
        {
            await Load();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Unsubscribing stops the auth service from holding a reference to this component and calling
    /// it after disposal.
    /// </summary>
    public void Dispose() => Auth.StateChanged -= OnAuthChanged;
}
