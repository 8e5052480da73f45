/*
 * Builds and animates the attack-event replay layer of a 3D death visualization. For each damage
 * event inside the replay window it creates a state holding hidden Unity objects: an attacker
 * line, pre-allocated shape lines and a marker style chosen by hit kind. Each update then shows,
 * moves, scales and tints those objects from the replay cursor, or hides them.
 * CreateAttackReplay3DObjects fills attackReplay3DStates once the replay timeline is ready, and
 * UpdateAttackReplay3D and CollectAttackReplay3DHoverTargets read that same list. Damage-over-time
 * ticks are folded into one state per group, and that state shows the latest tick the cursor has
 * reached.
 */
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

#nullable enable

/// <summary>
/// DeathViz 3D telemetry geometry renderer.
/// </summary>
public partial class TelemetryGeometryRenderer
{
    private UnityEngine.GameObject root;
    /// <summary>
    /// Source of the events the replay is built from. While it is null,
    /// ShouldCreateAttackReplay3DState rejects every event, so no states are created.
    /// </summary>
    private RunTelemetry? telemetry;
    /// <summary>
    /// Passed to hit-kind resolution and to the hover label formatters, so it affects both which
    /// geometry a hit gets and what its tooltip says.
    /// </summary>
    private DeathAttackRegistryMatch? registryMatch;
    private VizInputController? input;
    /// <summary>
    /// Used when grouping damage-over-time ticks at creation. CollectAttackReplay3DHoverTargets
    /// takes a parameter of the same name, which hides this field inside that method.
    /// </summary>
    private RegistryService? registryService;
    private UnityEngine.LineRenderer? playerContextPath3D;
    private UnityEngine.LineRenderer? killerContextPath3D;
    private UnityEngine.GameObject? tmpLabelRoot;
    private UnityEngine.Canvas? tmpLabelCanvas;
    private TmpScreenLabelEntry? tmpHoverTooltipLabel;
    private UnityEngine.GameObject? tmpHoverTooltipBackgroundRoot;
    private UnityEngine.RectTransform? tmpHoverTooltipBackgroundRect;
    private UnityEngine.UI.Image? tmpHoverTooltipBackgroundImage;
    private UnityEngine.LineRenderer? playerActiveTrail3D;
    private UnityEngine.LineRenderer? killerActiveTrail3D;
    private UnityEngine.GameObject? playerActiveMarker3D;
    private UnityEngine.GameObject? killerActiveMarker3D;
    /// <summary>
    /// Lead time in seconds before a hit during which its replay is already active and its pulse
    /// rises from 0 to 1. The same value also lifts area centers 0.10 units above the victim
    /// position.
    /// </summary>
    private const float AttackReplay3DPulsePreSeconds = 0.10f;
    /// <summary>
    /// Tail time in seconds over which a hit's pulse fades from 1 back to 0. The same value also
    /// lifts point markers 0.55 units above the victim position.
    /// </summary>
    private const float AttackReplay3DPulsePostSeconds = 0.55f;
    private const float OneSampleProjectileReplay3DPostHitSeconds = 0.35f;

    // ------------------------------------------------------------
    // Attack Event Replay 3D
    // ------------------------------------------------------------

