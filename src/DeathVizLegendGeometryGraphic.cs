/*
 * Builds a legend icon as a procedural UI mesh instead of drawing a sprite. Configure stores a
 * symbol, clamped colors and a 2D/3D flag, then marks the vertices dirty, and Unity later calls
 * OnPopulateMesh to rebuild. OnPopulateMesh picks one Draw method per symbol. Each Draw method
 * places its shapes on a 20x20 design grid through P and emits them with Line, Disc, Ring or
 * Polygon. Every primitive adds a solid core plus a feathered rim whose outer vertices have alpha
 * zero, so edges fade out softly. Shade, Opaque and Transparent derive per-face colors from the
 * primary color.
 */
using UnityEngine;
using UnityEngine.UI;

public sealed class DeathVizLegendGeometryGraphic : MaskableGraphic
{
    /// <summary>
    /// Number of vertices around each disc and ring outline; raising it smooths curves but adds
    /// vertices and triangles to every round shape.
    /// </summary>
    private const int CircleSegments = 32;

    private DeathVizLegendSymbol symbol;
    private Color primary = Color.white;
    private Color secondary = Color.white;
    private bool draw3D;

    /// <summary>
    /// Returning the plain white texture means the rendered color comes from the vertex colors
    /// alone, since the UV of every vertex is zero.
    /// </summary>
    public override Texture mainTexture => Texture2D.whiteTexture;

    /// <summary>
    /// Colors are clamped to 0..1 per channel so Shade and the alpha overrides start from valid
    /// values. The Graphic's own color is reset to white so it does not tint the vertex colors.
    /// SetVerticesDirty schedules the OnPopulateMesh rebuild; without it a new symbol would not
    /// appear until something else dirtied the graphic.
    /// </summary>
    public void Configure(DeathVizLegendSymbol nextSymbol, Color nextPrimary, Color nextSecondary, bool is3D)
    {
        symbol = nextSymbol;
        primary = Clamp(nextPrimary);
        secondary = Clamp(nextSecondary);
        draw3D = is3D;
        color = Color.white;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        // Clearing first removes the previous symbol's geometry, because every primitive appends
        // to the helper.
        vh.Clear();
        Rect rect = rectTransform.rect;
        // Maps the 20-unit design grid onto the shorter side so icons stay square; for a 40x60
        // rect, scale is 2 and the icon spans 40x40 around the center.
        float scale = Mathf.Min(rect.width, rect.height) / 20f;

        // A zero-sized or collapsed rect leaves the mesh empty rather than producing degenerate
        // triangles.
        if (scale <= 0.001f)
        {
            return;
        }

        // A symbol value with no case here leaves the mesh empty.
        switch (symbol)
        {
            case DeathVizLegendSymbol.Path:
                DrawPath(vh, rect, scale);
                break;
            case DeathVizLegendSymbol.Projectile:
                DrawProjectile(vh, rect, scale);
                break;
            case DeathVizLegendSymbol.Melee:
                if (draw3D)
                {
                    DrawCube(vh, rect, scale);
                }
                else
                {
                    DrawSquare(vh, rect, scale);
                }
                break;
            case DeathVizLegendSymbol.BeamCone:
                DrawBeam(vh, rect, scale);
                break;
            case DeathVizLegendSymbol.GroundHit:
                DrawGroundHit(vh, rect, scale);
                break;
            case DeathVizLegendSymbol.PersistentArea:
                DrawPersistentArea(vh, rect, scale);
                break;
            case DeathVizLegendSymbol.Blast:
                DrawBlast(vh, rect, scale);
                break;
            case DeathVizLegendSymbol.Dot:
                DrawDot(vh, rect, scale);
                break;
            case DeathVizLegendSymbol.Environment:
                DrawEnvironment(vh, rect, scale);
                break;
            case DeathVizLegendSymbol.Unknown:
                if (draw3D)
                {
                    DrawPyramid(vh, rect, scale);
                }
                else
                {
                    DrawInvertedTriangle(vh, rect, scale);
                }
                break;
        }
    }

