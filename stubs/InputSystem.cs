// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the game's action asset with its
// player map, actions with bindings and overrides, and presses of controls made by Host.Press.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value,
        Button,
        PassThrough
    }

    public struct InputBinding
    {
        public string path;
        public string? overridePath;
        public string groups;

        public string effectivePath => overridePath ?? path;
    }

    public sealed class InputAction
    {
        private readonly List<InputBinding> _bindings = new();
        private bool _enabled;

        internal InputAction(string name, InputActionMap map)
        {
            this.name = name;
            actionMap = map;
        }

        public string name { get; }

        public InputActionMap actionMap { get; }

        public IReadOnlyList<InputBinding> bindings => _bindings;

        public bool enabled => _enabled;

        public void Enable() => _enabled = true;

        public void Disable() => _enabled = false;

        public void AddBinding(string path, string? groups = null)
            => _bindings.Add(new InputBinding { path = path, groups = groups ?? string.Empty });

        public void ApplyBindingOverride(int bindingIndex, string path)
        {
            var binding = _bindings[bindingIndex];
            binding.overridePath = path;
            _bindings[bindingIndex] = binding;
        }

        internal void RemoveAllBindingOverrides()
        {
            for (int i = 0; i < _bindings.Count; i++)
            {
                ApplyBindingOverride(i, null!);
            }
        }

        public bool WasPressedThisFrame()
            => _enabled && _bindings.Any(binding => InputSystem.IsPressed(binding.effectivePath));
    }

    public sealed class InputActionMap
    {
        private readonly List<InputAction> _actions = new();

        internal InputActionMap(string name) => this.name = name;

        public string name { get; }

        internal IReadOnlyList<InputAction> actions => _actions;

        public bool enabled { get; private set; }

        public InputAction? FindAction(string actionName, bool throwIfNotFound = false)
            => _actions.FirstOrDefault(action => string.Equals(action.name, actionName, StringComparison.OrdinalIgnoreCase))
               ?? (throwIfNotFound ? throw new ArgumentException($"No action '{actionName}' in map '{name}'") : null);

        public InputAction AddAction(string actionName, InputActionType type = InputActionType.Value)
        {
            if (enabled)
            {
                throw new InvalidOperationException($"Cannot add action '{actionName}' to map '{name}' while it is enabled");
            }

            var action = new InputAction(actionName, this);
            _actions.Add(action);
            return action;
        }

        public void Enable()
        {
            enabled = true;
            _actions.ForEach(action => action.Enable());
        }

        public void Disable()
        {
            enabled = false;
            _actions.ForEach(action => action.Disable());
        }
    }

    public sealed class InputActionAsset
    {
        private readonly List<InputActionMap> _maps = new();

        public IReadOnlyList<InputActionMap> actionMaps => _maps;

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name);
            _maps.Add(map);
            return map;
        }

        /// <summary>
        /// Each map is asked for the whole string, so a map/action name such as Player/Jump finds
        /// nothing here, while the Input System accepts that form.
        /// </summary>
        public InputAction? FindAction(string actionName, bool throwIfNotFound = false)
            => _maps.Select(map => map.FindAction(actionName)).FirstOrDefault(action => action != null)
               ?? (throwIfNotFound ? throw new ArgumentException($"No action '{actionName}'") : null);
    }

    public static class InputSystem
    {
        internal static readonly HashSet<string> PressedThisFrame = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The game's project-wide actions: a Player map holding Jump.</summary>
        public static InputActionAsset actions { get; set; } = CreateGameActions();

        internal static bool IsPressed(string? path) => !string.IsNullOrEmpty(path) && PressedThisFrame.Contains(path!);

        private static InputActionAsset CreateGameActions()
        {
            var asset = new InputActionAsset();
            var player = asset.AddActionMap("Player");
            var jump = player.AddAction("Jump", InputActionType.Button);
            jump.AddBinding("<Keyboard>/space", groups: "Keyboard&Mouse");
            jump.AddBinding("<Gamepad>/buttonSouth", groups: "Gamepad");
            player.Enable();
            return asset;
        }
    }

    public sealed class Keyboard
    {
        /// <summary>
        /// Never null here, as if a keyboard were always attached; in the Input System it is null
        /// when no keyboard is present.
        /// </summary>
        public static Keyboard? current { get; } = new();

        public Controls.ButtonControl zKey { get; } = new("<Keyboard>/z");
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class ButtonControl
    {
        private readonly string _path;

        internal ButtonControl(string path) => _path = path;

        public bool wasPressedThisFrame => InputSystem.IsPressed(_path);
    }
}
