/*
 * Computes world-space lines and endpoints for recorded projectile tracks in a death visualization
 * by combining each track's position samples with damage and death events from the same run
 * telemetry. Evidence lookups scan telemetry.events from newest to oldest for a damage_taken or
 * death event whose inflictor_id equals the projectile id, and can optionally fall back to
 * killing-blow events when no id matches. Impact selection prefers a recorded blast origin for
 * splash or area hits, then the victim position raised by PlayerPathVerticalOffset, then the last
 * sample, then the killing fallback end. BuildProjectileWorldPathPoints is the entry point that
 * chains these helpers into a point list. The class keeps no state, so calls can come in any
 * order.
 */
using System.Collections.Generic;
using UnityEngine;

public static class DeathVizProjectilePathResolver
{
    public const float EnemyPathVerticalOffset = 0.55f;
    /// <summary>
    /// Added to the y of victim and dead-player positions so endpoints sit above the recorded
    /// position; for example, a victim y of 1.0 becomes 1.45.
    /// </summary>
    public const float PlayerPathVerticalOffset = 0.45f;

    public delegate bool TryResolveFallbackPosition(out Vector3 pos);

    /// <summary>
    /// True when at least one sample entry exists; the entries themselves may still be null or hold
    /// fewer than three coordinates.
    /// </summary>
    public static bool HasProjectileSamples(ProjectileTrack track)
    {
        return track != null && track.samples != null && track.samples.Count > 0;
    }

    /// <summary>
    /// Two or more sample entries is the minimum for a line, though invalid entries are not
    /// filtered here.
    /// </summary>
    public static bool HasDrawableProjectilePathSamples(ProjectileTrack track)
    {
        return track != null && track.samples != null && track.samples.Count >= 2;
    }

    /// <summary>
    /// Finds the track's id by reverse lookup in projectile_tracks, then classifies the newest
    /// matching evidence event. If the track is not registered, the id is empty and only the
    /// optional killing-blow fallback can supply an event.
    /// </summary>
    public static bool IsSplashOrAreaProjectileTrack(
        RunTelemetry telemetry,
        ProjectileTrack track,
        bool includeLegacyKillingDamageFallback)
    {
        if (telemetry == null || track == null) return false;

        string projectileId = FindProjectileIdForTrack(telemetry, track);
        TelemetryEvent e = FindProjectileEvidenceEvent(telemetry, projectileId, includeLegacyKillingDamageFallback);
        return IsProjectileEndpointSplashOrAreaDamage(e);
    }

