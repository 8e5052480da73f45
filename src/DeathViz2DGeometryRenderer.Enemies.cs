/*
 * Draws the enemy side of a 2D death replay overlay and then lays out and paints its screen
 * labels. The drawing methods read the telemetry and add to shared lists: overlay labels, hover
 * tooltips, status-circle markers and enemy path states. The projectile-visibility pass toggles
 * objects that already exist, using the hit filter, the layer toggles and the replay cursor. OnGUI
 * runs each GUI pass and reads the label lists, so labels must be added before they can appear. It
 * projects each label to screen space, resolves overlaps and draws it with a shadow, then places
 * the hover reticle and tooltip.
 */
using BepInEx;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System;
using UnityEngine.UI;
using TMPro;

public sealed partial class DeathViz2DGeometryRenderer
{
    /// <summary>
    /// For each projectile context object, works out from the hit filter, the layer toggles and the
    /// replay cursor whether its spawn marker, path line and path end should be active. With no
    /// telemetry it returns before touching any object.
    /// </summary>
    private void ApplyHitFilterVisibility()
    {
        if (telemetry == null)
            return;

        for (int i = 0; i < projectileContextObjects.Count; i++)
        {
            ProjectileContext2DObject projectileObject = projectileContextObjects[i];

            // Every filter check below needs the track, so entries without one keep whatever
            // active state they already had.
            if (projectileObject == null || projectileObject.track == null)
                continue;

            // Passing the current hit filter gates all three parts: a projectile that fails it
            // shows nothing.
            bool match =
                DeathVizProjectileFilter.ShouldShow(
                    telemetry,
                    projectileObject.id,
                    projectileObject.track,
                    layerControls.HitFilter);

            // A projectile counts as the killing path if the track flags it or it passes the
            // KillingOnly filter. This lets its spawn and path appear even when the narrower spawn
            // and path checks alone would hide them.
            bool isKillingPath =
                projectileObject.track != null &&
                (
                    projectileObject.track.is_killing_projectile ||
                    DeathVizProjectileFilter.ShouldShow(
                        telemetry,
                        projectileObject.id,
                        projectileObject.track,
                        DeathVizHitFilterMode.KillingOnly)
                );

            // A path is drawable if a line object was built, if the track has a path the filter
            // considers visible, or if it is the killing path.
            bool hasPathOrKillingPath =
                (projectileObject.pathObject != null ||
                 DeathVizProjectileFilter.HasVisiblePath(projectileObject.track)) ||
                isKillingPath;

            // This is false until the timeline is ready, so spawn markers stay hidden before the
            // replay cursor has a time.
            bool spawnVisibleAtReplayTime =
                timeline != null &&
                timeline.IsReady &&
                DeathVizProjectileReplayResolver.IsProjectileSpawnVisibleAtTime(
                    projectileObject.track,
                    timeline.CursorTime);

            // A spawn marker needs its toggle, a filter match and visibility at the cursor time.
            // It also needs either the spawn-specific filter check or killing-path status.
            bool showSpawn =
                layerControls.ShowProjectileSpawn &&
                match &&
                spawnVisibleAtReplayTime &&
                (
                    DeathVizProjectileFilter.ShouldShowSpawn(
                        telemetry,
                        projectileObject.id,
                        projectileObject.track,
                        layerControls.HitFilter) ||
                    isKillingPath
                );

            bool showPath =
                layerControls.ShowFullContextPaths &&
                match &&
                hasPathOrKillingPath;

            bool showHits =
                layerControls.ShowProjectileHits &&
                match;

            // Each visual part is optional per projectile, so each one is null-checked on its own.
            // The path end always follows the path line's flag.
            if (projectileObject.spawnObject != null)
                projectileObject.spawnObject.SetActive(showSpawn);

            if (projectileObject.pathObject != null)
                projectileObject.pathObject.gameObject.SetActive(showPath);

            if (projectileObject.pathEndObject != null)
                projectileObject.pathEndObject.SetActive(showPath);
        }
    }

    private string BuildEnemyStatusTooltipLine2D(EnemySnapshot snapshot)
    {
        return DeathVizEnemyPolicy.BuildEnemyStatusTooltipLine(snapshot);
    }

    /// <summary>
    /// Walks backward so RemoveAt does not shift entries that have not been visited yet. Unity's
    /// null test is also true for destroyed objects, so those markers are pruned and every
    /// surviving marker is switched on.
    /// </summary>
    private void ApplyEnemyRoleBaseMarkerVisibility()
    {
        for (int i = enemyRoleBaseMarkers.Count - 1; i >= 0; i--)
        {
            GameObject marker = enemyRoleBaseMarkers[i];
            if (marker == null)
            {
                enemyRoleBaseMarkers.RemoveAt(i);
                continue;
            }

            marker.SetActive(true);
        }
    }