    private void CreateAttackReplay3DObjects()
    {
        // The list is emptied before any early return, so a rebuild that bails out leaves no
        // states from an earlier build behind.
        attackReplay3DStates.Clear();

        if (telemetry == null || telemetry.events == null || replayTimeline == null || !replayTimeline.IsReady)
        {
            return;
        }

        // Every replay object is created through the "AttackEventReplay" geometry renderer.
        // Without that renderer no states are built at all.
        LineGeometryRenderer? attackLine = GetGeometry("AttackEventReplay");

        if (attackLine == null)
        {
            return;
        }

        // Maps event index to its damage-over-time group. It is built with the same filter
        // predicate and hit-kind resolver as the loop below, so grouping sees exactly the events
        // that can get a state.
        Dictionary<int, DeathVizDotReplayGroup> dotGroupLookup = DeathVizDotReplayPolicy.BuildGroupLookup(
            telemetry,
            registryService,
            ShouldCreateAttackReplay3DState,
            ResolveAttackReplay3DHitKind);

        for (int eventIndex = 0; eventIndex < telemetry.events.Count; eventIndex++)
        {
            TelemetryEvent? evt = telemetry.events[eventIndex];

            if (!ShouldCreateAttackReplay3DState(evt, eventIndex))
            {
                continue;
            }

            // The raw kind is kept for hit color and marker scale. The normalized kind is stored
            // on the state, and the rendered kind picks which geometry branch runs.
            string rawHitKind = ResolveAttackReplay3DHitKind(evt);
            string hitKind = DeathVizHitPolicy.NormalizeHitKind(rawHitKind);
            string renderHitKind = GetRenderedHitKind3D(hitKind);

            DeathVizDotReplayGroup? dotGroup = null;
            dotGroupLookup.TryGetValue(eventIndex, out dotGroup);
            // Only the tick at stack index 0 of a group gets a state, and later ticks are shown
            // through it. For example, grouped ticks at events 12, 15 and 19 produce one state at
            // event 12.
            if (dotGroup != null && dotGroup.GetStackIndex(eventIndex) != 0)
            {
                continue;
            }

            // The color is fixed here for ordinary hits. Group states recompute it each update
            // from whichever tick is on display.
            Color color = DeathVizHitPolicy.GetHitColor(
                evt,
                rawHitKind,
                telemetry,
                DeathViz3DStyle.LethalAttackColor,
                DeathViz3DStyle.NormalAttackColor,
                DeathViz3DStyle.EnvironmentHitColor);

            AttackReplay3DState state = new AttackReplay3DState
            {
                index = eventIndex,
                evt = evt,
                hitKind = hitKind,
                dotGroup = dotGroup,
                color = color
            };

            // The attacker line is created for every state whatever its kind.
            // UpdateAttackReplay3DLine hides it for kinds that draw no attacker line.
            state.pulseLine = attackLine.CreateDynamicLine(
                $"AttackReplayLine_{eventIndex}",
                GetAttackReplay3DLineWidth(renderHitKind, evt.is_killing_blow),
                color);

            // Shape lines are pre-allocated to the count the rendered kind needs.
            // AddAttackReplay3DLine drops any segment beyond the lines that exist.
            int shapeLineCount = GetAttackReplay3DShapeLineCount(renderHitKind);
            for (int shapeLineIndex = 0; shapeLineIndex < shapeLineCount; shapeLineIndex++)
            {
                LineRenderer? shapeLine = attackLine.CreateDynamicLine(
                    $"AttackReplayShape_{eventIndex}_{shapeLineIndex}",
                    GetAttackReplay3DShapeLineWidth(renderHitKind, evt.is_killing_blow),
                    color);

                // Failed creations are skipped, so pulseShapeLines can end up shorter than
                // shapeLineCount.
                if (shapeLine == null)
                {
                    continue;
                }

                shapeLine.positionCount = 0;
                SetAttackReplay3DLineVisible(shapeLine, false);
                state.pulseShapeLines.Add(shapeLine);
            }

            // If the victim position is unknown, these stay at the origin. Update moves the
            // objects before they are ever shown, so that does not matter there.
            Vector3 predictedPos = Vector3.zero;
            Vector3 persistentAreaCenter = Vector3.zero;
            Vector3 rawVictimPos;

            if (TryGetAttackReplay3DVictimPosition(evt, out rawVictimPos))
            {
                // These offsets match the ones UpdateAttackReplay3D applies, so objects are
                // created where their first visible frame will place them.
                predictedPos = rawVictimPos + Vector3.up * AttackReplay3DPulsePostSeconds;
                persistentAreaCenter = GetPersistentAreaCenter3D(evt, rawVictimPos) + Vector3.up * AttackReplay3DPulsePreSeconds;
            }

            // At most one marker branch runs per rendered kind. A kind that matches none of the
            // branches and is not accepted as a primitive marker gets only lines.
            if (renderHitKind == "aoe_blast")
            {
                float blastRadius = GetAttackReplay3DBlastRadius(evt);
                // The blast may be centered away from the lifted victim point. The victim point is
                // passed as the fallback center.
                predictedPos = GetAttackReplay3DBlastCenter(evt, predictedPos);
                state.pulseBlastSphere = attackLine.CreateTranslucentSphereMarker(
                    $"AttackReplayAoeBlastSphere_{eventIndex}",
                    predictedPos,
                    blastRadius,
                    color,
                    DeathViz3DStyle.AoeBlastSphereReplayMaxAlpha);

                if (state.pulseBlastSphere != null)
                {
                    // The creation scale is recorded before hiding, so every update can reset the
                    // sphere to it instead of compounding scales.
                    state.blastSphereBaseScale = state.pulseBlastSphere.transform.localScale;
                    state.pulseBlastSphere.SetActive(false);
                }
            }
            else if (renderHitKind == "aoe_ground")
            {
                // At least one cone is made even when the style count is zero or negative. Cone 0
                // sits at the center and the others lie on a circle around it.
                int coneCount = Mathf.Max(1, DeathViz3DStyle.GroundAoeConeCount);
                float ringRadius = GetAttackReplay3DRingRadius(renderHitKind, evt.is_killing_blow);
                float placementRadius = ringRadius * DeathViz3DStyle.GroundAoeConePlacementRadiusMultiplier;
                float coneHeight = DeathViz3DStyle.GroundAoeConeLength;
                float coneRadius = DeathViz3DStyle.GroundAoeConeRadius;

                for (int coneIndex = 0; coneIndex < coneCount; coneIndex++)
                {
                    Vector3 conePos = predictedPos + GetGroundAoeReplay3DConeOffset(coneIndex, coneCount, placementRadius);
                    // The cone is lifted by its own length above the ring point, matching the
                    // placement in UpdateAttackReplay3DGroundCones.
                    Vector3 coneCenterPos = conePos + Vector3.up * coneHeight;
                    GameObject? cone = attackLine.CreateConeMarker(
                        $"AttackReplayGroundCone_{eventIndex}_{coneIndex}",
                        coneCenterPos,
                        Vector3.up,
                        coneHeight,
                        coneRadius,
                        color
                    );

                    if (cone == null)
                    {
                        continue;
                    }

                    // The cone list and its base-scale list are appended together, only for
                    // non-null cones, so the same index refers to the same cone in both.
                    state.pulseGroundCones.Add(cone);
                    state.pulseGroundConeBaseScales.Add(cone.transform.localScale);
                    cone.SetActive(false);
                }
            }
            else if (renderHitKind == "persistent_area")
            {
                float areaRadius = GetPersistentAreaRadius3D(evt);
                state.pulseMarker = attackLine.CreatePersistentAreaCylinderMarker(
                    $"AttackReplayPersistentAreaCylinder_{eventIndex}",
                    persistentAreaCenter,
                    areaRadius,
                    DeathViz3DStyle.PersistentAreaWallHeight,
                    color,
                    DeathViz3DStyle.PersistentAreaReplayMaxAlpha
                );
            }
            else if (renderHitKind == "melee")
            {
                state.pulseMarker = attackLine.CreateCubeMarker(
                    $"AttackReplayMarker_{eventIndex}",
                    predictedPos,
                    evt.is_killing_blow ? DeathViz3DStyle.KillingMeleeHitCubeScale : DeathViz3DStyle.MeleeHitCubeScale,
                    color
                );
            }
            else if (renderHitKind == "dot")
            {
                // Enough spheres are allocated for the larger of the two stack counts, so one
                // state can show either lethal or non-lethal ticks. For example, counts of 3 and 5
                // give 5 spheres, and a non-lethal tick shows the first 3.
                int dotMarkerCount = Mathf.Max(DeathViz3DStyle.DotStackCount, DeathViz3DStyle.KillingDotStackCount);
                for (int dotMarkerIndex = 0; dotMarkerIndex < dotMarkerCount; dotMarkerIndex++)
                {
                    GameObject? dotMarker = attackLine.CreateMarker(
                        $"AttackReplayDotMarker_{eventIndex}_{dotMarkerIndex}",
                        predictedPos + GetAttackReplay3DDotStackOffset(dotMarkerIndex),
                        DeathViz3DStyle.DotStackSphereScale,
                        color);

                    if (dotMarker == null)
                    {
                        continue;
                    }

                    state.pulseDotMarkers.Add(dotMarker);
                    state.pulseDotMarkerBaseScales.Add(dotMarker.transform.localScale);
                    dotMarker.SetActive(false);
                }
            }
            else if (renderHitKind == "environment")
            {
                // Environment and unknown hits get dedicated shapes. The generic primitive branch
                // only runs for kinds that AttackReplay3DUsesPrimitiveMarker accepts.
                float markerScale = GetAttackReplay3DMarkerScale(rawHitKind, evt.is_killing_blow);
                state.pulseMarker = attackLine.CreateOctahedronMarker(
                    $"AttackReplayEnvironmentOctahedron_{eventIndex}",
                    predictedPos,
                    markerScale,
                    color
                );
            }
            else if (renderHitKind == "unknown")
            {
                float tetraScale = GetAttackReplay3DMarkerScale(rawHitKind, evt.is_killing_blow);
                state.pulseMarker = attackLine.CreateTetrahedronMarker(
                    $"AttackReplayUnknownTetrahedron_{eventIndex}",
                    predictedPos,
                    tetraScale,
                    color
                );
            }
            else if (AttackReplay3DUsesPrimitiveMarker(renderHitKind))
            {
                float markerScale = GetAttackReplay3DMarkerScale(rawHitKind, evt.is_killing_blow);
                state.pulseMarker = attackLine.CreateMarker(
                    $"AttackReplayMarker_{eventIndex}",
                    predictedPos,
                    markerScale,
                    color
                );
            }

            // All single-marker kinds share this step: record the base scale for pulsing, then
            // start hidden.
            if (state.pulseMarker != null)
            {
                state.markerBaseScale = state.pulseMarker.transform.localScale;
                state.pulseMarker.SetActive(false);
            }

            if (state.pulseLine != null)
            {
                state.pulseLine.positionCount = 0;
                SetAttackReplay3DLineVisible(state.pulseLine, false);
            }

            // Leaves every shape line empty and hidden until the first active update.
            HideAttackReplay3DShapeLines(state);
            attackReplay3DStates.Add(state);
        }
    }

