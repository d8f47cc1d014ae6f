/*
 * Tracks per-scout run stats keyed by Photon actor number. Tick is meant to be called repeatedly;
 * it walks the human player characters and updates a TrackedScout for each. Each update counts
 * alive-to-dead transitions, keeps the highest height the game's stats report, and adds up
 * horizontal movement between calls. GetStats merges these running values with the character's
 * live stats. Both entry points first check the run ID and drop every tracked scout when it
 * changes, so totals start over each run.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using System;
using System.Collections.Generic;

namespace PeakScoreboard;

internal readonly struct PlayerRunStats
{
    public PlayerRunStats(float heightMeters, float maxHeightMeters, float distanceMeters, int deaths)
    {
        HeightMeters = heightMeters;
        MaxHeightMeters = maxHeightMeters;
        DistanceMeters = distanceMeters;
        Deaths = deaths;
    }

    public float HeightMeters { get; }

    public float MaxHeightMeters { get; }

    public float DistanceMeters { get; }

    public int Deaths { get; }
}

/// <summary>
/// Per-scout run stats: current elevation, run-high elevation, distance travelled, and deaths.
/// </summary>
internal static class PlayerStatsTracker
{
    private sealed class TrackedScout
    {
        public TrackedScout(int actorId)
        {
            ActorId = actorId;
        }

        public int ActorId { get; }

        public float DistanceMeters { get; private set; }

        public float MaxHeightMeters { get; private set; }

        public int Deaths { get; private set; }

        public void Update(Character character)
        {
            // A ghost counts as dead, the same test PlayerStatusService uses.
            bool dead = character.data != null && (character.data.dead || character.IsGhost);

            // Only a transition counts, and never on the first observed update, so a scout already
            // dead when first seen adds no death and staying dead across ticks adds just one.
            if (_initialized && _wasDead == false && dead)
            {
                Deaths++;
            }

            _wasDead = dead;
            _initialized = true;

            CharacterStats? stats = character.refs?.stats;
            if (stats != null)
            {
                MaxHeightMeters = Mathf.Max(MaxHeightMeters, stats.heightInMeters);
            }

            // Dropping the last position on death or warp makes the next update only re-anchor, so
            // a teleport or revive adds no distance.
            if (dead || character.warping)
            {
                _lastPosition = null;
                return;
            }

            Vector3 current = character.Center;
            if (_lastPosition == null)
            {
                _lastPosition = current;
                return;
            }

            Vector3 delta = current - _lastPosition.Value;
            // Vertical movement is ignored, so climbing straight up adds nothing.
            delta.y = 0f;
            float stepUnits = delta.magnitude;
            _lastPosition = current;

            // Steps outside 0.02–12 units are dropped but the anchor still moves on: a 15-unit
            // jump adds nothing, and steps under 0.02 units per update are lost rather than
            // summed. A 0.5-unit step adds 0.5 × unitsToMeters meters.
            if (stepUnits < MinStepUnits || stepUnits > MaxStepUnits)
            {
                return;
            }

            DistanceMeters += stepUnits * CharacterStats.unitsToMeters;
        }

        private Vector3? _lastPosition;
        private bool _wasDead;
        private bool _initialized;
    }

    private const float MinStepUnits = 0.02f;

    /// <summary>Skip insane teleports (revive anchor, tremors, etc.).</summary>
    private const float MaxStepUnits = 12f;

    /// <summary>
    /// Entries are created on first sight in Tick and cleared only when the run ID changes.
    /// </summary>
    private static readonly Dictionary<int, TrackedScout> ByActor = new();
    private static Guid _runId = Guid.Empty;

    public static void Tick()
    {
        EnsureRun();

        foreach (Character character in EnumeratePlayerCharacters())
        {
            int actorId = GetActorId(character);
            // Characters without a positive actor number are skipped, so they get no tracked
            // distance or deaths.
            if (actorId <= 0)
            {
                continue;
            }

            if (!ByActor.TryGetValue(actorId, out TrackedScout tracked))
            {
                tracked = new TrackedScout(actorId);
                ByActor[actorId] = tracked;
            }

            tracked.Update(character);
        }
    }

    public static PlayerRunStats GetStats(Character character, int actorId)
    {
        EnsureRun();

        float height = 0f;
        int deaths = 0;

        CharacterStats? stats = character.refs?.stats;
        if (stats != null)
        {
            height = stats.heightInMeters;
            // Deaths are also counted from the game's timeline entries, and the larger of this and
            // the tracked count is reported.
            deaths = CountTimelineDeaths(stats);
        }

        if (actorId > 0 && ByActor.TryGetValue(actorId, out TrackedScout tracked))
        {
            return new PlayerRunStats(
                heightMeters: height,
                maxHeightMeters: Mathf.Max(tracked.MaxHeightMeters, height),
                distanceMeters: tracked.DistanceMeters,
                deaths: Math.Max(tracked.Deaths, deaths));
        }

        // An untracked scout reports its current height as its maximum, with zero distance.
        return new PlayerRunStats(height, height, 0f, deaths);
    }

    /// <summary>
    /// Prefers PlayerHandler's list when it is non-empty, otherwise all characters; bots and
    /// zombies are excluded either way.
    /// </summary>
    private static IEnumerable<Character> EnumeratePlayerCharacters()
    {
        if (PlayerHandler.Exists)
        {
            List<Character>? players = PlayerHandler.GetAllPlayerCharacters();
            if (players != null && players.Count > 0)
            {
                foreach (Character character in players)
                {
                    if (character != null && !character.isBot && !character.isZombie)
                    {
                        yield return character;
                    }
                }

                yield break;
            }
        }

        foreach (Character character in Character.AllCharacters)
        {
            if (character != null && !character.isBot && !character.isZombie)
            {
                yield return character;
            }
        }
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

    private static void EnsureRun()
    {
        Guid runId = Guid.Empty;
        try
        {
            if (RunManager.Instance != null)
            {
                runId = RunManager.Instance.RunId;
            }
        }
        catch
        {
        }

        // An empty run ID, from a missing RunManager or a failed lookup, leaves tracked data
        // untouched.
        if (runId == Guid.Empty)
        {
            return;
        }

        if (_runId != runId)
        {
            _runId = runId;
            ByActor.Clear();
        }
    }

    private static int CountTimelineDeaths(CharacterStats stats)
    {
        if (stats.timelineInfo == null || stats.timelineInfo.Count == 0)
        {
            return 0;
        }

        int deaths = 0;
        foreach (EndScreen.TimelineInfo entry in stats.timelineInfo)
        {
            if (entry.died)
            {
                deaths++;
            }
        }

        return deaths;
    }
}