    /// <summary>
    /// Registers hover tooltips for nearby enemies, then draws life-status markers for both nearby
    /// and dead enemies. Only enemies in the Attackers or SawButDidNotAttack role layers that are
    /// not the killer get a tooltip here.
    /// </summary>
    private void DrawEnemyCategories()
    {
        if (telemetry.death.nearby_enemies == null)
            return;

        for (int i = 0; i < telemetry.death.nearby_enemies.Count; i++)
        {
            EnemySnapshot enemy = telemetry.death.nearby_enemies[i];
            if (!IsRenderableEnemySnapshot(enemy))
                continue;

            string role = DeathVizCombatColorPolicy.GetEnemyRoleLayer(enemy, telemetry);
            Color ringColor = DeathVizCombatColorPolicy.GetEnemyRoleColor(enemy, telemetry);
            string prefix = DeathVizCombatColorPolicy.GetEnemyRolePrefix(enemy, telemetry);
            bool isKiller = DeathVizCombatColorPolicy.IsEnemyKiller(enemy, telemetry);

            // Roles are matched against these exact strings returned by the color policy.
            bool isAttackerContext = role == "Attackers";
            bool isSawOnlyContext = role == "SawButDidNotAttack";

            if (!isKiller && !isAttackerContext && !isSawOnlyContext)
                continue;

            if (isKiller)
                continue;

            // The tooltip gets no source object (markerObject stays null), so only the projected
            // position ties it to the enemy.
            Vector3 labelPos = Project(VizUtil.Vec3(enemy.pos));
            GameObject markerObject = null;

            string label = DeathVizLabelFormatter.FormatEnemyRoleLabel(
                prefix,
                enemy,
                registryService,
                true);
            string statusAwareLabel = DeathVizEnemyPolicy.BuildStatusAwareEnemyLabel(enemy, label);

            Texture2D enemyIcon = DeathVizRuntimeEnemyIconResolver.ResolveEnemySnapshot(enemy);

            RegisterHoverTooltip2D(
                role,
                statusAwareLabel,
                labelPos,
                ringColor,
                markerObject,
                icon: enemyIcon);
        }
        // Runs after the loop whatever roles were found, so status markers appear even when no
        // enemy earned a tooltip.
        DrawEnemyLifeStatusMarkers2D();
    }

    /// <summary>
    /// Draws one status indicator per distinct enemy id, nearby enemies first and then dead enemies
    /// in the replay window. Both loops share one seen-set, so an id present in both lists is drawn
    /// once, with the nearby snapshot.
    /// </summary>
    private void DrawEnemyLifeStatusMarkers2D()
    {
        if (telemetry == null || telemetry.death == null)
            return;

        HashSet<string> seenEnemyIds = new HashSet<string>();

        if (telemetry.death.nearby_enemies != null)
        {
            for (int i = 0; i < telemetry.death.nearby_enemies.Count; i++)
            {
                EnemySnapshot enemy = telemetry.death.nearby_enemies[i];
                if (!IsRenderableEnemySnapshot(enemy))
                    continue;

                DrawEnemyLifeStatusMarkerOnce2D(enemy, seenEnemyIds);
            }
        }

        if (telemetry.death.dead_enemies_in_replay_window != null)
        {
            for (int i = 0; i < telemetry.death.dead_enemies_in_replay_window.Count; i++)
            {
                EnemySnapshot deadEnemy = telemetry.death.dead_enemies_in_replay_window[i];
                if (!IsRenderableEnemySnapshot(deadEnemy))
                    continue;

                // Forces the dead flags before drawing, so the indicator lands in the dead-status
                // layer with dead colors. The snapshot object itself is changed, so later readers
                // of this list also see it as dead.
                deadEnemy.is_alive = false;
                deadEnemy.is_dead = true;

                DrawEnemyLifeStatusMarkerOnce2D(deadEnemy, seenEnemyIds);
            }
        }
    }

    private void DrawEnemyLifeStatusMarkerOnce2D(EnemySnapshot enemy, HashSet<string> seenEnemyIds)
    {
        // Snapshots without an id are never drawn, because the id is both the dedupe key and part
        // of the object names.
        if (enemy == null || string.IsNullOrEmpty(enemy.id))
            return;

        if (seenEnemyIds.Contains(enemy.id))
            return;

        seenEnemyIds.Add(enemy.id);

        // The role layer goes in only to pick the ring color; the indicator derives its own status
        // layer.
        string role = DeathVizCombatColorPolicy.GetEnemyRoleLayer(enemy, telemetry);
        string prefix = DeathVizCombatColorPolicy.GetEnemyRolePrefix(enemy, telemetry);

        DrawEnemyLifeStatusIndicator2D(enemy, role, prefix);
    }

    /// <summary>
    /// is_dead is checked first, so a snapshot flagged both alive and dead goes to the dead layer.
    /// One flagged neither goes to the generic layer.
    /// </summary>
    private string GetEnemyLifeStatusLayerKey2D(EnemySnapshot enemy)
    {
        if (enemy == null)
            return "EnemyStatusMarkers";

        if (enemy.is_dead)
            return "DeadEnemyStatusMarkers";

        if (enemy.is_alive)
            return "AliveEnemyStatusMarkers";

        return "EnemyStatusMarkers";
    }

