/*
 * BepInEx entry point. At load it wires config, the Scoreboard input action, the scoreboard
 * controller and the Harmony patches. Every frame it ticks stats and then the controller, and on
 * destroy it tears these down.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using PeakScoreboard.UI;

namespace PeakScoreboard;

[BepInPlugin(Id, Id, "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    private Harmony? _harmony;
    private ModConfig? _config;
    private ScoreboardController? _controller;

    public const string Id = "PeakScoreboard";
    public static string Version => "1.0.0";
    public static string Name => Id;

    internal static Plugin? Instance { get; private set; }
    internal static ManualLogSource Log { get; private set; } = null!;

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        // Config is created first because both ScoreboardAction and the controller take it.
        _config = new ModConfig(Config);
        ScoreboardAction.Initialize(Log, _config);
        _controller = new ScoreboardController(_config, Log);

        _harmony = new Harmony(Id);

        // Patch failures are logged, not rethrown, so the plugin keeps running with whichever
        // patches were applied before the failure.
        try
        {
            _harmony.PatchAll(typeof(GuiManagerAttachPatch));
            _harmony.PatchAll(typeof(CharacterInputInitPatch));
            RebindControlsPatch.Install(_harmony, Log);

            Log.LogInfo($"{Name} v{Version} loaded. Press Scoreboard (default Z) to toggle the player list.");
        }
        catch (System.Exception ex)
        {
            Log.LogError($"Failed to patch: {ex}");
        }
    }

    private void Update()
    {
        PlayerStatsTracker.Tick();
        _controller?.Tick();
    }

    internal void AttachUi()
    {
        _controller?.Attach();
    }

    private void OnDestroy()
    {
        // The controller is disposed first, then patches are removed, and Instance is cleared so
        // later lookups through Plugin.Instance find nothing.
        _controller?.Dispose();
        _controller = null;
        _harmony?.UnpatchSelf();
        Instance = null;
    }
}