    /// <summary>
    /// Approximates two full sine periods (sin over 0..4π) from x 1.5 to 18.5 with amplitude 4.5,
    /// using 40 straight segments. Each segment is a separately feathered Line, so neighbours
    /// overlap at the joints. The color is forced fully opaque.
    /// </summary>
    private void DrawPath(VertexHelper vh, Rect rect, float scale)
    {
        Vector2 previous = P(rect, scale, 1.5f, 10f);
        for (int i = 1; i <= 40; i++)
        {
            float normalized = i / 40f;
            float x = Mathf.Lerp(1.5f, 18.5f, normalized);
            float y = 10f + (Mathf.Sin(normalized * Mathf.PI * 4f) * 4.5f);
            Vector2 next = P(rect, scale, x, y);
            Line(vh, previous, next, 0.9f * scale, 0.3f * scale, Opaque(primary));
            previous = next;
        }
    }

    private void DrawProjectile(VertexHelper vh, Rect rect, float scale)
    {
        // Disc at the tail, then the shaft. The shaft ends at x 14.2, past the head's base at
        // 13.7, so there is no gap before the triangular head that points right.
        Disc(vh, P(rect, scale, 3.2f, 10f), 2.4f * scale, 0.65f * scale, primary);
        Line(vh, P(rect, scale, 5.3f, 10f), P(rect, scale, 14.2f, 10f), 1.7f * scale, 0.55f * scale, primary);
        Polygon(vh, primary, 0.65f * scale, new[]
        {
            P(rect, scale, 18.8f, 10f),
            P(rect, scale, 13.7f, 14.1f),
            P(rect, scale, 13.7f, 5.9f)
        });
    }

    /// <summary>
    /// Three quads share the center point to form an isometric cube. The top face is brightened
    /// (1.12) and the left and right faces are darkened (0.90, 0.70) to suggest lighting. Shade
    /// clamps, so a white primary stays white on the top face.
    /// </summary>
    private void DrawCube(VertexHelper vh, Rect rect, float scale)
    {
        Vector2 top = P(rect, scale, 10f, 18.2f);
        Vector2 upperLeft = P(rect, scale, 3.1f, 13.8f);
        Vector2 center = P(rect, scale, 10f, 9.8f);
        Vector2 upperRight = P(rect, scale, 16.9f, 13.8f);
        Vector2 lowerLeft = P(rect, scale, 3.1f, 6.1f);
        Vector2 bottom = P(rect, scale, 10f, 1.8f);
        Vector2 lowerRight = P(rect, scale, 16.9f, 6.1f);
        float feather = 0.55f * scale;

        Polygon(vh, Shade(primary, 1.12f), feather, top, upperRight, center, upperLeft);
        Polygon(vh, Shade(primary, 0.90f), feather, upperLeft, center, bottom, lowerLeft);
        Polygon(vh, Shade(primary, 0.70f), feather, center, upperRight, lowerRight, bottom);
    }

    private void DrawSquare(VertexHelper vh, Rect rect, float scale)
    {
        Polygon(vh, primary, 0.65f * scale, new[]
        {
            P(rect, scale, 3f, 3f),
            P(rect, scale, 17f, 3f),
            P(rect, scale, 17f, 17f),
            P(rect, scale, 3f, 17f)
        });
    }

    private void DrawBeam(VertexHelper vh, Rect rect, float scale)
    {
        // A horizontal shaft, then two crossing strokes at its right end that form an X.
        Line(vh, P(rect, scale, 1.5f, 10f), P(rect, scale, 14.2f, 10f), 1.7f * scale, 0.55f * scale, primary);
        Line(vh, P(rect, scale, 13.2f, 6.7f), P(rect, scale, 19f, 13.3f), 1.55f * scale, 0.5f * scale, primary);
        Line(vh, P(rect, scale, 13.2f, 13.3f), P(rect, scale, 19f, 6.7f), 1.55f * scale, 0.5f * scale, primary);
    }