    /// <summary>
    /// Builds a ring, a filled circle, a hover tooltip and a label for one enemy, all under the
    /// life-status layer root. Despite its name, layerKey is the role layer and only sets the ring
    /// color. If the status layer root cannot be found, nothing is drawn.
    /// </summary>
    private void DrawEnemyLifeStatusIndicator2D(EnemySnapshot enemy, string layerKey, string prefix)
    {
        if (enemy == null || string.IsNullOrEmpty(enemy.id))
            return;

        string statusLayerKey = GetEnemyLifeStatusLayerKey2D(enemy);
        GameObject statusParent = GetLayerRoot(statusLayerKey);
        if (statusParent == null)
            return;

        Color ringColor = DeathVizVisualConfig.EnemyStatusRingColorForLayer(layerKey);
        Color circleColor = DeathVizVisualConfig.EnemyStatusMarkerColor(enemy.is_alive, enemy.is_dead);
        Color labelColor = DeathVizCombatColorPolicy.GetEnemyRoleColor(enemy, telemetry);

        Vector3 pos = Project(VizUtil.Vec3(enemy.pos));

        // Base sizes are passed through the visual config, which can scale them for the 2D view.
        float statusRingRadius = DeathVizVisualConfig.Apply2DEnemyStatusRingRadius(0.416625f);
        float statusRingWidth = DeathVizVisualConfig.Apply2DEnemyStatusRingWidth(0.0571999969f);
        float statusCircleScale = DeathVizVisualConfig.Apply2DEnemyStatusCircleScale(0.206646f);

        CreateCircleLine(
            statusParent,
            "EnemyLifeStatusRing_" + enemy.id,
            pos,
            statusRingRadius,
            statusRingWidth,
            ringColor);

        // Names include the enemy id, so each enemy gets its own ring and circle objects.
        GameObject statusCircle = CreateMarker(
            statusParent,
            "EnemyLifeStatusCircle_" + enemy.id,
            pos,
            statusCircleScale,
            circleColor);
        // Tracked so ApplyEnemyRoleBaseMarkerVisibility can later re-enable the circle or prune it
        // once destroyed.
        if (statusCircle != null)
            enemyRoleBaseMarkers.Add(statusCircle);

        string label = DeathVizLabelFormatter.FormatEnemyRoleLabel(
            prefix,
            enemy,
            registryService,
            true);

        string statusPrefix = DeathVizEnemyPolicy.BuildEnemyStatusPrefix(enemy);
        string statusAwareLabel = DeathVizEnemyPolicy.BuildStatusAwareEnemyLabel(enemy, label);

        // The tooltip reads "ENEMY STATUS: " plus the status prefix. The role label is added on a
        // second line only when it is not blank.
        string tooltip = "ENEMY STATUS: " + statusPrefix;
        if (!string.IsNullOrWhiteSpace(label))
            tooltip = tooltip + "\n" + label;

        Texture2D enemyIcon = DeathVizRuntimeEnemyIconResolver.ResolveEnemySnapshot(enemy);

        // The circle is passed as the source object, so the tooltip is tied to the drawn marker.
        RegisterHoverTooltip2D(statusLayerKey, tooltip, pos, circleColor, statusCircle, icon: enemyIcon);

        // The label is offset 0.75 along the forward axis from the marker position so the text
        // does not sit on the circle.
        AddLabel(statusLayerKey, statusAwareLabel, pos + Vector3.forward * 0.75f, labelColor);
    }

    /// <summary>
    /// Draws status indicators only for dead enemies that do not also appear as nearby snapshots.
    /// Those without an id are skipped, as are any the policy says are not renderable.
    /// </summary>
    private void DrawDeadEnemiesInReplayWindow2D()
    {
        if (telemetry == null || telemetry.death == null || telemetry.death.dead_enemies_in_replay_window == null)
            return;

        for (int i = 0; i < telemetry.death.dead_enemies_in_replay_window.Count; i++)
        {
            EnemySnapshot deadEnemy = telemetry.death.dead_enemies_in_replay_window[i];
            if (!IsRenderableEnemySnapshot(deadEnemy))
                continue;

            if (string.IsNullOrEmpty(deadEnemy.id) || DeathVizEnemyPolicy.FindNearbyEnemySnapshot(telemetry, deadEnemy.id) != null)
                continue;

            deadEnemy.is_alive = false;
            deadEnemy.is_dead = true;

            string role = DeathVizCombatColorPolicy.GetEnemyRoleLayer(deadEnemy, telemetry);
            string prefix = DeathVizCombatColorPolicy.GetEnemyRolePrefix(deadEnemy, telemetry);

            DrawEnemyLifeStatusIndicator2D(deadEnemy, role, prefix);
        }
    }

    private void DrawEnemyStartMarkers()
    {
    }

    /// <summary>
    /// Returns the first non-null sample whose time is at or before deathTime. Because the loop
    /// breaks at the first later sample, a trail starting after death yields false. Example: sample
    /// times 2, 5, 9 with deathTime 6 give the t=2 sample; with deathTime 1 the result is false.
    /// </summary>
    private bool TryGetEnemyStartSample2D(string enemyId, float deathTime, out EnemySample startSample)
    {
        startSample = null;

        if (telemetry == null || telemetry.enemy_tracks == null || string.IsNullOrEmpty(enemyId))
            return false;

        List<EnemySample> trail;
        if (!telemetry.enemy_tracks.TryGetValue(enemyId, out trail) || trail == null || trail.Count == 0)
            return false;

        for (int i = 0; i < trail.Count; i++)
        {
            EnemySample sample = trail[i];
            if (sample == null)
                continue;

            if (sample.t > deathTime)
                break;

            startSample = sample;
            return true;
        }

        return false;
    }

