using System.Text.Json;
using GarvaZo.Web.Models;

namespace GarvaZo.Web.Services;

/// <summary>Round-trips the active indicator stack to and from JSON text. Stores only the
/// catalog <em>key</em> (<see cref="IndicatorKind.ToString" />), never a numeric enum value, so the
/// persisted format doesn't silently change if the enum is ever reordered.</summary>
public static class IndicatorSetSerialization
{
    /// <summary>Maximum concurrently active indicators in one set.</summary>
    public const int MaxIndicators = 12;

    /// <summary>Maximum saved indicator sets a single user may own.</summary>
    public const int MaxSetsPerUser = 100;

    /// <summary>Snapshot the stack in its current order — the on-screen draw order matters for overlays.</summary>
    public static List<IndicatorSetItemDto> Capture(IEnumerable<IndicatorSpec>? active)
    {
        var items = new List<IndicatorSetItemDto>();
        if (active == null)
        {
            return items;
        }

        foreach (var spec in active)
        {
            // Stores the enum name, not its number. Params is cloned so later edits to the live
            // spec do not change the snapshot.
            items.Add(new IndicatorSetItemDto { Kind = spec.Kind.ToString(), Params = (double[])spec.Params.Clone() });
        }

        return items;
    }

    /// <summary>Rebuilds live <see cref="IndicatorSpec" />s from a stored snapshot. Unknown <c>Kind</c>
    /// strings are skipped (forward-compat: a newer app's set still loads its known indicators); missing
    /// or non-finite <c>Params</c> entries fall back to the catalog default, and any supplied value is
    /// clamped into the indicator's own slider range so a hand-edited payload can't push a kernel into a
    /// degenerate, expensive (or non-finite) computation. Stops after <see cref="MaxIndicators" />
    /// successfully materialized so a maliciously large payload can't flood the UI.
    ///
    /// Late-bound JSON from <c>Deserialize</c> can carry a <c>null</c> entry, a <c>null</c> <c>Params</c>,
    /// or a <c>null</c> <c>Kind</c> — String.IsNullOrEmpty, the explicit leading-letter check, and
    /// the per-entry null checks below all defend against that before any catalog lookup.</summary>
    public static List<IndicatorSpec> Materialize(IEnumerable<IndicatorSetItemDto>? items, ref int nextInstance)
    {
        var materialized = new List<IndicatorSpec>();
        if (items == null)
        {
            return materialized;
        }

        foreach (var item in items)
        {
            // The cap counts only indicators that actually loaded. Skipped entries do not use up
            // any of the 12 slots.
            if (materialized.Count >= MaxIndicators)
            {
                break;
            }

            if (item == null)
            {
                continue;
            }

            var kindName = item.Kind?.Trim();
            // TryParse also accepts numeric strings such as "3". Requiring a leading letter
            // rejects these, so only names can select a kind.
            if (string.IsNullOrEmpty(kindName) || !char.IsLetter(kindName[0]))
            {
                continue;
            }

            // IsDefined also rejects combined or out-of-range values that TryParse accepts.
            if (!Enum.TryParse<IndicatorKind>(kindName, ignoreCase: false, out var kind)
                || !Enum.IsDefined(kind))
            {
                continue;
            }

            var info = IndicatorCatalog.Get(kind);
            var defaults = info.DefaultParams();
            // The array length comes from the catalog, not the payload. Extra stored params are
            // dropped, and missing ones take their defaults.
            var p = new double[defaults.Length];
            for (var i = 0; i < p.Length; i++)
            {
                var value = item.Params != null && i < item.Params.Length ? item.Params[i] : defaults[i];
                // A non-finite value would make Clamp return NaN or an infinity at the bound, so
                // it is swapped for the default first.
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    value = defaults[i];
                }

                var def = info.Params[i];
                var clamped = Math.Clamp(value, def.Min, def.Max);
                if (def.Integer)
                {
                    // The value is rounded after clamping, so it can be a half-step inside the
                    // bounds. This assumes integer parameters have whole-number Min and Max.
                    clamped = Math.Round(clamped);
                }

                p[i] = clamped;
            }

            // Each spec loaded here takes the next instance number, and the caller's counter
            // advances by the number of specs actually loaded.
            materialized.Add(new IndicatorSpec(kind, p, nextInstance++));
        }

        return materialized;
    }

    /// <summary>Serialize a captured snapshot as JSON text.</summary>
    public static string Serialize(IEnumerable<IndicatorSetItemDto>? items) =>
        JsonSerializer.Serialize(items?.ToList() ?? [], JsonOptions);

    /// <summary>Parse stored JSON text into a raw (kind, params) snapshot —
    /// the caller materializes it into live specs against its own catalog of kinds. Returns an empty list
    /// for empty/invalid JSON rather than throwing.</summary>
    public static List<IndicatorSetItemDto> Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            // A JSON null literal deserializes to null, which becomes an empty list here. Any
            // parse error is swallowed and also gives an empty list.
            return JsonSerializer.Deserialize<List<IndicatorSetItemDto>>(json, JsonOptions) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Uses web defaults, so property names are camelCase and matching on read ignores case. Sets
    /// that are already saved depend on these options staying the same.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