    private void DrawGroundHit(VertexHelper vh, Rect rect, float scale)
    {
        // Full-size outline circle, then three small upward triangles centered 3.9 units apart.
        Ring(vh, P(rect, scale, 10f, 10f), 8.4f * scale, 8.4f * scale, 1.7f * scale, 0.45f * scale, primary);
        GroundTriangle(vh, rect, scale, 6.1f);
        GroundTriangle(vh, rect, scale, 10f);
        GroundTriangle(vh, rect, scale, 13.9f);
    }

    /// <summary>
    /// Triangle with its apex at y 12 and a base 2.8 units wide at y 7.5, centered on centerX.
    /// </summary>
    private void GroundTriangle(VertexHelper vh, Rect rect, float scale, float centerX)
    {
        Polygon(vh, primary, 0.45f * scale, new[]
        {
            P(rect, scale, centerX, 12f),
            P(rect, scale, centerX - 1.4f, 7.5f),
            P(rect, scale, centerX + 1.4f, 7.5f)
        });
    }

    private void DrawPersistentArea(VertexHelper vh, Rect rect, float scale)
    {
        if (draw3D)
        {
            DrawPersistentAreaCylinder(vh, rect, scale);
        }
        else
        {
            DrawPersistentAreaCircle(vh, rect, scale);
        }
    }

    /// <summary>
    /// The base is a flattened ellipse (8 wide, 2.4 tall). The wall fades from alpha 0.5 at the
    /// base to 0 at the top. The rim ring is added last so it paints over the wall and the pattern,
    /// and it is slightly larger (8.3 x 2.7) so it encloses them.
    /// </summary>
    private void DrawPersistentAreaCylinder(VertexHelper vh, Rect rect, float scale)
    {
        Vector2 baseCenter = P(rect, scale, 10f, 5.7f);
        Vector2 topCenter = P(rect, scale, 10f, 13.2f);
        float outerX = 8f * scale;
        float outerY = 2.4f * scale;
        Color wallBottomTint = primary;
        wallBottomTint.a = 0.5f;
        DrawFadingCylinderWall(vh, baseCenter, topCenter, outerX, outerY, wallBottomTint);
        Color areaPatternTint = primary;
        areaPatternTint.a = 0.62f;
        DrawPersistentAreaXPattern(vh, baseCenter, outerX, outerY, scale, areaPatternTint);
        Ring(vh, baseCenter, 8.3f * scale, 2.7f * scale, 1.15f * scale, 0.4f * scale, primary);
    }

    private void DrawPersistentAreaCircle(VertexHelper vh, Rect rect, float scale)
    {
        // Equal radii turn the same X pattern and ring into a flat circle for the 2D view.
        Vector2 center = P(rect, scale, 10f, 10f);
        float outerX = 8f * scale;
        float outerY = outerX;
        Color areaPatternTint = primary;
        areaPatternTint.a = 0.62f;
        DrawPersistentAreaXPattern(vh, center, outerX, outerY, scale, areaPatternTint);
        Ring(vh, center, 8.3f * scale, 8.3f * scale, 1.35f * scale, 0.45f * scale, primary);
    }

