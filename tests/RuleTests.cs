/*
 * Tests the services and UI pieces under the board one at a time, calling them directly rather
 * than through the open board. It covers row capture and ordering, distance and death tracking,
 * respawn placement and refusals, and the conditions that keep the board shut. It also covers
 * binding fallbacks, layout arithmetic, the extension registry, guarded mod callbacks, icon and
 * avatar lookups and the controls-page injection. Most tests begin with NewRound and Spawn for a
 * known scene; reflection on a private field lets one test rerun registration, and a temporary
 * ConfigFile gives respawn tests their own settings.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using PeakScoreboard.Api;
using PeakScoreboard.UI;
using Photon.Pun;
using Stubs;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Zorro.Core;
using static PeakScoreboard.Tests.Game;

namespace PeakScoreboard.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// A window whose only change is to report that it blocks player input, so opening one is among
    /// the blockers.
    /// </summary>
    private sealed class BlockingWindow : MenuWindow
    {
        public override bool blocksPlayerInput => true;
    }

    [Fact]
    public void PlayerStatusService_orders_rows_and_falls_back_for_names()
    {
        NewRound();
        var high = Spawn("High", 1, local: true);
        high.refs.stats!.heightInMeters = 50f;
        Spawn("Low", 2).refs.stats!.heightInMeters = 10f;
        Spawn("Down", 3).data.passedOut = true;
        Spawn("Dead", 4).data.dead = true;
        Spawn("Ghost", 5).IsGhost = true;
        Spawn("Zombie", 6).isZombie = true;
        // A whitespace character name falls back to the Photon nickname "Nick"; the empty one at
        // actor 8 has no nickname either and falls back to the GameObject name "Character []".
        Spawn("Nick", 7).characterName = " ";
        Spawn(string.Empty, 8);

        var rows = PlayerStatusService.Capture();

        // Alive scouts come first by height (50 before 10), then down, dead and ghost; the zombie
        // is left out.
        Assert.Equal(new[] { "High", "Low", "Character []", "Nick", "Down", "Dead", "Ghost" }, rows.Select(r => r.Name));
        // A ghost is listed and can still be respawned.
        Assert.True(rows.Single(r => r.ActorId == 5).CanRespawn);
    }

    [Fact]
    public void PlayerStatsTracker_skips_tiny_huge_warping_and_dead_steps_and_resets_on_a_new_run()
    {
        NewRound();
        var ana = Spawn("Ana", 1, local: true);
        void MoveBy(float x, bool warping = false, bool dead = false)
        {
            ana.warping = warping;
            ana.data.dead = dead;
            ana.Center += new Vector3(x, 0f, 0f);
            PlayerStatsTracker.Tick();
        }

        // The first Tick only records the starting position.
        PlayerStatsTracker.Tick();
        MoveBy(0.01f);
        MoveBy(13f);
        MoveBy(4f, warping: true);
        MoveBy(4f, dead: true);
        MoveBy(4f);
        // None of the five moves adds distance: the 0.01 step is too small, 13 too large, and the
        // warping, dead and following 4-unit moves are skipped too; the dead move counts one
        // death.
        Assert.Equal(0f, PlayerStatsTracker.GetStats(ana, 1).DistanceMeters);
        Assert.Equal(1, PlayerStatsTracker.GetStats(ana, 1).Deaths);
        MoveBy(2f, warping: false);
        // Only the 2-unit step counts, converted by CharacterStats.unitsToMeters.
        Assert.Equal(2f * CharacterStats.unitsToMeters, PlayerStatsTracker.GetStats(ana, 1).DistanceMeters, 3);

        ana.refs.stats!.timelineInfo.Add(new EndScreen.TimelineInfo { died = true });
        ana.refs.stats.timelineInfo.Add(new EndScreen.TimelineInfo { died = true });
        // Two died entries raise the count to 2, not 1 plus 2, so the counts don't add up.
        Assert.Equal(2, PlayerStatsTracker.GetStats(ana, 1).Deaths);

        RunManager.Instance = new RunManager();
        // A new RunManager instance starts the stats from zero.
        Assert.Equal(0f, PlayerStatsTracker.GetStats(ana, 1).DistanceMeters);
    }

    private static RespawnService Respawner(bool besideLocal)
    {
        // A fresh temp file gives each service its own settings, leaving the plug-in's config
        // alone.
        var config = new ModConfig(new ConfigFile(System.IO.Path.GetTempFileName()));
        config.RespawnBesideLocal.Value = besideLocal;
        // The penalty is off so the curse check below expects 0.
        config.ApplyRevivePenalty.Value = false;
        return new RespawnService(config, Plugin.Log);
    }

    [Fact]
    public void RespawnService_picks_the_local_scout_then_the_nearest_alive_one_then_the_own_place()
    {
        NewRound();
        var local = Spawn("Local", 1, local: true, at: new Vector3(100f, 0f, 0f));
        Spawn("Near", 2, at: new Vector3(5f, 0f, 0f));
        Spawn("Far", 3, at: new Vector3(50f, 0f, 0f));
        var dead = Spawn("Dead", 4);

        // Each case is (besideLocal, local scout dead, expected x): beside the alive local scout
        // gives 100, a dead local scout gives the nearest alive one, Near at 5 rather than Far at
        // 50, and besideLocal false keeps the scout at its own spot, 0.
        foreach (var (besideLocal, localDead, expected) in new[] { (true, false, 100f), (true, true, 5f), (false, false, 0f) })
        {
            local.data.dead = localDead;
            dead.data.dead = true;
            // The dead scout goes back to the origin each pass, so distances and the expected y of
            // 2 start from the same point.
            dead.Center = Vector3.up * 0f;
            Assert.True(Respawner(besideLocal).TryRespawn(dead, out _));
            Assert.Equal(new Vector3(expected, 2f, 0f), dead.Center);
            Assert.Equal(0f, dead.refs.afflictions!.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse));
        }
    }

    [Fact]
    public void RespawnService_refuses_clients_living_scouts_and_scouts_without_a_view()
    {
        NewRound();
        var alive = Spawn("Alive", 1);
        var viewless = Spawn("Viewless", 2, withView: false);
        viewless.data.dead = true;
        var service = Respawner(true);

        Assert.False(service.TryRespawn(alive, out var message));
        Assert.Equal("Alive is not dead.", message);
        Assert.False(service.TryRespawn(viewless, out message));
        Assert.Equal("No PhotonView for Viewless.", message);
        PhotonNetwork.IsMasterClient = false;
        // The viewless scout now gets the host message instead of the view message, so the host
        // check runs before the view check.
        Assert.False(service.TryRespawn(viewless, out message));
        Assert.Equal("Only the host can respawn players.", message);
    }

    [Fact]
    public void ScoreboardController_does_not_open_while_the_game_is_busy_or_without_a_scout()
    {
        var blockers = new Action[]
        {
            () => Time.timeScale = 0f,
            () => GUIManager.instance.wheelActive = true,
            () => new GameObject("Window").AddComponent<BlockingWindow>().Open(),
            () => GUIManager.InPauseMenu = true,
            () =>
            {
                UnityEngine.Object.Destroy(Character.localCharacter!.gameObject);
                PlayerHandler.Exists = false;
            }
        };

        // Each blocker gets a fresh round, so a flag set by one doesn't carry into the next case.
        foreach (var block in blockers)
        {
            NewRound();
            Spawn("Ana", 1, local: true);
            block();
            Press(Z);
            Assert.False(IsOpen);
        }
    }

    [Fact]
    public void ScoreboardAction_falls_back_to_Z_and_an_empty_path_turns_a_device_off()
    {
        NewRound();
        Spawn("Ana", 1, local: true);
        var keyboard = Setting<string>("Controls", "KeyboardHoldPath");
        var gamepad = Setting<string>("Controls", "ControllerHoldPath");
        try
        {
            keyboard.Value = string.Empty;
            Press(Z);
            // An empty keyboard path disables the keyboard binding while the gamepad one still
            // opens the board.
            Assert.False(IsOpen);
            Press("<Gamepad>/select");
            Assert.True(IsOpen);

            gamepad.Value = string.Empty;
            InputSystem.actions = new InputActionAsset();
            InputSystem.actions.AddActionMap("Player").AddAction("Jump");
            // Clearing the private flag lets EnsureRegistered run again against the new empty
            // asset.
            typeof(ScoreboardAction).GetField("_registered", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
            var log = Log(() => ScoreboardAction.EnsureRegistered());
            Assert.Contains("fell back to <Keyboard>/z", log);
            // With both paths empty, registration falls back to the single keyboard Z binding and
            // logs that.
            Assert.Equal(new[] { "<Keyboard>/z" }, InputSystem.actions.FindAction("Scoreboard")!.bindings.Select(b => b.effectivePath));
        }
        finally
        {
            keyboard.Value = Z;
            gamepad.Value = "<Gamepad>/select";
        }
    }

    [Fact]
    public void ScoreboardLayout_places_mod_columns_after_the_built_ins_and_actions_last()
    {
        var layout = new ScoreboardLayout();
        var column = new ScoreboardColumn("c", "C", _ => null) { WidthWeight = 2f };
        var thin = new ScoreboardColumn("t", "T", _ => null) { WidthWeight = 0f };
        layout.Rebuild(new[] { column, thin }, new[] { new ScoreboardRowAction("a", "A", _ => { }) }, 7);

        // The widths add up to 126: the Scout column ends at 22/126, Deaths at 90/126, the two mod
        // columns at 106/126 and 108/126, and actions fill 108/126 to 1.
        const float total = 90f + 16f + 2f + 18f;
        Assert.Equal(22f / total, layout.Scout.Max, 5);
        Assert.Equal(90f / total, layout.Deaths.Max, 5);
        Assert.Equal(106f / total, layout.ColumnSlots[0].Max, 5);
        Assert.Equal(108f / total, layout.ColumnSlots[1].Max, 5);
        Assert.Equal(108f / total, layout.Actions.Min, 5);
        Assert.Equal(1f, layout.Actions.Max);
        Assert.False(layout.NeedsRebuild(7));
        // A rebuild is needed once the given version differs from the 7 the layout was built with.
        Assert.True(layout.NeedsRebuild(8));
    }

    [Fact]
    public void ScoreboardRegistry_replaces_by_Id_keeps_order_and_raises_Version()
    {
        var version = ScoreboardRegistry.Version;
        ScoreboardRegistry.RegisterColumn(new ScoreboardColumn("tests.first", "Old", _ => null));
        ScoreboardRegistry.RegisterColumn(new ScoreboardColumn("tests.second", "Second", _ => null));
        ScoreboardRegistry.RegisterColumn(new ScoreboardColumn("tests.first", "New", _ => null));
        ScoreboardRegistry.RegisterRowAction(new ScoreboardRowAction("tests.action", "A", _ => { }));

        var ours = ScoreboardRegistry.SnapshotColumns().Where(c => c.Id.StartsWith("tests.") && c.Id != "tests.j9");
        // Re-registering "tests.first" replaces the header in place, so "New" keeps the first slot
        // ahead of "Second".
        Assert.Equal(new[] { "New", "Second" }, ours.Select(c => c.Header));
        Assert.Single(ScoreboardRegistry.SnapshotActions(), a => a.Id == "tests.action");
        // Each of the four register calls raises Version by one, the replacement included.
        Assert.Equal(version + 4, ScoreboardRegistry.Version);
    }

    [Fact]
    public void ScoreboardExtensionCells_show_a_bang_hide_or_disable_and_log_when_a_mod_callback_throws()
    {
        Load();
        var parent = (RectTransform)new GameObject("Row", typeof(RectTransform)).transform;
        var cells = new ScoreboardExtensionCells(parent, RuntimeUiFactory.ResolveFont(), header: false);
        var layout = new ScoreboardLayout();
        layout.Rebuild(
            new[] { new ScoreboardColumn("bad", "Bad", _ => throw new InvalidOperationException("boom")) { GetColor = _ => throw new InvalidOperationException() } },
            new[]
            {
                new ScoreboardRowAction("hidden", "Hidden", _ => { }) { IsVisible = _ => throw new InvalidOperationException() },
                new ScoreboardRowAction("disabled", "Disabled", _ => { }) { IsEnabled = _ => throw new InvalidOperationException() }
            },
            1);
        NewRound();
        Spawn("Ana", 1);
        var player = new ScoreboardPlayer(PlayerStatusService.Capture()[0]);

        var log = Log(() => cells.BindRow(layout, player));

        var label = parent.GetComponentInChildren<TextMeshProUGUI>(true);
        // A throwing value getter shows "!", and a throwing GetColor leaves the default
        // TextPrimary.
        Assert.Equal("!", label.text);
        Assert.Equal(RuntimeUiFactory.TextPrimary, label.color);
        var buttons = parent.GetComponentsInChildren<Button>(true);
        // A throwing IsVisible hides the action; a throwing IsEnabled keeps it shown but not
        // interactable.
        Assert.False(buttons[0].gameObject.activeSelf);
        Assert.True(buttons[1].gameObject.activeSelf);
        Assert.False(buttons[1].interactable);
        Assert.Contains("Scoreboard column 'bad' failed: boom", log);
        Assert.Contains("Scoreboard action 'hidden' IsVisible failed", log);
        Assert.Contains("Scoreboard action 'disabled' IsEnabled failed", log);
    }

    [Fact]
    public void AfflictionIconResolver_finds_status_sprites_by_name_takes_bar_colours_and_falls_back()
    {
        NewRound();
        var cold = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), Vector2.zero, 100f);
        cold.name = "Status_Cold";
        var hotIcon = new GameObject("HotIcon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        hotIcon.color = new Color(1f, 0f, 0f);
        GUIManager.instance.bar = new StaminaBar { afflictions = new[] { new BarAffliction { icon = hotIcon, afflictionType = CharacterAfflictions.STATUSTYPE.Hot } } };
        // Two seconds of frames let the resolver pick up the stamina bar's affliction icons.
        Host.Frame(2f);

        Assert.True(AfflictionIconResolver.TryGet(CharacterAfflictions.STATUSTYPE.Cold, out var sprite, out _));
        Assert.Same(cold, sprite);
        // The Hot colour is taken from the bar's icon colour.
        Assert.Equal(new Color(1f, 0f, 0f), AfflictionIconResolver.GetColor(CharacterAfflictions.STATUSTYPE.Hot));
        Assert.False(AfflictionIconResolver.TryGet(CharacterAfflictions.STATUSTYPE.Injury, out _, out var color));
        // Injury has neither a sprite nor a bar icon, so TryGet fails and hands back its fixed
        // fallback colour.
        Assert.Equal(new Color(0.92f, 0.35f, 0.32f, 1f), color);
    }

    [Fact]
    public void PlayerAvatarResolver_flips_the_Steam_avatar_and_falls_back_to_the_customization_face()
    {
        NewRound();
        var ana = Spawn("Ana", 41);
        var steamId = ulong.Parse(ana.photonView.Owner!.UserId);
        Host.SetSteamAvatar(steamId, 1, 2, new byte[] { 1, 1, 1, 1, 2, 2, 2, 2 });
        SteamManager.Initialized = true;

        // The first call yields no Steam avatar; a second call returns it.
        Assert.Null(PlayerAvatarResolver.Resolve(ana).SteamAvatar);
        var avatar = (Texture2D)PlayerAvatarResolver.Resolve(ana).SteamAvatar!;
        // The 1×2 image has rows of four bytes, and the rows come back swapped: 1,1,1,1,2,2,2,2
        // becomes 2,2,2,2,1,1,1,1.
        Assert.Equal(new byte[] { 2, 2, 2, 2, 1, 1, 1, 1 }, avatar.GetRawTextureData());

        SteamManager.Initialized = false;
        var eyes = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        var option = new CustomizationOption { texture = eyes };
        Singleton<Customization>.Instance = new Customization
        {
            eyes = new[] { option },
            mouths = new[] { new CustomizationOption { texture = eyes, isBlank = true } },
            accessories = new[] { new CustomizationOption { texture = eyes, isThirdEye = true } }
        };
        var faces = new PersistentPlayerDataService();
        Host.AddService(faces);
        faces.GetPlayerData(ana.photonView.Owner).customizationData.currentEyes = 0;

        var face = PlayerAvatarResolver.Resolve(ana);
        Assert.Same(eyes, face.Eyes);
        // The mouth option marked blank and the accessory marked third eye both resolve to null.
        Assert.Null(face.Mouth);
        Assert.Null(face.Accessory);
        Assert.Null(face.SteamAvatar);
    }

    [Fact]
    public void RebindControlsPatch_skips_Pause_clones_once_and_only_once_per_column()
    {
        NewRound();
        var page = ControlsPage(new[] { "RebindButton_Pause_KB", "RebindButton_Jump_KB", "RebindButton_Crouch_GP" });

        // Activating, hiding and activating again must still inject only one button.
        page.gameObject.SetActive(true);
        page.gameObject.SetActive(false);
        page.gameObject.SetActive(true);

        var injected = Injected(page);
        // Only one button appears even though the column holds both KB and GP templates, and the
        // Pause template is not the one cloned.
        Assert.Equal("PeakScoreboard_RebindButton_KB", Assert.Single(injected).name);
        Assert.Equal("Column0", injected[0].transform.parent!.name);
        // Jump keeps index 1 after Pause, so the injected button goes after the existing ones.
        Assert.Equal("RebindButton_Jump_KB", page.controlsMenuButtonsParent!.GetChild(0).GetChild(1).name);
    }
}
