using System;
using System.Collections.Generic;
using BepInEx.Logging;

/// <summary>
/// Run-finalization step that upgrades every projectile_tracks entry into a
/// self-sufficient evidence object before the telemetry is written.
/// </summary>
public static class ProjectileEvidenceFinalizer
{
    /// <param name="telemetry">The run report being finalized.</param>
    /// <param name="logger">BepInEx logger (null-safe). Emits the acceptance
    /// summary: tracks_before/tracks_after/removed and hit/killing/evidence counts.</param>
    public static void FinalizeForDeath(RunTelemetry telemetry, ManualLogSource logger)
    {
        // telemetry.death is read without a null check in the first loop, so this method expects a
        // death record to be present whenever tracks exist.
        if (telemetry == null || telemetry.projectile_tracks == null) return;

        int tracksBefore = telemetry.projectile_tracks.Count;
        int hitCount = 0;
        int killingCount = 0;
        int evidenceCount = 0;
        // Removal is deferred because a Dictionary cannot be changed while it is enumerated; both
        // loops add ids here and the actual removal happens once, after the second loop.
        List<string> toRemove = new List<string>();

        // The first pass only mutates tracks in place, so that normalization afterwards sees every
        // enriched track before any retention decision is made.
        foreach (KeyValuePair<string, ProjectileTrack> pair in telemetry.projectile_tracks)
        {
            string projectileId = pair.Key;
            ProjectileTrack track = pair.Value;
            if (track == null)
            {
                // Never carry a null track into the report.
                toRemove.Add(projectileId);
                continue;
            }

            // 1. Never keep evidence past the death timestamp, so a projectile
            //    that kept flying after the killing blow no longer draws as a living
            //    missile chasing the death marker.
            TrimTrackToDeathTime(track, telemetry.death.t);

            // 2. Copy linked hit/death evidence onto the track itself. Must run
            //    before the retention filter so evidence-only tracks are not orphaned.
            EnrichFromDamageEvent(telemetry, projectileId, track);

            // 3. Make the track self-sufficient about its owner: type and monster
            //    flag resolved from the death context or a known enemy.
            EnrichOwnerFromDeathContext(telemetry, track);
        }

        // Track-derived flags remain diagnostics. Runtime blast attribution keeps
        // killing identity on the death event; do not replace a direct source with
        // whichever projectile happened to own an unresolved track.
        NormalizeAuthoritativeKillingProjectile(telemetry);

        // This second pass runs after killing flags are normalized, so the counts reflect the
        // authoritative killing projectile and not per-track guesses.
        foreach (KeyValuePair<string, ProjectileTrack> pair in telemetry.projectile_tracks)
        {
            string projectileId = pair.Key;
            ProjectileTrack track = pair.Value;
            // A null track may be added twice across both passes; removing a missing key from a
            // Dictionary is a no-op, so the duplicate is harmless, but it does inflate the removed
            // count.
            if (track == null) { toRemove.Add(projectileId); continue; }

            if (!ShouldKeepProjectile(telemetry, projectileId, track))
            {
                // Projectiles without linked damage evidence never belong in
                // projectile_tracks, and everything downstream reads from these tracks.
                toRemove.Add(projectileId);
                continue;
            }

            // The counters include only kept tracks, so hit, killing and damage_evidence describe
            // the final report and not what was discarded.
            if (track.hit_player) hitCount++;
            if (track.is_killing_projectile) killingCount++;
            if (track.has_damage_evidence) evidenceCount++;
        }

        for (int i = 0; i < toRemove.Count; i++)
        {
            telemetry.projectile_tracks.Remove(toRemove[i]);
        }

        logger?.LogInfo(
            "Projectile Evidence Finalizer: " +
            $"tracks_before={tracksBefore}, " +
            $"tracks_after={telemetry.projectile_tracks.Count}, " +
            $"removed={toRemove.Count}, " +
            $"hit={hitCount}, killing={killingCount}, damage_evidence={evidenceCount}, " +
            $"killing_hit_kind={telemetry.death?.killing_blow_hit_kind}, " +
            $"killing_inflictor={telemetry.death?.killing_blow_inflictor_name}, " +
            $"killing_inflictor_projectile_controller={telemetry.death?.killing_blow_inflictor_has_projectile_controller}");
    }