    private static void DrawPersistentAreaXPattern(VertexHelper vh, Vector2 center, float radiusX, float radiusY, float scale, Color tint)
    {
        // Forcing an odd count of at least 3 puts a cell exactly at the center and keeps rows - 1
        // nonzero below. For example, a grid size of 4 becomes 5 rows at -e, -e/2, 0, e/2 and e,
        // where e is the extent.
        int rows = Mathf.Max(3, DeathViz3DStyle.PersistentAreaXGridSize);
        if (rows % 2 == 0)
        {
            rows++;
        }

        const float patternExtent = DeathViz3DStyle.PersistentAreaXGridExtentMultiplier;
        const float circularMask = DeathViz3DStyle.PersistentAreaXPatternRadiusMultiplier;
        const float patternSpan = 0.70f;
        float outerXSpan = radiusX * DeathViz3DStyle.PersistentAreaXHalfLengthMultiplier * patternSpan;
        // The floor of 0.38 * scale stops the X marks from flattening to nothing on the squashed
        // cylinder base, where radiusY is small.
        float outerYSpan = Mathf.Max(radiusY * DeathViz3DStyle.PersistentAreaXHalfLengthMultiplier * patternSpan, 0.38f * scale);
        float segmentThickness = Mathf.Max(0.38f * scale, radiusX * DeathViz3DStyle.PersistentAreaXStrokeHalfWidthMultiplier * 2f);
        Vector2 rising = new Vector2(outerXSpan, outerYSpan);
        Vector2 falling = new Vector2(outerXSpan, -outerYSpan);

        for (int row = 0; row < rows; row++)
        {
            float y = Mathf.Lerp(-patternExtent, patternExtent, row / (float)(rows - 1));
            for (int column = 0; column < rows; column++)
            {
                float x = Mathf.Lerp(-patternExtent, patternExtent, column / (float)(rows - 1));
                // Clips the square grid to a disc of radius circularMask in unit space before it
                // is stretched to the ellipse, so cells near the corners are skipped.
                if (x * x + y * y > circularMask * circularMask)
                {
                    continue;
                }

                Vector2 unitCenter = new Vector2(x, y);
                Vector2 localCenter = center + new Vector2(
                    unitCenter.x * radiusX,
                    unitCenter.y * radiusY);
                // Each mark is two strokes along the rising and falling diagonals, both centered
                // on the cell.
                Line(vh,
                    localCenter - rising, localCenter + rising,
                    segmentThickness, 0.14f * scale, tint);
                Line(vh,
                    localCenter - falling, localCenter + falling,
                    segmentThickness, 0.14f * scale, tint);
            }
        }
    }

    /// <summary>
    /// Builds one triangle strip over the front of the cylinder. For each of 21 x positions from -1
    /// to 1, it adds a bottom vertex on the lower half of the base ellipse and a top vertex on the
    /// upper half of the top ellipse. At unitX 0 these are baseCenter.y - radiusY and topCenter.y +
    /// radiusY; at the ends both sit at the centers' height.
    /// </summary>
    private static void DrawFadingCylinderWall(
        VertexHelper vh,
        Vector2 baseCenter,
        Vector2 topCenter,
        float radiusX,
        float radiusY,
        Color bottomTint)
    {
        const int wallSegments = 20;
        Color topTint = Transparent(bottomTint);
        // Indices are taken relative to the vertices already in the helper. Pair i sits at first +
        // 2i (bottom) and first + 2i + 1 (top).
        int first = vh.currentVertCount;
        for (int i = 0; i <= wallSegments; i++)
        {
            float normalizedX = i / (float)wallSegments;
            float unitX = Mathf.Lerp(-1f, 1f, normalizedX);
            // Max(0, …) keeps float rounding at unitX = ±1 from passing a negative value to Sqrt.
            float y = Mathf.Sqrt(Mathf.Max(0f, 1f - unitX * unitX));
            float x = baseCenter.x + unitX * radiusX;
            Vertex(vh, new Vector2(x, baseCenter.y - y * radiusY), bottomTint);
            Vertex(vh, new Vector2(x, topCenter.y + y * radiusY), topTint);
        }
        for (int i = 0; i < wallSegments; i++)
        {
            int bottom = first + (i * 2);
            int top = bottom + 1;
            int nextBottom = bottom + 2;
            int nextTop = bottom + 3;
            vh.AddTriangle(bottom, nextBottom, nextTop);
            vh.AddTriangle(bottom, nextTop, top);
        }
    }

    /// <summary>
    /// Fills an ellipse by passing a 32-point outline to Polygon, so the feather lies inside the
    /// given radii.
    /// </summary>
    private static void DrawEllipseDisc(VertexHelper vh, Vector2 center, float radiusX, float radiusY, float feather, Color tint)
    {
        Vector2[] points = new Vector2[CircleSegments];
        for (int i = 0; i < CircleSegments; i++)
        {
            float angle = Mathf.PI * 2f * i / CircleSegments;
            points[i] = center + new Vector2(Mathf.Cos(angle) * radiusX, Mathf.Sin(angle) * radiusY);
        }
        Polygon(vh, tint, feather, points);
    }

