/*
 * Keeps one header or player row's widgets for mod-registered columns and row actions in step with
 * a ScoreboardLayout. SyncStructure grows the label and button pools to the layout's counts, hides
 * pooled widgets beyond them and anchors the rest into their slots. BindHeader and BindRow both
 * call it first, then fill in header text or per-player values, colours, visibility and click
 * handlers. An exception from a mod callback is logged and replaced by a fallback, so the rest of
 * the row still binds.
 */
using System;
using System.Collections.Generic;
using PeakScoreboard.Api;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakScoreboard.UI;

/// <summary>
/// Runtime widgets for mod-registered columns and row actions.
/// Pools grow when mods register new entries; visibility is data-driven.
/// </summary>
internal sealed class ScoreboardExtensionCells
{
    private readonly RectTransform _parent;
    private readonly TMP_FontAsset _font;
    /// <summary>
    /// In header mode, column labels show the header text in the muted colour and action buttons
    /// stay hidden. Otherwise, labels show per-player values.
    /// </summary>
    private readonly bool _header;
    private readonly List<TextMeshProUGUI> _columnLabels = new();
    private readonly List<Button> _actionButtons = new();
    private readonly List<TextMeshProUGUI> _actionLabels = new();

    public ScoreboardExtensionCells(
        RectTransform parent,
        TMP_FontAsset font,
        bool header)
    {
        _parent = parent;
        _font = font;
        _header = header;
    }

    /// <summary>
    /// Align pools and place/label every widget for the current layout.
    /// </summary>
    public void SyncStructure(ScoreboardLayout layout)
    {
        EnsureColumnCount(layout.Columns.Count);
        EnsureActionCount(layout.RowActions.Count);

        for (var i = 0; i < _columnLabels.Count; i++)
        {
            // Pools only grow, so widgets past the layout's count are deactivated rather than
            // destroyed and are reused if more entries are registered.
            var inLayout = i < layout.Columns.Count;
            _columnLabels[i].gameObject.SetActive(inLayout);
            if (!inLayout)
            {
                continue;
            }

            var column = layout.Columns[i];
            // ColumnSlots is indexed alongside Columns, since Rebuild makes exactly one slot per
            // column.
            var slot = layout.ColumnSlots[i];
            var label = _columnLabels[i];
            label.text = _header ? column.Header : string.Empty;
            label.alignment = ToTmp(column.Alignment);
            ApplySlot(label.rectTransform, slot, leftPad: 4f);
            if (_header)
            {
                label.color = RuntimeUiFactory.TextMuted;
            }
        }

        for (var i = 0; i < _actionButtons.Count; i++)
        {
            var inLayout = i < layout.RowActions.Count;
            _actionButtons[i].gameObject.SetActive(inLayout);
            if (!inLayout)
            {
                continue;
            }

            var action = layout.RowActions[i];
            // Header buttons get no text. Row buttons get the action label here, and BindRow sets
            // it again for each player.
            _actionLabels[i].text = _header ? string.Empty : action.Label;
            var rect = _actionButtons[i].GetComponent<RectTransform>();
            PlaceActionButton(rect, layout, i);
        }
    }

    public void BindHeader(ScoreboardLayout layout)
    {
        SyncStructure(layout);
        // Placeholder buttons in the header are hidden entirely
        for (var i = 0; i < layout.RowActions.Count && i < _actionButtons.Count; i++)
        {
            // SyncStructure reactivates buttons that are within the layout, so header buttons must
            // be hidden again after every sync. Buttons past the layout are already hidden.
            _actionButtons[i].gameObject.SetActive(false);
        }
    }

    public void BindRow(ScoreboardLayout layout, ScoreboardPlayer player)
    {
        SyncStructure(layout);

        for (var i = 0; i < layout.Columns.Count && i < _columnLabels.Count; i++)
        {
            var column = layout.Columns[i];
            var label = _columnLabels[i];
            try
            {
                // A null value shows as empty. A column that throws shows "!" and logs a warning
                // instead of breaking the row.
                label.text = column.GetValue(player) ?? string.Empty;
            }
            catch (Exception exception)
            {
                label.text = "!";
                Plugin.Log.LogWarning(
                    $"Scoreboard column '{column.Id}' failed: {exception.Message}");
            }

            Color? customColor = null;
            try
            {
                customColor = column.GetColor?.Invoke(player);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning(
                    $"Scoreboard column '{column.Id}' color failed: {exception.Message}");
            }

            // A missing colour callback, a null result and a failing callback all fall back to the
            // primary text colour.
            label.color = customColor ?? RuntimeUiFactory.TextPrimary;
        }

        for (var i = 0; i < layout.RowActions.Count && i < _actionButtons.Count; i++)
        {
            var action = layout.RowActions[i];
            var button = _actionButtons[i];
            var visible = true;
            var enabled = true;

            try
            {
                // A missing IsVisible means visible, and one that throws hides the button.
                // IsEnabled is asked only for visible buttons, and a missing one means enabled.
                visible = action.IsVisible?.Invoke(player) ?? true;
            }
            catch (Exception exception)
            {
                visible = false;
                Plugin.Log.LogWarning(
                    $"Scoreboard action '{action.Id}' IsVisible failed: {exception.Message}");
            }

            if (visible)
            {
                try
                {
                    enabled = action.IsEnabled?.Invoke(player) ?? true;
                }
                catch (Exception exception)
                {
                    enabled = false;
                    Plugin.Log.LogWarning(
                        $"Scoreboard action '{action.Id}' IsEnabled failed: {exception.Message}");
                }
            }

            // This overrides the activation SyncStructure set, so an action hidden for this player
            // stays hidden.
            button.gameObject.SetActive(visible);
            button.interactable = enabled;
            _actionLabels[i].text = action.Label;

            // Replace the click handler on every bind so it targets this row's player.
            button.onClick.RemoveAllListeners();
            if (visible)
            {
                // Local copies are captured so the listener acts on this row's player and action.
                // Exceptions from the mod's handler are logged rather than thrown out of the click
                // event.
                var capturedPlayer = player;
                var capturedAction = action;
                button.onClick.AddListener(() =>
                {
                    try
                    {
                        capturedAction.OnClick(capturedPlayer);
                    }
                    catch (Exception exception)
                    {
                        Plugin.Log.LogError(
                            $"Scoreboard action '{capturedAction.Id}' failed: {exception}");
                    }
                });
            }

            var rect = button.GetComponent<RectTransform>();
            PlaceActionButton(rect, layout, i);
        }
    }

