using GarvaZo.Web.Models;
using GarvaZo.Web.Services;

namespace GarvaZo.App.Services;

/// <summary>
/// The shared <see cref="IChartWatchlistsClient"/> over <see cref="WatchlistsApiClient"/>, which
/// already makes both calls and fails soft (empty list / false).
/// </summary>
public sealed class ChartWatchlistsApiClient(WatchlistsApiClient watchlists) : IChartWatchlistsClient
{
    private readonly WatchlistsApiClient _watchlists = watchlists;

    /// <inheritdoc />
    public async Task<IReadOnlyList<WatchlistDto>> GetWatchlistsAsync(CancellationToken ct = default)
        => await _watchlists.ListAsync(ct);

    /// <inheritdoc />
    public Task<bool> AddSymbolAsync(Guid watchlistId, string symbol, CancellationToken ct = default)
        => _watchlists.AddItemAsync(watchlistId, new AddWatchlistItemRequest { Symbol = symbol }, ct);
}
