/*
 * Builds and animates the 2D attack-replay overlay of a death visualization. For each qualifying
 * damage_taken telemetry event it creates a set of hidden markers, lines and rings whose shapes
 * depend on the event's rendered hit kind. Each frame it shows, positions, scales and colors them
 * by where the replay cursor sits relative to the event time. CreateAttackReplay2DObjects fills
 * attackReplayStates, which UpdateAttackReplay2D then walks with the cursor time. Damage-over-time
 * events that share a dot group collapse into one state that follows the group's latest visible
 * tick until the death time, and labels are queued into activeAttackReplayLabels rather than drawn
 * here.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class DeathViz2DGeometryRenderer
{
    /// <summary>
    /// Visibility window around an event's time: the pulse starts 0.1 s before it and ends 0.55 s
    /// after, so an event at t = 3.0 shows from 2.9 through 3.55.
    /// </summary>
    private const float AttackReplay2DPulsePreSeconds = 0.1f;
    private const float AttackReplay2DPulsePostSeconds = 0.55f;

    /// <summary>
    /// Of these references, the replay methods below read telemetry, timeline, registryMatch and
    /// registryService; a null telemetry, events list or timeline makes creation build no states.
    /// </summary>
    private GameObject root;
    private GameObject parentRoot;
    private DeathViz2DProjection projection;
    private RunTelemetry telemetry;
    private ReplayTimelineController timeline;
    private DeathAttackRegistryMatch registryMatch;
    private RegistryService registryService;
    private float projectionOverlayY;
    private DeathVizLayerSettings pendingInitialLayerSettings;
    private Material lineMaterial;
    private Material markerMaterial;
    private LineRenderer playerContextPath;
    private LineRenderer playerActiveTrail;
    private GameObject playerActiveMarker;
    private LineRenderer killerContextPath;
    private LineRenderer killerActiveTrail;
    private GameObject killerActiveMarker;
    private GameObject tmp2DHoverTooltipCanvasRoot;
    private Canvas tmp2DHoverTooltipCanvas;
    private GameObject tmp2DHoverTooltipBackgroundRoot;
    private RectTransform tmp2DHoverTooltipBackgroundRect;
    private Image tmp2DHoverTooltipBackgroundImage;
    private GameObject tmp2DHoverTooltipLabelRoot;
    private RectTransform tmp2DHoverTooltipLabelRect;
    private TextMeshProUGUI tmp2DHoverTooltipLabelText;
    private GameObject tmp2DHoverReticleOuterRoot;
    private RectTransform tmp2DHoverReticleOuterRect;
    private Image tmp2DHoverReticleOuterImage;
    private GameObject tmp2DHoverReticleInnerRoot;
    private RectTransform tmp2DHoverReticleInnerRect;
    private Image tmp2DHoverReticleInnerImage;
    private const float OneSampleProjectileReplayPostHitSeconds = 0.35f;
    /// <summary>
    /// Sorting orders for 2D projectile renderers; Unity draws higher sorting orders on top, so 80
    /// layers above 20.
    /// </summary>
    private const int Projectile2DNormalSortingOrder = 20;
    private const int Projectile2DKillingSortingOrder = 80;

    /// <summary>
    /// Rebuilds attackReplayStates from the telemetry events, making one state per qualifying event
    /// or one per dot group, each holding hidden GameObjects sized and shaped for its rendered hit
    /// kind. It returns with an empty list when telemetry, its events, the timeline or the
    /// AttackEventReplay layer root is missing.
    /// </summary>
    private void CreateAttackReplay2DObjects()
    {
        // Cleared before the null checks so an early return still leaves no old states for
        // UpdateAttackReplay2D to animate.
        attackReplayStates.Clear();

        if (telemetry == null || telemetry.events == null || timeline == null)
        {
            return;
        }

        GameObject layerRoot = GetLayerRoot("AttackEventReplay");
        if (layerRoot == null)
        {
            return;
        }

        // The group lookup gets the same creation filter and hit-kind resolver used below, so
        // grouping only considers events that could get a state; its keys are event indices.
        Dictionary<int, DeathVizDotReplayGroup> dotGroups = DeathVizDotReplayPolicy.BuildGroupLookup(
            telemetry,
            registryService,
            ShouldCreateAttackReplay2DState,
            ResolveAttackReplay2DHitKind);

        for (int i = 0; i < telemetry.events.Count; i++)
        {
            TelemetryEvent e = telemetry.events[i];
            if (!ShouldCreateAttackReplay2DState(e, i))
            {
                continue;
            }

            string hitKind = ResolveAttackReplay2DHitKind(e);
            string renderedHitKind = GetRenderedHitKind2D(hitKind);

            // A state is made for an event with no dot group, or for the event whose stack index
            // in its group is zero; the group's other events get no state of their own and appear
            // through that state's dotGroup during updates. A null group from the lookup is
            // treated like no group.
            if (!dotGroups.TryGetValue(i, out DeathVizDotReplayGroup dotGroup) || dotGroup == null || dotGroup.GetStackIndex(i) == 0)
            {

                // Initial color comes from the hit policy with the shared 3D palette for lethal,
                // normal and environment hits; dot-group states replace it each frame with the
                // latest tick's color.
                Color pulseColor = DeathVizHitPolicy.GetHitColor(
                    e,
                    hitKind,
                    telemetry,
                    DeathViz3DStyle.LethalAttackColor,
                    DeathViz3DStyle.NormalAttackColor,
                    DeathViz3DStyle.EnvironmentHitColor);

                AttackReplay2DState state = new AttackReplay2DState
                {
                    index = i,
                    evt = e,
                    hitKind = hitKind,
                    dotGroup = dotGroup,
                    color = pulseColor,
                };

                // Every state gets an attacker line and a ring whatever its kind; the update
                // methods decide each frame whether they are shown. The ring width is 0.022 × 2 =
                // 0.044.
                state.pulseLine = CreateDynamicLine(
                    layerRoot,
                    string.Format("AttackReplay2DLine_{0}", i),
                    GetAttackReplay2DLineWidth(renderedHitKind, e.is_killing_blow),
                    pulseColor);

                state.pulseRing = CreateDynamicLine(
                    layerRoot,
                    string.Format("AttackReplay2DRing_{0}", i),
                    0.022f * 2f,
                    pulseColor);

                // Only the sphere-or-cube branch at the end uses this scale.
                float markerScale = GetAttackReplay2DMarkerScale(hitKind, e.is_killing_blow);

                if (renderedHitKind == "dot")
                {
                    // Mathf.Max(4, 5) is 5, enough discs for a killing blow, which shows five;
                    // non-lethal ticks show only the first four. Discs that fail to create are
                    // skipped, so the list can hold fewer than five.
                    int dotCount = Mathf.Max(4, 5);
                    for (int dotIndex = 0; dotIndex < dotCount; dotIndex++)
                    {
                        string dotMarkerName = string.Format("AttackReplay2DDotMarker_{0}_{1}", i, dotIndex);
                        GameObject dotDisc = CreateFlatDiscMarker2D(
                            layerRoot,
                            dotMarkerName,
                            Vector3.zero,
                            GetDotDiscRadius2D(dotMarkerName, 0.059994f),
                            pulseColor);
                        if (dotDisc == null)
                        {
                            continue;
                        }

                        state.pulseDotMarkers.Add(dotDisc);
                        state.pulseDotMarkerBaseScales.Add(dotDisc.transform.localScale);
                        dotDisc.SetActive(false);
                    }
                }
                else if (renderedHitKind == "beam_or_cone" || renderedHitKind == "hitscan")
                {
                    // Two crosshair lines, later laid out as a horizontal and a vertical bar
                    // through the victim position.
                    CreateAttackReplay2DCrosshairLines(layerRoot, state, i, pulseColor);
                }
                else if (renderedHitKind == "aoe_ground")
                {
                    // AoE ground replay pulses use filled triangle markers around only the victim position.
                    CreateAttackReplay2DGroundTriangles(layerRoot, state, i, e, pulseColor);
                }
                else if (renderedHitKind == "persistent_area")
                {
                    // The persistent-area marker uses the event's own area radius and a fixed 0.8
                    // alpha; the same radius sizes this state's ring in UpdateAttackReplay2DRing,
                    // so marker and ring share one radius.
                    string persistentAreaXPatternName = string.Format("AttackReplay2DPersistentAreaXPattern_{0}", i);
                    float persistentAreaRadius = GetPersistentAreaRadius2D(e);
                    state.pulseMarker = CreatePersistentAreaXPatternMarker2D(
                        layerRoot,
                        persistentAreaXPatternName,
                        Vector3.zero,
                        persistentAreaRadius,
                        new Color(pulseColor.r, pulseColor.g, pulseColor.b, 0.8f));
                }
                else if (renderedHitKind == "aoe_blast")
                {
                    string aoeMarkerName = string.Format("AttackReplay2DAoeBlastFilledCircle_{0}", i);
                    // The blast radius passes through the visual-config ring adjustment keyed by
                    // the marker name before it sizes the filled disc.
                    float aoeMarkerRadius = DeathVizVisualConfig.Apply2DRingRadius(
                        aoeMarkerName,
                        GetAttackReplay2DBlastRadius(e));
                    state.pulseMarker = CreateFlatDiscMarker2D(
                        layerRoot,
                        aoeMarkerName,
                        Vector3.zero,
                        aoeMarkerRadius,
                        new Color(pulseColor.r, pulseColor.g, pulseColor.b, DeathViz2DStyle.AoeBlastReplayMaxAlpha));
                }
                else if (renderedHitKind == "environment")
                {
                    // Killing blows use a fixed diamond height in place of the style default; the
                    // width stays the style value.
                    state.pulseMarker = CreateFlatDiamondMarker2D(
                        layerRoot,
                        string.Format("AttackReplay2DEnvironmentalFilledDiamond_{0}", i),
                        Vector3.zero,
                        Vector3.forward,
                        DeathViz2DStyle.EnvironmentalDiamondWidth,
                        e.is_killing_blow ? 1.1208879f : DeathViz2DStyle.EnvironmentalDiamondHeight,
                        new Color(pulseColor.r, pulseColor.g, pulseColor.b, 0.90f));
                }
                else if (renderedHitKind == "unknown")
                {
                    // Killing blows swap the style's triangle length and half-width for fixed
                    // values.
                    state.pulseMarker = CreateFlatCenteredTriangleMarker2D(
                        layerRoot,
                        string.Format("AttackReplay2DUnknownFilledTriangle_{0}", i),
                        Vector3.zero,
                        Vector3.forward,
                        e.is_killing_blow ? 0.40115985f : DeathViz2DStyle.UnknownTriangleLength,
                        e.is_killing_blow ? 0.16911641f : DeathViz2DStyle.UnknownTriangleHalfWidth,
                        new Color(pulseColor.r, pulseColor.g, pulseColor.b, 0.95f));
                }
                else
                {
                    // Any other rendered kind gets a cube when it is melee and the default marker
                    // otherwise, both at markerScale.
                    state.pulseMarker = renderedHitKind == "melee"
                        ? CreatePrimitiveMarker(
                            layerRoot,
                            string.Format("AttackReplay2DMarker_{0}", i),
                            Vector3.zero,
                            markerScale,
                            pulseColor,
                            PrimitiveType.Cube)
                        : CreateMarker(
                            layerRoot,
                            string.Format("AttackReplay2DMarker_{0}", i),
                            Vector3.zero,
                            markerScale,
                            pulseColor);
                }
                // Every piece starts hidden with empty line positions, so nothing appears until
                // UpdateAttackReplay2D finds the cursor inside this state's window. The base
                // scales recorded here are what the pulse multiplies each frame, so they are read
                // before any scaling.
                if (state.pulseMarker != null)
                {
                    state.markerBaseScale = state.pulseMarker.transform.localScale;
                    state.pulseMarker.SetActive(false);
                }

                if (state.pulseLine != null)
                {
                    state.pulseLine.positionCount = 0;
                    state.pulseLine.gameObject.SetActive(false);
                }

                if (state.pulseRing != null)
                {
                    state.pulseRing.positionCount = 0;
                    state.pulseRing.gameObject.SetActive(false);
                }

                HideAttackReplay2DShapeLines(state);
                HideAttackReplay2DAuxMarkers(state);
                attackReplayStates.Add(state);
            }
        }
    }

    /// <summary>
    /// Adds two empty, hidden LineRenderers to state.pulseShapeLines, 10% wider than the ring
    /// (0.044 × 1.1 = 0.0484). A line that fails to create is skipped, and with fewer than two
    /// lines the shape update hides the crosshair.
    /// </summary>
    private void CreateAttackReplay2DCrosshairLines(GameObject layerRoot, AttackReplay2DState state, int eventIndex, Color color)
    {
        if (layerRoot == null || state == null)
        {
            return;
        }

        for (int i = 0; i < 2; i++)
        {
            LineRenderer line = CreateDynamicLine(
                layerRoot,
                string.Format("AttackReplay2DBeamConeCrosshair_{0}_{1}", eventIndex, i),
                0.022f * 2f * 1.1f,
                color);

            if (line == null)
            {
                continue;
            }

            line.positionCount = 0;
            line.gameObject.SetActive(false);
            state.pulseShapeLines.Add(line);
        }
    }

    /// <summary>
    /// Creates GroundHitTriangleCount hidden triangles at 2.2 times the base size (about 0.24 long
    /// and 0.08 half-width) with alpha 0.82. Each base scale is recorded in the same order as
    /// pulseAuxMarkers, so index i in both lists refers to one triangle.
    /// </summary>
    private void CreateAttackReplay2DGroundTriangles(GameObject layerRoot, AttackReplay2DState state, int eventIndex, TelemetryEvent e, Color color)
    {
        if (layerRoot == null || state == null)
        {
            return;
        }

        for (int i = 0; i < DeathViz2DStyle.GroundHitTriangleCount; i++)
        {
            GameObject tri = CreateFlatCenteredTriangleMarker2D(
                layerRoot,
                string.Format("AttackReplay2DGroundHitTriangle_{0}_{1}", eventIndex, i),
                Vector3.zero,
                Vector3.forward,
                0.109080005f * 2.20f,
                0.036360001f * 2.20f,
                new Color(color.r, color.g, color.b, 0.82f));
            if (tri == null)
            {
                continue;
            }

            state.pulseAuxMarkers.Add(tri);
            state.pulseAuxMarkerBaseScales.Add(tri.transform.localScale);
            tri.SetActive(false);
        }
    }

    /// <summary>
    /// Creation filter shared with the dot-group lookup. It accepts only damage_taken events that
    /// the hit policy renders, that pass the current layerControls.HitFilter, whose hit kind is not
    /// suppressed as standalone impact geometry, and whose time lies between WindowStartTime − 0.1
    /// and DeathTime + 0.001. The filter is read only when states are built, so a later filter
    /// change shows only after another rebuild.
    /// </summary>
    private bool ShouldCreateAttackReplay2DState(TelemetryEvent e, int eventIndex)
    {
        if (telemetry == null || e == null || e.type != "damage_taken")
        {
            return false;
        }

        if (!DeathVizHitPolicy.ShouldRenderDamageEvent(telemetry, e, eventIndex) ||
            !DeathVizHitPolicy.ShouldShowDamageEventForHitFilter(telemetry, e, layerControls.HitFilter))
        {
            return false;
        }

        string hitKind = ResolveAttackReplay2DHitKind(e);
        if (DeathVizHitPolicy.ShouldSuppressStandaloneImpactGeometry(e, hitKind))
        {
            return false;
        }

        // With a null timeline the time bounds are skipped. Example: window start 10.0 and death
        // 14.0 accept events from 9.9 through 14.001, and the 0.001 margin keeps an event stamped
        // exactly at the death time.
        if (timeline != null)
        {
            if (e.t < timeline.WindowStartTime - AttackReplay2DPulsePreSeconds)
            {
                return false;
            }

            if (e.t > timeline.DeathTime + 0.001f)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Hit kind from the event and the death's registry match, normalized. Creation, the filter and
    /// the group lookup all use it, so a state's hitKind matches the kind it was filtered by.
    /// </summary>
    private string ResolveAttackReplay2DHitKind(TelemetryEvent e)
    {
        return DeathVizHitPolicy.NormalizeHitKind(DeathVizHitPolicy.ResolveHitKindForEvent(
            e,
            registryMatch,
            true));
    }

    /// <summary>
    /// Per-frame driver: it rebuilds the replay label list, then either hides each state entirely
    /// or shows the pieces for the event currently displayed. A state is hidden when the layer
    /// toggle is off, the timeline isn't ready, the cursor is outside its window, or no victim
    /// position exists for the displayed event.
    /// </summary>
    private void UpdateAttackReplay2D(float cursorT)
    {
        activeAttackReplayLabels.Clear();

        bool replayActive = layerControls.ShowAttackEventReplay && timeline != null && timeline.IsReady;
        for (int i = 0; i < attackReplayStates.Count; i++)
        {
            AttackReplay2DState state = attackReplayStates[i];
            if (state == null || state.evt == null)
            {
                continue;
            }

            if (!replayActive || !IsAttackReplay2DStateActive(state, cursorT))
            {
                HideAttackReplay2DState(state);
                continue;
            }

            TelemetryEvent displayEvent = GetAttackReplay2DDisplayEvent(state, cursorT);
            if (displayEvent == null)
            {
                HideAttackReplay2DState(state);
                continue;
            }

            if (!TryGetAttackReplay2DVictimPosition(displayEvent, out Vector3 markerWorldPos))
            {
                HideAttackReplay2DState(state);
                continue;
            }

            // Pulse intensity always comes from the displayed event's time. Dot-group states take
            // the latest tick's color and store it back into state.color; other states keep the
            // color chosen at creation.
            float pulse01 = GetAttackReplay2DPulse01(displayEvent, cursorT);
            Color currentHitColor = state.dotGroup != null
                ? DeathVizHitPolicy.GetHitColor(
                    displayEvent,
                    "dot",
                    telemetry,
                    DeathViz3DStyle.LethalAttackColor,
                    DeathViz3DStyle.NormalAttackColor,
                    DeathViz3DStyle.EnvironmentHitColor)
                : state.color;
            if (state.dotGroup != null)
            {
                state.color = currentHitColor;
            }
            Color pulseColor = GetAttackReplay2DPulseColor(currentHitColor, displayEvent, pulse01);

            // Victim position projected to overlay space; blast and persistent-area kinds then
            // move the center through their own helpers, so every piece drawn below is centered on
            // the adjusted point.
            Vector3 markerPos = Project(markerWorldPos);
            string renderedAttackReplayHitKind = GetRenderedHitKind2D(state.hitKind);
            if (renderedAttackReplayHitKind == "aoe_blast")
            {
                markerPos = GetAttackReplay2DBlastCenter(displayEvent, markerPos);
            }
            else if (renderedAttackReplayHitKind == "persistent_area")
            {
                markerPos = GetPersistentAreaCenter2D(displayEvent, markerPos);
            }
            // Each of these calls also hides the pieces its kind doesn't use, which is why all of
            // them run for every active state regardless of hit kind.
            UpdateAttackReplay2DMarker(state, markerPos, pulseColor, pulse01);
            UpdateAttackReplay2DLine(state, markerPos, pulseColor);
            UpdateAttackReplay2DRing(state, markerPos, pulseColor);
            UpdateAttackReplay2DShapeGeometry(state, markerPos, pulseColor, pulse01);
            UpdateAttackReplay2DGroundTriangles(state, markerPos, pulseColor, pulse01);
            AddAttackReplay2DLabel(state, markerPos, pulseColor);
        }
    }

    /// <summary>
    /// Queues a text label above the marker. Nothing is added while full context paths are shown or
    /// when the formatter returns blank text. Dot groups get a group label evaluated at the
    /// timeline cursor, or at the event time when the timeline isn't ready.
    /// </summary>
    private void AddAttackReplay2DLabel(AttackReplay2DState state, Vector3 markerPos, Color pulseColor)
    {
        if (state == null || state.evt == null)
        {
            return;
        }

        if (layerControls != null && layerControls.ShowFullContextPaths)
        {
            return;
        }

        float labelCursorTime = timeline != null && timeline.IsReady ? timeline.CursorTime : state.evt.t;
        string label = state.dotGroup != null
            ? DeathVizLabelFormatter.FormatDotReplayLabel(
                state.dotGroup,
                labelCursorTime,
                registryService,
                registryMatch)
            : DeathVizLabelFormatter.FormatHitLabel(state.evt, state.hitKind, registryService, registryMatch);
        if (string.IsNullOrWhiteSpace(label))
        {
            return;
        }

        // Placed 0.95 units forward of the marker. The last argument is labels.Count plus the
        // replay labels already queued, so each label in one update gets a distinct, increasing
        // value.
        activeAttackReplayLabels.Add(new LayeredLabel(
            "AttackEventReplay",
            label,
            markerPos + Vector3.forward * 0.95f,
            pulseColor,
            null,
            null,
            labels.Count + activeAttackReplayLabels.Count));
    }

    /// <summary>
    /// Both ends are inclusive: with t = 5.0 the active cursor range is 4.9 through 5.55; a null
    /// event is never active.
    /// </summary>
    private bool IsAttackReplay2DActive(TelemetryEvent e, float cursorT)
    {
        if (e == null)
        {
            return false;
        }

        // Lead-in starts 0.1s before event.t so a pulse is already visible when
        // the replay cursor reaches the event; otherwise consecutive hits stagger.
        return cursorT >= e.t - AttackReplay2DPulsePreSeconds && cursorT <= e.t + AttackReplay2DPulsePostSeconds;
    }

    /// <summary>
    /// A single event uses the fixed pre and post window. A dot group instead stays active from 0.1
    /// s before its first tick until just past the death time, so its marker persists through the
    /// rest of the replay rather than fading 0.55 s after each tick. Dot groups need a ready
    /// timeline to read DeathTime.
    /// </summary>
    private bool IsAttackReplay2DStateActive(AttackReplay2DState state, float cursorTime)
    {
        if (state == null || state.evt == null)
        {
            return false;
        }

        if (state.dotGroup == null)
        {
            return IsAttackReplay2DActive(state.evt, cursorTime);
        }

        if (timeline == null || !timeline.IsReady)
        {
            return false;
        }

        DeathVizDotReplayTick firstTick = state.dotGroup.GetFirstTick();
        if (firstTick == null || firstTick.evt == null)
        {
            return false;
        }

        float groupStart = firstTick.evt.t;
        return cursorTime >= groupStart - AttackReplay2DPulsePreSeconds &&
               cursorTime <= timeline.DeathTime + 0.001f;
    }

    /// <summary>
    /// For dot groups it picks the latest tick visible at cursorTime, then the first tick, then the
    /// state's own event. The chosen event drives pulse timing, color and victim position.
    /// </summary>
    private TelemetryEvent GetAttackReplay2DDisplayEvent(AttackReplay2DState state, float cursorTime)
    {
        if (state == null)
        {
            return null;
        }

        if (state.dotGroup == null)
        {
            return state.evt;
        }

        DeathVizDotReplayTick latestTick = state.dotGroup.GetLatestVisibleTick(cursorTime);
        if (latestTick != null && latestTick.evt != null)
        {
            return latestTick.evt;
        }

        DeathVizDotReplayTick firstTick = state.dotGroup.GetFirstTick();
        return firstTick != null ? firstTick.evt : state.evt;
    }

    /// <summary>
    /// Triangle envelope peaking at 1 at e.t. With t = 3.0, cursor 2.95 gives 0.5 on the rise and
    /// cursor 3.275 gives 1 − 0.5 = 0.5 on the fall; before 2.9 or after 3.55 the clamps give 0.
    /// </summary>
    private float GetAttackReplay2DPulse01(TelemetryEvent e, float cursorT)
    {
        if (e == null)
        {
            return 0f;
        }

        // In the pre window we ramp 0 -> 1 as cursorT approaches event.t so
        // the pulse has reached full intensity when the event actually fires.
        if (cursorT < e.t)
        {
            return Mathf.Clamp01(Mathf.InverseLerp(e.t - AttackReplay2DPulsePreSeconds, e.t, cursorT));
        }

        return 1f - Mathf.Clamp01(Mathf.InverseLerp(e.t, e.t + AttackReplay2DPulsePostSeconds, cursorT));
    }

    /// <summary>
    /// Alpha rises linearly from 0.18 at pulse 0 to 0.72, or 0.95 for a killing blow, at pulse 1.
    /// Pulse 0.5 gives 0.45 normally and 0.565 for a killing blow; RGB passes through unchanged.
    /// </summary>
    private Color GetAttackReplay2DPulseColor(Color baseColor, TelemetryEvent e, float pulse01)
    {
        const float MinHitCoreAlpha = 0.18f;
        float maxHitCoreAlpha = e != null && e.is_killing_blow
            ? 0.95f
            : 0.72f;

        float alpha = Mathf.Lerp(
            MinHitCoreAlpha,
            maxHitCoreAlpha,
            Mathf.Clamp01(pulse01));

        return new Color(baseColor.r, baseColor.g, baseColor.b, alpha);
    }

    /// <summary>
    /// Shows and places the single marker, or hands off to the dot discs when the normalized kind
    /// is dot and discs exist. Flat markers are oriented by a shape direction, fixed to forward for
    /// persistent areas; other markers only get a depth-adjusted position.
    /// </summary>
    private void UpdateAttackReplay2DMarker(AttackReplay2DState state, Vector3 markerPos, Color pulseColor, float pulse01)
    {
        if (state == null)
        {
            return;
        }

        if (DeathVizHitPolicy.NormalizeHitKind(state.hitKind) == "dot" && state.pulseDotMarkers != null && state.pulseDotMarkers.Count > 0)
        {
            UpdateAttackReplay2DDotMarkers(state, markerPos, pulseColor, pulse01);
            return;
        }

        if (state.pulseMarker == null)
        {
            return;
        }

        GameObject layerRoot = GetLayerRoot("AttackEventReplay");
        state.pulseMarker.SetActive(true);
        string renderedAttackReplayHitKind = GetRenderedHitKind2D(state.hitKind);
        if (AttackReplay2DUsesFlatMarker(renderedAttackReplayHitKind))
        {
            Vector3 shapeDirection = renderedAttackReplayHitKind == "persistent_area"
                ? Vector3.forward
                : GetAttackReplay2DShapeDirection(state, markerPos);
            PositionFlatShapeMarker2D(state.pulseMarker, layerRoot, state.pulseMarker.name, markerPos, shapeDirection);
        }
        else
        {
            state.pulseMarker.transform.position = ApplyDeterministic2DOverlayDepth(
                layerRoot,
                state.pulseMarker.name,
                markerPos);
        }
        bool aoeLike2D = renderedAttackReplayHitKind == "aoe_blast";
        bool persistentArea2D = renderedAttackReplayHitKind == "persistent_area";
        // Blast and persistent-area markers keep their base size and pulse in alpha instead: 0.50
        // to 0.80 for persistent areas, the style's min to max for blasts. Every other marker
        // scales from 0.85× to 1.25× its base, e.g. 1.05× at pulse 0.5, and takes the pulse
        // color's alpha.
        bool reducedScalePulse2D = aoeLike2D || persistentArea2D;
        state.pulseMarker.transform.localScale = reducedScalePulse2D
            ? state.markerBaseScale
            : state.markerBaseScale * Mathf.Lerp(0.85f, 1.25f, pulse01);
        if (reducedScalePulse2D)
        {
            float fillAlpha = Mathf.Lerp(
                persistentArea2D ? 0.50f : DeathViz2DStyle.AoeBlastReplayMinAlpha,
                persistentArea2D ? 0.80f : DeathViz2DStyle.AoeBlastReplayMaxAlpha,
                Mathf.Clamp01(pulse01));
            ApplyObjectColor(state.pulseMarker, new Color(pulseColor.r, pulseColor.g, pulseColor.b, fillAlpha));
        }
        else
        {
            ApplyObjectColor(state.pulseMarker, pulseColor);
        }
    }

    /// <summary>
    /// Shows four discs, or five for a killing blow, stacked from the victim position, and hides
    /// the rest. The size ratio is 0.073326 / 0.059994 ≈ 1.22 for killing blows and 1 otherwise,
    /// then multiplied by the 0.85–1.25 pulse factor, so a group switches to five larger discs when
    /// the display event at the cursor is a killing blow.
    /// </summary>
    private void UpdateAttackReplay2DDotMarkers(AttackReplay2DState state, Vector3 markerPos, Color pulseColor, float pulse01)
    {
        if (state == null || state.pulseDotMarkers == null)
        {
            return;
        }

        GameObject layerRoot = GetLayerRoot("AttackEventReplay");
        // Uses the timeline's own cursor rather than the caller's time, falling back to the
        // state's event time when the timeline isn't ready.
        float cursorTime = timeline != null && timeline.IsReady ? timeline.CursorTime : state.evt.t;
        TelemetryEvent displayEvent = GetAttackReplay2DDisplayEvent(state, cursorTime);
        bool killing = displayEvent != null && displayEvent.is_killing_blow;
        int lethalDotCount = killing ? 5 : 4;
        float dotScale = killing ? 0.073326f : 0.059994f;
        float dotLineScale = dotScale / 0.059994f;
        float scalePulse = Mathf.Lerp(0.85f, 1.25f, pulse01);

        for (int i = 0; i < state.pulseDotMarkers.Count; i++)
        {
            GameObject dotDisc = state.pulseDotMarkers[i];
            if (dotDisc == null)
            {
                continue;
            }

            if (displayEvent == null || i >= lethalDotCount)
            {
                dotDisc.SetActive(false);
                continue;
            }

            Vector3 dotPos = markerPos + GetAttackReplay2DDotStackOffset(i);
            dotDisc.SetActive(true);
            dotDisc.transform.position = ApplyDeterministic2DOverlayDepth(layerRoot, dotDisc.name, dotPos);
            // Base scale comes from the list recorded at creation; when no entry exists for this
            // index the disc's current scale is used instead.
            Vector3 baseDiscScale = state.pulseDotMarkerBaseScales != null && i < state.pulseDotMarkerBaseScales.Count
                ? state.pulseDotMarkerBaseScales[i]
                : dotDisc.transform.localScale;
            dotDisc.transform.localScale = baseDiscScale * dotLineScale * scalePulse;
            ApplyObjectColor(dotDisc, pulseColor);
        }
    }

    /// <summary>
    /// Alternates left and right of center by 0.019998 and steps forward 0.073326 per index: index
    /// 0 gives (−0.02, 0, 0), 1 gives (0.02, 0, 0.073), 2 gives (−0.02, 0, 0.147).
    /// </summary>
    private Vector3 GetAttackReplay2DDotStackOffset(int index)
    {
        const float DotStackRadius = 0.019998f;
        const float DotStackZStep = 0.073326f;

        float sideOffset = index % 2 == 0 ? -DotStackRadius : DotStackRadius;
        return new Vector3(sideOffset, 0f, DotStackZStep * index);
    }

    /// <summary>
    /// Deactivates every dot disc but leaves its position and scale for the next time it is shown.
    /// </summary>
    private void HideAttackReplay2DDotMarkers(AttackReplay2DState state)
    {
        if (state == null || state.pulseDotMarkers == null)
        {
            return;
        }

        for (int i = 0; i < state.pulseDotMarkers.Count; i++)
        {
            GameObject dotDisc = state.pulseDotMarkers[i];
            if (dotDisc != null)
            {
                dotDisc.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Draws a two-point line from the projected attacker position to the marker for kinds that use
    /// an attacker line. The attacker position is read from the state's own event, not the dot
    /// group's display event. Without an attacker position the line is emptied and hidden.
    /// </summary>
    private void UpdateAttackReplay2DLine(AttackReplay2DState state, Vector3 markerPos, Color pulseColor)
    {
        if (state == null || state.pulseLine == null)
        {
            return;
        }

        if (!AttackReplay2DUsesAttackerLine(GetRenderedHitKind2D(state.hitKind)) ||
            !TryGetAttackReplay2DAttackerPosition(state.evt, out Vector3 attackerWorldPos))
        {
            state.pulseLine.positionCount = 0;
            state.pulseLine.gameObject.SetActive(false);
            return;
        }

        Vector3 attackerPos = Project(attackerWorldPos);
        state.pulseLine.gameObject.SetActive(true);
        ApplyLineColor(state.pulseLine, pulseColor);
        SetLinePositions(
            state.pulseLine,
            new List<Vector3>
            {
                attackerPos,
                markerPos,
            });
    }

    /// <summary>
    /// Persistent areas reuse their area radius; other ring kinds get a radius chosen by rendered
    /// kind and the killing-blow flag. Kinds without a ring have it emptied and hidden.
    /// </summary>
    private void UpdateAttackReplay2DRing(AttackReplay2DState state, Vector3 center, Color pulseColor)
    {
        if (state == null || state.pulseRing == null)
        {
            return;
        }

        string renderedAttackReplayHitKind = GetRenderedHitKind2D(state.hitKind);
        if (!AttackReplay2DUsesRing(renderedAttackReplayHitKind))
        {
            state.pulseRing.positionCount = 0;
            state.pulseRing.gameObject.SetActive(false);
            return;
        }

        float ringRadius = renderedAttackReplayHitKind == "persistent_area"
            ? GetPersistentAreaRadius2D(state.evt)
            : GetAttackReplay2DRingRadius(renderedAttackReplayHitKind, state.evt != null && state.evt.is_killing_blow);
        state.pulseRing.gameObject.SetActive(true);
        ApplyLineColor(state.pulseRing, pulseColor);
        SetLinePositions(
            state.pulseRing,
            BuildAttackReplay2DRingPoints(center, ringRadius));
    }

    /// <summary>
    /// Hides every piece a state can own, whatever its kind, and empties the line positions.
    /// </summary>
    private void HideAttackReplay2DState(AttackReplay2DState state)
    {
        if (state == null)
        {
            return;
        }

        if (state.pulseMarker != null)
        {
            state.pulseMarker.SetActive(false);
        }

        HideAttackReplay2DDotMarkers(state);

        if (state.pulseLine != null)
        {
            state.pulseLine.positionCount = 0;
            state.pulseLine.gameObject.SetActive(false);
        }

        if (state.pulseRing != null)
        {
            state.pulseRing.positionCount = 0;
            state.pulseRing.gameObject.SetActive(false);
        }

        HideAttackReplay2DShapeLines(state);
        HideAttackReplay2DAuxMarkers(state);
    }

    private void UpdateAttackReplay2DShapeGeometry(AttackReplay2DState state, Vector3 markerPos, Color pulseColor, float pulse01)
    {
        if (state == null)
        {
            return;
        }

        string renderedShapeHitKind = GetRenderedHitKind2D(state.hitKind);
        if (!((renderedShapeHitKind == "beam_or_cone" ||
              renderedShapeHitKind == "hitscan") &&
             state.pulseShapeLines != null && state.pulseShapeLines.Count >= 2))
        {
            HideAttackReplay2DShapeLines(state);
            return;
        }

        float crossHalfLength = DeathViz2DStyle.BeamConeCrosshair2DRadius * Mathf.Lerp(0.85f, 1.15f, Mathf.Clamp01(pulse01));
        SetAttackReplay2DShapeLine(state, 0, markerPos + Vector3.left * crossHalfLength, markerPos + Vector3.right * crossHalfLength, pulseColor);
        SetAttackReplay2DShapeLine(state, 1, markerPos + Vector3.back * crossHalfLength, markerPos + Vector3.forward * crossHalfLength, pulseColor);

        for (int i = 2; i < state.pulseShapeLines.Count; i++)
        {
            LineRenderer line = state.pulseShapeLines[i];
            if (line == null)
            {
                continue;
            }

            line.positionCount = 0;
            line.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Out-of-range indices and null lines are ignored, so a caller can ask for a line that failed
    /// to create.
    /// </summary>
    private void SetAttackReplay2DShapeLine(AttackReplay2DState state, int index, Vector3 a, Vector3 b, Color pulseColor)
    {
        if (state == null || state.pulseShapeLines == null || index < 0 || index >= state.pulseShapeLines.Count)
        {
            return;
        }

        LineRenderer line = state.pulseShapeLines[index];
        if (line == null)
        {
            return;
        }

        line.gameObject.SetActive(true);
        ApplyLineColor(line, pulseColor);
        SetLinePositions(line, new List<Vector3> { a, b });
    }

    /// <summary>
    /// Emptied and deactivated together, the same state every shape line has right after creation.
    /// </summary>
    private void HideAttackReplay2DShapeLines(AttackReplay2DState state)
    {
        if (state == null || state.pulseShapeLines == null)
        {
            return;
        }

        for (int i = 0; i < state.pulseShapeLines.Count; i++)
        {
            LineRenderer line = state.pulseShapeLines[i];
            if (line == null)
            {
                continue;
            }

            line.positionCount = 0;
            line.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Places each ground triangle around the victim at the kind's ring radius times the style's
    /// placement multiplier, with its shape direction pointing outward from the center, and scales
    /// it 0.85× to 1.18× by pulse. Other kinds and a null state hide the triangles instead.
    /// </summary>
    private void UpdateAttackReplay2DGroundTriangles(AttackReplay2DState state, Vector3 markerPos, Color pulseColor, float pulse01)
    {
        if (state == null || GetRenderedHitKind2D(state.hitKind) != "aoe_ground")
        {
            HideAttackReplay2DAuxMarkers(state);
            return;
        }

        if (state.pulseAuxMarkers == null || state.pulseAuxMarkers.Count == 0)
        {
            return;
        }

        GameObject layerRoot = GetLayerRoot("AttackEventReplay");
        float aoeRadius = GetAttackReplay2DRingRadius(GetRenderedHitKind2D(state.hitKind), state.evt != null && state.evt.is_killing_blow);
        float ringRadius = aoeRadius * DeathViz2DStyle.GroundHitTrianglePlacementRadiusMultiplier;
        float pulseScale = Mathf.Lerp(0.85f, 1.18f, Mathf.Clamp01(pulse01));

        for (int i = 0; i < state.pulseAuxMarkers.Count; i++)
        {
            GameObject tri = state.pulseAuxMarkers[i];
            if (tri == null)
            {
                continue;
            }

            Vector3 offset = GetGroundHitTriangleOffset2D(i, state.pulseAuxMarkers.Count, ringRadius);
            Vector3 triCenter = markerPos + offset;
            // Offsets of length 0.01 or less (squared 0.0001) have no usable direction, so forward
            // is used.
            Vector3 shapeDirection = offset.sqrMagnitude > 0.0001f ? offset.normalized : Vector3.forward;
            tri.SetActive(true);
            PositionFlatShapeMarker2D(tri, layerRoot, tri.name, triCenter, shapeDirection);
            Vector3 baseScale = state.pulseAuxMarkerBaseScales != null && i < state.pulseAuxMarkerBaseScales.Count
                ? state.pulseAuxMarkerBaseScales[i]
                : Vector3.one;
            tri.transform.localScale = baseScale * pulseScale;
            ApplyObjectColor(tri, pulseColor);
        }
    }

    /// <summary>
    /// Deactivates the triangles without touching their position or scale.
    /// </summary>
    private void HideAttackReplay2DAuxMarkers(AttackReplay2DState state)
    {
        if (state == null || state.pulseAuxMarkers == null)
        {
            return;
        }

        for (int i = 0; i < state.pulseAuxMarkers.Count; i++)
        {
            GameObject tri = state.pulseAuxMarkers[i];
            if (tri != null)
            {
                tri.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Largest half-extent of the object's renderer bounds in world space, e.g. extents (0.2, 0.05,
    /// 0.3) give 0.3. Returns 0 when the object or its renderer is missing.
    /// </summary>
    private float GetAttackReplay2DObjectWorldRadius(GameObject obj)
    {
        if (obj == null)
        {
            return 0f;
        }

        Renderer rend = obj.GetComponent<Renderer>();
        if (rend == null)
        {
            return 0f;
        }

        Vector3 extents = rend.bounds.extents;
        return Mathf.Max(extents.x, Mathf.Max(extents.y, extents.z));
    }
}