    /// <summary>
    /// Keep the track state aligned with the explicit kind recorded on the
    /// final killing event. A stale flag on a projectile makes runtime prose
    /// and post-hoc validation contradictory.
    /// </summary>
    private static void NormalizeAuthoritativeKillingProjectile(RunTelemetry telemetry)
    {
        if (telemetry == null || telemetry.projectile_tracks == null) return;

        // An empty id clears the killing flag on every track, including flags set earlier from
        // damage events or by MarkProjectileAsImportant.
        string killingProjectileId = FindAuthoritativeKillingProjectileId(telemetry);
        foreach (KeyValuePair<string, ProjectileTrack> pair in telemetry.projectile_tracks)
        {
            ProjectileTrack track = pair.Value;
            if (track == null) continue;
            // At most one track ends up flagged, and only when its key equals the inflictor id of
            // the chosen killing event.
            track.is_killing_projectile = !string.IsNullOrWhiteSpace(killingProjectileId) &&
                                          pair.Key == killingProjectileId;
        }
    }

    private static string FindAuthoritativeKillingProjectileId(RunTelemetry telemetry)
    {
        if (telemetry == null || telemetry.events == null || telemetry.death == null) return "";

        // Only the latest killing damage_taken event decides whether the death was a projectile
        // delivery; if that one was not, no projectile is credited, even when an earlier killing
        // event was.
        bool killingBlowIsProjectileDelivery = false;
        for (int i = telemetry.events.Count - 1; i >= 0; i--)
        {
            TelemetryEvent evt = telemetry.events[i];
            if (evt == null || evt.type != "damage_taken" || !evt.is_killing_blow) continue;
            killingBlowIsProjectileDelivery = DeathVizHitPolicy.IsProjectileDelivery(evt);
            break;
        }
        if (!killingBlowIsProjectileDelivery) return "";

        // When no event is authoritative, the fallback is the first projectile-delivery killing
        // damage_taken event in order; a death event is used only when no such damage event
        // exists.
        TelemetryEvent explicitFallback = null;
        for (int i = 0; i < telemetry.events.Count; i++)
        {
            TelemetryEvent evt = telemetry.events[i];
            if (evt == null || evt.type != "damage_taken" || !evt.is_killing_blow ||
                string.IsNullOrWhiteSpace(evt.inflictor_id)) continue;
            if (!DeathVizHitPolicy.IsProjectileDelivery(evt)) continue;
            // An authoritative damage event wins straight away, ahead of any death event.
            if (evt.authoritative) return evt.inflictor_id;
            if (explicitFallback == null) explicitFallback = evt;
        }

        for (int i = 0; i < telemetry.events.Count; i++)
        {
            TelemetryEvent evt = telemetry.events[i];
            if (evt == null || evt.type != "death" || string.IsNullOrWhiteSpace(evt.inflictor_id)) continue;
            if (!DeathVizHitPolicy.IsProjectileDelivery(evt)) continue;
            if (evt.authoritative) return evt.inflictor_id;
            if (explicitFallback == null) explicitFallback = evt;
        }

        return explicitFallback != null ? explicitFallback.inflictor_id : "";
    }

    /// <summary>
    /// Retention policy shared by finalization: projectiles with linked damage
    /// evidence are kept, and only those.
    /// </summary>
    private static bool ShouldKeepProjectile(RunTelemetry telemetry, string projectileId, ProjectileTrack track)
    {
        if (track == null) return false;
        if (DeathVizProjectileFilter.HasLinkedDamageEvent(telemetry, projectileId)) return true;
        return false;
    }

