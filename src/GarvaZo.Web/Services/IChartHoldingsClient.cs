using GarvaZo.Web.Models;
using System.Net.Http.Json;
using System.Threading;

namespace GarvaZo.Web.Services;

/// <summary>Portfolio holdings for stamping transactions on the P&amp;L chart.</summary>
public interface IChartHoldingsClient
{
    /// <summary>
    /// Used to place markers for holdings on the P&amp;L chart.
    /// </summary>
    Task<IReadOnlyList<HoldingDto>> GetHoldingsAsync(CancellationToken ct = default);
}