    private void DrawBlast(VertexHelper vh, Rect rect, float scale)
    {
        Color translucent = primary;
        translucent.a = 0.38f;
        // A single soft disc at alpha 0.38, so whatever is behind it shows through.
        Disc(vh, P(rect, scale, 10f, 10f), 7.6f * scale, 0.85f * scale, translucent);
    }

    private void DrawDot(VertexHelper vh, Rect rect, float scale)
    {
        for (int column = 0; column < 2; column++)
        {
            for (int row = 0; row < 3; row++)
            {
                // Two columns (x 7.75 and 12.25) by three rows (y 14.5, 10 and 5.5) of small
                // discs, 4.5 units apart.
                Disc(vh, P(rect, scale, 7.75f + (column * 4.5f), 14.5f - (row * 4.5f)), 2.3625f * scale, 0.4875f * scale, primary);
            }
        }
    }

    private void DrawEnvironment(VertexHelper vh, Rect rect, float scale)
    {
        // In 2D this is a single diamond. In 3D it is four triangular facets meeting at the
        // center, each shaded differently.
        if (!draw3D)
        {
            Polygon(vh, primary, 0.75f * scale, new[]
            {
                P(rect, scale, 10f, 19f),
                P(rect, scale, 15.7f, 10f),
                P(rect, scale, 10f, 1f),
                P(rect, scale, 4.3f, 10f)
            });
            return;
        }

        Vector2 top = P(rect, scale, 10f, 19f);
        Vector2 left = P(rect, scale, 3.3f, 10f);
        Vector2 center = P(rect, scale, 10f, 10f);
        Vector2 right = P(rect, scale, 16.7f, 10f);
        Vector2 bottom = P(rect, scale, 10f, 1f);
        float feather = 0.55f * scale;
        Polygon(vh, Shade(primary, 1.15f), feather, top, right, center);
        Polygon(vh, Shade(primary, 0.98f), feather, top, center, left);
        Polygon(vh, Shade(primary, 0.78f), feather, center, right, bottom);
        Polygon(vh, Shade(primary, 0.62f), feather, left, center, bottom);
    }

    /// <summary>
    /// Two side faces and a base face meet at the front point (10, 7.8), and each uses its own
    /// shade to suggest depth.
    /// </summary>
    private void DrawPyramid(VertexHelper vh, Rect rect, float scale)
    {
        Vector2 top = P(rect, scale, 10f, 18.7f);
        Vector2 left = P(rect, scale, 2.5f, 2.5f);
        Vector2 right = P(rect, scale, 17.5f, 2.5f);
        Vector2 front = P(rect, scale, 10f, 7.8f);
        float feather = 0.6f * scale;
        Polygon(vh, Shade(primary, 1.08f), feather, top, left, front);
        Polygon(vh, Shade(primary, 0.80f), feather, top, front, right);
        Polygon(vh, Shade(primary, 0.64f), feather, left, right, front);
    }

    private void DrawInvertedTriangle(VertexHelper vh, Rect rect, float scale)
    {
        // The base runs along y 3.5 and the apex is at y 18; since rect space is y-up, the apex is
        // at the top.
        Polygon(vh, primary, 0.75f * scale, new[]
        {
            P(rect, scale, 2.5f, 3.5f),
            P(rect, scale, 17.5f, 3.5f),
            P(rect, scale, 10f, 18f)
        });
    }

