/*
 * Code-behind for a Blazor page that shows the signed-in user's watchlists and lets them create or
 * delete lists and add or remove symbols. Each change calls the API and, on success or
 * unconditionally for deletes, reloads every list through Load. Load clears the lists when nobody
 * is signed in. The page subscribes to the auth service's StateChanged on initialization, reloads
 * on each change, and unsubscribes in Dispose.
 */
using Microsoft.AspNetCore.Components;
using GarvaZo.App.Services;
using GarvaZo.Web;
using GarvaZo.Web.Models;

namespace GarvaZo.App.Components.Pages;

public partial class Watchlists : IDisposable
{
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private WatchlistsApiClient Api { get; set; } = default!;

    /// <summary>
    /// Null until the first load finishes and whenever the user is not authenticated.
    /// </summary>
    private List<WatchlistDto>? _watchlists;
    private bool _loading;

    private string _newListName = string.Empty;
    /// <summary>
    /// Each confirm field is reset before its delete request starts.
    /// </summary>
    private Guid? _confirmDeleteList;
    private Guid? _confirmDeleteItem;
    private bool _creating;

    // Per-list add-symbol inputs, keyed by watchlist id.
    private readonly Dictionary<Guid, string> _newSymbol = new();
    /// <summary>
    /// Load fills both input maps with TryAdd, so text already typed survives a reload.
    /// </summary>
    private readonly Dictionary<Guid, string> _newNotes = new();
    private bool _adding;

    protected override async Task OnInitializedAsync()
    {
        Auth.StateChanged += OnAuthChanged;
        await Load();
    }

    private async Task Load()
    {
        if (!Auth.IsAuthenticated)
        {
            _watchlists = null;
            return;
        }

        _loading = true;
        // Renders the loading state before the API call is awaited.
        StateHasChanged();
        _watchlists = await Api.ListAsync();

        if (_watchlists is not null)
        {
            foreach (var w in _watchlists)
            {
                _newSymbol.TryAdd(w.Id, string.Empty);
                _newNotes.TryAdd(w.Id, string.Empty);
            }
        }

        _loading = false;
    }

    private async Task CreateList()
    {
        // The busy flag drops repeat clicks while a create request is in flight.
        if (_creating || string.IsNullOrWhiteSpace(_newListName)) { return; }
        _creating = true;
        try
        {
            var result = await Api.CreateAsync(new CreateWatchlistRequest { Name = _newListName.Trim() });
            if (result is not null)
            {
                _newListName = string.Empty;
                await Load();
            }
        }
        finally
        {
            _creating = false;
        }
    }

    private async Task DeleteListConfirmed(Guid id)
    {
        _confirmDeleteList = null;
        await Api.DeleteAsync(id);
        await Load();
    }

    private async Task AddItem(Guid listId)
    {
        if (_adding) { return; }
        var symbol = _newSymbol.GetValueOrDefault(listId);
        if (string.IsNullOrWhiteSpace(symbol)) { return; }

        _adding = true;
        try
        {
            var result = await Api.AddItemAsync(listId, new AddWatchlistItemRequest
            {
                Symbol = symbol.Trim(),
                Notes = _newNotes.GetValueOrDefault(listId),
            });
            // Inputs are cleared only on success, so a failed add keeps the text for a retry.
            if (result)
            {
                _newSymbol[listId] = string.Empty;
                _newNotes[listId] = string.Empty;
                await Load();
            }
        }
        finally
        {
            _adding = false;
        }
    }

    private async Task RemoveItemConfirmed(Guid itemId)
    {
        _confirmDeleteItem = null;
        await Api.RemoveItemAsync(itemId);
        await Load();
    }

    /// <summary>
    /// InvokeAsync moves the reload onto the component's dispatcher, and StateHasChanged is needed
    /// because this is not a UI event.
    /// </summary>
    private void OnAuthChanged() => InvokeAsync(async () => { await Load(); StateHasChanged(); });

    public void Dispose() => Auth.StateChanged -= OnAuthChanged;
}
