/*
 * Records what hostile bodies perceive of the player during a run and, when the player dies,
 * builds the enemy lists and counts attached to the death snapshot. RegisterEnemySample appends
 * per-enemy samples to telemetry.enemy_tracks, and RegisterMonsterDeath keeps its own time-stamped
 * map of kills with a cached snapshot per kill; both prune entries older than the sliding window.
 * At death, PopulateNearbyEnemies must run first. It fills nearby_enemies from live bodies and
 * then from recent tracks, and fills dead_enemies_in_replay_window from the kill cache, with one
 * shared id set so no id is added twice in that pass. AggregateRecentDamageToNearbyEnemies then
 * folds damage events into those lists, derives role flags, drops uninvolved team-0 bodies and
 * writes the summary counts.
 */
using BepInEx.Logging;
using RoR2;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

public class PerceptionTracker
{
    /// <summary>
    /// Maximum age in seconds of an enemy's last sample, measured back from the player's death
    /// time, for it to still be listed as nearby without a live body; with death at t=100, a last
    /// sample at 96 qualifies and one at 94.5 does not.
    /// </summary>
    private const float RecentTrackFallbackMaxAge = 5f;

    /// <summary>
    /// Keyed by the victim's GameObject instance id as a string, and holds the run timer at which
    /// each hostile died; pruning happens on each new kill, so it only keeps kills within one
    /// sliding window of the latest kill.
    /// </summary>
    private readonly Dictionary<string, float> recentMonsterDeaths = new Dictionary<string, float>();
    // Preserve a small snapshot for enemies who died recently so the replay can include them even if
    // the body has since been destroyed and is no longer present in CharacterBody.readOnlyInstancesList.
    private readonly Dictionary<string, EnemySnapshot> recentMonsterDeathSnapshots = new Dictionary<string, EnemySnapshot>();

    /// <summary>
    /// Clears both kill maps together so they stay keyed by the same ids; enemy_tracks lives on the
    /// telemetry object and is not touched here.
    /// </summary>
    public void Reset()
    {
        recentMonsterDeaths.Clear();
        recentMonsterDeathSnapshots.Clear();
    }

    public void RegisterMonsterDeath(DamageReport damageReport, float runTimer)
    {
        // Deaths without a victim body cannot be keyed or snapshotted, so they are ignored
        // entirely.
        if (damageReport == null || damageReport.victimBody == null)
            return;

        CharacterBody victimBody = damageReport.victimBody;
        if (!DeathVizEnemyPolicy.IsHostileBody(victimBody))
            return;

        // Same key format as RegisterEnemySample and the live-body pass, so the kill, track and
        // snapshot of one body match up.
        string enemyId = victimBody.gameObject.GetInstanceID().ToString();
        if (string.IsNullOrWhiteSpace(enemyId))
            return;

        // A repeated death report for the same body overwrites its time and snapshot rather than
        // adding a second entry.
        recentMonsterDeaths[enemyId] = runTimer;

        // Cache a lightweight snapshot so it remains part of nearby/replay context briefly after body destruction.
        recentMonsterDeathSnapshots[enemyId] = BuildDeadEnemySnapshot(victimBody, enemyId);

        // Pruning is relative to this kill's timer, not to any player death; with a 10 s window
        // and this kill at t=50, kills before t=40 are dropped. Ids are collected first because
        // removing from a Dictionary while enumerating it throws.
        float cutoff = runTimer - TelemetryConstants.SlidingWindowSeconds;
        List<string> staleIds = new List<string>();
        foreach (KeyValuePair<string, float> kvp in recentMonsterDeaths)
        {
            if (kvp.Value < cutoff)
                staleIds.Add(kvp.Key);
        }

        for (int i = 0; i < staleIds.Count; i++)
        {
            string staleId = staleIds[i];
            // Removing from both maps keeps every cached snapshot paired with a death time.
            recentMonsterDeaths.Remove(staleId);
            recentMonsterDeathSnapshots.Remove(staleId);
        }
    }