    /// <summary>
    /// Emits a core quad `width` wide and a rim that extends `feather` beyond both sides and both
    /// ends. The rim's outer vertices are transparent. That gives 8 vertices and 5 quads: the core
    /// plus four rim strips. With width 2 and feather 0.5, the color is solid 1 unit either side of
    /// the axis and fades to nothing at 1.5, and 0.5 past each end.
    /// </summary>
    private static void Line(VertexHelper vh, Vector2 start, Vector2 end, float width, float feather, Color tint)
    {
        Vector2 direction = end - start;
        // Segments shorter than 0.01 are dropped, because their direction could not be normalized
        // into a usable normal.
        if (direction.sqrMagnitude <= 0.0001f)
        {
            return;
        }

        direction.Normalize();
        // The normal is the direction rotated 90° counter-clockwise, which is used to offset the
        // two sides.
        Vector2 normal = new Vector2(-direction.y, direction.x);
        float halfWidth = width * 0.5f;
        float outerWidth = halfWidth + feather;
        Color transparent = Transparent(tint);
        int index0 = Vertex(vh, start + (normal * halfWidth), tint);
        int index1 = Vertex(vh, end + (normal * halfWidth), tint);
        int index2 = Vertex(vh, end - (normal * halfWidth), tint);
        int index3 = Vertex(vh, start - (normal * halfWidth), tint);
        int outer0 = Vertex(vh, start - (direction * feather) + (normal * outerWidth), transparent);
        int outer1 = Vertex(vh, end + (direction * feather) + (normal * outerWidth), transparent);
        int outer2 = Vertex(vh, end + (direction * feather) - (normal * outerWidth), transparent);
        int outer3 = Vertex(vh, start - (direction * feather) - (normal * outerWidth), transparent);
        Quad(vh, index0, index1, index2, index3);
        Quad(vh, outer0, outer1, index1, index0);
        Quad(vh, index3, index2, outer2, outer3);
        Quad(vh, outer0, index0, index3, outer3);
        Quad(vh, index1, outer1, outer2, index2);
    }

    /// <summary>
    /// Approximates a circle with a 32-gon. Because Polygon feathers inward, `radius` is the outer
    /// edge where alpha reaches zero.
    /// </summary>
    private static void Disc(VertexHelper vh, Vector2 center, float radius, float feather, Color tint)
    {
        Vector2[] points = new Vector2[CircleSegments];
        for (int i = 0; i < CircleSegments; i++)
        {
            float angle = Mathf.PI * 2f * i / CircleSegments;
            points[i] = center + new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
        }
        Polygon(vh, tint, feather, points);
    }

    /// <summary>
    /// Adds four concentric ellipses: transparent inner, solid at inner + feather, solid at outer -
    /// feather, and transparent outer. Three strips join them as fade-in, solid band and fade-out.
    /// </summary>
    private static void Ring(VertexHelper vh, Vector2 center, float outerX, float outerY, float thickness, float feather, Color tint)
    {
        // The 0.01 floor keeps the inner radius positive when thickness reaches or exceeds the
        // outer radius.
        float innerX = Mathf.Max(0.01f, outerX - thickness);
        float innerY = Mathf.Max(0.01f, outerY - thickness);
        Color transparent = Transparent(tint);
        int innerStart = EllipseVertices(vh, center, innerX, innerY, transparent);
        int innerFill = EllipseVertices(vh, center, innerX + feather, innerY + feather, tint);
        int outerFill = EllipseVertices(vh, center, outerX - feather, outerY - feather, tint);
        int outerStart = EllipseVertices(vh, center, outerX, outerY, transparent);
        ConnectBands(vh, innerStart, innerFill);
        ConnectBands(vh, innerFill, outerFill);
        ConnectBands(vh, outerFill, outerStart);
    }

    /// <summary>
    /// The points must be in order around the outline. The fan from the first fill vertex covers
    /// the interior correctly only for a convex polygon. Fewer than three points draws nothing.
    /// </summary>
    private static void Polygon(VertexHelper vh, Color tint, float feather, params Vector2[] points)
    {
        if (points == null || points.Length < 3)
        {
            return;
        }

        Vector2 centroid = Vector2.zero;
        for (int i = 0; i < points.Length; i++)
        {
            centroid += points[i];
        }
        centroid /= points.Length;

        int fillStart = vh.currentVertCount;
        for (int i = 0; i < points.Length; i++)
        {
            // Each fill vertex is pulled `feather` toward the centroid, and the original point
            // becomes a transparent rim vertex. For the square with corners from 3 to 17, the
            // centroid is (10, 10) and each corner moves diagonally inward. A point sitting on the
            // centroid is not normalized and stays put.
            Vector2 inward = centroid - points[i];
            if (inward.sqrMagnitude > 0.0001f)
            {
                inward.Normalize();
            }
            Vertex(vh, points[i] + (inward * feather), tint);
        }

        int outerStart = vh.currentVertCount;
        Color transparent = Transparent(tint);
        for (int i = 0; i < points.Length; i++)
        {
            Vertex(vh, points[i], transparent);
        }

        for (int i = 1; i < points.Length - 1; i++)
        {
            vh.AddTriangle(fillStart, fillStart + i, fillStart + i + 1);
        }

        // Two triangles per edge join the fill ring to the transparent ring. The modulo closes the
        // last edge back to vertex 0.
        for (int i = 0; i < points.Length; i++)
        {
            int next = (i + 1) % points.Length;
            vh.AddTriangle(fillStart + i, outerStart + i, outerStart + next);
            vh.AddTriangle(fillStart + i, outerStart + next, fillStart + next);
        }
    }

