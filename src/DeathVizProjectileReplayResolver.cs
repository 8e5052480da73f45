/*
 * Works out when a projectile appears during a death replay and which world-space points its trail
 * has at a given replay time. A recorded time range comes from the track's seen times, its
 * samples, or the death time. That range is stretched to a minimum length, shifted so it ends no
 * later than the death time, and clamped at zero. The replay cursor is then mapped back into that
 * range, either as recorded time or as a fraction of progress. Trails come from one of three
 * sources: a synthesized path cut by arc length, recorded samples up to the remapped time, or a
 * straight fallback line for a killing projectile. Building paths and deciding a projectile's role
 * are left to the path resolver, filter and color policy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shared projectile replay geometry helpers.
///
/// This file must not decide projectile colors, owners, labels, or damage truth.
/// Those decisions belong to DeathVizCombatColorPolicy, DeathVizProjectileFilter,
/// DeathVizProjectilePathResolver, and DeathVizLabelFormatter.
/// </summary>
public static class DeathVizProjectileReplayResolver
{
    /// <summary>
    /// Shortest replay window, in seconds, for an ordinary projectile. GetProjectileReplayTimeRange
    /// extends shorter windows backwards from their end.
    /// </summary>
    private const float MinimumProjectileReplayDuration = 0.85f;
    /// <summary>
    /// Longer minimum window, used only for tracks whose is_killing_projectile flag is set.
    /// </summary>
    private const float MinimumKillingProjectileReplayDuration = 1.15f;
    /// <summary>
    /// Serves two roles. In IsProjectileAliveAtTime it is a tolerance in seconds on each side of
    /// the replay window. In the trail builders it is the minimum distance a new point must lie
    /// from the previous one to be added.
    /// </summary>
    private const float ReplayAlivePad = 0.05f;

    // Spawn echo markers are shown independently from the simulated projectile.
    // This intentionally creates a little overlap so the marker can be seen
    // at the launch point even though the projectile may move before that fades.
    private const float ProjectileSpawnPulsePreSeconds = 0.10f;
    /// <summary>
    /// The pulse window is asymmetric around the spawn time. For example, a spawn at 4.0 is visible
    /// for cursor times from 3.9 to 4.55 inclusive.
    /// </summary>
    private const float ProjectileSpawnPulsePostSeconds = 0.55f;

    /// <summary>
    /// Compares the cursor with the raw spawn time rather than the stretched replay window, so the
    /// pulse can appear before or after the projectile's actor. A track with no spawn time is never
    /// visible.
    /// </summary>
    public static bool IsProjectileSpawnVisibleAtTime(ProjectileTrack track, float cursorT)
    {
        float spawnT;
        if (!TryGetProjectileSpawnTime(track, out spawnT)) return false;

        return cursorT >= spawnT - ProjectileSpawnPulsePreSeconds &&
               cursorT <= spawnT + ProjectileSpawnPulsePostSeconds;
    }

    /// <summary>
    /// Takes the first source that has a non-negative time, in this order: launch_t, then
    /// first_seen_t, then the first non-null sample. Negative times count as unknown. On failure
    /// spawnT stays -1.
    /// </summary>
    private static bool TryGetProjectileSpawnTime(ProjectileTrack track, out float spawnT)
    {
        spawnT = -1f;
        if (track == null) return false;

        if (track.launch_t >= 0f)
        {
            spawnT = track.launch_t;
            return true;
        }

        if (track.first_seen_t >= 0f)
        {
            spawnT = track.first_seen_t;
            return true;
        }

        if (track.samples == null) return false;

        // Takes the first usable sample in list order, not the smallest time, so this relies on
        // samples being stored oldest first.
        for (int i = 0; i < track.samples.Count; i++)
        {
            ProjectileSample sample = track.samples[i];
            if (sample == null || sample.t < 0f) continue;

            spawnT = sample.t;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true when the track is allowed to create a replay/final 3D actor.
    /// This does not check whether the line is good enough; visibility checks do
    /// that with the actual viewport context.
    /// </summary>
    public static bool ShouldCreateReplayObject(
        RunTelemetry telemetry,
        string projectileId,
        ProjectileTrack track,
        DeathVizProjectilePathResolver.TryResolveFallbackPosition tryResolveFallbackStart,
        bool includeLegacyKillingDamageFallback)
    {
        // Without path evidence no actor is created, even for the projectile that killed the
        // player.
        if (track == null || !track.has_projectile_path_evidence)
        {
            return false;
        }

        bool hasDrawableSamples =
            DeathVizProjectilePathResolver.HasDrawableProjectilePathSamples(track);

        bool isProjectileThatKilledPlayer =
            DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track);

        // A path is synthesized only for straight direct-impact tracks or the killing projectile;
        // for every other track, building the path is skipped entirely.
        bool canUseSynthesizedPath =
            DeathVizProjectilePathResolver.ShouldUseStraightDirectImpactPath(
                telemetry,
                projectileId,
                track)
            || isProjectileThatKilledPlayer;

        bool hasSynthesizedPath = false;
        if (canUseSynthesizedPath)
        {
            List<Vector3> pathPoints =
                DeathVizProjectilePathResolver.BuildProjectileWorldPathPoints(
                    telemetry,
                    projectileId,
                    track,
                    tryResolveFallbackStart,
                    includeLegacyKillingDamageFallback);

            // A path needs at least two points to form one drawable segment.
            hasSynthesizedPath =
                pathPoints != null && pathPoints.Count >= 2;
        }

        if (!hasDrawableSamples && !hasSynthesizedPath)
        {
            return false;
        }

        // Even when geometry exists, the track must also have a visible path according to the
        // filter, or have hit the player, or be the killing projectile.
        if (!DeathVizProjectileFilter.HasVisiblePath(track) &&
            !track.hit_player &&
            !isProjectileThatKilledPlayer)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Succeeds only when the resolver reports success and also returns at least two points.
    /// </summary>
    public static bool CanBuildKillingProjectileFallbackWorldTrail(
        RunTelemetry telemetry,
        string projectileId,
        ProjectileTrack track,
        DeathVizProjectilePathResolver.TryResolveFallbackPosition tryResolveFallbackStart,
        bool includeLegacyKillingDamageFallback)
    {
        List<Vector3> points;
        return TryBuildKillingProjectileFallbackWorldTrail(
                   telemetry,
                   projectileId,
                   track,
                   tryResolveFallbackStart,
                   out points,
                   includeLegacyKillingDamageFallback)
               && points.Count >= 2;
    }

    /// <summary>
    /// Forwards its arguments unchanged to the path resolver. Note that the out list comes before
    /// the legacy flag here.
    /// </summary>
    public static bool TryBuildKillingProjectileFallbackWorldTrail(
        RunTelemetry telemetry,
        string projectileId,
        ProjectileTrack track,
        DeathVizProjectilePathResolver.TryResolveFallbackPosition tryResolveFallbackStart,
        out List<Vector3> points,
        bool includeLegacyKillingDamageFallback)
    {
        return DeathVizProjectilePathResolver.TryBuildKillingProjectileFallbackWorldPath(
            telemetry,
            projectileId,
            track,
            tryResolveFallbackStart,
            out points,
            includeLegacyKillingDamageFallback);
    }

    /// <summary>
    /// A track is alive when t lies in its replay window widened by ReplayAlivePad on each side.
    /// Example: an ordinary track with a recorded range of 10.0 to 10.3 and deathT 12 is stretched
    /// to 9.45 to 10.3, so it is alive for t from 9.40 to 10.35.
    /// </summary>
    public static bool IsProjectileAliveAtTime(
        ProjectileTrack track,
        float t,
        float deathT)
    {
        if (track == null) return false;

        float actualStart;
        float actualEnd;
        if (!TryGetProjectileActualTimeRange(track, deathT, out actualStart, out actualEnd))
        {
            return false;
        }

        float replayStart;
        float replayEnd;
        GetProjectileReplayTimeRange(
            track,
            deathT,
            actualStart,
            actualEnd,
            out replayStart,
            out replayEnd);

        return t >= replayStart - ReplayAlivePad &&
               t <= replayEnd + ReplayAlivePad;
    }

    /// <summary>
    /// Tries three trail sources in order. First a synthesized path, for direct-impact,
    /// damage-linked or killing tracks. Next a killing fallback, when there are no samples. Last
    /// the recorded samples, with a killing fallback if fewer than two points result.
    /// fallbackDefaultEndT acts as the death time for every time-range calculation here.
    /// </summary>
    public static List<Vector3> BuildProjectileWorldTrailUpToTime(
        RunTelemetry telemetry,
        ProjectileTrack track,
        float t,
        float sampleWindowStartT,
        float fallbackDefaultStartT,
        float fallbackDefaultEndT,
        DeathVizProjectilePathResolver.TryResolveFallbackPosition tryResolveFallbackStart,
        bool includeLegacyKillingDamageFallback)
    {
        List<Vector3> points = new List<Vector3>();
        if (track == null ||
            !track.has_projectile_path_evidence)
        {
            return points;
        }

        // The projectile id is not passed in, so it is looked up from telemetry before any
        // resolver call.
        string projectileId =
            DeathVizProjectilePathResolver.FindProjectileIdForTrack(
                telemetry,
                track);

        bool isDirectImpactPath =
            DeathVizProjectilePathResolver.ShouldUseStraightDirectImpactPath(
                telemetry,
                projectileId,
                track);

        bool hasLinkedDamage =
            DeathVizProjectileFilter.HasLinkedDamageEvent(telemetry, projectileId);

        if (isDirectImpactPath ||
            hasLinkedDamage ||
            DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track))
        {
            List<Vector3> fullPath =
                DeathVizProjectilePathResolver.BuildProjectileWorldPathPoints(
                    telemetry,
                    projectileId,
                    track,
                    tryResolveFallbackStart,
                    includeLegacyKillingDamageFallback);

            if (fullPath != null && fullPath.Count >= 2)
            {
                float actualStart;
                float actualEnd;
                // With no time range the whole path is returned, so the trail is drawn complete at
                // every cursor time.
                if (!TryGetProjectileActualTimeRange(
                        track,
                        fallbackDefaultEndT,
                        out actualStart,
                        out actualEnd))
                {
                    return fullPath;
                }

                float replayStart;
                float replayEnd;
                GetProjectileReplayTimeRange(
                    track,
                    fallbackDefaultEndT,
                    actualStart,
                    actualEnd,
                    out replayStart,
                    out replayEnd);

                // Before the window opens, an empty list means nothing is drawn.
                if (t < replayStart) return points;

                // Progress is the fraction of the replay window elapsed. Example: with a window of
                // 9.45 to 10.3 and t = 9.875, progress is 0.5 and half the path's length is drawn.
                float normalizedProgress =
                    Mathf.Clamp01(
                        Mathf.InverseLerp(replayStart, replayEnd, t));

                return BuildPartialTrailAlongPath(
                    fullPath,
                    normalizedProgress);
            }
        }

        // A path with fewer than two points falls through to here. With no samples, only a killing
        // projectile gets a trail; the fallback returns an empty list for any other track.
        if (track.samples == null || track.samples.Count == 0)
        {
            return BuildKillingProjectileFallbackWorldTrailUpToTime(
                telemetry,
                track,
                t,
                fallbackDefaultStartT,
                fallbackDefaultEndT,
                tryResolveFallbackStart,
                includeLegacyKillingDamageFallback);
        }

        // Maps the replay cursor into recorded time so that it can be compared with sample
        // timestamps.
        float realTime =
            RemapReplayTimeToActualProjectileTime(
                track,
                t,
                fallbackDefaultEndT);

        Vector3 spawn;
        if (DeathVizProjectilePathResolver.TryGetProjectileSpawnWorldPosition(
                telemetry,
                projectileId,
                track,
                tryResolveFallbackStart,
                out spawn,
                false))
        {
            points.Add(spawn);
        }

        // Samples before sampleWindowStartT are skipped. The loop stops at the first sample later
        // than realTime, which assumes samples are ordered by time. Points within 0.05 units of
        // the previous point are dropped.
        for (int i = 0; i < track.samples.Count; i++)
        {
            ProjectileSample s = track.samples[i];
            if (s == null) continue;
            if (s.t < sampleWindowStartT) continue;
            if (s.t > realTime) break;

            Vector3 pos =
                VizUtil.Vec3(s.pos);

            if (points.Count == 0 ||
                Vector3.Distance(points[points.Count - 1], pos) > ReplayAlivePad)
            {
                points.Add(pos);
            }
        }

        // Adds an interpolated head at realTime so the trail ends between samples instead of
        // jumping from one sample to the next.
        Vector3 headPos;
        if (TryGetProjectileWorldPositionAtTime(track, realTime, out headPos))
        {
            if (points.Count == 0 ||
                Vector3.Distance(points[points.Count - 1], headPos) > ReplayAlivePad)
            {
                points.Add(headPos);
            }
        }

        // A sample trail that still has fewer than two points is replaced, for the killing
        // projectile only, by the straight fallback animated over the replay window.
        if (points.Count < 2 &&
            DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track))
        {
            string killProjectileId =
                DeathVizProjectilePathResolver.FindProjectileIdForTrack(
                    telemetry,
                    track);

            List<Vector3> killTrail;
            if (TryBuildKillingProjectileFallbackWorldTrail(
                    telemetry,
                    killProjectileId,
                    track,
                    tryResolveFallbackStart,
                    out killTrail,
                    includeLegacyKillingDamageFallback))
            {
                return BuildPartialFallbackWorldTrail(
                    killTrail,
                    t,
                    track,
                    fallbackDefaultStartT,
                    fallbackDefaultEndT);
            }
        }

        return points;
    }

    /// <summary>
    /// Returns an empty list unless the track is the killing projectile and a fallback trail can be
    /// built.
    /// </summary>
    public static List<Vector3> BuildKillingProjectileFallbackWorldTrailUpToTime(
        RunTelemetry telemetry,
        ProjectileTrack track,
        float t,
        float fallbackDefaultStartT,
        float fallbackDefaultEndT,
        DeathVizProjectilePathResolver.TryResolveFallbackPosition tryResolveFallbackStart,
        bool includeLegacyKillingDamageFallback)
    {
        List<Vector3> points = new List<Vector3>();
        if (track == null ||
            !DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track))
        {
            return points;
        }

        string projectileId =
            DeathVizProjectilePathResolver.FindProjectileIdForTrack(
                telemetry,
                track);

        List<Vector3> fullTrail;
        if (!TryBuildKillingProjectileFallbackWorldTrail(
                telemetry,
                projectileId,
                track,
                tryResolveFallbackStart,
                out fullTrail,
                includeLegacyKillingDamageFallback))
        {
            return points;
        }

        return BuildPartialFallbackWorldTrail(
            fullTrail,
            t,
            track,
            fallbackDefaultStartT,
            fallbackDefaultEndT);
    }

    /// <summary>
    /// Uses only the first and last points of fullTrail and grows a straight line between them over
    /// the replay window. The time range comes from first_seen_t and last_seen_t, or from the
    /// supplied defaults when those are negative.
    /// </summary>
    public static List<Vector3> BuildPartialFallbackWorldTrail(
        List<Vector3> fullTrail,
        float t,
        ProjectileTrack track,
        float fallbackDefaultStartT,
        float fallbackDefaultEndT)
    {
        List<Vector3> points = new List<Vector3>();
        if (fullTrail == null || fullTrail.Count < 2) return points;

        float actualStart = (track != null && track.first_seen_t >= 0f) ? track.first_seen_t : fallbackDefaultStartT;
        float actualEnd = (track != null && track.last_seen_t >= 0f) ? track.last_seen_t : fallbackDefaultEndT;
        // A near-zero range is reopened to 0.35 s, but never before fallbackDefaultStartT.
        // Example: with both seen times at 8.0 and a default start of 7.9, actualStart becomes
        // max(7.9, 7.65) = 7.9.
        if (Mathf.Abs(actualEnd - actualStart) < 0.001f)
        {
            actualStart = Mathf.Max(fallbackDefaultStartT, actualEnd - 0.35f);
        }

        float replayStart;
        float replayEnd;
        GetProjectileReplayTimeRange(
            track,
            fallbackDefaultEndT,
            actualStart,
            actualEnd,
            out replayStart,
            out replayEnd);

        if (t < replayStart) return points;

        float u = Mathf.Clamp01(Mathf.InverseLerp(replayStart, replayEnd, t));
        Vector3 start = fullTrail[0];
        Vector3 end = fullTrail[fullTrail.Count - 1];
        Vector3 moving = Vector3.Lerp(start, end, u);

        // The start point is always present. The moving head is added only once it is more than
        // 0.05 units from the start, so early on the list holds just one point.
        points.Add(start);
        if (Vector3.Distance(start, moving) > ReplayAlivePad)
            points.Add(moving);
        else if (u >= 1f && Vector3.Distance(start, end) > ReplayAlivePad)
            points.Add(end);

        return points;
    }

    /// <summary>
    /// Cuts a polyline at a fraction of its total length. Example: for (0,0,0), (2,0,0), (2,2,0)
    /// the total is 4, and progress 0.75 targets 3. The first segment ends at 2, which is less than
    /// 3, so (2,0,0) is kept. The second segment then takes u = 0.5, giving an end point of
    /// (2,1,0).
    /// </summary>
    private static List<Vector3> BuildPartialTrailAlongPath(
        List<Vector3> fullPath,
        float normalizedProgress)
    {
        List<Vector3> points = new List<Vector3>();
        if (fullPath == null || fullPath.Count < 2) return points;

        normalizedProgress = Mathf.Clamp01(normalizedProgress);

        // At zero progress only the start point is returned, a single point that cannot be drawn
        // as a line.
        if (normalizedProgress <= 0f)
        {
            points.Add(fullPath[0]);
            return points;
        }

        float total = 0f;
        for (int i = 1; i < fullPath.Count; i++)
        {
            total += Vector3.Distance(fullPath[i - 1], fullPath[i]);
        }

        // When the path has almost no length, the first and last points are returned as they are.
        if (total <= 0.001f)
        {
            points.Add(fullPath[0]);
            points.Add(fullPath[fullPath.Count - 1]);
            return points;
        }

        float targetDistance = total * normalizedProgress;
        float accumulated = 0f;

        points.Add(fullPath[0]);

        for (int i = 1; i < fullPath.Count; i++)
        {
            Vector3 a = fullPath[i - 1];
            Vector3 b = fullPath[i];
            float segment = Vector3.Distance(a, b);

            // Skipping near-zero segments keeps remaining/segment from dividing by almost nothing.
            if (segment <= 0.001f)
            {
                continue;
            }

            // Because the test is strict, a target that falls exactly on a vertex is handled by
            // the interpolation branch with u = 1.
            if (accumulated + segment < targetDistance)
            {
                points.Add(b);
                accumulated += segment;
                continue;
            }

            float remaining = targetDistance - accumulated;
            float u = Mathf.Clamp01(remaining / segment);

            Vector3 partial = Vector3.Lerp(a, b, u);

            if (Vector3.Distance(points[points.Count - 1], partial) > ReplayAlivePad)
            {
                points.Add(partial);
            }

            return points;
        }

        // Reached only when the loop never stops early, for example through rounding at progress
        // 1. The last vertex is added unless the trail already ends within 0.05 units of it.
        if (Vector3.Distance(points[points.Count - 1], fullPath[fullPath.Count - 1]) > ReplayAlivePad)
        {
            points.Add(fullPath[fullPath.Count - 1]);
        }

        return points;
    }

    /// <summary>
    /// Clamps to the first or last sample outside their times. Between them, it interpolates
    /// linearly within the first pair of adjacent non-null samples whose later time is at least t.
    /// A null first or last sample makes the call fail.
    /// </summary>
    public static bool TryGetProjectileWorldPositionAtTime(ProjectileTrack track, float t, out Vector3 pos)
    {
        pos = Vector3.zero;
        if (track == null || track.samples == null || track.samples.Count == 0) return false;

        List<ProjectileSample> s = track.samples;
        if (s[0] == null) return false;
        if (t <= s[0].t)
        {
            pos = VizUtil.Vec3(s[0].pos);
            return true;
        }

        int last = s.Count - 1;
        if (s[last] == null) return false;
        if (t >= s[last].t)
        {
            pos = VizUtil.Vec3(s[last].pos);
            return true;
        }

        for (int i = 1; i < s.Count; i++)
        {
            ProjectileSample a = s[i - 1];
            ProjectileSample b = s[i];
            if (a == null || b == null) continue;
            if (b.t < t) continue;

            // Example: a at t = 1.0 and (0,0,0), b at t = 1.5 and (1,0,0); for t = 1.2, u is 0.4,
            // giving (0.4,0,0).
            float u = Mathf.InverseLerp(a.t, b.t, t);
            pos = Vector3.Lerp(VizUtil.Vec3(a.pos), VizUtil.Vec3(b.pos), u);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Prefers first_seen_t and last_seen_t, and otherwise uses the first and last non-null sample
    /// times. Tracks with no usable samples still get a range if they hit the player, carry damage
    /// evidence or are the killing projectile. Any other track gets false, which makes it never
    /// alive.
    /// </summary>
    private static bool TryGetProjectileActualTimeRange(
        ProjectileTrack track,
        float deathT,
        out float actualStart,
        out float actualEnd)
    {
        actualStart = 0f;
        actualEnd = 0f;

        if (track == null) return false;

        ProjectileSample firstSample = null;
        ProjectileSample lastSample = null;
        if (track.samples != null)
        {
            for (int i = 0; i < track.samples.Count; i++)
            {
                if (track.samples[i] == null) continue;
                if (firstSample == null) firstSample = track.samples[i];
                lastSample = track.samples[i];
            }
        }

        // firstSample and lastSample are read only when a non-null sample exists. The other way
        // through this test requires both seen times, and then neither sample is used.
        if (track.samples != null && track.samples.Count > 0 &&
            (firstSample != null || (track.first_seen_t >= 0f && track.last_seen_t >= 0f)))
        {
            actualStart = track.first_seen_t >= 0f ? track.first_seen_t : firstSample.t;
            actualEnd = track.last_seen_t >= 0f ? track.last_seen_t : lastSample.t;
            return true;
        }

        if (track.hit_player ||
            track.has_damage_evidence ||
            track.is_killing_projectile)
        {
            // When both seen times are missing, deathT gives a zero-length range. The minimum
            // duration later stretches it back so that it ends at the death time.
            actualStart = track.first_seen_t >= 0f ? track.first_seen_t : deathT;
            actualEnd = track.last_seen_t >= 0f ? track.last_seen_t : deathT;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Example for a killing track: a recorded range of 11.9 to 12.4 with death at 12.0 lasts 0.5,
    /// less than 1.15, so the start becomes 11.25. The end overshoots death by 0.4, so the window
    /// shifts to 10.85 to 12.0.
    /// </summary>
    private static void GetProjectileReplayTimeRange(
        ProjectileTrack track,
        float deathT,
        float actualStart,
        float actualEnd,
        out float replayStart,
        out float replayEnd)
    {
        replayEnd = actualEnd;
        replayStart = actualStart;

        float minimumDuration = (track != null && track.is_killing_projectile)
            ? MinimumKillingProjectileReplayDuration
            : MinimumProjectileReplayDuration;

        if (replayEnd - replayStart < minimumDuration)
        {
            replayStart = replayEnd - minimumDuration;
        }

        // A deathT of zero or less disables the shift entirely.
        if (deathT > 0f && replayEnd > deathT)
        {
            float shift = replayEnd - deathT;
            replayEnd = deathT;
            replayStart = replayStart - shift;
        }

        // Clamping only the start means that near the start of a run the window can end up shorter
        // than the minimum.
        if (replayStart < 0f) replayStart = 0f;
    }

    /// <summary>
    /// Cursor times outside the replay window clamp to the ends of the recorded range; times inside
    /// it map linearly. Example: a replay window of 9.45 to 10.3 over a recorded range of 10.0 to
    /// 10.3 maps 9.875 to 10.15.
    /// </summary>
    private static float RemapReplayTimeToActualProjectileTime(
        ProjectileTrack track,
        float replayTime,
        float deathT)
    {
        float actualStart;
        float actualEnd;
        if (!TryGetProjectileActualTimeRange(track, deathT, out actualStart, out actualEnd))
        {
            // With no range, the cursor passes through unchanged as recorded time.
            return replayTime;
        }

        float replayStart;
        float replayEnd;
        GetProjectileReplayTimeRange(track, deathT, actualStart, actualEnd, out replayStart, out replayEnd);

        if (replayTime <= replayStart) return actualStart;
        if (replayTime >= replayEnd) return actualEnd;
        // A near-zero recorded range returns its end, skipping interpolation over a degenerate
        // span.
        if (Mathf.Abs(actualEnd - actualStart) < 0.001f) return actualEnd;

        float u = Mathf.InverseLerp(replayStart, replayEnd, replayTime);
        return Mathf.Lerp(actualStart, actualEnd, u);
    }
}