    /// <summary>
    /// Only empties the state list. The objects created for the states are not touched here.
    /// </summary>
    private void ClearAttackReplay3DObjects()
    {
        attackReplay3DStates.Clear();
    }

    /// <summary>
    /// The checks run in order: null, event type, render policy, the current hit filter,
    /// standalone-impact suppression, then the timeline window. The same predicate decides
    /// damage-over-time grouping.
    /// </summary>
    private bool ShouldCreateAttackReplay3DState(TelemetryEvent? e, int eventIndex)
    {
        if (telemetry == null || e == null)
        {
            return false;
        }

        if (e.type != "damage_taken")
        {
            return false;
        }

        if (!DeathVizHitPolicy.ShouldRenderDamageEvent(telemetry, e, eventIndex))
        {
            return false;
        }

        if (!DeathVizHitPolicy.ShouldShowDamageEventForHitFilter(telemetry, e, layerControls.HitFilter))
        {
            return false;
        }

        string rawHitKind = ResolveAttackReplay3DHitKind(e);
        if (DeathVizHitPolicy.ShouldSuppressStandaloneImpactGeometry(e, rawHitKind))
        {
            return false;
        }

        // Persistent AoE zones need to exist before the first damage tick so
        // the replay can show the zone waiting at the death-cycle start. They
        // are still hidden until after the death cycle begins and until their
        // first detected tick occurs.
        if (replayTimeline == null || !replayTimeline.IsReady)
        {
            return false;
        }

        // An event qualifies when it falls between the window start minus the 0.10 s lead and the
        // death time plus a 0.001 s tolerance. With a window start of 20.0 and a death time of
        // 25.0, events at 19.95 and 25.0005 qualify and an event at 19.85 does not.
        bool startsAtWindowStart = e.t >= replayTimeline.WindowStartTime - AttackReplay3DPulsePreSeconds;
        bool beforeDeath = e.t <= replayTimeline.DeathTime + 0.001f;
        return startsAtWindowStart && beforeDeath;
    }

    /// <summary>
    /// Both creation and filtering call this, so a hit's kind is resolved the same way at both
    /// places.
    /// </summary>
    private string ResolveAttackReplay3DHitKind(TelemetryEvent? e)
    {
        return DeathVizHitPolicy.NormalizeHitKind(
            DeathVizHitPolicy.ResolveHitKindForEvent(e, registryMatch, true));
    }