    /// <summary>
    /// Takes one perception sample of an enemy against the player and trims that enemy's track to
    /// the sliding window; PopulatePerceptionSummary turns the count of seeing samples into seconds
    /// with SampleInterval, so calls are expected once per interval.
    /// </summary>
    public void RegisterEnemySample(RunTelemetry telemetry, CharacterBody enemyBody, CharacterBody playerBody, float runTimer)
    {
        if (telemetry == null || enemyBody == null || playerBody == null)
            return;

        string enemyId = enemyBody.gameObject.GetInstanceID().ToString();
        // The first sample for a body creates its track.
        if (!telemetry.enemy_tracks.ContainsKey(enemyId))
            telemetry.enemy_tracks[enemyId] = new List<EnemySample>();

        Vector3 enemyPos = enemyBody.corePosition;
        Vector3 playerPos = playerBody.corePosition;
        Vector3 delta = playerPos - enemyPos;
        float distanceToPlayer = delta.magnitude;
        bool inVisionRadius = distanceToPlayer <= TelemetryConstants.EnemyVisionRadius;

        bool inVisionCone = false;
        // Coincident positions would normalize a zero vector, so that case leaves the cone test
        // false.
        if (distanceToPlayer > 0.001f)
        {
            Vector3 directionToPlayer = delta.normalized;
            float dot = Vector3.Dot(enemyBody.transform.forward, directionToPlayer);
            // Compares cosines instead of angles: both vectors are unit length, so the dot product
            // is the cosine of the angle between them; a 60° half angle gives a threshold of 0.5,
            // and a player 45° off forward (dot ≈ 0.707) is inside.
            float cosThreshold = Mathf.Cos(TelemetryConstants.EnemyVisionConeHalfAngleDeg * Mathf.Deg2Rad);
            inVisionCone = dot >= cosThreshold;
        }

        bool hasLineOfSight = false;
        // The raycast is the costly test, so it only runs when both cheap tests pass; otherwise
        // sight stays false.
        if (inVisionRadius && inVisionCone)
        {
            // Ray runs from 1.5 units above the enemy core to 1 unit above the player core; any
            // world-layer collider in between blocks sight, and trigger colliders are ignored.
            Vector3 rayOrigin = enemyBody.corePosition + Vector3.up * 1.5f;
            Vector3 rayTarget = playerBody.corePosition + Vector3.up * 1.0f;
            Vector3 toTarget = rayTarget - rayOrigin;
            float rayDist = toTarget.magnitude;

            if (rayDist > 0.001f)
            {
                hasLineOfSight = !Physics.Raycast(
                    rayOrigin,
                    toTarget.normalized,
                    rayDist,
                    LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore
                );
            }
        }

        // saw_player is true only when radius, cone and line of sight all pass.
        EnemySample sample = new EnemySample
        {
            t = runTimer,
            pos = new float[] { enemyPos.x, enemyPos.y, enemyPos.z },
            distance_to_player = distanceToPlayer,
            in_vision_radius = inVisionRadius,
            in_vision_cone = inVisionCone,
            has_line_of_sight = hasLineOfSight,
            saw_player = inVisionRadius && inVisionCone && hasLineOfSight
        };

        // Health fields
        CaptureHealthFields(enemyBody, sample);
        // State fields
        CaptureStateFields(enemyBody, sample);

        sample.enemy_type = enemyBody.baseNameToken ?? "Unknown";
        // -1 marks a body with no team component.
        sample.team_index = enemyBody.teamComponent != null ? (int)enemyBody.teamComponent.teamIndex : -1;

        telemetry.enemy_tracks[enemyId].Add(sample);

        // Drops samples older than the window measured from this sample's time, so each track only
        // covers the most recent window of sampling.
        float cutoff = runTimer - TelemetryConstants.SlidingWindowSeconds;
        telemetry.enemy_tracks[enemyId].RemoveAll(s => s.t < cutoff);
    }

    /// <summary>
    /// Rebuilds both enemy lists from scratch for the current death, reading the player's death
    /// position from player_pos, which must hold three values.
    /// </summary>
    public void PopulateNearbyEnemies(RunTelemetry telemetry)
    {
        if (telemetry == null || telemetry.death == null)
            return;

        telemetry.death.nearby_enemies.Clear();
        telemetry.death.dead_enemies_in_replay_window.Clear();

        Vector3 playerPos = new Vector3(
            telemetry.death.player_pos[0],
            telemetry.death.player_pos[1],
            telemetry.death.player_pos[2]
        );

        // Shared by all three passes so an id taken from live bodies is skipped by the track
        // fallback and the dead list.
        HashSet<string> addedIds = new HashSet<string>();

        PopulateNearbyEnemiesFromLiveBodies(telemetry, playerPos, addedIds);
        PopulateNearbyEnemiesFromRecentTracks(telemetry, playerPos, telemetry.death.t, RecentTrackFallbackMaxAge, addedIds);

        // Dead-in-window enemies are kept separate from the recent track fallback; they only include enemies who died within the replay window.
        PopulateDeadEnemiesInReplayWindow(telemetry, playerPos, addedIds);
    }