    /// <summary>
    /// The result comes only from the first sample with at least three coordinates; null or short
    /// entries are skipped. For samples [null, [1,2], [4,5,6]] it returns (4,5,6). False when no
    /// sample qualifies.
    /// </summary>
    public static bool TryGetProjectileSpawnWorldPosition(
        RunTelemetry telemetry,
        string projectileId,
        ProjectileTrack track,
        TryResolveFallbackPosition tryResolveFallbackStart,
        out Vector3 worldPos,
        bool includeLegacyKillingDamageFallback)
    {
        worldPos = Vector3.zero;

        if (track == null || track.samples == null) return false;

        for (int i = 0; i < track.samples.Count; i++)
        {
            ProjectileSample s = track.samples[i];
            if (s == null || s.pos == null || s.pos.Length < 3) continue;

            worldPos = VizUtil.Vec3(s.pos);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Tries four sources in a fixed order and stops at the first hit: blast origin of an area hit,
    /// victim position for player hits, the last sample, then the killing-projectile fallback end.
    /// </summary>
    public static bool TryGetProjectileImpactWorldPosition(
        RunTelemetry telemetry,
        string projectileId,
        ProjectileTrack track,
        out Vector3 worldPos,
        bool includeLegacyKillingDamageFallback)
    {
        worldPos = Vector3.zero;
        if (track == null) return false;

        // Splash/AOE projectiles must impact at the recorded blast origin.
        if (TryGetRecordedAreaImpactWorldPosition(
            telemetry,
            projectileId,
            out worldPos,
            includeLegacyKillingDamageFallback))
        {
            return true;
        }

        if (TryGetProjectileHitVictimWorldPosition(
            telemetry,
            projectileId,
            track,
            out worldPos,
            includeLegacyKillingDamageFallback))
        {
            return true;
        }

        // Only the final sample is considered; if it is invalid, earlier valid samples are not
        // searched and the killing fallback is tried instead.
        if (HasProjectileSamples(track))
        {
            ProjectileSample last = track.samples[track.samples.Count - 1];
            if (last != null && HasValidVec3(last.pos))
            {
                worldPos = VizUtil.Vec3(last.pos);
                return true;
            }
        }

        if (DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track) &&
            TryGetKillingProjectileFallbackEndWorldPosition(
                telemetry,
                projectileId,
                track,
                out worldPos,
                includeLegacyKillingDamageFallback))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns an empty list when the track has no path evidence flag. Otherwise it returns either
    /// a two-point direct line, the deduplicated spawn-samples-impact polyline (possibly collapsed
    /// to its ends), or a two-point killing fallback line when fewer than two points were gathered.
    /// </summary>
    public static List<Vector3> BuildProjectileWorldPathPoints(
        RunTelemetry telemetry,
        string projectileId,
        ProjectileTrack track,
        TryResolveFallbackPosition tryResolveFallbackStart,
        bool includeLegacyKillingDamageFallback)
    {
        List<Vector3> points = new List<Vector3>();
        if (track == null || !track.has_projectile_path_evidence)
        {
            return points;
        }

        // Computed before the straight check because an area hit must keep its blast-origin ending
        // rather than a victim-based straight line.
        bool isSplashOrArea =
            IsSplashOrAreaProjectileTrack(telemetry, track, includeLegacyKillingDamageFallback);

        bool isCombatKilling =
            DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track);

        // Direct impact projectiles are authoritative straight spawn -> hit/endpoint paths.
        bool straight =
            !isSplashOrArea &&
            ShouldUseStraightDirectImpactPath(telemetry, projectileId, track);

        if (straight &&
            TryGetProjectileSpawnWorldPosition(
                telemetry,
                projectileId,
                track,
                tryResolveFallbackStart,
                out Vector3 directSpawnPos,
                includeLegacyKillingDamageFallback))
        {
            if (TryGetProjectileImpactWorldPosition(
                telemetry,
                projectileId,
                track,
                out Vector3 directImpactPos,
                includeLegacyKillingDamageFallback))
            {
                // Spawn and impact within 0.05 of each other would draw nothing useful, so the
                // code drops through to the sampled path instead.
                if (Vector3.Distance(directSpawnPos, directImpactPos) > 0.05f)
                {
                    points.Add(directSpawnPos);
                    points.Add(directImpactPos);
                    return points;
                }
            }
        }

        // The spawn is the first valid sample, so the sample loop below normally repeats it and
        // AddPointIfSeparated discards that duplicate.
        if (TryGetProjectileSpawnWorldPosition(
                telemetry,
                projectileId,
                track,
                tryResolveFallbackStart,
                out Vector3 spawnPos,
                includeLegacyKillingDamageFallback))
        {
            AddPointIfSeparated(points, spawnPos, 0.05f);
        }

        if (track.samples != null)
        {
            for (int i = 0; i < track.samples.Count; i++)
            {
                ProjectileSample projectileSample = track.samples[i];
                if (projectileSample == null || !HasValidVec3(projectileSample.pos)) continue;
                AddPointIfSeparated(points, VizUtil.Vec3(projectileSample.pos), 0.05f);
            }
        }

        if (TryGetProjectileImpactWorldPosition(
                telemetry,
                projectileId,
                track,
                out Vector3 impactPos,
                includeLegacyKillingDamageFallback))
        {
            AddPointIfSeparated(points, impactPos, 0.05f);
        }

        // With at least two points, a nearly straight trajectory is reduced to its first and last
        // points, which are the built spawn and impact points rather than raw sample ends.
        if (points.Count >= 2)
        {
            if (ShouldCollapseToStraightObservedTrajectory(track))
            {
                Vector3 straightStart = points[0];
                Vector3 straightEnd = points[points.Count - 1];
                points.Clear();
                points.Add(straightStart);
                points.Add(straightEnd);
            }

            return points;
        }

        // Only killing projectiles get a synthetic line when the observed data yields fewer than
        // two points.
        if (!isCombatKilling)
            return points;

        if (!TryGetKillingProjectileFallbackEndWorldPosition(
            telemetry,
            projectileId,
            track,
            out Vector3 fallbackEnd,
            includeLegacyKillingDamageFallback))
        {
            return points;
        }

        Vector3 start;
        // A single gathered point becomes the start; with none, a fresh spawn lookup is attempted
        // and failure returns the empty list.
        if (points.Count == 1)
        {
            start = points[0];
        }
        else if (!TryGetProjectileSpawnWorldPosition(
                     telemetry,
                     projectileId,
                     track,
                     tryResolveFallbackStart,
                     out start,
                     includeLegacyKillingDamageFallback))
        {
            return points;
        }

        // A fallback line of 0.05 or shorter is skipped and the partial list is returned
        // unchanged.
        if (Vector3.Distance(start, fallbackEnd) <= 0.05f)
            return points;

        points.Clear();
        points.Add(start);
        points.Add(fallbackEnd);
        return points;
    }

    /// <summary>
    /// Only exact inflictor_id matches count here because the legacy fallback is forced off. The
    /// hit must be a projectile, shown by the controller flag or a normalized hit kind of
    /// "projectile", and must not be splash or area damage.
    /// </summary>
    public static bool ShouldUseStraightDirectImpactPath(
        RunTelemetry telemetry,
        string projectileId,
        ProjectileTrack track)
    {
        if (telemetry == null ||
            track == null ||
            string.IsNullOrWhiteSpace(projectileId))
        {
            return false;
        }

        TelemetryEvent evidence = FindProjectileHitEvidenceEvent(
            telemetry,
            projectileId,
            includeLegacyKillingDamageFallback: false);

        if (evidence == null)
            return false;

        bool isProjectileHit =
            evidence.inflictor_has_projectile_controller ||
            DeathVizHitPolicy.NormalizeHitKind(evidence.hit_kind) == "projectile";

        if (!isProjectileHit)
            return false;

        if (IsProjectileEndpointSplashOrAreaDamage(evidence))
            return false;

        return true;
    }

    /// <summary>
    /// Projects the point onto segment ab and clamps the parameter to [0,1]. With a=(0,0,0) and
    /// b=(10,0,0), point (5,1,0) gives t=0.5 and distance 1, while (12,1,0) clamps t from 1.2 to 1
    /// and gives about 2.24. Segments of length 0.01 or less are treated as the single point a.
    /// </summary>
    private static float DistancePointToSegment(Vector3 point, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float abLengthSq = ab.sqrMagnitude;
        if (abLengthSq <= 0.0001f) return Vector3.Distance(point, a);

        float t = Mathf.Clamp01(Vector3.Dot(point - a, ab) / abLengthSq);
        Vector3 closest = a + ab * t;
        return Vector3.Distance(point, closest);
    }

    /// <summary>
    /// Applies only when the track hit the player or is the killing projectile. The death player
    /// position is used only when a non-area evidence event exists, because
    /// ShouldUseVictimPositionAsProjectileEndpoint returns false on null.
    /// </summary>
    private static bool TryGetProjectileHitVictimWorldPosition(
        RunTelemetry telemetry,
        string projectileId,
        ProjectileTrack track,
        out Vector3 pos,
        bool includeLegacyKillingDamageFallback)
    {
        pos = Vector3.zero;

        if (track == null)
            return false;

        bool isPlayerImpact = track.hit_player || DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track);
        if (!isPlayerImpact)
            return false;

        TelemetryEvent e = FindProjectileHitEvidenceEvent(telemetry, projectileId, includeLegacyKillingDamageFallback);
        if (e != null && HasValidVec3(e.victim_pos) && ShouldUseVictimPositionAsProjectileEndpoint(e))
        {
            pos = VizUtil.Vec3(e.victim_pos);
            pos.y += PlayerPathVerticalOffset;
            return true;
        }

        if (DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track) &&
            telemetry != null &&
            telemetry.death != null &&
            HasValidVec3(telemetry.death.player_pos) &&
            ShouldUseVictimPositionAsProjectileEndpoint(e))
        {
            pos = VizUtil.Vec3(telemetry.death.player_pos);
            pos.y += PlayerPathVerticalOffset;
            return true;
        }

