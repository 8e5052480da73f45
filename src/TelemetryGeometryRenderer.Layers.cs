/*
 * Builds and refreshes a 3D death visualization from run telemetry. BuildFromTelemetry clears
 * earlier state, creates a persistent root GameObject with one child object and one
 * LineGeometryRenderer per layer key, draws every category, and then forces a first replay and
 * visibility pass. After that, Update and the GUI and settings entry points run the same cycle:
 * advance or read the replay timeline, sync the replay objects, then recompute which layers,
 * context paths and projectile parts are shown. Several layers switch between replay-driven
 * geometry and full dashed "context" paths, depending on ShowFullContextPaths and on whether the
 * timeline is ready. The attack-replay helpers map each normalized hit kind to line counts,
 * widths, marker scales and ring radii, and they build hover targets anchored where the marker is
 * drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HG;
using HG.BlendableTypes;
using RoR2;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;


public partial class TelemetryGeometryRenderer
{
    /// <summary>
    /// Adds one floating label for each attack-replay state that is active at the cursor. It
    /// returns at once when the output list or state list is null, the AttackEventReplay layer is
    /// off, or the timeline is not ready. A state is skipped when it has no event, is inactive, has
    /// no display event or victim position, or formats to blank text.
    /// </summary>
    private void CollectActiveAttackReplay3DLabels(List<DeathVizReplayHoverTarget> labels, RegistryService registryService)
    {
        if (labels == null || attackReplay3DStates == null || !layerControls.ShowAttackEventReplay || replayTimeline == null || !replayTimeline.IsReady)
            return;

        for (int i = 0; i < attackReplay3DStates.Count; i++)
        {
            AttackReplay3DState state = attackReplay3DStates[i];
            if (state == null || state.evt == null)
                continue;
            if (!IsAttackReplay3DStateActive(state))
                continue;

            // Read on each pass; only the DoT label formatter uses it, because a DoT group's text
            // depends on how far the cursor has advanced through its ticks.
            float cursorT = replayTimeline.CursorTime;
            TelemetryEvent displayEvent = GetAttackReplay3DDisplayEvent(state);
            if (displayEvent == null)
                continue;

            Vector3 victimPos;
            if (!TryGetAttackReplay3DVictimPosition(displayEvent, out victimPos))
                continue;

            // The label takes the marker's pulsing color, so text and marker brighten and fade
            // together.
            float pulse01 = GetAttackReplay3DPulse01(displayEvent);
            Color labelColor = GetAttackReplay3DPulseColor(state.color, displayEvent, pulse01);

            // States with a DoT group get a cursor-dependent tick summary; all others get a
            // single-hit label built from the event and its hit kind.
            string text = state.dotGroup != null
                ? DeathVizLabelFormatter.FormatDotReplayLabel(state.dotGroup, cursorT, registryService, registryMatch)
                : DeathVizLabelFormatter.FormatHitLabel(state.evt, state.hitKind, registryService, registryMatch);
            if (string.IsNullOrWhiteSpace(text))
                continue;

            // Keep text in the same relative place as the visible 3D marker.
            string hitKind = GetRenderedHitKind3D(state.hitKind);
            // aoe_blast anchors at the recorded blast origin and persistent_area at the area
            // center; every other kind anchors at the victim. The label then sits 1.05 units above
            // that point, so a marker at (10, 2, 5) gets its label at (10, 3.05, 5).
            Vector3 markerPos =
                hitKind == "aoe_blast"
                    ? GetAttackReplay3DBlastCenter(displayEvent, victimPos)
                    : (hitKind == "persistent_area"
                        ? GetPersistentAreaCenter3D(displayEvent, victimPos)
                        : victimPos);
            labels.Add(new DeathVizReplayHoverTarget
            {
                layerKey = "AttackEventReplay",
                text = text,
                worldPos = markerPos + Vector3.up * 1.05f,
                color = labelColor
            });
        }
    }

    /// <summary>
    /// Pins a tooltip to the object's current world position and gives it a circular pick radius in
    /// pixels. Objects that are inactive in the hierarchy are ignored, so hidden markers never get
    /// tooltips.
    /// </summary>
    private void AddAttackReplay3DMarkerHoverTarget(List<DeathVizReplayHoverTarget> targets, string text, GameObject obj, Color color, Texture2D icon)
    {
        if (targets == null || obj == null || !obj.activeInHierarchy)
            return;

        targets.Add(new DeathVizReplayHoverTarget
        {
            layerKey = "AttackEventReplay",
            text = text,
            worldPos = obj.transform.position,
            color = color,
            sourceObject = obj,
            radiusPixels = DeathViz3DStyle.HoverTooltipMarkerRadiusPx,
            icon = icon
        });
    }

    /// <summary>
    /// Builds a path-style hover target. The whole polyline is kept for distance-to-path picking,
    /// and the tooltip is anchored at the last point, which is the line's end. A line with fewer
    /// than two readable points is ignored, because it has no segment to hover.
    /// </summary>
    private void AddAttackReplay3DLineHoverTarget(List<DeathVizReplayHoverTarget> targets, string text, LineRenderer line, Color color, Texture2D icon)
    {
        if (targets == null || !IsAttackReplay3DHoverableLine(line))
            return;

        List<Vector3> points = DeathVizTooltipGeometry.GetLinePoints(line);
        if (points == null || points.Count < 2)
            return;

        targets.Add(new DeathVizReplayHoverTarget
        {
            layerKey = "AttackEventReplay",
            text = text,
            worldPos = points[points.Count - 1],
            color = color,
            sourceObject = line.gameObject,
            sourceLine = line,
            pathPoints = points,
            pathRadiusPixels = DeathViz3DStyle.HoverTooltipPathRadiusPx,
            icon = icon
        });
    }

    /// <summary>
    /// A line counts as hoverable only when the renderer is enabled, its object is active in the
    /// hierarchy, and it has at least two positions.
    /// </summary>
    private bool IsAttackReplay3DHoverableLine(LineRenderer line)
    {
        return line != null && line.enabled && line.gameObject != null && line.gameObject.activeInHierarchy && line.positionCount >= 2;
    }

    /// <summary>
    /// Uses a fallback chain for the position. First comes the event's own victim position when it
    /// is usable. Next comes the player's death position, which needs only three components, so
    /// (0,0,0) is accepted there. Otherwise the method returns false with pos left at zero.
    /// </summary>
    private bool TryGetAttackReplay3DVictimPosition(TelemetryEvent e, out Vector3 pos)
    {
        pos = Vector3.zero;
        if (e != null && HasUsableAttackReplay3DVec3(e.victim_pos, e.has_victim_position))
        {
            pos = VizUtil.Vec3(e.victim_pos);
            return true;
        }

        if (telemetry != null && telemetry.death != null && HasValidVec3(telemetry.death.player_pos))
        {
            pos = VizUtil.Vec3(telemetry.death.player_pos);
            return true;
        }

        return false;
    }

    /// <summary>
    /// First tries the attacker's sampled track position at the event time, looked up by
    /// attacker_id, and then the position stored on the event. When the method returns false, the
    /// value left in pos comes from the resolver call, so callers must ignore it.
    /// </summary>
    private bool TryGetAttackReplay3DAttackerPosition(TelemetryEvent e, out Vector3 pos)
    {
        pos = Vector3.zero;
        if (e == null)
            return false;

        if (!string.IsNullOrEmpty(e.attacker_id) && DeathVizReplaySampleResolver.TryGetEnemyPositionAtTime(telemetry, e.attacker_id, e.t, out pos))
            return true;

        if (HasUsableAttackReplay3DVec3(e.attacker_pos, e.has_attacker_position))
        {
            pos = VizUtil.Vec3(e.attacker_pos);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Lists the normalized hit kinds that draw a line from the attacker to the victim. Kinds not
    /// listed, such as aoe_ground, aoe_blast and dot, get no attacker line.
    /// </summary>
    private bool AttackReplay3DUsesAttackerLine(string hitKind)
    {
        switch (DeathVizHitPolicy.NormalizeHitKind(hitKind))
        {
            case "beam_or_cone":
            case "melee":
            case "hitscan":
            case "persistent_area":
            case "unknown":
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Inverts the usual case: the listed kinds draw their own shapes or rings instead of a
    /// primitive, so they return false. Every other kind, for example melee or dot, falls to the
    /// default and gets a primitive marker.
    /// </summary>
    private bool AttackReplay3DUsesPrimitiveMarker(string hitKind)
    {
        switch (DeathVizHitPolicy.NormalizeHitKind(hitKind))
        {
            case "beam_or_cone":
            case "hitscan":
            case "aoe_ground":
            case "persistent_area":
            case "aoe_blast":
            case "environment":
            case "unknown":
                return false;
            default:
                return true;
        }
    }

    /// <summary>
    /// Sets how many extra shape lines a hit kind needs: three for beam_or_cone and hitscan, one
    /// ring for aoe_ground and persistent_area, and none for the rest.
    /// </summary>
    private int GetAttackReplay3DShapeLineCount(string hitKind)
    {
        switch (DeathVizHitPolicy.NormalizeHitKind(hitKind))
        {
            case "beam_or_cone":
            case "hitscan":
                return 3;
            case "aoe_ground":
                return 1;
            case "persistent_area":
                return 1;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Only beam and hitscan shapes widen on a killing blow, from 0.010 to 0.018. Every other kind
    /// uses 0.005.
    /// </summary>
    private float GetAttackReplay3DShapeLineWidth(string hitKind, bool killingBlow)
    {
        switch (DeathVizHitPolicy.NormalizeHitKind(hitKind))
        {
            case "beam_or_cone":
            case "hitscan":
                return killingBlow ? 0.018f : 0.010f;
            case "aoe_ground":
                return 0.005f;
            case "persistent_area":
                return 0.005f;
            default:
                return 0.005f;
        }
    }

    /// <summary>
    /// Sets the width of the attacker-to-victim line. Beam and hitscan thicken on the killing blow,
    /// melee is slightly thinner at 0.008, and everything else uses 0.010.
    /// </summary>
    private float GetAttackReplay3DLineWidth(string hitKind, bool killingBlow)
    {
        switch (DeathVizHitPolicy.NormalizeHitKind(hitKind))
        {
            case "beam_or_cone":
            case "hitscan":
                return killingBlow ? 0.018f : 0.010f;
            case "melee":
                return 0.008f;
            default:
                return 0.010f;
        }
    }

    /// <summary>
    /// A killing blow overrides the hit kind, so the fatal hit always uses the killing-hit scale
    /// whatever its kind.
    /// </summary>
    private float GetAttackReplay3DMarkerScale(string hitKind, bool killingBlow)
    {
        if (killingBlow)
            return DeathViz3DStyle.KillingHitMarkerScale;

        switch (DeathVizHitPolicy.NormalizeHitKind(hitKind))
        {
            case "beam_or_cone":
            case "hitscan":
                return DeathViz3DStyle.BeamConeHitMarkerScale;
            case "aoe_ground":
            case "persistent_area":
            case "aoe_blast":
                return DeathViz3DStyle.AoeHitMarkerScale;
            case "dot":
                return DeathViz3DStyle.DotHitMarkerScale;
            case "environment":
                return DeathViz3DStyle.EnvironmentHitMarkerScale;
            default:
                return DeathViz3DStyle.GenericHitSphereScale;
        }
    }

    /// <summary>
    /// The recorded origin is used only when the event flags it and the array has at least three
    /// components. Otherwise the caller's marker position is kept, which is usually the victim
    /// position.
    /// </summary>
    private Vector3 GetAttackReplay3DBlastCenter(TelemetryEvent e, Vector3 fallbackMarkerPos)
    {
        if (e != null && e.has_blast_origin && HasValidVec3(e.blast_origin))
            return VizUtil.Vec3(e.blast_origin);

        return fallbackMarkerPos;
    }

    /// <summary>
    /// Radii of 0.01 or less count as missing, so a recorded 0 falls back to the style's default
    /// blast radius.
    /// </summary>
    private float GetAttackReplay3DBlastRadius(TelemetryEvent e)
    {
        if (e != null && e.has_blast_radius && e.blast_radius > 0.01f)
            return e.blast_radius;

        return DeathViz3DStyle.BlastAoeRadius;
    }

    /// <summary>
    /// Ground and persistent areas grow on the killing blow, from 1.6665 to 1.9998. Blasts use the
    /// style's killing or normal blast radius, and unlisted kinds get a small 0.46662 ring.
    /// </summary>
    private float GetAttackReplay3DRingRadius(string hitKind, bool killingBlow)
    {
        switch (DeathVizHitPolicy.NormalizeHitKind(hitKind))
        {
            case "beam_or_cone":
            case "hitscan":
                return DeathViz3DStyle.BeamConeTargetRingRadius;
            case "aoe_ground":
                return killingBlow ? 1.9998f : 1.6665f;
            case "persistent_area":
                return killingBlow ? 1.9998f : 1.6665f;
            case "aoe_blast":
                return killingBlow ? DeathViz3DStyle.KillingBlastAoeRadius : DeathViz3DStyle.BlastAoeRadius;
            default:
                return 0.46662f;
        }
    }

    /// <summary>
    /// Builds a flat ring in the XZ plane at the center's height. It makes segments + 1 points, so
    /// the last point repeats the first and closes the loop. The radius is clamped to at least
    /// 0.05. With 4 segments, radius 1 and the origin as center, the points would be (1,0,0),
    /// (0,0,1), (-1,0,0), (0,0,-1) and back to (1,0,0).
    /// </summary>
    private List<Vector3> BuildAttackReplay3DRingPoints(Vector3 center, float radius)
    {
        List<Vector3> pts = new List<Vector3>();
        int segments = DeathViz3DStyle.RingSegments;
        radius = Mathf.Max(0.05f, radius);
        for (int i = 0; i <= segments; i++)
        {
            float angle = (Mathf.PI * 2f * i) / segments;
            pts.Add(new Vector3(center.x + Mathf.Cos(angle) * radius, center.y, center.z + Mathf.Sin(angle) * radius));
        }

        return pts;
    }

    /// <summary>
    /// A vector needs at least three components. A zero vector is accepted only when the explicit
    /// flag says the position was really recorded; otherwise zero is treated as "not captured".
    /// </summary>
    private bool HasUsableAttackReplay3DVec3(float[] value, bool explicitFlag)
    {
        if (!HasValidVec3(value))
            return false;

        Vector3 v = VizUtil.Vec3(value);
        return explicitFlag || v != Vector3.zero;
    }

    /// <summary>
    /// Toggles the whole GameObject rather than the renderer, so any children of the line are
    /// hidden with it.
    /// </summary>
    private void SetAttackReplay3DLineVisible(LineRenderer line, bool visible)
    {
        if (line != null && line.gameObject != null)
            line.gameObject.SetActive(visible);
    }

    /// <summary>
    /// Reading renderer.material gives this renderer its own material instance in Unity, so the
    /// color change does not spread to other objects that share the source material.
    /// </summary>
    private void ApplyAttackReplay3DObjectColor(GameObject obj, Color color)
    {
        if (obj == null)
            return;

        Renderer renderer = obj.GetComponent<Renderer>();
        if (renderer != null && renderer.material != null)
            renderer.material.color = color;
    }

    private void ApplyAttackReplay3DLineColor(LineRenderer line, Color color)
    {
        if (line == null)
            return;

        line.startColor = color;
        line.endColor = color;
    }

    /// <summary>
    /// The renderer counts as active exactly while a geometry root exists, that is, between a
    /// successful BuildFromTelemetry and the next Clear.
    /// </summary>
    public bool IsActive => root != null;

    /// <summary>
    /// Does a full rebuild. Clear runs first so that a rebuild never stacks on old objects, and
    /// null telemetry leaves the renderer cleared and inactive. The root is marked
    /// DontDestroyOnLoad so the scene survives a Unity scene change.
    /// </summary>
    public void BuildFromTelemetry(RunTelemetry telemetry, RegistryService registryService, VizInputController input, ManualLogSource logger)
    {
        Clear();

        if (telemetry == null)
            return;

        this.telemetry = telemetry;
        this.input = input;
        this.registryService = registryService;
        registryMatch = registryService != null ? registryService.ResolveDeathAttack(telemetry) : null;

        root = new GameObject("DeathViz_GeometryRoot");
        UnityEngine.Object.DontDestroyOnLoad(root);

        // Layers must exist before any Draw call, because drawing and depth-test updates go
        // through the layer dictionaries. Defaults are then reset for the new run.
        CreateAllLayers();
        layerControls.ResetDefaults();

        string resolvedHitKind = GetResolvedHitKind(telemetry);
        if (deathSummary != null)
            deathSummary.Populate(telemetry, resolvedHitKind, registryMatch, registryService);
        // The timeline data is built before drawing, so the forced replay updates below have a
        // cursor and death time to read.
        replayTimeline.BuildDataOnly(telemetry, input);

        int playerStartCount = DrawPlayerStart(telemetry);
        int playerPathCount = DrawPlayerPath(telemetry);
        int deathLocationCount = DrawPlayerDeathLocation(telemetry, resolvedHitKind);

        int killerStartCount = DrawKillerStart(telemetry);
        int killerCount = DrawKiller(telemetry, resolvedHitKind);
        int killerPathCount = DrawKillerPath(telemetry);

        int enemyContextCount = DrawEnemyCategories(telemetry);
        DrawEnemyStartMarkers(telemetry);
        int enemyMovementPathCount = DrawEnemyMovementPaths(telemetry);
        CreateEnemyReplayObjects(telemetry);
        int projectileObjectCount = DrawProjectileCategories(telemetry);
        int hitObjectCount = DrawHitCategories(telemetry);
        // After all objects exist, one forced pass syncs the depth test, the replay objects and
        // visibility. Without it, the first frame would show every layer in its creation state.
        CreateActiveReplayObjects3D();
        ApplyOverlayDepthTestState(force: true);
        UpdateActiveReplay3D(force: true);
        UpdateEnemyReplayObjects(force: true);
        ApplyLayerVisibility();

        // The per-category counts returned by the Draw calls are used only for this summary log
        // line.
        logger.LogInfo(
            "DeathViz Geometry Layers: " +
            $"player_start={playerStartCount}, player_path={playerPathCount}, death_location={deathLocationCount}, " +
            $"killer_start={killerStartCount}, killer={killerCount}, killer_path={killerPathCount}, " +
            $"enemy_context={enemyContextCount}, enemy_movement_paths={enemyMovementPathCount}, " +
            $"projectiles={projectileObjectCount}, hits={hitObjectCount}");


        // Logs the matched attack when one was found and the match reason when it was not. When no
        // registry service was given, registryMatch is null and nothing is logged.
        if (registryMatch != null && registryMatch.found)
        {
            logger.LogInfo(
                "DeathViz Registry Match: " +
                $"attack={registryMatch.display_name}, " +
                $"confidence={registryMatch.confidence}, " +
                $"id={registryMatch.attack_registry_id}, " +
                $"reason={registryMatch.match_reason}");
        }
        else if (registryMatch != null)
        {
            logger.LogInfo(
                "DeathViz Registry Match: none. " +
                $"reason={registryMatch.match_reason}");
        }
    }

    /// <summary>
    /// Fills only the death summary panel. It creates no root or geometry and leaves input
    /// untouched. With no telemetry or no death record, the summary stays cleared.
    /// </summary>
    public void BuildDeathSummaryOnly(RunTelemetry telemetry, RegistryService registryService)
    {
        deathSummary.Clear();

        if (telemetry == null || telemetry.death == null)
            return;

        this.telemetry = telemetry;
        this.registryService = registryService;
        registryMatch = registryService != null ? registryService.ResolveDeathAttack(telemetry) : null;

        string resolvedHitKind = GetResolvedHitKind(telemetry);
        deathSummary.Populate(telemetry, resolvedHitKind, registryMatch, registryService);
    }

    /// <summary>
    /// The timeline advances first so that the replay objects and visibility below all read the
    /// same, current cursor time. Non-forced updates can then skip work when nothing has changed.
    /// </summary>
    public void Update()
    {
        replayTimeline.Update();
        UpdateActiveReplay3D(force: false);
        UpdateEnemyReplayObjects(force: false);
        ApplyLayerVisibility();
    }

    /// <summary>
    /// Resets everything a build sets up. Each layer's geometry is cleared before the dictionaries
    /// are emptied, and Unity's Destroy on the root removes every layer child with it.
    /// </summary>
    public void Clear()
    {
        labels.Clear();
        hoverTooltips.Clear();
        replayHoverTargets.Clear();
        deathSummary.Clear();
        telemetry = null;
        registryMatch = null;
        input = null;
        registryService = null;

        replayTimeline.Clear();
        foreach (KeyValuePair<string, LineGeometryRenderer> item in layerGeometry)
        {
            if (item.Value != null)
                item.Value.Clear();
        }
        layerGeometry.Clear();
        layerRoots.Clear();
        layerControls.ResetDefaults();


        if (root != null)
        {
            UnityEngine.Object.Destroy(root);
            root = null;
        }

        projectileVizObjects.Clear();
        ClearActiveReplay3DObjects();
        enemyRoleBaseMarkers.Clear();
        attackerReplayStates.Clear();
        sawOnlyReplayStates.Clear();
        // NaN is unequal to every float, so no cursor time can match this cached value after a
        // clear.
        lastEnemyReplayCursorT = float.NaN;
        playerContextPath3D = null;
        killerContextPath3D = null;
        playerContextFullPath3D.Clear();
        killerContextFullPath3D.Clear();
        enemyContextPathStates.Clear();
        // Reset to match the default depth-test state; the next build applies the depth test with
        // force anyway.
        lastAppliedOverlayDepthTest = false;
    }

    /// <summary>
    /// Uses the default layout: quick controls and advanced layers both shown, at the style's
    /// default panel height.
    /// </summary>
    public void OnLayerControlsGUI(bool interactive)
    {
        OnLayerControlsGUI(interactive, true, true);
    }

    public void OnLayerControlsGUI(bool interactive, bool showQuickControls, bool showAdvancedLayers)
    {
        OnLayerControlsGUI(interactive, showQuickControls, showAdvancedLayers, DeathViz3DStyle.LayerPanelY);
    }

    /// <summary>
    /// The GUI may have changed any toggle, so the replay objects and visibility are refreshed with
    /// force right after it is drawn.
    /// </summary>
    public void OnLayerControlsGUI(bool interactive, bool showQuickControls, bool showAdvancedLayers, float panelY)
    {
        layerControls.OnGUI(interactive, showQuickControls, showAdvancedLayers, panelY);
        UpdateActiveReplay3D(force: true);
        UpdateEnemyReplayObjects(force: true);
        ApplyLayerVisibility();
    }
    /// <summary>
    /// Pair this with RestoreLayerSettings to carry the user's layer choices across rebuilds.
    /// </summary>
    public DeathVizLayerSettings CaptureLayerSettings()
    {
        return layerControls.CreateCopy();
    }

    /// <summary>
    /// Null is ignored. After copying, every toggle-dependent state is forced, including the depth
    /// test, because the restored settings may differ from what is currently applied.
    /// </summary>
    public void RestoreLayerSettings(DeathVizLayerSettings settings)
    {
        if (settings == null)
            return;

        layerControls.CopyFrom(settings);
        ApplyOverlayDepthTestState(force: true);
        UpdateActiveReplay3D(force: true);
        UpdateEnemyReplayObjects(force: true);
        ApplyLayerVisibility();
    }

    public void SetVisible(bool visible)
    {
        // Controls when the DeathViz geometry root is visible.
        if (root != null)
            root.SetActive(visible);
    }

    public void SetEnemyRoleOverlaysVisible(bool visible)
    {
        ApplyEnemyRoleBaseMarkerVisibility();
    }

    /// <summary>
    /// Does nothing before a build. After one, it sets the Unity layer on the root and all its
    /// descendants.
    /// </summary>
    public void SetRenderLayerRecursive(int layer)
    {
        if (root == null)
            return;

        SetLayerRecursive(root, layer);
    }

    /// <summary>
    /// Walks depth-first, so every existing descendant of obj is moved to the same render layer.
    /// </summary>
    private void SetLayerRecursive(GameObject obj, int layer)
    {
        if (obj == null)
            return;

        obj.layer = layer;

        Transform transform = obj.transform;
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            if (child != null)
                SetLayerRecursive(child.gameObject, layer);
        }
    }
    /// <summary>
    /// The first argument is the dictionary key that visibility checks and GetGeometry look up, and
    /// it must match exactly, case included. The second argument is only the GameObject name.
    /// </summary>
    void CreateAllLayers()
    {
        CreateLayer("PlayerStart", "Layer_PlayerStart");
        CreateLayer("PlayerPath", "Layer_PlayerPath");
        CreateLayer("PlayerDeathLocation", "Layer_PlayerDeathLocation");
        CreateLayer("killer_start", "Layer_KillerStart");
        CreateLayer("Killer", "Layer_Killer");
        CreateLayer("KillerPath", "Layer_KillerPath");
        CreateLayer("Attackers", "Layer_Attackers");
        CreateLayer("AttackerMovementPaths", "Layer_AttackerMovementPaths");
        CreateLayer("attacker_replay_paths", "Layer_AttackerReplayPaths");
        CreateLayer("SawButDidNotAttack", "Layer_SawButDidNotAttack");
        CreateLayer("SawOnlyMovementPaths", "Layer_SawOnlyMovementPaths");
        CreateLayer("saw_only_replay_paths", "Layer_SawOnlyReplayPaths");
        CreateLayer("PassiveEnemies", "Layer_PassiveEnemies");
        CreateLayer("EnemyStatusMarkers", "Layer_EnemyStatusMarkers");
        CreateLayer("DeadEnemyStatusMarkers", "Layer_DeadEnemyStatusMarkers");
        CreateLayer("AliveEnemyStatusMarkers", "Layer_AliveEnemyStatusMarkers");
        CreateLayer("ProjectileSpawn", "Layer_ProjectileSpawn");
        CreateLayer("ProjectilePath", "Layer_ProjectilePath");
        CreateLayer("AttackEventReplay", "Layer_AttackEventReplay");
        CreateLayer("ProjectileHits", "Layer_ProjectileHits");
        CreateLayer("MeleeHits", "Layer_MeleeHits");
        CreateLayer("BeamConeHits", "Layer_BeamConeHits");
        CreateLayer("AoeGroundHits", "Layer_AoeGroundHits");
        CreateLayer("AoeBlastHits", "Layer_AoeBlastHits");
        CreateLayer("DotHits", "Layer_DotHits");
        CreateLayer("EnvironmentalHits", "Layer_EnvironmentalHits");
        CreateLayer("UnknownHits", "Layer_UnknownHits");
    }

    /// <summary>
    /// Needs a root. Reusing a key replaces both dictionary entries. Each new layer starts with the
    /// current overlay depth-test setting.
    /// </summary>
    void CreateLayer(string key, string name)
    {
        if (root == null)
            return;

        GameObject layerObject = new GameObject(name);
        layerObject.transform.SetParent(root.transform, false);

        LineGeometryRenderer geometry = new LineGeometryRenderer();
        geometry.BindRoot(layerObject);
        geometry.SetOverlayDepthTest(layerControls.OverlayDepthTest);

        layerRoots[key] = layerObject;
        layerGeometry[key] = geometry;
    }

    /// <summary>
    /// Unknown keys return null, so callers use ?. on the result.
    /// </summary>
    LineGeometryRenderer GetGeometry(string key)
    {
        LineGeometryRenderer geometry;
        if (layerGeometry.TryGetValue(key, out geometry))
            return geometry;

        return null;
    }
    /// <summary>
    /// Caches the last value applied, so unforced calls (every frame) touch the renderers only when
    /// the toggle actually changes.
    /// </summary>
    private void ApplyOverlayDepthTestState(bool force)
    {
        bool overlayDepthTest = layerControls.OverlayDepthTest;
        if (!force && overlayDepthTest == lastAppliedOverlayDepthTest)
            return;

        foreach (KeyValuePair<string, LineGeometryRenderer> item in layerGeometry)
        {
            if (item.Value != null)
                item.Value.SetOverlayDepthTest(overlayDepthTest);
        }

        lastAppliedOverlayDepthTest = overlayDepthTest;
    }

    /// <summary>
    /// Works out each layer's visibility from layerControls. Special keys are handled before the
    /// generic IsVisible check, and the finer-grained visibility passes run after the layer roots
    /// are set.
    /// </summary>
    void ApplyLayerVisibility()
    {
        ApplyOverlayDepthTestState(force: false);

        foreach (KeyValuePair<string, GameObject> item in layerRoots)
        {
            if (item.Value == null)
                continue;

            if (item.Key == "PlayerPath")
            {
                // In replay mode the player's own movement path should not linger after death.
                // Total context still shows the complete path as dashed context.
                item.Value.SetActive(layerControls.ShowFullContextPaths || layerControls.ShowPlayerPath);
                continue;
            }

            if (item.Key == "KillerPath")
            {
                // In replay mode, death % follows per-enemy replay dots and paths.
                // Total context still shows the complete normal killer midpoint path as dashed context.
                item.Value.SetActive(layerControls.ShowFullContextPaths || layerControls.ShowKillerPath);
                continue;
            }

            if (item.Key == "ProjectilePath")
            {
                // In replay mode, projectile / targeted-damage arrows follow active spawn objects.
                // Total context still shows the complete normal path as dashed context.
                item.Value.SetActive(layerControls.ShowFullContextPaths || layerControls.ShowProjectilePath);
                continue;
            }

            if (item.Key == "EnemyStatusMarkers")
            {
                // Final health/death colors are controlled separately for dead and alive sides.
                item.Value.SetActive(layerControls.ShowDeadEnemyMarkers || layerControls.ShowAliveEnemyMarkers);
                continue;
            }


            // The replay layer needs a ready timeline; without a cursor it would have nothing
            // meaningful to show.
            if (item.Key == "AttackEventReplay")
            {
                item.Value.SetActive(layerControls.ShowAttackEventReplay && replayTimeline.IsReady);
                continue;
            }

            // Hides the static melee, beam, AoE, DoT, environment and unknown hit layers while the
            // timeline-driven replay shows those hits instead.
            if (ShouldSuppressStaticAttackHitLayer(item.Key))
            {
                item.Value.SetActive(false);
                continue;
            }

            item.Value.SetActive(layerControls.IsVisible(item.Key));
        }

        ApplyFullContextPathVisibility();
        ApplyHitFilterVisibility();
        ApplyEnemyReplayGroupVisibility(attackerReplayStates, layerControls.ShouldShowAttackerReplayPaths && replayTimeline.IsReady);
        ApplyEnemyReplayGroupVisibility(sawOnlyReplayStates, layerControls.ShouldShowSawOnlyReplayPaths && replayTimeline.IsReady);
    }

    /// <summary>
    /// Suppresses a static layer only when all of these hold: full context is off, attack replay is
    /// on, the timeline is ready, and the layer is a non-projectile hit layer. If any one fails,
    /// the layer's own toggle decides.
    /// </summary>
    private bool ShouldSuppressStaticAttackHitLayer(string layerKey)
    {
        if (layerControls == null)
            return false;

        // When the user asks for total context, keep the full prebuilt hit geometry visible.
        if (layerControls.ShowFullContextPaths)
            return false;

        if (!layerControls.ShowAttackEventReplay)
            return false;

        // If the replay timeline is not available, fall back to the old static layer visibility.
        if (!replayTimeline.IsReady)
            return false;

        // In death-% replay mode, only hide non-projectile hit layers.
        return IsStaticNonProjectileHitLayer(layerKey);
    }

    /// <summary>
    /// ProjectileHits is left out on purpose by the switch, so projectile hits stay under their own
    /// toggle even during replay.
    /// </summary>
    private static bool IsStaticNonProjectileHitLayer(string layerKey)
    {
        switch (layerKey)
        {
            case "MeleeHits":
            case "BeamConeHits":
            case "AoeGroundHits":
            case "AoeBlastHits":
            case "DotHits":
            case "EnvironmentalHits":
            case "UnknownHits":
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The marker and the trail are shown only when the trail has at least two points. This keeps a
    /// marker from appearing at an enemy whose replay trail is still empty.
    /// </summary>
    private void ApplyEnemyReplayGroupVisibility(List<EnemyReplay3DState> states, bool visible)
    {
        if (states == null)
            return;

        for (int i = 0; i < states.Count; i++)
        {
            EnemyReplay3DState state = states[i];
            if (state == null)
                continue;

            bool trailVisible = visible && state.activeTrail != null && state.activeTrail.positionCount >= 2;
            bool markerVisible = visible && state.activeMarker != null && state.activeTrail != null && state.activeTrail.positionCount >= 2;

            if (state.activeTrail != null && state.activeTrail.gameObject != null)
                state.activeTrail.gameObject.SetActive(trailVisible);
            if (state.activeMarker != null)
                state.activeMarker.SetActive(markerVisible);
        }
    }

    private void ApplyFullContextPathVisibility()
    {
        bool showFullContext = layerControls.ShowFullContextPaths;

        ApplyMergedPlayerContextPath3D(showFullContext);
        ApplyMergedKillerContextPath3D(showFullContext);
        ApplyMergedEnemyContextPaths3D(showFullContext);
        GetGeometry("ProjectilePath")?.SetStaticContextVisible(showFullContext);
    }


    /// <summary>
    /// Has three outcomes. With full context off, the line is emptied and disabled. With full
    /// context on but no player path toggle or no ready timeline, the precomputed full path is
    /// shown. With both on, a trail is rebuilt each call from the cursor to the death time.
    /// </summary>
    private void ApplyMergedPlayerContextPath3D(bool showFullContext)
    {
        if (playerContextPath3D == null)
            return;

        bool useMergedReplayPath = showFullContext && layerControls.ShowPlayerPath && replayTimeline != null && replayTimeline.IsReady;

        if (!showFullContext)
        {
            SetContextLine3D(playerContextPath3D, null);
        }
        else if (!useMergedReplayPath)
        {
            SetContextLine3D(playerContextPath3D, playerContextFullPath3D);
        }
        else
        {
            List<Vector3> pts = DeathVizReplaySampleResolver.BuildPlayerWorldTrailFromTime(
                telemetry,
                replayTimeline.CursorTime,
                replayTimeline.DeathTime,
                DeathVizProjectilePathResolver.PlayerPathVerticalOffset);
            SetContextLine3D(playerContextPath3D, pts);
        }
    }

    /// <summary>
    /// Needs the killer's id to sample its track, and returns early without touching the line when
    /// there is none.
    /// </summary>
    private void ApplyMergedKillerContextPath3D(bool showFullContext)
    {
        if (killerContextPath3D == null || telemetry == null || telemetry.death == null || telemetry.death.killer == null)
        {
            return;
        }

        string killerId = telemetry.death.killer.id;
        if (string.IsNullOrEmpty(killerId))
            return;

        bool useMergedReplayPath = showFullContext && layerControls.ShowKillerPath && replayTimeline != null && replayTimeline.IsReady;

        if (!showFullContext)
        {
            SetContextLine3D(killerContextPath3D, null);
        }
        else if (!useMergedReplayPath)
        {
            SetContextLine3D(killerContextPath3D, killerContextFullPath3D);
        }
        else
        {
            List<Vector3> pts = DeathVizReplaySampleResolver.BuildEnemyWorldTrailFromTime(
                telemetry,
                killerId,
                replayTimeline.CursorTime,
                replayTimeline.DeathTime,
                DeathVizProjectilePathResolver.EnemyPathVerticalOffset);
            SetContextLine3D(killerContextPath3D, pts);
        }
    }

    /// <summary>
    /// Applies the same three-way rule as the player path to each enemy context line. The base
    /// toggle decides whether the line shows at all, and the replay toggle swaps in the
    /// cursor-to-death trail.
    /// </summary>
    private void ApplyMergedEnemyContextPaths3D(bool showFullContext)
    {
        for (int i = 0; i < enemyContextPathStates.Count; i++)
        {
            EnemyContextPath3DState state = enemyContextPathStates[i];
            if (state == null || state.line == null)
                continue;

            // Any layer key other than AttackerMovementPaths is treated as the saw-only group.
            bool attackerGroup = state.layerKey == "AttackerMovementPaths";
            bool baseEnabled = attackerGroup ? layerControls.ShouldShowAttackerContextPaths : layerControls.ShouldShowSawOnlyContextPaths;
            bool overlayEnabled = attackerGroup ? layerControls.ShouldShowAttackerReplayPaths : layerControls.ShouldShowSawOnlyReplayPaths;
            bool useMergedReplayPath = baseEnabled && overlayEnabled && replayTimeline != null && replayTimeline.IsReady;

            if (!baseEnabled)
            {
                SetContextLine3D(state.line, null);
            }
            else if (!useMergedReplayPath)
            {
                SetContextLine3D(state.line, state.fullPoints);
            }
            else
            {
                List<Vector3> pts = DeathVizReplaySampleResolver.BuildEnemyWorldTrailFromTime(
                    telemetry,
                    state.enemyId,
                    replayTimeline.CursorTime,
                    replayTimeline.DeathTime,
                    DeathVizProjectilePathResolver.EnemyPathVerticalOffset);
                SetContextLine3D(state.line, pts);
            }
        }
    }

    /// <summary>
    /// Fewer than two points disables the line and clears its tooltip path, so an empty line can be
    /// neither seen nor hovered.
    /// </summary>
    private void SetContextLine3D(LineRenderer line, List<Vector3> points)
    {
        if (line == null)
            return;

        if (points == null || points.Count < 2)
        {
            line.positionCount = 0;
            line.enabled = false;
            UpdatePathTooltipForLine3D(line, null);
            return;
        }

        line.enabled = true;
        line.positionCount = points.Count;
        line.SetPositions(points.ToArray());
        UpdatePathTooltipForLine3D(line, points);
    }

    /// <summary>
    /// Keeps every hover tooltip tied to this line in step with its new geometry. Each one gets its
    /// own copy of the points, so later changes to the caller's list do not reach it, and it is
    /// anchored at the new end point. On clear, worldPos keeps its old value.
    /// </summary>
    private void UpdatePathTooltipForLine3D(LineRenderer line, List<Vector3> points)
    {
        if (line == null)
            return;

        for (int i = 0; i < hoverTooltips.Count; i++)
        {
            HoverTooltipItem tooltip = hoverTooltips[i];
            if (tooltip == null || tooltip.sourceLine != line)
                continue;

            if (points == null || points.Count < 2)
            {
                tooltip.pathPoints = null;
            }
            else
            {
                tooltip.pathPoints = new List<Vector3>(points);
                tooltip.worldPos = points[points.Count - 1];
            }
        }
    }

    /// <summary>
    /// Checks only that the array holds three components; the values themselves are not checked.
    /// </summary>
    private bool HasValidVec3(float[] value)
    {
        return value != null && value.Length >= 3;
    }

    /// <summary>
    /// Decides visibility separately for each projectile's spawn, path and hit objects.
    /// </summary>
    void ApplyHitFilterVisibility()
    {
        if (telemetry == null)
            return;

        for (int i = 0; i < projectileVizObjects.Count; i++)
        {
            ProjectileVizObject item = projectileVizObjects[i];
            if (item == null || item.track == null)
                continue;

            bool visibleForFilter = DeathVizProjectileFilter.ShouldShow(
                telemetry,
                item.id,
                item.track,
                layerControls.HitFilter);

            // Killing projectiles count as visible under the killing-only rule, so a fatal
            // projectile's spawn and path can show even when its normal spawn rule says no.
            bool killingOnlyVisible = item.track != null &&
                (item.track.is_killing_projectile ||
                 DeathVizProjectileFilter.ShouldShow(telemetry, item.id, item.track, DeathVizHitFilterMode.KillingOnly));
            bool hasPathObject = item.pathObject != null || DeathVizProjectileFilter.HasVisiblePath(item.track) || killingOnlyVisible;

            bool spawnVisibleAtCursor =
                replayTimeline != null &&
                replayTimeline.IsReady &&
                DeathVizProjectileReplayResolver.IsProjectileSpawnVisibleAtTime(item.track, replayTimeline.CursorTime);

            // A spawn needs its toggle, the current hit filter, and a cursor inside its visible
            // time window. It also needs its spawn rule to pass, or the projectile must be a
            // killing one.
            bool showSpawn =
                layerControls.ShowProjectileSpawn &&
                visibleForFilter &&
                spawnVisibleAtCursor &&
                (DeathVizProjectileFilter.ShouldShowSpawn(telemetry, item.id, item.track, layerControls.HitFilter) || killingOnlyVisible);

            // Projectile paths appear only in full-context mode; during replay, the moving spawn
            // objects stand in for them.
            bool showPath =
                layerControls.ShowFullContextPaths &&
                visibleForFilter &&
                hasPathObject;

            bool showHit =
                layerControls.ShowProjectileHits &&
                visibleForFilter;

            if (item.spawnObject != null)
                item.spawnObject.SetActive(showSpawn);

            if (item.pathObject != null)
                item.pathObject.SetActive(showPath);

            if (item.hitObject != null)
                item.hitObject.SetActive(showHit);
        }
    }
}
