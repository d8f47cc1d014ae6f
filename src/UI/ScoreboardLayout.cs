/*
 * Turns the registry's column and action lists into horizontal anchor ranges from 0 to 1. Fixed
 * built-in weights, a weight per extension column and a weight for the actions region are summed,
 * and each slot's width is its weight divided by that sum. Rebuild lays the slots out left to
 * right with a running cursor. NeedsRebuild compares the stored registry version so callers can
 * tell when a new snapshot is needed.
 */
using System.Collections.Generic;
using PeakScoreboard.Api;
using UnityEngine;

namespace PeakScoreboard.UI;

/// <summary>
/// Computed left-to-right slot positions for the fixed columns plus
/// mod-registered extension columns from <see cref="ScoreboardRegistry"/>.
/// </summary>
internal sealed class ScoreboardLayout
{
    /// <summary>
    /// The seven built-in slot widths in Rebuild (22, 8, 18, 18, 9, 9 and 6) add up to this value.
    /// </summary>
    private const float BuiltInTotalWeight = 90f;
    private const float ActionBaseWeight = 10f;
    private const float ActionExtraWeight = 8f;
    private const float ExtensionUnitWeight = 8f;

    /// Known registry version the slots were computed against
    public int RegistryVersion { get; private set; } = -1;

    public IReadOnlyList<ScoreboardColumn> Columns { get; private set; } =
        System.Array.Empty<ScoreboardColumn>();

    public IReadOnlyList<ScoreboardRowAction> RowActions { get; private set; } =
        System.Array.Empty<ScoreboardRowAction>();

    public IReadOnlyList<Slot> ColumnSlots { get; private set; } = System.Array.Empty<Slot>();

    public Slot Scout { get; private set; }
    public Slot State { get; private set; }
    public Slot Stamina { get; private set; }
    public Slot Effects { get; private set; }
    public Slot Height { get; private set; }
    public Slot Travel { get; private set; }
    public Slot Deaths { get; private set; }
    public Slot Actions { get; private set; }

    internal static ScoreboardLayout Capture()
    {
        var layout = new ScoreboardLayout();
        layout.Rebuild(
            ScoreboardRegistry.SnapshotColumns(),
            ScoreboardRegistry.SnapshotActions(),
            ScoreboardRegistry.Version);
        return layout;
    }

    internal bool NeedsRebuild(int registryVersion)
        => RegistryVersion != registryVersion;

    internal void Rebuild(
        IReadOnlyList<ScoreboardColumn> columns,
        IReadOnlyList<ScoreboardRowAction> rowActions,
        int registryVersion)
    {
        Columns = columns;
        RowActions = rowActions;
        RegistryVersion = registryVersion;

        var extensionWeight = 0f;
        for (var index = 0; index < columns.Count; index++)
        {
            // Each extension's weight is clamped to at least 0.25 before being scaled by 8, so a
            // column with weight 0 still gets 2 units.
            extensionWeight += Mathf.Max(0.25f, columns[index].WidthWeight) * ExtensionUnitWeight;
        }

        var actionWeight = ActionBaseWeight + rowActions.Count * ActionExtraWeight;
        // With no extensions and no actions the total is 100. Scout then spans 0 to 0.22, Deaths
        // ends at 0.90 and Actions covers 0.90 to 1.
        var totalWeight = BuiltInTotalWeight + extensionWeight + actionWeight;
        if (totalWeight <= 0f)
        {
            totalWeight = 100f;
        }

        var cursor = 0f;
        Scout = Take(ref cursor, ScoutWidth(totalWeight));
        State = Take(ref cursor, 8f / totalWeight);
        Stamina = Take(ref cursor, 18f / totalWeight);
        Effects = Take(ref cursor, 18f / totalWeight);
        Height = Take(ref cursor, 9f / totalWeight);
        Travel = Take(ref cursor, 9f / totalWeight);
        Deaths = Take(ref cursor, 6f / totalWeight);

        var slots = new Slot[columns.Count];
        for (var index = 0; index < columns.Count; index++)
        {
            var width = Mathf.Max(0.25f, columns[index].WidthWeight) *
                        ExtensionUnitWeight / totalWeight;
            slots[index] = Take(ref cursor, width);
        }

        ColumnSlots = slots;
        // Actions takes whatever remains up to 1, which equals its weight share when no slot was
        // clamped.
        Actions = new Slot(cursor, 1f);
    }

    private static float ScoutWidth(float totalWeight) => 22f / totalWeight;

    private static Slot Take(ref float cursor, float width)
    {
        var min = cursor;
        // Clamping at 1 keeps every slot inside the row, and each next slot starts where this one
        // ended.
        cursor = Mathf.Min(1f, cursor + width);
        return new Slot(min, cursor);
    }

    public readonly struct Slot
    {
        public Slot(float min, float max)
        {
            Min = min;
            Max = max;
        }

        public float Min { get; }
        public float Max { get; }
        /// <summary>
        /// Min and Max are fractions of the parent width used as anchors, and Mid is their
        /// midpoint.
        /// </summary>
        public float Mid => (Min + Max) * 0.5f;
    }
}
