/*
 * Keeps a text label showing the glyph for the scoreboard action's binding. Bind stores the label
 * and draws it at once, and enabling subscribes to the input handler's scheme-change event so that
 * each later change redraws through Refresh. The subscription is removed again when the component
 * is disabled or destroyed.
 */
using System;
using TMPro;
using UnityEngine;
using Zorro.ControllerSupport;
using Zorro.Core;

namespace PeakScoreboard.UI;

/// <summary>
/// Shows the glyph of the scoreboard binding for the input scheme
/// currently in use and updates it when the scheme changes.
/// </summary>
internal sealed class ScoreboardBindingGlyph : MonoBehaviour
{
    private TMP_Text? _text;
    /// <summary>
    /// Guards against adding the handler twice on repeated enables, and makes disabling remove only
    /// what was added.
    /// </summary>
    private bool _subscribed;

    internal void Bind(TMP_Text text)
    {
        _text = text;
        Refresh(InputHandler.GetCurrentUsedInputScheme());
    }

    private void OnEnable()
    {
        Subscribe();
        // Redraws on enable because the scheme may have changed while the component was disabled
        // and unsubscribed.
        Refresh(InputHandler.GetCurrentUsedInputScheme());
    }

    private void OnDisable()
        => Unsubscribe();

    private void OnDestroy()
        => Unsubscribe();

    private void Subscribe()
    {
        if (_subscribed)
        {
            return;
        }

        var handler = RetrievableResourceSingleton<InputHandler>.Instance;
        if (handler == null)
        {
            // With no input handler yet the flag stays false, so the next OnEnable tries again.
            return;
        }

        handler.InputSchemeChanged += OnInputSchemeChanged;
        _subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!_subscribed)
        {
            return;
        }

        var handler = RetrievableResourceSingleton<InputHandler>.Instance;
        if (handler != null)
        {
            handler.InputSchemeChanged -= OnInputSchemeChanged;
        }

        _subscribed = false;
    }

    private void OnInputSchemeChanged(InputScheme scheme)
        => Refresh(scheme);

    internal void Refresh(InputScheme scheme)
    {
        if (_text == null)
        {
            return;
        }

        try
        {
            var bindingPath = InputSpriteData.GetBindingPath(
                ScoreboardAction.ActionName, scheme, out _);

            var spriteData = SingletonAsset<InputSpriteData>.Instance;
            if (spriteData == null)
            {
                _text.text = FormatFallback(bindingPath);
                return;
            }

            // Gamepad uses the gamepad sprite table and every other scheme uses the keyboard one.
            // An empty tag falls back to plain text.
            var tag = scheme == InputScheme.Gamepad
                ? spriteData.GetSpriteTagFromInputPathGamepad(bindingPath)
                : spriteData.GetSpriteTagFromInputPathKeyboard(bindingPath);

            _text.text = string.IsNullOrEmpty(tag)
                ? FormatFallback(bindingPath)
                : tag;
        }
        catch (Exception)
        {
            // Any exception while resolving falls back to the text of the effective keyboard path,
            // whatever the current scheme.
            _text.text = FormatFallback(ScoreboardAction.GetEffectiveKeyboardPath());
        }
    }

    private static string FormatFallback(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "?";
        }

        var slash = path.LastIndexOf('/');
        // Keeps the part after the last slash, or the whole path when there is no slash or the
        // path ends with one. Single characters are upper-cased, so a path ending in /z shows Z,
        // while one ending in /space shows space.
        var tail = slash >= 0 && slash < path.Length - 1
            ? path[(slash + 1)..]
            : path;

        return tail.Length == 1 ? tail.ToUpperInvariant() : tail;
    }
}