    /// <summary>
    /// Must run after PopulateNearbyEnemies. The order matters: damage sets did_damage, role flags
    /// read it, neutral removal keeps only bodies with damage or killer links, and the summary
    /// counts the final lists.
    /// </summary>
    public void AggregateRecentDamageToNearbyEnemies(RunTelemetry telemetry, float damageWindow)
    {
        if (telemetry == null || telemetry.death == null)
            return;

        ApplyRecentDamageToEnemyList(telemetry, telemetry.death.nearby_enemies, damageWindow);
        ApplyRecentDamageToEnemyList(telemetry, telemetry.death.dead_enemies_in_replay_window, damageWindow);
        NormalizeEnemyRoleFlags(telemetry.death.nearby_enemies);
        NormalizeEnemyRoleFlags(telemetry.death.dead_enemies_in_replay_window);
        RemoveUnrelatedNeutralBodies(telemetry, telemetry.death.nearby_enemies);
        RemoveUnrelatedNeutralBodies(telemetry, telemetry.death.dead_enemies_in_replay_window);
        PopulateEnemySummary(telemetry);
    }

    /// <summary>
    /// Scans damage_taken events from zero to damageWindow seconds before death, both ends
    /// included, and credits each to the list entry whose id equals the event's attacker_id; with
    /// death at t=30 and a window of 5, an event at 26 counts and one at 24 or 31 does not. Totals
    /// accumulate into the entries, so the lists must be freshly built before each call.
    /// </summary>
    private void ApplyRecentDamageToEnemyList(RunTelemetry telemetry, List<EnemySnapshot> enemies, float damageWindow)
    {
        if (telemetry == null || telemetry.death == null || telemetry.events == null || enemies == null)
            return;

        for (int i = 0; i < telemetry.events.Count; i++)
        {
            TelemetryEvent evt = telemetry.events[i];
            if (evt == null || evt.type != "damage_taken")
                continue;

            float deltaT = telemetry.death.t - evt.t;
            if (deltaT < 0f || deltaT > damageWindow)
                continue;

            string attackerId = evt.attacker_id;
            for (int j = 0; j < enemies.Count; j++)
            {
                EnemySnapshot enemy = enemies[j];
                if (enemy == null || enemy.id != attackerId)
                    continue;

                enemy.did_damage = true;
                enemy.attacked_player = true;
                enemy.damage_total += evt.value;
                // last_hit_t ends as the time of the last matching event in list order.
                enemy.last_hit_t = evt.t;
                enemy.hit_count++;
                // Recomputed on every hit so it always reflects the current last_hit_t.
                enemy.time_since_last_hit = telemetry.death.t - enemy.last_hit_t;
            }
        }
    }

    /// <summary>
    /// Makes attacked_player equal to did_damage and sets saw_but_did_not_attack only for enemies
    /// that saw the player and dealt no damage in the window; ever_saw_player comes from
    /// PopulatePerceptionSummary when the lists are built.
    /// </summary>
    private void NormalizeEnemyRoleFlags(List<EnemySnapshot> enemies)
    {
        if (enemies == null)
            return;

        for (int i = 0; i < enemies.Count; i++)
        {
            EnemySnapshot enemy = enemies[i];
            if (enemy == null)
                continue;

            enemy.attacked_player = enemy.did_damage;
            enemy.saw_but_did_not_attack = enemy.ever_saw_player && !enemy.did_damage;
        }
    }

