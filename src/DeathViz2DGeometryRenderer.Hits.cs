/*
 * Builds the flat replay overlay for a death: one shape per hit kind (beam line with crosshair,
 * ground ring with triangle burst, persistent-area X and ring, blast disc, diamond, triangle, dot
 * stack), the player and killer context paths, the killer-to-death tether, and projectile path
 * helpers. World positions from telemetry go through Project before drawing, each shape is
 * parented under the root GetLayerRoot returns for its layer key, and most shapes are paired with
 * a hover tooltip via RegisterHoverTooltip2D. The shared telemetry, timeline and layerControls
 * fields gate what is drawn, and the context-path methods need a ready timeline and keep their
 * final overlay points in fields. Hit kinds, colors, labels and projectile decisions come from the
 * DeathViz policy and resolver classes, while this code supplies fallback sizes and positions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using RoR2;



/// <summary>
/// Replay 2D: gameplay-event rings, cones, projectile paths, hit markers.
/// </summary>
public sealed partial class DeathViz2DGeometryRenderer
{
    // Live/recent beam or cone hit.
    // Draw a temporary hitscan line from attacker position to victim position, plus victim crosshair.
    private bool DrawBeamOrConeHitGeometry2D(
        TelemetryEvent e,
        string layerKey,
        Vector3 markerPos,
        Color color,
        int index,
        string formattedHitLabel,
        Texture2D attackerIcon)
    {
        // The attacker position stays in world space until it is projected below; when it cannot
        // be resolved the beam line is skipped and only the crosshair is drawn.
        Vector3 attackerPos;

        if (TryGetAttackerPositionForEvent(e, out attackerPos))
        {
            Vector3 attackerOverlay = Project(attackerPos);
            // Two-point line from the projected attacker to the victim marker; killing blows get a
            // fixed 0.0924 width and 0.85 alpha instead of the style width and 0.55 alpha, so the
            // lethal beam reads heavier.
            LineRenderer beamLine = CreateLine(
                GetLayerRoot(layerKey),
                "BeamConeLine_" + index,
                new List<Vector3>
                {
                    attackerOverlay,
                    markerPos
                },
                e != null && e.is_killing_blow ? 0.0924f : DeathViz2DStyle.HitLineWidth,
                new Color(color.r, color.g, color.b, e != null && e.is_killing_blow ? 0.85f : 0.55f)
            );

            // CreateLine can return null, so the tooltip is registered only when a line exists; it
            // receives the line's own points and the path radius, so hover follows the beam.
            if (beamLine != null)
            {
                RegisterHoverTooltip2D(
                    layerKey,
                    formattedHitLabel,
                    markerPos,
                    color,
                    beamLine.gameObject,
                    beamLine,
                    null,
                    null,
                    0f,
                    GetLinePoints2D(beamLine),
                    DeathViz3DStyle.HoverTooltipPathRadiusPx,
                    attackerIcon
                );
            }
        }

        // Keep the victim crosshair even when attacker position is unknown.
        // Unknown attacker is real data, not a rendering failure.
        List<LineRenderer> crosshair = CreateCrosshairLines2D(
            GetLayerRoot(layerKey),
            "BeamConeCrosshair_" + index,
            markerPos,
            DeathViz2DStyle.BeamConeCrosshair2DRadius,
            DeathViz2DStyle.BeamConeCrosshair2DLineWidth,
            new Color(color.r, color.g, color.b, 0.78f)
        );

        // CreateCrosshairLines2D returns only the arms it created, so the list can hold fewer than
        // two; each arm gets its own tooltip with the same label and icon.
        for (int ci = 0; ci < crosshair.Count; ci++)
        {
            LineRenderer line = crosshair[ci];
            if (line == null) continue;

            RegisterHoverTooltip2D(
                layerKey,
                formattedHitLabel,
                markerPos,
                color,
                line.gameObject,
                line,
                null,
                null,
                0f,
                GetLinePoints2D(line),
                DeathViz3DStyle.HoverTooltipPathRadiusPx,
                attackerIcon
            );
        }

        // Reports success even when neither the beam nor any crosshair arm was created.
        return true;
    }

    // Live/recent ground or AoE hit.
    // Draw a flat circle/ring on the battlefield plane.
    private bool DrawGroundHitGeometry2D(
        TelemetryEvent e,
        string layerKey,
        Vector3 markerPos,
        Color color,
        int index,
        string formattedHitLabel,
        Texture2D attackerIcon)
    {
        // Killing blows widen the ring from 1.6665 to 1.9998; the same radius drives the tooltip
        // circle and the triangle burst placement.
        float radius = e != null && e.is_killing_blow ? 1.9998f : 1.6665f;

        CreateCircleLine(
            GetLayerRoot(layerKey),
            "GroundHitRing_" + index,
            markerPos,
            radius,
            DeathViz2DStyle.AoeRingWidth,
            new Color(color.r, color.g, color.b, 0.75f)
        );

        // No GameObject or LineRenderer is attached, only the points from
        // BuildCircleTooltipPoints2D, so the hover area does not depend on the ring object having
        // been created.
        RegisterHoverTooltip2D(
            layerKey,
            formattedHitLabel,
            markerPos,
            color,
            null,
            null,
            null,
            null,
            0f,
            BuildCircleTooltipPoints2D(markerPos, radius),
            DeathViz3DStyle.HoverTooltipPathRadiusPx,
            attackerIcon
        );

        // The burst registers a separate tooltip for each triangle, all with the same label and
        // icon.
        CreateGroundHitTriangles2D(layerKey, markerPos, radius, color, index, formattedHitLabel, attackerIcon);

        // Returns true whether or not the ring or any triangle was created.
        return true;
    }


    private Vector3 GetPersistentAreaCenter2D(TelemetryEvent e, Vector3 fallbackCenter)
    {
        // The recorded center is used only when flagged and accepted by HasValidVec3, and is
        // projected into overlay space; the fallback is the caller's marker position, which is
        // already in overlay space and is returned as is.
        if (e != null && e.has_persistent_area_center && HasValidVec3(e.persistent_area_center))
        {
            return Project(VizUtil.Vec3(e.persistent_area_center));
        }

        return fallbackCenter;
    }

    private float GetPersistentAreaRadius2D(TelemetryEvent e)
    {
        // A recorded radius counts only when flagged and above 0.01, and is returned without
        // projection; zero, negative or tiny values fall back to the ground-hit sizes. Example:
        // flagged radius 0.005 on a killing blow yields 1.9998.
        if (e != null && e.has_persistent_area_radius && e.persistent_area_radius > 0.01f)
        {
            return e.persistent_area_radius;
        }

        return e != null && e.is_killing_blow ? 1.9998f : 1.6665f;
    }

    private bool DrawPersistentAreaHitGeometry2D(
        TelemetryEvent e,
        string layerKey,
        Vector3 markerPos,
        Color color,
        int index,
        string formattedHitLabel,
        Texture2D attackerIcon)
    {
        // Radius and center are resolved separately, so a recorded center can pair with a fallback
        // radius or the marker position with a recorded radius.
        float radius = GetPersistentAreaRadius2D(e);
        Vector3 center = GetPersistentAreaCenter2D(e, markerPos);
        GameObject parent = GetLayerRoot(layerKey);

        // The X pattern is dimmed to 0.62 alpha, while the outer ring below keeps the full hit
        // color.
        GameObject xPattern = CreatePersistentAreaXPatternMarker2D(
            parent,
            "PersistentAreaXPattern_" + index,
            center,
            radius,
            new Color(color.r, color.g, color.b, 0.62f)
        );

        CreateCircleLine(
            parent,
            "PersistentAreaOuterRing_" + index,
            center,
            radius,
            DeathViz2DStyle.AoeRingWidth,
            color
        );

        // The X pattern is the attached object; this is the only hit tooltip in this class that
        // also passes the area radius as a trailing argument.
        RegisterHoverTooltip2D(
            layerKey,
            formattedHitLabel,
            center,
            color,
            xPattern,
            null,
            null,
            null,
            0f,
            BuildCircleTooltipPoints2D(center, radius),
            DeathViz3DStyle.HoverTooltipPathRadiusPx,
            attackerIcon,
            radius
        );

        // Reports success even when CreatePersistentAreaXPatternMarker2D returned null.
        return true;
    }

    private bool DrawAoeBlastHitGeometry2D(
        TelemetryEvent e,
        string layerKey,
        Vector3 markerPos,
        Color color,
        int index,
        string formattedHitLabel,
        Texture2D attackerIcon)
    {
        // Same recorded-or-fallback pattern as persistent areas, but the fallback radii are
        // smaller: 1.3332, or 1.6665 for a killing blow.
        float radius = GetAoeBlastRadius2D(e);
        Vector3 center = GetAoeBlastCenter2D(e, markerPos);
        // The fill alpha comes from the style's static blast alpha rather than from the hit color.
        Color fillColor = new Color(color.r, color.g, color.b, DeathViz2DStyle.AoeBlastStaticAlpha);

        GameObject fillDisc = CreateFlatDiscMarker2D(
            GetLayerRoot(layerKey),
            "AoeBlastFilledCircle_" + index,
            center,
            radius,
            fillColor
        );

        // The tooltip is registered even if the disc is null, because its hover area is built from
        // circle points.
        RegisterHoverTooltip2D(
            layerKey,
            formattedHitLabel,
            center,
            color,
            fillDisc,
            null,
            null,
            null,
            0f,
            BuildCircleTooltipPoints2D(center, radius),
            DeathViz3DStyle.HoverTooltipPathRadiusPx,
            attackerIcon
        );

        // Unlike the ring-based kinds, success here depends on the disc having been created.
        return fillDisc != null;
    }


    private Vector3 GetAoeBlastCenter2D(TelemetryEvent e, Vector3 fallbackMarkerPos)
    {
        // Prefers the recorded blast origin, projected into overlay space; otherwise the
        // overlay-space marker position is returned unchanged.
        if (e != null && e.has_blast_origin && HasValidVec3(e.blast_origin))
        {
            return Project(VizUtil.Vec3(e.blast_origin));
        }

        return fallbackMarkerPos;
    }

    private float GetAoeBlastRadius2D(TelemetryEvent e)
    {
        // The recorded radius must be flagged and above 0.01, and is used without projection.
        if (e != null && e.has_blast_radius && e.blast_radius > 0.01f)
        {
            return e.blast_radius;
        }

        return e != null && e.is_killing_blow ? 1.6665f : 1.3332f;
    }


    // Environmental/fall is a flat diamond marker.
    private bool DrawEnvironmentalHitGeometry2D(
        TelemetryEvent e,
        string layerKey,
        Vector3 markerPos,
        Color color,
        int index,
        string formattedHitLabel,
        Texture2D attackerIcon)
    {
        // The diamond points along the attacker-to-victim direction from GetHitShapeDirection2D,
        // or +z when that is unknown; killing blows replace the style height with 1.1208879 while
        // the width keeps the style value.
        Color fillColor = new Color(color.r, color.g, color.b, 0.9f);

        GameObject diamond = CreateFlatDiamondMarker2D(
            GetLayerRoot(layerKey),
            "EnvironmentalFilledDiamond_" + index,
            markerPos,
            GetHitShapeDirection2D(e, markerPos),
            DeathViz2DStyle.EnvironmentalDiamondWidth,
            e != null && e.is_killing_blow ? 1.1208879f : DeathViz2DStyle.EnvironmentalDiamondHeight,
            fillColor
        );

        // A missing diamond fails the draw before any tooltip is registered, so the caller sees
        // false and no hover area is left behind.
        if (diamond == null) return false;

        // Passes the style marker radius and no path points, unlike the beam and ring kinds, which
        // pass point lists.
        RegisterHoverTooltip2D(
            layerKey,
            formattedHitLabel,
            markerPos,
            color,
            diamond,
            null,
            null,
            null,
            DeathViz3DStyle.HoverTooltipMarkerRadiusPx,
            null,
            0f,
            attackerIcon
        );

        return true;
    }

    // Unknown can appear before any concrete/ generic hit classification is known.
    private bool DrawUnknownHitGeometry2D(
        TelemetryEvent e,
        string layerKey,
        Vector3 markerPos,
        Color color,
        int index,
        string formattedHitLabel,
        Texture2D attackerIcon)
    {
        // Killing blows swap the style length and half-width for the fixed 0.40115985 and
        // 0.16911641; the triangle is oriented the same way as the environmental diamond.
        Color fillColor = new Color(color.r, color.g, color.b, 0.95f);

        GameObject triangle = CreateFlatCenteredTriangleMarker2D(
            GetLayerRoot(layerKey),
            "UnknownFilledTriangle_" + index,
            markerPos,
            GetHitShapeDirection2D(e, markerPos),
            e != null && e.is_killing_blow ? 0.40115985f : DeathViz2DStyle.UnknownTriangleLength,
            e != null && e.is_killing_blow ? 0.16911641f : DeathViz2DStyle.UnknownTriangleHalfWidth,
            fillColor
        );

        if (triangle == null) return false;

        // A fixed 20 is passed where the environmental marker passes the style marker radius; the
        // ground-burst triangles use the same 20.
        RegisterHoverTooltip2D(
            layerKey,
            formattedHitLabel,
            markerPos,
            color,
            triangle,
            null,
            null,
            null,
            20f,
            null,
            0f,
            attackerIcon
        );

        return true;
    }

    private bool DrawDotHitGeometry2D(
        TelemetryEvent e,
        string layerKey,
        Vector3 markerPos,
        Color color,
        int index,
        string formattedHitLabel,
        Texture2D attackerIcon)
    {
        // Builds a short zigzag column of discs: four for a normal hit, five for a killing blow,
        // each disc with its own tooltip.
        int count = e != null && e.is_killing_blow ? 5 : 4;
        float discScale = e != null && e.is_killing_blow ? 0.073326f : 0.059994f;
        int created = 0;

        for (int i = 0; i < count; i++)
        {
            // Even indices shift to -x and odd indices to +x by 0.019998, while each step moves
            // 0.073326 along z. Example: i = 0 sits at markerPos + (-0.019998, 0, 0), i = 3 at
            // markerPos + (0.019998, 0, 0.219978).
            float sideOffset = i % 2 == 0 ? -0.019998f : 0.019998f;
            Vector3 p = markerPos + new Vector3(sideOffset, 0f, 0.073326f * i);
            // The name holds both the event index and the stack index, and it is also handed with
            // discScale to GetDotDiscRadius2D to get each disc's radius.
            string discName = "DotStack_" + index + "_" + i;

            GameObject disc = CreateFlatDiscMarker2D(
                GetLayerRoot(layerKey),
                discName,
                p,
                GetDotDiscRadius2D(discName, discScale),
                color
            );

            if (disc != null)
            {
                created++;
                RegisterHoverTooltip2D(
                    layerKey,
                    formattedHitLabel,
                    p,
                    color,
                    disc,
                    null,
                    null,
                    null,
                    0f,
                    null,
                    0f,
                    attackerIcon
                );
            }
        }

        // Succeeds if at least one disc was created.
        return created > 0;
    }

    private string ResolveHitKindForEvent(TelemetryEvent e)
    {
        // Delegates to the hit policy, passing the registryMatch field and a true flag.
        return DeathVizHitPolicy.ResolveHitKindForEvent(e, registryMatch, true);
    }

    private List<LineRenderer> CreateCrosshairLines2D(
        GameObject parent,
        string name,
        Vector3 center,
        float radius,
        float width,
        Color color)
    {
        List<LineRenderer> lines = new List<LineRenderer>();

        // Clamps the radius to at least 0.05, so a zero or negative style value still gives
        // visible arms.
        radius = Mathf.Max(0.05f, radius);

        // The horizontal arm runs along x and the vertical arm below along z (back to forward), so
        // the crosshair lies in the x-z plane, matching the y-zeroed directions used elsewhere in
        // this class.
        LineRenderer horizontal = CreateLine(
            parent,
            name + "_Horizontal",
            new List<Vector3>
            {
                center + Vector3.left * radius,
                center + Vector3.right * radius
            },
            width,
            color
        );

        if (horizontal != null) lines.Add(horizontal);

        LineRenderer vertical = CreateLine(
            parent,
            name + "_Vertical",
            new List<Vector3>
            {
                center + Vector3.back * radius,
                center + Vector3.forward * radius
            },
            width,
            color
        );

        if (vertical != null) lines.Add(vertical);

        return lines;
    }

    private void CreateGroundHitTriangles2D(
        string layerKey,
        Vector3 center,
        float radius,
        Color color,
        int eventIndex,
        string formattedHitLabel,
        Texture2D attackerIcon)
    {
        GameObject parent = GetLayerRoot(layerKey);

        float triangleLength = DeathViz2DStyle.GroundHitTriangleLength;
        float triangleHalfWidth = DeathViz2DStyle.GroundHitTriangleHalfWidth;

        // Ground/AoE hit keeps the ordinary triangle burst from the older
        // replay geometry: many flat triangles, one at center and the rest on
        // a perimeter, all pointing outward.
        float placementRadius = radius * DeathViz2DStyle.GroundHitTrianglePlacementRadiusMultiplier;

        // The placement radius is the ring radius times the style multiplier;
        // GetGroundHitTriangleOffset2D then clamps it to at least 0.05.
        for (int i = 0; i < DeathViz2DStyle.GroundHitTriangleCount; i++)
        {
            Vector3 burstOffset = GetGroundHitTriangleOffset2D(i, DeathViz2DStyle.GroundHitTriangleCount, placementRadius);
            Vector3 p = center + burstOffset;
            // Each perimeter triangle points away from the center; the center triangle has a zero
            // offset and so falls back to +z.
            Vector3 outward = burstOffset.sqrMagnitude > 0.0001f ? burstOffset.normalized : Vector3.forward;

            GameObject fill = CreateFlatCenteredTriangleMarker2D(
                parent,
                "GroundHitTriangle_" + eventIndex + "_" + i,
                p,
                outward,
                triangleLength,
                triangleHalfWidth,
                new Color(color.r, color.g, color.b, 0.82f)
            );

            // A triangle that fails to create is skipped without stopping the rest of the burst.
            if (fill == null) continue;

            RegisterHoverTooltip2D(
                layerKey,
                formattedHitLabel,
                p,
                color,
                fill,
                null,
                null,
                null,
                20f,
                null,
                0f,
                attackerIcon
            );
        }
    }

    private Vector3 GetGroundHitTriangleOffset2D(int triangleIndex, int triangleCount, float placementRadius)
    {
        // The clamps guard against a zero or negative count and radius; with a count of 1, every
        // index maps to the center.
        triangleCount = Mathf.Max(1, triangleCount);
        placementRadius = Mathf.Max(0.05f, placementRadius);

        // Preserve the old Ground/AoE replay pattern: one triangle at the event
        // center and the remaining triangles on a perimeter around it.
        if (triangleIndex <= 0 || triangleCount == 1)
        {
            return Vector3.zero;
        }

        // Index 0 is the center, so the remaining count - 1 triangles are spaced evenly around the
        // circle, starting on +x. Example: count 7, radius r, index 2 gives perimeterIndex 1,
        // angle 2π/6 = 60°, offset (0.5r, 0, 0.866r).
        int perimeterCount = Mathf.Max(1, triangleCount - 1);
        int perimeterIndex = triangleIndex - 1;
        float angle = (2f * Mathf.PI) * perimeterIndex / perimeterCount;

        return new Vector3(
            Mathf.Cos(angle) * placementRadius,
            0f,
            Mathf.Sin(angle) * placementRadius
        );
    }

    private Vector3 GetHitShapeDirection2D(TelemetryEvent e, Vector3 markerPos)
    {
        // Returns the flat unit direction (y zeroed) from the projected attacker to the marker, so
        // shapes point along the line of attack.
        Vector3 attackerPos;
        if (TryGetAttackerPositionForEvent(e, out attackerPos))
        {
            Vector3 attackerOverlay = Project(attackerPos);
            Vector3 direction = markerPos - attackerOverlay;
            direction.y = 0f;

            // At a squared length of 0.0001 or less (distance 0.01) the direction is unusable, so
            // an attacker on top of the victim also gets +z, as an unknown attacker does.
            if (direction.sqrMagnitude > 0.0001f)
            {
                return direction.normalized;
            }
        }

        return Vector3.forward;
    }

    /// <summary>
    /// Normalization, layer choice and labels are forwarded unchanged to DeathVizHitPolicy.
    /// </summary>
    private string NormalizeHitKind(string hitKind)
    {
        return DeathVizHitPolicy.NormalizeHitKind(hitKind);
    }

    private string GetLayerForHitKind(string hitKind)
    {
        return DeathVizHitPolicy.GetLayerForHitKind(hitKind);
    }

    private Color GetHitColor(TelemetryEvent e, string hitKind)
    {
        // The policy receives the telemetry field and picks among the lethal, normal and
        // environment colors taken from the 3D style.
        return DeathVizHitPolicy.GetHitColor(
            e,
            hitKind,
            telemetry,
            DeathViz3DStyle.LethalAttackColor,
            DeathViz3DStyle.NormalAttackColor,
            DeathViz3DStyle.EnvironmentHitColor
        );
    }

    private string GetHitLabel(string hitKind, bool killingBlow)
    {
        return DeathVizHitPolicy.GetHitLabel(hitKind, killingBlow);
    }

    private float GetHitMarkerScale(string hitKind, bool killingBlow)
    {
        // A killing blow overrides the hit kind and always gets the largest factor, 1.55.
        if (killingBlow)
        {
            return 1.55f * DeathViz2DStyle.MarkerScale;
        }

        // Switches on the normalized kind; beam_or_cone and hitscan share one size, as do the
        // three area kinds. Example: a non-lethal melee hit gives 1.08 × MarkerScale.
        switch (NormalizeHitKind(hitKind))
        {
            case "projectile":
                return 0.78f * DeathViz2DStyle.MarkerScale;

            case "melee":
                return 1.08f * DeathViz2DStyle.MarkerScale;

            case "beam_or_cone":
            case "hitscan":
                return 0.76f * DeathViz2DStyle.MarkerScale;

            case "aoe_ground":
            case "persistent_area":
            case "aoe_blast":
                return 0.82f * DeathViz2DStyle.MarkerScale;

            case "dot":
                return 0.68f * DeathViz2DStyle.MarkerScale;

            case "environment":
                return 1.05f * DeathViz2DStyle.MarkerScale;
        }

        // Any kind not listed above, including empty or unrecognized ones, gets 0.74.
        return 0.74f * DeathViz2DStyle.MarkerScale;
    }

    private bool TryGetAttackerPositionForEvent(TelemetryEvent e, out Vector3 pos)
    {
        // The result is a world-space position that callers project; pos is zeroed first so it
        // holds a defined value on failure.
        pos = Vector3.zero;

        if (e == null || string.IsNullOrEmpty(e.attacker_id)) return false;

        // First tries the enemy track at or before the event time, placing the attacker where it
        // was when the hit happened.
        if (TryGetEnemyPositionAtOrBefore(e.attacker_id, e.t, out pos))
        {
            return true;
        }

        // Falls back to the first nearby-enemy snapshot with a matching id; that position was
        // stored with the death record, not at the event time. This path reads telemetry.death
        // directly.
        if (telemetry.death.nearby_enemies != null)
        {
            for (int i = 0; i < telemetry.death.nearby_enemies.Count; i++)
            {
                EnemySnapshot snap = telemetry.death.nearby_enemies[i];
                if (snap != null && snap.id == e.attacker_id)
                {
                    pos = VizUtil.Vec3(snap.pos);
                    return true;
                }
            }
        }

        return false;
    }

    private GameObject CreateHitMarker2D(
        GameObject parent,
        string name,
        Vector3 position,
        float scale,
        Color color,
        string hitKind)
    {
        string kind = NormalizeHitKind(hitKind);

        // Melee gets a cube marker. All other hit kinds use the regular marker.
        if (kind == "melee")
        {
            return CreatePrimitiveMarker(parent, name, position, scale, color, PrimitiveType.Cube);
        }

        return CreateMarker(parent, name, position, scale, color);
    }



    private void DrawPlayerStart()
    {
        // Intentionally disabled.
        // The death location now gets one labeled overlay marker below,
        // so it does not pop in/out during replay.
    }

    private void DrawKillerStart()
    {
        // Intentionally disabled.
        // The killer position already gets one labeled overlay marker below,
        // so it does not pop in/out during replay.
    }

    private bool TryGetReplayWindowPlayerStartOverlayPosition(out Vector3 pos)
    {
        pos = Vector3.zero;
        // Needs telemetry and a ready timeline; the trail is requested from the window start to
        // that same time, and its first point is taken as the player's position at the window
        // start.
        if (!(telemetry != null && timeline != null && timeline.IsReady))
        {
            return false;
        }

        List<Vector3> startTrail = DeathVizReplaySampleResolver.BuildPlayerWorldTrailUpToTime(
            telemetry,
            timeline.WindowStartTime,
            timeline.WindowStartTime,
            0f);

        if (startTrail == null || startTrail.Count == 0) return false;

        // Projected so it can replace the first point of the overlay-space context path.
        pos = Project(startTrail[0]);
        return true;
    }

    private bool TryGetReplayWindowEnemyStartOverlayPosition(string enemyId, out Vector3 pos)
    {
        pos = Vector3.zero;
        // Same as the player lookup but for one enemy id, which must be non-empty.
        if (!(telemetry != null && !string.IsNullOrEmpty(enemyId) && timeline != null && timeline.IsReady))
        {
            return false;
        }

        List<Vector3> startTrail = DeathVizReplaySampleResolver.BuildEnemyWorldTrailUpToTime(
            telemetry,
            enemyId,
            timeline.WindowStartTime,
            timeline.WindowStartTime,
            0f);

        if (startTrail == null || startTrail.Count == 0) return false;

        pos = Project(startTrail[0]);
        return true;
    }


    private void DrawPlayerDeathLocation(string attackKind)
    {
        // The death point comes straight from the recorded player position, projected into overlay
        // space.
        Vector3 p = Project(VizUtil.Vec3(telemetry.death.player_pos));

        GameObject marker = CreateMarker(
            GetLayerRoot("PlayerDeathLocation"),
            "DeathPoint_TetherDeathEndpoint",
            p,
            DeathViz2DStyle.DeathMarkerScale,
            DeathViz3DStyle.ActivePlayerTimeEndColor
        );

        string headerText = DeathVizLabelFormatter.FormatDeathPointLabel();
        Texture2D playerIcon = DeathVizRuntimeEnemyIconResolver.ResolvePlayer(telemetry);
        string footerText = DeathVizLabelFormatter.FormatPlayerLabel(telemetry);
        // The tooltip shows the player label above the death-point header, while the floating
        // label below shows only the header, offset 0.9 along +z.
        RegisterHoverTooltip2D(
            "PlayerDeathLocation",
            footerText + "\n" + headerText,
            p,
            DeathViz2DStyle.DeathColor,
            marker,
            null,
            null,
            null,
            0f,
            null,
            0f,
            playerIcon
        );
        AddLabel("PlayerDeathLocation", headerText, p + Vector3.forward * 0.9f, DeathViz2DStyle.DeathColor);
    }

    private void DrawPlayerContextPath()
    {
        // Needs telemetry, the death record and a ready timeline, because the trail spans from the
        // replay window start to the death time.
        if (!(telemetry != null && telemetry.death != null && timeline != null && timeline.IsReady)) return;

        List<Vector3> rawPath = DeathVizReplaySampleResolver.BuildPlayerWorldTrailUpToTime(
            telemetry,
            timeline.WindowStartTime,
            telemetry.death.t,
            0f);
        // Fewer than two samples cannot form a line, so nothing is drawn.
        if (rawPath == null || rawPath.Count < 2) return;

        List<Vector3> points = new List<Vector3>();
        for (int i = 0; i < rawPath.Count; i++)
        {
            points.Add(Project(rawPath[i]));
        }

        Vector3 startOverlay;
        // The start comes from the window-start trail and the end from the recorded death
        // position; both are pinned onto the projected path so the line meets the death marker
        // exactly.
        if (!TryGetReplayWindowPlayerStartOverlayPosition(out startOverlay)) return;

        Vector3 endOverlay = Project(VizUtil.Vec3(telemetry.death.player_pos));
        SnapContextPathEndpoints2D(points, startOverlay, endOverlay);

        // The gradient line uses the player time gradient plus PlayerContextPathColor, and the
        // result is kept in a field.
        playerContextPath = CreateLineGradient(
            GetLayerRoot("PlayerPath"),
            "PlayerContextPath",
            points,
            DeathViz2DStyle.GetPlayerContextPathWidth(),
            DeathViz3DStyle.CreatePlayerPathTimeGradient(),
            DeathViz2DStyle.PlayerContextPathColor
        );

        // A separate list copy is stored, so the stored path and the list handed to the tooltip
        // below do not share storage.
        playerContextFullPath2D = new List<Vector3>(points);

        if (playerContextPath != null)
        {
            Texture2D playerIcon = DeathVizRuntimeEnemyIconResolver.ResolvePlayer(telemetry);
            string footerText = DeathVizLabelFormatter.FormatPlayerLabel(telemetry);
            // Anchored at the last point, which after snapping is the death position.
            RegisterHoverTooltip2D(
                "PlayerPath",
                "PLAYER PATH\n" + footerText,
                points[points.Count - 1],
                DeathViz2DStyle.PlayerContextPathColor,
                playerContextPath.gameObject,
                playerContextPath,
                null,
                null,
                0f,
                points,
                DeathViz3DStyle.HoverTooltipPathRadiusPx,
                playerIcon
            );

            AddLabel(
                "PlayerPath",
                footerText,
                points[points.Count - 1] + Vector3.forward * 0.85f,
                DeathViz2DStyle.PlayerContextPathColor
            );
        }
    }

    private void DrawKiller(string attackKind)
    {
        // A missing killer record gives an empty id, which is still passed to
        // TryGetKillerPositionAtDeath.
        string killerId = telemetry.death.killer != null
            ? telemetry.death.killer.id
            : "";

        Vector3 killerPos;
        if (!TryGetKillerPositionAtDeath(killerId, out killerPos))
        {
            // Without a resolved killer position at death there is no killer
            // marker or tether to draw.
            return;
        }

        // Both tether endpoints are in overlay space; the nearby-enemy snapshot found by id feeds
        // the status-aware label.
        Vector3 p = Project(killerPos);
        Vector3 playerOverlay = Project(VizUtil.Vec3(telemetry.death.player_pos));
        EnemySnapshot killerSnap = FindNearbyEnemySnapshot(killerId);

        // The marker uses a fixed 0.416625 scale and DeathViz3DStyle.DeathColor, while its tooltip
        // and labels use KillerColor.
        GameObject marker = CreateMarker(
            GetLayerRoot("Killer"),
            "DeathPoint_TetherKillerEndpoint",
            p,
            0.416625f,
            DeathViz3DStyle.DeathColor
        );


        string killerType = telemetry.death.killer != null
            ? telemetry.death.killer.type
            : "";

        Texture2D killerIcon = DeathVizRuntimeEnemyIconResolver.ResolveKiller(telemetry);

        string killerName = DeathVizLabelFormatter.FormatKillerLabel(killerType, registryService);

        string statusAwareKillerName = DeathVizEnemyPolicy.BuildStatusAwareEnemyLabel(killerSnap, killerName);

        // Prefers the recorded killing-blow distance when positive; otherwise measures the
        // world-space distance before projection. Example: killer at (0, 0, 0), player at (3, 0,
        // 4), no recorded distance gives 5.
        float killerToPlayerDistance = telemetry.death.killing_blow_distance_to_player > 0f
            ? telemetry.death.killing_blow_distance_to_player
            : Vector3.Distance(killerPos, VizUtil.Vec3(telemetry.death.player_pos));

        string killerDistanceText = DeathVizLabelFormatter.FormatKillerDistanceLabel(killerToPlayerDistance);

        RegisterHoverTooltip2D(
            "Killer",
            statusAwareKillerName,
            p,
            DeathViz3DStyle.KillerColor,
            marker,
            null,
            null,
            null,
            0f,
            null,
            0f,
            killerIcon
        );

        // The name label beside the marker is added only when ShouldUseKillerReplayIdentityLabel2D
        // returns false.
        if (!ShouldUseKillerReplayIdentityLabel2D())
        {
            AddLabel(
                "Killer",
                statusAwareKillerName,
                p + Vector3.forward * 0.95f,
                DeathViz3DStyle.KillerColor
            );
        }

        List<Vector3> tetherPoints = new List<Vector3>
        {
            p,
            playerOverlay
        };

        // The tether color comes from GetTetherColor, using the attack kind passed into this
        // method.
        LineRenderer tether = CreateLine(
            GetLayerRoot("Killer"),
            "DeathPoint_KillerToDeathTether",
            tetherPoints,
            DeathViz2DStyle.KillerToDeathTetherWidth,
            GetTetherColor(attackKind)
        );

        if (tether != null)
        {
            // The tether tooltip joins the name, the distance and a fixed caption, anchored at the
            // midpoint; the distance label sits 0.7 along +z from that midpoint.
            RegisterHoverTooltip2D(
                "Killer",
                statusAwareKillerName + "\n" + killerDistanceText + "\nKILLER TO DEATH TETHER",
                Vector3.Lerp(p, playerOverlay, 0.5f),
                DeathViz3DStyle.KillerColor,
                tether.gameObject,
                tether,
                null,
                null,
                0f,
                tetherPoints,
                DeathViz3DStyle.HoverTooltipPathRadiusPx,
                killerIcon
            );

            AddLabel(
                "Killer",
                killerDistanceText,
                Vector3.Lerp(p, playerOverlay, 0.5f) + Vector3.forward * 0.7f,
                DeathViz3DStyle.KillerColor
            );
        }
    }


    private bool ShouldUseKillerReplayIdentityLabel2D()
    {
        // True only when layer controls exist, the killer path is switched on and the timeline is
        // ready.
        return layerControls != null
            && layerControls.ShowKillerPath
            && timeline != null
            && timeline.IsReady;
    }

    private void DrawKillerPath()
    {
        // Every link from telemetry to a non-empty killer id, plus a ready timeline, must exist,
        // because the trail is built per enemy id over the replay window.
        if (!(telemetry != null && telemetry.death != null && telemetry.enemy_tracks != null && telemetry.death.killer != null && !string.IsNullOrEmpty(telemetry.death.killer.id) && timeline != null && timeline.IsReady))
        {
            return;
        }

        string killerId = telemetry.death.killer.id;
        List<Vector3> rawPath = DeathVizReplaySampleResolver.BuildEnemyWorldTrailUpToTime(
            telemetry,
            killerId,
            timeline.WindowStartTime,
            telemetry.death.t,
            0f);
        if (rawPath == null || rawPath.Count < 2) return;

        List<Vector3> points = new List<Vector3>();
        for (int i = 0; i < rawPath.Count; i++)
        {
            points.Add(Project(rawPath[i]));
        }

        Vector3 startOverlay;
        // The start comes from the killer's own trail at the window start; if that cannot be
        // resolved, nothing is drawn.
        if (!TryGetReplayWindowEnemyStartOverlayPosition(killerId, out startOverlay))
        {
            return;
        }

        Vector3 killerWorldAtDeath;
        if (!TryGetKillerPositionAtDeath(killerId, out killerWorldAtDeath))
        {
            // This killer had a trail, but its final death position could not
            // be resolved. Do not draw a trail that pretends to end at the death point.
            return;
        }

        Vector3 endOverlay = Project(killerWorldAtDeath);

        // After snapping, the path runs from the window-start position to the projected killer
        // position at death, which is also the killer marker and tether endpoint.
        SnapContextPathEndpoints2D(points, startOverlay, endOverlay);

        killerContextPath = CreateLineGradient(
            GetLayerRoot("KillerPath"),
            "KillerPath",
            points,
            DeathViz2DStyle.GetKillerContextPathWidth(),
            DeathViz3DStyle.CreateKillerPathTimeGradient(),
            DeathViz3DStyle.KillerPathColor
        );

        // Kept as a separate copy, as with the player path.
        killerContextFullPath2D = new List<Vector3>(points);

        if (killerContextPath != null)
        {
            string killerType = telemetry.death.killer != null
                ? telemetry.death.killer.type
                : "";

            Texture2D killerIcon = DeathVizRuntimeEnemyIconResolver.ResolveKiller(telemetry);

            EnemySnapshot killerTooltipSnap = FindNearbyEnemySnapshot(killerId);
            string killerFooterText = DeathVizLabelFormatter.FormatKillerLabel(killerType, registryService);
            string statusAwareKillerFooterText = DeathVizEnemyPolicy.BuildStatusAwareEnemyLabel(killerTooltipSnap, killerFooterText);

            // When the status-aware label is null or whitespace, the tooltip shows only the
            // caption.
            string killerPathTooltip = "KILLER PATH";
            if (!string.IsNullOrWhiteSpace(statusAwareKillerFooterText))
                killerPathTooltip += "\n" + statusAwareKillerFooterText;

            RegisterHoverTooltip2D(
                "KillerPath",
                killerPathTooltip,
                points[points.Count - 1],
                DeathViz3DStyle.KillerColor,
                killerContextPath.gameObject,
                killerContextPath,
                null,
                null,
                0f,
                points,
                DeathViz3DStyle.HoverTooltipPathRadiusPx,
                killerIcon
            );

            // The footer label on the path end is only shown together with
            // the full context paths.
            if (layerControls != null && layerControls.ShowFullContextPaths)
            {
                AddLabel(
                    "KillerPath",
                    statusAwareKillerFooterText,
                    points[points.Count - 1] + Vector3.forward * 0.85f,
                    DeathViz3DStyle.KillerColor
                );
            }
        }
    }

    private void SnapContextPathEndpoints2D(List<Vector3> points, Vector3 startPos, Vector3 endPos)
    {
        // A null or empty list is left alone, and a one-point list only has its start replaced.
        // Example: [a, b, c] becomes [startPos, b, endPos].
        if (points == null || points.Count == 0) return;

        // These overlay positions were resolved in world space first, then
        // converted into overlay space; pin the path ends to them.
        points[0] = startPos;

        if (points.Count > 1)
        {
            points[points.Count - 1] = endPos;
        }
    }


    private Color GetProjectilePathColor2D(string projectileId, ProjectileTrack track, bool active)
    {
        // Active tracks start from the policy's active color and others from its static path
        // color; the lethality policy receives that base color and returns the final one.
        Color baseColor = active
            ? DeathVizProjectileVisualPolicy.GetActiveColor(track, telemetry)
            : DeathVizProjectileVisualPolicy.GetStaticPathColor(track, telemetry);

        return DeathVizProjectileLethalityPolicy.GetProjectilePathColor(
            telemetry,
            projectileId,
            track,
            baseColor
        );
    }

    private bool IsKillingProjectile2D(string projectileId, ProjectileTrack track)
    {
        return DeathVizProjectileLethalityPolicy.IsKillingProjectile(
            telemetry,
            projectileId,
            track
        );
    }

    private void ApplyProjectileLineVisual2D(LineRenderer line, Color color, bool killingProjectile)
    {
        if (line == null) return;

        // Both ends take the same color; killing projectiles get their own sorting order so they
        // can be layered apart from normal ones.
        line.startColor = color;
        line.endColor = color;
        line.sortingOrder = killingProjectile
            ? Projectile2DKillingSortingOrder
            : Projectile2DNormalSortingOrder;
    }

    private void ApplyProjectileObjectVisual2D(GameObject obj, Color color, bool killingProjectile)
    {
        if (obj == null) return;

        // Objects sort one step above the matching line order, so a projectile's marker draws over
        // its own path line.
        int sortingOrder = killingProjectile
            ? Projectile2DKillingSortingOrder + 1
            : Projectile2DNormalSortingOrder + 1;

        // Inactive children are included, so hidden parts already carry the color and order when
        // they are shown later.
        Renderer[] renderers = obj.GetComponentsInChildren<Renderer>(true);

        for (int ri = 0; ri < renderers.Length; ri++)
        {
            Renderer renderer = renderers[ri];
            if (renderer == null) continue;

            renderer.sortingOrder = sortingOrder;

            // Renderer.material gives this renderer its own material instance, so the color change
            // does not spread to other objects that share the material.
            if (renderer.material != null)
            {
                renderer.material.color = color;
            }
        }
    }

    private bool HasProjectileSamples(ProjectileTrack track)
    {
        return DeathVizProjectilePathResolver.HasProjectileSamples(track);
    }

    private bool HasDrawableProjectilePathSamples(ProjectileTrack track)
    {
        return DeathVizProjectilePathResolver.HasDrawableProjectilePathSamples(track);
    }

    private bool TryGetProjectileSpawnOverlayPosition(
        string projectileId,
        ProjectileTrack track,
        out Vector3 overlayPos)
    {
        overlayPos = Vector3.zero;

        Vector3 spawnPos;
        // The resolver works in world space with the local fallback delegate and a false flag;
        // only a successful result is projected, otherwise overlayPos stays zero.
        if (!DeathVizProjectilePathResolver.TryGetProjectileSpawnWorldPosition(
            telemetry,
            projectileId,
            track,
            TryResolveKillingProjectileFallbackStartFromKillerAtDeath,
            out spawnPos,
            false))
        {
            return false;
        }

        overlayPos = Project(spawnPos);
        return true;
    }

    private bool TryGetProjectileImpactOverlayPosition(
        string projectileId,
        ProjectileTrack track,
        out Vector3 overlayPos)
    {
        overlayPos = Vector3.zero;

        Vector3 impactPos;
        // Same pattern for the impact point: world lookup first, projection only on success.
        if (!DeathVizProjectilePathResolver.TryGetProjectileImpactWorldPosition(
            telemetry,
            projectileId,
            track,
            out impactPos,
            false))
        {
            return false;
        }

        overlayPos = Project(impactPos);
        return true;
    }

    private bool TryBuildOneSampleDamageBackedProjectilePath2D(
        string projectileId,
        ProjectileTrack track,
        out List<Vector3> points)
    {
        points = new List<Vector3>();

        // Only a track with exactly one sample and path evidence qualifies; one sample cannot form
        // a path, so this builds a two-point line from spawn to impact.
        if (!(track != null
            && track.samples != null
            && track.samples.Count == 1
            && track.has_projectile_path_evidence))
        {
            return false;
        }

        // The track must also have hit the player or carry damage evidence.
        if (!track.hit_player && !track.has_damage_evidence) return false;

        ProjectileSample one = track.samples[0];
        if (one == null) return false;

        Vector3 spawn;

        if (!DeathVizProjectilePathResolver.TryGetProjectileSpawnWorldPosition(
            telemetry,
            projectileId,
            track,
            TryResolveKillingProjectileFallbackStartFromKillerAtDeath,
            out spawn,
            false))
        {
            // When no spawn position resolves, the single sample's own position is used as the
            // start.
            spawn = VizUtil.Vec3(one.pos);
        }

        Vector3 impact;

        if (!TryGetProjectileImpactForOneSamplePath2D(projectileId, track, out impact))
        {
            return false;
        }

        // Spawn and impact within 0.05 of each other would give a line with almost no length, so
        // the path is rejected.
        if (Vector3.Distance(spawn, impact) <= 0.05f)
        {
            return false;
        }

        // Both points are world positions and nothing here is projected; on failure the list is
        // empty, not null.
        points.Add(spawn);
        points.Add(impact);

        return true;
    }

    private bool TryGetProjectileImpactForOneSamplePath2D(
        string projectileId,
        ProjectileTrack track,
        out Vector3 end)
    {
        end = Vector3.zero;

        // Prefers the resolver's impact; otherwise uses the victim position of the damage event
        // found by FindProjectileDamageEventForReplay2D.
        if (DeathVizProjectilePathResolver.TryGetProjectileImpactWorldPosition(
            telemetry,
            projectileId,
            track,
            out end,
            false))
        {
            return true;
        }

        TelemetryEvent firstDamageEvent = FindProjectileDamageEventForReplay2D(projectileId);

        // The victim position is used only when flagged, non-null and holding at least three
        // components.
        if (firstDamageEvent != null
            && firstDamageEvent.has_victim_position
            && firstDamageEvent.victim_pos != null
            && firstDamageEvent.victim_pos.Length >= 3)
        {
            end = VizUtil.Vec3(firstDamageEvent.victim_pos);
            return true;
        }

        return false;
    }

    private bool HasRenderableProjectilePath2D(string id, ProjectileTrack track, bool lethalFallbackAllowed)
    {
        // Checks run in order: no track fails; a visible path or an allowed lethal fallback
        // succeeds without building points; neither damage evidence nor a player hit fails; only
        // then are points built, and at least two are required.
        if (track == null) return false;
        if (DeathVizProjectileFilter.HasVisiblePath(track)) return true;
        if (lethalFallbackAllowed) return true;
        if (!track.has_damage_evidence && !track.hit_player) return false;

        List<Vector3> pts = BuildProjectilePathPointsForRendering(id, track);
        return pts != null && pts.Count >= 2;
    }

    private bool ShouldSuppressProjectilePathEndTriangle2D(ProjectileTrack track)
    {
        // Returns false for every track, so no end triangle is suppressed through this check.
        return false;
    }

    private bool TryResolveKillingProjectileFallbackStartFromKillerAtDeath(out Vector3 pos)
    {
        // Sets pos to zero and reports no position; this is the fallback delegate handed to the
        // projectile path resolver throughout this class.
        pos = Vector3.zero;
        return false;

    }

    private bool TryGetKillingProjectileFallbackStartWorldPosition(
        string projectileId,
        ProjectileTrack track,
        out Vector3 pos)
    {
        // Wraps the resolver with the same fallback delegate and false flag that the spawn lookups
        // use.
        return DeathVizProjectilePathResolver.TryGetKillingProjectileFallbackStartWorldPosition(
            telemetry,
            projectileId,
            track,
            TryResolveKillingProjectileFallbackStartFromKillerAtDeath,
            out pos,
            false);
    }



}