    private void UpdateAttackReplay3D(bool force)
    {
        // With no states, nothing is touched, including objects from states that were already
        // cleared.
        if (attackReplay3DStates == null || attackReplay3DStates.Count == 0)
        {
            return;
        }

        // When the layer is switched off or the timeline is not ready, every state is hidden
        // instead of keeping its last frame.
        bool enabled = layerControls.ShowAttackEventReplay && replayTimeline != null && replayTimeline.IsReady;

        for (int i = 0; i < attackReplay3DStates.Count; i++)
        {
            AttackReplay3DState state = attackReplay3DStates[i];

            if (state == null || state.evt == null)
            {
                continue;
            }

            if (!enabled || !IsAttackReplay3DStateActive(state))
            {
                HideAttackReplay3DState(state);
                continue;
            }

            // Group states follow the latest tick the cursor has reached, so their position, pulse
            // and color track successive ticks.
            TelemetryEvent? displayEvt = GetAttackReplay3DDisplayEvent(state);
            if (displayEvt == null)
            {
                HideAttackReplay3DState(state);
                continue;
            }

            Vector3 victimPos;
            if (!TryGetAttackReplay3DVictimPosition(displayEvt, out victimPos))
            {
                HideAttackReplay3DState(state);
                continue;
            }

            // The pulse comes from the display event, so each new damage-over-time tick flashes
            // again instead of fading once for the whole group.
            float pulse01 = GetAttackReplay3DPulse01(displayEvt);
            // Group color is recomputed for the displayed tick. It is written back to state.color
            // so hover tooltips match what is drawn.
            Color attackColor = state.dotGroup != null
                ? DeathVizHitPolicy.GetHitColor(
                    displayEvt,
                    "dot",
                    telemetry,
                    DeathViz3DStyle.LethalAttackColor,
                    DeathViz3DStyle.NormalAttackColor,
                    DeathViz3DStyle.EnvironmentHitColor)
                : state.color;
            if (state.dotGroup != null)
            {
                state.color = attackColor;
            }
            Color pulseColor = GetAttackReplay3DPulseColor(attackColor, displayEvt, pulse01);
            Vector3 markerPos = victimPos + Vector3.up * AttackReplay3DPulsePostSeconds;

            string renderHitKind = GetRenderedHitKind3D(state.hitKind);
            Vector3 persistentAreaCenter = renderHitKind == "persistent_area"
                ? GetPersistentAreaCenter3D(displayEvt, victimPos) + Vector3.up * AttackReplay3DPulsePreSeconds
                : victimPos + Vector3.up * AttackReplay3DPulsePreSeconds;
            // Persistent areas are centered on the area center, and every other kind on the lifted
            // marker point.
            Vector3 ringCenter = renderHitKind == "persistent_area" ? persistentAreaCenter : markerPos;

            // Each updater checks the hit kind itself and hides or skips the parts it does not
            // own, so calling all five for every state is safe to keep.
            UpdateAttackReplay3DMarker(state, ringCenter, pulseColor, pulse01);
            UpdateAttackReplay3DLine(state, ringCenter, pulseColor);
            UpdateAttackReplay3DShapeGeometry(state, ringCenter, persistentAreaCenter, pulseColor);
            UpdateAttackReplay3DGroundCones(state, persistentAreaCenter, pulseColor, pulse01);
            // The blast center comes from the state's own event, not the displayed tick.
            UpdateAttackReplay3DBlastSphere(state, GetAttackReplay3DBlastCenter(state.evt, markerPos), pulseColor, pulse01);
        }
    }

    /// <summary>
    /// A hit is active from 0.10 s before it until 0.55 s after it. A hit at t = 10 is shown while
    /// the cursor is between 9.90 and 10.55.
    /// </summary>
    private bool IsAttackReplay3DActive(TelemetryEvent? e)
    {
        if (e == null || replayTimeline == null || !replayTimeline.IsReady)
        {
            return false;
        }

        float cursor = replayTimeline.CursorTime;

        // During the death-cycle window the attack should appear dimly before
        // it happens and bright exactly at the telemetry hit timestamp.
        return cursor >= e.t - AttackReplay3DPulsePreSeconds && cursor <= e.t + AttackReplay3DPulsePostSeconds;
    }

    /// <summary>
    /// A group stays active from 0.10 s before its first tick until just past death, so it remains
    /// visible between ticks instead of blinking out.
    /// </summary>
    private bool IsAttackReplay3DStateActive(AttackReplay3DState state)
    {
        if (state == null || state.evt == null)
        {
            return false;
        }

        if (state.dotGroup == null)
        {
            return IsAttackReplay3DActive(state.evt);
        }

        if (replayTimeline == null || !replayTimeline.IsReady)
        {
            return false;
        }

        DeathVizDotReplayTick? first = state.dotGroup.GetFirstTick();
        if (first == null || first.evt == null)
        {
            return false;
        }

        float cursor = replayTimeline.CursorTime;
        return cursor >= first.evt.t - AttackReplay3DPulsePreSeconds && cursor <= replayTimeline.DeathTime + 0.001f;
    }

    /// <summary>
    /// Ordinary states always display their own event. Group states use the latest tick reached by
    /// the cursor, then the first tick, then the state's own event.
    /// </summary>
    private TelemetryEvent? GetAttackReplay3DDisplayEvent(AttackReplay3DState state)
    {
        if (state == null)
        {
            return null;
        }

        if (state.dotGroup == null || replayTimeline == null || !replayTimeline.IsReady)
        {
            return state.evt;
        }

        DeathVizDotReplayTick? visible = state.dotGroup.GetLatestVisibleTick(replayTimeline.CursorTime);
        if (visible != null && visible.evt != null)
        {
            return visible.evt;
        }

        DeathVizDotReplayTick? first = state.dotGroup.GetFirstTick();
        return first != null ? first.evt : state.evt;
    }

