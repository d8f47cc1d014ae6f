/*
 * Harmony patches that tie the scoreboard to the game's UI and input startup. After
 * GUIManager.Start the plugin attaches its overlay. Around CharacterInput.Init the Scoreboard
 * action is registered before the call, and the loaded bindings are synced after it.
 * RebindControlsPatch is installed by hand and clones an existing rebind button into the keyboard
 * and gamepad columns, pointing each clone at the Scoreboard action. Clone names share a fixed
 * prefix, which is how later calls find, skip or delete earlier injections.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using PeakScoreboard.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.ControllerSupport;

namespace PeakScoreboard;

/// <summary>
/// Attach the overlay once the game's UI tree is guaranteed to exist.
/// </summary>
[HarmonyPatch(typeof(GUIManager), "Start")]
internal static class GuiManagerAttachPatch
{
    /// <summary>
    /// Runs after GUIManager.Start; Instance is null once the plugin has been destroyed, and then
    /// nothing happens.
    /// </summary>
    private static void Postfix()
    {
        Plugin.Instance?.AttachUi();
    }
}

[HarmonyPatch(typeof(CharacterInput), nameof(CharacterInput.Init))]
internal static class CharacterInputInitPatch
{
    private static void Prefix()
    {
        ScoreboardAction.EnsureRegistered();
    }

    /// <summary>
    /// Marks the game's bindings as loaded, which enables config write-back and saving in
    /// ScoreboardAction.
    /// </summary>
    private static void Postfix()
    {
        ScoreboardAction.OnGameBindingsLoaded();
    }
}

internal static class RebindControlsPatch
{
    private const string InjectedObjectName = "PeakScoreboard_RebindButton";
    private const string InjectedKeyboardName = InjectedObjectName + "_KB";
    private const string InjectedGamepadName = InjectedObjectName + "_GP";

    private static ManualLogSource? _logger;
    private static bool _patched;

    /// <summary>
    /// The logger is updated on every call, but the patch is applied at most once per process,
    /// guarded by _patched. If InitButtons is not found, a warning is logged and nothing is
    /// patched.
    /// </summary>
    public static void Install(Harmony harmony, ManualLogSource logger)
    {
        _logger = logger;

        if (_patched)
        {
            return;
        }

        var target = AccessTools.Method(typeof(PauseMenuControlsPage), "InitButtons");
        if (target == null)
        {
            logger.LogWarning("PauseMenuControlsPage.InitButtons not found; Scoreboard will not appear in Rebind controls.");
            return;
        }

        harmony.Patch(target, prefix: new HarmonyMethod(typeof(RebindControlsPatch), nameof(InitButtonsPrefix)));
        _patched = true;
    }

    /// <summary>
    /// Runs before each InitButtons call. Exceptions are caught and logged so a failed injection
    /// does not propagate into the game's menu setup.
    /// </summary>
    private static void InitButtonsPrefix(PauseMenuControlsPage __instance)
    {
        try
        {
            ScoreboardAction.EnsureRegistered();
            EnsureButtons(__instance);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning($"Failed to inject Scoreboard rebind control: {ex}");
        }
    }

    private static void EnsureButtons(PauseMenuControlsPage page)
    {
        var root = page.controlsMenuButtonsParent;
        if (root == null)
        {
            return;
        }

        // Inactive children are included, so templates in a hidden column are still found.
        var existing = root.GetComponentsInChildren<PauseMenuRebindButton>(true);
        if (existing.Length == 0)
        {
            _logger?.LogWarning("No PauseMenuRebindButton template found to clone for Scoreboard.");
            return;
        }

        var keyboardTemplate = FindTemplate(existing, preferKeyboard: true);
        var gamepadTemplate = FindTemplate(existing, preferKeyboard: false);
        // Cleanup runs before cloning, so stray clones are gone before EnsureClone checks for its
        // own names.
        DestroyLegacyMisplacedClone(
            root,
            keyboardTemplate?.transform.parent,
            gamepadTemplate?.transform.parent);

        bool injected = false;

        if (keyboardTemplate != null)
        {
            injected |= EnsureClone(keyboardTemplate, InjectedKeyboardName);
        }

        // A gamepad clone is made only when its template sits under a different parent than the
        // keyboard template, or when no keyboard template exists. When both templates share a
        // parent, only the keyboard clone is made.
        if (gamepadTemplate != null &&
            keyboardTemplate != null &&
            gamepadTemplate.transform.parent != keyboardTemplate.transform.parent)
        {
            injected |= EnsureClone(gamepadTemplate, InjectedGamepadName);
        }
        else if (keyboardTemplate == null && gamepadTemplate != null)
        {
            injected |= EnsureClone(gamepadTemplate, InjectedGamepadName);
        }

        if (!injected)
        {
            return;
        }

        // When anything was cloned, the page's private initializedButtons field is set to false;
        // the field is found by name, and this step is skipped if the field is absent.
        var field = AccessTools.Field(typeof(PauseMenuControlsPage), "initializedButtons");
        field?.SetValue(page, false);

        if (root is RectTransform rootRect)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(rootRect);
        }

        _logger?.LogInfo("Added Scoreboard to Rebind controls.");
    }

    /// <summary>
    /// Destroys any injected button whose parent is neither column parent, or whose name is not one
    /// of the two column names; a clone named with the bare prefix is an example. DestroyImmediate
    /// removes it at once, so the later lookups no longer see it.
    /// </summary>
    private static void DestroyLegacyMisplacedClone(Transform root, Transform? keyboardParent, Transform? gamepadParent)
    {
        var buttons = root.GetComponentsInChildren<PauseMenuRebindButton>(true);
        foreach (var button in buttons)
        {
            if (button == null)
            {
                continue;
            }

            var name = button.gameObject.name;
            bool isInjected = name == InjectedObjectName || name.StartsWith(InjectedObjectName, StringComparison.Ordinal);
            if (!isInjected)
            {
                continue;
            }

            // Drop anything outside the two column wrappers.
            var parent = button.transform.parent;
            bool inColumnWrapper = parent != null &&
                                   (parent == keyboardParent || parent == gamepadParent) &&
                                   (name == InjectedKeyboardName || name == InjectedGamepadName);
            if (!inColumnWrapper)
            {
                UnityEngine.Object.DestroyImmediate(button.gameObject);
            }
        }
    }

    /// <summary>
    /// The first pass returns the first eligible button whose name marks the wanted column.
    /// Eligible means not the Pause action and not an injected clone. The second pass takes the
    /// first eligible button active in the hierarchy. The last resort is the first eligible button
    /// seen. Returns null if no button is eligible.
    /// </summary>
    private static PauseMenuRebindButton? FindTemplate(PauseMenuRebindButton[] templates, bool preferKeyboard)
    {
        PauseMenuRebindButton? fallback = null;

        foreach (var candidate in templates)
        {
            if (candidate == null || string.Equals(candidate.inputActionName, "Pause", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var name = candidate.gameObject.name;
            if (name.StartsWith(InjectedObjectName, StringComparison.Ordinal))
            {
                continue;
            }

            if (fallback == null)
            {
                fallback = candidate;
            }

            // Case-insensitive substring checks anywhere in the name: KB or Keyboard marks
            // keyboard; GP, Gamepad or Controller marks gamepad. A name can count as both.
            bool isKeyboard = name.IndexOf("KB", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              name.IndexOf("Keyboard", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isGamepad = name.IndexOf("GP", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("Gamepad", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("Controller", StringComparison.OrdinalIgnoreCase) >= 0;

            if (preferKeyboard && isKeyboard)
            {
                return candidate;
            }

            if (!preferKeyboard && isGamepad)
            {
                return candidate;
            }
        }

        foreach (var candidate in templates)
        {
            if (candidate == null || string.Equals(candidate.inputActionName, "Pause", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var name = candidate.gameObject.name;
            if (name.StartsWith(InjectedObjectName, StringComparison.Ordinal))
            {
                continue;
            }

            if (candidate.gameObject.activeInHierarchy)
            {
                return candidate;
            }
        }

        return fallback;
    }

    private static bool EnsureClone(PauseMenuRebindButton template, string objectName)
    {
        var parent = template.transform.parent;
        if (parent == null)
        {
            return false;
        }

        // A child already carrying the target name makes this a no-op returning false, so repeated
        // InitButtons calls do not stack clones.
        var existing = parent.Find(objectName);
        if (existing != null)
        {
            return false;
        }

        // The clone copies the template's active state and RectTransform values and is placed as
        // the last sibling.
        var clone = UnityEngine.Object.Instantiate(template.gameObject, parent);
        clone.name = objectName;
        clone.SetActive(template.gameObject.activeSelf);
        clone.transform.SetAsLastSibling();

        if (clone.transform is RectTransform cloneRect && template.transform is RectTransform templateRect)
        {
            clone.transform.localScale = templateRect.localScale;
            cloneRect.anchorMin = templateRect.anchorMin;
            cloneRect.anchorMax = templateRect.anchorMax;
            cloneRect.pivot = templateRect.pivot;
            cloneRect.sizeDelta = templateRect.sizeDelta;
            cloneRect.anchoredPosition = templateRect.anchoredPosition;
        }

        var rebind = clone.GetComponent<PauseMenuRebindButton>();
        rebind.inputActionName = ScoreboardAction.ActionName;

        // The private inputAction field is set by reflection to the Scoreboard action; it is null
        // if registration has not succeeded.
        var actionField = AccessTools.Field(typeof(PauseMenuRebindButton), "inputAction");
        actionField?.SetValue(rebind, ScoreboardAction.Action);

        // With a description component, its localization index becomes SCOREBOARD, autoSet is
        // turned off, and the text is set directly. Without one, the clone's first
        // TextMeshProUGUI, inactive ones included, gets the label.
        if (rebind.inputDescriptionText != null)
        {
            rebind.inputDescriptionText.index = ScoreboardAction.LocalizationId;
            rebind.inputDescriptionText.autoSet = false;

            if (rebind.inputDescriptionText.tmp != null)
            {
                rebind.inputDescriptionText.tmp.text = ScoreboardAction.DisplayLabel;
            }
        }
        else
        {
            var label = clone.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null)
            {
                label.text = ScoreboardAction.DisplayLabel;
            }
        }

        ReplaceBindingGlyphs(clone);

        var layout = parent.GetComponent<LayoutGroup>();
        if (layout != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(parent as RectTransform);
        }

        return true;
    }

    private static void ReplaceBindingGlyphs(GameObject clone)
    {
        // Each InputIcon copied from the template is destroyed. Its text, taken from the icon's
        // own field or else a TMP_Text on the same object, gets a ScoreboardBindingGlyph, reused
        // if already present, which is bound and refreshed for the current input scheme. Destroy
        // is deferred to the end of the frame, unlike DestroyImmediate above.
        var iconComponents = clone.GetComponentsInChildren<InputIcon>(true);
        foreach (var icon in iconComponents)
        {
            if (icon == null)
            {
                continue;
            }

            var tmp = icon.text;
            if (tmp == null)
            {
                tmp = icon.GetComponent<TMP_Text>();
            }

            UnityEngine.Object.Destroy(icon);

            if (tmp == null)
            {
                continue;
            }

            var glyph = tmp.gameObject.GetComponent<ScoreboardBindingGlyph>() ?? tmp.gameObject.AddComponent<ScoreboardBindingGlyph>();
            glyph.Bind(tmp);
            glyph.Refresh(InputHandler.GetCurrentUsedInputScheme());
        }
    }
}
