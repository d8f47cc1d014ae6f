/*
 * Checks that destroying the manager object that carries the plug-in undoes the load: the open
 * board goes, Plugin.Instance clears, every Harmony patch owned by Plugin.Id is removed, and a
 * GUIManager made afterwards gets no board.
 */
using System.Linq;
using HarmonyLib;
using Stubs;
using UnityEngine;
using Xunit;
using static PeakScoreboard.Tests.Game;

namespace PeakScoreboard.Tests;

/// <summary>Unload; its collection runs last, as the game's quit does.</summary>
[Collection("~ Unload")]
public class UnloadTests
{
    [Fact]
    public void Unload_destroys_the_board_and_removes_the_patches()
    {
        NewRound();
        Spawn("Ana", 1, local: true);
        Press(Z);
        var board = Board;

        // Destroying the manager takes the plug-in component with it.
        Object.Destroy(Manager);

        Assert.True(board == null);
        Assert.Null(Plugin.Instance);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Id));
        new GameObject("GUIManager", typeof(RectTransform), typeof(GUIManager));
        Host.Frame();
        // No patch runs any more, so this new GUIManager's Start attaches nothing.
        Assert.Null(GUIManager.instance.transform.Find("PeakScoreboard"));
    }
}
