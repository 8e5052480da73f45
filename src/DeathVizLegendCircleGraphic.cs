/*
 * Builds a UI mesh for a filled disk or a ring inside the RectTransform, tinted by the graphic's
 * color over a white texture so only vertex colors show. Configure stores the ring flag and tint
 * and marks vertices dirty; the UI system then calls OnPopulateMesh, which either fills a disk
 * itself or hands off to PopulateRing. Each round edge gets an extra rim of fully transparent
 * vertices one unit beyond the solid edge, so the edge fades out without needing a texture.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>Vector disk/ring mesh for crisp HUD legend swatches at any UI scale.</summary>
public sealed class DeathVizLegendCircleGraphic : MaskableGraphic
{
    /// <summary>
    /// Each circle of vertices has SegmentCount + 1 points because the last repeats the first at
    /// 2π, closing the loop without index wrap-around.
    /// </summary>
    private const int SegmentCount = 64;
    private const float EdgeFeatherPixels = 1f;

    private bool drawRing;

    public void Configure(Color tint, bool ring)
    {
        drawRing = ring;
        color = tint;
        SetVerticesDirty();
    }

    public override Texture mainTexture { get { return Texture2D.whiteTexture; } }

    protected override void OnPopulateMesh(VertexHelper vertexHelper)
    {
        vertexHelper.Clear();
        var rect = rectTransform.rect;
        var center = rect.center;
        // The shape fits the shorter side: a 20 by 30 rect gives outerRadius 10 and, below,
        // solidRadius 9; rects with a side of about 0.02 units or less produce an empty mesh.
        var outerRadius = Mathf.Min(rect.width, rect.height) * 0.5f;
        if (outerRadius <= 0.01f) return;

        var solidRadius = Mathf.Max(0.01f, outerRadius - EdgeFeatherPixels);
        // Both rims share one RGB value and differ only in alpha, so the fade interpolates opacity
        // and not hue.
        var solidColor = (Color32)color;
        var transparentColor = color;
        transparentColor.a = 0f;
        var transparentColor32 = (Color32)transparentColor;

        if (drawRing)
        {
            PopulateRing(vertexHelper, center, outerRadius, solidColor, transparentColor32);
        }
        else
        {
            var centerVertex = vertexHelper.currentVertCount;
            vertexHelper.AddVert(new Vector3(center.x, center.y, 0f), solidColor, new Vector2(0.5f, 0.5f));
            var solidStart = vertexHelper.currentVertCount;
            for (var i = 0; i <= SegmentCount; i++)
            {
                var angle = 2f * Mathf.PI * i / SegmentCount;
                var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                vertexHelper.AddVert(new Vector3(center.x + direction.x * solidRadius, center.y + direction.y * solidRadius, 0f), solidColor, new Vector2(0.5f + direction.x * 0.5f, 0.5f + direction.y * 0.5f));
            }

            var outerStart = vertexHelper.currentVertCount;
            for (var i = 0; i <= SegmentCount; i++)
            {
                var angle = 2f * Mathf.PI * i / SegmentCount;
                var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                vertexHelper.AddVert(new Vector3(center.x + direction.x * outerRadius, center.y + direction.y * outerRadius, 0f), transparentColor32, new Vector2(0.5f + direction.x * 0.5f, 0.5f + direction.y * 0.5f));
            }

            // Per segment: one fan triangle from the center to the solid rim, then two triangles
            // forming the quad between the solid rim and the transparent outer rim.
            for (var i = 0; i < SegmentCount; i++)
            {
                var a0 = solidStart + i;
                var a1 = solidStart + i + 1;
                var b0 = outerStart + i;
                var b1 = outerStart + i + 1;
                vertexHelper.AddTriangle(centerVertex, a0, a1);
                vertexHelper.AddTriangle(a0, b0, b1);
                vertexHelper.AddTriangle(a0, b1, a1);
            }
        }
    }

    private static void PopulateRing(VertexHelper vertexHelper, Vector2 center, float outerRadius, Color32 solidColor, Color32 transparentColor)
    {
        // The hole is 62% of the outer radius; with outer 10 the circles sit at 6.2 (clear), 7.2
        // (solid), 9 (solid) and 10 (clear). The Min and Max keep the solid radii ordered on tiny
        // rings: outer 2 gives 1.24, 2, 2, 2, collapsing the solid band.
        var innerRadius = outerRadius * 0.62f;
        var innerSolidRadius = Mathf.Min(outerRadius, innerRadius + EdgeFeatherPixels);
        var outerSolidRadius = Mathf.Max(innerSolidRadius, outerRadius - EdgeFeatherPixels);

        var innerTransparent = AddRingVertices(vertexHelper, center, innerRadius, transparentColor);
        var innerSolid = AddRingVertices(vertexHelper, center, innerSolidRadius, solidColor);
        var outerSolid = AddRingVertices(vertexHelper, center, outerSolidRadius, solidColor);
        var outerTransparent = AddRingVertices(vertexHelper, center, outerRadius, transparentColor);

        ConnectRingBands(vertexHelper, innerTransparent, innerSolid);
        ConnectRingBands(vertexHelper, innerSolid, outerSolid);
        ConnectRingBands(vertexHelper, outerSolid, outerTransparent);
    }

    private static int AddRingVertices(VertexHelper vertexHelper, Vector2 center, float radius, Color32 vertexColor)
    {
        // Returns the index of the first vertex added so ConnectRingBands can address this circle
        // by offset.
        var start = vertexHelper.currentVertCount;
        for (var i = 0; i <= SegmentCount; i++)
        {
            var angle = 2f * Mathf.PI * i / SegmentCount;
            var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            vertexHelper.AddVert(new Vector3(center.x + direction.x * radius, center.y + direction.y * radius, 0f), vertexColor, new Vector2(0.5f + direction.x * 0.5f, 0.5f + direction.y * 0.5f));
        }
        return start;
    }

    /// <summary>
    /// Both arguments must be starts of circles made by AddRingVertices, each with SegmentCount + 1
    /// vertices; adds two triangles per segment, 128 per band.
    /// </summary>
    private static void ConnectRingBands(VertexHelper vertexHelper, int innerStart, int outerStart)
    {
        for (var i = 0; i < SegmentCount; i++)
        {
            int i0 = innerStart + i;
            var i1 = innerStart + i + 1;
            var o0 = outerStart + i;
            var o1 = outerStart + i + 1;
            vertexHelper.AddTriangle(i0, o0, o1);
            vertexHelper.AddTriangle(i0, o1, i1);
        }
    }
}
