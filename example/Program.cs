// The host's part: BepInEx loads the plug-in, the game (on the stand-ins in stubs/) plays a short
// round, and each step prints what a player would see. The plug-in does all of its jobs itself.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using PeakScoreboard;
using PeakScoreboard.Api;
using Photon.Pun;
using Photon.Realtime;
using Stubs;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.ControllerSupport;
using Zorro.Core;

// Each run gets a fresh folder under the temp directory, so it reads no config or saved data from
// an earlier run. Both paths below point into it, and it is deleted recursively at the end.
var data = Path.Combine(Path.GetTempPath(), "PeakScoreboardExample-" + Guid.NewGuid().ToString("N"));
// This must be set before AddComponent<Plugin> below, because the plug-in's base constructor
// builds its config file path, <ConfigPath>/<GUID>.cfg, from this value.
Paths.ConfigPath = Path.Combine(data, "BepInEx", "config");
Application.persistentDataPath = Path.Combine(data, "PEAK");

Step("BepInEx loads the plug-in");
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
// AddComponent constructs the plug-in and then sends it Awake, and OnEnable since the new
// GameObject is active, where the plug-in defines them. All of this happens before any of the game
// objects below exist.
var plugin = manager.AddComponent<Plugin>();

Step("The game starts: font, input, Steam, GUIManager and three scouts");
new TMP_FontAsset { name = "DarumaDropOne-Regular SDF" };
// The sprite is assigned to nothing. Every constructed engine object is kept in a live list, so
// Resources.FindObjectsOfTypeAll<Sprite>() still returns it, carrying the name set here.
Sprite.Create(new Texture2D(8, 8, TextureFormat.RGBA32, false), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 100f).name = "Status_Cold";
RetrievableResourceSingleton<InputHandler>.Instance = new InputHandler();
SingletonAsset<InputSpriteData>.Instance = new InputSpriteData();
CharacterInput.Init();
PhotonNetwork.InRoom = true;
PhotonNetwork.IsMasterClient = true;
PlayerHandler.Exists = true;
RunManager.Instance = new RunManager();
SteamManager.Initialized = true;
// A 2×2 avatar for the id Ana gets below (UserId 76561198000000001): 2 × 2 pixels × 4 RGBA bytes =
// 16 bytes, each 200.
Host.SetSteamAvatar(76561198000000001UL, 2, 2, Enumerable.Repeat((byte)200, 16).ToArray());
var faces = new PersistentPlayerDataService();
Host.AddService(faces);
var face = new CustomizationOption { texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) };
Singleton<Customization>.Instance = new Customization { eyes = new[] { face }, mouths = new[] { face } };
new GameObject("GUIManager", typeof(RectTransform), typeof(GUIManager));

// Actor numbers 1, 2 and 3 become each view's OwnerActorNr, which the loop below uses as a speed
// factor. Only Ana is master client, matching PhotonNetwork.IsMasterClient = true for this
// process.
var ana = Spawn("Ana", 1, "76561198000000001", host: true);
var ben = Spawn("Ben", 2, "76561198000000002", host: false);
var cleo = Spawn("Cleo", 3, "76561198000000003", host: false);
// Both are set so that Ana counts as the local scout whichever of the two is read.
Character.localCharacter = ana;
ana.IsLocal = true;
ana.data.extraStamina = 0.25f;
// Cleo starts passed out with Cold at 0.2 and Injury at 0.35, and Ben dies at frame 60. The round
// therefore ends with one scout up, one passed out and one dead.
cleo.data.passedOut = true;
cleo.refs.afflictions!.SetStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.2f);
cleo.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.35f);
Host.Frame();

// Each scout moves by (0.5, 0.1, 0) × actor × 0.5 per frame. Over 120 frames Ana rises 0.05 units
// a frame (6 in all), Ben 0.1 (12) and Cleo 0.15 (18).
for (int frame = 0; frame < 120; frame++)
{
    foreach (var scout in new[] { ana, ben, cleo })
    {
        scout.Center += new Vector3(0.5f, 0.1f, 0f) * (scout.photonView.OwnerActorNr * 0.5f);
        // Height is recomputed from Center.y every frame, so the stats follow the movement above.
        scout.refs.stats!.heightInMeters = scout.Center.y * CharacterStats.unitsToMeters;
    }

    if (frame == 60)
    {
        // Ben dies halfway through, and he still moves in frames 61 to 119, since the loop does
        // not skip him.
        ben.data.dead = true;
    }

    Host.Frame();
}

Step("Z opens the board");
// Each key press below is followed by one Host.Frame before the board is read.
Host.Press("<Keyboard>/z");
Host.Frame();
PrintBoard();