    /// <summary>
    /// Adds a snapshot for each hostile body still in the live instance list and returns how many
    /// were added; distance is measured to the player's death position, not where the player is
    /// now.
    /// </summary>
    private int PopulateNearbyEnemiesFromLiveBodies(RunTelemetry telemetry, Vector3 playerPos, HashSet<string> addedIds)
    {
        int addedCount = 0;
        ReadOnlyCollection<CharacterBody> enemyBodies = CharacterBody.readOnlyInstancesList;

        foreach (CharacterBody enemyBody in enemyBodies)
        {
            if (!DeathVizEnemyPolicy.IsHostileBody(enemyBody))
                continue;

            string enemyId = enemyBody.gameObject.GetInstanceID().ToString();
            if (addedIds != null && addedIds.Contains(enemyId))
                continue;

            EnemySnapshot snapshot = new EnemySnapshot
            {
                id = enemyId,
                type = enemyBody.baseNameToken ?? "Unknown",
                team_index = enemyBody.teamComponent != null ? (int)enemyBody.teamComponent.teamIndex : -1,
                pos = new float[]
                {
                    enemyBody.corePosition.x,
                    enemyBody.corePosition.y,
                    enemyBody.corePosition.z
                },
                distance_to_player = Vector3.Distance(playerPos, enemyBody.corePosition)
            };

            // Health fields
            CaptureHealthFields(enemyBody, snapshot);

            // States are read from the body at this moment, not from its last sample.
            snapshot.body_state = GetStateTypeName(enemyBody.gameObject, "Body");
            snapshot.weapon_state = GetStateTypeName(enemyBody.gameObject, "Weapon");
            snapshot.aim_state = GetStateTypeName(enemyBody.gameObject, "Aim");
            snapshot.state_summary = BuildStateSummary(snapshot.body_state, snapshot.weapon_state, snapshot.aim_state);

            if (telemetry.death != null && telemetry.death.killer != null && snapshot.id == telemetry.death.killer.id)
                snapshot.is_killer = true;

            // Perception history comes from the body's track, if it has one.
            PopulatePerceptionSummary(telemetry, snapshot);
            telemetry.death.nearby_enemies.Add(snapshot);

            if (addedIds != null)
                addedIds.Add(snapshot.id);

            addedCount++;
        }

        return addedCount;
    }

    /// <summary>
    /// Covers enemies whose bodies are gone from the live list but whose last sample before death
    /// is recent enough, rebuilding each snapshot purely from that sample.
    /// </summary>
    private void PopulateNearbyEnemiesFromRecentTracks(RunTelemetry telemetry, Vector3 playerPos, float deathTime, float maxTrackAge, HashSet<string> addedIds)
    {
        if (telemetry.death == null)
            return;

        // If a caller didn't pass an existing HashSet, create one so the code below has something to mutate.
        if (addedIds == null)
            addedIds = new HashSet<string>();

        foreach (KeyValuePair<string, List<EnemySample>> kvp in telemetry.enemy_tracks)
        {
            string enemyId = kvp.Key;
            List<EnemySample> samples = kvp.Value;

            if (samples == null || samples.Count == 0)
                continue;

            // Enemies killed within the window before the player's death are left out here so they
            // appear only in the dead-in-window list; a kill recorded after deathTime does not
            // exclude the enemy.
            if (recentMonsterDeaths.TryGetValue(enemyId, out float deathAnnouncedAt))
            {
                float recentDeathCutoff = deathTime - TelemetryConstants.SlidingWindowSeconds;
                if (deathAnnouncedAt >= recentDeathCutoff && deathAnnouncedAt <= deathTime)
                    continue;
            }

            EnemySample latestSample = GetLatestSampleAtOrBefore(samples, deathTime);
            if (latestSample == null)
                continue;

            float age = deathTime - latestSample.t;
            // Samples after deathTime are already excluded, so this mostly enforces the maximum
            // age.
            if (age < 0f || age > maxTrackAge)
                continue;

            if (addedIds.Contains(enemyId))
                continue;

            // The sample's own type is used when present; otherwise the type is looked up from
            // death and damage records.
            EnemySnapshot snapshot = new EnemySnapshot
            {
                id = enemyId,
                type = !string.IsNullOrWhiteSpace(latestSample.enemy_type)
                    ? latestSample.enemy_type
                    : ResolveEnemyTypeFromTelemetry(telemetry, enemyId),
                team_index = latestSample.team_index,
                pos = new float[]
                {
                    latestSample.pos[0],
                    latestSample.pos[1],
                    latestSample.pos[2]
                }
            };

            Vector3 latestPos = new Vector3(latestSample.pos[0], latestSample.pos[1], latestSample.pos[2]);
            snapshot.distance_to_player = Vector3.Distance(playerPos, latestPos);

            // Health fields from last-seen sample
            CopyHealthFields(latestSample, snapshot);

            // Missing state strings become empty strings, matching what GetStateTypeName returns
            // for a missing machine.
            snapshot.body_state = latestSample.body_state ?? "";
            snapshot.weapon_state = latestSample.weapon_state ?? "";
            snapshot.aim_state = latestSample.aim_state ?? "";
            snapshot.state_summary = latestSample.state_summary ?? "";

            if (telemetry.death.killer != null && snapshot.id == telemetry.death.killer.id)
                snapshot.is_killer = true;

            PopulatePerceptionSummary(telemetry, snapshot);
            telemetry.death.nearby_enemies.Add(snapshot);
            addedIds.Add(enemyId);
        }
    }

