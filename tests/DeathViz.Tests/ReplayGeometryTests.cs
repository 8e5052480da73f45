/*
 * Exercises the death replay's geometry and controls by calling them directly with hand-built
 * telemetry and scripted input, instead of a recorded run. The geometry class covers the per-layer
 * object factory, time-sampled positions and trails, path smoothing, projectile paths and their
 * replay windows, label layout and hover projection. The timeline class steps the replay clock,
 * the time freeze and the free camera through EngineLoop and Game, one frame or a span of seconds
 * at a time. Sizes and colours come from DeathVizVisualConfig, which BindConfig rebinds from .cfg
 * text at the start of each geometry test so no earlier test's values leak in. WalkingRun, Track,
 * S and Damage build the telemetry that every expected number below is traced from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;

// The rules of the 3D replay's geometry: the per-layer object factory, the sampled positions and trails, the
// projectile paths and their replay windows, label layout and the hover geometry, called directly with
// hand-built telemetry.
public class ReplayGeometryTests : PluginTest
{
    // ---------- LineGeometryRenderer ----------

    [Fact]
    public void TheLayerFactoryMakesNothingWithoutARootAndNamedReplayObjectsUnderItWithOne()
    {
        // Empty config text binds the defaults, so the multipliers a later test sets cannot affect
        // this one.
        BindConfig("");
        // No root is bound yet, so every factory must refuse: the object-returning ones give null
        // and the stacked-sphere one reports zero spheres made.
        var g = new LineGeometryRenderer();
        List<Vector3> two = new List<Vector3> { Vector3.zero, Vector3.one };
        Assert.Null(g.CreateDynamicLine("L", 0.1f, Color.red));
        Assert.Null(g.CreateLine("L", two, 0.1f, Color.red));
        Assert.Null(g.CreateStaticContextLineGradient("L", two, 0.1f, null, Color.red));
        Assert.Null(g.CreateHorizontalRing("R", Vector3.zero, 1f, 0.1f, Color.red));
        Assert.Null(g.CreateMarker("M", Vector3.zero, 1f, Color.red));
        Assert.Null(g.CreateOctahedronMarker("O", Vector3.zero, 1f, Color.red));
        Assert.Null(g.CreateConeMarker("C", Vector3.zero, Vector3.forward, 1f, 0.2f, Color.red));
        Assert.Null(g.CreatePersistentAreaCylinderMarker("Y", Vector3.zero, 1f, 1f, Color.red, 0.2f));
        Assert.Equal(0, g.CreateStackedSphereMarker("S", Vector3.zero, 3, 0.1f, 0.1f, Color.red));

        // The root sits away from the origin on purpose, so the position check further down can
        // tell world placement from placement relative to the root.
        GameObject root = new GameObject("Layer_Test");
        root.transform.position = new Vector3(100f, 5f, 0f);
        g.BindRoot(root);
        Vector3 at = new Vector3(1f, 2f, 3f);
        var made = new List<GameObject>
        {
            g.CreateDynamicLine("Dyn", 0.1f, Color.red).gameObject,
            g.CreateLine("Beam", two, 0.1f, Color.red).gameObject,
            g.CreateStaticContextLine("Ctx", two, 0.1f, Color.red).gameObject,
            g.CreateStaticContextLineGradient("Grad", two, 0.1f, null, Color.red).gameObject,
            g.CreateHorizontalRing("Ring", at, 1f, 0.1f, Color.red).gameObject,
            g.CreateMarker("Sphere", at, 1f, Color.red),
            g.CreateCubeMarker("Cube", at, 1f, Color.red),
            g.CreateOctahedronMarker("Octa", at, 1f, Color.red),
            g.CreateTetrahedronMarker("Tetra", at, 1f, Color.red),
            g.CreateConeMarker("Cone", at, Vector3.forward, 1f, 0.2f, Color.red),
            g.CreateTranslucentSphereMarker("Blast", at, 1f, Color.red, 0.1f),
            g.CreatePersistentAreaCylinderMarker("Area", at, 1f, 1f, Color.red, 0.2f),
        };
        // The stacked-sphere factory returns only a count, so its spheres Dot_0 to Dot_2 are
        // collected from the root's children by name prefix.
        Assert.Equal(3, g.CreateStackedSphereMarker("Dot", at, 3, 0.1f, 0.1f, Color.red));
        made.AddRange(root.GetComponentsInChildren<Renderer>(true).Select(r => r.gameObject).Where(o => o.name.StartsWith("Dot_")));

        // Every factory keeps the requested name, and creation order is preserved, so made[0] is
        // the dynamic line and made[1] the beam.
        Assert.Equal(new[] { "Dyn", "Beam", "Ctx", "Grad", "Ring", "Sphere", "Cube", "Octa", "Tetra", "Cone", "Blast", "Area", "Dot_0", "Dot_1", "Dot_2" }, made.Select(o => o.name));
        Assert.All(made, o =>
        {
            Assert.Same(root.transform, o.transform.parent);
            // Every replay object goes on layer 31 and has no collider, casts and receives no
            // shadows, and draws in render queue 3000, Unity's transparent queue.
            Assert.Equal(31, o.layer);
            Assert.Null(o.GetComponent<Collider>());
            Renderer r = o.GetComponent<Renderer>();
            Assert.Equal(ShadowCastingMode.Off, r.shadowCastingMode);
            Assert.False(r.receiveShadows);
            Assert.Equal(3000, r.sharedMaterial.renderQueue);
        });
        // No two objects share a material: each gets its own instance, so recolouring or
        // destroying one cannot reach another.
        Assert.Equal(made.Count, made.Select(o => o.GetComponent<Renderer>().sharedMaterial).Distinct().Count());
        // Non-line markers land exactly on the given world point (1,2,3), not at that point offset
        // by the root's (100,5,0).
        Assert.All(made.Where(o => o.GetComponent<LineRenderer>() == null && !o.name.StartsWith("Dot_")), o => Assert.Equal(at, o.transform.position));

        // A dynamic line starts enabled, in world space and empty, and is filled later through
        // SetLinePositions.
        LineRenderer dyn = made[0].GetComponent<LineRenderer>();
        Assert.True(dyn.enabled && dyn.useWorldSpace);
        Assert.Equal(0, dyn.positionCount);
        Assert.Equal(Color.red, dyn.startColor);
        Assert.Equal(Color.red, dyn.endColor);
        // A plain line keeps exactly the points it was given.
        Assert.Equal(two, Points(made[1].GetComponent<LineRenderer>()));
    }

    // The built-in sizes, each through its own DeathViz.3D hook, and colours through the name rules.
    [Fact]
    public void MarkersAndLinesGetTheirSizesShapesAndConfiguredColours()
    {
        // Each multiplier scales one kind of shape, and PlayerColor overrides the passed colour
        // for objects whose names match the player rule.
        BindConfig("[DeathViz.3D.Sizes]\nSphereScaleMultiplier = 2\nCubeScaleMultiplier = 3\nRingRadiusMultiplier = 2\nConeScaleMultiplier = 2\n"
            + "[DeathViz.3D.Widths]\nLineWidthMultiplier = 1.5\nRingWidthMultiplier = 2\n[DeathViz.Colors]\nPlayerColor = #00FF00FF\n");
        try
        {
            var g = new LineGeometryRenderer();
            g.BindRoot(new GameObject("Layer_Test"));
            Vector3 at = new Vector3(4f, 1f, -2f);

            // Traced: sphere size 0.5 × SphereScaleMultiplier 2 gives local scale 1, and the name
            // PlayerMarker picks up the configured green instead of the red passed in.
            GameObject sphere = g.CreateMarker("PlayerMarker", at, 0.5f, Color.red);
            Assert.Equal(Vector3.one, sphere.transform.localScale);
            Assert.Equal(new Color(0f, 1f, 0f, 1f), sphere.GetComponent<Renderer>().sharedMaterial.color);
            // Cube 0.4 × CubeScaleMultiplier 3 gives local scale 1.2.
            Assert.Equal(Vector3.one * 1.2f, g.CreateCubeMarker("Cube", at, 0.4f, Color.red).transform.localScale);
            // Measured by world bounds: the blast sphere of 1.5 spans 6, the area cylinder of
            // radius 2 and height 3 spans 4 across and 3 tall, and the octahedron of 0.7 spans
            // 0.7. Only the tetrahedron's height is checked, because its footprint is not square.
            AssertSize(Vector3.one * 6f, g.CreateTranslucentSphereMarker("Blast", at, 1.5f, Color.red, 0.08f));
            // The translucent sphere's alpha argument ends up as its material alpha.
            Assert.Equal(0.08f, g.CreateTranslucentSphereMarker("Blast2", at, 1f, Color.red, 0.08f).GetComponent<Renderer>().sharedMaterial.color.a, 4);
            AssertSize(new Vector3(4f, 3f, 4f), g.CreatePersistentAreaCylinderMarker("Area", at, 2f, 3f, Color.red, 0.2f));
            AssertSize(Vector3.one * 0.7f, g.CreateOctahedronMarker("Octa", at, 0.7f, Color.red));
            AssertSize(Vector3.one * 0.7f, g.CreateTetrahedronMarker("Tetra", at, 0.7f, Color.red), onlyY: true);

            // The player line width 0.2 × LineWidthMultiplier 1.5 gives 0.3 at both ends, in the
            // configured player green.
            LineRenderer line = g.CreateDynamicLine("PlayerLine", 0.2f, Color.red);
            Assert.Equal(new Color(0f, 1f, 0f, 1f), line.startColor);
            Assert.Equal(0.3f, line.startWidth, 5);
            Assert.Equal(0.3f, line.endWidth, 5);
            // The ring width 0.1 × RingWidthMultiplier 2 gives 0.3. Radius 2 ×
            // RingRadiusMultiplier 2 puts every one of the RingSegments looped points 4 from the
            // centre, at the centre's height.
            LineRenderer ring = g.CreateHorizontalRing("Ring", at, 2f, 0.1f, Color.red);
            Assert.True(ring.loop);
            Assert.Equal(0.3f, ring.startWidth, 5);
            Assert.Equal(DeathViz3DStyle.RingSegments, ring.positionCount);
            Assert.All(Points(ring), p =>
            {
                Assert.Equal(at.y, p.y, 4);
                Assert.Equal(4f, Vector3.Distance(p, at), 3);
            });

            // The tip is the pivot at the apex, the base lies length (1 × 2) behind it along the direction.
            GameObject cone = g.CreateConeMarker("Cone", at, Vector3.right, 1f, 0.25f, Color.red);
            // Traced: length 1 × ConeScaleMultiplier 2 spans x from 2 to 4 behind the tip, and
            // base radius 0.25 scaled the same way gives a base 1 across.
            Assert.Equal(at, cone.transform.position);
            Bounds coneBounds = cone.GetComponent<Renderer>().bounds;
            Assert.Equal(at.x, coneBounds.max.x, 3);
            Assert.Equal(at.x - 2f, coneBounds.min.x, 3);
            Assert.Equal(1f, coneBounds.size.y, 2);
            // Pointing up puts the base 2 below the tip, so a ground cone's tip marks the spot.
            GameObject up = g.CreateConeMarker("GroundCone", at, Vector3.up, 1f, 0.25f, Color.red);
            Assert.Equal(at.y - 2f, up.GetComponent<Renderer>().bounds.min.y, 3);

            // Four spheres rise 0.25 apart from the given point, and radius 0.1 gives each a local
            // scale of 0.2.
            Assert.Equal(4, g.CreateStackedSphereMarker("Dot", at, 4, 0.1f, 0.25f, Color.red));
            List<Transform> dots = Enumerable.Range(0, 4).Select(i => FindChild("Dot_" + i)).ToList();
            for (int i = 0; i < 4; i++)
            {
                Assert.Equal(at.y + 0.25f * i, dots[i].position.y, 4);
                Assert.Equal(Vector3.one * 0.2f, dots[i].localScale);
            }
        }
        finally
        {
            // Rebinding the defaults in finally keeps this test's multipliers and player colour
            // from reaching other tests, even when an assertion fails.
            BindConfig("");
        }
    }

    [Fact]
    public void TheDepthTestFlagReachesEveryMaterialTheLayerOwnsNowAndLater()
    {
        BindConfig("");
        var g = new LineGeometryRenderer();
        // The flag is set before a root exists and must still apply to every material created
        // afterwards.
        g.SetOverlayDepthTest(false);
        g.BindRoot(new GameObject("Layer_Test"));
        LineRenderer line = g.CreateDynamicLine("Line", 0.1f, Color.red);
        GameObject marker = g.CreateMarker("Marker", Vector3.zero, 1f, Color.red);
        // Depth test off means ZTest Always, so the overlay draws through scene geometry. Turning
        // it back on below gives LessEqual.
        Assert.Equal((float)CompareFunction.Always, ZTest(line));
        Assert.Equal((float)CompareFunction.Always, ZTest(marker.GetComponent<Renderer>()));

        // The replay recolours markers through Renderer.material.
        marker.GetComponent<Renderer>().material.color = new Color(1f, 0f, 0f, 0.5f);
        // Unity's Renderer.material swaps in a per-renderer copy on first access, so the flag has
        // to reach that copy as well as the materials the layer created.
        g.SetOverlayDepthTest(true);
        Assert.Equal((float)CompareFunction.LessEqual, ZTest(line));
        Assert.Equal((float)CompareFunction.LessEqual, ZTest(marker.GetComponent<Renderer>()));
        // A material created after the switch picks up the current flag.
        Assert.Equal((float)CompareFunction.LessEqual, ZTest(g.CreateCubeMarker("Later", Vector3.zero, 1f, Color.red).GetComponent<Renderer>()));
    }

    [Fact]
    public void StaticContextVisibilityTouchesOnlyRegisteredObjectsAndClearDropsTheMaterials()
    {
        // Only static context lines and objects passed to RegisterStaticContextObject are toggled;
        // dynamic lines and plain CreateLine beams stay as they are.
        BindConfig("");
        var g = new LineGeometryRenderer();
        g.BindRoot(new GameObject("Layer_Test"));
        List<Vector3> two = new List<Vector3> { Vector3.zero, Vector3.one };
        LineRenderer dynamic = g.CreateDynamicLine("Replay_Trail", 0.1f, Color.red);
        LineRenderer beam = g.CreateLine("Beam", two, 0.1f, Color.red);
        LineRenderer context = g.CreateStaticContextLine("ContextPath", two, 0.1f, Color.red);
        var gradient = new Gradient();
        // Blue at alpha 0.5 to green at alpha 1, so the graded line's end colours read those two
        // keys. A null gradient falls back to one flat colour at both ends.
        gradient.SetKeys(new[] { new GradientColorKey(new Color(0f, 0f, 1f, 1f), 0f), new GradientColorKey(new Color(0f, 1f, 0f, 1f), 1f) }, new[] { new GradientAlphaKey(0.5f, 0f), new GradientAlphaKey(1f, 1f) });
        LineRenderer graded = g.CreateStaticContextLineGradient("GradedPath", two, 0.1f, gradient, Color.red);
        LineRenderer flat = g.CreateStaticContextLineGradient("FlatPath", two, 0.1f, null, new Color(1f, 1f, 0f, 1f));
        GameObject sphere = g.CreateTranslucentSphereMarker("Blast", Vector3.zero, 1f, Color.red, 0.1f);
        g.RegisterStaticContextObject(sphere);

        Assert.Equal(new Color(0f, 0f, 1f, 0.5f), graded.startColor);
        Assert.Equal(new Color(0f, 1f, 0f, 1f), graded.endColor);
        Assert.Equal(new Color(1f, 1f, 0f, 1f), flat.startColor);
        Assert.Equal(new Color(1f, 1f, 0f, 1f), flat.endColor);

        // Expected activity, in order: dynamic line, beam, context line, graded line, flat line,
        // registered sphere.
        g.SetStaticContextVisible(false);
        Assert.Equal(new[] { true, true, false, false, false, false }, new[] { dynamic.gameObject, beam.gameObject, context.gameObject, graded.gameObject, flat.gameObject, sphere }.Select(o => o.activeSelf));
        g.SetStaticContextVisible(true);
        Assert.True(context.gameObject.activeSelf && sphere.activeSelf);

        // A null line is ignored without an exception.
        g.SetLinePositions(null, two);
        // A shorter second list replaces the first, so the point count drops from 3 to 1 instead
        // of keeping stale points.
        g.SetLinePositions(dynamic, new List<Vector3> { Vector3.one, Vector3.zero, Vector3.up });
        g.SetLinePositions(dynamic, new List<Vector3> { Vector3.up });
        Assert.Equal(new[] { Vector3.up }, Points(dynamic));

        // The materials are taken before Clear so the test can check that Clear destroyed them.
        Material[] materials = new Renderer[] { dynamic, context, sphere.GetComponent<Renderer>() }.Select(r => r.sharedMaterial).ToArray();
        g.Clear();
        // A destroyed Unity object compares equal to null only through Unity's overloaded ==, so
        // the test uses Assert.True here and not Assert.Null.
        Assert.All(materials, m => Assert.True(m == null));
        // Clear also drops the root, so the factories refuse again, as they did before BindRoot.
        Assert.Null(g.CreateMarker("AfterClear", Vector3.zero, 1f, Color.red));
    }

    // ---------- DeathVizReplaySampleResolver ----------

    [Fact]
    public void PositionsHoldAtTheTrackEndsAndInterpolateInBetweenAndHealthSteps()
    {
        // Traced from WalkingRun: the player stands at x = 2t for t = 0 to 3, with hp 100, 80, 60
        // and 40, and dies at t = 3.
        RunTelemetry run = WalkingRun();

        Vector3 pos;
        // Before the first sample the first position holds. At 1.5 the position is halfway between
        // (2,0,0) and (4,0,0). At 9 it stays at the last sample (6,0,0), not at the death
        // snapshot's position.
        Assert.True(DeathVizReplaySampleResolver.TryGetPlayerPositionAtTime(run, -1f, out pos));
        Assert.Equal(Vector3.zero, pos);
        Assert.True(DeathVizReplaySampleResolver.TryGetPlayerPositionAtTime(run, 1.5f, out pos));
        Assert.Equal(new Vector3(3f, 0f, 0f), pos);
        Assert.True(DeathVizReplaySampleResolver.TryGetPlayerPositionAtTime(run, 9f, out pos));
        Assert.Equal(new Vector3(6f, 0f, 0f), pos);
        // At t = 1, e1 is a third of the way from z = 0 to z = 6, so z = 2.
        Assert.True(DeathVizReplaySampleResolver.TryGetEnemyPositionAtTime(run, "e1", 1f, out pos));
        Assert.Equal(new Vector3(10f, 0f, 2f), pos);
        // An unknown id, an empty id and a run with no samples all report failure instead of a
        // default position.
        Assert.False(DeathVizReplaySampleResolver.TryGetEnemyPositionAtTime(run, "nobody", 1f, out pos));
        Assert.False(DeathVizReplaySampleResolver.TryGetEnemyPositionAtTime(run, "", 1f, out pos));
        Assert.False(DeathVizReplaySampleResolver.TryGetPlayerPositionAtTime(new RunTelemetry(), 1f, out pos));

        float hp;
        // Health steps instead of interpolating: 1.5 reads the t = 1 value 80, not 70, while
        // 1.9995 already reads the t = 2 value 60.
        Assert.True(DeathVizReplaySampleResolver.TryGetPlayerHealthAtTime(run, 1.5f, out hp));
        Assert.Equal(80f, hp);
        Assert.True(DeathVizReplaySampleResolver.TryGetPlayerHealthAtTime(run, 1.9995f, out hp));
        Assert.Equal(60f, hp);
        Assert.True(DeathVizReplaySampleResolver.TryGetPlayerHealthAtTime(run, -1f, out hp));
        Assert.Equal(100f, hp);
        // Just before death the health comes from the death snapshot, where −5 is clamped to 0,
        // and not from the t = 3 sample's 40.
        Assert.True(DeathVizReplaySampleResolver.TryGetPlayerHealthAtTime(run, 2.9995f, out hp));
        Assert.Equal(0f, hp);
        Assert.False(DeathVizReplaySampleResolver.TryGetPlayerHealthAtTime(new RunTelemetry(), 1f, out hp));
    }

    [Fact]
    public void TrailsRunFromTheWindowStartToTheCursorAndEndOnTheDeathRecordAtDeath()
    {
        RunTelemetry run = WalkingRun();
        // The last argument lifts each trail point by that height. The player trail uses 0.45 and
        // the enemy trails use 0.55.
        Vector3 lift = Vector3.up * 0.45f;

        // The window runs 0.5 to 2.5, so the trail starts at x = 1 and ends at the cursor's x = 5.
        List<Vector3> upTo = DeathVizReplaySampleResolver.BuildPlayerWorldTrailUpToTime(run, 0.5f, 2.5f, 0.45f);
        AssertNear(new Vector3(1f, 0f, 0f) + lift, upTo.First());
        AssertNear(new Vector3(5f, 0f, 0f) + lift, upTo.Last());
        // A cursor within 0.05 of the last sample replaces it, so the trail still ends at the cursor.
        AssertNear(new Vector3(4.02f, 0f, 0f) + lift, DeathVizReplaySampleResolver.BuildPlayerWorldTrailUpToTime(run, 0.5f, 2.01f, 0.45f).Last());
        // With the cursor at the death time, the trail ends on the death snapshot's (6.5,0,1), off
        // the line of the samples.
        AssertNear(new Vector3(6.5f, 0f, 1f) + lift, DeathVizReplaySampleResolver.BuildPlayerWorldTrailUpToTime(run, 0f, 3f, 0.45f).Last());

        // The from-time trail starts at the cursor and runs to the same death position.
        List<Vector3> from = DeathVizReplaySampleResolver.BuildPlayerWorldTrailFromTime(run, 2.5f, 3f, 0.45f);
        AssertNear(new Vector3(5f, 0f, 0f) + lift, from.First());
        AssertNear(new Vector3(6.5f, 0f, 1f) + lift, from.Last());
        // A window only 0.0005 long yields no points at all.
        Assert.Empty(DeathVizReplaySampleResolver.BuildPlayerWorldTrailFromTime(run, 2.9995f, 3f, 0.45f));

        Vector3 enemyLift = Vector3.up * 0.55f;
        // At 1.5, e1 is at z = 3. At death, e1 ends on its entry in the death snapshot's nearby
        // enemies, (11,0,7), not its last sample (10,0,6). e2 has no entry, so it ends on its last
        // sample.
        AssertNear(new Vector3(10f, 0f, 3f) + enemyLift, DeathVizReplaySampleResolver.BuildEnemyWorldTrailUpToTime(run, "e1", 0f, 1.5f, 0.55f).Last());
        AssertNear(new Vector3(11f, 0f, 7f) + enemyLift, DeathVizReplaySampleResolver.BuildEnemyWorldTrailUpToTime(run, "e1", 0f, 3f, 0.55f).Last());
        AssertNear(new Vector3(11f, 0f, 7f) + enemyLift, DeathVizReplaySampleResolver.BuildEnemyWorldTrailFromTime(run, "e1", 1.5f, 3f, 0.55f).Last());
        AssertNear(new Vector3(-4f, 0f, 6f) + enemyLift, DeathVizReplaySampleResolver.BuildEnemyWorldTrailUpToTime(run, "e2", 0f, 3f, 0.55f).Last());
    }

    // ---------- VisualPathSmoother ----------

    [Fact]
    public void SmoothingPassesThroughEveryPointAndNeverBridgesALongJump()
    {
        // Two three-point clusters 28 apart along x.
        var raw = new List<Vector3> { V(0, 0, 0), V(1, 0, 1), V(2, 0, 0), V(30, 0, 0), V(31, 0, 1), V(32, 0, 0) };
        var copy = new List<Vector3>(raw);

        // With 8 steps per segment and a jump limit of 0 nothing is split: 5 segments give 1 + 8 ×
        // 5 = 41 points, and raw point i sits at index 8i.
        List<Vector3> whole = VisualPathSmoother.SmoothForSingleLine(raw, 8, 0f);
        Assert.Equal(1 + 8 * 5, whole.Count);
        for (int i = 0; i < raw.Count; i++) AssertNear(raw[i], whole[8 * i]);

        // With a limit of 18, the 28 jump splits the path into two runs of 17 points each. Nothing
        // is drawn across the gap, and the input list is left unchanged.
        List<Vector3> split = VisualPathSmoother.SmoothForSingleLine(raw, 8, 18f);
        Assert.Equal(2 * (1 + 8 * 2), split.Count);
        Assert.DoesNotContain(split, p => p.x > 2.001f && p.x < 29.999f);
        AssertNear(raw[2], split[16]);
        AssertNear(raw[3], split[17]);
        Assert.Equal(copy, raw);

        // On an evenly spaced straight run both tangents of a segment match, so its middle sample is its midpoint.
        List<Vector3> even = VisualPathSmoother.SmoothForSingleLine(new List<Vector3> { V(0, 0, 0), V(2, 0, 0), V(4, 0, 0), V(6, 0, 0) }, 4, 18f);
        // Three segments of 4 steps give 13 points. The middle sample of segment i, at index 4i +
        // 2, lies at x = 2i + 1.
        Assert.Equal(13, even.Count);
        for (int i = 0; i < 3; i++) AssertNear(V(2 * i + 1, 0, 0), even[4 * i + 2]);

        // Two points are returned unchanged, without subdivision.
        Assert.Equal(new List<Vector3> { V(0, 0, 0), V(5, 0, 0) }, VisualPathSmoother.SmoothForSingleLine(new List<Vector3> { V(0, 0, 0), V(5, 0, 0) }, 8, 18f));
        // The repeated (1,0,0) is dropped, so 3 distinct points give 1 + 8 × 2 = 17.
        Assert.Equal(1 + 8 * 2, VisualPathSmoother.SmoothForSingleLine(new List<Vector3> { V(0, 0, 0), V(1, 0, 0), V(1, 0, 0), V(2, 0, 1) }, 8, 18f).Count);
    }

    // ---------- DeathVizProjectilePathResolver ----------

    [Fact]
    public void ProjectilePathsEndAtTheVictimForDirectHitsAtTheBlastForSplashAndKeepOnlyRealCurves()
    {
        // Traced cases: the direct hit skips its middle sample and ends at its victim, lifted to
        // 0.45. The splash keeps its samples and adds the unlifted blast origin. The straight
        // track, bowed by 0.2, is reduced to its endpoints. The arc, bowed by 1, keeps all three
        // points. The track without path evidence gets no path. The boomerang, which returns near
        // its start, keeps its turn.
        RunTelemetry run = new RunTelemetry();
        ProjectileTrack direct = Track(true, S(1f, 0, 1, 0), S(1.1f, 2, 2, 0), S(1.2f, 4, 1, 0));
        direct.hit_player = true;
        ProjectileTrack splash = Track(true, S(1f, 0, 1, 0), S(1.1f, 4, 3, 0), S(1.2f, 7, 1, 0));
        ProjectileTrack straight = Track(true, S(1f, 0, 1, 0), S(1.1f, 5, 1.2f, 0), S(1.2f, 10, 1, 0));
        ProjectileTrack arc = Track(true, S(1f, 0, 1, 0), S(1.1f, 5, 2f, 0), S(1.2f, 10, 1, 0));
        ProjectileTrack unproven = Track(false, S(1f, 0, 1, 0), S(1.2f, 10, 1, 0));
        ProjectileTrack boomerang = Track(true, S(1f, 0, 1, 0), S(1.1f, 3, 1, 3), S(1.2f, 0, 1, 0.02f));
        run.projectile_tracks["p1"] = direct;
        run.projectile_tracks["p2"] = splash;
        run.events.Add(Damage(2f, "p1", "projectile", victim: new[] { 5f, 0f, 0f }));
        TelemetryEvent blast = Damage(2f, "p2", "aoe_blast");
        blast.has_blast_origin = true;
        blast.blast_origin = new[] { 8f, 0f, 0f };
        run.events.Add(blast);

        Assert.Equal(new[] { V(0, 1, 0), V(5, 0.45f, 0) }, Path(run, "p1", direct));
        Assert.Equal(new[] { V(0, 1, 0), V(4, 3, 0), V(7, 1, 0), V(8, 0, 0) }, Path(run, "p2", splash));
        // The splash track is recognised through its aoe_blast damage event, and the direct hit is
        // not.
        Assert.True(DeathVizProjectilePathResolver.IsSplashOrAreaProjectileTrack(run, splash, false));
        Assert.False(DeathVizProjectilePathResolver.IsSplashOrAreaProjectileTrack(run, direct, false));
        Assert.Equal(new[] { V(0, 1, 0), V(10, 1, 0) }, Path(run, "p3", straight));
        Assert.Equal(3, Path(run, "p4", arc).Count);
        Assert.Empty(Path(run, "p5", unproven));
        Assert.Equal(3, Path(run, "p6", boomerang).Count);

        // The killing projectile with a single sample still gets a line to where the player died.
        run.death = new DeathSnapshot { killing_blow_hit_kind = "projectile", player_pos = new[] { 2f, 0f, 9f } };
        ProjectileTrack lethal = Track(true, S(1f, 0, 1, 0));
        lethal.is_killing_projectile = true;
        // The single sample connects to the death snapshot's position, lifted by 0.45.
        Assert.Equal(new[] { V(0, 1, 0), V(2, 0.45f, 9) }, Path(run, "p7", lethal));
    }

    [Fact]
    public void KillingProjectileEvidenceAndEndpointsFallBackInTheirOrder()
    {
        // Three events: a melee killing blow at t = 1, a killing projectile hit from another
        // inflictor at t = 2, and p1's own hit at t = 3.
        RunTelemetry run = new RunTelemetry { death = new DeathSnapshot { t = 5f, player_pos = new[] { 1f, 0f, 2f } } };
        TelemetryEvent anyKill = Damage(1f, "", "melee", killing: true);
        TelemetryEvent projectileKill = Damage(2f, "other", "projectile", killing: true);
        TelemetryEvent mine = Damage(3f, "p1", "projectile", victim: new[] { 3f, 0f, 3f });
        run.events.AddRange(new[] { anyKill, projectileKill, mine });

        // An event whose inflictor matches the id wins. For an unmatched id, false finds nothing,
        // while true falls back first to a killing projectile blow and, once that event is
        // removed, to any killing blow.
        Assert.Same(mine, DeathVizProjectilePathResolver.FindProjectileEvidenceEvent(run, "p1", false));
        Assert.Null(DeathVizProjectilePathResolver.FindProjectileEvidenceEvent(run, "pX", false));
        Assert.Same(projectileKill, DeathVizProjectilePathResolver.FindProjectileEvidenceEvent(run, "pX", true));
        run.events.Remove(projectileKill);
        Assert.Same(anyKill, DeathVizProjectilePathResolver.FindProjectileEvidenceEvent(run, "pX", true));

        ProjectileTrack track = Track(true, S(1f, 0, 1, 0), S(2f, 6, 1, 6));
        Vector3 end;
        // The end is the evidence event's victim position lifted to 0.45. With no evidence for pX,
        // the death snapshot's player position is used, lifted the same way.
        Assert.True(DeathVizProjectilePathResolver.TryGetKillingProjectileFallbackEndWorldPosition(run, "p1", track, out end, false));
        Assert.Equal(V(3, 0.45f, 3), end);
        Assert.True(DeathVizProjectilePathResolver.TryGetKillingProjectileFallbackEndWorldPosition(run, "pX", track, out end, false));
        Assert.Equal(V(1, 0.45f, 2), end);
        // An aoe_blast hit without a blast origin ends on the track's last sample, unlifted. Once
        // an origin is set, the path ends on that origin.
        mine.hit_kind = "aoe_blast";
        Assert.True(DeathVizProjectilePathResolver.TryGetKillingProjectileFallbackEndWorldPosition(run, "p1", track, out end, false));
        Assert.Equal(V(6, 1, 6), end);
        mine.has_blast_origin = true;
        mine.blast_origin = new[] { 7f, 0f, 7f };
        Assert.True(DeathVizProjectilePathResolver.TryGetKillingProjectileFallbackEndWorldPosition(run, "p1", track, out end, false));
        Assert.Equal(V(7, 0, 7), end);
    }

    // ---------- DeathVizProjectileReplayResolver ----------

    // Short flights stretch back from their end (0.85 s, 1.15 s for the killing one), windows past death
    // shift before it, the start never goes below 0, and 0.05 s of pad on each side.
    [Theory]
    [InlineData(false, 5f, 5.2f, 20f, 4.31f, true)]
    [InlineData(false, 5f, 5.2f, 20f, 4.29f, false)]
    [InlineData(false, 5f, 5.2f, 20f, 5.24f, true)]
    [InlineData(false, 5f, 5.2f, 20f, 5.26f, false)]
    [InlineData(true, 5f, 5.2f, 20f, 4.02f, true)]
    [InlineData(true, 5f, 5.2f, 20f, 3.98f, false)]
    [InlineData(false, 9.9f, 10.4f, 10f, 10.06f, false)]
    [InlineData(false, 9.9f, 10.4f, 10f, 9.12f, true)]
    [InlineData(false, 9.9f, 10.4f, 10f, 9.08f, false)]
    [InlineData(false, 0.1f, 0.2f, 10f, -0.04f, true)]
    public void ProjectilesLiveInAReplayWindowAroundTheirFlight(bool killing, float firstSeen, float lastSeen, float deathT, float t, bool alive)
    {
        // Traced first row: the 0.2 s flight stretches back 0.85 from 5.2 to 4.35, so with padding
        // it lives from 4.30 to 5.25. The killing one stretches 1.15 back to 4.05 and is padded to
        // 4.00. A window of 9.55 to 10.4 lies past the death at 10, so it shifts back 0.4 to 9.15
        // to 10.0 and is padded to 9.10 to 10.05. A start of 0.2 − 0.85 is clamped to 0 and padded
        // to −0.05.
        ProjectileTrack track = Track(true, S(firstSeen, 0, 0, 0));
        track.is_killing_projectile = killing;
        track.first_seen_t = firstSeen;
        track.last_seen_t = lastSeen;
        Assert.Equal(alive, DeathVizProjectileReplayResolver.IsProjectileAliveAtTime(track, t, deathT));
    }

    [Fact]
    public void OnlyProvenProjectilesThatTravelledOrReachedThePlayerGetAReplayActor()
    {
        RunTelemetry run = new RunTelemetry();
        // In order: a track that moved 3, one without evidence but killing, one that moved only
        // 0.5, the same 0.5 track marked as hitting the player, a single sample marked as a hit,
        // and the same single sample with a p6 damage event.
        ProjectileTrack travelled = Track(true, S(1f, 0, 1, 0), S(1.2f, 3, 1, 0));
        ProjectileTrack unproven = Track(false, S(1f, 0, 1, 0), S(1.2f, 3, 1, 0));
        unproven.is_killing_projectile = true;
        ProjectileTrack fizzled = Track(true, S(1f, 0, 1, 0), S(1.2f, 0.5f, 1, 0));
        ProjectileTrack fizzledOnPlayer = Track(true, S(1f, 0, 1, 0), S(1.2f, 0.5f, 1, 0));
        fizzledOnPlayer.hit_player = true;
        ProjectileTrack lone = Track(true, S(1f, 0, 1, 0));
        lone.hit_player = true;
        ProjectileTrack loneDirectHit = Track(true, S(1f, 0, 1, 0));
        loneDirectHit.hit_player = true;
        run.projectile_tracks["p6"] = loneDirectHit;
        run.events.Add(Damage(2f, "p6", "projectile", victim: new[] { 5f, 0f, 0f }));

        // Ids come from the position, p1 to p6, so only loneDirectHit has a matching damage event.
        // A hit flag alone does not qualify a single-sample track.
        Assert.Equal(new[] { true, false, false, true, false, true }, new[] { travelled, unproven, fizzled, fizzledOnPlayer, lone, loneDirectHit }
            .Select((track, i) => DeathVizProjectileReplayResolver.ShouldCreateReplayObject(run, "p" + (i + 1), track, null, false)));
    }

    [Fact]
    public void TheSpawnMarkerShowsFromJustBeforeToHalfASecondAfterTheFirstKnownTime()
    {
        ProjectileTrack launched = Track(true, S(4f, 0, 0, 0));
        launched.launch_t = 2f;
        launched.first_seen_t = 3f;
        // The marker is visible between 1.89 and 1.91 before the launch at 2, and stops between
        // 2.54 and 2.56 after it.
        Assert.Equal(new[] { false, true, true, false }, new[] { 1.89f, 1.91f, 2.54f, 2.56f }.Select(t => DeathVizProjectileReplayResolver.IsProjectileSpawnVisibleAtTime(launched, t)));

        // Without a launch time, first_seen_t 3 is used, so 2.95 is visible.
        launched.launch_t = -1f;
        Assert.True(DeathVizProjectileReplayResolver.IsProjectileSpawnVisibleAtTime(launched, 2.95f));
        // With neither time known, the negative time of the inserted first sample is passed over
        // and the t = 4 sample counts, so 3.95 shows and 3 does not.
        launched.first_seen_t = -1f;
        launched.samples.Insert(0, S(-1f, 0, 0, 0));
        Assert.True(DeathVizProjectileReplayResolver.IsProjectileSpawnVisibleAtTime(launched, 3.95f));
        Assert.False(DeathVizProjectileReplayResolver.IsProjectileSpawnVisibleAtTime(launched, 3f));
        // A launch time of exactly 0 still counts as known.
        launched.launch_t = 0f;
        Assert.True(DeathVizProjectileReplayResolver.IsProjectileSpawnVisibleAtTime(launched, 0.3f));
        // A track with no samples and no known times never shows a spawn marker.
        Assert.False(DeathVizProjectileReplayResolver.IsProjectileSpawnVisibleAtTime(Track(true), 0f));
    }

    [Fact]
    public void ReplayTrailsGrowAlongThePathWithReplayTime()
    {
        RunTelemetry run = new RunTelemetry();
        ProjectileTrack direct = Track(true, S(1f, 0, 0, 0), S(3f, 1, 0, 0));
        direct.hit_player = true;
        direct.first_seen_t = 1f;
        direct.last_seen_t = 3f;
        run.projectile_tracks["p1"] = direct;
        // The victim's y of −0.45 plus the lift puts the path's end at (10,0,0).
        run.events.Add(Damage(3f, "p1", "projectile", victim: new[] { 10f, -0.45f, 0f }));

        // Before the flight the trail is empty. At 2, halfway through the 1-to-3 flight, it
        // reaches halfway along the path to (5,0,0). Past the flight it is the whole path.
        Assert.Empty(Trail(run, direct, 0.9f));
        Assert.Equal(new[] { V(0, 0, 0), V(5, 0, 0) }, Trail(run, direct, 2f));
        Assert.Equal(new[] { V(0, 0, 0), V(10, 0, 0) }, Trail(run, direct, 5f));

        // Without damage evidence the samples are cut at the replay time mapped back onto the flight.
        ProjectileTrack sampled = Track(true, S(1f, 0, 0, 0), S(2f, 2, 0, 0), S(3f, 4, 0, 0));
        sampled.first_seen_t = 1f;
        sampled.last_seen_t = 3f;
        run.projectile_tracks["p2"] = sampled;
        // At 0.5 only the first sample is kept. At 2.5 the samples up to t = 2 are kept, and an
        // interpolated point at x = 3 ends the trail.
        Assert.Equal(new[] { V(0, 0, 0) }, Trail(run, sampled, 0.5f));
        Assert.Equal(new[] { V(0, 0, 0), V(2, 0, 0), V(3, 0, 0) }, Trail(run, sampled, 2.5f));
        ProjectileTrack quick = Track(true, S(1f, 0, 0, 0), S(1.2f, 2, 0, 0));
        quick.first_seen_t = 1f;
        quick.last_seen_t = 1.2f;
        run.projectile_tracks["p3"] = quick;
        // The 0.2 s flight is stretched over the 0.85 s from 0.35 to 1.2. At 0.775 that is
        // halfway, which maps back to flight time 1.1 and x = 1.
        AssertNear(V(1, 0, 0), Trail(run, quick, 0.775f).Last());
    }

    // ---------- ScreenLabelLayout ----------

    [Fact]
    public void LabelsClaimSpaceByPriorityThenOrderAndMoveOrHideWhenItIsTaken()
    {
        // A 1000 × 1000 area. The last argument reserves a rect that no label may take.
        Rect bounds = new Rect(0f, 0f, 1000f, 1000f);
        Rect anchor = new Rect(100f, 100f, 200f, 18f);
        var low = Label("low", anchor, 1, 0);
        var high = Label("high", anchor, 5, 1);
        var tieLater = Label("tie later", new Rect(600f, 600f, 100f, 18f), 0, 3);
        var tieEarlier = Label("tie earlier", new Rect(600f, 600f, 100f, 18f), 0, 2);
        var huge = Label("huge", new Rect(0f, 800f, 1200f, 18f), 9, 4);
        var blank = Label("", anchor, 9, 5);
        var blocked = Label("blocked", new Rect(400f, 400f, 100f, 18f), 0, 6);
        ScreenLabelLayout.Resolve(new List<ScreenLabelLayout.Item> { low, high, tieLater, tieEarlier, huge, blank, blocked }, bounds, new List<Rect> { new Rect(400f, 400f, 100f, 18f) });

        // The priority 5 label keeps its anchor, and the priority 1 label is moved so that even
        // with 4 px of padding they do not overlap.
        Assert.Equal(anchor, high.rect);
        Assert.True(low.visible);
        Assert.False(Pad(low.rect).Overlaps(Pad(high.rect)));
        // At equal priority the lower order value, 2, keeps the anchor and the order 3 label is
        // moved but stays visible.
        Assert.Equal(new Rect(600f, 600f, 100f, 18f), tieEarlier.rect);
        Assert.NotEqual(tieEarlier.rect, tieLater.rect);
        Assert.True(tieLater.visible);
        // A label 1200 wide cannot fit the 1000 wide area, so it is hidden.
        Assert.False(huge.visible);
        // An empty label stays visible but is never placed: its rect stays at the default.
        Assert.True(blank.visible);
        Assert.Equal(default(Rect), blank.rect);
        // The label anchored on the reserved rect is moved clear of it, with padding.
        Assert.True(blocked.visible);
        Assert.False(Pad(blocked.rect).Overlaps(Pad(new Rect(400f, 400f, 100f, 18f))));

        var stableLow = Label("low", anchor, 1, 0);
        var stableHigh = Label("high", anchor, 5, 1);
        // The stable-slot variant hides the lower-priority label instead of moving it.
        ScreenLabelLayout.ResolveStableSlots(new List<ScreenLabelLayout.Item> { stableLow, stableHigh }, bounds);
        Assert.True(stableHigh.visible);
        Assert.Equal(anchor, stableHigh.rect);
        Assert.False(stableLow.visible);
    }

    // ---------- DeathVizTooltipGeometry ----------

    [Fact]
    public void HoverGeometryProjectsWithGuiYDownAndClipsPathsAtTheNearPlane()
    {
        // A new camera sits at the origin looking along +z, so (0,0,10) projects to the screen
        // centre.
        Camera camera = new GameObject("Cam").AddComponent<Camera>();
        Rect screen = new Rect(0f, 0f, Screen.width, Screen.height);
        Vector2 gui;
        Assert.True(DeathVizTooltipGeometry.TryProjectWorldPointToGui(camera, screen, V(0, 0, 10), out gui));
        Assert.True(Vector2.Distance(new Vector2(Screen.width / 2f, Screen.height / 2f), gui) < 0.01f);
        // A point above the centre gets a smaller GUI y, because GUI y grows downward.
        Assert.True(DeathVizTooltipGeometry.TryProjectWorldPointToGui(camera, screen, V(0, 2, 10), out gui));
        Assert.True(gui.y < Screen.height / 2f);
        // Points behind the camera or off screen fail. The unclipped variant still projects the
        // off-screen one.
        Assert.False(DeathVizTooltipGeometry.TryProjectWorldPointToGui(camera, screen, V(0, 0, -10), out gui));
        Assert.False(DeathVizTooltipGeometry.TryProjectWorldPointToGui(camera, screen, V(100, 0, 10), out gui));
        Assert.True(DeathVizTooltipGeometry.TryProjectWorldPointToGuiUnclipped(camera, screen, V(100, 0, 10), out gui));

        // A path from behind the camera to in front of it: only the visible part counts, so its nearest
        // point to the screen centre is its far end, not a mirrored image of the part behind.
        Vector2 centre = new Vector2(Screen.width / 2f, Screen.height / 2f);
        // The expected distance is the horizontal screen offset of the visible end from the
        // centre.
        Vector3 far = V(2, 0, 10);
        float expected = camera.WorldToScreenPoint(far).x - centre.x;
        // Both point orders must give the same result, so the clipping does not depend on which
        // end lies behind the camera.
        foreach (List<Vector3> path in new[] { new List<Vector3> { V(2, 0, -10), far }, new List<Vector3> { far, V(2, 0, -10) } })
        {
            Assert.True(DeathVizTooltipGeometry.TryGetScreenDistanceToWorldPath(camera, path, centre, out float distance, out Vector3 closest));
            Assert.Equal(expected, distance, 2);
            AssertNear(far, closest);
            // A point on the visible part of the path projects onto it, at a distance of about 0.
            Vector3 near = camera.WorldToScreenPoint(V(2, 0, 2));
            Assert.True(DeathVizTooltipGeometry.TryGetScreenDistanceToWorldPath(camera, path, new Vector2(near.x, near.y), out distance, out _));
            Assert.True(distance < 0.01f);
        }
        // A path that lies wholly behind the camera has no visible part and fails.
        Assert.False(DeathVizTooltipGeometry.TryGetScreenDistanceToWorldPath(camera, new List<Vector3> { V(0, 0, -1), V(0, 0, -5) }, centre, out _, out _));

        GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
        cube.transform.position = V(0, 0, 10);
        // The centre falls inside the cube's projected bounds, so the distance is 0, and the depth
        // is the cube's distance of 10.
        Assert.True(DeathVizTooltipGeometry.TryGetGuiDistanceToRendererBounds(camera, screen, cube, centre, out float inside, out float depth));
        Assert.Equal(0f, inside);
        Assert.Equal(10f, depth, 3);
        // 300 px right of centre is outside the bounds, so the distance is large. Deactivating the
        // cube makes the lookup fail.
        Assert.True(DeathVizTooltipGeometry.TryGetGuiDistanceToRendererBounds(camera, screen, cube, centre + new Vector2(300f, 0f), out float outside, out _));
        Assert.True(outside > 200f);
        cube.SetActive(false);
        Assert.False(DeathVizTooltipGeometry.TryGetGuiDistanceToRendererBounds(camera, screen, cube, centre, out _, out _));
    }

    // ---------- helpers ----------

    // Binds the visual config from the given .cfg text, so sizes and colours do not depend on earlier tests.
    private void BindConfig(string cfg)
    {
        Directory.CreateDirectory(Root);
        string path = System.IO.Path.Combine(Root, "geometry.cfg");
        File.WriteAllText(path, cfg);
        DeathVizVisualConfig.Bind(new ConfigFile(path, false));
    }

    private static float ZTest(Renderer renderer)
    {
        // Reads the depth-test mode stored as an integer in the material's _ZTest property.
        return renderer.sharedMaterial.GetInt("_ZTest");
    }

    /// <summary>
    /// Compares world-space renderer bounds to three decimals. onlyY limits the check to height for
    /// shapes whose footprint does not match the expected box.
    /// </summary>
    private static void AssertSize(Vector3 expected, GameObject obj, bool onlyY = false)
    {
        Vector3 size = obj.GetComponent<Renderer>().bounds.size;
        Assert.Equal(expected.y, size.y, 3);
        if (onlyY) return;
        Assert.Equal(expected.x, size.x, 3);
        Assert.Equal(expected.z, size.z, 3);
    }

    /// <summary>
    /// Searches all loaded objects, so the name must be unique across everything the test run has
    /// created.
    /// </summary>
    private static Transform FindChild(string name) => Resources.FindObjectsOfTypeAll<GameObject>().Single(o => o.name == name).transform;

    private static List<Vector3> Points(LineRenderer line) => DeathVizTooltipGeometry.GetLinePoints(line);

    private static void AssertNear(Vector3 expected, Vector3 actual)
    {
        Assert.True(Vector3.Distance(expected, actual) < 0.001f, "expected " + expected + ", got " + actual);
    }

    private static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

    /// <summary>
    /// Grows a rect by 4 px on each side, the spacing the layout assertions require between labels.
    /// </summary>
    private static Rect Pad(Rect r) => new Rect(r.x - 4f, r.y - 4f, r.width + 8f, r.height + 8f);

    private static ScreenLabelLayout.Item Label(string text, Rect anchor, int priority, int order)
    {
        return new ScreenLabelLayout.Item { text = text, anchorRect = anchor, priority = priority, order = order };
    }

    // The player walks 2 m a second along x and dies at t=3 off its last sample; "e1" walks along z and
    // has a death snapshot, "e2" has none.
    private static RunTelemetry WalkingRun()
    {
        // Health falls 20 per second to 40 at t = 3, while the death snapshot records −5 and a
        // position off the sampled line.
        var run = new RunTelemetry();
        for (int i = 0; i <= 3; i++) run.player_samples.Add(new PlayerSample { t = i, hp = 100f - 20f * i, pos = new[] { 2f * i, 0f, 0f } });
        run.enemy_tracks["e1"] = new List<EnemySample> { new EnemySample { t = 0f, pos = new[] { 10f, 0f, 0f } }, new EnemySample { t = 3f, pos = new[] { 10f, 0f, 6f } } };
        run.enemy_tracks["e2"] = new List<EnemySample> { new EnemySample { t = 0f, pos = new[] { -4f, 0f, 0f } }, new EnemySample { t = 3f, pos = new[] { -4f, 0f, 6f } } };
        run.death = new DeathSnapshot { t = 3f, player_hp = -5f, player_pos = new[] { 6.5f, 0f, 1f } };
        run.death.nearby_enemies.Add(new EnemySnapshot { id = "e1", pos = new[] { 11f, 0f, 7f } });
        return run;
    }

    private static ProjectileTrack Track(bool pathEvidence, params ProjectileSample[] samples)
    {
        return new ProjectileTrack { has_projectile_path_evidence = pathEvidence, samples = samples.ToList() };
    }

    private static ProjectileSample S(float t, float x, float y, float z) => new ProjectileSample { t = t, pos = new[] { x, y, z } };

    private static TelemetryEvent Damage(float t, string inflictorId, string hitKind, float[] victim = null, bool killing = false)
    {
        // Every event is damage taken. A missing victim position becomes a zero array, so paths
        // that use it end at the origin plus any lift.
        return new TelemetryEvent { t = t, type = "damage_taken", inflictor_id = inflictorId, hit_kind = hitKind, victim_pos = victim ?? new float[3], is_killing_blow = killing };
    }

    private static List<Vector3> Path(RunTelemetry run, string id, ProjectileTrack track)
    {
        // The null and false arguments are the same in every call, so only the run, id and track
        // vary.
        return DeathVizProjectilePathResolver.BuildProjectileWorldPathPoints(run, id, track, null, false);
    }

    private static List<Vector3> Trail(RunTelemetry run, ProjectileTrack track, float t)
    {
        // Only the track and the replay time vary; the other arguments are fixed for every trail
        // case.
        return DeathVizProjectileReplayResolver.BuildProjectileWorldTrailUpToTime(run, track, t, 0f, 0f, 20f, null, false);
    }
}

// The replay's clock and controls: the timeline, the time freeze and the free camera, driven frame by frame.
public class ReplayTimelineTests : PluginTest
{
    /// <summary>
    /// Driver hooks the timeline's Update into the frame loop, so Tap and Game.Seconds drive it
    /// just as a running game would.
    /// </summary>
    [Fact]
    public void TheTimelineNeedsADeathAndScrubbingOrJumpingStopsAutoplay()
    {
        var input = new VizInputController();
        var timeline = new ReplayTimelineController();
        Driver(() => timeline.Update());
        // A run without a death cannot be replayed: the timeline is not ready, and F9 does not
        // start playback.
        timeline.BuildDataOnly(new RunTelemetry(), input);
        Assert.False(timeline.IsReady);
        Tap(KeyCode.F9);
        Assert.False(timeline.IsPlaying);

        // With a death at 20, the window opens 15 s earlier at 5 and the cursor starts on the
        // death.
        timeline.BuildDataOnly(new RunTelemetry { death = new DeathSnapshot { t = 20f } }, input);
        Assert.Equal(5f, timeline.WindowStartTime);
        Assert.Equal(20f, timeline.CursorTime);
        // Home jumps to the window start. F9 then plays in real time, so one second later the
        // cursor is near 6.
        Tap(KeyCode.Home);
        Tap(KeyCode.F9);
        Game.Seconds(1f);
        Assert.True(timeline.IsPlaying);
        Assert.Equal(6f, timeline.CursorTime, 1);

        // Holding the right arrow for half a second moves the cursor to about 7 and stops
        // autoplay.
        EngineLoop.PressKey(KeyCode.RightArrow);
        Game.Seconds(0.5f);
        EngineLoop.ReleaseKey(KeyCode.RightArrow);
        Game.Tick(1);
        Assert.False(timeline.IsPlaying);
        Assert.Equal(7f, timeline.CursorTime, 1);

        Tap(KeyCode.F9);
        // End jumps back to the death, and F9 there does not restart playback, because the cursor
        // is already at the end.
        Tap(KeyCode.End);
        Assert.False(timeline.IsPlaying);
        Assert.Equal(20f, timeline.CursorTime);
        Tap(KeyCode.F9);
        Assert.False(timeline.IsPlaying);
        Assert.Equal(20f, timeline.CursorTime);
    }

    // Hits inside the window are marked at their time (2 px), killing ones and the death moment in red (3 px).
    [Fact]
    public void TheTimelineBarMarksHitsAtTheirTimeAndAlwaysTheDeath()
    {
        var run = new RunTelemetry { death = new DeathSnapshot { t = 20f } };
        run.events.Add(new TelemetryEvent { t = 4f, type = "damage_taken" });
        run.events.Add(new TelemetryEvent { t = 8f, type = "damage_taken" });
        run.events.Add(new TelemetryEvent { t = 8f, type = "death" });
        var timeline = new ReplayTimelineController();
        timeline.BuildDataOnly(run, new VizInputController());
        // The bar starts 15 px inside a 470 px panel centred on the screen.
        float barX = Mathf.Round((Screen.width - 470f) * 0.5f) + 15f;

        // The hit at 4 lies before the window start at 5 and is not marked, and the event of type
        // death is not marked either. The hit at 8 gets a 2 px marker, and the death a 3 px one at
        // the bar's end.
        Assert.Equal(new[] { (barX + 87f, 2f), (barX + 437f, 3f) }, Markers(timeline));

        // The timeline reads run.events again on every draw, so the inserted event counts at once.
        // A killing blow at 8.01 gets the only 3 px marker, replacing both the death marker and
        // the hit 0.01 s away.
        run.events.Insert(0, new TelemetryEvent { t = 8.01f, type = "damage_taken", is_killing_blow = true });
        Assert.Equal(new[] { (barX + 86.5f, 3f) }, Markers(timeline));
        // Removes the screen UI built by the draws, so later tests start without it.
        DeathVizScreenUI.HideAll();
    }

    [Fact]
    public void TheFreezeSavesTheGamesScaleOnceAndOnlyRestoresWhatItSaved()
    {
        var time = new TimeControlService();
        Time.timeScale = 0.5f;
        // Restore without a prior Pause leaves the game's own scale of 0.5 alone.
        time.Restore(null);
        Assert.Equal(0.5f, Time.timeScale);

        // A second Pause must not save the already frozen 0, otherwise Restore would bring back 0
        // instead of 0.5.
        time.Pause(null);
        time.Pause(null);
        Assert.Equal(0f, Time.timeScale);
        time.Restore(null);
        Assert.Equal(0.5f, Time.timeScale);
        Assert.False(time.IsPaused);

        time.Pause(null);
        // Reset drops the saved scale, so Restore has nothing to bring back and the scale stays at
        // 0.
        time.Reset();
        time.Restore(null);
        Assert.Equal(0f, Time.timeScale);
        // Puts the global time scale back so later tests run at normal speed.
        Time.timeScale = 1f;
    }

    [Fact]
    public void CameraSpeedStaysInItsRangeControlSlowsMoreThanShiftSpeedsAndPitchStopsShortOfVertical()
    {
        var camera = new FreeCameraController();
        camera.Enter(new ManualLogSource("test"));
        Driver(() => camera.Update());
        Transform view = camera.ActiveCamera.transform;

        float plain = Move(view, KeyCode.W).magnitude;
        // Shift triples the plain speed, and Control with Shift gives a quarter of it, so Control
        // wins.
        Assert.InRange(Move(view, KeyCode.W, KeyCode.LeftShift).magnitude / plain, 2.99f, 3.01f);
        Assert.InRange(Move(view, KeyCode.W, KeyCode.LeftShift, KeyCode.LeftControl).magnitude / plain, 0.249f, 0.251f);

        // 40 scroll steps each way hit the clamps, 200 at the top and 2 at the bottom.
        for (int i = 0; i < 40; i++) { EngineLoop.Scroll(1f); Game.Tick(1); }
        Assert.Equal(200f, camera.CurrentMoveSpeed);
        for (int i = 0; i < 40; i++) { EngineLoop.Scroll(-1f); Game.Tick(1); }
        Assert.Equal(2f, camera.CurrentMoveSpeed);

        // Dragging with the right button down turns the pitch by 10 each frame for 20 frames, but
        // it stops at 89 degrees, short of vertical.
        EngineLoop.PressMouseButton(1);
        for (int i = 0; i < 20; i++) { EngineLoop.MoveMouse(0f, -10f); Game.Tick(1); }
        EngineLoop.ReleaseMouseButton(1);
        Game.Tick(1);
        Assert.Equal(89f, view.eulerAngles.x, 2);

        camera.Exit(new ManualLogSource("test"));
        // Exit resets the speed the scrolling changed to 25.
        Assert.Equal(25f, camera.CurrentMoveSpeed);
    }

    [Fact]
    public void TheCameraHidesOnlyActiveCanvasesAndTheDeathViewFromOverheadLooksFromBehindItsFacing()
    {
        GameObject shown = new GameObject("HUD");
        shown.AddComponent<Canvas>();
        GameObject hidden = new GameObject("Closed");
        hidden.AddComponent<Canvas>();
        hidden.SetActive(false);
        GameObject main = new GameObject("Main Camera") { tag = "MainCamera" };
        main.AddComponent<Camera>();
        // The game camera looks down at 60 degrees while facing +x, from 30 above the ground.
        main.transform.position = new Vector3(5f, 1f + 29f, 5f);
        main.transform.rotation = Quaternion.Euler(60f, 90f, 0f);

        var camera = new FreeCameraController();
        camera.Enter(new ManualLogSource("test"));
        // Enter hides the active HUD canvas.
        Assert.False(shown.activeSelf);
        // From overhead the death view is placed behind the facing, 14 back along −x and 21 up
        // from (5,0,5), and looks at a point 1 above the death position.
        camera.FocusOnPlayerDeath(new Vector3(5f, 0f, 5f), null);
        Transform view = camera.ActiveCamera.transform;
        Assert.True(Vector3.Distance(new Vector3(-9f, 21f, 5f), view.position) < 0.001f);
        Assert.True(Vector3.Angle(new Vector3(5f, 1f, 5f) - view.position, view.forward) < 0.01f);

        camera.Exit(null);
        // Exit re-enables only the canvases Enter hid: the one that was already inactive stays
        // off, and the free camera is gone.
        Assert.True(shown.activeSelf);
        Assert.False(hidden.activeSelf);
        Assert.Null(camera.ActiveCamera);
    }

    private static void Tap(KeyCode key)
    {
        // One tick after the tap lets Update see it before the next assertion.
        EngineLoop.TapKey(key);
        Game.Tick(1);
    }

    // Holds the keys half a second, lets the camera come to rest and returns how far it went.
    private static Vector3 Move(Transform view, params KeyCode[] keys)
    {
        Vector3 before = view.position;
        foreach (KeyCode key in keys) EngineLoop.PressKey(key);
        Game.Seconds(0.5f);
        foreach (KeyCode key in keys) EngineLoop.ReleaseKey(key);
        // The 90 idle frames let the camera's motion come to rest, so the measured distance
        // includes all of it.
        Game.Tick(90);
        return view.position - before;
    }

    // The timeline bar's hit markers drawn by one OnGUI: (x, width) of the 12 px high images 2 or 3 px wide.
    private static (float, float)[] Markers(ReplayTimelineController timeline)
    {
        // One full GUI frame builds the images, which are then picked out by name and by their 12
        // px height with a width of 2 or 3 px, and sorted by x.
        DeathVizScreenUI.BeginFrame();
        timeline.OnGUI();
        DeathVizScreenUI.EndFrame();
        return UnityEngine.Object.FindObjectsOfType<Image>()
            .Where(i => i.gameObject.activeInHierarchy && i.name.StartsWith("DeathViz_UI_Image_"))
            .Select(i => i.GetComponent<RectTransform>())
            .Where(r => r.sizeDelta.y == 12f && (r.sizeDelta.x == 2f || r.sizeDelta.x == 3f))
            .Select(r => (r.anchoredPosition.x, r.sizeDelta.x))
            .OrderBy(m => m.Item1)
            .ToArray();
    }

    private static void Driver(Action update)
    {
        // The controllers are driven from outside the engine's own update, so a small
        // MonoBehaviour forwards each Update to the given callback.
        new GameObject("Driver").AddComponent<FrameDriver>().OnUpdate = update;
    }

    private sealed class FrameDriver : MonoBehaviour
    {
        public Action OnUpdate;

        private void Update() => OnUpdate?.Invoke();
    }
}
