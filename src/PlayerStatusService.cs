/*
 * Produces the scoreboard's row list. For each non-bot, non-zombie character it resolves a name,
 * derives the dead and passed-out flags, and gathers run stats from PlayerStatsTracker and vitals
 * from PlayerVitals. It then sorts the rows. The list is rebuilt from scratch on every Capture
 * call.
 */
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PeakScoreboard;

internal readonly struct PlayerStatusRow
{
    public PlayerStatusRow(
        Character character,
        int actorId,
        string name,
        bool isLocal,
        bool isDead,
        bool isPassedOut,
        PlayerRunStats stats,
        PlayerVitals vitals)
    {
        Character = character;
        ActorId = actorId;
        Name = name;
        IsLocal = isLocal;
        IsDead = isDead;
        IsPassedOut = isPassedOut;
        Stats = stats;
        Vitals = vitals;
    }

    public Character Character { get; }

    public int ActorId { get; }

    public string Name { get; }

    public bool IsLocal { get; }

    public bool IsDead { get; }

    public bool IsPassedOut { get; }

    public PlayerRunStats Stats { get; }

    public PlayerVitals Vitals { get; }

    public string StatusLabel
    {
        get
        {
            if (IsDead)
            {
                return "Dead";
            }

            if (IsPassedOut)
            {
                return "Down";
            }

            return "Alive";
        }
    }

    /// <summary>
    /// Also true for a ghost whose data is missing, where IsDead is false.
    /// </summary>
    public bool CanRespawn => IsDead || Character.IsGhost;

    /// <summary>
    /// Follows the StatusLabel order, Alive 0, Down 1, Dead 2, and serves as the first sort key.
    /// </summary>
    public int StatusRank
    {
        get
        {
            if (IsDead)
            {
                return 2;
            }

            return IsPassedOut ? 1 : 0;
        }
    }
}

internal static class PlayerStatusService
{
    /// <summary>All scout rows for the scoreboard (host/any client mirrors game state).</summary>
    public static IReadOnlyList<PlayerStatusRow> Capture()
    {
        Character[] characters = GetPlayerCharacters();

        List<PlayerStatusRow> rows = new(characters.Length);
        foreach (Character character in characters)
        {
            int actorId = GetActorId(character);
            string name = ResolveName(character);

            bool dead = character.data != null && (character.data.dead || character.IsGhost);
            // Dead takes precedence, so a dead scout is never also reported as passed out.
            bool passedOut = !dead
                && character.data != null
                && (character.data.passedOut || character.data.fullyPassedOut);

            PlayerRunStats stats = PlayerStatsTracker.GetStats(character, actorId);
            PlayerVitals vitals = PlayerVitals.Capture(character);

            rows.Add(new PlayerStatusRow(
                character,
                actorId,
                name,
                character == Character.localCharacter,
                dead,
                passedOut,
                stats,
                vitals));
        }

        // Alive scouts come first, then downed, then dead. Within a rank, the higher run-high
        // height wins, then current height, then longer distance, then fewer deaths, then name
        // ignoring case, and actor number breaks any remaining tie. E.g. two alive scouts with
        // maxima of 120 m and 95 m list the 120 m one first whatever their deaths.
        return rows
            .OrderBy(row => row.StatusRank)
            .ThenByDescending(row => row.Stats.MaxHeightMeters)
            .ThenByDescending(row => row.Stats.HeightMeters)
            .ThenByDescending(row => row.Stats.DistanceMeters)
            .ThenBy(row => row.Stats.Deaths)
            .ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.ActorId)
            .ToArray();
    }

    /// <summary>
    /// Uses PlayerHandler's list when the handler exists and the list is non-empty, otherwise every
    /// character.
    /// </summary>
    private static Character[] GetPlayerCharacters()
    {
        if (!PlayerHandler.Exists)
        {
            return Filter(Character.AllCharacters);
        }

        List<Character> players = PlayerHandler.GetAllPlayerCharacters();
        if (players != null && players.Count > 0)
        {
            return Filter(players);
        }

        return Filter(Character.AllCharacters);
    }

    private static Character[] Filter(IEnumerable<Character>? source)
    {
        if (source == null)
        {
            return Array.Empty<Character>();
        }

        return source
            .Where(character => character != null && !character.isBot && !character.isZombie)
            .ToArray();
    }

    /// <summary>
    /// Tries the character's own name, then the Photon owner's nickname, then the GameObject name,
    /// and finally "Scout".
    /// </summary>
    private static string ResolveName(Character character)
    {
        if (!string.IsNullOrWhiteSpace(character.characterName))
        {
            return character.characterName;
        }

        try
        {
            string? photonName = character.photonView?.Owner?.NickName;
            if (!string.IsNullOrWhiteSpace(photonName))
            {
                return photonName!;
            }
        }
        catch
        {
        }

        return character.gameObject != null
            ? character.gameObject.name
            : "Scout";
    }

    private static int GetActorId(Character character)
    {
        try
        {
            return character.photonView?.OwnerActorNr ?? -1;
        }
        catch
        {
            return -1;
        }
    }
}
