/*
 * Follows live projectiles over time and links them to damage events. DiscoverActiveProjectiles
 * and TrackActiveProjectiles record every ProjectileController into
 * RunTelemetry.projectile_tracks, keyed by game object instance id, with owner, launch-time state
 * names and timed positions. CleanupProjectileTracks trims samples to a sliding window and drops
 * tracks with neither samples nor hit evidence. When a damage event names a tracked projectile as
 * its inflictor, MarkProjectileAsImportant flags the track and TryApplyOwnerEvidence copies owner,
 * position, state and path evidence back onto the event.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

public class ProjectileTracker
{
    /// <summary>
    /// One world unit; it is the minimum both for the summed sampled path and for the gap between
    /// first sample and impact point in HasProjectilePathEvidence.
    /// </summary>
    private const float MinimumProjectileTravelDistance = 1.0f;

    /// <summary>
    /// Registers projectiles not yet tracked, each with one position sample; an already tracked
    /// projectile gets only owner and launch-context refinement and no new sample. A null
    /// dictionary entry for an id is replaced by a fresh track.
    /// </summary>
    public void DiscoverActiveProjectiles(RunTelemetry telemetry, float runTimer)
    {
        if (telemetry == null) return;
        if (telemetry.projectile_tracks == null) return;

        List<ProjectileController> projectiles =
            InstanceTracker.GetInstancesList<ProjectileController>();

        for (int i = 0; i < projectiles.Count; i++)
        {
            ProjectileController projectile = projectiles[i];
            if (projectile == null || projectile.gameObject == null) continue;

            // The key is the GameObject instance id as text; damage events reach tracks through
            // inflictor_id, so the link forms only when that id is written the same way.
            string projectileId = projectile.gameObject.GetInstanceID().ToString();

            if (telemetry.projectile_tracks.TryGetValue(projectileId, out ProjectileTrack existing) &&
                existing != null)
            {
                PreserveProjectileOwnerEvidence(existing, projectile);
                CaptureLaunchContextIfMissing(existing, projectile, runTimer);
                continue;
            }

            ProjectileTrack track = new ProjectileTrack
            {
                first_seen_t = runTimer,
                last_seen_t = runTimer,
                projectile_name = projectile.gameObject.name ?? ""
            };

            ResolveProjectileOwner(
                projectile,
                out string ownerId,
                out string ownerType,
                out bool ownerIsMonster
            );

            track.owner_id = ownerId;
            track.owner_type = ownerType;
            track.owner_is_monster = ownerIsMonster;
            CaptureLaunchContextIfMissing(track, projectile, runTimer);

            Vector3 pos = projectile.transform.position;
            ProjectileSample sample = new ProjectileSample();
            sample.t = runTimer;
            sample.pos[0] = pos.x;
            sample.pos[1] = pos.y;
            sample.pos[2] = pos.z;
            track.samples.Add(sample);

            telemetry.projectile_tracks[projectileId] = track;
        }
    }

    /// <summary>
    /// Per live projectile, creates a track if needed, appends a timestamped position, trims
    /// samples older than SlidingWindowSeconds and recomputes the closest approach from
    /// player_samples. Returns at once without a player body.
    /// </summary>
    public void TrackActiveProjectiles(
        RunTelemetry telemetry,
        CharacterBody playerBody,
        float runTimer)
    {
        if (telemetry == null || playerBody == null) return;

        List<ProjectileController> projectiles =
            InstanceTracker.GetInstancesList<ProjectileController>();

        for (int i = 0; i < projectiles.Count; i++)
        {
            ProjectileController projectile = projectiles[i];
            if (projectile == null || projectile.gameObject == null) continue;

            string projectileId = projectile.gameObject.GetInstanceID().ToString();

            if (!telemetry.projectile_tracks.TryGetValue(projectileId, out ProjectileTrack track))
            {
                track = new ProjectileTrack();
                // first_seen_t is set only when the track is created here, while last_seen_t
                // follows every call.
                track.first_seen_t = runTimer;
                telemetry.projectile_tracks[projectileId] = track;
            }

            CaptureLaunchContextIfMissing(track, projectile, runTimer);
            track.last_seen_t = runTimer;
            track.projectile_name = projectile.gameObject.name ?? "";
            PreserveProjectileOwnerEvidence(track, projectile);

            Vector3 pos = projectile.transform.position;
            ProjectileSample sample = new ProjectileSample();
            sample.t = runTimer;
            sample.pos[0] = pos.x;
            sample.pos[1] = pos.y;
            sample.pos[2] = pos.z;
            track.samples.Add(sample);

            // The sample just added has t equal to runTimer, so with a non-negative window the
            // trim cannot empty the track. Example: at runTimer 40, a window of 10 drops samples
            // with t below 30.
            float cutoff = runTimer - TelemetryConstants.SlidingWindowSeconds;
            track.samples.RemoveAll(s => s.t < cutoff);
            RecalculateRetainedMinDistanceToPlayer(telemetry, track);
        }
    }

    /// <summary>
    /// Late owner binding for a projectile's damage. When the event still has no
    /// known attacker but the projectile's track does, the track's owner is
    /// copied onto the event together with position, state and distance evidence.
    /// Returns whether the owner was refined.
    /// </summary>
    public bool TryApplyOwnerEvidence(RunTelemetry telemetry, TelemetryEvent damageEvent)
    {
        if (telemetry == null || damageEvent == null) return false;
        if (string.IsNullOrWhiteSpace(damageEvent.inflictor_id)) return false;
        if (telemetry.projectile_tracks == null) return false;

        if (!telemetry.projectile_tracks.TryGetValue(damageEvent.inflictor_id, out ProjectileTrack track))
            return false;
        if (track == null) return false;

        // Motion and path evidence is stamped on the event even when the method later returns
        // false.
        ApplyTrackEvidenceToEvent(track, damageEvent);

        bool ownerKnownOnTrack = !IsUnknownId(track.owner_id);
        bool ownerUnknownOnEvent = IsUnknownId(damageEvent.attacker_id);
        // Only an event whose attacker is unknown (blank, unknown or -1) takes its owner from the
        // track; a known attacker is not overwritten here.
        bool refineOwner = ownerUnknownOnEvent && ownerKnownOnTrack;

        if (!refineOwner) return false;

        damageEvent.attacker_id = track.owner_id;
        damageEvent.attacker_type = string.IsNullOrWhiteSpace(track.owner_type)
            ? "Unknown"
            : track.owner_type;
        damageEvent.has_attacker = true;
        damageEvent.is_environmental = false;
        // The hit is relabelled projectile only when nothing else explains it: no blast origin, no
        // blast radius above 0.01, no DoT index or chain, and a hit kind that normalizes to
        // unknown. The unknown_signature is then cleared.
        if (!damageEvent.has_blast_origin &&
            (!damageEvent.has_blast_radius || damageEvent.blast_radius <= 0.01f) &&
            damageEvent.dot_index < 0 &&
            string.IsNullOrWhiteSpace(damageEvent.dot_chain_id) &&
            DeathVizHitPolicy.NormalizeHitKind(damageEvent.hit_kind) == "unknown")
        {
            damageEvent.hit_kind = "projectile";
            damageEvent.unknown_signature = "";
        }
        if (string.IsNullOrWhiteSpace(damageEvent.inflictor_name))
            damageEvent.inflictor_name = track.projectile_name ?? "";

        EnemySample enemySample;
        // The owner's enemy sample closest in time to the hit supplies position and state names,
        // however far that sample lies from the hit time.
        if (TryFindNearestEnemySample(telemetry, track.owner_id, damageEvent.t, out enemySample) && enemySample != null)
        {
            damageEvent.has_attacker_position = true;
            damageEvent.attacker_pos[0] = enemySample.pos[0];
            damageEvent.attacker_pos[1] = enemySample.pos[1];
            damageEvent.attacker_pos[2] = enemySample.pos[2];
            damageEvent.attacker_body_state = enemySample.body_state ?? "";
            damageEvent.attacker_weapon_state = enemySample.weapon_state ?? "";
            damageEvent.attacker_aim_state = enemySample.aim_state ?? "";
            damageEvent.attacker_state_summary = enemySample.state_summary ?? "";

            // Distance and height difference are recomputed from that sample only when the victim
            // position was recorded; otherwise the event's earlier distance stays.
            if (damageEvent.has_victim_position)
            {
                Vector3 attackerPos = Vec3(enemySample.pos);
                Vector3 victimPos = Vec3(damageEvent.victim_pos);
                damageEvent.distance_to_player = Vector3.Distance(attackerPos, victimPos);
                damageEvent.vertical_distance_to_player = attackerPos.y - victimPos.y;
            }
        }

        // Applied again now that attacker_id is set. Launch states override the enemy-sample
        // states copied above whenever the launch recorded any, and since attacker_id now equals
        // the track owner, the owner-mismatch check cannot block them.
        ApplyTrackEvidenceToEvent(track, damageEvent);
        damageEvent.attribution_method = "projectile_owner_track";
        damageEvent.attribution_confidence = "linked";
        damageEvent.attribution_inferred = false;
        // The projectile id doubles as the attribution chain id, so events from the same
        // projectile share a chain.
        damageEvent.attribution_chain_id = damageEvent.inflictor_id;
        AppendEventSource(damageEvent, "projectile_owner_track");

        return true;
    }

    /// <summary>
    /// Copies sample count and summed travel distance from the track to the event, records the
    /// path-evidence flag on both, and normalizes the event. Then, when the launch captured any
    /// state names and the track owner does not conflict with a known event attacker, it replaces
    /// the event's attacker states with the launch states.
    /// </summary>
    public static void ApplyTrackEvidenceToEvent(ProjectileTrack track, TelemetryEvent damageEvent)
    {
        if (track == null || damageEvent == null) return;

        int sampleCount;
        float travelDistance;
        GetProjectileMotionEvidence(track, out sampleCount, out travelDistance);
        damageEvent.projectile_sample_count = sampleCount;
        damageEvent.projectile_travel_distance = travelDistance;

        // Persist durable motion/impact evidence on the track. Projectiles are
        // often destroyed before the run report is written; hit-time deadly flags
        // remain on the event, but skim/path evidence is carried forward here.
        bool hasPathEvidence = HasProjectilePathEvidence(track, damageEvent);
        track.has_projectile_path_evidence = hasPathEvidence;
        damageEvent.has_projectile_path_evidence = hasPathEvidence;

        DeathVizHitPolicy.ApplyRuntimeSemanticNormalization(damageEvent);

        bool launchHasStateEvidence =
            !string.IsNullOrWhiteSpace(track.launch_body_state) ||
            !string.IsNullOrWhiteSpace(track.launch_weapon_state) ||
            !string.IsNullOrWhiteSpace(track.launch_aim_state);

        bool ownerDiffersFromLaunchContext =
            !IsUnknownId(track.owner_id) &&
            !IsUnknownId(damageEvent.attacker_id) &&
            track.owner_id != damageEvent.attacker_id;

        // An unknown attacker on the event does not count as a conflict, so launch states are
        // still applied to it.
        if (!launchHasStateEvidence || ownerDiffersFromLaunchContext)
        {
            // The owner may have changed after launch, for example after transferring bodies.
            // Keep this conservative: do not attach bogus spawn-state as a killing cause.
            return;
        }

        damageEvent.attacker_body_state = track.launch_body_state ?? "";
        damageEvent.attacker_weapon_state = track.launch_weapon_state ?? "";
        damageEvent.attacker_aim_state = track.launch_aim_state ?? "";
        damageEvent.attacker_state_summary = track.launch_state_summary ?? "";
    }

    /// <summary>
    /// True when at least two valid samples sum to 1 unit of travel. Failing that, it is true when
    /// the first valid sample lies at least 1 unit from the impact reference: the blast origin if
    /// present, else the victim position. Example: samples at x 0, 0.4 and 0.8 travel only 0.8, but
    /// a blast origin at x 3 is 3 units from the first sample, so the result is true.
    /// </summary>
    public static bool HasProjectilePathEvidence(ProjectileTrack track, TelemetryEvent damageEvent)
    {
        if (track == null) return false;

        int sampleCount;
        float travelDistance;
        GetProjectileMotionEvidence(track, out sampleCount, out travelDistance);

        if (sampleCount >= 2 && travelDistance >= MinimumProjectileTravelDistance)
        {
            return true;
        }

        ProjectileSample firstSample = null;
        if (track.samples != null)
        {
            for (int i = 0; i < track.samples.Count; i++)
            {
                ProjectileSample sample = track.samples[i];
                if (sample == null || sample.pos == null || sample.pos.Length < 3) continue;
                firstSample = sample;
                break;
            }
        }

        // A track with no valid sample, or no damage event to compare with, gives false.
        if (firstSample == null || damageEvent == null) return false;

        float[] referencePos = null;
        if (damageEvent.has_blast_origin && damageEvent.blast_origin != null && damageEvent.blast_origin.Length >= 3)
        {
            referencePos = damageEvent.blast_origin;
        }
        else if (damageEvent.has_victim_position && damageEvent.victim_pos != null && damageEvent.victim_pos.Length >= 3)
        {
            referencePos = damageEvent.victim_pos;
        }

        if (referencePos == null) return false;

        float pathDistance = Vector3.Distance(Vec3(firstSample.pos), Vec3(referencePos));
        return pathDistance >= MinimumProjectileTravelDistance;
    }

    /// <summary>
    /// Samples that are null or have fewer than three coordinates are skipped without breaking the
    /// sum, so distance runs between consecutive valid samples. Example: valid samples at (0,0,0),
    /// (3,4,0) and (3,4,2) give a count of 3 and travel 5 + 2 = 7.
    /// </summary>
    private static void GetProjectileMotionEvidence(ProjectileTrack track, out int sampleCount, out float travelled)
    {
        sampleCount = 0;
        travelled = 0.0f;
        if (track == null || track.samples == null) return;

        ProjectileSample previous = null;
        for (int i = 0; i < track.samples.Count; i++)
        {
            ProjectileSample sample = track.samples[i];
            if (sample == null || sample.pos == null || sample.pos.Length < 3) continue;

            sampleCount++;
            if (previous != null)
            {
                travelled += Vector3.Distance(Vec3(previous.pos), Vec3(sample.pos));
            }
            previous = sample;
        }
    }

    /// <summary>
    /// Flags the inflictor's track as having hit the player, and as the killing projectile when the
    /// event is a killing blow, creating a track if none exists. It pushes the event's name, owner
    /// and type onto the track. Unlike PreserveProjectileOwnerEvidence, it overwrites the owner
    /// whenever the event's attacker id is known, and it ends by applying track evidence back to
    /// the event.
    /// </summary>
    public void MarkProjectileAsImportant(RunTelemetry telemetry, TelemetryEvent damageEvent, float runTimer)
    {
        if (telemetry == null || damageEvent == null) return;
        if (string.IsNullOrWhiteSpace(damageEvent.inflictor_id)) return;

        string projectileId = damageEvent.inflictor_id;

        if (!telemetry.projectile_tracks.TryGetValue(projectileId, out ProjectileTrack track))
        {
            track = new ProjectileTrack();
            track.first_seen_t = runTimer;
            track.last_seen_t = runTimer;
            telemetry.projectile_tracks[projectileId] = track;
        }

        track.hit_player = true;
        track.has_damage_evidence = true;

        if (damageEvent.is_killing_blow)
        {
            track.is_killing_projectile = true;
        }

        if (!string.IsNullOrWhiteSpace(damageEvent.inflictor_name))
        {
            track.projectile_name = damageEvent.inflictor_name;
        }

        if (!IsUnknownId(damageEvent.attacker_id))
        {
            track.owner_id = damageEvent.attacker_id;
        }

        if (!string.IsNullOrWhiteSpace(damageEvent.attacker_type))
        {
            track.owner_type = damageEvent.attacker_type;
        }

        // The monster flag only ever turns on; it is set when the owner type is a token ending in
        // _BODY_NAME, compared case-insensitively.
        track.owner_is_monster = track.owner_is_monster ||
            (!string.IsNullOrWhiteSpace(track.owner_type) &&
             track.owner_type.EndsWith("_BODY_NAME", System.StringComparison.OrdinalIgnoreCase));

        ApplyTrackEvidenceToEvent(track, damageEvent);
    }

    /// <summary>
    /// Lighter overload keyed by inflictor id alone: it sets hit_player and, if asked, the killing
    /// flag, but not has_damage_evidence. A newly created track starts with an unknown owner.
    /// </summary>
    public void MarkProjectileAsImportant(
        RunTelemetry telemetry,
        string inflictorId,
        bool isKillingProjectile,
        float runTimer
    )
    {
        if (telemetry == null || string.IsNullOrWhiteSpace(inflictorId)) return;

        if (!telemetry.projectile_tracks.TryGetValue(inflictorId, out ProjectileTrack track))
        {
            track = new ProjectileTrack();
            track.owner_id = "unknown";
            track.owner_type = "Unknown";
            track.first_seen_t = runTimer;
            track.last_seen_t = runTimer;
            telemetry.projectile_tracks[inflictorId] = track;
        }

        track.hit_player = true;

        if (isKillingProjectile)
        {
            track.is_killing_projectile = true;
        }
    }

    /// <summary>
    /// Two passes: first every track's samples are trimmed to the sliding window and its closest
    /// approach recomputed; then tracks that are null, or have no samples left and no hit or damage
    /// evidence, are removed. Keys are collected before removal because a Dictionary cannot be
    /// changed while it is enumerated.
    /// </summary>
    public void CleanupProjectileTracks(RunTelemetry telemetry, float runTimer)
    {
        if (telemetry == null || telemetry.projectile_tracks == null) return;

        float cutoff = runTimer - TelemetryConstants.SlidingWindowSeconds;
        foreach (KeyValuePair<string, ProjectileTrack> pair in telemetry.projectile_tracks)
        {
            ProjectileTrack track = pair.Value;
            if (track == null) continue;

            track.samples.RemoveAll(s => s.t < cutoff);
            RecalculateRetainedMinDistanceToPlayer(telemetry, track);
        }

        List<string> toRemove = new List<string>();
        foreach (KeyValuePair<string, ProjectileTrack> pair in telemetry.projectile_tracks)
        {
            ProjectileTrack track = pair.Value;
            if (track == null)
            {
                toRemove.Add(pair.Key);
                continue;
            }

            bool hasHitEvidence = track.hit_player || track.is_killing_projectile || track.has_damage_evidence;

            if (track.samples.Count == 0 && !hasHitEvidence)
            {
                toRemove.Add(pair.Key);
            }
        }

        for (int i = 0; i < toRemove.Count; i++)
        {
            telemetry.projectile_tracks.Remove(toRemove[i]);
        }
    }

    /// <summary>
    /// Re-resolves the controller's owner on each call. An unresolved owner changes nothing, and a
    /// known owner is written only into a track whose owner is still unknown.
    /// </summary>
    private static void PreserveProjectileOwnerEvidence(
        ProjectileTrack track,
        ProjectileController projectile)
    {
        if (track == null || projectile == null) return;

        ResolveProjectileOwner(
            projectile,
            out string ownerId,
            out string ownerType,
            out bool ownerIsMonster
        );

        if (IsUnknownId(ownerId)) return;

        if (IsUnknownId(track.owner_id))
        {
            track.owner_id = ownerId;
            track.owner_type = ownerType;
            track.owner_is_monster = ownerIsMonster;
        }
        else if (string.Equals(track.owner_id, ownerId, System.StringComparison.Ordinal))
        {
            // A resolved owner is never replaced by a different one; only the
            // same owner may refine its type and monster flag.
            if (IsUnknownOwnerType(track.owner_type) && !IsUnknownOwnerType(ownerType))
            {
                track.owner_type = ownerType;
            }

            if (ownerIsMonster) track.owner_is_monster = true;
        }
    }

    /// <summary>
    /// Treats blank, Unknown and Unknown_Attacker, case-insensitively, as no type.
    /// </summary>
    private static bool IsUnknownOwnerType(string value)
    {
        return string.IsNullOrWhiteSpace(value) ||
               string.Equals(value, "Unknown", System.StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "Unknown_Attacker", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Defaults to unknown, Unknown and false. A resolved CharacterBody gives its object's instance
    /// id, its name token or object name, and whether the hostile policy counts it. Failing that,
    /// the raw owner object's id and name are used and the monster flag stays false.
    /// </summary>
    private static void ResolveProjectileOwner(
        ProjectileController projectile,
        out string ownerId,
        out string ownerType,
        out bool ownerIsMonster)
    {
        ownerId = "unknown";
        ownerType = "Unknown";
        ownerIsMonster = false;

        if (projectile == null || projectile.owner == null) return;

        CharacterBody ownerBody = ResolveOwnerBody(projectile.owner);
        if (ownerBody != null)
        {
            ownerId = ownerBody.gameObject.GetInstanceID().ToString();
            ownerType = ownerBody.baseNameToken ?? ownerBody.name ?? "Unknown";
            ownerIsMonster = DeathVizEnemyPolicy.IsHostileBody(ownerBody);
            return;
        }

        ownerId = projectile.owner.GetInstanceID().ToString();
        ownerType = projectile.owner.name ?? "Unknown";
    }

    /// <summary>
    /// One-shot capture of the owner's state machine names. launch_t is fixed by the first call,
    /// but the state names are retried on later calls while all three are blank, for example when
    /// no owner body was found yet, so they may be read later than launch_t.
    /// </summary>
    private static void CaptureLaunchContextIfMissing(
        ProjectileTrack track,
        ProjectileController projectile,
        float runTimer)
    {
        if (track == null || projectile == null) return;

        bool alreadyHasLaunchContext =
            !string.IsNullOrWhiteSpace(track.launch_body_state) ||
            !string.IsNullOrWhiteSpace(track.launch_weapon_state) ||
            !string.IsNullOrWhiteSpace(track.launch_aim_state);

        if (alreadyHasLaunchContext) return;

        if (track.launch_t < 0.0f)
        {
            track.launch_t = runTimer;
        }

        CharacterBody ownerBody = ResolveOwnerBody(projectile.owner);
        if (ownerBody == null) return;

        GameObject ownerObject = ownerBody.gameObject;
        track.launch_body_state = GetStateTypeName(ownerObject, "Body");
        track.launch_weapon_state = GetStateTypeName(ownerObject, "Weapon");
        track.launch_aim_state = GetStateTypeName(ownerObject, "Aim");
        track.launch_state_summary = BuildStateSummary(
            track.launch_body_state,
            track.launch_weapon_state,
            track.launch_aim_state);
    }

    /// <summary>
    /// Returns the full type name of the current state of the first EntityStateMachine whose
    /// customName matches; a matching machine with no state returns empty without checking further
    /// machines.
    /// </summary>
    private static string GetStateTypeName(GameObject obj, string machineName)
    {
        if (obj == null) return "";

        EntityStateMachine[] machines = obj.GetComponents<EntityStateMachine>();
        for (int i = 0; i < machines.Length; i++)
        {
            EntityStateMachine machine = machines[i];
            if (machine == null || machine.customName != machineName) continue;
            if (machine.state == null) return "";

            System.Type type = machine.state.GetType();
            return type.FullName ?? type.Name ?? "";
        }

        return "";
    }

    /// <summary>
    /// Joins only non-blank parts: body X and aim Z with no weapon give "Body=X | Aim=Z", and all
    /// blank gives an empty string.
    /// </summary>
    private static string BuildStateSummary(string bodyState, string weaponState, string aimState)
    {
        List<string> parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(bodyState)) parts.Add("Body=" + bodyState);
        if (!string.IsNullOrWhiteSpace(weaponState)) parts.Add("Weapon=" + weaponState);
        if (!string.IsNullOrWhiteSpace(aimState)) parts.Add("Aim=" + aimState);

        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Looks for a body on the owner object itself, then through a CharacterMaster's current body,
    /// then on a parent object.
    /// </summary>
    private static CharacterBody ResolveOwnerBody(GameObject owner)
    {
        if (owner == null) return null;

        CharacterBody directBody = owner.GetComponent<CharacterBody>();
        if (directBody != null) return directBody;

        CharacterMaster master = owner.GetComponent<CharacterMaster>();
        if (master != null)
        {
            CharacterBody masterBody = master.GetBody();
            if (masterBody != null) return masterBody;
        }

        return owner.GetComponentInParent<CharacterBody>();
    }

    /// <summary>
    /// Recompute the nearest-player distance over the retained samples; reset it
    /// when there is nothing to measure.
    /// </summary>
    private static void RecalculateRetainedMinDistanceToPlayer(RunTelemetry telemetry, ProjectileTrack track)
    {
        if (telemetry == null || telemetry.player_samples == null || track == null ||
            track.samples == null || track.samples.Count == 0)
        {
            if (track != null) track.min_distance_to_player = float.MaxValue;
            return;
        }

        // Each projectile sample is paired with the player sample closest in time, however far
        // apart; samples with no such player position are skipped, and if none pair, the value
        // stays float.MaxValue.
        float best = float.MaxValue;
        for (int i = 0; i < track.samples.Count; i++)
        {
            ProjectileSample sample = track.samples[i];
            if (sample == null) continue;

            if (!TryFindNearestPlayerPosition(telemetry, sample.t, out Vector3 playerPos)) continue;

            float d = Vector3.Distance(Vec3(sample.pos), playerPos);
            if (d < best) best = d;
        }

        track.min_distance_to_player = best;
    }

    /// <summary>
    /// Linear scan over all player samples; on equal time gaps the earlier entry in the list wins.
    /// </summary>
    private static bool TryFindNearestPlayerPosition(RunTelemetry telemetry, float t, out Vector3 pos)
    {
        pos = Vector3.zero;
        if (telemetry == null || telemetry.player_samples == null || telemetry.player_samples.Count == 0) return false;

        PlayerSample best = null;
        float bestDt = float.MaxValue;
        for (int i = 0; i < telemetry.player_samples.Count; i++)
        {
            PlayerSample sample = telemetry.player_samples[i];
            if (sample == null) continue;
            float dt = Mathf.Abs(sample.t - t);
            if (dt < bestDt)
            {
                best = sample;
                bestDt = dt;
            }
        }

        if (best == null) return false;

        pos = Vec3(best.pos);
        return true;
    }

    /// <summary>
    /// enemy_tracks is keyed by the same id string as owner_id; returns the sample nearest in time,
    /// with earlier entries winning ties.
    /// </summary>
    private static bool TryFindNearestEnemySample(RunTelemetry telemetry, string enemyId, float t, out EnemySample sample)
    {
        sample = null;
        if (telemetry == null || telemetry.enemy_tracks == null || string.IsNullOrWhiteSpace(enemyId)) return false;
        if (!telemetry.enemy_tracks.TryGetValue(enemyId, out List<EnemySample> samples) || samples == null || samples.Count == 0) return false;

        float bestDt = float.MaxValue;
        for (int i = 0; i < samples.Count; i++)
        {
            EnemySample candidate = samples[i];
            if (candidate == null) continue;

            float dt = Mathf.Abs(candidate.t - t);
            if (dt < bestDt)
            {
                sample = candidate;
                bestDt = dt;
            }
        }

        return sample != null;
    }

    /// <summary>
    /// Adds a marker once, joined with "+": damage_report becomes
    /// damage_report+projectile_owner_track, and a second call finds the marker already there and
    /// leaves the string as it is.
    /// </summary>
    private static void AppendEventSource(TelemetryEvent damageEvent, string sourceMarker)
    {
        if (string.IsNullOrWhiteSpace(damageEvent.source))
        {
            damageEvent.source = sourceMarker;
            return;
        }

        if (damageEvent.source.IndexOf(sourceMarker, System.StringComparison.Ordinal) >= 0)
        {
            return;
        }

        damageEvent.source = damageEvent.source + "+" + sourceMarker;
    }

    /// <summary>
    /// Null or short arrays become Vector3.zero.
    /// </summary>
    private static Vector3 Vec3(float[] value)
    {
        if (value == null || value.Length < 3) return Vector3.zero;
        return new Vector3(value[0], value[1], value[2]);
    }

    /// <summary>
    /// "-1" counts as unknown alongside blank and "unknown".
    /// </summary>
    private static bool IsUnknownId(string value)
    {
        return string.IsNullOrWhiteSpace(value) || value == "unknown" || value == "-1";
    }
}