    /// <summary>
    /// For each replay enemy the policy allows, picks a style by role, builds a smoothed movement
    /// line within the replay window and adds a label at its end. Enemies in any other role are
    /// skipped, as are saw-only enemies of unknown type. Each built line is also recorded in
    /// enemyContextPathStates.
    /// </summary>
    private void DrawEnemyMovementPaths()
    {
        if (telemetry == null || telemetry.death == null || telemetry.enemy_tracks == null)
            return;

        float deathTime = telemetry.death.t;
        List<EnemySnapshot> replayEnemies = DeathVizEnemyPolicy.GetReplayEnemySnapshots(telemetry);

        for (int i = 0; i < replayEnemies.Count; i++)
        {
            EnemySnapshot enemy = replayEnemies[i];
            if (!DeathVizEnemyPolicy.ShouldBuildMovementReplay(telemetry, enemy))
                continue;

            string role = DeathVizCombatColorPolicy.GetEnemyRoleLayer(enemy, telemetry);
            string prefix = DeathVizCombatColorPolicy.GetEnemyRolePrefix(enemy, telemetry);

            string layerKey;
            string title;
            Color endColor;
            Gradient pathGradient;
            float pathWidth;

            if (role == "Attackers")
            {
                layerKey = "AttackerMovementPaths";
                title = "ATTACKER MOVEMENT PATH";
                endColor = DeathViz3DStyle.GetAttackerMovementPathTimeEndColor();
                pathGradient = DeathViz3DStyle.CreateAttackerMovementPathTimeGradient();
                pathWidth = DeathViz2DStyle.GetAttackerContextPathWidth();
            }
            else if (role == "SawButDidNotAttack")
            {
                if (IsUnknownEnemyType(enemy.type))
                    continue;

                layerKey = "SawOnlyMovementPaths";
                title = "SAW-ONLY MOVEMENT PATH";
                endColor = DeathViz3DStyle.GetSawOnlyMovementPathTimeEndColor();
                pathGradient = DeathViz3DStyle.CreateSawOnlyMovementPathTimeGradient();
                pathWidth = DeathViz2DStyle.GetSawOnlyContextPathWidth();
            }
            else
            {
                continue;
            }

            // Uses the live timeline window when ready. Otherwise the window is deathTime minus
            // the sliding window, floored at 0. Example: death at 12 s with a 10 s window gives 2;
            // death at 4 s gives 0.
            float windowStartTime =
                timeline != null && timeline.IsReady
                    ? timeline.WindowStartTime
                    : Mathf.Max(0f, deathTime - TelemetryConstants.SlidingWindowSeconds);
            Vector3 actualStartPos;
            // Without a start position for the replay window, no path is drawn for this enemy.
            if (!TryGetReplayWindowEnemyStartOverlayPosition(enemy.id, out actualStartPos))
                continue;

            List<Vector3> smoothedPoints;
            if (!TryBuildEnemyMovementPath2D(enemy.id, windowStartTime, deathTime, out smoothedPoints))
                continue;

            Vector3 end = Project(VizUtil.Vec3(enemy.pos));

            // Pins the smoothed line's first and last points to the actual start position and the
            // enemy's projected snapshot position. Smoothing alone may not pass through either
            // point.
            SnapContextPathEndpoints2D(
                smoothedPoints,
                actualStartPos,
                end);

            LineRenderer line = CreateLineGradient(
                GetLayerRoot(layerKey),
                title + "_" + enemy.id,
                smoothedPoints,
                pathWidth,
                pathGradient,
                endColor);

            // The state keeps its own copy of the snapped points, together with the line, its
            // layer and the enemy id.
            if (line == null)
                continue;

            enemyContextPathStates.Add(
                new EnemyContextPath2DState
                {
                    enemyId = enemy.id,
                    layerKey = layerKey,
                    line = line,
                    fullPoints = new List<Vector3>(smoothedPoints)
                });

            string tooltip = BuildEnemyMovementPathTooltip2D(title, prefix, enemy);

            Texture2D enemyIcon = DeathVizRuntimeEnemyIconResolver.ResolveEnemySnapshot(enemy);

            string enemyLabel = DeathVizLabelFormatter.FormatEnemyRoleLabel(
                prefix,
                enemy,
                registryService,
                true);

            string statusAwareLabel = DeathVizEnemyPolicy.BuildStatusAwareEnemyLabel(enemy, enemyLabel);

            // The label sits at the final snapped point, offset 0.85 along forward, and uses the
            // path's end color.
            AddLabel(layerKey, statusAwareLabel, smoothedPoints[smoothedPoints.Count - 1] + Vector3.forward * 0.85f, endColor);
        }
    }

