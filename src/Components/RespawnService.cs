/*
 * Lets the host revive a dead or ghosted character by sending the game's RPCA_ReviveAtPosition RPC
 * to all clients through that character's PhotonView. TryRespawn checks, in order, that a target
 * exists, that this client may respawn (CanRespawn), and that the target is dead. It then picks a
 * spot, sends the RPC and returns a message string for the caller to show. The spot comes from
 * ResolveRespawnPosition and is always lifted by the configured vertical offset.
 */
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;

namespace PeakScoreboard;

/// <summary>
/// Host-driven respawn for downed peers. Uses the game's own revive RPC so remote
/// clients run the normal Character.RPCA_ReviveAtPosition path.
/// </summary>
internal sealed class RespawnService
{
    private readonly ModConfig _config;
    private readonly ManualLogSource _logger;

    public RespawnService(ModConfig config, ManualLogSource logger)
    {
        _config = config;
        _logger = logger;
    }

    public bool CanRespawn(out string reason)
    {
        // When not in a Photon room the check passes for anyone; inside a room only the master
        // client passes.
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
        {
            reason = "Only the host can respawn players.";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    public bool TryRespawn(Character target, out string message)
    {
        if (target == null)
        {
            message = "No target.";
            return false;
        }

        if (!CanRespawn(out var denied))
        {
            message = denied;
            return false;
        }

        // A target with null data counts as not dead and is refused. A ghost counts as dead even
        // when data.dead is false.
        bool isDead = target.data != null && (target.data.dead || target.IsGhost);
        if (!isDead)
        {
            message = $"{ResolveName(target)} is not dead.";
            return false;
        }

        var position = ResolveRespawnPosition(target);
        bool penalty = _config.ApplyRevivePenalty.Value;

        try
        {
            // Every branch prefers refs.view over photonView and targets RpcTarget.All, so the
            // sending client runs the revive as well.
            if (target.IsLocal)
            {
                var view = target.refs != null && target.refs.view != null
                    ? target.refs.view
                    : target.photonView;
                view.RPC("RPCA_ReviveAtPosition", RpcTarget.All, position, penalty, -1);
            }
            else if (target.refs != null && target.refs.view != null)
            {
                target.refs.view.RPC("RPCA_ReviveAtPosition", RpcTarget.All, position, penalty, -1);
            }
            else if (target.photonView != null)
            {
                target.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, position, penalty, -1);
            }
            else
            {
                message = $"No PhotonView for {ResolveName(target)}.";
                return false;
            }

            message = $"Respawning {ResolveName(target)}…";
            _logger.LogInfo($"Requested respawn for '{ResolveName(target)}' at {position} (penalty={penalty}).");
            return true;
        }
        catch (System.Exception ex)
        {
            // Any exception from the RPC call is logged in full and turned into a generic failure
            // message.
            _logger.LogError($"Failed to respawn '{ResolveName(target)}': {ex}");
            message = "Respawn failed. Check the BepInEx log.";
            return false;
        }
    }

    private Vector3 ResolveRespawnPosition(Character target)
    {
        // Offsets below 0.1 are raised to 0.1, so a configured 0 or -2 both place the revive 0.1
        // units above the chosen Center.
        float vertical = Mathf.Max(0.1f, _config.RespawnVerticalOffset.Value);

        if (_config.RespawnBesideLocal.Value)
        {
            var local = Character.localCharacter;
            // The local character is used only if it is not the target itself and is neither dead
            // nor a ghost; otherwise the nearest living player is tried, then the target's own
            // position.
            if (local != null && local != target && local.data != null && !local.data.dead && !local.IsGhost)
            {
                return local.Center + Vector3.up * vertical;
            }

            var nearest = FindNearestAlive(target);
            if (nearest != null)
            {
                return nearest.Center + Vector3.up * vertical;
            }
        }

        // Fallback: revive at the target's own position.
        return target.Center + Vector3.up * vertical;
    }

    /// <summary>
    /// Scans the status snapshot linearly and keeps the row closest to the excluded character's
    /// Center. Because the comparison is strict, a tie keeps the earlier row. Returns null when no
    /// other living row exists.
    /// </summary>
    private static Character? FindNearestAlive(Character exclude)
    {
        Character? nearest = null;
        float best = float.MaxValue;
        Vector3 origin = exclude.Center;

        foreach (var row in PlayerStatusService.Capture())
        {
            if (row.Character == exclude || row.IsDead)
            {
                continue;
            }

            float distance = Vector3.Distance(origin, row.Character.Center);
            if (distance < best)
            {
                best = distance;
                nearest = row.Character;
            }
        }

        return nearest;
    }

    private static string ResolveName(Character character)
    {
        // Null or whitespace-only names fall through to the GameObject name.
        if (!string.IsNullOrWhiteSpace(character.characterName))
        {
            return character.characterName!;
        }

        return character.gameObject.name;
    }
}