    /// <summary>
    /// Linear scan that does not depend on track order; returns null for an empty track or when
    /// every sample is after deathTime, and on equal times keeps the earlier entry.
    /// </summary>
    private EnemySample GetLatestSampleAtOrBefore(List<EnemySample> samples, float deathTime)
    {
        EnemySample latest = null;

        for (int i = 0; i < samples.Count; i++)
        {
            EnemySample sample = samples[i];
            if (sample.t > deathTime)
                continue;

            if (latest == null || sample.t > latest.t)
                latest = sample;
        }

        return latest;
    }

    private string ResolveEnemyTypeFromTelemetry(RunTelemetry telemetry, string enemyId)
    {
        // Resolve enemy_type from telemetry when NPC tracks only have instance ids.
        // Try killer type first, then damage-event attacker types for this enemy id.
        if (telemetry == null || string.IsNullOrEmpty(enemyId))
            return "Unknown";

        // Killer snapshot may already contain a readable type.
        if (telemetry.death != null && telemetry.death.killer.id == enemyId)
        {
            string killerType = telemetry.death.killer.type;
            // Both casings of the placeholder are rejected so a candidate or damage event can
            // supply a real type.
            if (!string.IsNullOrEmpty(killerType) && killerType != "unknown" && killerType != "Unknown")
                return killerType;
        }

        // Death candidates are richer than final killer when multiple attackers exist.
        if (telemetry.death != null && telemetry.death.candidates != null)
        {
            for (int i = 0; i < telemetry.death.candidates.Count; i++)
            {
                DeathCandidate candidate = telemetry.death.candidates[i];
                if (candidate.attacker_id == enemyId && !string.IsNullOrEmpty(candidate.attacker_type))
                    return candidate.attacker_type;
            }
        }

        // Fall back to the most recent damage event from this attacker.
        for (int i = telemetry.events.Count - 1; i >= 0; i--)
        {
            TelemetryEvent evt = telemetry.events[i];
            if (evt.type != "damage_taken")
                continue;
            if (evt.attacker_id != enemyId)
                continue;
            if (!string.IsNullOrEmpty(evt.attacker_type))
                return evt.attacker_type;
        }

        return "Unknown";
    }

    /// <summary>
    /// Fills the perception fields from the enemy's whole stored track; with no track the fields
    /// keep their defaults. first_saw_t and last_saw_t stay -1 when the enemy never saw the player,
    /// and 4 seeing samples at a 0.5 s interval give a saw_duration of 2 s even if those samples
    /// were not consecutive.
    /// </summary>
    private void PopulatePerceptionSummary(RunTelemetry telemetry, EnemySnapshot enemySnapshot)
    {
        if (telemetry == null || enemySnapshot == null)
            return;

        if (!telemetry.enemy_tracks.TryGetValue(enemySnapshot.id, out List<EnemySample> samples) || samples == null || samples.Count == 0)
            return;

        bool everSaw = false;
        float firstSeenT = -1f;
        float lastSeenT = -1f;
        int sawCount = 0;

        for (int i = 0; i < samples.Count; i++)
        {
            EnemySample sample = samples[i];
            if (!sample.saw_player)
                continue;

            if (!everSaw)
            {
                everSaw = true;
                firstSeenT = sample.t;
            }

            lastSeenT = sample.t;
            sawCount++;
        }

        enemySnapshot.ever_saw_player = everSaw;
        enemySnapshot.first_saw_t = firstSeenT;
        enemySnapshot.last_saw_t = lastSeenT;
        enemySnapshot.saw_duration = sawCount * TelemetryConstants.SampleInterval;
    }

    /// <summary>
    /// Drops team-index-0 entries that are not the killer and dealt no damage, so bodies of that
    /// team stay only when they were involved in the death; entries of other teams are never
    /// removed here.
    /// </summary>
    private static void RemoveUnrelatedNeutralBodies(RunTelemetry telemetry, List<EnemySnapshot> enemies)
    {
        if (enemies == null)
            return;

        // With no killer the id falls back to an empty string, so the id comparison never holds
        // back any entry.
        string killerId = telemetry?.death?.killer?.id ?? "";
        enemies.RemoveAll(e =>
            e != null
            && e.team_index == 0
            && !e.is_killer
            && e.id != killerId
            && !e.did_damage
            && !e.attacked_player);
    }