    private void EnsureColumnCount(int count)
    {
        while (_columnLabels.Count < count)
        {
            var label = RuntimeUiFactory.CreateText(
                "ExtColumn",
                _parent,
                _font,
                _header ? 16f : 20f,
                _header ? RuntimeUiFactory.TextMuted : RuntimeUiFactory.TextPrimary,
                TextAlignmentOptions.Center);
            label.text = string.Empty;
            label.raycastTarget = false;
            _columnLabels.Add(label);
        }
    }

    private void EnsureActionCount(int count)
    {
        while (_actionButtons.Count < count)
        {
            var button = RuntimeUiFactory.CreateButton(
                "ExtAction",
                _parent,
                _font,
                string.Empty);
            // The label is the child text CreateButton made. It is kept in a parallel list so both
            // lists share indices.
            var label = button.GetComponentInChildren<TextMeshProUGUI>();
            _actionButtons.Add(button);
            _actionLabels.Add(label);
            if (_header)
            {
                // Header buttons are placeholders created inactive.
                button.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Splits the actions region into equal slots, one per mod-registered
    /// action plus one for the respawn button, and places the action at
    /// the given index.
    /// </summary>
    private static void PlaceActionButton(RectTransform rect, ScoreboardLayout layout, int index)
    {
        // Each slot is an equal share of the actions span, with one extra share for respawn. With
        // one mod action and no extension columns, Actions runs from 90/108 ≈ 0.833 to 1. That
        // makes each share about 0.083, so the action sits at about 0.833 to 0.917.
        var total = Math.Max(1, layout.RowActions.Count + 1);
        var span = layout.Actions.Max - layout.Actions.Min;
        var slotWidth = span / total;
        var from = layout.Actions.Min + index * slotWidth;
        var to = from + slotWidth;

        rect.anchorMin = new Vector2(from, 0.5f);
        rect.anchorMax = new Vector2(to, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(0f, 36f);
        // These offsets fix the final rect: 36 px tall, centred vertically on the row and inset 4
        // px from each side of its slot.
        rect.offsetMin = new Vector2(4f, -18f);
        rect.offsetMax = new Vector2(-4f, 18f);
    }

    /// <summary>
    /// The respawn button occupies the last fixed slot of the actions
    /// container (after all mod-registered actions so its position is
    /// stable regardless of how many mods are loaded).
    /// </summary>
    internal static void PlaceRespawnButton(RectTransform rect, ScoreboardLayout layout)
    {
        var actionCount = layout.RowActions.Count;
        var total = Math.Max(1, actionCount + 1);
        var span = layout.Actions.Max - layout.Actions.Min;
        var slotWidth = span / total;
        var from = layout.Actions.Min + actionCount * slotWidth;
        // The respawn slot ends at the region's right edge rather than at from plus one share. In
        // the example above it covers about 0.917 to 1, and any rounding is absorbed here.
        var to = layout.Actions.Max;

        rect.anchorMin = new Vector2(from, 0.5f);
        rect.anchorMax = new Vector2(to, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(0f, 36f);
        rect.offsetMin = new Vector2(4f, -18f);
        rect.offsetMax = new Vector2(-4f, 18f);
    }

    internal static void ApplySlot(RectTransform rect, ScoreboardLayout.Slot slot, float leftPad)
    {
        rect.anchorMin = new Vector2(slot.Min, 0f);
        rect.anchorMax = new Vector2(slot.Max, 1f);
        // Fills the slot's full row height inside a 4 px top, bottom and right inset, with the
        // left inset chosen by the caller.
        rect.offsetMin = new Vector2(leftPad, 4f);
        rect.offsetMax = new Vector2(-4f, -4f);
    }

    /// <summary>
    /// Left and Right map directly; any other alignment value becomes centred.
    /// </summary>
    private static TextAlignmentOptions ToTmp(ScoreboardTextAlign align) => align switch
    {
        ScoreboardTextAlign.Left => TextAlignmentOptions.Left,
        ScoreboardTextAlign.Right => TextAlignmentOptions.Right,
        _ => TextAlignmentOptions.Center,
    };
}
