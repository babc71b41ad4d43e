namespace GarvaZo.UI.Components;

/// <summary>How a picker lays out its options.</summary>
public enum PickerLayout
{
    /// <summary>
    /// Display only; it has no effect on which options are offered.
    /// </summary>
    CompactList,
    Grid
}