    /// <summary>
    /// Recomputes the counts from zero over the enemies returned by
    /// DeathVizEnemyPolicy.GetReplayEnemySnapshots; each enemy counts in at most one of dead or
    /// alive and in one of attacker, saw-only or passive. An entry with both health flags false, as
    /// after a missing HealthComponent, counts in neither dead nor alive.
    /// </summary>
    private void PopulateEnemySummary(RunTelemetry telemetry)
    {
        if (telemetry == null || telemetry.death == null)
            return;

        DeathSnapshot death = telemetry.death;
        death.enemy_summary_window_seconds = TelemetryConstants.SlidingWindowSeconds;
        death.alive_enemy_count = 0;
        death.dead_enemy_count_in_replay_window = 0;
        death.attacker_enemy_count = 0;
        death.saw_only_enemy_count = 0;
        death.passive_enemy_count = 0;

        List<EnemySnapshot> enemiesToCount = DeathVizEnemyPolicy.GetReplayEnemySnapshots(telemetry);

        foreach (EnemySnapshot enemy in enemiesToCount)
        {
            if (enemy.is_dead)
                death.dead_enemy_count_in_replay_window++;
            else if (enemy.is_alive)
                death.alive_enemy_count++;

            // Attacker status takes priority, so an enemy that saw the player and also hit it
            // counts only as an attacker.
            if (enemy.did_damage || enemy.attacked_player || enemy.is_killer)
            {
                death.attacker_enemy_count++;
            }
            else if (enemy.saw_but_did_not_attack)
            {
                death.saw_only_enemy_count++;
            }
            else
            {
                death.passive_enemy_count++;
            }
        }
    }

    /// <summary>
    /// Counts kills timed in [death − window, death], both ends included, without the id or cache
    /// checks that PopulateDeadEnemiesInReplayWindow applies, so its result can exceed that list's
    /// length.
    /// </summary>
    private int CountDeadEnemiesInReplayWindow(RunTelemetry telemetry)
    {
        if (telemetry == null || telemetry.death == null)
            return 0;

        float deathTime = telemetry.death.t;
        float windowStart = deathTime - TelemetryConstants.SlidingWindowSeconds;
        int count = 0;

        foreach (KeyValuePair<string, float> kvp in recentMonsterDeaths)
        {
            float diedAt = kvp.Value;
            if (diedAt < windowStart || diedAt > deathTime)
                continue;

            count++;
        }

        return count;
    }

    // Health capture: read hp/shield/barrier from HealthComponent.
    private static void CaptureHealthFields(CharacterBody enemyBody, EnemySample sample)
    {
        // A null body or sample leaves the sample as it is.
        if (enemyBody == null || sample == null)
            return;

        HealthComponent health = enemyBody.healthComponent;
        if (health == null)
        {
            // Without a HealthComponent every numeric health field is -1 and both life flags are
            // false, marking the health as unknown.
            sample.hp = -1f;
            sample.shield = -1f;
            sample.barrier = -1f;
            sample.combined_health = -1f;
            sample.full_combined_health = -1f;
            sample.health_fraction = -1f;
            sample.is_alive = false;
            sample.is_dead = false;
            return;
        }

        sample.hp = health.health;
        sample.shield = health.shield;
        sample.barrier = health.barrier;
        sample.combined_health = health.combinedHealth;
        sample.full_combined_health = health.fullCombinedHealth;
        // Fraction of the full pool left, e.g. combined 30 of full 120 gives 0.25; it is clamped
        // to [0, 1] and is -1 when the full pool is zero, which avoids dividing by zero.
        sample.health_fraction = health.fullCombinedHealth > 0f
            ? Mathf.Clamp01(health.combinedHealth / health.fullCombinedHealth)
            : -1f;
        // A body still flagged alive but with zero combined health is recorded as dead, so is_dead
        // is always the opposite of is_alive here.
        sample.is_alive = health.alive && health.combinedHealth > 0f;
        sample.is_dead = !sample.is_alive;
    }

