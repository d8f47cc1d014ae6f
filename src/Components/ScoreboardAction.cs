/*
 * Creates or adopts a button InputAction named Scoreboard in the global InputSystem.actions asset,
 * binds it from the keyboard and controller config paths, and adds a localization row so the
 * rebind menu can label it. Initialize hooks config changes and tries an early registration.
 * OnGameBindingsLoaded marks the game's bindings as loaded, registers, and copies the live
 * effective paths back into config. Later config edits reapply per-group overrides and save them
 * through Rebinding. The static flags carry this state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine.InputSystem;

namespace PeakScoreboard;

/// <summary>
/// Registers the game's InputActionAsset action "Scoreboard" (default &lt;Keyboard&gt;/z)
/// plus localization so the pause-menu rebind UI can use it.
/// </summary>
internal static class ScoreboardAction
{
    public const string ActionName = "Scoreboard";
    public const string LocalizationId = "SCOREBOARD";
    public const string DisplayLabel = ActionName;

    private static ManualLogSource? _logger;
    private static ModConfig? _config;
    private static InputAction? _action;
    private static bool _registered;
    private static bool _listeningForConfigChanges;
    /// <summary>
    /// Gates both reapplying on config change and saving, so edits made before the game loads its
    /// bindings are neither pushed to the action nor written.
    /// </summary>
    private static bool _gameBindingsLoaded;
    /// <summary>
    /// True only while SyncConfigFromLiveBindings writes config, so its own writes do not trigger
    /// OnControlPathChanged.
    /// </summary>
    private static bool _suppressConfigApply;

    public static InputAction? Action => _action;

    public static void Initialize(ManualLogSource logger, ModConfig config)
    {
        _logger = logger;
        _config = config;
        HookConfigChanges();
        EnsureRegistered();
    }

    public static void OnGameBindingsLoaded()
    {
        _gameBindingsLoaded = true;
        EnsureRegistered();
        SyncConfigFromLiveBindings();
    }

    public static bool EnsureRegistered()
    {
        // Registration runs again if the cached action has lost its action map.
        if (_registered && _action != null && _action.actionMap != null)
        {
            return true;
        }

        var asset = InputSystem.actions;
        if (asset == null)
        {
            return false;
        }

        // An action already present in the asset is adopted as is, and its bindings are left
        // untouched.
        var existing = asset.FindAction(ActionName, throwIfNotFound: false);
        if (existing != null)
        {
            _action = existing;
            _registered = true;
            EnsureLocalizationEntry();
            return true;
        }

        // The host is the first map that holds a Jump action, else the first map of any kind.
        var host = asset.actionMaps.FirstOrDefault(candidate => candidate.FindAction("Jump", throwIfNotFound: false) != null)
                   ?? asset.actionMaps.FirstOrDefault();
        if (host == null)
        {
            _logger?.LogWarning("Could not find an InputActionMap to host the Scoreboard action.");
            return false;
        }

        try
        {
            // The Input System does not allow adding actions to an enabled map, so the map is
            // disabled around AddAction. Afterwards it is re-enabled; if it was already off, only
            // the new action is enabled.
            bool wasEnabled = host.enabled;
            if (wasEnabled)
            {
                host.Disable();
            }

            string keyboardPath = NormalizePath(_config?.KeyboardHoldPath.Value, string.Empty);
            string gamepadPath = NormalizePath(_config?.ControllerHoldPath.Value, string.Empty);

            var action = host.AddAction(ActionName, InputActionType.Button);
            if (keyboardPath.Length > 0)
            {
                action.AddBinding(keyboardPath, groups: "Keyboard&Mouse");
            }

            if (gamepadPath.Length > 0)
            {
                action.AddBinding(gamepadPath, groups: "Gamepad");
            }

            // With both config paths blank, the action falls back to <Keyboard>/z, so it is never
            // left unbound at registration.
            if (action.bindings.Count == 0)
            {
                action.AddBinding("<Keyboard>/z", groups: "Keyboard&Mouse");
                _logger?.LogWarning("Both scoreboard bindings were empty; fell back to <Keyboard>/z.");
            }

            _action = action;

            if (wasEnabled)
            {
                host.Enable();
            }
            else
            {
                action.Enable();
            }

            EnsureLocalizationEntry();
            _registered = true;
            _logger?.LogInfo($"Registered InputAction '{ActionName}' (default {DescribeBinding(keyboardPath, gamepadPath)}).");
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Failed to register Scoreboard input action: {ex}");
            return false;
        }
    }

    /// <summary>
    /// If registration fails, reads the Z key straight from Keyboard.current; with no keyboard
    /// present it returns false.
    /// </summary>
    public static bool WasPressedThisFrame()
    {
        EnsureRegistered();
        if (_action != null)
        {
            return _action.WasPressedThisFrame();
        }

        var keyboard = Keyboard.current;
        return keyboard != null && keyboard.zKey.wasPressedThisFrame;
    }

    /// <summary>
    /// Does nothing before Initialize supplies config or while registration fails. For each group,
    /// the first matching binding is overridden, or a binding is added if the group has none. A
    /// blank path overrides with an empty string to clear that group.
    /// </summary>
    public static void ApplyConfiguredBindings(bool save)
    {
        if (_config == null || !EnsureRegistered() || _action == null)
        {
            return;
        }

        try
        {
            string keyboard = NormalizePath(_config.KeyboardHoldPath.Value, string.Empty);
            string gamepad = NormalizePath(_config.ControllerHoldPath.Value, string.Empty);

            ApplyOrClearGroupBinding("Keyboard&Mouse", keyboard);
            ApplyOrClearGroupBinding("Gamepad", gamepad);

            // Saving to file is skipped until the game's bindings have loaded, even when save is
            // true.
            if (save && _gameBindingsLoaded)
            {
                Rebinding.SaveRebindingsToFile();
            }

            _logger?.LogInfo($"Scoreboard toggle binding set from config to {DescribeBinding(keyboard, gamepad)}.");
        }
        catch (Exception ex)
        {
            _logger?.LogWarning($"Failed to apply scoreboard binding from config: {ex.Message}");
        }
    }

    public static string GetEffectiveKeyboardPath()
    {
        EnsureRegistered();
        return GetEffectivePathForGroup("Keyboard&Mouse");
    }

    public static string GetEffectiveGamepadPath()
    {
        EnsureRegistered();
        return GetEffectivePathForGroup("Gamepad");
    }

    private static void SyncConfigFromLiveBindings()
    {
        if (_config == null || _action == null)
        {
            return;
        }

        try
        {
            string keyboard = GetEffectivePathForGroup("Keyboard&Mouse");
            string gamepad = GetEffectivePathForGroup("Gamepad");

            // Set before writing config so the SettingChanged handler ignores these writes; the
            // finally block clears it even on error. Empty live paths never overwrite config.
            _suppressConfigApply = true;

            if (!string.IsNullOrEmpty(keyboard) && _config.KeyboardHoldPath.Value != keyboard)
            {
                _config.KeyboardHoldPath.Value = keyboard;
            }

            if (!string.IsNullOrEmpty(gamepad) && _config.ControllerHoldPath.Value != gamepad)
            {
                _config.ControllerHoldPath.Value = gamepad;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning($"Failed to sync config from live scoreboard bindings: {ex.Message}");
        }
        finally
        {
            _suppressConfigApply = false;
        }
    }

    /// <summary>
    /// Returns the effective path, meaning the override if one is set, of the first binding whose
    /// groups string contains the group. Contains is a substring test, so a list such as
    /// "Keyboard&amp;Mouse;Other" also matches.
    /// </summary>
    private static string GetEffectivePathForGroup(string group)
    {
        if (_action == null)
        {
            return string.Empty;
        }

        for (int i = 0; i < _action.bindings.Count; i++)
        {
            var binding = _action.bindings[i];
            if (string.IsNullOrEmpty(binding.groups) || !binding.groups.Contains(group))
            {
                continue;
            }

            return binding.effectivePath ?? string.Empty;
        }

        return string.Empty;
    }

    private static void ApplyOrClearGroupBinding(string group, string path)
    {
        if (_action == null)
        {
            return;
        }

        int index = FindBindingIndex(group);
        if (index < 0)
        {
            if (path.Length == 0)
            {
                return;
            }

            _action.AddBinding(path, groups: group);
            return;
        }

        if (path.Length == 0)
        {
            _action.ApplyBindingOverride(index, string.Empty);
            return;
        }

        _action.ApplyBindingOverride(index, path);
    }

    /// <summary>
    /// Uses the same substring match as GetEffectivePathForGroup and returns -1 when no binding
    /// belongs to the group.
    /// </summary>
    private static int FindBindingIndex(string group)
    {
        if (_action == null)
        {
            return -1;
        }

        for (int i = 0; i < _action.bindings.Count; i++)
        {
            var binding = _action.bindings[i];
            if (string.IsNullOrEmpty(binding.groups) || !binding.groups.Contains(group))
            {
                continue;
            }

            return i;
        }

        return -1;
    }

    private static void HookConfigChanges()
    {
        // Subscribes only once, so repeated Initialize calls do not stack handlers.
        if (_listeningForConfigChanges || _config == null)
        {
            return;
        }

        _config.KeyboardHoldPath.SettingChanged += OnControlPathChanged;
        _config.ControllerHoldPath.SettingChanged += OnControlPathChanged;
        _listeningForConfigChanges = true;
    }

    private static void OnControlPathChanged(object? sender, EventArgs e)
    {
        if (_suppressConfigApply || !_gameBindingsLoaded)
        {
            return;
        }

        ApplyConfiguredBindings(save: true);
    }

    /// <summary>
    /// Trims the value; null or whitespace-only input yields the fallback, which every caller
    /// passes as an empty string.
    /// </summary>
    private static string NormalizePath(string? value, string fallback)
    {
        string trimmed = value?.Trim() ?? string.Empty;
        return trimmed.Length > 0 ? trimmed : fallback;
    }

    /// <summary>
    /// For example, ("&lt;Keyboard&gt;/z", "") gives "&lt;Keyboard&gt;/z / (controller off)".
    /// </summary>
    private static string DescribeBinding(string keyboardPath, string controllerPath)
    {
        string keyboard = keyboardPath.Length > 0 ? keyboardPath : "(keyboard off)";
        string controller = controllerPath.Length > 0 ? controllerPath : "(controller off)";
        return $"{keyboard} / {controller}";
    }

    /// <summary>
    /// Leaves an existing SCOREBOARD key alone; otherwise stores 14 copies of DisplayLabel.
    /// Failures are logged as warnings.
    /// </summary>
    private static void EnsureLocalizationEntry()
    {
        try
        {
            var table = LocalizedText.mainTable;
            if (table.ContainsKey(LocalizationId))
            {
                return;
            }

            var translations = new List<string>(14);
            for (int i = 0; i < 14; i++)
            {
                translations.Add(DisplayLabel);
            }

            table[LocalizationId] = translations;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning($"Could not register Scoreboard localization entry: {ex.Message}");
        }
    }

}
