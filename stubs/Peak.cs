// Stand-in for PEAK, the game (Assembly-CSharp, Zorro.Core, Zorro.ControllerSupport): plain holders of
// the fields that the plug-in reads, plus the few game behaviours that its jobs run through.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.ControllerSupport;

public class Character : MonoBehaviourPun
{
    public static Character? localCharacter;
    public static List<Character> AllCharacters = new();

    public CharacterData data = new();
    public CharacterRefs refs = new();
    public string? characterName;
    public bool warping;
    public bool isBot;
    public bool isZombie;

    public bool IsGhost { get; set; }

    public bool IsLocal { get; set; }

    public Vector3 Center { get; set; }

    public float GetMaxStamina()
        => Mathf.Max(0f, 1f - (refs.afflictions?.currentStatuses.Sum() ?? 0f));

    public void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int segment)
    {
        data.dead = false;
        data.passedOut = false;
        data.fullyPassedOut = false;
        IsGhost = false;
        Center = position;
        if (applyStatus && refs.afflictions != null)
        {
            refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Curse, 0.05f);
            refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.3f);
        }
    }

    private void Awake() => AllCharacters.Add(this);

    private void OnDestroy() => AllCharacters.Remove(this);

    public class CharacterRefs
    {
        public PhotonView? view;
        public CharacterCustomization? customization;
        public CharacterStats? stats;
        public CharacterAfflictions? afflictions;
    }
}

public class CharacterData
{
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public float currentStamina = 1f;
    public float extraStamina;
    public float petrifyAmount;
}

public class CharacterCustomization
{
    public Color PlayerColor { get; set; }
}

public class CharacterStats
{
    public static float unitsToMeters = 0.5f;

    public float heightInMeters;
    public List<EndScreen.TimelineInfo> timelineInfo = new();
}

public class EndScreen
{
    public struct TimelineInfo
    {
        public bool died;
    }
}

public class CharacterAfflictions
{
    public enum STATUSTYPE
    {
        Injury,
        Hunger,
        Cold,
        Poison,
        Crab,
        Curse,
        Drowsy,
        Weight,
        Hot,
        Thorns,
        Spores,
        Web,
        CarryFatigue,
        Petrify,
        Boiling
    }

    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];

    public float GetCurrentStatus(STATUSTYPE type) => currentStatuses[(int)type];

    public void SetStatus(STATUSTYPE type, float amount) => currentStatuses[(int)type] = Mathf.Clamp01(amount);

    public void AddStatus(STATUSTYPE type, float amount) => SetStatus(type, GetCurrentStatus(type) + amount);
}

public static class PlayerHandler
{
    public static bool Exists { get; set; }

    public static List<Character> GetAllPlayerCharacters() => Character.AllCharacters.ToList();
}

public class RunManager
{
    public static RunManager? Instance { get; set; }

    public Guid RunId { get; set; } = Guid.NewGuid();
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance = null!;

    public StaminaBar? bar;
    public bool wheelActive;

    public static bool InPauseMenu { get; set; }

    public bool windowBlockingInput
        => Resources.FindObjectsOfTypeAll<MenuWindow>().Any(window => window.isOpen && window.blocksPlayerInput);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => instance = this;
}

public abstract class MenuWindow : MonoBehaviour
{
    public bool isOpen { get; private set; }

    public virtual bool closeOnPause => false;

    public virtual bool closeOnUICancel => false;

    public virtual bool blocksPlayerInput => false;

    public virtual bool showCursorWhileOpen => false;

    public void Open() => isOpen = true;

    public void Close() => isOpen = false;
}

public class StaminaBar
{
    public BarAffliction[]? afflictions;
    public BarAffliction? petrifyAffliction;
}

public class BarAffliction
{
    public Image? icon;
    public CharacterAfflictions.STATUSTYPE afflictionType;
}

public static class CharacterInput
{
    /// <summary>Loads the player's saved rebindings into the game's actions.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Init() => Rebinding.LoadRebindingsFromFile();
}

public static class Rebinding
{
    private static string FilePath => Path.Combine(Application.persistentDataPath, "rebindings.txt");

    public static void SaveRebindingsToFile()
    {
        var lines = new List<string>();
        foreach (var map in InputSystem.actions.actionMaps)
        {
            foreach (var action in map.actions)
            {
                for (int i = 0; i < action.bindings.Count; i++)
                {
                    if (action.bindings[i].overridePath != null)
                    {
                        lines.Add($"{map.name}/{action.name}/{i}={action.bindings[i].overridePath}");
                    }
                }
            }
        }

        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllLines(FilePath, lines);
    }