    /// <summary>
    /// Applies the same rules as the EnemySample overload, written against EnemySnapshot fields.
    /// </summary>
    private static void CaptureHealthFields(CharacterBody enemyBody, EnemySnapshot snapshot)
    {
        if (enemyBody == null || snapshot == null)
            return;

        HealthComponent health = enemyBody.healthComponent;
        if (health == null)
        {
            snapshot.hp = -1f;
            snapshot.shield = -1f;
            snapshot.barrier = -1f;
            snapshot.combined_health = -1f;
            snapshot.full_combined_health = -1f;
            snapshot.health_fraction = -1f;
            snapshot.is_alive = false;
            snapshot.is_dead = false;
            return;
        }

        snapshot.hp = health.health;
        snapshot.shield = health.shield;
        snapshot.barrier = health.barrier;
        snapshot.combined_health = health.combinedHealth;
        snapshot.full_combined_health = health.fullCombinedHealth;
        snapshot.health_fraction = health.fullCombinedHealth > 0f
            ? Mathf.Clamp01(health.combinedHealth / health.fullCombinedHealth)
            : -1f;
        snapshot.is_alive = health.alive && health.combinedHealth > 0f;
        snapshot.is_dead = !snapshot.is_alive;
    }

    /// <summary>
    /// Copies the last-seen health unchanged, so a track-based snapshot shows health up to
    /// RecentTrackFallbackMaxAge seconds old.
    /// </summary>
    private static void CopyHealthFields(EnemySample sample, EnemySnapshot snapshot)
    {
        if (sample == null || snapshot == null)
            return;

        snapshot.hp = sample.hp;
        snapshot.shield = sample.shield;
        snapshot.barrier = sample.barrier;
        snapshot.combined_health = sample.combined_health;
        snapshot.full_combined_health = sample.full_combined_health;
        snapshot.health_fraction = sample.health_fraction;
        snapshot.is_alive = sample.is_alive;
        snapshot.is_dead = sample.is_dead;
    }

    // State capture: read Body / Weapon / Aim EntityStateMachine states.
    private static void CaptureStateFields(CharacterBody enemyBody, EnemySample sample)
    {
        // All three machines are read on the same call, so the summary matches the individual
        // fields.
        sample.body_state = GetStateTypeName(enemyBody.gameObject, "Body");
        sample.weapon_state = GetStateTypeName(enemyBody.gameObject, "Weapon");
        sample.aim_state = GetStateTypeName(enemyBody.gameObject, "Aim");
        sample.state_summary = BuildStateSummary(sample.body_state, sample.weapon_state, sample.aim_state);
    }

    /// <summary>
    /// Returns the full type name of the current state of the first EntityStateMachine on the
    /// object whose customName matches; it stops at that first match even when its state is null,
    /// and returns an empty string when there is no object, no match or no state.
    /// </summary>
    private static string GetStateTypeName(GameObject obj, string machineName)
    {
        if (obj == null) return "";
        EntityStateMachine[] machines = obj.GetComponents<EntityStateMachine>();
        for (int i = 0; i < machines.Length; i++)
        {
            EntityStateMachine sm = machines[i];
            if (sm == null) continue;
            if (sm.customName != machineName) continue;
            if (sm.state == null) return "";

            Type t = sm.state.GetType();
            return t.FullName ?? t.Name ?? "";
        }
        return "";
    }

    /// <summary>
    /// Joins only the non-empty states in Body, Weapon, Aim order; with an empty weapon state the
    /// result is "Body=X | Aim=Y", and with all three empty it is an empty string.
    /// </summary>
    private static string BuildStateSummary(string bodyState, string weaponState, string aimState)
    {
        List<string> parts = new List<string>();
        if (!string.IsNullOrEmpty(bodyState)) parts.Add("Body=" + bodyState);
        if (!string.IsNullOrEmpty(weaponState)) parts.Add("Weapon=" + weaponState);
        if (!string.IsNullOrEmpty(aimState)) parts.Add("Aim=" + aimState);
        return string.Join(" | ", parts);
    }

    // Snapshot a dead enemy immediately when DamageReport is processed.
    private EnemySnapshot BuildDeadEnemySnapshot(CharacterBody victimBody, string enemyId)
    {
        // A null body yields a blank snapshot with default field values.
        EnemySnapshot snapshot = new EnemySnapshot();
        if (victimBody == null)
            return snapshot;

        snapshot.id = enemyId;
        snapshot.type = victimBody.baseNameToken ?? "Unknown";
        snapshot.team_index = victimBody.teamComponent != null ? (int)victimBody.teamComponent.teamIndex : -1;

        Vector3 pos = victimBody.corePosition;
        snapshot.pos = new float[] { pos.x, pos.y, pos.z };

        // Capture health fields at death time.
        CaptureHealthFields(victimBody, snapshot);

        // The snapshot is forced to dead whatever the component reported; Max turns negatives,
        // including the -1 unknown marker, into 0, while shield, barrier and full health keep
        // whatever was read.
        snapshot.is_alive = false;
        snapshot.is_dead = true;
        snapshot.hp = Mathf.Max(0f, snapshot.hp);
        snapshot.combined_health = Mathf.Max(0f, snapshot.combined_health);
        snapshot.health_fraction = 0f;

        // States are read while the body still exists, since it may be destroyed before the
        // player's death is processed.
        snapshot.body_state = GetStateTypeName(victimBody.gameObject, "Body");
        snapshot.weapon_state = GetStateTypeName(victimBody.gameObject, "Weapon");
        snapshot.aim_state = GetStateTypeName(victimBody.gameObject, "Aim");
        snapshot.state_summary = BuildStateSummary(snapshot.body_state, snapshot.weapon_state, snapshot.aim_state);

        return snapshot;
    }

