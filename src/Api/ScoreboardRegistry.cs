/*
 * Holds the columns and row actions that other plug-ins add, and every read and write goes through
 * one lock. Registering replaces the entry with the same Id in its old position, or appends a new
 * one. Readers get array copies, and a counter that tells them whether anything has changed since
 * they last read.
 */
using System.Collections.Generic;

namespace PeakScoreboard.Api;

/// <summary>
/// Where other plug-ins register scoreboard columns and row actions. Registering an Id that is
/// already there replaces that entry; every change raises <see cref="Version"/>.
/// </summary>
public static class ScoreboardRegistry
{
    private static readonly object Gate = new();
    private static readonly List<ScoreboardColumn> Columns = new();
    private static readonly List<ScoreboardRowAction> Actions = new();
    private static int _version;

    public static int Version
    {
        get
        {
            lock (Gate)
            {
                return _version;
            }
        }
    }

    public static void RegisterColumn(ScoreboardColumn column)
    {
        lock (Gate)
        {
            Upsert(Columns, column, Columns.FindIndex(existing => existing.Id == column.Id));
        }
    }

    public static void RegisterRowAction(ScoreboardRowAction action)
    {
        lock (Gate)
        {
            Upsert(Actions, action, Actions.FindIndex(existing => existing.Id == action.Id));
        }
    }

    public static IReadOnlyList<ScoreboardColumn> SnapshotColumns()
    {
        lock (Gate)
        {
            // Returns a copy, so a later registration does not change the list the caller holds.
            return Columns.ToArray();
        }
    }

    public static IReadOnlyList<ScoreboardRowAction> SnapshotActions()
    {
        lock (Gate)
        {
            return Actions.ToArray();
        }
    }

    private static void Upsert<T>(List<T> entries, T entry, int index)
    {
        if (index >= 0)
        {
            entries[index] = entry;
        }
        else
        {
            entries.Add(entry);
        }

        // The counter goes up on a replace as well as on an append, even when the same object is
        // registered again.
        _version++;
    }
}