    /// <summary>
    /// Collects projected points from the trail samples inside the window and rejects paths whose
    /// world footprint is too small, then smooths the rest. Out-of-window samples are skipped
    /// rather than ending the loop, so samples need not be in time order.
    /// </summary>
    private bool TryBuildEnemyMovementPath2D(
        string enemyId,
        float windowStartTime,
        float deathTime,
        out List<Vector3> smoothedPoints)
    {
        smoothedPoints = null;

        if (telemetry == null || telemetry.enemy_tracks == null || string.IsNullOrEmpty(enemyId))
            return false;

        List<EnemySample> trail;
        if (!telemetry.enemy_tracks.TryGetValue(enemyId, out trail) || trail == null || trail.Count < 2)
            return false;

        List<Vector3> overlayPoints = new List<Vector3>();

        float minX = float.MaxValue;
        float maxX = float.MinValue;
        float minZ = float.MaxValue;
        float maxZ = float.MinValue;

        for (int i = 0; i < trail.Count; i++)
        {
            EnemySample sample = trail[i];
            if (sample == null)
                continue;

            if (sample.t < windowStartTime)
                continue;

            if (sample.t > deathTime)
                continue;

            // Samples whose position array has fewer than three components are dropped before
            // bounds or projection use them.
            if (!HasValidVec3(sample.pos))
                continue;

            Vector3 worldPos = VizUtil.Vec3(sample.pos);

            if (worldPos.x < minX) minX = worldPos.x;
            if (worldPos.x > maxX) maxX = worldPos.x;
            if (worldPos.z < minZ) minZ = worldPos.z;
            if (worldPos.z > maxZ) maxZ = worldPos.z;

            overlayPoints.Add(Project(worldPos));
        }

        if (overlayPoints.Count < 2)
            return false;

        // The footprint is the diagonal of the x/z bounding box in world space. Example: x from 0
        // to 1 and z from 0 to 0.5 give about 1.118, below 1.25, so the path is rejected. A span
        // of 1 by 1 gives about 1.414, which is accepted.
        float footprint = Vector2.Distance(
            new Vector2(minX, minZ),
            new Vector2(maxX, maxZ));

        if (footprint < 1.25f)
            return false;

        // Smoothing can change the point count, so the result is checked again for at least two
        // points.
        smoothedPoints = VisualPathSmoother.SmoothForSingleLine(overlayPoints, TelemetryConstants.VisualPathSmoothingSamplesPerSegment, TelemetryConstants.VisualPathSmoothingMaxSegmentDistance);

        return smoothedPoints != null && smoothedPoints.Count >= 2;
    }

    /// <summary>
    /// Builds the title, then adds the status-aware enemy label on a second line when it is not
    /// blank. With no enemy or a blank label, the tooltip is just the title.
    /// </summary>
    private string BuildEnemyMovementPathTooltip2D(string movementTitle, string prefix, EnemySnapshot enemy)
    {
        if (enemy == null)
            return movementTitle;

        string label = DeathVizLabelFormatter.FormatEnemyRoleLabel(
            prefix,
            enemy,
            registryService,
            true);

        string statusAwareLabel = DeathVizEnemyPolicy.BuildStatusAwareEnemyLabel(enemy, label);

        if (string.IsNullOrWhiteSpace(statusAwareLabel))
            return movementTitle;

        return movementTitle + "\n" + statusAwareLabel;
    }

    private bool IsUnknownEnemyType(string type)
    {
        // Blank types count as unknown, as do the three exact spellings below.
        if (string.IsNullOrWhiteSpace(type))
            return true;

        return
            type == "Unknown" ||
            type == "UNKNOWN" ||
            type == "UNIDENTIFIED";
    }

    private bool TryGetEnemyPositionAtOrBefore(string enemyId, float t, out Vector3 pos)
    {
        return DeathVizEnemyPolicy.TryGetEnemyPositionAtOrBefore(telemetry, enemyId, t, out pos);
    }

    /// <summary>
    /// Puts a marker, a hover tooltip and a label at the resolved position of each death candidate.
    /// Candidates with no resolvable position are skipped.
    /// </summary>
    private void DrawDeathCandidates()
    {
        if (telemetry.death == null || telemetry.death.candidates == null)
            return;

        for (int i = 0; i < telemetry.death.candidates.Count; i++)
        {
            DeathCandidate candidate = telemetry.death.candidates[i];
            if (candidate == null)
                continue;

            Vector3 worldPos;
            if (!TryGetCandidatePosition(candidate, out worldPos))
                continue;

            Vector3 pos = Project(worldPos);

            Color color = DeathViz3DStyle.DeathCandidateColor;
            GameObject markerObject = CreateMarker(
                GetLayerRoot("DeathCandidates"),
                string.Format("DeathCandidate_{0}_{1}", i, candidate.attacker_id),
                pos,
                DeathViz2DStyle.DeathCandidateMarkerScale,
                color);

            string label = DeathVizLabelFormatter.FormatCandidateLabel(candidate, registryService);
            Texture2D enemyIcon = DeathVizRuntimeEnemyIconResolver.ResolveDeathCandidate(candidate);

            RegisterHoverTooltip2D("DeathCandidates", label, pos, color, markerObject, icon: enemyIcon);
            AddLabel("DeathCandidates", label, pos + Vector3.forward * 0.75f, color);
        }
    }

    private bool TryGetCandidatePosition(DeathCandidate candidate, out Vector3 pos)
    {
        return DeathVizEnemyPolicy.TryGetCandidatePosition(telemetry, candidate, out pos);
    }

    private bool TryGetKillerPositionAtDeath(string killerId, out Vector3 pos)
    {
        return DeathVizEnemyPolicy.TryGetKillerPositionAtDeath(telemetry, killerId, out pos);
    }