Step("The host clicks Respawn on Ben");
// Row returns the first active row whose text starts with Ben, and its Respawn child with a Button
// is assumed to be there. Fifteen frames then run before the board is printed again.
Row("Ben")!.Find("Respawn")!.GetComponent<Button>().onClick.Invoke();
Host.Frames(15);
PrintBoard();

Step("Another plug-in registers a column and a row action");
// Each row's cell reads '#' plus the actor number, so Ana gets '#1' and Cleo '#3'. The colour is
// light blue for the local row only and null for the others.
ScoreboardRegistry.RegisterColumn(new ScoreboardColumn("example.actor", "Actor", p => "#" + p.ActorId)
{
    GetColor = p => p.IsLocal ? new Color(0.3f, 0.8f, 1f) : null
});
// The button shows only on rows that are not local, so Ana's row has none. Clicking it on Cleo's
// row prints '(the other plug-in waves at Cleo)'.
ScoreboardRegistry.RegisterRowAction(new ScoreboardRowAction("example.wave", "Wave", p => Console.WriteLine($"  (the other plug-in waves at {p.Name})"))
{
    IsVisible = p => !p.IsLocal
});
// Each registration raises ScoreboardRegistry.Version by one, and 20 frames pass before the board
// is printed with the new column.
Host.Frames(20);
PrintBoard();
// The Wave button is looked up as the ExtAction child of Cleo's row.
Row("Cleo")!.Find("ExtAction")!.GetComponent<Button>().onClick.Invoke();

Step("Pause → Controls: the Scoreboard rebind rows");
Host.Pause(true);
Host.Frame();
Console.WriteLine(Panel().gameObject.activeSelf ? "  board still open" : "  the pause menu closed the board");
// Builds a fresh controls page (see ControlsPage) that starts out inactive.
var page = ControlsPage();
// Going from inactive to active in the hierarchy sends OnEnable to the page's components, this
// time with the Buttons tree already in place.
page.gameObject.SetActive(true);
foreach (var scheme in new[] { InputScheme.KeyboardMouse, InputScheme.Gamepad })
{
    Host.SwitchScheme(scheme);
    // includeInactive is true, so inactive buttons are listed too, and only buttons whose names
    // start with PeakScoreboard are printed.
    foreach (var button in page.GetComponentsInChildren<PauseMenuRebindButton>(true).Where(b => b.name.StartsWith("PeakScoreboard")))
    {
        var texts = button.GetComponentsInChildren<TextMeshProUGUI>(true).Select(t => t.text);
        Console.WriteLine($"  [{scheme}] {button.transform.parent!.name}/{button.name}: {string.Join(" | ", texts)}");
    }
}

Step("Controls.KeyboardHoldPath set to <Keyboard>/tab in the plug-in's config");
Host.Pause(false);
// If the plug-in already bound Controls/KeyboardHoldPath, Bind returns that same entry and the
// empty default and description are not used. Setting a different Value saves the file and raises
// SettingChanged.
plugin.Config.Bind("Controls", "KeyboardHoldPath", string.Empty, string.Empty).Value = "<Keyboard>/tab";
Host.Press("<Keyboard>/z");
Host.Frame();
Console.WriteLine(Panel().gameObject.activeSelf ? "  Z still opens the board" : "  Z no longer opens the board");
Host.Press("<Keyboard>/tab");
Host.Frame();
Console.WriteLine(Panel().gameObject.activeSelf ? "  Tab opens the board" : "  Tab does not open the board");
Host.Press("<Keyboard>/tab");
Host.Frame();
Console.WriteLine(Panel().gameObject.activeSelf ? "  Tab did not close the board" : "  Tab closes it again");

Step("The game quits: BepInEx unloads the plug-in");
// Destroy acts at once here: the manager's components get OnDisable and OnDestroy before the next
// line looks for the board.
UnityEngine.Object.Destroy(manager);
Console.WriteLine(Board() == null ? "  the board is gone" : "  the board is still there");
// Removes the temporary folder and everything written into it.
Directory.Delete(data, true);

static void Step(string title) => Console.WriteLine($"{Environment.NewLine}== {title}");

