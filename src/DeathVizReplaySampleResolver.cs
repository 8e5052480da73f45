/*
 * Turns a run's recorded telemetry into replay positions, health values and trail polylines at any
 * requested time. Player and enemy position lookups clamp to the first or last sample and
 * otherwise interpolate linearly between neighbouring samples, while health is stepped to the
 * latest sample. The trail builders call private resolvers that switch to the positions stored in
 * the death record at or after the death time. They then gather the raw samples between two times,
 * merge near-duplicate points and pass the result to the shared smoother. Sample lists are read as
 * ordered by ascending time, and nothing here sorts them.
 */
using System.Collections.Generic;
using UnityEngine;

public static class DeathVizReplaySampleResolver
{
    /// <summary>
    /// Returns false, with pos at zero, when there are no samples or an end sample is null. Before
    /// the first sample or after the last one the end position is returned unchanged, so nothing is
    /// extrapolated.
    /// </summary>
    public static bool TryGetPlayerPositionAtTime(
        RunTelemetry telemetry,
        float t,
        out Vector3 pos)
    {
        pos = Vector3.zero;

        if (telemetry == null ||
            telemetry.player_samples == null ||
            telemetry.player_samples.Count == 0)
        {
            return false;
        }

        List<PlayerSample> samples = telemetry.player_samples;

        // A null first sample fails the whole lookup rather than searching onward for a usable
        // one.
        if (samples[0] == null)
            return false;

        if (t <= samples[0].t)
        {
            pos = VizUtil.Vec3(samples[0].pos);
            return true;
        }

        int lastIndex = samples.Count - 1;

        if (samples[lastIndex] == null)
            return false;

        if (t >= samples[lastIndex].t)
        {
            pos = VizUtil.Vec3(samples[lastIndex].pos);
            return true;
        }

        // Takes the first pair whose later sample is at or after t and skips the earlier pairs.
        // Example: samples at t=0 (0,0,0) and t=1 (10,0,0) queried at t=0.25 give InverseLerp 0.25
        // and the position (2.5,0,0).
        for (int i = 1; i < samples.Count; i++)
        {
            PlayerSample a = samples[i - 1];
            PlayerSample b = samples[i];

            // A null entry drops both pairs that touch it. The next usable pair can then start
            // after t, where InverseLerp clamps to 0 and that pair's first position is returned.
            if (a == null || b == null)
                continue;

            if (b.t < t)
                continue;

            float segmentT = Mathf.InverseLerp(a.t, b.t, t);

            pos = Vector3.Lerp(
                VizUtil.Vec3(a.pos),
                VizUtil.Vec3(b.pos),
                segmentT);

            return true;
        }

        // Reached only when null entries cause every qualifying pair to be skipped.
        return false;
    }

    /// <summary>
    /// Unlike the position lookup this does not interpolate: it returns the hp of the latest sample
    /// at or before t, clamped to zero or above.
    /// </summary>
    public static bool TryGetPlayerHealthAtTime(
        RunTelemetry telemetry,
        float t,
        out float health)
    {
        health = 0f;

        if (telemetry == null ||
            telemetry.player_samples == null ||
            telemetry.player_samples.Count == 0)
        {
            return false;
        }

        // At death time, or within 0.001 s before it, the death record's hp wins over the samples,
        // so the replay ends on the recorded final health.
        if (telemetry.death != null &&
            t >= telemetry.death.t - 0.001f)
        {
            health = Mathf.Max(0f, telemetry.death.player_hp);
            return true;
        }

        PlayerSample best = null;

        for (int i = 0; i < telemetry.player_samples.Count; i++)
        {
            PlayerSample sample = telemetry.player_samples[i];

            if (sample == null)
                continue;

            // Stops at the first sample beyond t plus the tolerance; with ordered samples, best is
            // then the last sample not after t.
            if (sample.t > t + 0.001f)
                break;

            best = sample;
        }

        // A t before every sample falls back to the first non-null sample rather than failing.
        if (best == null)
        {
            for (int i = 0; i < telemetry.player_samples.Count; i++)
            {
                if (telemetry.player_samples[i] == null)
                    continue;

                best = telemetry.player_samples[i];
                break;
            }
        }

        if (best == null)
            return false;

        health = Mathf.Max(0f, best.hp);
        return true;
    }