    /// <summary>
    /// Prefers the registry match's hit kind, then the death record's killing-blow hit kind, and
    /// normalizes whichever is found. It returns "unknown" when neither is set. The telemetry
    /// parameter hides the field of the same name.
    /// </summary>
    private string GetResolvedHitKind(RunTelemetry telemetry)
    {
        if (registryMatch != null &&
            registryMatch.found &&
            !string.IsNullOrEmpty(registryMatch.hit_kind))
        {
            return NormalizeHitKind(registryMatch.hit_kind);
        }

        if (telemetry != null &&
            telemetry.death != null &&
            !string.IsNullOrEmpty(telemetry.death.killing_blow_hit_kind))
        {
            return NormalizeHitKind(telemetry.death.killing_blow_hit_kind);
        }

        return "unknown";
    }

    private Color GetTetherColor(string attackKind)
    {
        return DeathVizHitPolicy.GetTetherColor(DeathViz3DStyle.DeathColor);
    }
    private bool HasValidVec3(float[] arr)
    {
        // Only the length is checked: any array with three or more elements passes, and extra
        // elements are ignored.
        return arr != null && arr.Length >= 3;
    }

    private bool IsRenderableEnemySnapshot(EnemySnapshot enemy)
    {
        return DeathVizEnemyPolicy.IsRenderableEnemySnapshot(telemetry, enemy);
    }

    private Color GetEnemyStatusColor(EnemySnapshot enemy)
    {
        return DeathVizEnemyPolicy.GetEnemyStatusColor(
            enemy,
            DeathViz3DStyle.EnemyStatusAliveColor,
            DeathViz3DStyle.EnemyStatusDeadColor,
            DeathViz3DStyle.EnemyStatusUnknownColor);
    }

    private EnemySnapshot FindNearbyEnemySnapshot(string enemyId)
    {
        return DeathVizEnemyPolicy.FindEnemySnapshotIncludingDead(telemetry, enemyId);
    }

    /// <summary>
    /// Each GUI pass first hides the TMP tooltip, so it shows only if DrawHoverTooltip2D brings it
    /// back this pass. When tags are on, it gathers static labels and active attack replay labels
    /// into one list. The layout step then resolves that list against blocked regions before
    /// drawing. The reticle and tooltip are drawn even when tags are hidden, but nothing happens
    /// without a camera.
    /// </summary>
    public void OnGUI(Camera camera, Rect textureRect)
    {
        HideTmp2DHoverTooltip();

        if (camera == null)
            return;

        if (layerControls.ShouldShowAnyTags)
        {
            // The style is rebuilt on every call, and its font size is also used when the labels
            // are drawn.
            GUIStyle style = UIAssets.CreateGeometryLabelStyle();
            style.fontSize = DeathViz2DStyle.WorldLabelFontSize;
            style.normal.textColor = Color.white;
            style.richText = true;
            style.clipping = TextClipping.Clip;
            style.wordWrap = false;

            List<ScreenLabelLayout.Item> screenLabels = new List<ScreenLabelLayout.Item>();
            // One counter runs across both label lists, so order keeps insertion sequence: static
            // labels first, then attack replay labels.
            int order = 0;

            for (int i = 0; i < labels.Count; i++)
            {
                LayeredLabel label = labels[i];
                if (label == null || !IsLabelLayerVisible(label.layerKey))
                    continue;

                if (!ShouldDrawLabelForDensity(label.layerKey, label.text))
                    continue;

                // Only static labels go through the hit-filter check; attack replay labels skip
                // it.
                if (!ShouldDrawLabelForHitFilter(label))
                    continue;

                TryAdd2DScreenLabel(
                    screenLabels,
                    camera,
                    textureRect,
                    label.layerKey,
                    label.text,
                    label.overlayWorldPos,
                    label.color,
                    style,
                    label.stableSlotIndex,
                    ref order);
            }

            for (int i = 0; i < activeAttackReplayLabels.Count; i++)
            {
                LayeredLabel label = activeAttackReplayLabels[i];
                if (label == null || !IsLabelLayerVisible(label.layerKey))
                    continue;

                if (!ShouldDrawLabelForDensity(label.layerKey, label.text))
                    continue;

                TryAdd2DScreenLabel(
                    screenLabels,
                    camera,
                    textureRect,
                    label.layerKey,
                    label.text,
                    label.overlayWorldPos,
                    label.color,
                    style,
                    label.stableSlotIndex,
                    ref order);
            }

            if (screenLabels.Count > 0)
            {
                ScreenLabelLayout.ResolveStableSlots(
                    screenLabels,
                    textureRect,
                    BuildLabelBlockedRects(),
                    4f);

                for (int i = 0; i < screenLabels.Count; i++)
                    DrawScreenLabel(screenLabels[i], style);
            }
        }

        DrawHoverReticle2D(textureRect);
        DrawHoverTooltip2D(camera, textureRect);
    }

