using GarvaZo.Web.Models;

namespace GarvaZo.Web.Services;

/// <summary>Provides normalized price history to the chart. Implementations own provider parsing.</summary>
public interface IPriceHistoryService
{
    /// <summary>
    /// The returned Range echoes the request; the bar count varies with the provider.
    /// </summary>
    Task<PriceHistory> GetHistoryAsync(
        string symbol, ChartRange range, BarInterval interval = BarInterval.Daily,
        CancellationToken ct = default);
}