// Builds a scout's GameObject with a PhotonView whose Owner carries the actor number, nickname,
// Steam id and master flag. It also fills the Character refs that the setup lines and the loop
// read: view, stats, afflictions and a customization colour.
static Character Spawn(string name, int actor, string steamId, bool host)
{
    var gameObject = new GameObject("Character [" + name + "]", typeof(PhotonView), typeof(Character));
    var view = gameObject.GetComponent<PhotonView>();
    view.Owner = new Player { ActorNumber = actor, NickName = name, UserId = steamId, IsMasterClient = host };
    var character = gameObject.GetComponent<Character>();
    character.characterName = name;
    character.refs.view = view;
    character.refs.stats = new CharacterStats();
    character.refs.afflictions = new CharacterAfflictions();
    character.refs.customization = new CharacterCustomization { PlayerColor = new Color(0.8f, 0.6f, 0.5f) };
    return character;
}

// Returns null when there is no GUIManager or it has no child named PeakScoreboard; Find matches
// direct children only.
static Transform? Board() => GUIManager.instance == null ? null : GUIManager.instance.transform.Find("PeakScoreboard");

// Assumes the board exists and throws once Board() is null, so the final check calls Board()
// instead.
static Transform Panel() => Board()!.Find("Panel")!;

// Searches only active rows and the texts in their active parts. A row matches when any of its
// texts starts with the name.
static Transform? Row(string name) => Enumerable.Range(0, Panel().Find("Rows")!.childCount)
    .Select(i => Panel().Find("Rows")!.GetChild(i))
    .FirstOrDefault(row => row.gameObject.activeSelf && row.GetComponentsInChildren<TextMeshProUGUI>().Any(t => t.text.StartsWith(name)));

static void PrintBoard()
{
    var panel = Panel();
    if (!panel.gameObject.activeSelf)
    {
        Console.WriteLine("  (the board is closed)");
        return;
    }

    Console.WriteLine("  " + Texts(panel.Find("Subtitle")!));
    Console.WriteLine("  " + Texts(panel.Find("Header")!));
    var rows = panel.Find("Rows")!;
    for (int i = 0; i < rows.childCount; i++)
    {
        var row = rows.GetChild(i);
        if (row.gameObject.activeSelf)
        {
            // Joins the names of the row's active RawImage components with '+', and prints a row
            // with none as [circle].
            var avatar = string.Join("+", row.GetComponentsInChildren<RawImage>().Select(image => image.name));
            Console.WriteLine($"  [{(avatar.Length > 0 ? avatar : "circle")}] {Texts(row)}");
        }
    }

    Console.WriteLine("  " + Texts(panel.Find("Status")!));
}

// Collects texts only from active nodes, in hierarchy order, and joins them with ' | '.
static string Texts(Transform node) => string.Join(" | ", node.GetComponentsInChildren<TextMeshProUGUI>().Select(text => text.text));

// Builds PauseMenu/ControlsPage/Buttons with two columns, Column_KB and Column_GP. Each column
// holds one Jump rebind button made of a LocalizedText description and an InputIcon.
static PauseMenuControlsPage ControlsPage()
{
    var root = new GameObject("PauseMenu", typeof(RectTransform));
    var page = new GameObject("ControlsPage", typeof(RectTransform), typeof(PauseMenuControlsPage));
    // The page got OnEnable when it was added, before Buttons existed. Turning it off here lets
    // the SetActive(true) at the call site send a second OnEnable once the tree is built.
    page.SetActive(false);
    page.transform.SetParent(root.transform, false);
    var buttons = new GameObject("Buttons", typeof(RectTransform));
    buttons.transform.SetParent(page.transform, false);
    page.GetComponent<PauseMenuControlsPage>().controlsMenuButtonsParent = buttons.transform;
    foreach (var column in new[] { "KB", "GP" })
    {
        var parent = new GameObject("Column_" + column, typeof(RectTransform));
        parent.transform.SetParent(buttons.transform, false);
        var template = new GameObject("RebindButton_Jump_" + column, typeof(RectTransform), typeof(PauseMenuRebindButton));
        template.transform.SetParent(parent.transform, false);
        var description = new GameObject("Description", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LocalizedText));
        description.transform.SetParent(template.transform, false);
        var icon = new GameObject("Icon", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(InputIcon));
        icon.transform.SetParent(template.transform, false);
        icon.GetComponent<InputIcon>().text = icon.GetComponent<TextMeshProUGUI>();
        var label = description.GetComponent<LocalizedText>();
        label.index = "JUMP";
        label.tmp = description.GetComponent<TextMeshProUGUI>();
        var rebind = template.GetComponent<PauseMenuRebindButton>();
        rebind.inputActionName = "Jump";
        rebind.inputDescriptionText = label;
    }

    // All 14 entries read Jump, so the lookup gives Jump whichever entry is used.
    LocalizedText.mainTable["JUMP"] = Enumerable.Repeat("Jump", 14).ToList();
    return page.GetComponent<PauseMenuControlsPage>();
}