    /// <summary>
    /// Uses the same clamp-and-interpolate scheme as the player lookup, reading the enemy's own
    /// sample list from enemy_tracks by id. A missing id, an empty id or an empty list returns
    /// false.
    /// </summary>
    public static bool TryGetEnemyPositionAtTime(
        RunTelemetry telemetry,
        string enemyId,
        float t,
        out Vector3 pos)
    {
        pos = Vector3.zero;

        if (telemetry == null ||
            string.IsNullOrEmpty(enemyId) ||
            telemetry.enemy_tracks == null ||
            !telemetry.enemy_tracks.TryGetValue(enemyId, out List<EnemySample> samples) ||
            samples == null ||
            samples.Count == 0)
        {
            return false;
        }

        if (samples[0] == null)
            return false;

        if (t <= samples[0].t)
        {
            pos = VizUtil.Vec3(samples[0].pos);
            return true;
        }

        int lastIndex = samples.Count - 1;

        if (samples[lastIndex] == null)
            return false;

        if (t >= samples[lastIndex].t)
        {
            pos = VizUtil.Vec3(samples[lastIndex].pos);
            return true;
        }

        for (int i = 1; i < samples.Count; i++)
        {
            EnemySample a = samples[i - 1];
            EnemySample b = samples[i];

            if (a == null || b == null)
                continue;

            if (b.t < t)
                continue;

            float segmentT = Mathf.InverseLerp(a.t, b.t, t);

            pos = Vector3.Lerp(
                VizUtil.Vec3(a.pos),
                VizUtil.Vec3(b.pos),
                segmentT);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Builds the trail from windowStartT to cursorT in three parts: an interpolated start point,
    /// every raw sample strictly inside the interval, then an interpolated point at the cursor,
    /// each raised by yOffset. The ends come from the replay resolver, so a cursor at death time
    /// ends exactly at the recorded death position. Returns an empty list when there are no
    /// samples.
    /// </summary>
    public static List<Vector3> BuildPlayerWorldTrailUpToTime(
        RunTelemetry telemetry,
        float windowStartT,
        float cursorT,
        float yOffset)
    {
        List<Vector3> points = new List<Vector3>();

        if (telemetry == null ||
            telemetry.player_samples == null ||
            telemetry.player_samples.Count == 0)
        {
            return points;
        }

        if (TryResolvePlayerReplayPosition(telemetry, windowStartT, out Vector3 start))
        {
            start.y += yOffset;
            AddPointIfSeparated(points, start);
        }

        for (int i = 0; i < telemetry.player_samples.Count; i++)
        {
            PlayerSample sample = telemetry.player_samples[i];

            if (sample == null)
                continue;

            if (sample.t <= windowStartT)
                continue;

            // The break relies on ascending sample times; the cursor point itself is added after
            // the loop.
            if (sample.t >= cursorT)
                break;

            Vector3 point = VizUtil.Vec3(sample.pos);
            point.y += yOffset;
            AddPointIfSeparated(points, point);
        }

        if (TryResolvePlayerReplayPosition(telemetry, cursorT, out Vector3 cursorPos))
        {
            cursorPos.y += yOffset;
            AddPointIfSeparated(points, cursorPos);
        }

        return Smooth(points);
    }

    /// <summary>
    /// Enemy version of the trail up to the cursor. It reads the enemy's track and, at death time,
    /// uses its nearby-enemy snapshot when one matches the id.
    /// </summary>
    public static List<Vector3> BuildEnemyWorldTrailUpToTime(
        RunTelemetry telemetry,
        string enemyId,
        float windowStartT,
        float cursorT,
        float yOffset)
    {
        List<Vector3> points = new List<Vector3>();

        if (telemetry == null ||
            string.IsNullOrEmpty(enemyId) ||
            telemetry.enemy_tracks == null ||
            !telemetry.enemy_tracks.TryGetValue(enemyId, out List<EnemySample> samples) ||
            samples == null ||
            samples.Count == 0)
        {
            return points;
        }

        if (TryResolveEnemyReplayPosition(telemetry, enemyId, windowStartT, out Vector3 start))
        {
            start.y += yOffset;
            AddPointIfSeparated(points, start);
        }

        for (int i = 0; i < samples.Count; i++)
        {
            EnemySample sample = samples[i];

            if (sample == null)
                continue;

            if (sample.t <= windowStartT)
                continue;

            if (sample.t >= cursorT)
                break;

            Vector3 point = VizUtil.Vec3(sample.pos);
            point.y += yOffset;
            AddPointIfSeparated(points, point);
        }

        if (TryResolveEnemyReplayPosition(telemetry, enemyId, cursorT, out Vector3 cursorPos))
        {
            cursorPos.y += yOffset;
            AddPointIfSeparated(points, cursorPos);
        }

        return Smooth(points);
    }

    /// <summary>
    /// Builds the span after the cursor, from cursorT to endT, with the same start, inner-sample
    /// and end scheme.
    /// </summary>
    public static List<Vector3> BuildPlayerWorldTrailFromTime(
        RunTelemetry telemetry,
        float cursorT,
        float endT,
        float yOffset)
    {
        List<Vector3> points = new List<Vector3>();

        if (telemetry == null ||
            telemetry.player_samples == null ||
            telemetry.player_samples.Count == 0)
        {
            return points;
        }

        // An interval shorter than 0.001 s yields no trail. Example: cursorT 9.9995 with endT 10
        // gives 9.9995 >= 9.999, so an empty list is returned.
        if (cursorT >= endT - 0.001f)
            return points;

        if (TryResolvePlayerReplayPosition(telemetry, cursorT, out Vector3 start))
        {
            start.y += yOffset;
            AddPointIfSeparated(points, start);
        }

        for (int i = 0; i < telemetry.player_samples.Count; i++)
        {
            PlayerSample sample = telemetry.player_samples[i];

            if (sample == null)
                continue;

            if (sample.t <= cursorT)
                continue;

            if (sample.t >= endT)
                break;

            Vector3 point = VizUtil.Vec3(sample.pos);
            point.y += yOffset;
            AddPointIfSeparated(points, point);
        }

        if (TryResolvePlayerReplayPosition(telemetry, endT, out Vector3 end))
        {
            end.y += yOffset;
            AddPointIfSeparated(points, end);
        }

        return Smooth(points);
    }

    /// <summary>
    /// Enemy counterpart of the trail from the cursor, with the same empty-interval cutoff and
    /// end-point resolution.
    /// </summary>
    public static List<Vector3> BuildEnemyWorldTrailFromTime(
        RunTelemetry telemetry,
        string enemyId,
        float cursorT,
        float endT,
        float yOffset)
    {
        List<Vector3> points = new List<Vector3>();

        if (telemetry == null ||
            string.IsNullOrEmpty(enemyId) ||
            telemetry.enemy_tracks == null ||
            !telemetry.enemy_tracks.TryGetValue(enemyId, out List<EnemySample> samples) ||
            samples == null ||
            samples.Count == 0)
        {
            return points;
        }

        if (cursorT >= endT - 0.001f)
            return points;

        if (TryResolveEnemyReplayPosition(telemetry, enemyId, cursorT, out Vector3 start))
        {
            start.y += yOffset;
            AddPointIfSeparated(points, start);
        }

        for (int i = 0; i < samples.Count; i++)
        {
            EnemySample sample = samples[i];

            if (sample == null)
                continue;

            if (sample.t <= cursorT)
                continue;

            if (sample.t >= endT)
                break;

            Vector3 point = VizUtil.Vec3(sample.pos);
            point.y += yOffset;
            AddPointIfSeparated(points, point);
        }

        if (TryResolveEnemyReplayPosition(telemetry, enemyId, endT, out Vector3 end))
        {
            end.y += yOffset;
            AddPointIfSeparated(points, end);
        }

        return Smooth(points);
    }

    /// <summary>
    /// At or just before death time this returns death.player_pos instead of interpolated samples,
    /// so trails ending at death meet the recorded death point. Earlier times fall back to sample
    /// interpolation.
    /// </summary>
    private static bool TryResolvePlayerReplayPosition(
        RunTelemetry telemetry,
        float t,
        out Vector3 pos)
    {
        pos = Vector3.zero;

        if (telemetry == null)
            return false;

        if (telemetry.death != null &&
            t >= telemetry.death.t - 0.001f)
        {
            pos = VizUtil.Vec3(telemetry.death.player_pos);
            return true;
        }

        return TryGetPlayerPositionAtTime(telemetry, t, out pos);
    }

    /// <summary>
    /// At death time this prefers the enemy's position from the death record's nearby_enemies. If
    /// that enemy is not listed, its track is interpolated as at any other time.
    /// </summary>
    private static bool TryResolveEnemyReplayPosition(
        RunTelemetry telemetry,
        string enemyId,
        float t,
        out Vector3 pos)
    {
        pos = Vector3.zero;

        if (telemetry == null || string.IsNullOrEmpty(enemyId))
            return false;

        if (telemetry.death != null &&
            t >= telemetry.death.t - 0.001f)
        {
            if (TryGetDeathEnemySnapshotPosition(telemetry, enemyId, out pos))
                return true;
        }

        return TryGetEnemyPositionAtTime(telemetry, enemyId, t, out pos);
    }

    /// <summary>
    /// Linear scan returning the first snapshot whose id matches exactly, using ordinal,
    /// case-sensitive string equality.
    /// </summary>
    private static bool TryGetDeathEnemySnapshotPosition(
        RunTelemetry telemetry,
        string enemyId,
        out Vector3 pos)
    {
        pos = Vector3.zero;

        if (telemetry == null ||
            telemetry.death == null ||
            telemetry.death.nearby_enemies == null ||
            string.IsNullOrEmpty(enemyId))
        {
            return false;
        }

        for (int i = 0; i < telemetry.death.nearby_enemies.Count; i++)
        {
            EnemySnapshot snapshot = telemetry.death.nearby_enemies[i];

            if (snapshot == null)
                continue;

            if (snapshot.id != enemyId)
                continue;

            pos = VizUtil.Vec3(snapshot.pos);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Keeps consecutive trail points more than 0.05 units apart: a closer point replaces the last
    /// point instead of being appended, so the newest position wins. Example: with last point
    /// (0,0,0), a new (0.03,0,0) leaves one point at (0.03,0,0), while a new (0.1,0,0) is appended.
    /// </summary>
    private static void AddPointIfSeparated(List<Vector3> points, Vector3 point)
    {
        if (points == null)
            return;

        if (points.Count == 0)
        {
            points.Add(point);
            return;
        }

        int lastIndex = points.Count - 1;
        float distance = Vector3.Distance(points[lastIndex], point);

        if (distance > 0.05f)
        {
            points.Add(point);
        }
        else
        {
            points[lastIndex] = point;
        }
    }

    /// <summary>
    /// Every trail builder shares these smoothing settings from TelemetryConstants.
    /// </summary>
    private static List<Vector3> Smooth(List<Vector3> points)
    {
        return VisualPathSmoother.SmoothForSingleLine(
            points,
            TelemetryConstants.VisualPathSmoothingSamplesPerSegment,
            TelemetryConstants.VisualPathSmoothingMaxSegmentDistance);
    }
}
