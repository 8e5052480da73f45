using System.Collections.Generic;
using UnityEngine;


public sealed partial class DeathViz2DGeometryRenderer
{
    private void CreateActiveReplayObjects()
    {
        GameObject playerLayer = GetLayerRoot("PlayerPath");
        playerActiveTrail = CreateDynamicLine(
            playerLayer,
            "PlayerActiveTrail",
            DeathViz2DStyle.GetPlayerReplayPathWidth(),
            DeathViz2DStyle.PlayerActivePathColor);
        playerActiveMarker = CreateMarker(
            playerLayer,
            "PlayerActiveMarker",
            Vector3.zero,
            DeathViz2DStyle.PlayerMarkerScale,
            DeathViz2DStyle.PlayerMarkerColor);
        ResetActiveReplayObject2D(playerActiveTrail, playerActiveMarker);

        GameObject killerLayer = GetLayerRoot("KillerPath");
        killerActiveTrail = CreateDynamicLine(
            killerLayer,
            "KillerActiveTrail",
            DeathViz2DStyle.GetKillerReplayPathWidth(),
            DeathViz3DStyle.ActiveKillerColor);
        killerActiveMarker = CreateMarker(
            killerLayer,
            "KillerActiveMarker",
            Vector3.zero,
            DeathViz2DStyle.KillerMarkerScale,
            DeathViz3DStyle.ActiveKillerColor);
        ResetActiveReplayObject2D(killerActiveTrail, killerActiveMarker);

        CreateEnemyReplay2DObjects();
        CreateActiveProjectileObjects();
        CreateAttackReplay2DObjects();
    }

    /// <summary>
    /// Replay objects start empty and hidden; the forced update that follows Build places them at
    /// the cursor.
    /// </summary>
    private static void ResetActiveReplayObject2D(LineRenderer trail, GameObject marker)
    {
        if (trail != null) trail.positionCount = 0;
        if (marker != null) marker.SetActive(false);
    }

    /// <summary>
    /// Roles follow the 2D context paths (GetEnemyRoleLayer), so a replay trail and the context
    /// path it trims belong to the same enemy set. The titles contain "REPLAY", which is how
    /// RegisterActiveReplayHoverTargets finds and removes their tooltips on the next pass.
    /// </summary>
    private void CreateEnemyReplay2DObjects()
    {
        attackerReplayStates.Clear();
        sawOnlyReplayStates.Clear();

        if (telemetry == null || telemetry.death == null) return;

        List<EnemySnapshot> enemies = DeathVizEnemyPolicy.GetReplayEnemySnapshots(telemetry);
        for (int i = 0; i < enemies.Count; i++)
        {
            EnemySnapshot enemy = enemies[i];
            if (enemy == null || !DeathVizEnemyPolicy.ShouldBuildMovementReplay(telemetry, enemy)) continue;

            string role = DeathVizCombatColorPolicy.GetEnemyRoleLayer(enemy, telemetry);
            EnemyReplay2DState state = new EnemyReplay2DState();
            float width;
            float markerScale;
            List<EnemyReplay2DState> states;

            if (role == "Attackers")
            {
                state.layerKey = "attacker_replay_paths";
                state.replayTitle = "ATTACKER REPLAY";
                state.color = DeathViz3DStyle.GetActiveAttackerTimeColor(1f);
                width = DeathViz2DStyle.GetAttackerReplayPathWidth();
                markerScale = DeathViz2DStyle.AttackerMarkerScale;
                states = attackerReplayStates;
            }
            else if (role == "SawButDidNotAttack" && !IsUnknownEnemyType(enemy.type))
            {
                state.layerKey = "saw_only_replay_paths";
                state.replayTitle = "SAW-ONLY REPLAY";
                state.color = DeathViz3DStyle.GetActiveSawOnlyTimeColor(1f);
                width = DeathViz2DStyle.GetSawOnlyReplayPathWidth();
                markerScale = DeathViz2DStyle.SawOnlyMarkerScale;
                states = sawOnlyReplayStates;
            }
            else
            {
                continue;
            }

            GameObject layerRoot = GetLayerRoot(state.layerKey);
            if (layerRoot == null) continue;

            state.snapshot = enemy;
            state.enemyId = enemy.id;
            state.activeTrail = CreateDynamicLine(layerRoot, state.replayTitle + "_" + enemy.id + "_Trail", width, state.color);
            state.activeMarker = CreateMarker(layerRoot, state.replayTitle + "_" + enemy.id + "_Marker", Vector3.zero, markerScale, state.color);
            ResetActiveReplayObject2D(state.activeTrail, state.activeMarker);
            states.Add(state);
        }
    }

