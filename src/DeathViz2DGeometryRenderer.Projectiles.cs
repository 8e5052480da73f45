/*
 * Builds the 2D overlay geometry for projectiles in a death visualization. For each projectile
 * track in the telemetry it draws a spawn marker, a static path line trimmed to leave room for a
 * flat end triangle, and hover tooltips and labels. It also creates replay objects (a dynamic
 * trail and a triangle) that UpdateActiveProjectileReplay repositions for a timeline cursor time.
 * That method reads the projectileReplayStates list filled by CreateActiveProjectileObjects, so
 * creation must come first. Path points come from the resolvers in world space, or from a
 * start-to-impact segment for single-sample tracks with damage evidence, and Project then moves
 * them into overlay space. Markers are lifted by a per-name vertical offset, and primitive markers
 * and lines get a per-name sorting order, so overlapping geometry layers in a fixed order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


public sealed partial class DeathViz2DGeometryRenderer
{
    /// <summary>
    /// Passes this renderer's telemetry and a fixed false final argument to
    /// DeathVizProjectilePathResolver; both the result and pos come straight from that call.
    /// </summary>
    private bool TryGetKillingProjectileFallbackEndWorldPosition(string projectileId, ProjectileTrack track, out Vector3 pos)
    {
        return DeathVizProjectilePathResolver.TryGetKillingProjectileFallbackEndWorldPosition(telemetry, projectileId, track, out pos, false);
    }

    /// <summary>
    /// Skips null tracks, tracks that fail the evidence filter, and tracks with neither samples nor
    /// a killing-projectile visual. Every other track gets a context in projectileContextObjects,
    /// even when no spawn position resolves and no path can be drawn.
    /// </summary>
    private void DrawProjectileCategories()
    {
        if (telemetry.projectile_tracks == null) return;

        foreach (KeyValuePair<string, ProjectileTrack> entry in telemetry.projectile_tracks)
        {
            ProjectileTrack track = entry.Value;
            if (track == null) continue;
            if (!DeathVizProjectileFilter.IsProjectileEvidence(telemetry, entry.Key, track)) continue;

            bool hasProjectileSamples = track.samples != null && track.samples.Count > 0;
            bool renderKillingProjectileVisual = DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track);

            // A track with no samples is still drawn when the color policy asks for the
            // killing-projectile visual, so its path then has to come from fallback positions
            // rather than samples.
            if (!hasProjectileSamples && !renderKillingProjectileVisual) continue;

            ProjectileContext2DObject context = new ProjectileContext2DObject();
            context.id = entry.Key;
            context.track = track;


            // Resolved once per track and shared by the spawn, path and end-triangle tooltips.
            Texture2D projectileIcon = DeathVizRuntimeEnemyIconResolver.ResolveFromProjectile(track);


            Vector3 spawnPos;
            // The spawn marker, its tooltip and its label exist only when a spawn position
            // resolves; the path below is handled independently, so a track can have a path but no
            // spawn marker.
            if (TryGetProjectileSpawnOverlayPosition(entry.Key, track, out spawnPos))
            {
                Color spawnColor = DeathVizProjectileVisualPolicy.GetStaticSpawnColor(track, telemetry);
                context.spawnObject = CreateMarker(
                    GetLayerRoot("ProjectileSpawn"),
                    "ProjectileSpawn_" + entry.Key,
                    spawnPos,
                    DeathViz2DStyle.ProjectileMarkerScale,
                    spawnColor);
                // Computed here as well because killingProjectilePath is only set inside the path
                // branch further down.
                ApplyProjectileObjectVisual2D(context.spawnObject, spawnColor, IsKillingProjectile2D(entry.Key, track));

                // Two texts are built: a short label drawn beside the marker and a longer tooltip
                // shown on hover.
                string spawnTooltip = DeathVizProjectileTextPolicy.BuildProjectileSpawnLabel(track, telemetry, registryService);
                string spawnHoverTooltip = DeathVizProjectileTextPolicy.BuildProjectileSpawnTooltip(track, telemetry, registryService);
                RegisterHoverTooltip2D(
                    "ProjectileSpawn",
                    spawnHoverTooltip,
                    spawnPos,
                    spawnColor,
                    context.spawnObject,
                    null,
                    entry.Key,
                    track,
                    0f,
                    null,
                    0f,
                    projectileIcon);

                // The 0.65 world-forward offset places the label beside the marker rather than on
                // top of it.
                AddProjectileLabel(
                    "ProjectileSpawn",
                    spawnTooltip,
                    spawnPos + Vector3.forward * 0.65f,
                    spawnColor,
                    entry.Key,
                    track);
            }

            if (HasRenderableProjectilePath2D(entry.Key, track, renderKillingProjectileVisual))
            {
                // These points are already projected into overlay space.
                List<Vector3> rawWorldPoints = BuildProjectilePathPointsForRendering(entry.Key, track);

                // One point cannot form a line, and CreateLine would return null for it anyway.
                if (rawWorldPoints.Count >= 2)
                {
                    float pathStaticWidth = DeathVizProjectileVisualPolicy.Get2DStaticPathWidth(track, telemetry);
                    bool killingProjectilePath = IsKillingProjectile2D(entry.Key, track);
                    Color staticPathColor = GetProjectilePathColor2D(entry.Key, track, false);
                    float staticPathEndTriangleLength = GetProjectilePathEndTriangleLength(track);
                    // The visible line stops short of the true end, and the triangle is drawn from
                    // the untrimmed rawWorldPoints, so its tip lands on the real endpoint and its
                    // body fills the gap.
                    List<Vector3> visibleStaticPoints = BuildProjectilePathPointsTrimmedForTriangle(rawWorldPoints, staticPathEndTriangleLength);
                    // The name prefix changes layering: GetDeterministic2DOverlayDepthOffset lifts
                    // names containing "killingprojectilepath" by 0.30 versus 0.18 for plain
                    // "projectilepath". Per-name width and color overrides in DeathVizVisualConfig
                    // also see this name.
                    string staticPathObjectName = killingProjectilePath
                        ? "KillingProjectilePath_" + entry.Key
                        : "ProjectilePath_" + entry.Key;
                    context.pathObject = CreateLine(
                        GetLayerRoot("ProjectilePath"),
                        staticPathObjectName,
                        visibleStaticPoints,
                        pathStaticWidth,
                        staticPathColor);
                    ApplyProjectileLineVisual2D(context.pathObject, staticPathColor, killingProjectilePath);

                    // CreateLine returns null when the layer root is missing, so the tooltip and
                    // end triangle are skipped with it.
                    if (context.pathObject != null)
                    {
                        // The final flag is true only for a killing-visual track with no samples,
                        // where the drawn path comes from fallback positions.
                        string pathTooltip = DeathVizProjectileTextPolicy.BuildProjectilePathTooltip(
                            track,
                            telemetry,
                            registryService,
                            DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track) && !DeathVizProjectilePathResolver.HasProjectileSamples(track));
                        // Anchored at the trimmed line end, and given the whole visible point list
                        // with the path radius so hovering anywhere along the line can match it.
                        RegisterHoverTooltip2D(
                            "ProjectilePath",
                            pathTooltip,
                            visibleStaticPoints[visibleStaticPoints.Count - 1],
                            staticPathColor,
                            context.pathObject.gameObject,
                            context.pathObject,
                            entry.Key,
                            track,
                            0f,
                            visibleStaticPoints,
                            DeathViz3DStyle.HoverTooltipPathRadiusPx,
                            projectileIcon);

                        string endTriangleName = killingProjectilePath
                            ? "KillingProjectilePathEndTriangle_" + entry.Key
                            : "ProjectilePathEndTriangle_" + entry.Key;
                        // Built from the untrimmed points so the direction and tip follow the real
                        // path end.
                        context.pathEndObject = CreateProjectilePathEndTriangle2D(
                            GetLayerRoot("ProjectilePath"),
                            endTriangleName,
                            rawWorldPoints,
                            track,
                            staticPathColor);
                        ApplyProjectileObjectVisual2D(context.pathEndObject, staticPathColor, killingProjectilePath);

                        if (context.pathEndObject != null)
                        {
                            string endTooltip = DeathVizProjectileTextPolicy.BuildProjectilePathEndTooltip(track, telemetry, registryService);
                            // Anchored at the raw endpoint, using the cone radius rather than a
                            // path radius because the triangle is a single shape.
                            RegisterHoverTooltip2D(
                                "ProjectilePath",
                                endTooltip,
                                rawWorldPoints[rawWorldPoints.Count - 1],
                                staticPathColor,
                                context.pathEndObject,
                                null,
                                entry.Key,
                                track,
                                DeathViz3DStyle.HoverTooltipConeRadiusPx,
                                null,
                                0f,
                                projectileIcon);
                        }
                    }
                }
            }

            // Added unconditionally; spawnObject, pathObject and pathEndObject stay null for
            // whatever was not created.
            projectileContextObjects.Add(context);
        }
    }

    /// <summary>
    /// A one-sample damage-backed path is tried first; otherwise the shared resolver builds the
    /// world path. Either way each world point is passed through Project, and a new list of the
    /// same length is returned.
    /// </summary>
    private List<Vector3> BuildProjectilePathPointsForRendering(string projectileId, ProjectileTrack track)
    {
        List<Vector3> worldPoints;
        if (!TryBuildOneSampleDamageBackedProjectilePath2D(projectileId, track, out worldPoints))
        {
            worldPoints = DeathVizProjectilePathResolver.BuildProjectileWorldPathPoints(
                telemetry,
                projectileId,
                track,
                TryResolveKillingProjectileFallbackStartFromKillerAtDeath,
                false);
        }

        List<Vector3> points = new List<Vector3>();
        for (int i = 0; i < worldPoints.Count; i++)
        {
            points.Add(Project(worldPoints[i]));
        }

        return points;
    }

    /// <summary>
    /// Returns null for a missing parent, fewer than two points, or a path whose earlier points all
    /// lie within about 0.01 horizontally of the endpoint, where no direction exists.
    /// </summary>
    private GameObject CreateProjectilePathEndTriangle2D(GameObject parent, string name, List<Vector3> points, ProjectileTrack track, Color color)
    {
        if (parent == null || points == null || points.Count < 2) return null;

        Vector3 direction;
        if (!TryGetProjectilePathEndDirection(points, out direction)) return null;

        Vector3 endpoint = points[points.Count - 1];
        return CreateFlatTriangleMarker(
            parent,
            name,
            endpoint,
            direction,
            GetProjectilePathEndTriangleLength(track),
            GetProjectilePathEndTriangleHalfWidth(track),
            color);
    }

    /// <summary>
    /// The triangle is hidden for any trail that is too short or has no horizontal direction, so
    /// one left over from an earlier cursor time is not shown. It is activated before being
    /// repositioned.
    /// </summary>
    private void UpdateProjectileReplayTriangle(ProjectileReplay2DState state, List<Vector3> trail)
    {
        if (state == null || state.activeTriangle == null || trail == null || trail.Count < 2)
        {
            if (state != null && state.activeTriangle != null)
                state.activeTriangle.SetActive(false);
            return;
        }

        Vector3 direction;
        if (!TryGetProjectilePathEndDirection(trail, out direction))
        {
            state.activeTriangle.SetActive(false);
            return;
        }

        Vector3 endpoint = trail[trail.Count - 1];

        state.activeTriangle.SetActive(true);
        PositionFlatTriangleMarker(
            state.activeTriangle,
            endpoint,
            direction,
            GetProjectilePathEndTriangleLength(state.track),
            GetProjectilePathEndTriangleHalfWidth(state.track));
    }

    private float GetProjectilePathEndTriangleLength(ProjectileTrack track)
    {
        return DeathVizProjectileVisualPolicy.Get2DPathEndTriangleLength(track, telemetry);
    }

    private float GetProjectilePathEndTriangleHalfWidth(ProjectileTrack track)
    {
        return DeathVizProjectileVisualPolicy.Get2DPathEndTriangleHalfWidth(track, telemetry);
    }

    /// <summary>
    /// Copies every point, then pulls only the last one back along the final horizontal direction.
    /// The pull is the triangle length, but at most 85% of the end segment and never below 0.01.
    /// With a triangle of 0.5 and an end segment of 0.4 the pull is min(0.5, 0.34) = 0.34; with a
    /// triangle of 0.2 and a segment of 2.0 it is 0.2. The direction has no Y part, so the moved
    /// point keeps its height. If no direction is found, the untrimmed copy is returned.
    /// </summary>
    private List<Vector3> BuildProjectilePathPointsTrimmedForTriangle(List<Vector3> points, float triangleLength)
    {
        List<Vector3> trimmed = new List<Vector3>();
        if (points == null || points.Count < 2) return trimmed;

        // Keep the line as one continuous sampled path. Do not replace the main path with a synthetic
        // straight start->end segment. Only shorten the final line endpoint enough that the separate
        // end triangle does not visually collide with or replace the entire path.
        for (int i = 0; i < points.Count; i++)
        {
            trimmed.Add(points[i]);
        }

        Vector3 direction;
        float segmentLength;
        if (!TryGetProjectilePathEndDirectionAndSegmentLength(points, out direction, out segmentLength))
        {
            return trimmed;
        }

        Vector3 endpoint = points[points.Count - 1];
        float appliedTriangleLength = Mathf.Min(
            Mathf.Max(0.01f, triangleLength),
            Mathf.Max(0.01f, segmentLength * 0.85f));
        Vector3 lineEnd = endpoint - (direction.normalized * appliedTriangleLength);

        trimmed[trimmed.Count - 1] = lineEnd;
        return trimmed;
    }

    private bool TryGetProjectilePathEndDirection(List<Vector3> points, out Vector3 direction)
    {
        float segmentLength;
        return TryGetProjectilePathEndDirectionAndSegmentLength(points, out direction, out segmentLength);
    }

    /// <summary>
    /// Walks backward from the second-to-last point to the first one whose horizontal offset from
    /// the endpoint is longer than 0.01 (squared 0.0001); Y is zeroed first, so height-only steps
    /// are skipped. Example: endpoint (3,5,4) and prev (3,0,4) give a zero delta and are skipped;
    /// prev (0,0,0) then gives delta (3,0,4), length 5, direction (0.6,0,0.8).
    /// </summary>
    private bool TryGetProjectilePathEndDirectionAndSegmentLength(List<Vector3> points, out Vector3 direction, out float segmentLength)
    {
        direction = Vector3.zero;
        segmentLength = 0.0f;

        if (points == null || points.Count < 2) return false;

        Vector3 endpoint = points[points.Count - 1];
        for (int i = points.Count - 2; i >= 0; i--)
        {
            Vector3 prev = points[i];
            Vector3 delta = endpoint - prev;
            delta.y = 0.0f;
            if (delta.sqrMagnitude <= 0.0001f) continue;

            segmentLength = delta.magnitude;
            direction = delta / segmentLength;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Rebuilds all replay states from scratch. A track qualifies when the replay resolver accepts
    /// it or it has a one-sample damage-backed end. The evidence filter used by the static drawing
    /// is not applied here; visibility is decided on each update through
    /// DeathVizProjectileFilter.ShouldShow. Each state starts with an empty trail and a hidden
    /// triangle.
    /// </summary>
    private void CreateActiveProjectileObjects()
    {
        projectileReplayStates.Clear();

        if (telemetry == null || telemetry.projectile_tracks == null) return;

        foreach (KeyValuePair<string, ProjectileTrack> entry in telemetry.projectile_tracks)
        {
            ProjectileTrack track = entry.Value;
            if (track == null) continue;

            bool createFromRenderablePath = DeathVizProjectileReplayResolver.ShouldCreateReplayObject(
                telemetry,
                entry.Key,
                track,
                TryResolveKillingProjectileFallbackStartFromKillerAtDeath,
                false);
            bool createFromOneSampleDamageFallback = ShouldCreateOneSampleDamageBackedProjectileReplay2D(entry.Key, track);

            if (!createFromRenderablePath && !createFromOneSampleDamageFallback) continue;

            bool killingProjectile = IsKillingProjectile2D(entry.Key, track);
            Color activeColor = GetProjectilePathColor2D(entry.Key, track, true);
            float activeWidth = DeathVizProjectileVisualPolicy.Get2DActiveTrailWidth(track, telemetry);
            float activeMarkerScale = DeathVizProjectileVisualPolicy.Get2DActiveMarkerScale(track, telemetry);

            ProjectileReplay2DState state = new ProjectileReplay2DState();
            state.id = entry.Key;
            state.track = track;
            state.color = activeColor;
            state.width = activeWidth;
            state.markerScale = activeMarkerScale;

            state.activeTrail = CreateDynamicLine(
                GetLayerRoot("ProjectilePath"),
                "ProjectileActiveTrail_" + entry.Key,
                activeWidth,
                activeColor);
            ApplyProjectileLineVisual2D(state.activeTrail, activeColor, killingProjectile);

            // Created at the origin facing forward as a placeholder;
            // UpdateProjectileReplayTriangle positions it before it is shown.
            state.activeTriangle = CreateFlatTriangleMarker(
                GetLayerRoot("ProjectilePath"),
                "ProjectileActiveTriangle_" + entry.Key,
                Vector3.zero,
                Vector3.forward,
                GetProjectilePathEndTriangleLength(track),
                GetProjectilePathEndTriangleHalfWidth(track),
                activeColor);
            ApplyProjectileObjectVisual2D(state.activeTriangle, activeColor, killingProjectile);
            if (state.activeTriangle != null)
                state.activeTriangle.SetActive(false);

            // Zero positions keep the trail invisible until the first update that finds the
            // projectile alive.
            if (state.activeTrail != null)
                state.activeTrail.positionCount = 0;

            projectileReplayStates.Add(state);
        }
    }

    /// <summary>
    /// Updates each replay state for the cursor time. Everything is hidden when the projectile path
    /// layer is off or the timeline is missing or not ready.
    /// </summary>
    private void UpdateActiveProjectileReplay(float cursorT)
    {
        bool visible = layerControls.ShowProjectilePath && timeline != null && timeline.IsReady;

        for (int i = 0; i < projectileReplayStates.Count; i++)
        {
            ProjectileReplay2DState state = projectileReplayStates[i];
            if (state == null || state.track == null) continue;

            bool passesVisibilityFilters = DeathVizProjectileFilter.ShouldShow(telemetry, state.id, state.track, layerControls.HitFilter);
            bool replayObjectNormallyAlive = IsProjectileAliveAtTime(state.track, cursorT);
            bool oneSampleDamageBackedReplayAlive = IsOneSampleDamageBackedProjectileReplayAliveAtTime2D(state.id, state.track, cursorT);
            // A projectile shows when it passes the hit filter and either its normal lifetime or
            // the one-sample window covers the cursor. A one-sample track can therefore still be
            // visible after its normal lifetime ends.
            bool alive = visible && passesVisibilityFilters && (replayObjectNormallyAlive || oneSampleDamageBackedReplayAlive);

            if (!alive)
            {
                if (state.activeTriangle != null)
                    state.activeTriangle.SetActive(false);

                if (state.activeTrail != null)
                    state.activeTrail.positionCount = 0;

                continue;
            }

            // The triangle uses the untrimmed trail so its tip sits on the current head; only the
            // line below is shortened.
            List<Vector3> trail = BuildProjectileTrailUpToTime(state.id, state.track, cursorT);
            UpdateProjectileReplayTriangle(state, trail);

            bool killingProjectile = IsKillingProjectile2D(state.id, state.track);
            // Color and visuals are reapplied on every update rather than kept from creation.
            Color replayColor = GetProjectilePathColor2D(state.id, state.track, true);
            state.color = replayColor;
            ApplyProjectileLineVisual2D(state.activeTrail, replayColor, killingProjectile);
            ApplyProjectileObjectVisual2D(state.activeTriangle, replayColor, killingProjectile);

            // The trail is already projected, so trimming is measured in overlay space.
            List<Vector3> activePoints = BuildProjectilePathPointsTrimmedForTriangle(trail, GetProjectilePathEndTriangleLength(state.track));
            SetLinePositions(state.activeTrail, activePoints);
        }
    }

    private bool IsProjectileAliveAtTime(ProjectileTrack track, float t)
    {
        return DeathVizProjectileReplayResolver.IsProjectileAliveAtTime(track, t, GetProjectileReplayDeathTime());
    }

    /// <summary>
    /// Returns projected points. A one-sample trail is preferred; when that fails, including when
    /// its visible segment is still too short, the resolver's trail is used instead.
    /// </summary>
    private List<Vector3> BuildProjectileTrailUpToTime(string projectileId, ProjectileTrack track, float t)
    {
        List<Vector3> oneSamplePoints;
        if (TryBuildOneSampleDamageBackedProjectileReplayTrail2D(projectileId, track, t, out oneSamplePoints))
        {
            return ProjectWorldPoints(oneSamplePoints);
        }

        // float.MinValue is passed when there is no timeline.
        float timelineStart = timeline != null ? timeline.WindowStartTime : float.MinValue;
        List<Vector3> worldTrail = DeathVizProjectileReplayResolver.BuildProjectileWorldTrailUpToTime(
            telemetry,
            track,
            t,
            timelineStart,
            GetProjectileReplayFallbackStartTime(),
            GetProjectileReplayDeathTime(),
            TryResolveKillingProjectileFallbackStartFromKillerAtDeath,
            false);
        return ProjectWorldPoints(worldTrail);
    }

    /// <summary>
    /// True only for a single-sample damage-backed track whose replay end point can be resolved.
    /// </summary>
    private bool ShouldCreateOneSampleDamageBackedProjectileReplay2D(string projectileId, ProjectileTrack track)
    {
        if (!IsOneSampleDamageBackedProjectile2D(track)) return false;
        Vector3 end;
        float hitT;
        return TryGetOneSampleProjectileReplayEnd2D(projectileId, track, out end, out hitT);
    }

    /// <summary>
    /// Requires exactly one sample, the path-evidence flag, and either a player hit or damage
    /// evidence.
    /// </summary>
    private bool IsOneSampleDamageBackedProjectile2D(ProjectileTrack track)
    {
        return track != null &&
            track.samples != null &&
            track.samples.Count == 1 &&
            track.has_projectile_path_evidence &&
            (track.hit_player || track.has_damage_evidence);
    }

    /// <summary>
    /// Mirrors the time window in TryBuildOneSampleDamageBackedProjectileReplayTrail2D. The window
    /// is at least 0.05 long: with sample.t 10 and hitT 10.02 it ends at 10.05, so the projectile
    /// is alive for t in [10, 10.05 + OneSampleProjectileReplayPostHitSeconds].
    /// </summary>
    private bool IsOneSampleDamageBackedProjectileReplayAliveAtTime2D(string projectileId, ProjectileTrack track, float t)
    {
        if (!IsOneSampleDamageBackedProjectile2D(track)) return false;
        ProjectileSample sample = track.samples[0];
        if (sample == null) return false;

        float hitT;
        Vector3 end;
        if (!TryGetOneSampleProjectileReplayEnd2D(projectileId, track, out end, out hitT))
        {
            return false;
        }

        float start = sample.t;
        float visibleEnd = Mathf.Max(hitT, start + 0.05f);
        return t >= start && t <= visibleEnd + OneSampleProjectileReplayPostHitSeconds;
    }

    /// <summary>
    /// Returns a two-point world-space segment from the spawn point, or the sample position when no
    /// spawn resolves, toward the replay end, grown by the cursor's progress through the window.
    /// With startT 10, endT 11 and t 10.25, lerp is 0.25 and the segment reaches a quarter of the
    /// way. The points are not projected here; the caller does that.
    /// </summary>
    private bool TryBuildOneSampleDamageBackedProjectileReplayTrail2D(string projectileId, ProjectileTrack track, float t, out List<Vector3> points)
    {
        points = new List<Vector3>();
        if (!IsOneSampleDamageBackedProjectile2D(track)) return false;
        ProjectileSample sample = track.samples[0];
        if (sample == null) return false;

        Vector3 start;
        if (!DeathVizProjectilePathResolver.TryGetProjectileSpawnWorldPosition(
            telemetry,
            projectileId,
            track,
            TryResolveKillingProjectileFallbackStartFromKillerAtDeath,
            out start,
            false))
        {
            start = VizUtil.Vec3(sample.pos);
        }

        Vector3 end;
        float hitT;
        if (!TryGetOneSampleProjectileReplayEnd2D(projectileId, track, out end, out hitT))
        {
            return false;
        }

        float startT = sample.t;
        float endT = Mathf.Max(hitT, startT + 0.05f);
        if (t < startT) return false;
        // During the post-hit seconds, lerp stays clamped at 1, so the full segment remains drawn.
        if (t > endT + OneSampleProjectileReplayPostHitSeconds) return false;

        float lerp = Mathf.Clamp01(Mathf.InverseLerp(startT, endT, t));
        Vector3 visibleEnd = Vector3.Lerp(start, end, lerp);
        // Segments of 0.05 or less are rejected, so nothing is drawn right at the start of the
        // window.
        if (Vector3.Distance(start, visibleEnd) <= 0.05f) return false;

        points.Add(start);
        points.Add(visibleEnd);
        return true;
    }

    /// <summary>
    /// Prefers the resolved impact position. Its time is the damage event's time, or else the later
    /// of the track's last and first seen times, and it succeeds only when that time is
    /// non-negative. Failing that, the damage event's victim position is the end and its event time
    /// is kept as hitT.
    /// </summary>
    private bool TryGetOneSampleProjectileReplayEnd2D(string projectileId, ProjectileTrack track, out Vector3 end, out float hitT)
    {
        end = Vector3.zero;
        hitT = -1.0f;

        TelemetryEvent damageEvent = FindProjectileDamageEventForReplay2D(projectileId);
        if (damageEvent != null) hitT = damageEvent.t;

        if (DeathVizProjectilePathResolver.TryGetProjectileImpactWorldPosition(
            telemetry,
            projectileId,
            track,
            out end,
            false))
        {
            if (hitT < 0.0f && track != null) hitT = Mathf.Max(track.last_seen_t, track.first_seen_t);
            return hitT >= 0.0f;
        }

        if (damageEvent != null && damageEvent.has_victim_position && HasUsableReplayVec3_2D(damageEvent.victim_pos))
        {
            end = VizUtil.Vec3(damageEvent.victim_pos);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Scans every event for "damage_taken" events inflicted by this id that count as projectile
    /// hits, either through the controller flag or a case-insensitive hit_kind of "projectile". The
    /// first killing blow wins; otherwise the first match in list order is returned. A blank id
    /// returns null.
    /// </summary>
    private TelemetryEvent FindProjectileDamageEventForReplay2D(string projectileId)
    {
        if (telemetry == null || telemetry.events == null || string.IsNullOrWhiteSpace(projectileId)) return null;

        TelemetryEvent fallback = null;
        for (int i = 0; i < telemetry.events.Count; i++)
        {
            TelemetryEvent evt = telemetry.events[i];
            if (evt == null || evt.type != "damage_taken") continue;
            if (evt.inflictor_id != projectileId) continue;

            bool projectileHit = evt.inflictor_has_projectile_controller ||
                string.Equals(evt.hit_kind, "projectile", StringComparison.OrdinalIgnoreCase);
            if (!projectileHit) continue;

            if (evt.is_killing_blow) return evt;
            if (fallback == null) fallback = evt;
        }

        return fallback;
    }

    /// <summary>
    /// Accepts arrays with three or more entries; null or shorter arrays are rejected.
    /// </summary>
    private bool HasUsableReplayVec3_2D(float[] value)
    {
        return value != null && value.Length >= 3;
    }

    /// <summary>
    /// Builds the killing-projectile fallback trail between the fallback start time and the death
    /// time, then projects it into overlay space.
    /// </summary>
    private List<Vector3> BuildKillingProjectileFallbackTrailUpToTime(ProjectileTrack track, float t)
    {
        List<Vector3> worldTrail = DeathVizProjectileReplayResolver.BuildKillingProjectileFallbackWorldTrailUpToTime(
            telemetry,
            track,
            t,
            GetProjectileReplayFallbackStartTime(),
            GetProjectileReplayDeathTime(),
            TryResolveKillingProjectileFallbackStartFromKillerAtDeath,
            false);
        return ProjectWorldPoints(worldTrail);
    }

    private bool TryGetProjectilePositionAtTime(ProjectileTrack track, float t, out Vector3 pos)
    {
        return DeathVizProjectileReplayResolver.TryGetProjectileWorldPositionAtTime(track, t, out pos);
    }

    /// <summary>
    /// Prefers the timeline's death time, then the telemetry death record, and returns 0 when
    /// neither exists.
    /// </summary>
    private float GetProjectileReplayDeathTime()
    {
        if (timeline != null) return timeline.DeathTime;
        if (telemetry != null && telemetry.death != null) return telemetry.death.t;
        return 0.0f;
    }

    /// <summary>
    /// The fallback start reuses the one-sample post-hit constant: a death at 42 gives 42 −
    /// OneSampleProjectileReplayPostHitSeconds.
    /// </summary>
    private float GetProjectileReplayFallbackStartTime()
    {
        return GetProjectileReplayDeathTime() - OneSampleProjectileReplayPostHitSeconds;
    }

    private Vector3 Project(Vector3 worldPos)
    {
        // With depth testing enabled, stay in world space with a small upward bias
        // above the ground instead of projecting onto the overlay plane.
        if (layerControls != null && layerControls.OverlayDepthTest)
            return worldPos + Vector3.up * DeathViz2DStyle.DepthTestWorldLift;

        // Without depth testing, positions map onto the overlay plane through the projection.
        return projection.ProjectWorldToOverlay(worldPos);
    }

    /// <summary>
    /// A null input gives an empty list rather than null.
    /// </summary>
    private List<Vector3> ProjectWorldPoints(List<Vector3> worldPoints)
    {
        List<Vector3> points = new List<Vector3>();
        if (worldPoints == null) return points;

        for (int i = 0; i < worldPoints.Count; i++)
        {
            points.Add(Project(worldPoints[i]));
        }

        return points;
    }

    private Vector3 ApplyDeterministic2DOverlayDepth(GameObject parent, string objectName, Vector3 position)
    {
        // Overlapping overlay geometry can sit at nearly the same ground Y. Apply a
        // per-name upward bias at the final object position so its layering is stable.
        float offset = GetDeterministic2DOverlayDepthOffset(parent, objectName);
        return position + Vector3.up * offset;
    }

    /// <summary>
    /// The offset is computed once from the name and added to every point, so all points of one
    /// object share the same lift.
    /// </summary>
    private List<Vector3> ApplyDeterministic2DOverlayDepth(GameObject parent, string objectName, List<Vector3> points)
    {
        List<Vector3> adjusted = new List<Vector3>();
        if (points == null) return adjusted;

        float offset = GetDeterministic2DOverlayDepthOffset(parent, objectName);
        Vector3 depthOffset = Vector3.up * offset;
        for (int i = 0; i < points.Count; i++)
        {
            adjusted.Add(points[i] + depthOffset);
        }

        return adjusted;
    }

    /// <summary>
    /// The key is the lower-cased parent name, a space, and the object name. The first matching
    /// substring wins, and unmatched objects get 0. Only the PlayerActiveTrail check compares the
    /// raw, case-sensitive object name: it gets 11 inside the player path layer, and other objects
    /// in that layer get 10.
    /// </summary>
    private static int Get2DOverlaySortingOrder(GameObject parent, string objectName)
    {
        string key = ((parent != null ? parent.name : "") + " " + objectName).ToLowerInvariant();

        // Keep grouped/overlapped 2D overlay geometry stable even when the camera
        // position changes. Tether and enemy life status visuals draw above the player path.
        if (key.Contains("deathpoint_tetherkillerendpoint")) return 121;
        if (key.Contains("deathpoint_tetherdeathendpoint")) return 120;
        if (key.Contains("deathpoint_killertodeathtether")) return 110;
        if (key.Contains("enemylifestatuscircle")) return 100;
        if (key.Contains("enemylifestatusring")) return 99;
        if (key.Contains("layer_playerpath")) return objectName == "PlayerActiveTrail" ? 11 : 10;
        return 0;
    }

    /// <summary>
    /// The first match wins, so check order matters. "killingprojectilepathendtriangle" also
    /// contains "projectilepathendtriangle" and "killingprojectilepath", so it must be tested
    /// before them. Any projectile path must be tested before the generic "path". The parent name
    /// is part of the key, so a layer root's name can also match. A name containing both "ring" and
    /// "killer" gets 0.14, because "ring" is tested before the gameplay-marker list.
    /// </summary>
    private float GetDeterministic2DOverlayDepthOffset(GameObject parent, string objectName)
    {
        string key = ((parent != null ? parent.name : "") + " " + objectName).ToLowerInvariant();

        // Layering policy for 2D overlay geometry:
        // - death point tethers and enemy life status visuals are on top
        // - KillingProjectile stays above ordinary ProjectilePath
        // - PlayerPath sits between projectile markers and ordinary projectile paths
        // - generic paths and lines are lowest
        if (key.Contains("deathpoint_tetherkillerendpoint")) return 0.52f;
        if (key.Contains("deathpoint_tetherdeathendpoint")) return 0.50f;
        if (key.Contains("deathpoint_killertodeathtether")) return 0.46f;
        if (key.Contains("enemylifestatuscircle")) return 0.42f;
        if (key.Contains("enemylifestatusring")) return 0.40f;
        if (key.Contains("killingprojectilepathendtriangle") || key.Contains("killingprojectileactivetriangle")) return 0.34f;
        if (key.Contains("killingprojectilepath") || key.Contains("killingprojectileactivetrail")) return 0.30f;
        if (key.Contains("projectilepathendtriangle") || key.Contains("projectileactivetriangle")) return 0.26f;
        if (key.Contains("projectilespawn") || key.Contains("projectilehit")) return 0.22f;
        if (key.Contains("layer_playerpath")) return 0.20f;
        if (key.Contains("projectilepath")) return 0.18f;
        if (key.Contains("ring")) return 0.14f;
        if (key.Contains("path") || key.Contains("movement") || key.Contains("line")) return 0.08f;
        // Gameplay markers sit above generic paths without changing
        // the actual projection plane.
        if (key.Contains("deathpoint") ||
            key.Contains("killer") ||
            key.Contains("attacker") ||
            key.Contains("saw") ||
            key.Contains("passive") ||
            key.Contains("candidate") ||
            key.Contains("dotstack") ||
            key.Contains("hit_") ||
            key.Contains("playerstart")) return 0.16f;

        return 0.12f;
    }

    /// <summary>
    /// Always a sphere primitive; CreateIconMarker reuses it when no icon is available.
    /// </summary>
    private GameObject CreateMarker(GameObject parent, string name, Vector3 position, float scale, Color color)
    {
        return CreatePrimitiveMarker(parent, name, position, scale, color, PrimitiveType.Sphere);
    }

    /// <summary>
    /// Falls back to a sphere when the icon is null. Otherwise it builds a quad with an icon
    /// material and a billboard component. Unlike primitive markers it sets no sorting order, so
    /// its layering comes only from the depth offset.
    /// </summary>
    private GameObject CreateIconMarker(GameObject parent, string name, Vector3 position, float scale, Color color, Texture2D icon)
    {
        if (icon == null)
            return CreateMarker(parent, name, position, scale, color);
        if (parent == null)
            return null;

        // Per-name config overrides are applied to scale and color before use, as with every
        // marker and line here.
        scale = DeathVizVisualConfig.Apply2DMarkerScale(name, scale);
        color = DeathVizVisualConfig.ApplyConfiguredColorByName(name, color);

        GameObject markerObject = GameObject.CreatePrimitive(PrimitiveType.Quad);
        markerObject.name = name;
        markerObject.layer = DeathVizEnvironmentFilter.DeathVizOverlayLayer;
        // Parenting keeps world position, then the world position is set directly with the
        // per-name lift.
        markerObject.transform.SetParent(parent.transform, true);
        markerObject.transform.position = ApplyDeterministic2DOverlayDepth(parent, name, position);
        markerObject.transform.localScale = Vector3.one * scale;

        Collider markerCollider = markerObject.GetComponent<Collider>();
        if (markerCollider != null) UnityEngine.Object.Destroy(markerCollider);

        Renderer iconRenderer = markerObject.GetComponent<Renderer>();
        if (iconRenderer != null)
        {
            Material iconMaterial = UIAssets.CreateIconMaterial(icon, color);
            if (iconMaterial != null)
            {
                Configure2DOverlayMarkerMaterial(iconMaterial, layerControls.OverlayDepthTest);
                iconRenderer.material = iconMaterial;
            }
        }

        markerObject.AddComponent<IconBillboard>();
        return markerObject;
    }

    /// <summary>
    /// Returns null without a parent. The shared marker material is copied for each marker, so
    /// setting one marker's color leaves the others unchanged. If no source material exists, the
    /// primitive keeps its default material.
    /// </summary>
    private GameObject CreatePrimitiveMarker(GameObject parent, string name, Vector3 position, float scale, Color color, PrimitiveType primitiveType)
    {
        if (parent == null) return null;

        scale = DeathVizVisualConfig.Apply2DMarkerScale(name, scale);
        color = DeathVizVisualConfig.ApplyConfiguredColorByName(name, color);

        GameObject markerObject = GameObject.CreatePrimitive(primitiveType);
        markerObject.name = name;
        markerObject.layer = DeathVizEnvironmentFilter.DeathVizOverlayLayer;
        markerObject.transform.SetParent(parent.transform, true);
        markerObject.transform.position = ApplyDeterministic2DOverlayDepth(parent, name, position);
        markerObject.transform.localScale = Vector3.one * scale;

        Collider markerCollider = markerObject.GetComponent<Collider>();
        if (markerCollider != null) UnityEngine.Object.Destroy(markerCollider);

        Renderer markerRenderer = markerObject.GetComponent<Renderer>();
        if (markerRenderer != null)
        {
            markerRenderer.sortingOrder = Get2DOverlaySortingOrder(parent, name);
        }

        Material source = GetMarkerMaterial();
        if (markerRenderer != null && source != null)
        {
            Material copy = new Material(source);
            copy.color = color;
            Configure2DOverlayMarkerMaterial(copy, layerControls.OverlayDepthTest);
            markerRenderer.material = copy;
        }

        return markerObject;
    }

    /// <summary>
    /// Returns null for fewer than two points, so callers must check the result before use.
    /// </summary>
    private LineRenderer CreateLine(GameObject parent, string name, List<Vector3> points, float width, Color color)
    {
        if (parent == null || points == null || points.Count < 2) return null;

        LineRenderer lr = CreateDynamicLine(parent, name, width, color);
        SetLinePositions(lr, points);
        return lr;
    }

    /// <summary>
    /// The gradient replaces the uniform color when given; otherwise the fallback color set by
    /// CreateDynamicLine remains.
    /// </summary>
    private LineRenderer CreateLineGradient(GameObject parent, string name, List<Vector3> points, float width, Gradient gradient, Color fallbackColor)
    {
        if (parent == null || points == null || points.Count < 2) return null;

        LineRenderer lr = CreateDynamicLine(parent, name, width, fallbackColor);
        if (lr != null && gradient != null) lr.colorGradient = gradient;

        SetLinePositions(lr, points);
        return lr;
    }

    /// <summary>
    /// Creates an empty world-space line whose width and color may be overridden by name. Unlike
    /// markers, it uses the shared line material without copying it, and takes its color from the
    /// start and end colors.
    /// </summary>
    private LineRenderer CreateDynamicLine(GameObject parent, string name, float width, Color color)
    {
        if (parent == null) return null;

        width = DeathVizVisualConfig.Apply2DLineWidth(name, width);
        color = DeathVizVisualConfig.ApplyConfiguredColorByName(name, color);

        GameObject lineObject = new GameObject(name);
        lineObject.layer = DeathVizEnvironmentFilter.DeathVizOverlayLayer;
        lineObject.transform.SetParent(parent.transform, false);

        LineRenderer lr = lineObject.AddComponent<LineRenderer>();
        lr.sortingOrder = Get2DOverlaySortingOrder(parent, name);
        lr.useWorldSpace = true;
        lr.positionCount = 0;
        lr.startWidth = width;
        lr.endWidth = width;
        lr.startColor = color;
        lr.endColor = color;
        // Eight corner and cap vertices give rounded joins and ends.
        lr.numCornerVertices = 8;
        lr.numCapVertices = 8;
        // View alignment keeps the line facing the camera, so its width stays visible from any
        // angle.
        lr.alignment = LineAlignment.View;
        lr.textureMode = LineTextureMode.Stretch;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;

        Material sharedLine = GetLineMaterial();
        if (sharedLine != null) lr.material = sharedLine;

        // The stabilizer receives the configured width, after the per-name override.
        AttachZoomWidthStabilizer(lr, width);
        return lr;
    }
}
