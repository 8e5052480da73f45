/*
 * Chooses and locates the enemies shown in the post-death replay from run telemetry. The nearby
 * and dead-in-window snapshot lists are merged and deduplicated by id, then filtered for
 * renderability. Movement replays are decided using the role checks in DeathVizCombatColorPolicy.
 * Positions are resolved by falling through sampled tracks, then snapshots, then killing-blow
 * events. The class also builds alive/dead status labels and colors and a live hostility test
 * against the local player's team, and it keeps no state.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

/// <summary>
/// Centralizes enemy filtering so the post-run viewer can show the right cast:
/// passive mobs, enemies that saw the player, attackers, and the final killer.
/// </summary>
public static class DeathVizEnemyPolicy
{
    public static bool IsHostileBody(CharacterBody candidate)
    {
        // A body with no team component or with TeamIndex.None is never hostile.
        if (candidate == null || candidate.teamComponent == null) return false;
        var candidateTeam = candidate.teamComponent.teamIndex;
        if (candidateTeam == TeamIndex.None) return false;

        var playerTeam = TeamIndex.Player; // vanilla fallback
        // The player team is taken from the local user's body, or from the master if there is no
        // body, and defaults to TeamIndex.Player.
        var user = LocalUserManager.GetFirstLocalUser();
        if (user != null)
        {
            var playerBody = user.cachedBody;
            if (playerBody != null && playerBody.teamComponent != null)
            {
                playerTeam = playerBody.teamComponent.teamIndex;
            }
            else
            {
                var master = user.cachedMaster;
                if (master != null) playerTeam = master.teamIndex;
            }
        }

        // Covers a body or master that reports None, so the enemy mask is always built for a real
        // team.
        if (playerTeam == TeamIndex.None) playerTeam = TeamIndex.Player;
        return TeamMask.GetEnemyTeams(playerTeam).HasTeam(candidateTeam);
    }

    public static List<EnemySnapshot> GetReplayEnemySnapshots(RunTelemetry telemetry)
    {
        var snapshots = new List<EnemySnapshot>();
        var seenEnemyIds = new HashSet<string>();
        if (telemetry == null || telemetry.death == null) return snapshots;

        // Nearby snapshots are added first, so when an id appears in both lists the nearby copy is
        // the one kept.
        AddUniqueEnemySnapshots(snapshots, seenEnemyIds, telemetry.death.nearby_enemies);
        AddUniqueEnemySnapshots(snapshots, seenEnemyIds, telemetry.death.dead_enemies_in_replay_window);

        return snapshots;
    }

    private static void AddUniqueEnemySnapshots(
        List<EnemySnapshot> destination,
        HashSet<string> seenEnemyIds,
        List<EnemySnapshot> source)
    {
        if (destination == null || seenEnemyIds == null || source == null) return;

        for (var i = 0; i < source.Count; i++)
        {
            var enemy = source[i];
            if (enemy == null || string.IsNullOrEmpty(enemy.id)) continue;
            // HashSet.Add returns false for an id already seen, so the first occurrence wins and
            // later duplicates are dropped.
            if (!seenEnemyIds.Add(enemy.id)) continue;
            destination.Add(enemy);
        }
    }

    public static bool ShouldBuildMovementReplay(RunTelemetry telemetry, EnemySnapshot enemy)
    {
        // The killer, unrenderable snapshots and snapshots without an id never get a movement
        // replay. Attackers always get one, whether alive or dead.
        if (!IsRenderableEnemySnapshot(telemetry, enemy) || string.IsNullOrEmpty(enemy.id) || DeathVizCombatColorPolicy.IsEnemyKiller(enemy, telemetry))
        {
            return false;
        }

        if (DeathVizCombatColorPolicy.IsEnemyAttacker(enemy, telemetry)) return true;

        // Non-attackers get a movement replay only while still alive and having seen the player.
        return enemy.is_alive &&
               !enemy.is_dead &&
               (enemy.saw_but_did_not_attack || enemy.ever_saw_player);
    }

    public static bool IsRenderableEnemySnapshot(RunTelemetry telemetry, EnemySnapshot enemy)
    {
        if (enemy == null) return false;
        // An id that is also a projectile-track key is treated as a projectile and never rendered
        // as an enemy.
        if (telemetry != null && telemetry.projectile_tracks != null && !string.IsNullOrEmpty(enemy.id) && telemetry.projectile_tracks.ContainsKey(enemy.id))
        {
            return false;
        }

        // A snapshot renders if its type is a token ending in "_BODY_NAME" other than
        // "UNIDENTIFIED", or if it has any body, weapon or summary state text. For example, type
        // "Beetle" with no state text is skipped.
        bool hasIdentity = !string.IsNullOrWhiteSpace(enemy.type) && enemy.type != "UNIDENTIFIED" && enemy.type.EndsWith("_BODY_NAME");
        bool hasLearnedState = !(string.IsNullOrWhiteSpace(enemy.body_state) && string.IsNullOrWhiteSpace(enemy.weapon_state)) || !string.IsNullOrWhiteSpace(enemy.state_summary);
        return hasIdentity || hasLearnedState;
    }

    public static Color GetEnemyStatusColor(EnemySnapshot enemy, Color aliveColor, Color deadColor, Color unknownColor)
    {
        if (enemy == null) return unknownColor;
        // is_dead is checked before is_alive, so a snapshot with both flags set reads as dead, and
        // one with neither reads as unknown; the two string builders use the same order.
        if (enemy.is_dead) return deadColor;
        if (enemy.is_alive) return aliveColor;
        return unknownColor;
    }

    public static string BuildEnemyStatusTooltipLine(EnemySnapshot enemy)
    {
        if (enemy == null) return "Status: Unknown";
        if (enemy.is_dead) return "Status: Dead";
        if (enemy.is_alive) return "Status: Alive";
        return "Status: Unknown";
    }

    public static EnemySnapshot FindNearbyEnemySnapshot(RunTelemetry telemetry, string enemyId)
    {
        if (telemetry == null || telemetry.death == null || telemetry.death.nearby_enemies == null || string.IsNullOrEmpty(enemyId))
        {
            return null;
        }

        for (var i = 0; i < telemetry.death.nearby_enemies.Count; i++)
        {
            var enemy = telemetry.death.nearby_enemies[i];
            // Ids are compared exactly and case-sensitively, unlike StringEqualsLoose, and the
            // first match is returned.
            if (enemy != null && enemy.id == enemyId)
            {
                return enemy;
            }
        }

        return null;
    }

    public static EnemySnapshot FindEnemySnapshotIncludingDead(RunTelemetry telemetry, string enemyId)
    {
        var nearby = FindNearbyEnemySnapshot(telemetry, enemyId);
        // The nearby list is searched before the dead-in-window list, matching the precedence used
        // in GetReplayEnemySnapshots.
        if (nearby != null) return nearby;
        if (telemetry != null && telemetry.death != null && telemetry.death.dead_enemies_in_replay_window != null && !string.IsNullOrEmpty(enemyId))
        {
            for (var i = 0; i < telemetry.death.dead_enemies_in_replay_window.Count; i++)
            {
                var enemy = telemetry.death.dead_enemies_in_replay_window[i];
                if (enemy != null && enemy.id == enemyId) return enemy;
            }
        }

        return null;
    }

    public static bool TryGetEnemyPositionAtOrBefore(RunTelemetry telemetry, string enemyId, float t, out Vector3 pos)
    {
        pos = Vector3.zero;
        List<EnemySample> samples;
        if (telemetry == null || string.IsNullOrEmpty(enemyId) || telemetry.enemy_tracks == null ||
            !telemetry.enemy_tracks.TryGetValue(enemyId, out samples) || samples == null || samples.Count == 0)
        {
            return false;
        }

        // Picks the latest sample at or before t, whatever the list order; on equal times the
        // earlier list entry is kept. For samples at 1, 3 and 5, t=4 gives 3, and t=0.5 gives
        // false with pos left at zero.
        EnemySample best = null;
        for (var i = 0; i < samples.Count; i++)
        {
            var sample = samples[i];
            if (sample == null) continue;
            if (sample.t > t) continue;
            if (best == null || sample.t > best.t) best = sample;
        }

        if (best == null) return false;
        pos = VizUtil.Vec3(best.pos);
        return true;
    }

    public static bool TryGetKillerPositionAtDeath(RunTelemetry telemetry, string killerId, out Vector3 pos)
    {
        pos = Vector3.zero;
        if (telemetry == null || telemetry.death == null) return false;

        // Fallbacks are tried in order: the tracked position at death time, then the snapshot
        // position by id, then the is_killer-flagged snapshots when there is no id, then
        // killing-blow events.
        if (!string.IsNullOrEmpty(killerId) && TryGetEnemyPositionAtOrBefore(telemetry, killerId, telemetry.death.t, out pos))
        {
            return true;
        }

        // FindEnemySnapshotIncludingDead returns null for an empty id, so this step only applies
        // when an id is given.
        var killerSnapshot = FindEnemySnapshotIncludingDead(telemetry, killerId);
        if (killerSnapshot != null && HasUsablePosition(killerSnapshot.pos))
        {
            pos = VizUtil.Vec3(killerSnapshot.pos);
            return true;
        }

        // Without a killer id, use the snapshot flagged as killer before falling back
        // to raw killing-blow attacker telemetry.
        if (string.IsNullOrEmpty(killerId) && TryGetFlaggedKillerPosition(telemetry.death.nearby_enemies, out pos))
        {
            return true;
        }

        if (string.IsNullOrEmpty(killerId) && TryGetFlaggedKillerPosition(telemetry.death.dead_enemies_in_replay_window, out pos))
        {
            return true;
        }

        if (telemetry.events == null) return false;

        // Prefer the killing blow data because it is the attacker's position at the
        // moment the player was killed. For boss/minion fights this can be one minion
        // among many, so this is a fallback rather than a perfect final-body identity.
        for (var i = telemetry.events.Count - 1; i >= 0; i--)
        {
            // The scan runs newest first, so the last recorded killing blow with a usable attacker
            // position wins.
            var e = telemetry.events[i];
            if (e == null) continue;
            if (e.type != "damage_taken") continue;
            if (!e.is_killing_blow) continue;
            if (!e.has_attacker_position) continue;
            if (!HasUsablePosition(e.attacker_pos)) continue;

            // An event with no attacker id is still accepted when killerId is set; only a
            // different, non-empty id is skipped.
            if (!string.IsNullOrEmpty(killerId) && !string.IsNullOrEmpty(e.attacker_id) && e.attacker_id != killerId)
            {
                continue;
            }

            pos = VizUtil.Vec3(e.attacker_pos);
            return true;
        }

        return false;
    }

    private static bool TryGetFlaggedKillerPosition(List<EnemySnapshot> snapshots, out Vector3 pos)
    {
        pos = Vector3.zero;
        if (snapshots == null) return false;

        for (var i = 0; i < snapshots.Count; i++)
        {
            var snapshot = snapshots[i];
            if (snapshot == null || !snapshot.is_killer) continue;
            if (!HasUsablePosition(snapshot.pos)) continue;

            pos = VizUtil.Vec3(snapshot.pos);
            return true;
        }

        return false;
    }

    private static bool HasUsablePosition(float[] value)
    {
        // Needs at least three components, all finite. Extra elements are ignored, and a NaN or
        // infinity rejects the position.
        if (value == null || value.Length < 3) return false;
        for (var i = 0; i < 3; i++)
        {
            if (float.IsNaN(value[i]) || float.IsInfinity(value[i])) return false;
        }
        return true;
    }

    public static bool TryGetCandidatePosition(RunTelemetry telemetry, DeathCandidate candidate, out Vector3 pos)
    {
        pos = Vector3.zero;
        if (telemetry == null || candidate == null) return false;

        // A candidate with no attacker_id never resolves. Otherwise the attacker's tracked
        // position at the candidate's time is tried first.
        if (!string.IsNullOrEmpty(candidate.attacker_id) && TryGetEnemyPositionAtOrBefore(telemetry, candidate.attacker_id, candidate.t, out pos))
        {
            return true;
        }

        // Candidate telemetry does not store a source position, so fall back to the
        // nearby enemy snapshot whose id matches.
        if (telemetry.death != null && telemetry.death.nearby_enemies != null)
        {
            for (var i = 0; i < telemetry.death.nearby_enemies.Count; i++)
            {
                var enemy = telemetry.death.nearby_enemies[i];
                if (enemy == null) continue;
                if (!string.IsNullOrEmpty(candidate.attacker_id) && enemy.id == candidate.attacker_id)
                {
                    // This snapshot position is used without the HasUsablePosition check, and only
                    // the nearby list is searched.
                    pos = VizUtil.Vec3(enemy.pos);
                    return true;
                }
            }
        }

        return false;
    }

    public static string BuildEnemyStatusPrefix(EnemySnapshot enemy)
    {
        if (enemy == null) return "UNKNOWN";
        if (enemy.is_dead) return "DEAD";
        if (enemy.is_alive) return "ALIVE";
        return "UNKNOWN";
    }

    public static string BuildStatusAwareEnemyLabel(EnemySnapshot enemy, string roleLabel)
    {
        string statusPrefix = BuildEnemyStatusPrefix(enemy);
        // For example, a dead enemy with role "KILLER" gives "<b>DEAD</b> • KILLER", and a blank
        // role gives just "<b>DEAD</b>".
        if (string.IsNullOrWhiteSpace(roleLabel)) return "<b>" + statusPrefix + "</b>";
        return "<b>" + statusPrefix + "</b> • " + roleLabel;
    }

}