    private void UpdateActiveReplay(bool force)
    {
        if (telemetry == null || timeline == null || !timeline.IsReady)
        {
            // A NaN lastCursorT marks the replay as already hidden, so this runs once per loss of
            // the timeline, and the first ready cursor afterwards always counts as moved.
            if (!force && float.IsNaN(lastCursorT)) return;
            HideActiveReplay2DObjects();
            lastCursorT = float.NaN;
            return;
        }

        float cursorT = timeline.CursorTime;
        // Cursor moves under 1 ms are ignored unless forced, as in the 3D replay.
        if (!force && Mathf.Abs(cursorT - lastCursorT) < 0.001f) return;
        lastCursorT = cursorT;

        UpdateActivePlayerTrail(cursorT);
        UpdateActivePlayerMarker();
        UpdateActiveKillerTrail(cursorT);
        UpdateActiveKillerMarker();
        UpdateActiveEnemyReplay(cursorT, attackerReplayStates, layerControls.ShouldShowAttackerReplayPaths);
        UpdateActiveEnemyReplay(cursorT, sawOnlyReplayStates, layerControls.ShouldShowSawOnlyReplayPaths);
        UpdateActiveProjectileReplay(cursorT);
        UpdateAttackReplay2D(cursorT);
        ApplyActiveReplayColors();
        RegisterActiveReplayHoverTargets();
    }

    private void HideActiveReplay2DObjects()
    {
        ResetActiveReplayObject2D(playerActiveTrail, playerActiveMarker);
        ResetActiveReplayObject2D(killerActiveTrail, killerActiveMarker);
        HideEnemyReplay2DStates(attackerReplayStates);
        HideEnemyReplay2DStates(sawOnlyReplayStates);

        for (int i = 0; i < projectileReplayStates.Count; i++)
        {
            ProjectileReplay2DState state = projectileReplayStates[i];
            if (state != null) ResetActiveReplayObject2D(state.activeTrail, state.activeTriangle);
        }

        // Without a ready timeline the attack replay updater hides every state and its labels.
        UpdateAttackReplay2D(0f);

        // With nothing active, this pass only removes the replay tooltips of the previous one.
        if (telemetry != null) RegisterActiveReplayHoverTargets();
    }