    /// <summary>
    /// The pulse rises 0 to 1 over the lead and falls 1 to 0 over the tail, peaking at the hit
    /// time. For a hit at t = 10, a cursor at 9.95 gives 0.5, 10.275 gives 0.5, and 10.55 or later
    /// gives 0.
    /// </summary>
    private float GetAttackReplay3DPulse01(TelemetryEvent? e)
    {
        if (e == null || replayTimeline == null || !replayTimeline.IsReady)
        {
            return 0f;
        }

        float cursor = replayTimeline.CursorTime;

        if (cursor < e.t)
        {
            return Mathf.Clamp01(Mathf.InverseLerp(e.t - AttackReplay3DPulsePreSeconds, e.t, cursor));
        }

        return 1f - Mathf.Clamp01(Mathf.InverseLerp(e.t, e.t + AttackReplay3DPulsePostSeconds, cursor));
    }

    /// <summary>
    /// Alpha runs from 0.18 up to 0.95 for a killing blow or 0.72 otherwise, keeping the base RGB.
    /// A non-lethal hit at pulse 0.5 gets 0.18 + 0.5 × 0.54 = 0.45.
    /// </summary>
    private Color GetAttackReplay3DPulseColor(Color baseColor, TelemetryEvent? e, float pulse01)
    {
        float maxAlpha = e != null && e.is_killing_blow ? 0.95f : 0.72f;
        float alpha = Mathf.Lerp(0.18f, maxAlpha, Mathf.Clamp01(pulse01));
        return new Color(baseColor.r, baseColor.g, baseColor.b, alpha);
    }

    private void UpdateAttackReplay3DMarker(AttackReplay3DState? state, Vector3 markerPos, Color pulseColor, float pulse01)
    {
        if (state == null)
        {
            return;
        }

        // Damage-over-time stacks take over from the single marker whenever their spheres exist.
        if (DeathVizHitPolicy.NormalizeHitKind(state.hitKind) == "dot" &&
            state.pulseDotMarkers != null &&
            state.pulseDotMarkers.Count > 0)
        {
            UpdateAttackReplay3DDotMarkers(state, markerPos, pulseColor, pulse01);
            return;
        }

        if (state.pulseMarker == null)
        {
            return;
        }

        state.pulseMarker.SetActive(true);
        state.pulseMarker.transform.position = markerPos;

        bool isZone = GetRenderedHitKind3D(state.hitKind) == "persistent_area";
        // Zones keep their base scale. Other markers swell from 0.85× to 1.25×, so a pulse of 0.5
        // gives 1.05×.
        state.pulseMarker.transform.localScale = isZone
            ? state.markerBaseScale
            : state.markerBaseScale * Mathf.Lerp(0.85f, 1.25f, pulse01);

        if (isZone)
        {
            // This is a filled, non-telegraphed zone. Give it the existing
            // persistent-area transparency range instead of reusing the
            // brighter point/readout marker alpha.
            float areaAlpha = Mathf.Lerp(
                DeathViz3DStyle.PersistentAreaReplayMinAlpha,
                DeathViz3DStyle.PersistentAreaReplayMaxAlpha,
                Mathf.Clamp01(pulse01));
            ApplyAttackReplay3DObjectColor(
                state.pulseMarker,
                new Color(pulseColor.r, pulseColor.g, pulseColor.b, areaAlpha));
        }
        else
        {
            ApplyAttackReplay3DObjectColor(state.pulseMarker, pulseColor);
        }
    }



    /// <summary>
    /// The displayed tick's killing flag picks how many spheres show and how large they are. All
    /// spheres were created at the non-lethal size, so the lethal size is applied as a ratio: sizes
    /// of 0.3 and 0.2 give 1.5×, times the pulse scale.
    /// </summary>
    private void UpdateAttackReplay3DDotMarkers(AttackReplay3DState state, Vector3 markerPos, Color pulseColor, float pulse01)
    {
        if (state == null || state.pulseDotMarkers == null)
        {
            return;
        }

        TelemetryEvent? displayEvt = GetAttackReplay3DDisplayEvent(state);
        bool killingBlow = displayEvt != null && displayEvt.is_killing_blow;
        int visibleCount = killingBlow
            ? DeathViz3DStyle.KillingDotStackCount
            : DeathViz3DStyle.DotStackCount;
        float dotSize = killingBlow
            ? DeathViz3DStyle.KillingDotStackSphereScale
            : DeathViz3DStyle.DotStackSphereScale;
        float dotScaleMultiplier = dotSize / DeathViz3DStyle.DotStackSphereScale;
        float pulseScale = Mathf.Lerp(0.85f, 1.25f, pulse01);

        for (int i = 0; i < state.pulseDotMarkers.Count; i++)
        {
            GameObject? dotMarker = state.pulseDotMarkers[i];
            if (dotMarker == null)
            {
                continue;
            }

            // Spheres beyond the visible count are hidden each frame, which covers the switch
            // between lethal and non-lethal ticks.
            if (displayEvt == null || i >= visibleCount)
            {
                dotMarker.SetActive(false);
                continue;
            }

            dotMarker.SetActive(true);
            dotMarker.transform.position = markerPos + GetAttackReplay3DDotStackOffset(i);
            // The scale recorded at creation is preferred. The current scale is used only when no
            // recorded scale exists for this index.
            Vector3 baseScale = state.pulseDotMarkerBaseScales != null && i < state.pulseDotMarkerBaseScales.Count
                ? state.pulseDotMarkerBaseScales[i]
                : dotMarker.transform.localScale;
            dotMarker.transform.localScale = baseScale * dotScaleMultiplier * pulseScale;
            ApplyAttackReplay3DObjectColor(dotMarker, pulseColor);
        }
    }