    /// <summary>
    /// Projects one label into GUI space and adds it as a layout item. It returns false for blank
    /// text, points behind the camera, points more than 5% outside the viewport, or occluded
    /// points.
    /// </summary>
    private bool TryAdd2DScreenLabel(
        List<ScreenLabelLayout.Item> screenLabels,
        Camera camera,
        Rect textureRect,
        string layerKey,
        string text,
        Vector3 overlayWorldPos,
        Color color,
        GUIStyle style,
        int stableSlotIndex,
        ref int order)
    {
        if (screenLabels == null || camera == null || string.IsNullOrWhiteSpace(text))
            return false;

        Vector3 viewportPos = camera.WorldToViewportPoint(overlayWorldPos);

        if (viewportPos.z <= 0f ||
            viewportPos.x < -0.05f ||
            viewportPos.x > 1.05f ||
            viewportPos.y < -0.05f ||
            viewportPos.y > 1.05f)
        {
            return false;
        }

        if (Is2DOverlayPointOccluded(camera, overlayWorldPos))
            return false;

        float guiX = textureRect.x + viewportPos.x * textureRect.width;
        // Viewport y grows upward, while GUI y grows downward from the top. Example: texture rect
        // (100, 50, 400, 300) and viewport point (0.5, 0.25) give GUI (300, 275).
        float guiY = textureRect.y + (1f - viewportPos.y) * textureRect.height;

        Rect rect = CreateScreenLabelRect(
            guiX,
            guiY,
            text,
            style,
            DeathViz2DStyle.WorldLabelWidth,
            DeathViz2DStyle.WorldLabelHeight);

        // anchorRect and rect start equal, and the layout step may move rect away from its anchor.
        // order++ takes the current value, then advances the shared counter.
        screenLabels.Add(
            new ScreenLabelLayout.Item
            {
                layerKey = layerKey,
                text = text,
                color = color,
                anchorRect = rect,
                rect = rect,
                priority = GetLabelPriority(layerKey, text),
                order = order++,
                stableSlotIndex = stableSlotIndex
            });

        return true;
    }

    /// <summary>
    /// Draws a shadow copy at the style offset first, then the colored text over it. Items the
    /// layout marked not visible are skipped.
    /// </summary>
    private void DrawScreenLabel(ScreenLabelLayout.Item item, GUIStyle style)
    {
        if (item == null || !item.visible)
            return;

        Rect shadowRect = new Rect(
            item.rect.x + DeathViz3DStyle.WorldLabelShadowOffsetX,
            item.rect.y + DeathViz3DStyle.WorldLabelShadowOffsetY,
            item.rect.width,
            item.rect.height);

        // Rich-text tags are stripped, and the color is then re-applied as a single TMP color tag
        // around the whole text.
        string text = StripRichText(item.text);
        Color labelColor = Resolve2DStaticLabelColor(item);

        DeathVizScreenUI.GeometryLabel(
            shadowRect,
            text,
            style != null ? style.fontSize : DeathViz2DStyle.WorldLabelFontSize,
            DeathViz3DStyle.WorldLabelShadowColor,
            TextAlignmentOptions.TopLeft);

        DeathVizScreenUI.GeometryLabel(
            item.rect,
            BuildTmpColoredLabel(text, labelColor),
            style != null ? style.fontSize : DeathViz2DStyle.WorldLabelFontSize,
            Color.white,
            TextAlignmentOptions.TopLeft);
    }

    /// <summary>
    /// Wraps escaped text in a TMP color tag. Channels are clamped to 0..1 and alpha is forced to
    /// 1, since the hex holds RGB only. Example: (1, 0, 0) becomes
    /// "&lt;color=#FF0000&gt;text&lt;/color&gt;".
    /// </summary>
    private string BuildTmpColoredLabel(string text, Color color)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        Color displayColor = new Color(
            Mathf.Clamp01(color.r),
            Mathf.Clamp01(color.g),
            Mathf.Clamp01(color.b),
            1f);

