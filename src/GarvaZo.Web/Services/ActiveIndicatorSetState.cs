/*
 * Holds the applied indicator set and its items, and raises Changed after each Apply or Clear.
 */
using GarvaZo.Web.Models;

namespace GarvaZo.Web.Services;

public sealed class ActiveIndicatorSetState : IIndicatorSetState
{
    public Guid? ActiveSetId { get; private set; }
    public IReadOnlyList<IndicatorSetItemDto>? ActiveItems { get; private set; }

    public event Action? Changed;

    public void Apply(Guid? setId, IReadOnlyList<IndicatorSetItemDto>? items)
    {
        ActiveSetId = setId;
        // A null items argument becomes an empty list, and only Clear sets ActiveItems to null.
        ActiveItems = (items ?? Enumerable.Empty<IndicatorSetItemDto>()).ToList();
        Changed?.Invoke();
    }

    public void Clear()
    {
        ActiveSetId = null;
        ActiveItems = null;
        Changed?.Invoke();
    }
}