    // Populate dead-in-window enemies from recent snapshot cache.
    private void PopulateDeadEnemiesInReplayWindow(RunTelemetry telemetry, Vector3 playerPos, HashSet<string> liveOrRecentIds)
    {
        // Adds a cached snapshot for each kill timed in [death − window, death], both ends
        // included; with a 10 s window and death at t=100, a kill at 95 is added and kills at 89
        // or 101 are not. Ids already listed as live or recent, and ids with no cached snapshot,
        // are skipped.
        if (telemetry == null || telemetry.death == null)
            return;

        float deathTime = telemetry.death.t;
        float windowStart = deathTime - TelemetryConstants.SlidingWindowSeconds;

        foreach (KeyValuePair<string, float> kvp in recentMonsterDeaths)
        {
            string enemyId = kvp.Key;
            float diedAt = kvp.Value;

            if (diedAt < windowStart || diedAt > deathTime)
                continue;

            if (liveOrRecentIds != null && liveOrRecentIds.Contains(enemyId))
                continue;

            if (!recentMonsterDeathSnapshots.TryGetValue(enemyId, out EnemySnapshot cached))
                continue;

            // The damage and flag passes write into list entries, so working on a copy leaves the
            // cached snapshot unchanged for later deaths.
            EnemySnapshot snapshot = CloneEnemySnapshot(cached);
            // The cached snapshot has no distance, so it is measured here against the player's
            // death position.
            Vector3 pos = new Vector3(snapshot.pos[0], snapshot.pos[1], snapshot.pos[2]);
            snapshot.distance_to_player = Vector3.Distance(playerPos, pos);
            snapshot.is_alive = false;
            snapshot.is_dead = true;

            if (telemetry.death.killer != null && snapshot.id == telemetry.death.killer.id)
            {
                snapshot.is_killer = true;
            }

            PopulatePerceptionSummary(telemetry, snapshot);
            telemetry.death.dead_enemies_in_replay_window.Add(snapshot);
        }
    }

    // Clone an EnemySnapshot to avoid sharing references.
    private EnemySnapshot CloneEnemySnapshot(EnemySnapshot src)
    {
        // Copies every field one by one; pos gets a fresh three-element array, so the source must
        // hold at least three values, while strings are shared, which has no effect since strings
        // cannot change.
        EnemySnapshot clone = new EnemySnapshot();
        if (src == null)
            return clone;

        clone.id = src.id;
        clone.type = src.type;
        clone.team_index = src.team_index;
        clone.pos = new float[] { src.pos[0], src.pos[1], src.pos[2] };

        clone.did_damage = src.did_damage;
        clone.is_killer = src.is_killer;
        clone.damage_total = src.damage_total;
        clone.last_hit_t = src.last_hit_t;
        clone.distance_to_player = src.distance_to_player;
        clone.hit_count = src.hit_count;
        clone.time_since_last_hit = src.time_since_last_hit;

        clone.ever_saw_player = src.ever_saw_player;
        clone.first_saw_t = src.first_saw_t;
        clone.last_saw_t = src.last_saw_t;
        clone.saw_duration = src.saw_duration;
        clone.saw_but_did_not_attack = src.saw_but_did_not_attack;
        clone.attacked_player = src.attacked_player;

        clone.hp = src.hp;
        clone.shield = src.shield;
        clone.barrier = src.barrier;
        clone.combined_health = src.combined_health;
        clone.full_combined_health = src.full_combined_health;
        clone.health_fraction = src.health_fraction;
        clone.is_alive = src.is_alive;
        clone.is_dead = src.is_dead;

        clone.body_state = src.body_state;
        clone.weapon_state = src.weapon_state;
        clone.aim_state = src.aim_state;
        clone.state_summary = src.state_summary;

        return clone;
    }
}