        string hex = ColorUtility.ToHtmlStringRGB(displayColor);
        return "<color=#" + hex + ">" + EscapeTmpText(text) + "</color>";
    }

    private string EscapeTmpText(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        // The ampersand is replaced first, so the entities added for angle brackets are not
        // escaped a second time. Escaping stops label text from being read as TMP tags.
        return text
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;");
    }

    private Color Resolve2DStaticLabelColor(ScreenLabelLayout.Item item)
    {
        if (item == null)
            return Color.white;

        return DeathVizCombatColorPolicy.GetStaticLabelColor(item.layerKey, item.color);
    }

    /// <summary>
    /// Width is the measured text width plus 8, clamped between 80 and maxWidth. Height is at least
    /// minHeight, or the text height plus 2 if that is taller. Example: measured width 50 gives 58,
    /// which is raised to 80.
    /// </summary>
    private Rect CreateScreenLabelRect(
        float x,
        float y,
        string text,
        GUIStyle style,
        float maxWidth,
        float minHeight)
    {
        Vector2 size = style.CalcSize(new GUIContent(text));

        float width = Mathf.Clamp(size.x + 8f, 80f, maxWidth);
        float height = Mathf.Max(minHeight, size.y + 2f);

        return new Rect(x, y, width, height);
    }

    private List<Rect> BuildLabelBlockedRects()
    {
        return DeathVizLabelPolicy.BuildBlockedRects(true);
    }

    private int GetLabelPriority(string layerKey, string text)
    {
        return DeathVizLabelPolicy.GetPriority(layerKey, text);
    }

    /// <summary>
    /// Suppressed attack-hit layers lose out before any toggle is checked. The three path label
    /// layers also show when full context paths are on, and every other layer defers to the layer
    /// controls.
    /// </summary>
    private bool IsLabelLayerVisible(string layerKey)
    {
        if (ShouldSuppressStaticAttackHitLayer2D(layerKey))
            return false;

        if (layerKey == "PlayerPath")
            return layerControls.ShowPlayerPath || layerControls.ShowFullContextPaths;

        if (layerKey == "KillerPath")
            return layerControls.ShowKillerPath || layerControls.ShowFullContextPaths;

        if (layerKey == "ProjectilePath")
            return layerControls.ShowProjectilePath || layerControls.ShowFullContextPaths;

        return layerControls.IsVisible(layerKey);
    }

    /// <summary>
    /// The slot index is the label's position in labels when it is added, so it stays the same as
    /// long as the list is only appended to. Empty text adds nothing.
    /// </summary>
    private void AddLabel(string layerKey, string text, Vector3 overlayPos, Color color)
    {
        if (string.IsNullOrEmpty(text))
            return;

        int stableSlotIndex = labels.Count;
        labels.Add(new LayeredLabel(
            layerKey,
            text,
            overlayPos,
            color,
            null,
            null,
            stableSlotIndex));
    }

    /// <summary>
    /// Same as AddLabel, but the label also carries the projectile id and track.
    /// </summary>
    private void AddProjectileLabel(
        string layerKey,
        string text,
        Vector3 overlayPos,
        Color color,
        string projectileId,
        ProjectileTrack track)
    {
        if (string.IsNullOrEmpty(text))
            return;

        int stableSlotIndex = labels.Count;
        labels.Add(new LayeredLabel(
            layerKey,
            text,
            overlayPos,
            color,
            projectileId,
            track,
            stableSlotIndex));
    }

    /// <summary>
    /// Records a hover target for the tooltip pass. Blank text is dropped, and every optional
    /// hit-test input defaults to null or zero.
    /// </summary>
    private void RegisterHoverTooltip2D(
        string layerKey,
        string text,
        Vector3 overlayWorldPos,
        Color color,
        GameObject sourceObject = null,
        LineRenderer sourceLine = null,
        string projectileId = null,
        ProjectileTrack projectileTrack = null,
        float radiusPixels = 0f,
        List<Vector3> pathPoints = null,
        float pathRadiusPixels = 0f,
        Texture2D icon = null,
        float worldRadius = 0f)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        hoverTooltips.Add(
            new HoverTooltip2DItem(
                layerKey,
                text,
                overlayWorldPos,
                color,
                sourceObject,
                sourceLine,
                projectileId,
                projectileTrack,
                radiusPixels,
                pathPoints,
                pathRadiusPixels,
                icon,
                worldRadius));
    }

    /// <summary>
    /// Event.current gives the mouse in GUI coordinates, with the origin at the top left. Outside a
    /// GUI event, Input.mousePosition has its origin at the bottom left, so its y is flipped
    /// against the screen height.
    /// </summary>
    private Vector2 GetHoverFocusGuiPoint2D()
    {
        return Event.current != null
            ? Event.current.mousePosition
            : new Vector2(Input.mousePosition.x, (float)Screen.height - Input.mousePosition.y);
    }

    /// <summary>
    /// Shows the two-ring reticle only while the pointer is inside the texture rect. If any reticle
    /// object, transform or image is missing after EnsureTmp2DHoverReticle, nothing is shown.
    /// </summary>
    private void DrawHoverReticle2D(Rect textureRect)
    {
        Vector2 focusGui = GetHoverFocusGuiPoint2D();
        if (!textureRect.Contains(focusGui))
            return;

        EnsureTmp2DHoverReticle();
        if (
            tmp2DHoverReticleOuterRoot == null ||
            tmp2DHoverReticleOuterRect == null ||
            tmp2DHoverReticleOuterImage == null ||
            tmp2DHoverReticleInnerRoot == null ||
            tmp2DHoverReticleInnerRect == null ||
            tmp2DHoverReticleInnerImage == null)
            return;

        float outerSize = DeathViz3DStyle.HoverTooltipReticleOuterSize;
        float innerSize = DeathViz3DStyle.HoverTooltipReticleInnerSize;

        tmp2DHoverReticleOuterRoot.SetActive(true);
        tmp2DHoverReticleInnerRoot.SetActive(true);

        ConfigureHoverReticleRect2D(tmp2DHoverReticleOuterRect, focusGui, outerSize);
        ConfigureHoverReticleRect2D(tmp2DHoverReticleInnerRect, focusGui, innerSize);

        tmp2DHoverReticleOuterImage.color = DeathViz3DStyle.HoverTooltipReticleOuterColor;
        tmp2DHoverReticleInnerImage.color = DeathViz3DStyle.HoverTooltipReticleInnerColor;
    }

    /// <summary>
    /// Anchors to the parent's top-left corner with a centered pivot. GUI y is negated because
    /// anchored y measured from a top anchor grows upward while GUI y grows downward.
    /// </summary>
    private void ConfigureHoverReticleRect2D(RectTransform rect, Vector2 focusGui, float size)
    {
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = new Vector2(focusGui.x, -focusGui.y);
        rect.sizeDelta = new Vector2(size, size);
    }
}
