/*
 * Decides whether a recorded projectile is drawn by matching its id against damage_taken events in
 * the run telemetry. ShouldShow requires a linked projectile damage event, plus either path
 * evidence on the track or an event whose hit kind normalises to projectile, and then applies the
 * hit filter mode. Tracks without samples appear only when they dealt the killing blow. Each
 * lookup scans the whole event list, so a call costs time proportional to the number of events.
 */
using UnityEngine;

public static class DeathVizProjectileFilter
{
    private const float MinVisibleProjectileTravelDistance = 1f;

    public static bool ShouldShow(
        RunTelemetry telemetry,
        string projectileId,
        ProjectileTrack track,
        DeathVizHitFilterMode mode)
    {
        if (track == null) return false;
        if (!IsProjectileEvidence(telemetry, projectileId, track)) return false;
        // A projectile counts as killing either through its own flag or when any killing-blow
        // event names its id as the inflictor.
        bool killing = track.is_killing_projectile || ProjectileIdMatchesKillingBlow(telemetry, projectileId);

        if (track.samples == null || track.samples.Count == 0)
        {
            return killing;
        }

        switch (mode)
        {
            case DeathVizHitFilterMode.All:
                return true;
            case DeathVizHitFilterMode.KillingOnly:
                return killing;
            case DeathVizHitFilterMode.Relevant:
                return IsRelevantProjectile(telemetry, projectileId, track);
            default:
                return true;
        }
    }

    public static bool ShouldShowSpawn(
        RunTelemetry telemetry,
        string projectileId,
        ProjectileTrack track,
        DeathVizHitFilterMode mode)
    {
        return ShouldShow(telemetry, projectileId, track, mode);
    }

    /// <summary>
    /// Sums the straight-line distances between consecutive samples and needs at least 1 unit in
    /// total; three samples 0.4 apart give 0.8, so there is no path. A segment that touches a null
    /// sample adds nothing.
    /// </summary>
    public static bool HasVisiblePath(ProjectileTrack track)
    {
        if (track == null || track.samples == null || track.samples.Count < 2) return false;

        float travel = 0f;
        for (int i = 1; i < track.samples.Count; i++)
        {
            var prev = track.samples[i - 1];
            var next = track.samples[i];
            if (prev == null || next == null) continue;
            travel += Vector3.Distance(VizUtil.Vec3(prev.pos), VizUtil.Vec3(next.pos));
        }

        return travel >= MinVisibleProjectileTravelDistance;
    }

    public static bool HasLinkedDamageEvent(RunTelemetry telemetry, string projectileId)
    {
        TelemetryEvent damageEvent;
        return TryGetLinkedDamageEvent(telemetry, projectileId, out damageEvent);
    }

    /// <summary>
    /// Matches events on inflictor_id with ordinal comparison and accepts projectile-kind damage by
    /// either the controller flag or the normalised hit kind. A killing-blow match is returned at
    /// once; otherwise the earliest matching event in list order is returned. When nothing matches
    /// or the id is blank, the result is false with a null event.
    /// </summary>
    public static bool TryGetLinkedDamageEvent(
        RunTelemetry telemetry,
        string projectileId,
        out TelemetryEvent damageEvent)
    {
        damageEvent = null;
        if (telemetry == null || telemetry.events == null || string.IsNullOrWhiteSpace(projectileId))
        {
            return false;
        }

        TelemetryEvent fallback = null;
        for (int i = 0; i < telemetry.events.Count; i++)
        {
            TelemetryEvent candidate = telemetry.events[i];
            if (candidate == null ||
                candidate.type != "damage_taken" ||
                !string.Equals(candidate.inflictor_id, projectileId, System.StringComparison.Ordinal))
            {
                continue;
            }

            bool projectileKind = candidate.inflictor_has_projectile_controller ||
                                  DeathVizHitPolicy.NormalizeHitKind(candidate.hit_kind) == "projectile";
            if (!projectileKind)
            {
                continue;
            }

            if (candidate.is_killing_blow)
            {
                damageEvent = candidate;
                return true;
            }

            if (fallback == null) fallback = candidate;
        }

        damageEvent = fallback;
        return damageEvent != null;
    }

    public static bool IsProjectileEvidence(
        RunTelemetry telemetry,
        string projectileId,
        ProjectileTrack track)
    {
        if (track == null) return false;
        if (!HasLinkedDamageEvent(telemetry, projectileId))
        {
            return false;
        }
        return track.has_projectile_path_evidence ||
               ProjectileIdHasPureProjectileImpactEvent(telemetry, projectileId);
    }

    /// <summary>
    /// Stricter than the linked-event test: the controller flag alone is not enough, and the hit
    /// kind itself must normalise to projectile.
    /// </summary>
    private static bool ProjectileIdHasPureProjectileImpactEvent(RunTelemetry telemetry, string projectileId)
    {
        if (string.IsNullOrWhiteSpace(projectileId) || telemetry == null || telemetry.events == null)
        {
            return false;
        }

        for (int i = 0; i < telemetry.events.Count; i++)
        {
            TelemetryEvent evt = telemetry.events[i];
            if (evt == null || evt.type != "damage_taken" || evt.inflictor_id != projectileId)
            {
                continue;
            }

            if (DeathVizHitPolicy.NormalizeHitKind(evt.hit_kind) == "projectile")
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsRelevantProjectile(
        RunTelemetry telemetry,
        string projectileId,
        ProjectileTrack track)
    {
        return track != null && HasLinkedDamageEvent(telemetry, projectileId);
    }

    /// <summary>
    /// Scans from the end of the list and checks any event type, not only damage_taken. The
    /// direction does not change the result, only how soon a late match is found.
    /// </summary>
    private static bool ProjectileIdMatchesKillingBlow(RunTelemetry telemetry, string projectileId)
    {
        if (string.IsNullOrWhiteSpace(projectileId) || telemetry == null || telemetry.events == null)
        {
            return false;
        }

        for (int i = telemetry.events.Count - 1; i >= 0; i--)
        {
            TelemetryEvent evt = telemetry.events[i];
            if (evt == null || !evt.is_killing_blow) continue;
            if (evt.inflictor_id == projectileId) return true;
        }

        return false;
    }
}
