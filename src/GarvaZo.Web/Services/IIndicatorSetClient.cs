/*
 * Declares async calls for checking permission and for listing, creating, updating, deleting and
 * marking a default saved indicator set.
 */
using GarvaZo.Web.Models;

namespace GarvaZo.Web.Services;

/// <summary>
/// Manages the user's saved indicator sets.
/// </summary>
public interface IIndicatorSetClient
{
    Task<bool> CanManageAsync(CancellationToken ct = default);

    Task<IReadOnlyList<IndicatorSetDto>> GetSetsAsync(CancellationToken ct = default);

    /// <summary>
    /// Create returns the new set, or null, while update, set-default and delete report their
    /// outcome only as a bool.
    /// </summary>
    Task<IndicatorSetDto?> CreateAsync(
        string name,
        string? description,
        IReadOnlyList<IndicatorSetItemDto> items,
        CancellationToken ct = default);

    Task<bool> UpdateAsync(
        Guid id,
        string name,
        string? description,
        IReadOnlyList<IndicatorSetItemDto> items,
        CancellationToken ct = default);

    Task<bool> SetDefaultAsync(Guid id, CancellationToken ct = default);

    Task<bool> DeleteAsync(Guid id, CancellationToken ct = default);
}
