using GarvaZo.Web.Models;

namespace GarvaZo.Web.Services;

/// <summary>
/// A selected indicator set plus its execution specifications. The server validates the live
/// request again, so this local copy is a convenience for preserving the loaded set.
/// </summary>
public interface IIndicatorSetState
{
    /// <summary>
    /// Null means no saved set is active; items may still be applied.
    /// </summary>
    Guid? ActiveSetId { get; }
    IReadOnlyList<IndicatorSetItemDto>? ActiveItems { get; }
    event Action? Changed;

    /// <summary>
    /// Replaces both id and items and raises Changed.
    /// </summary>
    void Apply(Guid? setId, IReadOnlyList<IndicatorSetItemDto> items);
    void Clear();
}
