/*
 * Drives the loaded plug-in end to end. Each test starts a round or reads the shared config,
 * spawns characters, presses bindings or clicks buttons, then reads the board's UI back by child
 * name. All tests share one plug-in, one config file, one InputSystem.actions asset and the static
 * registry. For that reason, tests that change a setting restore its default in finally, and the
 * extension column registered here stays registered for the tests that follow.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PeakScoreboard.Api;
using PeakScoreboard.UI;
using Photon.Pun;
using Stubs;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Zorro.ControllerSupport;
using static PeakScoreboard.Tests.Game;

namespace PeakScoreboard.Tests;

/// <summary>One test a job, through Plugin as BepInEx and the game join it.</summary>
public class JobTests
{
    [Fact]
    public void Load_binds_settings_registers_the_action_and_patches()
    {
        Load();

        // Binding alone writes the defaults to the file; RespawnVerticalOffset = 2 is the offset
        // that lifts Ben from y 20 to 22 in the respawn test.
        var file = File.ReadAllText(Path.Combine(Paths.ConfigPath, "PeakScoreboard.cfg"));
        foreach (var key in new[] { "[Controls]", "KeyboardHoldPath = <Keyboard>/z", "ControllerHoldPath = <Gamepad>/select", "[Respawn]", "ApplyRevivePenalty = True", "RespawnBesideLocal = True", "RespawnVerticalOffset = 2" })
        {
            Assert.Contains(key, file);
        }

        var action = InputSystem.actions.FindAction("Scoreboard")!;
        Assert.NotNull(action.actionMap.FindAction("Jump"));
        // The keyboard binding sits at index 0 and the gamepad one at index 1, the indices the
        // binding-sync test overrides and reads.
        Assert.Equal(new[] { "Keyboard&Mouse <Keyboard>/z", "Gamepad <Gamepad>/select" }, action.bindings.Select(b => b.groups + " " + b.effectivePath));
        Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(AccessTools.Method(typeof(GUIManager), "Start")).Postfixes.Select(p => p.owner));
        Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(AccessTools.Method(typeof(CharacterInput), "Init")).Postfixes.Select(p => p.owner));
        Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(AccessTools.Method(typeof(PauseMenuControlsPage), "InitButtons")).Prefixes.Select(p => p.owner));
        // LoadLog holds the output of the single load, so this passes whichever test loaded the
        // plug-in first.
        Assert.Contains("PeakScoreboard v1.0.0 loaded", LoadLog);
    }

    [Fact]
    public void Attach_builds_the_hidden_board_under_the_GUIManager_and_again_after_it_is_destroyed()
    {
        NewRound();
        var first = Board;
        Assert.False(IsOpen);

        // Unity's Destroy takes effect at the end of the frame, hence the Host.Frame before
        // checking.
        UnityEngine.Object.Destroy(first.gameObject);
        Host.Frame();

        // Unity's == reports a destroyed object as null even though the C# reference isn't, so
        // Assert.Null would not do here.
        Assert.True(first == null);
        // A board is found again after the next frame, so its absence is detected and it is
        // rebuilt under the same GUIManager.
        Assert.NotNull(GUIManager.instance.transform.Find("PeakScoreboard"));
        Assert.False(IsOpen);
    }

    [Fact]
    public void Toggle_opens_on_the_binding_and_closes_by_binding_Close_and_the_games_cancel()
    {
        NewRound();
        Spawn("Ana", 1, local: true);

        Press(Z);
        Assert.True(IsOpen);
        Press(Z);
        Assert.False(IsOpen);

        Press("<Gamepad>/select");
        Assert.True(IsOpen);
        Click(Panel, "Close");
        Assert.False(IsOpen);

        Press(Z);
        // Closing through the game's cancel leaves the toggle in a state where the next press
        // opens the board again.
        Host.Cancel();
        Host.Frame();
        Assert.False(IsOpen);
        Press(Z);
        Assert.True(IsOpen);
    }

    [Fact]
    public void Board_shows_a_row_per_scout_with_its_values_and_refreshes()
    {
        NewRound();
        var ana = Spawn("Ana", 1, local: true);
        ana.data.currentStamina = 0.8f;
        ana.data.extraStamina = 0.25f;
        ana.refs.stats!.heightInMeters = 42f;
        var ben = Spawn("Ben", 2);
        ben.data.dead = true;
        var cleo = Spawn("Cleo", 3);
        cleo.data.passedOut = true;
        cleo.refs.afflictions!.SetStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.35f);
        cleo.refs.stats!.timelineInfo.Add(new EndScreen.TimelineInfo { died = true });
        Spawn("Bot", 4).isBot = true;

        Press(Z);

        // Bot is left out; alive Ana comes first, downed Cleo before dead Ben.
        Assert.Equal(new[] { "Ana (you)", "Cleo", "Ben" }, Rows.Select(row => Text(row, "Name")));
        var anaRow = Row("Ana");
        Assert.True(Label(anaRow, "Host").gameObject.activeSelf);
        Assert.Equal("Alive", Text(anaRow, "State"));
        // Stamina 0.8 shows as "80" points; the 0.25 extra stamina adds the StaminaBonus image.
        Assert.Equal("80", Text(anaRow, "StaminaPoints"));
        Assert.Contains(anaRow.GetComponentsInChildren<UnityEngine.UI.Image>(), image => image.name == "StaminaBonus");
        Assert.Equal("42 m / 42 m", Text(anaRow, "Height"));
        var cleoRow = Row("Cleo");
        Assert.Equal("Down", Text(cleoRow, "State"));
        // Injury status 0.35 shows as 35 points, and the one died timeline entry as 1 death.
        Assert.Equal("35", Text(cleoRow, "Points"));
        Assert.Equal("1", Text(cleoRow, "Deaths"));
        Assert.False(Label(cleoRow, "Host").gameObject.activeSelf);
        Assert.Equal("Dead", Text(Row("Ben"), "State"));
        Assert.Equal(RuntimeUiFactory.Dead, Label(Row("Ben"), "State").color);
        // Ana and the downed Cleo count as alive, Ben as dead, the bot not at all.
        Assert.Equal("2 alive · 1 dead · you are host", Text(Panel, "Status"));

        ana.data.currentStamina = 0.5f;
        Host.Frame(0.1f);
        // After 0.1 s the row still shows the old 80; by 0.3 s in total it has refreshed to 50, so
        // refresh is timed, not done every frame.
        Assert.Equal("80", Text(Row("Ana"), "StaminaPoints"));
        Host.Frame(0.2f);
        Assert.Equal("50", Text(Row("Ana"), "StaminaPoints"));
    }

    [Fact]
    public void Run_stats_add_distance_keep_the_best_height_and_count_deaths()
    {
        NewRound();
        var ana = Spawn("Ana", 1, local: true);
        // Steps 0 to 10 move one unit each, ten units in all, which CharacterStats.unitsToMeters
        // turns into the 5 m shown; height is 30 for the first five steps and 10 after.
        for (int step = 0; step <= 10; step++)
        {
            ana.Center = new Vector3(step, 0f, 0f);
            ana.refs.stats!.heightInMeters = step < 5 ? 30f : 10f;
            Host.Frame();
        }

        ana.data.dead = true;
        Host.Frame();
        Press(Z);

        Assert.Equal("5 m", Text(Row("Ana"), "Travel"));
        // Current height comes first, then the best seen.
        Assert.Equal("10 m / 30 m", Text(Row("Ana"), "Height"));
        // No timeline entry exists here, so the death comes from the dead flag seen during a
        // frame.
        Assert.Equal("1", Text(Row("Ana"), "Deaths"));
    }

    [Fact]
    public void Respawn_revives_a_dead_scout_beside_the_host_and_a_client_cannot()
    {
        NewRound();
        var ana = Spawn("Ana", 1, local: true, at: new Vector3(10f, 20f, 30f));
        var ben = Spawn("Ben", 2);
        ben.data.dead = true;
        Press(Z);

        Click(Row("Ben"), "Respawn");

        Assert.False(ben.data.dead);
        // Beside the local scout at (10, 20, 30), lifted by the default offset of 2.
        Assert.Equal(new Vector3(10f, 22f, 30f), ben.Center);
        // ApplyRevivePenalty defaults to True, so the revived scout gets a curse.
        Assert.True(ben.refs.afflictions!.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse) > 0f);
        Assert.Equal("Respawning Ben…", Text(Panel, "Status"));
        Host.Frames(10);
        Assert.Equal("Alive", Text(Row("Ben"), "State"));

        ben.data.dead = true;
        PhotonNetwork.IsMasterClient = false;
        // With Ben dead again and the local player no longer master, the frames let the board show
        // the host-only message and disable Respawn.
        Host.Frames(20);
        Assert.Equal("Only the host can respawn players.", Text(Panel, "Subtitle"));
        Assert.False(Button(Row("Ben"), "Respawn").interactable);
    }

    [Fact]
    public void Controls_page_gets_a_Scoreboard_row_per_column_with_the_schemes_glyph()
    {
        NewRound();
        var page = ControlsPage(new[] { "RebindButton_Jump_KB" }, new[] { "RebindButton_Jump_GP" });
        page.gameObject.SetActive(true);

        var injected = Injected(page);
        // One button per column, named by the scheme suffix of that column's template.
        Assert.Equal(new[] { "PeakScoreboard_RebindButton_KB", "PeakScoreboard_RebindButton_GP" }, injected.Select(b => b.name));
        Assert.All(injected, b => Assert.Equal("Scoreboard", b.inputDescriptionText!.tmp!.text));
        Assert.All(injected, b => Assert.Same(InputSystem.actions.FindAction("Scoreboard"), b.inputAction));
        Assert.Equal("<sprite=\"Keyboard\" name=\"z\">", Text(injected[0].transform, "Icon"));

        Host.SwitchScheme(InputScheme.Gamepad);
        Assert.Equal("<sprite=\"Gamepad\" name=\"select\">", Text(injected[0].transform, "Icon"));
        // Puts the scheme back because it persists into later tests.
        Host.SwitchScheme(InputScheme.KeyboardMouse);
    }

    [Fact]
    public void Binding_sync_writes_rebinds_to_the_config_and_applies_config_changes_live()
    {
        var keyboard = Setting<string>("Controls", "KeyboardHoldPath");
        var gamepad = Setting<string>("Controls", "ControllerHoldPath");
        var action = InputSystem.actions.FindAction("Scoreboard")!;
        try
        {
            action.ApplyBindingOverride(0, "<Keyboard>/b");
            // Saving and then running Init lets the plug-in pull the override into
            // KeyboardHoldPath.
            Rebinding.SaveRebindingsToFile();
            CharacterInput.Init();
            Assert.Equal("<Keyboard>/b", keyboard.Value);

            // Setting the config value moves binding 1 immediately and writes it to
            // rebindings.txt.
            gamepad.Value = "<Gamepad>/start";
            Assert.Equal("<Gamepad>/start", action.bindings[1].effectivePath);
            Assert.Contains("<Gamepad>/start", File.ReadAllText(Path.Combine(Application.persistentDataPath, "rebindings.txt")));
        }
        finally
        {
            keyboard.Value = Z;
            gamepad.Value = "<Gamepad>/select";
        }
    }

    [Fact]
    public void Extension_columns_and_actions_show_in_the_header_and_every_row()
    {
        NewRound();
        Spawn("Ana", 1, local: true);
        Spawn("Ben", 2);
        string? clicked = null;
        // The registry is static, so "tests.j9" stays registered after this test; the registry
        // test filters it out.
        ScoreboardRegistry.RegisterColumn(new ScoreboardColumn("tests.j9", "Actor", p => "#" + p.ActorId) { GetColor = p => p.IsLocal ? Color.white : null });
        ScoreboardRegistry.RegisterRowAction(new ScoreboardRowAction("tests.j9", "Wave", p => clicked = p.Name) { IsVisible = p => !p.IsLocal });

        Press(Z);

        Assert.Contains(Panel.Find("Header")!.GetComponentsInChildren<TMPro.TextMeshProUGUI>(), t => t.text == "Actor");
        Assert.Contains(Row("Ana").GetComponentsInChildren<TMPro.TextMeshProUGUI>(), t => t.text == "#1" && t.color.Equals(Color.white));
        // Ben's GetColor returns null, so the cell falls back to TextPrimary.
        Assert.Contains(Row("Ben").GetComponentsInChildren<TMPro.TextMeshProUGUI>(), t => t.text == "#2" && t.color.Equals(RuntimeUiFactory.TextPrimary));
        // IsVisible is false for the local player, so Ana's row has no ExtAction button.
        Assert.DoesNotContain(Row("Ana").GetComponentsInChildren<UnityEngine.UI.Button>(), b => b.name == "ExtAction");
        Click(Row("Ben"), "ExtAction");
        Assert.Equal("Ben", clicked);
    }
}