    /// <summary>
    /// Adds CircleSegments + 1 vertices; the last repeats angle 0 at 2π. This lets ConnectBands use
    /// i + 1 without wrapping. Returns the index of the first vertex.
    /// </summary>
    private static int EllipseVertices(VertexHelper vh, Vector2 center, float radiusX, float radiusY, Color tint)
    {
        int first = vh.currentVertCount;
        for (int i = 0; i <= CircleSegments; i++)
        {
            float angle = Mathf.PI * 2f * i / CircleSegments;
            Vertex(vh, center + new Vector2(Mathf.Cos(angle) * radiusX, Mathf.Sin(angle) * radiusY), tint);
        }

        return first;
    }

    /// <summary>
    /// Both bands must come from EllipseVertices so that each holds CircleSegments + 1 vertices.
    /// </summary>
    private static void ConnectBands(VertexHelper vh, int innerStart, int outerStart)
    {
        for (int i = 0; i < CircleSegments; i++)
        {
            vh.AddTriangle(innerStart + i, outerStart + i, outerStart + i + 1);
            vh.AddTriangle(innerStart + i, outerStart + i + 1, innerStart + i + 1);
        }
    }

    private static int Vertex(VertexHelper vh, Vector2 position, Color tint)
    {
        // The index is read before adding, so it is the new vertex's index for later AddTriangle
        // calls.
        int index = vh.currentVertCount;
        vh.AddVert(new Vector3(position.x, position.y, 0f), tint, Vector2.zero);
        return index;
    }

    private static void Quad(VertexHelper vh, int index0, int index1, int index2, int index3)
    {
        vh.AddTriangle(index0, index1, index2);
        vh.AddTriangle(index0, index2, index3);
    }

    /// <summary>
    /// Design-grid point (10, 10) maps to the rect center. With scale 2, the point (3, 3) becomes
    /// center + (-14, -14).
    /// </summary>
    private static Vector2 P(Rect rect, float scale, float x, float y)
    {
        return rect.center + new Vector2((x - 10f) * scale, (y - 10f) * scale);
    }

    /// <summary>
    /// Standard cubic Bezier in Bernstein form; t = 0 gives p0 and t = 1 gives p3.
    /// </summary>
    private static Vector2 Bezier(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
    {
        float u = 1f - t;
        return (u * u * u * p0) + (3f * u * u * t * p1) + (3f * u * t * t * p2) + (t * t * t * p3);
    }

    /// <summary>
    /// Color is a struct, so only the local copy's alpha changes; the caller's value is left
    /// untouched.
    /// </summary>
    private static Color Opaque(Color value)
    {
        value.a = 1f;
        return value;
    }

    private static Color Transparent(Color value)
    {
        value.a = 0f;
        return value;
    }

    /// <summary>
    /// Scales RGB and keeps alpha. For example, red 0.8 × 1.12 gives 0.896, while 0.95 × 1.12
    /// clamps to 1.
    /// </summary>
    private static Color Shade(Color value, float multiplier)
    {
        return new Color(Mathf.Clamp01(value.r * multiplier), Mathf.Clamp01(value.g * multiplier), Mathf.Clamp01(value.b * multiplier), value.a);
    }

    private static Color Clamp(Color value)
    {
        return new Color(Mathf.Clamp01(value.r), Mathf.Clamp01(value.g), Mathf.Clamp01(value.b), Mathf.Clamp01(value.a));
    }
}
