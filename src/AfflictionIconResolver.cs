/*
 * Resolves an icon sprite and a tint for each affliction status type, keeping both in static
 * dictionaries shared by all callers. Every public read goes through EnsureCache. At most once per
 * second of unscaled time, it scans all loaded sprites for names that match a status. It then
 * reads the HUD stamina bar's affliction entries to fill sprites still missing and to record their
 * icon colors. The name scan runs first, so a name-matched sprite is kept even when the stamina
 * bar offers one; colors missing from the cache come from a fixed table.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PeakScoreboard;

/// <summary>
/// Pulls each affliction's real HUD icon + color from the live StaminaBar (BarAffliction entries),
/// falling back to name-matched status sprites and curated tints when bars are not built yet.
/// </summary>
internal static class AfflictionIconResolver
{
    /// <summary>
    /// Once at least this many statuses have a sprite, EnsureCache stops scanning, so the colors
    /// held at that moment stay as they are.
    /// </summary>
    private const int FullCachedIconCount = 8;

    private static readonly Dictionary<CharacterAfflictions.STATUSTYPE, Sprite> Sprites = new();
    private static readonly Dictionary<CharacterAfflictions.STATUSTYPE, Color> Colors = new();

    /// <summary>
    /// Unscaled time before which another cache attempt is skipped; using unscaled time means
    /// pausing or slowing the time scale does not stall retries.
    /// </summary>
    private static float _nextRetryAt;

    public static void EnsureCache()
    {
        if (Sprites.Count >= FullCachedIconCount)
        {
            return;
        }

        if (Time.unscaledTime < _nextRetryAt)
        {
            return;
        }

        // Set before scanning so a pass that finds nothing still waits a full second, e.g. an
        // attempt at 10.2 s blocks retries until 11.2 s.
        _nextRetryAt = Time.unscaledTime + 1f;
        TryCacheFromStatusSprites();
        TryCacheFromStaminaBar();
    }

    public static bool TryGet(CharacterAfflictions.STATUSTYPE type, out Sprite sprite, out Color color)
    {
        EnsureCache();

        // The color is filled even when no sprite is found, so a caller gets a usable tint
        // alongside a false result.
        color = GetColor(type);
        if (Sprites.TryGetValue(type, out sprite) && sprite != null)
        {
            return true;
        }

        sprite = null!;
        return false;
    }

    public static Color GetColor(CharacterAfflictions.STATUSTYPE type)
    {
        EnsureCache();
        return Colors.TryGetValue(type, out Color color) ? color : FallbackColor(type);
    }

    /// <summary>
    /// Returns the enum member name unchanged, e.g. CarryFatigue with no spacing.
    /// </summary>
    public static string DisplayName(CharacterAfflictions.STATUSTYPE type)
    {
        return type.ToString();
    }

    /// <summary>
    /// Skips types that already hold a sprite; if the sprite query throws, this pass ends and the
    /// next retry tries again.
    /// </summary>
    private static void TryCacheFromStatusSprites()
    {
        Sprite[] all;
        try
        {
            all = Resources.FindObjectsOfTypeAll<Sprite>();
        }
        catch
        {
            return;
        }

        foreach (CharacterAfflictions.STATUSTYPE type in Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)))
        {
            if (Sprites.ContainsKey(type))
            {
                continue;
            }

            Sprite? match = FindStatusSprite(all, type);
            if (match != null)
            {
                Sprites[type] = match;
            }
        }
    }

    /// <summary>
    /// Exact names are tried first in candidate order, all ignoring case; for Cold these are
    /// "Status_Cold", "Status Cold", "StatusCold", then "Cold_Status". Only if none exists does it
    /// take the first sprite whose name merely contains both "Status" and the type name. Returns
    /// null when neither pass matches.
    /// </summary>
    private static Sprite? FindStatusSprite(Sprite[] all, CharacterAfflictions.STATUSTYPE type)
    {
        string typeName = type.ToString();
        string[] candidates =
        {
            "Status_" + typeName,
            "Status " + typeName,
            "Status" + typeName,
            typeName + "_Status"
        };

        foreach (string candidate in candidates)
        {
            foreach (Sprite sprite in all)
            {
                if (sprite != null && sprite.name.Equals(candidate, StringComparison.OrdinalIgnoreCase))
                {
                    return sprite;
                }
            }
        }

        foreach (Sprite sprite in all)
        {
            if (sprite == null)
            {
                continue;
            }

            string name = sprite.name;
            if (name.IndexOf("Status", StringComparison.OrdinalIgnoreCase) < 0 ||
                name.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            return sprite;
        }

        return null;
    }

    private static void TryCacheFromStaminaBar()
    {
        GUIManager manager = GUIManager.instance;
        StaminaBar? bar = manager != null ? manager.bar : null;
        if (bar == null)
        {
            return;
        }

        // Each entry's color overwrites any earlier one on every pass, while its sprite is stored
        // only for a type that has none yet.
        if (bar.afflictions != null)
        {
            foreach (BarAffliction? entry in bar.afflictions)
            {
                if (entry == null || entry.icon == null)
                {
                    continue;
                }

                Colors[entry.afflictionType] = entry.icon.color;
                if (!Sprites.ContainsKey(entry.afflictionType) && entry.icon.sprite != null)
                {
                    Sprites[entry.afflictionType] = entry.icon.sprite;
                }
            }
        }

        // The petrify entry is held apart from the afflictions list, so it is read on its own and
        // stored under the Petrify type.
        if (bar.petrifyAffliction != null && bar.petrifyAffliction.icon != null)
        {
            Colors[CharacterAfflictions.STATUSTYPE.Petrify] = bar.petrifyAffliction.icon.color;
            if (!Sprites.ContainsKey(CharacterAfflictions.STATUSTYPE.Petrify) && bar.petrifyAffliction.icon.sprite != null)
            {
                Sprites[CharacterAfflictions.STATUSTYPE.Petrify] = bar.petrifyAffliction.icon.sprite;
            }
        }
    }

    /// <summary>Non-zero tints per status matching the in-game HUD ribbons.</summary>
    private static Color FallbackColor(CharacterAfflictions.STATUSTYPE type)
    {
        // Reached only when no color was cached from the stamina bar; any type not listed here
        // gets white.
        return type switch
        {
            CharacterAfflictions.STATUSTYPE.Injury => new Color(0.92f, 0.35f, 0.32f, 1f),
            CharacterAfflictions.STATUSTYPE.Hunger => new Color(0.92f, 0.62f, 0.28f, 1f),
            CharacterAfflictions.STATUSTYPE.Cold => new Color(0.45f, 0.75f, 0.95f, 1f),
            CharacterAfflictions.STATUSTYPE.Poison => new Color(0.55f, 0.85f, 0.35f, 1f),
            CharacterAfflictions.STATUSTYPE.Hot => new Color(0.95f, 0.45f, 0.2f, 1f),
            CharacterAfflictions.STATUSTYPE.Drowsy => new Color(0.65f, 0.55f, 0.85f, 1f),
            CharacterAfflictions.STATUSTYPE.Curse => new Color(0.55f, 0.3f, 0.7f, 1f),
            CharacterAfflictions.STATUSTYPE.Thorns => new Color(0.7f, 0.8f, 0.35f, 1f),
            CharacterAfflictions.STATUSTYPE.Spores => new Color(0.75f, 0.55f, 0.9f, 1f),
            CharacterAfflictions.STATUSTYPE.Weight => new Color(0.55f, 0.4f, 0.28f, 1f),
            CharacterAfflictions.STATUSTYPE.Web => new Color(0.85f, 0.85f, 0.8f, 1f),
            CharacterAfflictions.STATUSTYPE.CarryFatigue => new Color(0.9f, 0.75f, 0.4f, 1f),
            CharacterAfflictions.STATUSTYPE.Petrify => new Color(0.55f, 0.55f, 0.6f, 1f),
            CharacterAfflictions.STATUSTYPE.Crab => new Color(0.9f, 0.4f, 0.35f, 1f),
            CharacterAfflictions.STATUSTYPE.Boiling => new Color(0.4f, 0.75f, 0.4f, 1f),
            _ => Color.white
        };
    }
}
