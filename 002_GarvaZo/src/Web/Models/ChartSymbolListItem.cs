namespace GarvaZo.Web.Models;

/// <summary>A symbol search entry. <paramref name="Name"/> is null for a bare ticker.</summary>
public sealed record ChartSymbolListItem(
    string Symbol,
    string? Name,
    IReadOnlyList<ChartEventNote>? Notes = null);
