namespace GarvaZo.Web.Models;

/// <summary>A symbol search entry. <paramref name="Name"/> is null for a bare ticker.</summary>
public sealed record ChartSymbolListItem(
    string Symbol,
    string? Name,
    IReadOnlyList<ChartEventNote>? Notes = null);

/// <summary>A numbered note on a listed symbol; <paramref name="DateUtc"/> places its marker on the chart.</summary>
public sealed record ChartEventNote(int Number, string Label, string? Detail = null, DateTime? DateUtc = null);

/// <summary>A host page's own symbol list for the chart's rail, with the studies and range it opens with.</summary>
public sealed record ChartSymbolList(IReadOnlyList<ChartSymbolListItem> Items, string Title)
{
    public string? Subtitle { get; init; }
    public string? BackHref { get; init; }
    public string? BackLabel { get; init; }
    public string? Footnote { get; init; }
    /// <summary>Heading over the loaded symbol's notes.</summary>
    public string NotesTitle { get; init; } = "Notes";
    public string? NotesCaption { get; init; }
    /// <summary>Empty keeps the session's studies.</summary>
    public IReadOnlyList<IndicatorSetItemDto> Studies { get; init; } = Array.Empty<IndicatorSetItemDto>();
    public ChartRange? Range { get; init; }
}

/// <summary>A numbered note marker on the chart; <paramref name="Title"/> is its tooltip.</summary>
public sealed record ChartMarker(DateTime DateUtc, int Number, string Title);
