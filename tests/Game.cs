/*
 * Sets up the game-wide scene the plug-in expects and gives each test one-line steps to drive it.
 * Load adds the Plugin to a kept manager object once per process. NewRound resets the global game
 * flags and makes a fresh GUIManager, Spawn builds characters, and Press feeds input for one
 * frame. The Board, Panel, Rows and Label accessors then read the built UI back by child name. The
 * static constructor points config and save paths at a fresh temp folder before anything else
 * touches Game, and Load must come first; NewRound calls it, so most tests start there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using Stubs;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;
using Zorro.ControllerSupport;
using Zorro.Core;

// The plug-in and the stand-ins keep static state, as one game process does: one test at a time,
// and the unload test last.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("PeakScoreboard.Tests.ByName", "PeakScoreboard.Tests")]

namespace PeakScoreboard.Tests;

/// <summary>
/// Sorts collections by display name using ordinal character codes: '~' (0x7E) sorts after every
/// ASCII letter and digit, so the collection named "~ Unload" comes after any collection whose name
/// starts with a letter.
/// </summary>
public sealed class ByName : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        => collections.OrderBy(collection => collection.DisplayName, StringComparer.Ordinal);
}

/// <summary>The host's part for the tests: BepInEx loads the plug-in once, the game plays rounds.</summary>
internal static class Game
{
    public const string Z = "<Keyboard>/z";

    /// <summary>
    /// A Guid formatted "N" is 32 hex digits without hyphens, so each test process gets its own
    /// folder and never reads a config or rebinding file left by an earlier run.
    /// </summary>
    private static readonly string Data = Path.Combine(Path.GetTempPath(), "PeakScoreboardTests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs before the first use of any Game member, so the paths and singletons are in place
    /// before Load adds the plug-in.
    /// </summary>
    static Game()
    {
        Paths.ConfigPath = Path.Combine(Data, "config");
        Application.persistentDataPath = Path.Combine(Data, "PEAK");
        new TMP_FontAsset { name = "DarumaDropOne-Regular SDF" };
        RetrievableResourceSingleton<InputHandler>.Instance = new InputHandler();
        SingletonAsset<InputSpriteData>.Instance = new InputSpriteData();
    }

    public static GameObject Manager { get; private set; } = null!;

    public static string LoadLog { get; private set; } = string.Empty;

    public static Plugin Load()
    {
        // Plugin.Instance serves as the loaded flag: later calls return the same plug-in, so
        // binding, action registration and patching happen once per process, and LoadLog keeps
        // whatever that single load printed, whichever test triggered it.
        if (Plugin.Instance == null)
        {
            Manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(Manager);
            LoadLog = Log(() => Manager.AddComponent<Plugin>());
            // Called only after the plug-in exists, so the game's input setup reaches the patched
            // Init just as it would at startup.
            CharacterInput.Init();
        }

        return Plugin.Instance!;
    }

    /// <summary>
    /// If the plug-in already bound this section and key, Bind returns that same entry, so writing
    /// Value here changes the live setting the plug-in reads; default(T) and the empty description
    /// only apply to a key nobody has bound.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<T> Setting<T>(string section, string key)
        => Load().Config.Bind(section, key, default(T)!, string.Empty);

    /// <summary>A new scene with a GUIManager (the board attaches), the local player as host.</summary>
    public static void NewRound()
    {
        // Resets the global flags that single tests change (time scale, pause, master client,
        // PlayerHandler, Steam, the run), so each test starts as an unpaused host in a room on a
        // new run.
        Load();
        Host.LoadScene();
        Host.Pause(false);
        Time.timeScale = 1f;
        PhotonNetwork.InRoom = true;
        PhotonNetwork.IsMasterClient = true;
        PlayerHandler.Exists = true;
        SteamManager.Initialized = false;
        RunManager.Instance = new RunManager();
        // Made after the scene load and before Host.Frame, so that frame runs the GUIManager's
        // Start, where the board gets attached.
        new GameObject("GUIManager", typeof(RectTransform), typeof(GUIManager));
        Host.Frame();
    }

    public static Character Spawn(string name, int actor, bool local = false, Vector3 at = default, bool withView = true)
    {
        // With withView false the Character gets no PhotonView, so no owner is set and refs.view
        // stays unassigned.
        var gameObject = new GameObject("Character [" + name + "]", withView ? new[] { typeof(PhotonView), typeof(Character) } : new[] { typeof(Character) });
        var character = gameObject.GetComponent<Character>();
        if (withView)
        {
            // UserId is the actor number added to a fixed base, so it parses as a ulong and
            // differs per actor: actor 41 gives the base plus 41.
            character.photonView.Owner = new Player { ActorNumber = actor, NickName = name, UserId = (76561198000000000UL + (ulong)actor).ToString(), IsMasterClient = local };
            character.refs.view = character.photonView;
        }

        character.characterName = name;
        character.Center = at;
        character.refs.stats = new CharacterStats();
        character.refs.afflictions = new CharacterAfflictions();
        if (local)
        {
            // localCharacter is static, so the most recent local spawn replaces any earlier one.
            Character.localCharacter = character;
            character.IsLocal = true;
        }

        return character;
    }

    public static void Press(string path)
    {
        Host.Press(path);
        Host.Frame();
    }

    public static Transform Board => GUIManager.instance.transform.Find("PeakScoreboard")!;

    public static Transform Panel => Board.Find("Panel")!;

    public static bool IsOpen => Panel.gameObject.activeSelf;

    public static Transform[] Rows
    {
        get
        {
            var rows = Panel.Find("Rows")!;
            // Only active rows are returned, so rows the board has hidden don't count.
            return Enumerable.Range(0, rows.childCount).Select(rows.GetChild).Where(row => row.gameObject.activeSelf).ToArray();
        }
    }

    /// <summary>
    /// StartsWith rather than equality because the local row carries a suffix, as in "Ana (you)";
    /// First throws when no shown row matches.
    /// </summary>
    public static Transform Row(string name) => Rows.First(row => Text(row, "Name").StartsWith(name));

    public static TextMeshProUGUI Label(Transform node, string name)
        => node.GetComponentsInChildren<TextMeshProUGUI>(true).First(text => text.name == name);

    public static string Text(Transform node, string name) => Label(node, name).text;

    public static Button Button(Transform node, string name)
        => node.GetComponentsInChildren<Button>(true).First(button => button.name == name);

    /// <summary>
    /// Invoking onClick directly runs the listeners even on a button that isn't interactable.
    /// </summary>
    public static void Click(Transform node, string name) => Button(node, name).onClick.Invoke();

    public static string Log(Action action)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            action();
        }
        finally
        {
            // Restored in finally so a throwing action still puts the console back.
            Console.SetOut(console);
        }

        return log.ToString();
    }

    /// <summary>Pause → Controls: a page with a column of rebind buttons for each given template name.</summary>
    public static PauseMenuControlsPage ControlsPage(params string[][] columns)
    {
        // The page stays inactive while its children are built; tests activate it afterwards and
        // only then look for injected buttons.
        var page = new GameObject("ControlsPage", typeof(RectTransform), typeof(PauseMenuControlsPage));
        page.SetActive(false);
        var buttons = new GameObject("Buttons", typeof(RectTransform));
        buttons.transform.SetParent(page.transform, false);
        page.GetComponent<PauseMenuControlsPage>().controlsMenuButtonsParent = buttons.transform;
        for (int c = 0; c < columns.Length; c++)
        {
            var column = new GameObject("Column" + c, typeof(RectTransform));
            column.transform.SetParent(buttons.transform, false);
            foreach (var name in columns[c])
            {
                var template = new GameObject(name, typeof(RectTransform), typeof(PauseMenuRebindButton));
                template.transform.SetParent(column.transform, false);
                var description = new GameObject("Description", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LocalizedText));
                description.transform.SetParent(template.transform, false);
                var icon = new GameObject("Icon", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(InputIcon));
                icon.transform.SetParent(template.transform, false);
                icon.GetComponent<InputIcon>().text = icon.GetComponent<TextMeshProUGUI>();
                var label = description.GetComponent<LocalizedText>();
                label.tmp = description.GetComponent<TextMeshProUGUI>();
                // The action name is the second underscore-separated part: "RebindButton_Jump_KB"
                // gives "Jump" here and index "JUMP"; a name without an underscore makes [1]
                // throw.
                label.index = name.Split('_')[1].ToUpperInvariant();
                var rebind = template.GetComponent<PauseMenuRebindButton>();
                rebind.inputActionName = name.Split('_')[1];
                rebind.inputDescriptionText = label;
            }
        }

        return page.GetComponent<PauseMenuControlsPage>();
    }

    public static PauseMenuRebindButton[] Injected(PauseMenuControlsPage page)
        => page.GetComponentsInChildren<PauseMenuRebindButton>(true).Where(b => b.name.StartsWith("PeakScoreboard")).ToArray();
}
