/*
 * Draws the 3D death-visualization geometry for one run's telemetry. The static layers are a
 * killer marker with a tether to the player's death point, the killer's context path, and a spawn
 * marker, path line and end cone for each projectile. The replay layers are active trails that are
 * rebuilt up to the replay timeline's cursor on each update. The static Draw methods return how
 * many objects they drew and record what they built in shared fields: killerContextPath3D,
 * killerContextFullPath3D and projectileVizObjects. The replay side keeps its trails, markers and
 * projectileReplay3DStates in fields. CreateActiveReplayObjects3D builds them and forces one
 * update, UpdateActiveReplay3D refreshes them from the cursor, and ClearActiveReplay3DObjects
 * drops them.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using RoR2;
using UnityEngine;

public partial class TelemetryGeometryRenderer {
    /// <summary>
    /// Returns 0 when there is no death record, no killer position at death or no "Killer" geometry
    /// layer. Otherwise it returns 2, and that count is the same whether or not the tether line was
    /// created.
    /// </summary>
    private int DrawKiller(RunTelemetry telemetry, string attackKind) {
        if (telemetry == null || telemetry.death == null) return 0;
        // A missing killer becomes an empty id, and TryGetKillerPositionAtDeath then decides
        // whether a position can still be resolved.
        string killerId = telemetry.death.killer != null ? telemetry.death.killer.id : "";
        if (!TryGetKillerPositionAtDeath(telemetry, killerId, out Vector3 pos)) return 0;
        var g = GetGeometry("Killer");
        if (g == null) return 0;
        // Raises the marker 0.6 units above the resolved position. The tether starts from this
        // raised point too, so the distance fallback below measures from it.
        pos.y += 0.6f;
        Vector3 player = VizUtil.Vec3(telemetry.death.player_pos) + Vector3.up * DeathVizProjectilePathResolver.PlayerPathVerticalOffset;
        var marker = g.CreateMarker("DeathPoint_TetherKillerEndpoint", pos, DeathViz3DStyle.KillerMarkerScale, DeathViz3DStyle.DeathColor);
        EnemySnapshot enemy3D = FindNearbyEnemySnapshot(killerId);
        string killerType3D = telemetry.death.killer != null ? telemetry.death.killer.type : "";
        var icon3D = DeathVizRuntimeEnemyIconResolver.ResolveKiller(telemetry);
        string plain3DKiller = DeathVizLabelFormatter.FormatKillerLabel(killerType3D, registryService);
        // The plain type label comes from the registry, and the status-aware builder then
        // decorates it using the nearby enemy snapshot, if one is found.
        string killerLabel = DeathVizEnemyPolicy.BuildStatusAwareEnemyLabel(enemy3D, plain3DKiller);
        RegisterHoverTooltip("Killer", killerLabel, pos, DeathViz3DStyle.KillerColor, marker, null, null, 0f, null, null, 0f, icon3D);
        // While the killer replay path is showing, the floating name label is left out, and only
        // the hover tooltip carries the killer's name.
        if (!ShouldUseKillerReplayIdentityLabel3D()) {
            AddLabel("Killer", killerLabel, pos + Vector3.up * 0.45f, DeathViz3DStyle.KillerColor);
        }
        // A recorded killing-blow distance above zero is used as it is, for example 12.5. A value
        // of 0 or less falls back to the straight-line distance between the raised marker and the
        // offset player point.
        float dist = telemetry.death.killing_blow_distance_to_player > 0f ? telemetry.death.killing_blow_distance_to_player : Vector3.Distance(pos, player);
        string distMeasurementLabel = DeathVizLabelFormatter.FormatKillerDistanceLabel(dist);
        var tether = new List<Vector3>() { pos, player };
        var line = g.CreateStaticContextLine("DeathPoint_KillerToDeathTether", tether, DeathViz3DStyle.KillerToDeathTetherWidth, GetTetherColor(attackKind));
        if (line != null) {
            // The tether tooltip is anchored at the tether's midpoint. It receives the line and
            // its two points so that hovering anywhere within the path pixel radius can trigger
            // it.
            RegisterHoverTooltip("Killer", killerLabel + "\n" + distMeasurementLabel + "\nKILLER TO DEATH TETHER", Vector3.Lerp(pos, player, 0.5f), DeathViz3DStyle.KillerColor, line.gameObject, null, null, 0f, line, tether, DeathViz3DStyle.HoverTooltipPathRadiusPx, icon3D);
        }
        // The distance label sits 0.35 units above the tether midpoint, so it stays off the line
        // itself.
        AddLabel("Killer", distMeasurementLabel, Vector3.Lerp(pos, player, 0.5f) + Vector3.up * 0.35f, DeathViz3DStyle.KillerColor);
        return 2;
    }

    /// <summary>
    /// True only when layer controls exist, the killer path layer is on and the replay timeline is
    /// ready.
    /// </summary>
    private bool ShouldUseKillerReplayIdentityLabel3D() {
        return layerControls != null
            && layerControls.ShowKillerPath
            && replayTimeline != null
            && replayTimeline.IsReady;
    }

    /// <summary>
    /// Draws the killer's trail from the replay window's start to the death time as a gradient
    /// context line, and returns 1 once the line creation step has been reached. It needs enemy
    /// tracks, a killer id and a ready timeline.
    /// </summary>
    private int DrawKillerPath(RunTelemetry telemetry) {
        if (telemetry == null || telemetry.death == null || telemetry.enemy_tracks == null || replayTimeline == null || !replayTimeline.IsReady) {
            return 0;
        }

        string killerId = telemetry.death.killer != null ? telemetry.death.killer.id : "";
        if (string.IsNullOrEmpty(killerId)) return 0;

        LineGeometryRenderer g = GetGeometry("KillerPath");
        if (g == null) return 0;

        // Static context preview: samples clipped to the replay window, with the endpoints
        // snapped to the replay-start position and the death-frame position.
        var points = DeathVizReplaySampleResolver.BuildEnemyWorldTrailUpToTime(
            telemetry,
            killerId,
            replayTimeline.WindowStartTime,
            telemetry.death.t,
            DeathVizProjectilePathResolver.EnemyPathVerticalOffset);

        // A line needs at least two points. Fewer samples, or a failure to resolve either endpoint
        // below, draws nothing.
        if (points == null || points.Count < 2) return 0;
        if (!TryGetReplayWindowEnemyStartPosition(telemetry, killerId, DeathVizProjectilePathResolver.EnemyPathVerticalOffset, out Vector3 killerStartOrigin)) return 0;
        if (!TryGetKillerPositionAtDeath(telemetry, killerId, out Vector3 killerDeathOrigin)) return 0;
        // The death position gets the same enemy vertical offset as the sampled trail, so the
        // snapped endpoint lines up with the rest of the path.
        killerDeathOrigin.y += DeathVizProjectilePathResolver.EnemyPathVerticalOffset;
        // Snapping the endpoints makes the line start exactly at the replay-start position and end
        // exactly at the death-frame position, whatever the first and last samples held.
        SnapContextPathEndpoints3D(points, killerStartOrigin, killerDeathOrigin);

        var line = g.CreateStaticContextLineGradient(
            "KillerPath",
            points,
            DeathViz3DStyle.GetKillerContextPathWidth(),
            DeathViz3DStyle.CreateKillerPathTimeGradient(),
            DeathViz3DStyle.KillerPathColor);
        killerContextPath3D = line;
        // Stores a copy of the points, so later changes to the local list leave the stored full
        // path unchanged.
        killerContextFullPath3D = new List<Vector3>(points);

        if (line != null) {
            var icon = DeathVizRuntimeEnemyIconResolver.ResolveKiller(telemetry);
            string killerType = telemetry.death.killer != null ? telemetry.death.killer.type : "";
            string killerLabel = "KILLER PATH";
            var enemy = FindNearbyEnemySnapshot(killerId);
            string plainKiller = DeathVizLabelFormatter.FormatKillerLabel(killerType, registryService);
            string statusKiller = DeathVizEnemyPolicy.BuildStatusAwareEnemyLabel(enemy, plainKiller);
            // The status label is appended only when it is not blank, which gives tooltip text
            // such as "KILLER PATH" followed by the label on a second line.
            if (!string.IsNullOrWhiteSpace(statusKiller)) killerLabel += "\n" + statusKiller;
            // The tooltip is anchored at the last point, which is the snapped death position.
            RegisterHoverTooltip("KillerPath", killerLabel, points[points.Count - 1], DeathViz3DStyle.KillerColor, line.gameObject, null, null, 0f, line, points, DeathViz3DStyle.HoverTooltipPathRadiusPx, icon);

            if (layerControls != null && layerControls.ShowFullContextPaths) {
                AddLabel("KillerPath", statusKiller, points[points.Count - 1] + Vector3.up * 0.6f, DeathViz3DStyle.KillerColor);
            }
        }

        return 1;
    }

    /// <summary>
    /// Overwrites the first point with startPos, and overwrites the last point with endPos only
    /// when there are at least two points. A one-point list therefore takes startPos, and an empty
    /// or null list is left untouched.
    /// </summary>
    private void SnapContextPathEndpoints3D(List<Vector3> points, Vector3 startPos, Vector3 endPos) {
        if (points == null || points.Count == 0) return;
        points[0] = startPos;
        if (points.Count > 1) points[points.Count - 1] = endPos;
    }

    /// <summary>
    /// Adds one ProjectileVizObject to projectileVizObjects for each accepted track, appending
    /// without clearing. It returns the number of spawn, path and hit objects that were actually
    /// created.
    /// </summary>
    private int DrawProjectileCategories(RunTelemetry telemetry) {
        if (telemetry == null || telemetry.projectile_tracks == null) return 0;

        int count = 0;
        foreach (var kv in telemetry.projectile_tracks) {
            var projectileId = kv.Key;
            var track = kv.Value;
            if (track == null) continue;
            // Tracks that the filter does not accept as projectile evidence are skipped before any
            // geometry is built.
            if (!DeathVizProjectileFilter.IsProjectileEvidence(telemetry, projectileId, track)) continue;
            bool hasTrackSamples = track.samples != null && track.samples.Count > 0;
            bool lethalFallbackAllowed = DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track);
            // A track with no samples is still drawn when the killing-projectile policy allows a
            // lethal fallback visual. Tracks with neither are skipped.
            if (!hasTrackSamples && !lethalFallbackAllowed) continue;

            var visual = new ProjectileVizObject {
                id = projectileId,
                track = track
            };

            visual.spawnObject = DrawProjectileSpawn(projectileId, track);
            if (visual.spawnObject != null) count++;

            if (HasRenderableProjectilePath(projectileId, track, lethalFallbackAllowed)) {
                visual.pathObject = DrawProjectilePath(projectileId, track);
                if (visual.pathObject != null) count++;
            }

            // A hit visual is requested only for projectiles that hit the player or are marked as
            // the killing projectile.
            if (track.hit_player || track.is_killing_projectile) {
                visual.hitObject = DrawProjectileHit(projectileId, track);
                if (visual.hitObject != null) count++;
            }

            // The visual entry is recorded even when none of its parts were created.
            projectileVizObjects.Add(visual);
        }

        return count;
    }

    private bool HasProjectileSamples(ProjectileTrack track) {
        return DeathVizProjectilePathResolver.HasProjectileSamples(track);
    }

    private bool HasDrawableProjectilePathSamples(ProjectileTrack track) {
        return DeathVizProjectilePathResolver.HasDrawableProjectilePathSamples(track);
    }
    /// <summary>
    /// A one-sample path backed by damage evidence is tried first. Otherwise the general resolver
    /// builds the path and receives the killer-at-death fallback start as a callback.
    /// </summary>
    private List<Vector3> BuildProjectilePathPointsForRendering(string id, ProjectileTrack track) {
        if (TryBuildOneSampleDamageBackedProjectilePath3D(id, track, out List<Vector3> oneSamplePoints)) {
            return oneSamplePoints;
        }

        return DeathVizProjectilePathResolver.BuildProjectileWorldPathPoints(
            telemetry,
            id,
            track,
            TryResolveKillingProjectileFallbackStartFromKillerAtDeath,
            false);
    }

    /// <summary>
    /// Builds a two-point path, spawn to impact, for a track with exactly one sample, path
    /// evidence, and either a player hit or damage evidence. The start is the resolved spawn
    /// position, or the single sample's position if spawn resolution fails. It returns false if no
    /// end can be found, or if start and end are 0.05 units apart or closer. For example, (0,1,0)
    /// to (0,1,0.03) is rejected.
    /// </summary>
    private bool TryBuildOneSampleDamageBackedProjectilePath3D(string projectileId, ProjectileTrack track, out List<Vector3> points) {
        // Sets points to an empty list before any early return, so callers never receive null,
        // even on false.
        points = new List<Vector3>();
        if (track == null || track.samples == null || track.samples.Count != 1 || !track.has_projectile_path_evidence) {
            return false;
        }
        if (!track.hit_player && !track.has_damage_evidence) return false;

        ProjectileSample latest = track.samples[0];
        if (latest == null) return false;

        if (!DeathVizProjectilePathResolver.TryGetProjectileSpawnWorldPosition(
            telemetry,
            projectileId,
            track,
            TryResolveKillingProjectileFallbackStartFromKillerAtDeath,
            out Vector3 start,
            false)) {
            start = VizUtil.Vec3(latest.pos);
        }

        if (!TryGetProjectileImpactForOneSamplePath3D(projectileId, track, out Vector3 end)) {
            return false;
        }
        if (Vector3.Distance(start, end) <= 0.05f) return false;

        points.Add(start);
        points.Add(end);
        return true;
    }

    /// <summary>
    /// The resolver's impact position is tried first. The fallback is the victim position from the
    /// projectile's damage event, which must have at least three components and is raised by the
    /// player path offset to match the player trail's height.
    /// </summary>
    private bool TryGetProjectileImpactForOneSamplePath3D(string projectileId, ProjectileTrack track, out Vector3 end) {
        end = Vector3.zero;
        if (DeathVizProjectilePathResolver.TryGetProjectileImpactWorldPosition(telemetry, projectileId, track, out end, false)) {
            return true;
        }

        TelemetryEvent evt = FindProjectileDamageEventForStaticPath3D(projectileId);
        if (evt != null && evt.has_victim_position && evt.victim_pos != null && evt.victim_pos.Length >= 3) {
            end = VizUtil.Vec3(evt.victim_pos);
            end.y += DeathVizProjectilePathResolver.PlayerPathVerticalOffset;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Scans the events in order and returns the first "damage_taken" event whose inflictor id
    /// matches and which counts as a projectile hit. A hit counts when the projectile-controller
    /// flag is set or the hit kind equals "projectile", ignoring case. It returns null for a blank
    /// id or when nothing matches.
    /// </summary>
    private TelemetryEvent FindProjectileDamageEventForStaticPath3D(string projectileId) {
        if (telemetry == null || telemetry.events == null || string.IsNullOrWhiteSpace(projectileId)) return null;

        for (int i = 0; i < telemetry.events.Count; i++) {
            TelemetryEvent evt = telemetry.events[i];
            if (evt == null || evt.type != "damage_taken") continue;
            if (evt.inflictor_id != projectileId) continue;
            bool projectileHit = evt.inflictor_has_projectile_controller
                || string.Equals(evt.hit_kind, "projectile", StringComparison.OrdinalIgnoreCase);
            if (!projectileHit) continue;
            return evt;
        }
        return null;
    }

    /// <summary>
    /// The checks run from cheapest to most costly: a visible path, then a permitted lethal
    /// fallback, then the evidence requirement. Only after these are the points actually built, and
    /// at least two are needed.
    /// </summary>
    private bool HasRenderableProjectilePath(string id, ProjectileTrack track, bool lethalFallbackAllowed) {
        if (track == null) return false;
        if (DeathVizProjectileFilter.HasVisiblePath(track)) return true;
        if (lethalFallbackAllowed) return true;
        if (!track.has_damage_evidence && !track.hit_player) return false;

        var points = BuildProjectilePathPointsForRendering(id, track);
        return points != null && points.Count >= 2;
    }

    private bool ShouldSuppressProjectilePathEndCone(ProjectileTrack track) {
        return false;
    }

    private bool TryResolveKillingProjectileFallbackStartFromKillerAtDeath(out Vector3 pos) {
        pos = Vector3.zero;
        return false;
    }

    private bool TryGetKillingProjectileFallbackStartWorldPosition(string projectileId, ProjectileTrack track, out Vector3 pos) {
        return DeathVizProjectilePathResolver.TryGetKillingProjectileFallbackStartWorldPosition(
            telemetry,
            projectileId,
            track,
            TryResolveKillingProjectileFallbackStartFromKillerAtDeath,
            out pos,
            false);
    }

    private bool TryGetKillingProjectileFallbackEndWorldPosition(string projectileId, ProjectileTrack track, out Vector3 pos) {
        return DeathVizProjectilePathResolver.TryGetKillingProjectileFallbackEndWorldPosition(
            telemetry,
            projectileId,
            track,
            out pos,
            false);
    }

    /// <summary>
    /// Places a marker at the resolved spawn position, using the static spawn color, with a hover
    /// tooltip and a label 0.55 units above. It returns null when the layer is missing or no spawn
    /// position resolves.
    /// </summary>
    private GameObject DrawProjectileSpawn(string id, ProjectileTrack track) {
        var g = GetGeometry("ProjectileSpawn");
        if (g == null || track == null) return null;

        if (!DeathVizProjectilePathResolver.TryGetProjectileSpawnWorldPosition(
            telemetry,
            id,
            track,
            TryResolveKillingProjectileFallbackStartFromKillerAtDeath,
            out Vector3 pos,
            false)) {
            return null;
        }

        Color color = DeathVizProjectileVisualPolicy.GetStaticSpawnColor(track, telemetry);
        var marker = g.CreateMarker("ProjectileSpawn_" + id, pos, DeathViz3DStyle.ProjectileSpawnMarkerScale, color);
        string label = DeathVizProjectileTextPolicy.BuildProjectileSpawnLabel(track, telemetry, registryService);
        string tooltip = DeathVizProjectileTextPolicy.BuildProjectileSpawnTooltip(track, telemetry, registryService);
        var enemyIcon = DeathVizRuntimeEnemyIconResolver.ResolveFromProjectile(track);
        RegisterHoverTooltip("ProjectileSpawn", tooltip, pos, color, marker, id, track, 0f, null, null, 0f, enemyIcon);
        AddProjectileLabel("ProjectileSpawn", label, pos + Vector3.up * 0.55f, color, id, track);
        return marker;
    }

    private GameObject DrawProjectilePath(string id, ProjectileTrack track) {
        var g = GetGeometry("ProjectilePath");
        if (g == null || track == null) return null;

        var points = BuildProjectilePathPointsForRendering(id, track);
        if (points == null || points.Count < 2) return null;

        // Lethal metadata must not simply inherit every visible projectile path as red.
        // Killing/non-killing are evaluated per projectile through the shared lethality policy.
        float pathWidth = DeathVizProjectileVisualPolicy.Get3DStaticPathWidth(track, telemetry);
        // Lethality is decided for each projectile by the shared policy. Only a projectile that
        // passes it gets the lethal line type below, and the path color is chosen per projectile
        // as well, with the static path color as the base.
        bool lethalPath = DeathVizProjectileLethalityPolicy.IsKillingProjectile(telemetry, id, track);
        Color pathColor = DeathVizProjectileLethalityPolicy.GetProjectilePathColor(
            telemetry,
            id,
            track,
            DeathVizProjectileVisualPolicy.GetStaticPathColor(track, telemetry));

        float endConeLength3D = GetProjectilePathEndConeLength(track);
        // The line is shortened by the cone length so the end cone, placed at the untrimmed tip,
        // covers the final stretch and the line does not poke through it.
        var coneTrimmedPoints = BuildProjectilePathPointsTrimmedForCone(points, endConeLength3D);
        if (coneTrimmedPoints == null || coneTrimmedPoints.Count < 2) return null;

        LineRenderer line;
        // Killing paths use a dynamic line, which is created empty and then given its positions.
        // Other paths become static context lines that take their points at creation.
        if (lethalPath) {
            line = g.CreateDynamicLine("KillingProjectilePath_" + id, pathWidth, pathColor);
            g.SetLinePositions(line, coneTrimmedPoints);
        }
        else {
            line = g.CreateStaticContextLine("ProjectilePath_" + id, coneTrimmedPoints, pathWidth, pathColor);
        }

        var icon = DeathVizRuntimeEnemyIconResolver.ResolveFromProjectile(track);
        if (line != null) {
            // The last argument is true when a killing-projectile visual is allowed but the track
            // has no samples, meaning the path came from fallback positions.
            string tooltip = DeathVizProjectileTextPolicy.BuildProjectilePathTooltip(track, telemetry, registryService, DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track) && !DeathVizProjectilePathResolver.HasProjectileSamples(track));
            RegisterHoverTooltip("ProjectilePath", tooltip, coneTrimmedPoints[coneTrimmedPoints.Count - 1], pathColor, line.gameObject, id, track, 0f, line, coneTrimmedPoints, DeathViz3DStyle.HoverTooltipPathRadiusPx, icon);

            // The cone receives the untrimmed points, so its tip lands on the real path end. It is
            // registered as static context only for non-lethal paths.
            CreateProjectilePathEndCone(g, line, id, points, track, pathColor, !lethalPath);
        }

        return line != null ? line.gameObject : null;
    }

    /// <summary>
    /// Creates a cone at the path's last point, pointing along the final non-degenerate segment,
    /// and sizes it by the policy's length and radius for this track. It returns null when there
    /// are fewer than two points or no direction can be found.
    /// </summary>
    private GameObject CreateProjectilePathEndCone(LineGeometryRenderer g, LineRenderer pathLine, string id, List<Vector3> points, ProjectileTrack track, Color color, bool registerAsStaticContext) {
        if (g == null || pathLine == null || points == null || points.Count < 2) return null;

        if (!TryGetProjectilePathEndDirection(points, out Vector3 direction)) return null;

        Vector3 end = points[points.Count - 1];
        float coneHeight = DeathVizProjectileVisualPolicy.Get3DPathEndConeLength(track, telemetry);
        float coneRadius = DeathVizProjectileVisualPolicy.Get3DPathEndConeRadius(track, telemetry);
        GameObject cone = g.CreateConeMarker("ProjectilePathEndCone_" + id, end, direction, coneHeight, coneRadius, color);

        // Keep the endpoint modifier visual attached to the same moving path object.
        var icon = DeathVizRuntimeEnemyIconResolver.ResolveFromProjectile(track);
        if (cone != null) {
            // Passing true keeps the cone's world position and rotation while it becomes a child
            // of the line, so it moves with the line from then on.
            cone.transform.SetParent(pathLine.transform, true);
            string tooltip = DeathVizProjectileTextPolicy.BuildProjectilePathEndTooltip(track, telemetry, registryService);
            RegisterHoverTooltip("ProjectilePath", tooltip, end, color, cone, id, track, DeathViz3DStyle.HoverTooltipConeRadiusPx, null, null, 0f, icon);
            if (registerAsStaticContext) g.RegisterStaticContextObject(cone);
        }

        return cone;
    }

    private float GetProjectilePathEndConeLength(ProjectileTrack track) {
        return DeathVizProjectileVisualPolicy.Get3DPathEndConeLength(track);
    }

    /// <summary>
    /// Returns a copy of the points with the last point pulled back along the end direction by
    /// max(0.01, coneLength). For example, with an end of (10,0,0), a direction of (1,0,0) and a
    /// cone length of 0.5, the new end is (9.5,0,0). Fewer than two points gives an empty list, and
    /// when no direction can be found the copy is returned unchanged.
    /// </summary>
    private List<Vector3> BuildProjectilePathPointsTrimmedForCone(List<Vector3> points, float coneLength) {
        var trimmed = new List<Vector3>();
        if (points == null || points.Count < 2) return trimmed;

        for (int i = 0; i < points.Count; i++) trimmed.Add(points[i]);

        if (!TryGetProjectilePathEndDirection(points, out Vector3 direction)) return trimmed;

        Vector3 end = points[points.Count - 1];
        Vector3 trimmedEnd = end - direction.normalized * Mathf.Max(0.01f, coneLength);
        trimmed[trimmed.Count - 1] = trimmedEnd;
        return trimmed;
    }

    /// <summary>
    /// Walks backward from the second-to-last point to the first one that lies farther than 0.01
    /// units from the end, skipping points whose squared distance is 0.0001 or less. For example,
    /// in A(0,0,0), B(1,0,0), C(1,0,0), B is skipped and the direction becomes (1,0,0). It returns
    /// false when every point coincides with the end.
    /// </summary>
    private bool TryGetProjectilePathEndDirection(List<Vector3> points, out Vector3 direction) {
        direction = Vector3.zero;
        if (points == null || points.Count < 2) return false;

        Vector3 end = points[points.Count - 1];
        for (int i = points.Count - 2; i >= 0; i--) {
            Vector3 delta = end - points[i];
            if (delta.sqrMagnitude <= 0.0001f) continue;
            direction = delta.normalized;
            return true;
        }

        return false;
    }

    private GameObject DrawProjectileHit(string id, ProjectileTrack track) {
        return null;
    }

    /// <summary>
    /// The objects are created first and then updated with force set, so the trails show the
    /// current cursor position straight away instead of waiting for the next update.
    /// </summary>
    private void CreateActiveReplayObjects3D() {
        CreatePlayerReplay3DObjects();
        CreateKillerReplay3DObjects();
        CreateProjectileReplay3DObjects();
        CreateAttackReplay3DObjects();
        UpdateActiveReplay3D(true);
    }

    /// <summary>
    /// Empties the projectile replay states and nulls the trail and marker references. After this,
    /// the player and killer update methods return early until the objects are created again.
    /// </summary>
    private void ClearActiveReplay3DObjects() {
        projectileReplay3DStates.Clear();
        playerActiveTrail3D = null;
        killerActiveTrail3D = null;
        playerActiveMarker3D = null;
        killerActiveMarker3D = null;
        ClearAttackReplay3DObjects();
    }

    private void CreatePlayerReplay3DObjects() {
        LineGeometryRenderer g = GetGeometry("PlayerPath");
        if (g == null) return;

        // The trail starts with zero positions and is filled only by UpdatePlayerReplay3D. The
        // marker reference is reset to null here.
        playerActiveTrail3D = g.CreateDynamicLine("Replay_PlayerActiveTrail", DeathViz3DStyle.GetPlayerReplayPathWidth(), GetPlayerReplay3DTimeColor(1.0f));
        if (playerActiveTrail3D != null) playerActiveTrail3D.positionCount = 0;
        playerActiveMarker3D = null;
    }

    private void CreateKillerReplay3DObjects() {
        LineGeometryRenderer g = GetGeometry("KillerPath");
        if (g == null) return;

        killerActiveTrail3D = g.CreateDynamicLine("Replay_KillerActiveTrail", DeathViz3DStyle.GetKillerReplayPathWidth(), GetKillerReplay3DTimeColor(1.0f));
        if (killerActiveTrail3D != null) killerActiveTrail3D.positionCount = 0;
        killerActiveMarker3D = null;
    }

    /// <summary>
    /// Rebuilds the replay state list from scratch. A track gets a state when either the normal
    /// replay resolver or the one-sample damage-backed check accepts it.
    /// </summary>
    private void CreateProjectileReplay3DObjects() {
        projectileReplay3DStates.Clear();
        if (telemetry == null || telemetry.projectile_tracks == null) return;

        LineGeometryRenderer g = GetGeometry("ProjectilePath");
        if (g == null) return;

        foreach (var kv in telemetry.projectile_tracks) {
            ProjectileTrack track = kv.Value;
            if (track == null) continue;
            bool normalProjectileCanReplay = DeathVizProjectileReplayResolver.ShouldCreateReplayObject(
                telemetry,
                kv.Key,
                track,
                TryResolveKillingProjectileReplayFallbackStart3D,
                false);
            bool oneSampleDamageProjectileCanReplay = ShouldCreateOneSampleDamageBackedProjectileReplay3D(kv.Key, track);
            if (!normalProjectileCanReplay && !oneSampleDamageProjectileCanReplay) continue;

            Color c = GetProjectileReplay3DColor(kv.Key, track);
            float width = DeathVizProjectileVisualPolicy.Get3DActiveTrailWidth(track);
            var state = new ProjectileReplay3DState {
                id = kv.Key,
                track = track,
                color = c,
                width = width
            };

            // Each state gets an empty active trail and a cone created at the origin facing
            // forward. The cone stays hidden until UpdateProjectileReplay3DCone positions it. The
            // marker is left null, so the marker branches in the update and hide methods do
            // nothing.
            state.marker = null;
            state.activeTrail = g.CreateDynamicLine("Replay_ProjectileActiveTrail_" + kv.Key, width, c);
            state.cone = g.CreateConeMarker("ProjectileReplayCone_" + state.id, Vector3.zero, Vector3.forward, GetReplayProjectile3DConeLength(state.track), GetReplayProjectile3DConeRadius(state.track), state.color);
            if (state.cone != null) state.cone.SetActive(false);

            if (state.marker != null) state.marker.SetActive(false);
            if (state.activeTrail != null) state.activeTrail.positionCount = 0;
            projectileReplay3DStates.Add(state);
        }
    }

    /// <summary>
    /// If the telemetry or a ready timeline is missing, every replay object is hidden. Otherwise
    /// each layer is refreshed, and only the attack replay receives the force flag.
    /// </summary>
    private void UpdateActiveReplay3D(bool force) {
        if (telemetry == null || replayTimeline == null || !replayTimeline.IsReady) {
            HideActiveReplay3DObjects();
            return;
        }

        UpdatePlayerReplay3D();
        UpdateKillerReplay3D();
        UpdateProjectileReplay3D();
        UpdateAttackReplay3D(force);
    }

    private void HideActiveReplay3DObjects() {
        HidePlayerReplay3D();
        HideKillerReplay3D();
        HideProjectileReplay3D();
    }

    private void UpdatePlayerReplay3D() {
        if (playerActiveTrail3D == null) return;

        bool visible = layerControls.ShowPlayerPath && replayTimeline != null && replayTimeline.IsReady;
        LineGeometryRenderer g = GetGeometry("PlayerPath");
        if (!visible || g == null) {
            playerActiveTrail3D.positionCount = 0;
            SetReplay3DLineVisible(playerActiveTrail3D, false);
            if (playerActiveMarker3D != null) playerActiveMarker3D.SetActive(false);
            return;
        }

        SetReplay3DLineVisible(playerActiveTrail3D, true);
        // The whole trail is rebuilt from the window start to the cursor on each update, so moving
        // the cursor backward shortens it as well.
        List<Vector3> points = DeathVizReplaySampleResolver.BuildPlayerWorldTrailUpToTime(telemetry, replayTimeline.WindowStartTime, replayTimeline.CursorTime, DeathVizProjectilePathResolver.PlayerPathVerticalOffset);
        g.SetLinePositions(playerActiveTrail3D, points);
        ApplyPlayerReplay3DColor();

        if (playerActiveMarker3D != null) {
            // The marker, when present, follows the newest trail point and is hidden while the
            // trail is empty.
            bool hasPoint = playerActiveTrail3D.positionCount > 0;
            playerActiveMarker3D.SetActive(hasPoint);
            if (hasPoint) {
                playerActiveMarker3D.transform.position = playerActiveTrail3D.GetPosition(playerActiveTrail3D.positionCount - 1);
            }
        }
    }

    private void UpdateKillerReplay3D() {
        if (killerActiveTrail3D == null) return;

        bool visible = layerControls.ShowKillerPath && replayTimeline != null && replayTimeline.IsReady;
        LineGeometryRenderer g = GetGeometry("KillerPath");
        if (!visible || g == null) {
            killerActiveTrail3D.positionCount = 0;
            SetReplay3DLineVisible(killerActiveTrail3D, false);
            if (killerActiveMarker3D != null) killerActiveMarker3D.SetActive(false);
            return;
        }

        string killerId = telemetry != null && telemetry.death != null && telemetry.death.killer != null ? telemetry.death.killer.id : "";
        // Without a killer id there is nothing to trace, so the trail is emptied and hidden.
        if (string.IsNullOrEmpty(killerId)) {
            killerActiveTrail3D.positionCount = 0;
            SetReplay3DLineVisible(killerActiveTrail3D, false);
            return;
        }

        SetReplay3DLineVisible(killerActiveTrail3D, true);
        List<Vector3> points = DeathVizReplaySampleResolver.BuildEnemyWorldTrailUpToTime(telemetry, killerId, replayTimeline.WindowStartTime, replayTimeline.CursorTime, DeathVizProjectilePathResolver.EnemyPathVerticalOffset);
        g.SetLinePositions(killerActiveTrail3D, points);
        ApplyKillerReplay3DColor();

        if (killerActiveMarker3D != null) {
            bool hasPoint = killerActiveTrail3D.positionCount > 0;
            killerActiveMarker3D.SetActive(hasPoint);
            if (hasPoint) {
                killerActiveMarker3D.transform.position = killerActiveTrail3D.GetPosition(killerActiveTrail3D.positionCount - 1);
            }
        }
    }

    /// <summary>
    /// For each replay state, the projectile layer toggle and the hit filter decide visibility.
    /// Then the alive check decides whether the trail is rebuilt up to the cursor time.
    /// </summary>
    private void UpdateProjectileReplay3D() {
        if (projectileReplay3DStates == null || projectileReplay3DStates.Count == 0) return;

        LineGeometryRenderer g = GetGeometry("ProjectilePath");
        if (g == null || replayTimeline == null || !replayTimeline.IsReady) {
            HideProjectileReplay3D();
            return;
        }

        float t = replayTimeline.CursorTime;
        for (int i = 0; i < projectileReplay3DStates.Count; i++) {
            ProjectileReplay3DState state = projectileReplay3DStates[i];
            if (state == null || state.track == null) continue;
            bool visibleByFilter = DeathVizProjectileFilter.ShouldShow(telemetry, state.id, state.track, layerControls.HitFilter);

            if (!layerControls.ShowProjectilePath || !visibleByFilter) {
                HideProjectileReplay3DState(state);
                continue;
            }

            SetReplay3DLineVisible(state.activeTrail, true);
            // A state counts as alive if either its sampled track or its one-sample damage-backed
            // path is alive at time t.
            bool alive = IsProjectileReplay3DAliveAtTime(state.track, t) || IsOneSampleDamageBackedProjectileReplay3DAliveAtTime(state.id, state.track, t);
            // A projectile that is not alive has its cone hidden and its trail emptied, but its
            // line keeps the visible flag set above.
            if (!alive) {
                if (state.marker != null) state.marker.SetActive(false);
                if (state.cone != null) state.cone.SetActive(false);
                if (state.activeTrail != null) state.activeTrail.positionCount = 0;
                continue;
            }

            if (state.marker != null) state.marker.SetActive(false);

            List<Vector3> pathPoints = BuildProjectileReplay3DTrailUpToTime(state.id, state.track, t);
            // The cone is placed from the untrimmed points before the trail is trimmed, so it sits
            // at the projectile's current tip.
            UpdateProjectileReplay3DCone(state, pathPoints);
            List<Vector3> coneTrimmedPoints = BuildProjectilePathPointsTrimmedForCone(pathPoints, GetReplayProjectile3DConeLength(state.track));
            g.SetLinePositions(state.activeTrail, coneTrimmedPoints);
            ApplyProjectileReplay3DColor(state);
        }
    }

    private void HidePlayerReplay3D() {
        if (playerActiveTrail3D != null) {
            playerActiveTrail3D.positionCount = 0;
            SetReplay3DLineVisible(playerActiveTrail3D, false);
        }
        if (playerActiveMarker3D != null) playerActiveMarker3D.SetActive(false);
    }

    private void HideKillerReplay3D() {
        if (killerActiveTrail3D != null) {
            killerActiveTrail3D.positionCount = 0;
            SetReplay3DLineVisible(killerActiveTrail3D, false);
        }
        if (killerActiveMarker3D != null) killerActiveMarker3D.SetActive(false);
    }

    /// <summary>
    /// Hides every replay state without removing it, so a later update can show the states again.
    /// </summary>
    private void HideProjectileReplay3D() {
        if (projectileReplay3DStates == null) return;
        for (int i = 0; i < projectileReplay3DStates.Count; i++) HideProjectileReplay3DState(projectileReplay3DStates[i]);
    }

    /// <summary>
    /// Empties the trail as well as hiding it, so no stale positions remain if it becomes visible
    /// again.
    /// </summary>
    private void HideProjectileReplay3DState(ProjectileReplay3DState state) {
        if (state == null) return;
        if (state.marker != null) state.marker.SetActive(false);
        if (state.cone != null) state.cone.SetActive(false);
        if (state.activeTrail != null) {
            state.activeTrail.positionCount = 0;
            SetReplay3DLineVisible(state.activeTrail, false);
        }
    }
}