        return false;
    }

    private static bool ShouldUseVictimPositionAsProjectileEndpoint(TelemetryEvent e)
    {
        if (e == null) return false;
        if (IsProjectileEndpointSplashOrAreaDamage(e)) return false;
        return true;
    }

    /// <summary>
    /// Area damage is signalled by a blast-origin flag, a flagged blast radius above 0.01, or one
    /// of three normalized hit kinds; a radius of exactly 0.01 does not qualify by itself.
    /// </summary>
    private static bool IsProjectileEndpointSplashOrAreaDamage(TelemetryEvent e)
    {
        if (e == null) return false;

        if (e.has_blast_origin ||
            (e.has_blast_radius && e.blast_radius > 0.01f))
        {
            return true;
        }

        switch (DeathVizHitPolicy.NormalizeHitKind(e.hit_kind))
        {
            case "aoe_blast":
            case "aoe_ground":
            case "persistent_area":
                return true;
        }

        return false;
    }

    /// <summary>
    /// Succeeds only when the event counts as area damage and also carries a valid blast origin. An
    /// aoe_ground hit without an origin returns false, so the caller moves on to later impact
    /// sources.
    /// </summary>
    private static bool TryGetRecordedAreaImpactWorldPosition(
        RunTelemetry telemetry,
        string projectileId,
        out Vector3 pos,
        bool includeLegacyKillingDamageFallback)
    {
        pos = Vector3.zero;

        TelemetryEvent e = FindProjectileHitEvidenceEvent(
            telemetry,
            projectileId,
            includeLegacyKillingDamageFallback);

        if (e == null || !IsProjectileEndpointSplashOrAreaDamage(e) || !e.has_blast_origin || !HasValidVec3(e.blast_origin))
        {
            return false;
        }

        pos = VizUtil.Vec3(e.blast_origin);
        return true;
    }

    /// <summary>
    /// Returns the newest damage_taken or death event whose inflictor_id equals projectileId using
    /// ordinal comparison. When no id match exists and the legacy flag is set, it delegates to
    /// FindProjectileEvidenceEvent, which may return an event from a different inflictor.
    /// </summary>
    private static TelemetryEvent FindProjectileHitEvidenceEvent(
        RunTelemetry telemetry,
        string projectileId,
        bool includeLegacyKillingDamageFallback)
    {
        if (telemetry == null || telemetry.events == null) return null;

        if (!string.IsNullOrWhiteSpace(projectileId))
        {
            for (int i = telemetry.events.Count - 1; i >= 0; i--)
            {
                TelemetryEvent e = telemetry.events[i];
                if (e == null) continue;
                if (e.type != "damage_taken" && e.type != "death") continue;
                if (string.IsNullOrWhiteSpace(e.inflictor_id)) continue;
                if (e.inflictor_id == projectileId) return e;
            }
        }

        if (includeLegacyKillingDamageFallback)
        {
            return FindProjectileEvidenceEvent(telemetry, projectileId, true);
        }

        return null;
    }

    /// <summary>
    /// Distance is checked only against the last added point, so a path that revisits an earlier
    /// spot keeps both visits. For example, after (0,0,0), the point (0.03,0,0) is dropped and
    /// (0.06,0,0) is kept.
    /// </summary>
    private static void AddPointIfSeparated(List<Vector3> points, Vector3 point, float minDistance)
    {
        if (points == null) return;
        if (points.Count == 0)
        {
            points.Add(point);
            return;
        }

        if (Vector3.Distance(points[points.Count - 1], point) > minDistance) points.Add(point);
    }

    /// <summary>
    /// Null tracks and paths with two or fewer distinct samples count as straight. A path whose
    /// first and last samples are within 0.05 is treated as a loop and kept whole.
    /// </summary>
    private static bool ShouldCollapseToStraightObservedTrajectory(ProjectileTrack track)
    {
        if (track == null || track.samples == null) return true;

        List<Vector3> samplePoints = new List<Vector3>();
        for (int i = 0; i < track.samples.Count; i++)
        {
            ProjectileSample projectileSample = track.samples[i];
            if (projectileSample == null || projectileSample.pos == null || projectileSample.pos.Length < 3) continue;

            Vector3 p = VizUtil.Vec3(projectileSample.pos);
            if (samplePoints.Count == 0 || Vector3.Distance(samplePoints[samplePoints.Count - 1], p) > 0.05f)
            {
                samplePoints.Add(p);
            }
        }

        if (samplePoints.Count <= 2) return true;

        Vector3 start = samplePoints[0];
        Vector3 end = samplePoints[samplePoints.Count - 1];
        float directDistance = Vector3.Distance(start, end);
        if (directDistance <= 0.05f) return false;

        // The tolerance is 2.5 percent of the start-to-end distance with a floor of 0.5. A 40-unit
        // flight allows 1.0 of sideways deviation, while a 10-unit flight uses 0.5.
        float maxDeviation = Mathf.Max(0.5f, directDistance * 0.025f);
        for (int i = 1; i < samplePoints.Count - 1; i++)
        {
            float deviation = DistancePointToSegment(samplePoints[i], start, end);
            if (deviation > maxDeviation)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Builds only a two-point spawn-to-end line for a killing projectile with path evidence. It
    /// returns false with an empty list if either endpoint is missing or the two endpoints are 0.05
    /// or less apart.
    /// </summary>
    public static bool TryBuildKillingProjectileFallbackWorldPath(
        RunTelemetry telemetry,
        string projectileId,
        ProjectileTrack track,
        TryResolveFallbackPosition tryResolveFallbackStart,
        out List<Vector3> points,
        bool includeLegacyKillingDamageFallback)
    {
        points = new List<Vector3>();

        if (track == null ||
            !track.has_projectile_path_evidence ||
            !DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track))
        {
            return false;
        }

        if (!TryGetProjectileSpawnWorldPosition(
            telemetry,
            projectileId,
            track,
            tryResolveFallbackStart,
            out Vector3 start,
            includeLegacyKillingDamageFallback))
        {
            return false;
        }

        if (!TryGetKillingProjectileFallbackEndWorldPosition(
            telemetry,
            projectileId,
            track,
            out Vector3 end,
            includeLegacyKillingDamageFallback))
        {
            return false;
        }

        if (Vector3.Distance(start, end) <= 0.05f)
            return false;

        points.Add(start);
        points.Add(end);
        return true;
    }

    /// <summary>
    /// Gives the same result as TryGetProjectileSpawnWorldPosition: the first sample with at least
    /// three coordinates.
    /// </summary>
    public static bool TryGetKillingProjectileFallbackStartWorldPosition(
        RunTelemetry telemetry,
        string projectileId,
        ProjectileTrack track,
        TryResolveFallbackPosition tryResolveFallbackStart,
        out Vector3 pos,
        bool includeLegacyKillingDamageFallback)
    {
        pos = Vector3.zero;

        if (track == null || track.samples == null) return false;

        for (int i = 0; i < track.samples.Count; i++)
        {
            ProjectileSample s = track.samples[i];
            if (s == null || s.pos == null || s.pos.Length < 3) continue;

            pos = VizUtil.Vec3(s.pos);
            return true;
        }

        return false;
    }

    /// <summary>
    /// For area evidence, only the blast origin or the last sample is accepted, and no victim
    /// position is used. Otherwise the evidence victim position is used, and then the death
    /// record's player position, both raised by PlayerPathVerticalOffset. The death position
    /// applies even when no evidence event was found.
    /// </summary>
    public static bool TryGetKillingProjectileFallbackEndWorldPosition(
        RunTelemetry telemetry,
        string projectileId,
        ProjectileTrack track,
        out Vector3 pos,
        bool includeLegacyKillingDamageFallback)
    {
        pos = Vector3.zero;

        TelemetryEvent e = FindProjectileEvidenceEvent(
            telemetry,
            projectileId,
            includeLegacyKillingDamageFallback);

        if (e != null &&
            IsProjectileEndpointSplashOrAreaDamage(e))
        {
            if (e.has_blast_origin && HasValidVec3(e.blast_origin))
            {
                pos = VizUtil.Vec3(e.blast_origin);
                return true;
            }

            if (track != null && track.samples != null && track.samples.Count > 0)
            {
                ProjectileSample last = track.samples[track.samples.Count - 1];
                if (last != null && HasValidVec3(last.pos))
                {
                    pos = VizUtil.Vec3(last.pos);
                    return true;
                }
            }

            return false;
        }

        if (e != null && HasValidVec3(e.victim_pos))
        {
            pos = VizUtil.Vec3(e.victim_pos);
            pos.y += DeathVizProjectilePathResolver.PlayerPathVerticalOffset;
            return true;
        }

        if (telemetry != null &&
            telemetry.death != null &&
            HasValidVec3(telemetry.death.player_pos))
        {
            pos = VizUtil.Vec3(telemetry.death.player_pos);
            pos.y += DeathVizProjectilePathResolver.PlayerPathVerticalOffset;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The id scan returns the newest matching event whether or not it was a killing blow. Without
    /// a match and with the legacy flag set, it returns the newest killing damage_taken that looks
    /// like a projectile hit, and otherwise the newest killing damage_taken of any kind.
    /// </summary>
    public static TelemetryEvent FindProjectileEvidenceEvent(
        RunTelemetry telemetry,
        string projectileId,
        bool includeLegacyKillingDamageFallback)
    {
        if (telemetry == null || telemetry.events == null) return null;

        if (!string.IsNullOrWhiteSpace(projectileId))
        {
            for (int i = telemetry.events.Count - 1; i >= 0; i--)
            {
                TelemetryEvent e = telemetry.events[i];
                if (e == null) continue;
                if (e.type != "damage_taken" && e.type != "death") continue;
                if (string.IsNullOrWhiteSpace(e.inflictor_id)) continue;
                if (e.inflictor_id != projectileId) continue;

                return e;
            }
        }

        // Legacy telemetry without inflictor_id cannot prove the projectile fired.
        // Only then is a causally linked killing hit useful as an endpoint fallback.
        if (!includeLegacyKillingDamageFallback)
            return null;

        for (int i = telemetry.events.Count - 1; i >= 0; i--)
        {
            TelemetryEvent e = telemetry.events[i];
            if (e == null || e.type != "damage_taken") continue;

            bool projectileHit =
                e.inflictor_has_projectile_controller ||
                DeathVizHitPolicy.NormalizeHitKind(e.hit_kind) == "projectile";

            if (!projectileHit) continue;
            if (e.is_killing_blow) return e;
        }

        if (includeLegacyKillingDamageFallback) return FindKillingDamageEvent(telemetry);
        return null;
    }

    /// <summary>
    /// Matches by object reference, not by content, in a linear scan of the dictionary. It returns
    /// an empty string when nothing matches, which the evidence lookups treat as having no id.
    /// </summary>
    public static string FindProjectileIdForTrack(RunTelemetry telemetry, ProjectileTrack track)
    {
        if (telemetry == null || telemetry.projectile_tracks == null || track == null) return "";

        foreach (KeyValuePair<string, ProjectileTrack> kv in telemetry.projectile_tracks)
        {
            if ((object)kv.Value == (object)track) return kv.Key;
        }

        return "";
    }

    /// <summary>
    /// This is only a length check; extra components are allowed and coordinate values are not
    /// inspected.
    /// </summary>
    public static bool HasValidVec3(float[] value)
    {
        return value != null && value.Length >= 3;
    }

    /// <summary>
    /// Ignores inflictor and hit kind, so the newest killing damage_taken event is returned
    /// whatever caused it.
    /// </summary>
    private static TelemetryEvent FindKillingDamageEvent(RunTelemetry telemetry)
    {
        if (telemetry == null || telemetry.events == null) return null;

        for (int i = telemetry.events.Count - 1; i >= 0; i--)
        {
            TelemetryEvent e = telemetry.events[i];
            if (e == null) continue;
            if (e.type != "damage_taken") continue;
            if (e.is_killing_blow) return e;
        }

        return null;
    }
}