    /// <summary>
    /// Copy linked hit/death evidence onto the track so analysis does not
    /// have to restart attribution from raw ids.
    /// </summary>
    private static void EnrichFromDamageEvent(RunTelemetry telemetry, string projectileId, ProjectileTrack track)
    {
        TelemetryEvent evt = FindProjectileDamageEvent(telemetry, projectileId);
        if (evt == null) return;

        // The linked evidence is real damage to a player by construction.
        track.has_damage_evidence = true;
        track.hit_player = true;

        // Negative times mean unset; an existing first_seen_t is never moved, and last_seen_t only
        // grows.
        if (track.first_seen_t < 0f && evt.t >= 0f) track.first_seen_t = evt.t;
        if (evt.t >= 0f && track.last_seen_t < evt.t) track.last_seen_t = evt.t;

        // Evidence is applied before the killing flag and owner are copied from the event, so the
        // owner comparison inside it uses the track's earlier owner.
        ProjectileTracker.ApplyTrackEvidenceToEvent(track, evt);
        if (evt.is_killing_blow) track.is_killing_projectile = true;

        if (!string.IsNullOrWhiteSpace(evt.inflictor_name)) track.projectile_name = evt.inflictor_name;
        if (!IsUnknownId(evt.attacker_id)) track.owner_id = evt.attacker_id;
        if (!string.IsNullOrWhiteSpace(evt.attacker_type)) track.owner_type = evt.attacker_type;

        // The monster flag is sticky: once true it stays true, and a type token ending in
        // _BODY_NAME also sets it.
        track.owner_is_monster = track.owner_is_monster ||
            (!string.IsNullOrWhiteSpace(track.owner_type) &&
             track.owner_type.EndsWith("_BODY_NAME", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Take the owner's type from the death killer (or a known enemy) when the
    /// owner id matches it, and mark the owner as a monster.
    /// </summary>
    private static void EnrichOwnerFromDeathContext(RunTelemetry telemetry, ProjectileTrack track)
    {
        if (telemetry == null || telemetry.death == null || track == null) return;
        if (string.IsNullOrWhiteSpace(track.owner_id)) return;

        // A killer match takes priority over the enemy lookup and overwrites owner_type even when
        // the track already holds one.
        if (telemetry.death.killer != null && telemetry.death.killer.id == track.owner_id)
        {
            track.owner_type = telemetry.death.killer.type;
            track.owner_is_monster = true;
            return;
        }

        // Dead enemies are included so that an owner killed before the player died can still be
        // resolved.
        EnemySnapshot enemy = DeathVizEnemyPolicy.FindEnemySnapshotIncludingDead(telemetry, track.owner_id);
        if (enemy == null) return;

        track.owner_type = enemy.type;
        track.owner_is_monster = true;
    }

    private static TelemetryEvent FindProjectileDamageEvent(RunTelemetry telemetry, string projectileId)
    {
        if (DeathVizProjectileFilter.TryGetLinkedDamageEvent(telemetry, projectileId, out TelemetryEvent linked))
        {
            return linked;
        }

        return null;
    }

    /// <summary>
    /// Drop samples newer than the death timestamp and rewrite first/last seen
    /// from what survives.
    /// </summary>
    private static void TrimTrackToDeathTime(ProjectileTrack track, float deathTime)
    {
        if (track == null) return;

        if (track.samples != null && track.samples.Count > 0)
        {
            // Null samples are dropped here as well, so later reads of samples[0] and the last
            // element never see null.
            track.samples.RemoveAll(s => s == null || s.t > deathTime);

            if (track.samples.Count > 0)
            {
                // This assumes samples are kept in time order, as appended by the tracker; first
                // and last then give the surviving time span.
                track.first_seen_t = track.samples[0].t;
                track.last_seen_t = track.samples[track.samples.Count - 1].t;
                return;
            }
        }

        // No samples survive (never had any, or all trimmed away). Clamp the
        // recorded seen-time to the death timestamp so the track never claims
        // activity after death even without position history.
        if (track.first_seen_t < 0f || track.first_seen_t > deathTime) track.first_seen_t = deathTime;
        // For example, with death at 42.0 and last_seen_t at 47.5 (or -1), last_seen_t becomes
        // 42.0.
        if (track.last_seen_t < 0f || track.last_seen_t > deathTime) track.last_seen_t = deathTime;
    }

    private static bool IsUnknownId(string value)
    {
        // Must stay in step with the identical check in ProjectileTracker, because both decide
        // whether an owner id counts as known.
        return string.IsNullOrWhiteSpace(value) || value == "unknown" || value == "-1";
    }
}