    /// <summary>
    /// Spheres alternate sides and step upward one spacing per index. Index 0 sits at (−side, 0), 1
    /// at (+side, spacing), and 2 at (−side, 2 × spacing).
    /// </summary>
    private Vector3 GetAttackReplay3DDotStackOffset(int index)
    {
        float side = (index % 2 == 0) ? -DeathViz3DStyle.DotStackSideOffset : DeathViz3DStyle.DotStackSideOffset;
        return new Vector3(side, DeathViz3DStyle.DotStackVerticalSpacing * index, 0f);
    }

    private void HideAttackReplay3DDotMarkers(AttackReplay3DState? state)
    {
        if (state == null || state.pulseDotMarkers == null)
        {
            return;
        }

        for (int i = 0; i < state.pulseDotMarkers.Count; i++)
        {
            GameObject? dotMarker = state.pulseDotMarkers[i];
            if (dotMarker != null)
            {
                dotMarker.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Draws a two-point line from 0.65 units above the attacker to the hit point. It is emptied
    /// and hidden when the kind draws no attacker line or the attacker position is unknown.
    /// </summary>
    private void UpdateAttackReplay3DLine(AttackReplay3DState? state, Vector3 markerPos, Color pulseColor)
    {
        if (state == null || state.pulseLine == null)
        {
            return;
        }

        if (!AttackReplay3DUsesAttackerLine(GetRenderedHitKind3D(state.hitKind)) || !TryGetAttackReplay3DAttackerPosition(state.evt, out Vector3 attackerPos))
        {
            state.pulseLine.positionCount = 0;
            SetAttackReplay3DLineVisible(state.pulseLine, false);
            return;
        }

        Vector3 lineStart = attackerPos + Vector3.up * 0.65f;
        SetAttackReplay3DLineVisible(state.pulseLine, true);

        // Visibility and color are set before positions. If the geometry renderer is missing, the
        // line is shown with whatever positions it already had.
        ApplyAttackReplay3DLineColor(state.pulseLine, pulseColor);

        LineGeometryRenderer? attackLine = GetGeometry("AttackEventReplay");
        if (attackLine == null)
        {
            return;
        }

        attackLine.SetLinePositions(state.pulseLine, new List<Vector3>
        {
            lineStart,
            markerPos
        });
    }

    /// <summary>
    /// lineIndex counts the shape lines used this frame, and every line after the last used one is
    /// hidden afterwards. UpdateAttackReplay3D passes the hit's ring center as markerPos and the
    /// persistent-area center as ringCenter.
    /// </summary>
    private void UpdateAttackReplay3DShapeGeometry(
        AttackReplay3DState state,
        Vector3 markerPos,
        Vector3 ringCenter,
        Color pulseColor)
    {
        if (state == null)
        {
            return;
        }

        string hitKind = GetRenderedHitKind3D(state.hitKind);
        int lineIndex = 0;

        switch (hitKind)
        {
            case "beam_or_cone":
            case "hitscan":
            {
                // The crosshair is three axis-aligned segments, each twice this radius long,
                // crossing at markerPos. It uses three shape lines.
                float half = DeathViz3DStyle.BeamConeCrosshairRadius;
                AddAttackReplay3DSegment(state, ref lineIndex, markerPos + Vector3.left * half, markerPos + Vector3.right * half, pulseColor);
                AddAttackReplay3DSegment(state, ref lineIndex, markerPos + Vector3.down * half, markerPos + Vector3.up * half, pulseColor);
                AddAttackReplay3DSegment(state, ref lineIndex, markerPos + Vector3.back * half, markerPos + Vector3.forward * half, pulseColor);
                break;
            }

            case "aoe_ground":
            {
                // A ground AoE ring uses one shape line, with its radius taken from the kind and
                // the killing flag.
                float radius = GetAttackReplay3DRingRadius(hitKind, state.evt != null && state.evt.is_killing_blow);
                AddAttackReplay3DLine(state, ref lineIndex, BuildAttackReplay3DRingPoints(ringCenter, radius), pulseColor);
                break;
            }

            case "persistent_area":
            {
                float areaRadius = GetPersistentAreaRadius3D(state.evt);
                AddAttackReplay3DLine(state, ref lineIndex, BuildAttackReplay3DRingPoints(ringCenter, areaRadius), pulseColor);
                break;
            }

            // Other kinds draw no shapes, so all shape lines are hidden and the unused-line pass
            // is skipped.
            default:
                HideAttackReplay3DShapeLines(state);
                return;
        }

        HideUnusedAttackReplay3DShapeLines(state, lineIndex);
    }


    private void UpdateAttackReplay3DGroundCones(
        AttackReplay3DState state,
        Vector3 ringCenter,
        Color pulseColor,
        float pulse01)
    {
        // Non-ground kinds get their cones hidden. A null state goes through the hide helper,
        // which ignores it.
        if (state == null || GetRenderedHitKind3D(state.hitKind) != "aoe_ground")
        {
            HideAttackReplay3DGroundCones(state);
            return;
        }

        if (state.pulseGroundCones == null || state.pulseGroundCones.Count == 0)
        {
            return;
        }

        float ringRadius = GetAttackReplay3DRingRadius(GetRenderedHitKind3D(state.hitKind), state.evt != null && state.evt.is_killing_blow);
        float placementRadius = ringRadius * DeathViz3DStyle.GroundAoeConePlacementRadiusMultiplier;
        float coneHeight = DeathViz3DStyle.GroundAoeConeLength;
        // Cones swell from 0.85× to 1.18× with the pulse, less than point markers.
        float coneScalePulse = Mathf.Lerp(0.85f, 1.18f, pulse01);

        for (int i = 0; i < state.pulseGroundCones.Count; i++)
        {
            GameObject? cone = state.pulseGroundCones[i];
            if (cone == null)
            {
                continue;
            }

            // Offsets use the live cone count, so the layout still holds when some cones failed to
            // be created.
            Vector3 coneOffset = GetGroundAoeReplay3DConeOffset(i, state.pulseGroundCones.Count, placementRadius);
            Vector3 conePos = ringCenter + coneOffset;
            Vector3 coneCenterPos = conePos + Vector3.up * coneHeight;

            cone.SetActive(true);
            cone.transform.position = coneCenterPos;
            // Points each cone's forward axis straight up, with right as its up reference.
            cone.transform.rotation = Quaternion.LookRotation(Vector3.up, Vector3.right);

            Vector3 baseScale = state.pulseGroundConeBaseScales != null && i < state.pulseGroundConeBaseScales.Count
                ? state.pulseGroundConeBaseScales[i]
                : Vector3.one;
            cone.transform.localScale = baseScale * coneScalePulse;
            ApplyAttackReplay3DObjectColor(cone, pulseColor);
        }
    }



    /// <summary>
    /// Cone 0, or a lone cone, sits at the center. The rest are evenly spaced on a circle divided
    /// coneCount − 1 ways, with the radius held to at least 0.05. With 5 cones and radius 2, cones
    /// 1 to 4 sit at (2,0,0), (0,0,2), (−2,0,0) and (0,0,−2).
    /// </summary>
    private Vector3 GetGroundAoeReplay3DConeOffset(int coneIndex, int coneCount, float placementRadius)
    {
        coneCount = Mathf.Max(1, coneCount);
        placementRadius = Mathf.Max(0.05f, placementRadius);

        if (coneIndex <= 0 || coneCount == 1)
        {
            return Vector3.zero;
        }

        int ringCount = Mathf.Max(1, coneCount - 1);
        int ringIndex = coneIndex - 1;
        float angle = Mathf.PI * 2f * ringIndex / ringCount;

        return new Vector3(
            Mathf.Cos(angle) * placementRadius,
            0f,
            Mathf.Sin(angle) * placementRadius);
    }

    private void HideAttackReplay3DGroundCones(AttackReplay3DState? state)
    {
        if (state == null || state.pulseGroundCones == null)
        {
            return;
        }

        for (int i = 0; i < state.pulseGroundCones.Count; i++)
        {
            GameObject? cone = state.pulseGroundCones[i];
            if (cone != null)
            {
                cone.SetActive(false);
            }
        }
    }


    /// <summary>
    /// Each frame the sphere is reset to its creation scale, so it does not pulse in size. Its
    /// alpha uses its own min–max range driven by the pulse.
    /// </summary>
    private void UpdateAttackReplay3DBlastSphere(AttackReplay3DState? state, Vector3 markerPos, Color pulseColor, float pulse01)
    {
        if (state == null || state.pulseBlastSphere == null)
        {
            return;
        }

        if (GetRenderedHitKind3D(state.hitKind) != "aoe_blast")
        {
            state.pulseBlastSphere.SetActive(false);
            return;
        }

        state.pulseBlastSphere.SetActive(true);
        state.pulseBlastSphere.transform.position = markerPos;
        state.pulseBlastSphere.transform.localScale = state.blastSphereBaseScale;

        // The blast sphere is the main AoE-blast cue, so it inherits the
        // pulse-color lifecycle instead of keeping a separate render method.
        // This keeps one implementation: pulseColor already expresses faint
        // before impact, bright at impact, and fade. The lower alpha ceiling
        // here is intentional because the filled sphere is larger than the
        // other replay markers and should not dominate the area.
        float sphereAlpha = Mathf.Lerp(DeathViz3DStyle.AoeBlastSphereReplayMinAlpha, DeathViz3DStyle.AoeBlastSphereReplayMaxAlpha, Mathf.Clamp01(pulse01));
        ApplyAttackReplay3DObjectColor(
            state.pulseBlastSphere,
            new Color(pulseColor.r, pulseColor.g, pulseColor.b, sphereAlpha));
    }

    private void AddAttackReplay3DSegment(
        AttackReplay3DState state,
        ref int lineIndex,
        Vector3 a,
        Vector3 b,
        Color color)
    {
        AddAttackReplay3DLine(state, ref lineIndex, new List<Vector3> { a, b }, color);
    }

    private void AddAttackReplay3DLine(
        AttackReplay3DState state,
        ref int lineIndex,
        List<Vector3> points,
        Color color)
    {
        // An out-of-range index returns without advancing. A null line still uses up its index, so
        // later segments do not shift onto it.
        if (state == null || state.pulseShapeLines == null || lineIndex < 0 || lineIndex >= state.pulseShapeLines.Count)
        {
            return;
        }

        LineRenderer? lr = state.pulseShapeLines[lineIndex];
        lineIndex += 1;

        if (lr == null)
        {
            return;
        }

        SetAttackReplay3DLineVisible(lr, true);
        ApplyAttackReplay3DLineColor(lr, color);

        LineGeometryRenderer? attackLine = GetGeometry("AttackEventReplay");
        if (attackLine == null)
        {
            return;
        }

        attackLine.SetLinePositions(lr, points);
    }

    private void HideUnusedAttackReplay3DShapeLines(AttackReplay3DState? state, int firstUnusedIndex)
    {
        if (state == null || state.pulseShapeLines == null)
        {
            return;
        }

        // A negative start is held to 0, so the whole list is hidden in that case.
        int start = Mathf.Max(0, firstUnusedIndex);

        for (int i = start; i < state.pulseShapeLines.Count; i++)
        {
            LineRenderer? lr = state.pulseShapeLines[i];

            if (lr == null)
            {
                continue;
            }

            lr.positionCount = 0;
            SetAttackReplay3DLineVisible(lr, false);
        }
    }

    private void HideAttackReplay3DShapeLines(AttackReplay3DState? state)
    {
        HideUnusedAttackReplay3DShapeLines(state, 0);
    }

    /// <summary>
    /// Turns off every part a state may own, whichever kind it has, so switching hit kind or
    /// leaving the window leaves nothing on screen.
    /// </summary>
    private void HideAttackReplay3DState(AttackReplay3DState? state)
    {
        if (state == null)
        {
            return;
        }

        if (state.pulseMarker != null)
        {
            state.pulseMarker.SetActive(false);
        }

        HideAttackReplay3DDotMarkers(state);

        if (state.pulseLine != null)
        {
            state.pulseLine.positionCount = 0;
            SetAttackReplay3DLineVisible(state.pulseLine, false);
        }

        HideAttackReplay3DShapeLines(state);
        HideAttackReplay3DGroundCones(state);

        if (state.pulseBlastSphere != null)
        {
            state.pulseBlastSphere.SetActive(false);
        }
    }

    /// <summary>
    /// Builds one label per state and attaches it to every part of the state. The blast sphere is
    /// skipped while inactive.
    /// </summary>
    private void CollectAttackReplay3DHoverTargets(
        List<DeathVizReplayHoverTarget> targets,
        RegistryService? registryService)
    {
        if (targets == null || attackReplay3DStates == null || !layerControls.ShowAttackEventReplay)
        {
            return;
        }

        for (int i = 0; i < attackReplay3DStates.Count; i++)
        {
            AttackReplay3DState state = attackReplay3DStates[i];
            if (state == null || state.evt == null)
            {
                continue;
            }

            // The cursor time decides which ticks a group label covers. When the timeline is not
            // ready, the event's own time is used instead.
            float cursorTime = replayTimeline != null && replayTimeline.IsReady
                ? replayTimeline.CursorTime
                : state.evt.t;
            TelemetryEvent? displayEvt = GetAttackReplay3DDisplayEvent(state);

            string label = state.dotGroup != null
                ? DeathVizLabelFormatter.FormatDotReplayLabel(
                    state.dotGroup,
                    cursorTime,
                    registryService,
                    registryMatch)
                : DeathVizLabelFormatter.FormatHitLabel(
                    state.evt,
                    state.hitKind,
                    registryService,
                    registryMatch);

            // States with no label text produce no hover targets at all.
            if (string.IsNullOrWhiteSpace(label))
            {
                continue;
            }

            label = "ATTACK REPLAY\n" + label;
            string normalizedHitKind = DeathVizHitPolicy.NormalizeHitKind(state.hitKind);
            // The role line is added only for these kinds. Environment and unknown hits get none.
            if (normalizedHitKind == "melee" ||
                normalizedHitKind == "beam_or_cone" ||
                normalizedHitKind == "hitscan" ||
                normalizedHitKind == "aoe_ground" ||
                normalizedHitKind == "persistent_area" ||
                normalizedHitKind == "aoe_blast" ||
                normalizedHitKind == "dot")
            {
                string roleLabel = DeathVizLabelFormatter.FormatAttackReplayRoleLabel(displayEvt, telemetry, registryService);
                if (!string.IsNullOrWhiteSpace(roleLabel))
                {
                    label = label + "\n" + roleLabel;
                }
            }

            // The icon comes from the displayed tick, so a group tooltip follows the current
            // tick's source.
            UnityEngine.Texture2D? icon = DeathVizRuntimeEnemyIconResolver.ResolveFromEvent(displayEvt);
            AddAttackReplay3DMarkerHoverTarget(targets, label, state.pulseMarker, state.color, icon);
            if (state.pulseDotMarkers != null)
            {
                for (int dotIndex = 0; dotIndex < state.pulseDotMarkers.Count; dotIndex++)
                {
                    AddAttackReplay3DMarkerHoverTarget(targets, label, state.pulseDotMarkers[dotIndex], state.color, icon);
                }
            }
            if (state.pulseGroundCones != null)
            {
                for (int coneIndex = 0; coneIndex < state.pulseGroundCones.Count; coneIndex++)
                {
                    AddAttackReplay3DMarkerHoverTarget(targets, label, state.pulseGroundCones[coneIndex], state.color, icon);
                }
            }
            AddAttackReplay3DLineHoverTarget(targets, label, state.pulseLine, state.color, icon);
            AddAttackReplay3DBlastHoverTarget(targets, label, state.pulseBlastSphere, state.color, icon);

            if (state.pulseShapeLines != null)
            {
                for (int s = 0; s < state.pulseShapeLines.Count; s++)
                {
                    AddAttackReplay3DLineHoverTarget(targets, label, state.pulseShapeLines[s], state.color, icon);
                }
            }
        }
    }


    /// <summary>
    /// The hover radius in world units is the largest half-extent of the sphere's renderer bounds.
    /// It is 0 when the sphere has no renderer.
    /// </summary>
    private void AddAttackReplay3DBlastHoverTarget(
        List<DeathVizReplayHoverTarget> targets,
        string? text,
        GameObject? sphere,
        Color color,
        Texture2D? icon)
    {
        if (targets == null || sphere == null || !sphere.activeInHierarchy)
        {
            return;
        }

        Renderer? renderer = sphere.GetComponent<Renderer>();
        float worldRadius = 0f;
        if (renderer != null)
        {
            Vector3 extents = renderer.bounds.extents;
            worldRadius = Mathf.Max(extents.x, Mathf.Max(extents.y, extents.z));
        }

        targets.Add(new DeathVizReplayHoverTarget
        {
            layerKey = "AttackEventReplay",
            text = text,
            worldPos = sphere.transform.position,
            color = color,
            sourceObject = sphere,
            radiusPixels = DeathViz3DStyle.HoverTooltipMarkerRadiusPx,
            worldRadius = worldRadius,
            icon = icon
        });
    }
}
