/*
 * Turns a run's death record into enemy visuals: status rings and spheres, hover tooltips, world
 * labels, static movement paths, death candidate markers, and per-enemy replay trails that follow
 * the timeline cursor. Most drawing methods work out an enemy's role layer and prefix through
 * DeathVizCombatColorPolicy, then place geometry on a layer from GetGeometry and register tooltips
 * and labels for it. CreateEnemyReplayObjects fills the attacker and saw-only replay state lists.
 * UpdateEnemyReplayObjects and CollectEnemyReplayHoverTargets only read those lists, so the lists
 * must be built first. Status spheres collect in enemyRoleBaseMarkers, and static paths collect in
 * enemyContextPathStates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BepInEx.Logging;

using UnityEngine;

public partial class TelemetryGeometryRenderer
{
    /// <summary>
    /// Returns a count rather than an object count. Enemies in no role category still add one even
    /// though nothing is drawn for them, and killers are skipped without adding anything. The
    /// life-status markers' count is added at the end.
    /// </summary>
    private int DrawEnemyCategories(RunTelemetry telemetry)
    {
        if (telemetry == null || telemetry.death == null || telemetry.death.nearby_enemies == null)
        {
            return 0;
        }

        int drawn = 0;

        for (int i = 0; i < telemetry.death.nearby_enemies.Count; i++)
        {
            EnemySnapshot enemy = telemetry.death.nearby_enemies[i];
            if (!IsRenderableEnemySnapshot(enemy))
            {
                continue;
            }

            string roleLayer = DeathVizCombatColorPolicy.GetEnemyRoleLayer(enemy, telemetry);
            Color roleColor = DeathVizCombatColorPolicy.GetEnemyRoleColor(enemy, telemetry);
            string prefix = DeathVizCombatColorPolicy.GetEnemyRolePrefix(enemy, telemetry);

            bool isKiller = DeathVizCombatColorPolicy.IsEnemyKiller(enemy, telemetry);
            bool isAttacker = roleLayer == "Attackers";
            bool isSawOnly = roleLayer == "SawButDidNotAttack";

            // The killer flag is tested first so that a killer which also sits in the attacker
            // layer still falls through to the skip below instead of being counted here.
            if (!isKiller && !isAttacker && !isSawOnly)
            {
                drawn++;
                continue;
            }

            if (isKiller)
            {
                continue;
            }

            LineGeometryRenderer geometry = GetGeometry(roleLayer);
            if (geometry == null)
            {
                continue;
            }

            // The vertical offset matches the one used for enemy paths, so this tooltip anchor
            // lines up with the path geometry.
            Vector3 p = VizUtil.Vec3(enemy.pos) + Vector3.up * DeathVizProjectilePathResolver.EnemyPathVerticalOffset;
            GameObject marker = null;

            string label = DeathVizLabelFormatter.FormatEnemyRoleLabel(prefix, enemy, registryService, true);
            string statusAwareLabel = DeathVizEnemyPolicy.BuildStatusAwareEnemyLabel(enemy, label);
            Texture2D icon = DeathVizRuntimeEnemyIconResolver.ResolveEnemySnapshot(enemy);
            // No marker object is passed, so this tooltip is anchored only by the world point p.
            RegisterHoverTooltip(
                roleLayer,
                statusAwareLabel,
                p,
                roleColor,
                marker,
                null,
                null,
                0f,
                null,
                null,
                0f,
                icon);

            drawn++;
        }

        drawn += DrawEnemyLifeStatusMarkers3D(telemetry);

        return drawn;
    }

    /// <summary>
    /// Nearby enemies are processed before the dead-in-window list and share one id set with it. An
    /// id present in both lists is therefore drawn once, using the nearby snapshot.
    /// </summary>
    private int DrawEnemyLifeStatusMarkers3D(RunTelemetry telemetry)
    {
        if (telemetry == null || telemetry.death == null) return 0;

        int drawn = 0;
        HashSet<string> seenEnemyIds = new HashSet<string>();

        if (telemetry.death.nearby_enemies != null)
        {
            for (int i = 0; i < telemetry.death.nearby_enemies.Count; i++)
            {
                EnemySnapshot enemy = telemetry.death.nearby_enemies[i];
                if (!IsRenderableEnemySnapshot(enemy)) continue;

                if (DrawEnemyLifeStatusMarkerOnce3D(telemetry, enemy, seenEnemyIds))
                    drawn++;
            }
        }

        if (telemetry.death.dead_enemies_in_replay_window != null)
        {
            for (int i = 0; i < telemetry.death.dead_enemies_in_replay_window.Count; i++)
            {
                EnemySnapshot enemy = telemetry.death.dead_enemies_in_replay_window[i];
                if (!IsRenderableEnemySnapshot(enemy)) continue;

                // These flags are set on the shared snapshot before the duplicate check in
                // DrawEnemyLifeStatusMarkerOnce3D. Every dead-window entry ends up marked dead,
                // including one whose indicator was already drawn from the nearby list.
                enemy.is_alive = false;
                enemy.is_dead = true;

                if (DrawEnemyLifeStatusMarkerOnce3D(telemetry, enemy, seenEnemyIds))
                    drawn++;
            }
        }

        return drawn;
    }

    /// <summary>
    /// Returns false for a null enemy, an empty id or an id already in seenEnemyIds. Otherwise it
    /// claims the id and returns true, even if the indicator later draws nothing because its status
    /// layer has no geometry.
    /// </summary>
    private bool DrawEnemyLifeStatusMarkerOnce3D(
        RunTelemetry telemetry,
        EnemySnapshot enemy,
        HashSet<string> seenEnemyIds)
    {
        if (enemy == null || string.IsNullOrEmpty(enemy.id)) return false;
        if (seenEnemyIds.Contains(enemy.id)) return false;

        seenEnemyIds.Add(enemy.id);

        string roleLayer = DeathVizCombatColorPolicy.GetEnemyRoleLayer(enemy, telemetry);
        string prefix = DeathVizCombatColorPolicy.GetEnemyRolePrefix(enemy, telemetry);

        DrawEnemyLifeStatusIndicator3D(
            telemetry,
            enemy,
            roleLayer,
            prefix);

        return true;
    }

    /// <summary>
    /// is_dead is tested before is_alive, so a snapshot with both flags set goes to the dead layer.
    /// Snapshots with neither flag set, and null snapshots, use the generic layer.
    /// </summary>
    private string GetEnemyLifeStatusLayerKey3D(EnemySnapshot enemy)
    {
        if (enemy == null) return "EnemyStatusMarkers";
        if (enemy.is_dead) return "DeadEnemyStatusMarkers";
        if (enemy.is_alive) return "AliveEnemyStatusMarkers";
        return "EnemyStatusMarkers";
    }

    /// <summary>
    /// layerKey is the role layer and only chooses the ring color. The layer the geometry goes on
    /// comes from the life flags through GetEnemyLifeStatusLayerKey3D.
    /// </summary>
    private void DrawEnemyLifeStatusIndicator3D(
        RunTelemetry telemetry,
        EnemySnapshot enemy,
        string layerKey,
        string prefix)
    {
        if (telemetry == null || enemy == null || string.IsNullOrEmpty(enemy.id)) return;

        string statusLayerKey = GetEnemyLifeStatusLayerKey3D(enemy);
        LineGeometryRenderer statusGeometry = GetGeometry(statusLayerKey);
        if (statusGeometry == null) return;

        Color statusRingColor = DeathVizVisualConfig.EnemyStatusRingColorForLayer(layerKey);
        Color statusMarkerColor = DeathVizVisualConfig.EnemyStatusMarkerColor(enemy.is_alive, enemy.is_dead);
        Color roleColor = DeathVizCombatColorPolicy.GetEnemyRoleColor(enemy, telemetry);

        Vector3 basePos = VizUtil.Vec3(enemy.pos);
        float ringYOffset = DeathVizVisualConfig.EnemyStatus3DRingYOffset(AttackReplay3DPulsePreSeconds);
        // The sphere uses the ring's offset, so the sphere sits at the ring's centre height.
        float sphereYOffset = ringYOffset;
        Vector3 ringPos = basePos + Vector3.up * ringYOffset;
        Vector3 markerPos = basePos + Vector3.up * sphereYOffset;

        // These base sizes go through the visual config's Apply methods, so the final radius,
        // width and scale depend on that config.
        float ringRadius = DeathVizVisualConfig.Apply3DEnemyStatusRingRadius(0.27330598f);
        float ringWidth = DeathVizVisualConfig.Apply3DEnemyStatusRingWidth(0.010000001f);
        float sphereScale = DeathVizVisualConfig.Apply3DEnemyStatusSphereScale(0.09999f);

        // Object names carry the enemy id, so two indicators for the same id get identical names.
        statusGeometry.CreateHorizontalRing(
            "EnemyLifeStatusRing_" + enemy.id,
            ringPos,
            ringRadius,
            ringWidth,
            statusRingColor);

        GameObject marker = statusGeometry.CreateMarker(
            "EnemyLifeStatusSphere_" + enemy.id,
            markerPos,
            sphereScale,
            statusMarkerColor);

        if (marker != null)
        {
            // Kept in enemyRoleBaseMarkers so that ApplyEnemyRoleBaseMarkerVisibility can
            // re-activate the sphere later.
            enemyRoleBaseMarkers.Add(marker);
        }

        string label = DeathVizLabelFormatter.FormatEnemyRoleLabel(prefix, enemy, registryService, true);
        string status = DeathVizEnemyPolicy.BuildEnemyStatusPrefix(enemy);
        string hoverLabel = DeathVizEnemyPolicy.BuildStatusAwareEnemyLabel(enemy, label);
        // The tooltip shows the status line first. The role label is added as a second line only
        // when it is not blank.
        string fullTooltip = "ENEMY STATUS: " + status;
        if (!string.IsNullOrWhiteSpace(label)) fullTooltip += "\n" + label;

        Texture2D icon = DeathVizRuntimeEnemyIconResolver.ResolveEnemySnapshot(enemy);
        RegisterHoverTooltip(
            statusLayerKey,
            fullTooltip,
            markerPos,
            statusMarkerColor,
            marker,
            null,
            null,
            0f,
            null,
            null,
            0f,
            icon);

        // The floating label sits 0.25 units above the sphere and uses the role color, not the
        // status color.
        AddLabel(statusLayerKey, hoverLabel, markerPos + Vector3.up * 0.25f, roleColor);
    }

    /// <summary>
    /// Draws status indicators only for dead-window enemies whose id is not found by the policy's
    /// nearby lookup. Unlike DrawEnemyLifeStatusMarkers3D it keeps no id set, so two entries with
    /// the same id in this list are each drawn and counted.
    /// </summary>
    private int DrawDeadEnemiesInReplayWindow3D(RunTelemetry telemetry)
    {
        if (telemetry == null || telemetry.death == null || telemetry.death.dead_enemies_in_replay_window == null)
        {
            return 0;
        }

        int drawn = 0;

        for (int i = 0; i < telemetry.death.dead_enemies_in_replay_window.Count; i++)
        {
            EnemySnapshot deadSnapshot = telemetry.death.dead_enemies_in_replay_window[i];
            if (!IsRenderableEnemySnapshot(deadSnapshot))
            {
                continue;
            }

            if (string.IsNullOrEmpty(deadSnapshot.id))
            {
                continue;
            }

            if (DeathVizEnemyPolicy.FindNearbyEnemySnapshot(telemetry, deadSnapshot.id) != null)
            {
                continue;
            }

            // Marking the snapshot dead first makes GetEnemyLifeStatusLayerKey3D send it to the
            // dead status layer.
            deadSnapshot.is_alive = false;
            deadSnapshot.is_dead = true;

            string roleLayer = DeathVizCombatColorPolicy.GetEnemyRoleLayer(deadSnapshot, telemetry);
            string prefix = DeathVizCombatColorPolicy.GetEnemyRolePrefix(deadSnapshot, telemetry);

            DrawEnemyLifeStatusIndicator3D(
                telemetry,
                deadSnapshot,
                roleLayer,
                prefix);

            drawn++;
        }

        return drawn;
    }

    private void DrawEnemyStartMarkers(RunTelemetry telemetry)
    {
    }

    /// <summary>
    /// Finds the earliest usable sample at or before the death time. The scan stops at the first
    /// non-null sample later than deathTime, so it expects samples in time order. For example, with
    /// samples at t = 2, 5, 9 and a death time of 4, it returns the t = 2 sample. If the first
    /// non-null sample is at t = 6, it returns false.
    /// </summary>
    private bool TryGetEnemyStartSample(
        RunTelemetry telemetry,
        string enemyId,
        float deathTime,
        out EnemySample startSample)
    {
        startSample = null;

        if (telemetry == null || telemetry.enemy_tracks == null || string.IsNullOrEmpty(enemyId))
        {
            return false;
        }

        if (!telemetry.enemy_tracks.TryGetValue(enemyId, out var samples) || samples == null || samples.Count == 0)
        {
            return false;
        }

        for (int i = 0; i < samples.Count; i++)
        {
            EnemySample sample = samples[i];
            if (sample == null)
            {
                continue;
            }

            if (sample.t > deathTime)
            {
                break;
            }

            startSample = sample;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Builds one static gradient line per attacker or saw-only enemy covering the replay window,
    /// stores its state, and adds a tooltip and label at the path's end.
    /// </summary>
    private int DrawEnemyMovementPaths(RunTelemetry telemetry)
    {
        if (telemetry == null || telemetry.death == null || telemetry.enemy_tracks == null)
        {
            return 0;
        }

        int drawn = 0;
        float deathTime = telemetry.death.t;

        List<EnemySnapshot> enemies = DeathVizEnemyPolicy.GetReplayEnemySnapshots(telemetry);

        for (int i = 0; i < enemies.Count; i++)
        {
            EnemySnapshot enemy = enemies[i];
            if (!DeathVizEnemyPolicy.ShouldBuildMovementReplay(telemetry, enemy))
            {
                continue;
            }

            string roleLayer = DeathVizCombatColorPolicy.GetEnemyRoleLayer(enemy, telemetry);
            string prefix = DeathVizCombatColorPolicy.GetEnemyRolePrefix(enemy, telemetry);

            string layerKey;
            string movementTitle;
            Color movementColor;
            Gradient movementGradient;
            float movementWidth;

            if (roleLayer == "Attackers")
            {
                layerKey = "AttackerMovementPaths";
                movementTitle = "ATTACKER MOVEMENT PATH";
                movementColor = DeathViz3DStyle.GetAttackerMovementPathTimeEndColor();
                movementGradient = DeathViz3DStyle.CreateAttackerMovementPathTimeGradient();
                movementWidth = DeathViz3DStyle.GetAttackerContextPathWidth();
            }
            else if (roleLayer == "SawButDidNotAttack")
            {
                // Saw-only enemies of unknown type get no path, but attackers are drawn whatever
                // their type.
                if (IsUnknownEnemyType(enemy.type))
                {
                    continue;
                }

                layerKey = "SawOnlyMovementPaths";
                movementTitle = "SAW-ONLY MOVEMENT PATH";
                movementColor = DeathViz3DStyle.GetSawOnlyMovementPathTimeEndColor();
                movementGradient = DeathViz3DStyle.CreateSawOnlyMovementPathTimeGradient();
                movementWidth = DeathViz3DStyle.GetSawOnlyContextPathWidth();
            }
            else
            {
                continue;
            }

            // Without a ready timeline, the window is the 15 seconds before death, clamped at
            // zero. A death at t = 40 gives a start of 25, and a death at t = 10 gives 0.
            float windowStart = replayTimeline != null && replayTimeline.IsReady
                ? replayTimeline.WindowStartTime
                : Mathf.Max(0f, deathTime - 15f);

            // An enemy with no start position in the replay window gets no path, even if its
            // samples could form one.
            if (!TryGetReplayWindowEnemyStartPosition(
                    telemetry,
                    enemy.id,
                    DeathVizProjectilePathResolver.EnemyPathVerticalOffset,
                    out Vector3 previewStartPosition))
            {
                continue;
            }

            if (!TryBuildEnemyMovementPath(
                    telemetry,
                    enemy.id,
                    windowStart,
                    deathTime,
                    out List<Vector3> smoothedPoints))
            {
                continue;
            }

            // The end point is the enemy's snapshot position with the same vertical offset as the
            // samples, so it is at the same height as the path points.
            Vector3 previewEndPosition = VizUtil.Vec3(enemy.pos) + Vector3.up * DeathVizProjectilePathResolver.EnemyPathVerticalOffset;
            SnapContextPathEndpoints3D(smoothedPoints, previewStartPosition, previewEndPosition);

            LineGeometryRenderer geometry = GetGeometry(layerKey);
            if (geometry == null)
            {
                continue;
            }

            LineRenderer pathLine = geometry.CreateStaticContextLineGradient(
                movementTitle + "_" + enemy.id,
                smoothedPoints,
                movementWidth,
                movementGradient,
                movementColor);

            if (pathLine == null)
            {
                continue;
            }

            // fullPoints takes its own copy of the point list, so later changes to smoothedPoints
            // do not reach the stored state.
            enemyContextPathStates.Add(new EnemyContextPath3DState
            {
                enemyId = enemy.id,
                layerKey = layerKey,
                line = pathLine,
                fullPoints = new List<Vector3>(smoothedPoints)
            });

            string movementTooltip = BuildEnemyMovementPathTooltip(movementTitle, prefix, enemy);
            Texture2D icon = DeathVizRuntimeEnemyIconResolver.ResolveEnemySnapshot(enemy);
            // The tooltip is tied to both the line and its points, so hovering anywhere within the
            // path pixel radius can trigger it, not just at the anchor.
            RegisterHoverTooltip(
                layerKey,
                movementTooltip,
                smoothedPoints[smoothedPoints.Count - 1],
                movementColor,
                pathLine.gameObject,
                null,
                null,
                0f,
                pathLine,
                smoothedPoints,
                DeathViz3DStyle.HoverTooltipPathRadiusPx,
                icon);

            string label = DeathVizLabelFormatter.FormatEnemyRoleLabel(prefix, enemy, registryService, true);
            string statusAwareLabel = DeathVizEnemyPolicy.BuildStatusAwareEnemyLabel(enemy, label);
            // The label floats 0.6 units above the path's last point.
            AddLabel(
                layerKey,
                statusAwareLabel,
                smoothedPoints[smoothedPoints.Count - 1] + Vector3.up * 0.6f,
                movementColor);

            drawn++;
        }

        return drawn;
    }

    /// <summary>
    /// Both state lists are cleared before the null checks, so a null or deathless telemetry leaves
    /// no replay state from an earlier run.
    /// </summary>
    private void CreateEnemyReplayObjects(RunTelemetry telemetry)
    {
        attackerReplayStates.Clear();
        sawOnlyReplayStates.Clear();

        if (telemetry == null || telemetry.death == null) return;

        List<EnemySnapshot> enemies = DeathVizEnemyPolicy.GetReplayEnemySnapshots(telemetry);

        for (int i = 0; i < enemies.Count; i++)
        {
            EnemySnapshot enemy = enemies[i];
            if (!DeathVizEnemyPolicy.ShouldBuildMovementReplay(telemetry, enemy))
            {
                continue;
            }

            string layerKey = "";
            string replayTitle = "";
            Color color = Color.white;
            float width = 0f;
            List<EnemyReplay3DState> states = null;

            // Grouping here uses IsEnemyAttacker and the two seen flags, not the role layer string
            // that DrawEnemyMovementPaths uses. Attacker is tested first, so an enemy that both
            // attacked and saw the player goes in the attacker group.
            if (DeathVizCombatColorPolicy.IsEnemyAttacker(enemy, telemetry))
            {
                // This exact key is what GetEnemyReplayStartColor3D, GetEnemyReplayCursorColor3D
                // and AddEnemyReplayHoverTargets compare against to tell attackers from saw-only
                // enemies.
                layerKey = "attacker_replay_paths";
                replayTitle = "ATTACKER REPLAY";
                // The starting color is the end-of-window color at normalized time 1.
                // UpdateEnemyReplayGroup replaces it with the color for the cursor's time.
                color = DeathViz3DStyle.GetActiveAttackerTimeColor(1f);
                width = DeathViz3DStyle.GetAttackerReplayPathWidth();
                states = attackerReplayStates;
            }
            else if (enemy.saw_but_did_not_attack || enemy.ever_saw_player)
            {
                if (IsUnknownEnemyType(enemy.type))
                {
                    continue;
                }

                layerKey = "saw_only_replay_paths";
                replayTitle = "SAW-ONLY REPLAY";
                color = DeathViz3DStyle.GetActiveSawOnlyTimeColor(1f);
                width = DeathViz3DStyle.GetSawOnlyReplayPathWidth();
                states = sawOnlyReplayStates;
            }
            else
            {
                continue;
            }

            LineGeometryRenderer geometry = GetGeometry(layerKey);
            if (geometry == null) continue;

            EnemyReplay3DState state = new EnemyReplay3DState
            {
                enemyId = enemy.id,
                layerKey = layerKey,
                replayTitle = replayTitle,
                snapshot = enemy,
                geometry = geometry,
                color = color
            };

            state.activeTrail = geometry.CreateDynamicLine(
                replayTitle + "_" + enemy.id + "_Trail",
                width,
                color);

            // Do not create any player/enemy replay object. Not a circle, not a sphere.
            state.activeMarker = null;

            // The trail starts with no points, so it draws nothing until the first update fills
            // it.
            if (state.activeTrail != null) state.activeTrail.positionCount = 0;
            if (state.activeMarker != null) state.activeMarker.SetActive(false);

            states.Add(state);
        }
    }

    /// <summary>
    /// Redraws the trails only when the cursor has moved by at least 0.001 seconds, or when force
    /// is true. Passing force is needed after changes that do not move the cursor, such as layer
    /// visibility.
    /// </summary>
    private void UpdateEnemyReplayObjects(bool force)
    {
        if (telemetry == null || !replayTimeline.IsReady)
        {
            return;
        }

        float cursorT = replayTimeline.CursorTime;
        if (!force && Mathf.Abs(cursorT - lastEnemyReplayCursorT) < 0.001f)
        {
            return;
        }

        lastEnemyReplayCursorT = cursorT;

        UpdateEnemyReplayGroup(attackerReplayStates, layerControls.ShouldShowAttackerReplayPaths, cursorT);
        UpdateEnemyReplayGroup(sawOnlyReplayStates, layerControls.ShouldShowSawOnlyReplayPaths, cursorT);
    }

    /// <summary>
    /// For each enemy state, either hides its trail, or rebuilds it from the window start up to
    /// cursorT and recolors it along the time gradient.
    /// </summary>
    private void UpdateEnemyReplayGroup(List<EnemyReplay3DState> states, bool visible, float cursorT)
    {
        if (states == null) return;

        for (int i = 0; i < states.Count; i++)
        {
            EnemyReplay3DState state = states[i];
            if (state == null) continue;

            // Hiding also clears the trail's points, so showing it again depends on the next
            // rebuild.
            if (!visible || state.geometry == null)
            {
                if (state.activeTrail != null)
                {
                    state.activeTrail.positionCount = 0;
                    if (state.activeTrail.gameObject != null) state.activeTrail.gameObject.SetActive(false);
                }

                if (state.activeMarker != null) state.activeMarker.SetActive(false);
                continue;
            }

            List<Vector3> trail = DeathVizReplaySampleResolver.BuildEnemyWorldTrailUpToTime(
                telemetry,
                state.enemyId,
                replayTimeline.WindowStartTime,
                cursorT,
                DeathVizProjectilePathResolver.EnemyPathVerticalOffset);

            if (trail == null || trail.Count == 0)
            {
                if (state.activeTrail != null) state.activeTrail.positionCount = 0;

                if (state.activeTrail != null && state.activeTrail.gameObject != null)
                    state.activeTrail.gameObject.SetActive(false);

                if (state.activeMarker != null) state.activeMarker.SetActive(false);
                continue;
            }

            if (state.activeTrail != null)
            {
                state.geometry.SetLinePositions(state.activeTrail, trail);

                // A single point cannot form a segment, so the trail stays hidden until it has at
                // least two points.
                bool showTrail = trail.Count >= 2;
                if (state.activeTrail.gameObject != null)
                    state.activeTrail.gameObject.SetActive(showTrail);

                float trailNormalizedTime = GetEnemyReplayNormalizedTime3D(cursorT);
                Color startColor = GetEnemyReplayStartColor3D(state.layerKey);
                Color endColor = GetEnemyReplayCursorColor3D(state.layerKey, trailNormalizedTime);

                // The stored color follows the cursor, so hover targets built afterwards use the
                // trail's current end color.
                state.color = endColor;
                state.activeTrail.colorGradient = DeathViz3DStyle.CreateGradient(startColor, endColor);
            }

            if (state.activeMarker != null)
            {
                bool showMarker = trail.Count >= 2;
                state.activeMarker.SetActive(showMarker);
                if (showMarker) state.activeMarker.transform.position = trail[trail.Count - 1];
            }
        }
    }

    /// <summary>
    /// Maps the cursor to 0–1 across the window. With a window from 25 to 40, a cursor at 32.5
    /// gives 0.5, and cursors outside the window are clamped to 0 or 1. A missing timeline, or a
    /// window shorter than 0.001 seconds, gives 1 so InverseLerp is never given an empty range.
    /// </summary>
    private float GetEnemyReplayNormalizedTime3D(float cursorT)
    {
        if (replayTimeline == null || Mathf.Abs(replayTimeline.DeathTime - replayTimeline.WindowStartTime) < 0.001f)
        {
            return 1f;
        }

        return Mathf.Clamp01(Mathf.InverseLerp(
            replayTimeline.WindowStartTime,
            replayTimeline.DeathTime,
            cursorT));
    }

    /// <summary>
    /// Any key other than the attacker replay key gets the saw-only colors.
    /// </summary>
    private Color GetEnemyReplayStartColor3D(string layerKey)
    {
        if (layerKey == "attacker_replay_paths")
            return DeathViz3DStyle.GetActiveAttackerTimeStartColor();

        return DeathViz3DStyle.GetActiveSawOnlyTimeStartColor();
    }

    private Color GetEnemyReplayCursorColor3D(string layerKey, float normalizedTime)
    {
        if (layerKey == "attacker_replay_paths")
            return DeathViz3DStyle.GetActiveAttackerTimeColor(normalizedTime);

        return DeathViz3DStyle.GetActiveSawOnlyTimeColor(normalizedTime);
    }

    /// <summary>
    /// Adds attacker targets before saw-only targets, so where order matters, attackers come first
    /// in the list.
    /// </summary>
    private void CollectEnemyReplayHoverTargets(List<DeathVizReplayHoverTarget> targets)
    {
        AddEnemyReplayHoverTargets(attackerReplayStates, targets);
        AddEnemyReplayHoverTargets(sawOnlyReplayStates, targets);
    }

    private void AddEnemyReplayHoverTargets(List<EnemyReplay3DState> states, List<DeathVizReplayHoverTarget> targets)
    {
        if (states == null || targets == null) return;

        for (int i = 0; i < states.Count; i++)
        {
            EnemyReplay3DState state = states[i];
            if (state == null) continue;

            string layerDisplay = state.layerKey == "attacker_replay_paths"
                ? "ATTACKER"
                : "SAW ONLY";

            string label = DeathVizLabelFormatter.FormatEnemyRoleLabel(
                layerDisplay,
                state.snapshot,
                registryService,
                true);

            string statusAwareLabel = DeathVizEnemyPolicy.BuildStatusAwareEnemyLabel(state.snapshot, label);

            Texture2D icon = DeathVizRuntimeEnemyIconResolver.ResolveEnemySnapshot(state.snapshot);

            // Only an active marker gets a position target, and CreateEnemyReplayObjects leaves
            // activeMarker null, so in practice only trail targets are added.
            if (state.activeMarker != null && state.activeMarker.activeInHierarchy)
            {
                targets.Add(new DeathVizReplayHoverTarget
                {
                    layerKey = state.layerKey,
                    text = state.replayTitle + " POSITION\n" + statusAwareLabel,
                    worldPos = state.activeMarker.transform.position,
                    color = state.color,
                    sourceObject = state.activeMarker,
                    radiusPixels = DeathViz3DStyle.HoverTooltipMarkerRadiusPx,
                    icon = icon
                });
            }

            // Trail targets need an active object with at least two points, the same rule
            // UpdateEnemyReplayGroup uses to show the trail. The anchor is the last point, which
            // is the enemy's position at the cursor.
            if (state.activeTrail != null
                && state.activeTrail.gameObject != null
                && state.activeTrail.gameObject.activeInHierarchy
                && state.activeTrail.positionCount >= 2)
            {
                targets.Add(new DeathVizReplayHoverTarget
                {
                    layerKey = state.layerKey,
                    text = state.replayTitle + " TRAIL\n" + statusAwareLabel,
                    worldPos = state.activeTrail.GetPosition(state.activeTrail.positionCount - 1),
                    color = state.color,
                    sourceObject = state.activeTrail.gameObject,
                    sourceLine = state.activeTrail,
                    pathPoints = DeathVizTooltipGeometry.GetLinePoints(state.activeTrail),
                    pathRadiusPixels = DeathViz3DStyle.HoverTooltipPathRadiusPx,
                    icon = icon
                });
            }
        }
    }

    /// <summary>
    /// Collects the enemy's valid sample positions between windowStartTime and deathTime, inclusive
    /// at both ends. It rejects tracks that barely move, then smooths the rest into a single line.
    /// Fails on fewer than two samples or two in-window points, on too little travel, or when
    /// smoothing yields fewer than two points.
    /// </summary>
    private bool TryBuildEnemyMovementPath(
        RunTelemetry telemetry,
        string enemyId,
        float windowStartTime,
        float deathTime,
        out List<Vector3> smoothedPoints)
    {
        smoothedPoints = null;

        if (telemetry == null || telemetry.enemy_tracks == null || string.IsNullOrEmpty(enemyId))
        {
            return false;
        }

        if (!telemetry.enemy_tracks.TryGetValue(enemyId, out List<EnemySample> samples)
            || samples == null
            || samples.Count < 2)
        {
            return false;
        }

        List<Vector3> rawPoints = new List<Vector3>();

        // The bounding box is tracked in X and Z only, so vertical movement does not count as
        // travel.
        float minX = float.MaxValue;
        float maxX = float.MinValue;
        float minZ = float.MaxValue;
        float maxZ = float.MinValue;

        for (int i = 0; i < samples.Count; i++)
        {
            EnemySample sample = samples[i];
            if (sample == null) continue;
            if (sample.t < windowStartTime) continue;
            if (sample.t > deathTime) continue;

            if (!HasValidVec3(sample.pos))
                continue;

            Vector3 p = VizUtil.Vec3(sample.pos);
            p.y += DeathVizProjectilePathResolver.EnemyPathVerticalOffset;
            rawPoints.Add(p);

            if (p.x < minX) minX = p.x;
            if (p.x > maxX) maxX = p.x;
            if (p.z < minZ) minZ = p.z;
            if (p.z > maxZ) maxZ = p.z;
        }

        if (rawPoints.Count < 2)
        {
            return false;
        }

        // Do not show an enemy path that barely moved.
        float horizontalTravel = Vector2.Distance(
            new Vector2(minX, minZ),
            new Vector2(maxX, maxZ));

        if (horizontalTravel < 1.25f)
        {
            return false;
        }

        smoothedPoints = VisualPathSmoother.SmoothForSingleLine(rawPoints, TelemetryConstants.VisualPathSmoothingSamplesPerSegment, TelemetryConstants.VisualPathSmoothingMaxSegmentDistance);
        return smoothedPoints != null && smoothedPoints.Count >= 2;
    }

    /// <summary>
    /// Null or whitespace counts as unknown. The other checks are exact, case-sensitive matches, so
    /// "unknown" in lower case is not treated as unknown.
    /// </summary>
    private bool IsUnknownEnemyType(string type)
    {
        if (string.IsNullOrWhiteSpace(type))
        {
            return true;
        }

        return type == "Unknown"
               || type == "UNKNOWN"
               || type == "UNIDENTIFIED";
    }

    /// <summary>
    /// Returns the title alone when there is no enemy or the label is blank. Otherwise the label
    /// goes on the line below the title.
    /// </summary>
    private string BuildEnemyMovementPathTooltip(string movementTitle, string prefix, EnemySnapshot enemy)
    {
        if (enemy == null)
        {
            return movementTitle;
        }

        string label = DeathVizLabelFormatter.FormatEnemyRoleLabel(
            prefix,
            enemy,
            registryService,
            true);

        string statusAwareLabel = DeathVizEnemyPolicy.BuildStatusAwareEnemyLabel(enemy, label);

        if (string.IsNullOrWhiteSpace(statusAwareLabel))
        {
            return movementTitle;
        }

        return movementTitle + "\n" + statusAwareLabel;
    }

    private int DrawDeathCandidates(RunTelemetry telemetry)
    {
        if (telemetry == null || telemetry.death == null || telemetry.death.candidates == null) return 0;

        // The geometry is fetched once for all candidates. Without it nothing is drawn and the
        // count is 0.
        LineGeometryRenderer geometry = GetGeometry("DeathCandidates");
        if (geometry == null) return 0;

        int drawn = 0;

        for (int i = 0; i < telemetry.death.candidates.Count; i++)
        {
            DeathCandidate candidate = telemetry.death.candidates[i];
            if (candidate == null) continue;

            if (!TryGetCandidatePosition(telemetry, candidate, out Vector3 pos))
            {
                continue;
            }

            // Lifts the marker 1.30 units above the resolved position. The label then sits a
            // further 0.42 units above the marker.
            float lift = 1.30f;
            pos.y += lift;

            Color candidateColor = DeathViz3DStyle.DeathCandidateColor;
            GameObject marker = geometry.CreateMarker(
                string.Format("DeathCandidate_{0}_{1}", i, candidate.attacker_id),
                pos,
                DeathViz3DStyle.DeathCandidateMarkerScale,
                candidateColor);

            string label = DeathVizLabelFormatter.FormatCandidateLabel(candidate, registryService);
            Texture2D icon = DeathVizRuntimeEnemyIconResolver.ResolveDeathCandidate(candidate);

            RegisterHoverTooltip(
                "DeathCandidates",
                label,
                pos,
                candidateColor,
                marker,
                null,
                null,
                0f,
                null,
                null,
                0f,
                icon);

            AddLabel("DeathCandidates", label, pos + Vector3.up * 0.42f, candidateColor);
            drawn++;
        }

        return drawn;
    }

    private bool TryGetCandidatePosition(RunTelemetry telemetry, DeathCandidate candidate, out Vector3 pos)
    {
        return DeathVizEnemyPolicy.TryGetCandidatePosition(telemetry, candidate, out pos);
    }

    private bool TryGetKillerPositionAtDeath(RunTelemetry telemetry, string killerId, out Vector3 pos)
    {
        return DeathVizEnemyPolicy.TryGetKillerPositionAtDeath(telemetry, killerId, out pos);
    }

    private bool TryGetEnemyPositionAtOrBefore(RunTelemetry telemetry, string enemyId, float t, out Vector3 pos)
    {
        return DeathVizEnemyPolicy.TryGetEnemyPositionAtOrBefore(telemetry, enemyId, t, out pos);
    }

    /// <summary>
    /// Scans from the end, so it returns the latest killing-blow damage event, or null if none
    /// exists.
    /// </summary>
    private TelemetryEvent FindKillingDamageEvent(RunTelemetry telemetry)
    {
        if (telemetry == null || telemetry.events == null) return null;

        for (int i = telemetry.events.Count - 1; i >= 0; i--)
        {
            TelemetryEvent evt = telemetry.events[i];
            if (evt == null) continue;

            if (evt.type == "damage_taken" && evt.is_killing_blow)
                return evt;
        }

        return null;
    }

    /// <summary>
    /// Sources are tried in order: the registry match, then the death record's hit kind, then the
    /// latest killing damage event. Each one found is normalized, and only the "unknown" fallback
    /// is returned as written.
    /// </summary>
    private string GetResolvedHitKind(RunTelemetry telemetry)
    {
        if (registryMatch != null && registryMatch.found && !string.IsNullOrEmpty(registryMatch.hit_kind))
            return NormalizeHitKind(registryMatch.hit_kind);

        if (telemetry != null && telemetry.death != null && !string.IsNullOrEmpty(telemetry.death.killing_blow_hit_kind))
        {
            return NormalizeHitKind(telemetry.death.killing_blow_hit_kind);
        }

        TelemetryEvent evt = FindKillingDamageEvent(telemetry);
        if (evt != null && !string.IsNullOrEmpty(evt.hit_kind))
            return NormalizeHitKind(evt.hit_kind);

        return "unknown";
    }

    private Color GetTetherColor(string attackKind)
    {
        return DeathVizHitPolicy.GetTetherColor(
            DeathViz3DStyle.DeathColor);
    }

    /// <summary>
    /// Uses the renderer's telemetry field, not a telemetry argument, so it depends on that field
    /// matching the telemetry being drawn.
    /// </summary>
    private bool IsRenderableEnemySnapshot(EnemySnapshot enemy)
    {
        return DeathVizEnemyPolicy.IsRenderableEnemySnapshot(telemetry, enemy);
    }

    private Color GetEnemyStatusColor(EnemySnapshot enemy)
    {
        // Passes the alive, dead and unknown colors for the policy to choose from based on the
        // snapshot.
        return DeathVizEnemyPolicy.GetEnemyStatusColor(
            enemy,
            DeathViz3DStyle.EnemyStatusAliveColor,
            DeathViz3DStyle.EnemyStatusDeadColor,
            DeathViz3DStyle.EnemyStatusUnknownColor);
    }

    /// <summary>
    /// Despite its name, this wrapper uses the policy's lookup that includes dead enemies.
    /// DrawDeadEnemiesInReplayWindow3D calls the policy's FindNearbyEnemySnapshot directly instead.
    /// </summary>
    private EnemySnapshot FindNearbyEnemySnapshot(string enemyId)
    {
        return DeathVizEnemyPolicy.FindEnemySnapshotIncludingDead(telemetry, enemyId);
    }

    private string BuildEnemyStatusTooltipLine(EnemySnapshot snapshot)
    {
        return DeathVizEnemyPolicy.BuildEnemyStatusTooltipLine(snapshot);
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not skip the next entry. Markers Unity has destroyed
    /// compare equal to null and are pruned, and every remaining marker is set active.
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


    public void OnGUI(Camera camera) { OnGUI(camera, true); }

    /// <summary>
    /// Projects a world point to GUI coordinates and adds a label item when the point is in front
    /// of the camera and not hidden. order goes up only when an item is added.
    /// </summary>
    private bool TryAdd3DScreenLabel(
        List<ScreenLabelLayout.Item> screenLabels,
        Camera camera,
        string layerKey,
        string text,
        Vector3 worldPos,
        Color color,
        GUIStyle style,
        int stableSlotIndex,
        ref int order)
    {
        if (screenLabels == null || camera == null || string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        Vector3 screenPos = camera.WorldToScreenPoint(worldPos);
        // A depth of zero or less means the point is at or behind the camera plane, where the
        // projected x and y are not meaningful.
        if (screenPos.z <= 0f)
        {
            return false;
        }

        if (IsWorldLabelOccluded(camera, worldPos))
        {
            return false;
        }

        float x = screenPos.x;
        // Screen coordinates start at the bottom and GUI coordinates at the top, so y is flipped.
        // On a 1080-pixel-high screen, a screen y of 100 becomes 980.
        float y = Screen.height - screenPos.y;
        Rect anchorRect = CreateScreenLabelRect(x, y, text, style, DeathViz3DStyle.WorldLabelWidth, DeathViz3DStyle.WorldLabelHeight);

        // rect starts equal to anchorRect. anchorRect keeps the projected position, and priority
        // and order give the layout a ranking and a fixed sequence.
        screenLabels.Add(new ScreenLabelLayout.Item
        {
            layerKey = layerKey,
            text = text,
            color = color,
            anchorRect = anchorRect,
            rect = anchorRect,
            priority = GetLabelPriority(layerKey, text),
            order = order++,
            stableSlotIndex = stableSlotIndex
        });

        return true;
    }
}