    private static void HideEnemyReplay2DStates(List<EnemyReplay2DState> states)
    {
        for (int i = 0; i < states.Count; i++)
        {
            EnemyReplay2DState state = states[i];
            if (state == null) continue;

            ResetActiveReplayObject2D(state.activeTrail, state.activeMarker);
            if (state.activeTrail != null) state.activeTrail.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Points are stored with the same per-name overlay lift as the markers, so GetPosition and
    /// the tooltip path read back exactly what is drawn.
    /// </summary>
    private void SetLinePositions(LineRenderer line, List<Vector3> points)
    {
        if (line == null) return;

        if (points == null || points.Count == 0)
        {
            line.positionCount = 0;
            return;
        }

        GameObject layerRoot = line.transform.parent != null ? line.transform.parent.gameObject : null;
        List<Vector3> lifted = ApplyDeterministic2DOverlayDepth(layerRoot, line.gameObject.name, points);
        line.positionCount = lifted.Count;
        line.SetPositions(lifted.ToArray());
    }

    private Material GetLineMaterial()
    {
        if (lineMaterial == null)
        {
            lineMaterial = Create2DOverlayMaterial("DeathViz2D_LineMaterial");
            Configure2DOverlayLineMaterial(lineMaterial, layerControls.OverlayDepthTest);
        }

        return lineMaterial;
    }

    private Material GetMarkerMaterial()
    {
        if (markerMaterial == null)
        {
            markerMaterial = Create2DOverlayMaterial("DeathViz2D_MarkerMaterial");
            Configure2DOverlayMarkerMaterial(markerMaterial, layerControls.OverlayDepthTest);
        }

        return markerMaterial;
    }

    /// <summary>
    /// The colored shader multiplies vertex colors by _Color, so with a white _Color lines show
    /// their start/end colors and markers show their own .color, alpha included. The UI default
    /// material does the same and is the fallback.
    /// </summary>
    private static Material Create2DOverlayMaterial(string materialName)
    {
        Shader shader = Shader.Find("Hidden/Internal-Colored");
        if (shader == null) shader = Shader.Find("Sprites/Default");
        if (shader == null) return UIAssets.CreateOverlayMaterial(materialName);

        Material material = new Material(shader);
        material.name = materialName;
        material.hideFlags = HideFlags.HideAndDontSave;
        material.color = Color.white;
        return material;
    }

    private static void Configure2DOverlayLineMaterial(Material material, bool depthTest)
    {
        Configure2DOverlayBlend(material);
        Configure2DOverlayMaterialDepth(material, depthTest);
    }

    private static void Configure2DOverlayMarkerMaterial(Material material, bool depthTest)
    {
        Configure2DOverlayBlend(material);
        Configure2DOverlayMaterialDepth(material, depthTest);
    }

    private static void Configure2DOverlayBlend(Material material)
    {
        if (material == null) return;

        material.SetOverrideTag("RenderType", "Transparent");
        material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        // 0 is CullMode.Off: both faces draw, whichever side of the plane the camera is on.
        material.SetInt("_Cull", 0);
    }

    /// <summary>
    /// Depth test on: the overlay sits in world space and nearer level geometry hides it, in the
    /// transparent queue. Off: it always passes the depth test and draws in the overlay queue,
    /// after the level. It never writes depth, so overlapping overlay shapes never cut each other.
    /// </summary>
    private static void Configure2DOverlayMaterialDepth(Material material, bool enabled)
    {
        if (material == null) return;

        material.SetInt("_ZTest", (int)(enabled
            ? UnityEngine.Rendering.CompareFunction.LessEqual
            : UnityEngine.Rendering.CompareFunction.Always));
        material.SetInt("_ZWrite", 0);
        material.renderQueue = enabled ? 3000 : 4000;
    }

    private void AttachZoomWidthStabilizer(LineRenderer line, float width)
    {
        if (line == null) return;

        // Reused when present, so a line whose width is set again keeps a single stabilizer.
        DeathViz2DLineZoomWidthStabilizer stabilizer = line.GetComponent<DeathViz2DLineZoomWidthStabilizer>();
        if (stabilizer == null) stabilizer = line.gameObject.AddComponent<DeathViz2DLineZoomWidthStabilizer>();
        stabilizer.Configure(line, width);
    }

    private LineRenderer CreateCircleLine(GameObject parent, string name, Vector3 center, float radius, float width, Color color)
    {
        radius = DeathVizVisualConfig.Apply2DRingRadius(name, radius);
        width = DeathVizVisualConfig.Apply2DRingWidth(name, width);

        LineRenderer ring = CreateDynamicLine(parent, name, width, color);
        if (ring == null) return null;

        // CreateDynamicLine applies the plain line multiplier, which the ring width already holds,
        // so the ring width is set again.
        ring.startWidth = width;
        ring.endWidth = width;
        AttachZoomWidthStabilizer(ring, width);

        // The same 72-segment outline that circle hover tests use; the last point closes it.
        SetLinePositions(ring, DeathVizTooltipGeometry.BuildHorizontalCirclePoints(center, radius));
        return ring;
    }

    private GameObject CreateFlatDiscMarker2D(GameObject parent, string name, Vector3 center, float radius, Color color)
    {
        if (parent == null) return null;

        const int Segments = 48;
        radius = Mathf.Max(0.001f, radius);
        List<Vector3> vertices = new List<Vector3> { Vector3.zero };
        List<int> triangles = new List<int>();
        for (int i = 0; i < Segments; i++)
        {
            float angle = i / (float)Segments * Mathf.PI * 2f;
            vertices.Add(new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
        }

        for (int i = 0; i < Segments; i++)
        {
            AddFlatTriangle2D(triangles, vertices, 0, 1 + i, 1 + (i + 1) % Segments);
        }

        return CreateFlatMeshMarker2D(parent, name, center, Vector3.forward, vertices, triangles, color);
    }

    /// <summary>
    /// Same look as the legend's DrawPersistentAreaXPattern, in radius units: a 3 by 3 grid of
    /// crosses at -0.52, 0 and 0.52 of the radius, masked at 0.8 of the radius, each arm reaching
    /// 0.077 of the radius along both axes, strokes 0.0475 of the radius thick.
    /// </summary>
    private GameObject CreatePersistentAreaXPatternMarker2D(GameObject parent, string name, Vector3 center, float radius, Color color)
    {
        if (parent == null) return null;

        // Scaled like the outer ring drawn around it, so the hatch stays inside that circle.
        radius = Mathf.Max(0.05f, DeathVizVisualConfig.Apply2DRingRadius(name, radius));

        const int Rows = 3;
        const float PatternExtent = 0.52f;
        const float CircularMask = 0.80f;
        float armSpan = radius * 0.11f * 0.70f;
        float thickness = radius * 0.0475f;
        Vector3 rising = new Vector3(armSpan, 0f, armSpan);
        Vector3 falling = new Vector3(armSpan, 0f, -armSpan);

        List<Vector3> vertices = new List<Vector3>();
        List<int> triangles = new List<int>();
        for (int row = 0; row < Rows; row++)
        {
            float z = Mathf.Lerp(-PatternExtent, PatternExtent, row / (float)(Rows - 1));
            for (int column = 0; column < Rows; column++)
            {
                float x = Mathf.Lerp(-PatternExtent, PatternExtent, column / (float)(Rows - 1));
                if (x * x + z * z > CircularMask * CircularMask) continue;

                Vector3 crossCenter = new Vector3(x * radius, 0f, z * radius);
                AddFlatSegment2D(vertices, triangles, crossCenter - rising, crossCenter + rising, thickness);
                AddFlatSegment2D(vertices, triangles, crossCenter - falling, crossCenter + falling, thickness);
            }
        }

        return CreateFlatMeshMarker2D(parent, name, center, Vector3.forward, vertices, triangles, color);
    }

    /// <summary>
    /// Length runs along direction and width across it; both go through the marker scale, so the
    /// diamond keeps its proportions.
    /// </summary>
    private GameObject CreateFlatDiamondMarker2D(GameObject parent, string name, Vector3 center, Vector3 direction, float width, float length, Color color)
    {
        if (parent == null) return null;

        float halfWidth = DeathVizVisualConfig.Apply2DMarkerScale(name, width) * 0.5f;
        float halfLength = DeathVizVisualConfig.Apply2DMarkerScale(name, length) * 0.5f;
        List<Vector3> vertices = new List<Vector3>
        {
            new Vector3(0f, 0f, halfLength),
            new Vector3(halfWidth, 0f, 0f),
            new Vector3(0f, 0f, -halfLength),
            new Vector3(-halfWidth, 0f, 0f),
        };
        List<int> triangles = new List<int>();
        AddFlatTriangle2D(triangles, vertices, 0, 1, 2);
        AddFlatTriangle2D(triangles, vertices, 0, 2, 3);

        return CreateFlatMeshMarker2D(parent, name, center, direction, vertices, triangles, color);
    }

    /// <summary>
    /// The triangle is centred on its length: the tip sits half a length ahead of center along
    /// direction, the base half a length behind.
    /// </summary>
    private GameObject CreateFlatCenteredTriangleMarker2D(GameObject parent, string name, Vector3 center, Vector3 direction, float length, float halfWidth, Color color)
    {
        if (parent == null) return null;

        length = DeathVizVisualConfig.Apply2DTriangleLength(name, length);
        halfWidth = DeathVizVisualConfig.Apply2DTriangleHalfWidth(name, halfWidth);
        List<Vector3> vertices = BuildFlatTriangleVertices2D(length, halfWidth, length * 0.5f);
        List<int> triangles = new List<int>();
        AddFlatTriangle2D(triangles, vertices, 0, 1, 2);

        return CreateFlatMeshMarker2D(parent, name, center, direction, vertices, triangles, color);
    }

    private void PositionFlatShapeMarker2D(GameObject marker, GameObject layerRoot, string name, Vector3 center, Vector3 direction)
    {
        if (marker == null) return;

        marker.transform.position = ApplyDeterministic2DOverlayDepth(layerRoot, name, center);
        marker.transform.rotation = GetFlatShapeRotation2D(direction);
    }

    /// <summary>
    /// The marker's origin is the tip, so it sits exactly on the path end while the line stops
    /// short of it (BuildProjectilePathPointsTrimmedForTriangle).
    /// </summary>
    private GameObject CreateFlatTriangleMarker(GameObject parent, string name, Vector3 tip, Vector3 direction, float length, float halfWidth, Color color)
    {
        if (parent == null) return null;

        length = DeathVizVisualConfig.Apply2DTriangleLength(name, length);
        halfWidth = DeathVizVisualConfig.Apply2DTriangleHalfWidth(name, halfWidth);
        List<Vector3> vertices = BuildFlatTriangleVertices2D(length, halfWidth, 0f);
        List<int> triangles = new List<int>();
        AddFlatTriangle2D(triangles, vertices, 0, 1, 2);

        return CreateFlatMeshMarker2D(parent, name, tip, direction, vertices, triangles, color);
    }

    private void PositionFlatTriangleMarker(GameObject marker, Vector3 tip, Vector3 direction, float length, float halfWidth)
    {
        if (marker == null) return;

        // The size can change with the track, so the three corners are rebuilt in place; the
        // triangle indices stay valid because the vertex count does not change.
        MeshFilter filter = marker.GetComponent<MeshFilter>();
        Mesh mesh = filter != null ? filter.sharedMesh : null;
        if (mesh != null)
        {
            length = DeathVizVisualConfig.Apply2DTriangleLength(marker.name, length);
            halfWidth = DeathVizVisualConfig.Apply2DTriangleHalfWidth(marker.name, halfWidth);
            mesh.vertices = BuildFlatTriangleVertices2D(length, halfWidth, 0f).ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }

        GameObject layerRoot = marker.transform.parent != null ? marker.transform.parent.gameObject : null;
        PositionFlatShapeMarker2D(marker, layerRoot, marker.name, tip, direction);
    }

    /// <summary>
    /// Local +Z is the pointing direction. The tip sits at tipZ and the base one length behind it.
    /// </summary>
    private static List<Vector3> BuildFlatTriangleVertices2D(float length, float halfWidth, float tipZ)
    {
        return new List<Vector3>
        {
            new Vector3(0f, 0f, tipZ),
            new Vector3(halfWidth, 0f, tipZ - length),
            new Vector3(-halfWidth, 0f, tipZ - length),
        };
    }

    /// <summary>
    /// Builds one flat shape the way CreatePrimitiveMarker builds its markers: layer 31, the
    /// per-name overlay lift and sorting order, its own copy of the marker material, and unit
    /// local scale so callers can pulse from transform.localScale. The size lives in the mesh.
    /// </summary>
    private GameObject CreateFlatMeshMarker2D(GameObject parent, string name, Vector3 position, Vector3 direction, List<Vector3> vertices, List<int> triangles, Color color)
    {
        if (parent == null) return null;

        color = DeathVizVisualConfig.ApplyConfiguredColorByName(name, color);

        GameObject markerObject = new GameObject(name);
        markerObject.layer = DeathVizEnvironmentFilter.DeathVizOverlayLayer;
        markerObject.transform.SetParent(parent.transform, true);
        markerObject.transform.position = ApplyDeterministic2DOverlayDepth(parent, name, position);
        markerObject.transform.rotation = GetFlatShapeRotation2D(direction);
        markerObject.transform.localScale = Vector3.one;

        Mesh mesh = new Mesh();
        mesh.name = name + "_Mesh";
        mesh.vertices = vertices.ToArray();
        mesh.triangles = triangles.ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        MeshFilter filter = markerObject.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;

        MeshRenderer markerRenderer = markerObject.AddComponent<MeshRenderer>();
        markerRenderer.sortingOrder = Get2DOverlaySortingOrder(parent, name);
        markerRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        markerRenderer.receiveShadows = false;

        Material source = GetMarkerMaterial();
        if (source != null)
        {
            Material copy = new Material(source);
            copy.color = color;
            Configure2DOverlayMarkerMaterial(copy, layerControls.OverlayDepthTest);
            markerRenderer.material = copy;
        }

        return markerObject;
    }

    /// <summary>
    /// Turns local +Z toward direction on the ground plane; a direction with no horizontal part
    /// leaves the shape facing +Z.
    /// </summary>
    private static Quaternion GetFlatShapeRotation2D(Vector3 direction)
    {
        direction.y = 0f;
        if (direction.sqrMagnitude <= 0.000001f) return Quaternion.identity;
        return Quaternion.LookRotation(direction.normalized, Vector3.up);
    }

    /// <summary>
    /// Unity draws clockwise triangles as front faces. Seen from above that is an upward cross
    /// product, so the winding is chosen from it and every shape faces +Y.
    /// </summary>
    private static void AddFlatTriangle2D(List<int> triangles, List<Vector3> vertices, int a, int b, int c)
    {
        Vector3 normal = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
        triangles.Add(a);
        triangles.Add(normal.y >= 0f ? b : c);
        triangles.Add(normal.y >= 0f ? c : b);
    }

    private static void AddFlatSegment2D(List<Vector3> vertices, List<int> triangles, Vector3 from, Vector3 to, float thickness)
    {
        Vector3 along = to - from;
        along.y = 0f;
        if (along.sqrMagnitude <= 0.00000001f) return;

        Vector3 side = new Vector3(-along.z, 0f, along.x).normalized * (thickness * 0.5f);
        int first = vertices.Count;
        vertices.Add(from - side);
        vertices.Add(from + side);
        vertices.Add(to + side);
        vertices.Add(to - side);
        AddFlatTriangle2D(triangles, vertices, first, first + 1, first + 2);
        AddFlatTriangle2D(triangles, vertices, first, first + 2, first + 3);
    }
}
