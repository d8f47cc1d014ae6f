/*
 * Snapshots a character's host flag, stamina values and visible afflictions for one scoreboard
 * row. Capture reads stamina from the character data and clamps current and extra stamina to 0–1.
 * CaptureEffects reads each tracked status in a fixed order and keeps those at or above a small
 * threshold. Lookups that throw fall back to defaults rather than failing the whole snapshot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;

namespace PeakScoreboard;

internal readonly struct PlayerEffect
{
    public PlayerEffect(CharacterAfflictions.STATUSTYPE type, float amount)
    {
        Type = type;
        Amount = amount;
    }

    public CharacterAfflictions.STATUSTYPE Type { get; }

    public float Amount { get; }

    public int Points
    {
        // Amount scaled to whole points, e.g. 0.347 gives 35.
        get { return Mathf.RoundToInt(Amount * 100f); }
    }
}

internal readonly struct PlayerVitals
{
    /// <summary>
    /// 0.0095 scaled by 100 is 0.95, which rounds to 1, so every effect that passes this threshold
    /// shows at least one point.
    /// </summary>
    private const float MinVisibleAmount = 0.0095f;

    public PlayerVitals(
        bool isHost,
        float stamina,
        float extraStamina,
        float maxStamina,
        float availableStamina,
        IReadOnlyList<PlayerEffect> effects)
    {
        IsHost = isHost;
        Stamina = stamina;
        ExtraStamina = extraStamina;
        MaxStamina = maxStamina;
        AvailableStamina = availableStamina;
        Effects = effects;
    }

    public bool IsHost { get; }

    public float Stamina { get; }

    public float ExtraStamina { get; }

    public float MaxStamina { get; }

    public float AvailableStamina { get; }

    public IReadOnlyList<PlayerEffect> Effects { get; }

    public float ExtraStaminaFraction
    {
        get { return Mathf.Clamp01(ExtraStamina); }
    }

    public int AvailablePoints
    {
        // E.g. 0.456 gives 46, and values above 1 cap at 100.
        get { return Mathf.RoundToInt(Mathf.Clamp01(AvailableStamina) * 100f); }
    }

    public static PlayerVitals Capture(Character character)
    {
        bool isHost = false;
        try
        {
            Photon.Realtime.Player? owner = character.photonView?.Owner;
            isHost = owner != null && owner.IsMasterClient;
            // The local character is also marked host whenever this client is the master client.
            if (!isHost && character == Character.localCharacter && PhotonNetwork.IsMasterClient)
            {
                isHost = true;
            }
        }
        catch
        {
        }

        float stamina = 0f;
        float extra = 0f;
        // Defaults to 1 when data is missing or GetMaxStamina throws; a negative result is raised
        // to 0.
        float maxStamina = 1f;
        float available = 0f;

        if (character.data != null)
        {
            stamina = Mathf.Clamp01(character.data.currentStamina);
            extra = Mathf.Clamp01(character.data.extraStamina);
            try
            {
                maxStamina = Mathf.Max(0f, character.GetMaxStamina());
            }
            catch
            {
                maxStamina = 1f;
            }
            // Available stamina is the clamped current stamina, with extra stamina kept as a
            // separate value.
            available = stamina;
        }

        return new PlayerVitals(
            isHost,
            stamina,
            extra,
            maxStamina,
            available,
            CaptureEffects(character));
    }

    private static IReadOnlyList<PlayerEffect> CaptureEffects(Character character)
    {
        CharacterAfflictions? afflictions = character.refs?.afflictions;
        if (afflictions == null)
        {
            return Array.Empty<PlayerEffect>();
        }

        List<PlayerEffect> effects = new(6);
        // Effects come out in TrackedStatuses order, not sorted by amount.
        foreach (CharacterAfflictions.STATUSTYPE status in TrackedStatuses)
        {
            // Each status is read inside its own try, so one failing lookup drops only that
            // effect.
            try
            {
                float amount;
                // Petrify is read from the character's petrifyAmount on a 0–100 scale, e.g. 45
                // becomes 0.45; other statuses come from the afflictions component.
                if (status == CharacterAfflictions.STATUSTYPE.Petrify && character.data != null)
                {
                    amount = Mathf.Clamp01(character.data.petrifyAmount / 100f);
                }
                else
                {
                    amount = afflictions.GetCurrentStatus(status);
                }

                if (amount >= MinVisibleAmount)
                {
                    effects.Add(new PlayerEffect(status, amount));
                }
            }
            catch
            {
            }
        }

        return effects;
    }

    /// <summary>Vanilla HUD effect icons (see CharacterAfflictions.STATUSTYPE.*).</summary>
    private static readonly CharacterAfflictions.STATUSTYPE[] TrackedStatuses =
    {
        CharacterAfflictions.STATUSTYPE.Weight,
        CharacterAfflictions.STATUSTYPE.Hunger,
        CharacterAfflictions.STATUSTYPE.Injury,
        CharacterAfflictions.STATUSTYPE.Poison,
        CharacterAfflictions.STATUSTYPE.Cold,
        CharacterAfflictions.STATUSTYPE.Hot,
        CharacterAfflictions.STATUSTYPE.Drowsy,
        CharacterAfflictions.STATUSTYPE.Thorns,
        CharacterAfflictions.STATUSTYPE.CarryFatigue,
        CharacterAfflictions.STATUSTYPE.Web,
        CharacterAfflictions.STATUSTYPE.Spores,
        CharacterAfflictions.STATUSTYPE.Curse,
        CharacterAfflictions.STATUSTYPE.Petrify,
        CharacterAfflictions.STATUSTYPE.Crab,
        CharacterAfflictions.STATUSTYPE.Boiling
    };
}
