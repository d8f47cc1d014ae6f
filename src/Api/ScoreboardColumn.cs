/*
 * Defines what other plug-ins can add to the scoreboard: a column with a header and per-player
 * text and colour callbacks, and a row button with a click callback and optional visibility and
 * enabled callbacks. Both callbacks receive a ScoreboardPlayer, a read-only copy of one row's
 * values taken when it is built. Columns and buttons reach the board through ScoreboardRegistry.
 */
using System;
using UnityEngine;

namespace PeakScoreboard.Api;

public enum ScoreboardTextAlign
{
    Left,
    Center,
    Right
}

/// <summary>A mod column: its header and, per player, its text and optional colour.</summary>
public sealed class ScoreboardColumn
{
    /// <summary>
    /// Id is the key ScoreboardRegistry matches on, so registering another column with the same Id
    /// replaces this one in its old position.
    /// </summary>
    public ScoreboardColumn(string id, string header, Func<ScoreboardPlayer, string?> getValue)
    {
        Id = id;
        Header = header;
        GetValue = getValue;
    }

    public string Id { get; }

    public string Header { get; }

    public Func<ScoreboardPlayer, string?> GetValue { get; }

    public Func<ScoreboardPlayer, Color?>? GetColor { get; set; }

    public ScoreboardTextAlign Alignment { get; set; } = ScoreboardTextAlign.Center;

    public float WidthWeight { get; set; } = 1f;
}

/// <summary>A mod button on each row, optionally shown or enabled per player.</summary>
public sealed class ScoreboardRowAction
{
    public ScoreboardRowAction(string id, string label, Action<ScoreboardPlayer> onClick)
    {
        Id = id;
        Label = label;
        OnClick = onClick;
    }

    public string Id { get; }

    public string Label { get; }

    public Action<ScoreboardPlayer> OnClick { get; }

    public Func<ScoreboardPlayer, bool>? IsVisible { get; set; }

    public Func<ScoreboardPlayer, bool>? IsEnabled { get; set; }
}

/// <summary>The public face of one scoreboard row.</summary>
public sealed class ScoreboardPlayer
{
    /// <summary>
    /// Takes the row's values once, so a later change to the row, such as a death, does not show in
    /// this object.
    /// </summary>
    internal ScoreboardPlayer(PlayerStatusRow row)
    {
        Character = row.Character;
        ActorId = row.ActorId;
        Name = row.Name;
        IsLocal = row.IsLocal;
        IsDead = row.IsDead;
        IsPassedOut = row.IsPassedOut;
    }

    public Character Character { get; }

    public int ActorId { get; }

    public string Name { get; }

    public bool IsLocal { get; }

    public bool IsDead { get; }

    public bool IsPassedOut { get; }
}