    internal static void LoadRebindingsFromFile()
    {
        foreach (var map in InputSystem.actions.actionMaps)
        {
            foreach (var action in map.actions)
            {
                action.RemoveAllBindingOverrides();
            }
        }

        if (!File.Exists(FilePath))
        {
            return;
        }

        foreach (var line in File.ReadAllLines(FilePath))
        {
            int equals = line.IndexOf('=');
            var key = line.Substring(0, equals).Split('/');
            var action = InputSystem.actions.actionMaps.FirstOrDefault(map => map.name == key[0])?.FindAction(key[1]);
            int index = int.Parse(key[2]);
            if (action != null && index < action.bindings.Count)
            {
                action.ApplyBindingOverride(index, line.Substring(equals + 1));
            }
        }
    }
}

public class PauseMenuControlsPage : MonoBehaviour
{
    public Transform? controlsMenuButtonsParent;
    private bool initializedButtons;

    private void OnEnable() => InitButtons();

    /// <summary>Sets up each rebind button once: its action and its label from the localization table.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitButtons()
    {
        if (initializedButtons || controlsMenuButtonsParent == null)
        {
            return;
        }

        foreach (var button in controlsMenuButtonsParent.GetComponentsInChildren<PauseMenuRebindButton>(true))
        {
            button.inputAction = InputSystem.actions.FindAction(button.inputActionName);
            var label = button.inputDescriptionText;
            if (label?.tmp != null && LocalizedText.mainTable.TryGetValue(label.index, out var translations))
            {
                label.tmp.text = translations[0];
            }
        }

        initializedButtons = true;
    }
}

public class PauseMenuRebindButton : MonoBehaviour
{
    public string inputActionName = string.Empty;
    public InputAction? inputAction;
    public LocalizedText? inputDescriptionText;
}

public class LocalizedText : MonoBehaviour
{
    public static Dictionary<string, List<string>> mainTable = new();

    public string index = string.Empty;
    public bool autoSet = true;
    public TMP_Text? tmp;
}

public class InputIcon : MonoBehaviour
{
    public TMP_Text? text;
}

public class FontFallbackSwapper
{
    public static FontFallbackSwapper? instance;

    public TMP_FontAsset? mainBaseFont;
}

public class Customization
{
    public CustomizationOption[] eyes = Array.Empty<CustomizationOption>();
    public CustomizationOption[] mouths = Array.Empty<CustomizationOption>();
    public CustomizationOption[] accessories = Array.Empty<CustomizationOption>();
}

public class CustomizationOption
{
    public bool isBlank;
    public bool isThirdEye;
    public Texture? texture;
}

public class CharacterCustomizationData
{
    public int currentEyes;
    public int currentMouth;
    public int currentAccessory;
}

public class PersistentPlayerData
{
    public CharacterCustomizationData customizationData = new();
}

public class PersistentPlayerDataService
{
    private readonly Dictionary<Player, PersistentPlayerData> _data = new();

    public PersistentPlayerData GetPlayerData(Player player)
        => _data.TryGetValue(player, out var data) ? data : _data[player] = new PersistentPlayerData();
}

public static class GameHandler
{
    internal static readonly List<object> Services = new();

    public static T? GetService<T>() where T : class => Services.OfType<T>().FirstOrDefault();
}

public static class SteamManager
{
    public static bool Initialized { get; set; }
}

public class InputSpriteData
{
    public static string GetBindingPath(string inputActionName, InputScheme scheme, out int bindingIndex)
    {
        string group = scheme == InputScheme.Gamepad ? "Gamepad" : "Keyboard&Mouse";
        var action = InputSystem.actions.FindAction(inputActionName);
        for (bindingIndex = 0; action != null && bindingIndex < action.bindings.Count; bindingIndex++)
        {
            if (action.bindings[bindingIndex].groups.Contains(group))
            {
                return action.bindings[bindingIndex].effectivePath;
            }
        }

        bindingIndex = -1;
        return string.Empty;
    }

    public string GetSpriteTagFromInputPathKeyboard(string path) => SpriteTag("Keyboard", path);

    public string GetSpriteTagFromInputPathGamepad(string path) => SpriteTag("Gamepad", path);

    private static string SpriteTag(string asset, string path)
        => string.IsNullOrEmpty(path) ? string.Empty : $"<sprite=\"{asset}\" name=\"{path.Substring(path.LastIndexOf('/') + 1)}\">";
}

namespace Zorro.Core
{
    public static class Singleton<T> where T : class
    {
        public static T? Instance { get; set; }
    }

    public static class RetrievableResourceSingleton<T> where T : class
    {
        public static T? Instance { get; set; }
    }

    public static class SingletonAsset<T> where T : class
    {
        public static T? Instance { get; set; }
    }
}

namespace Zorro.ControllerSupport
{
    public enum InputScheme
    {
        KeyboardMouse,
        Gamepad
    }

    public class InputHandler
    {
        internal static InputScheme Current;

        public event Action<InputScheme>? InputSchemeChanged;

        public static InputScheme GetCurrentUsedInputScheme() => Current;

        internal void RaiseSchemeChanged(InputScheme scheme) => InputSchemeChanged?.Invoke(scheme);
    }
}
