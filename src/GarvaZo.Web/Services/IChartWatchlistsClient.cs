using GarvaZo.Web.Models;
using System.Net.Http.Json;
using System.Threading;

namespace GarvaZo.Web.Services;

/// <summary>Loads watchlists for the chart's "Add symbol" menu.</summary>
public interface IChartWatchlistsClient
{
    Task<IReadOnlyList<WatchlistDto>> GetWatchlistsAsync(CancellationToken ct = default);
    /// <summary>
    /// False reports a failed add rather than throwing.
    /// </summary>
    Task<bool> AddSymbolAsync(Guid watchlistId, string symbol, CancellationToken ct = default);
}
