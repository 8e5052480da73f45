/*
 * Measures how close a screen or GUI point lies to drawn visualization elements, so the nearest
 * element can be picked. It works on two kinds of target: polylines, such as line renderer
 * positions or generated circles, and renderer bounds. Path methods clip each segment at the
 * camera near plane, project both ends, and keep the segment with the smallest point-to-segment
 * distance. Bounds methods project the eight box corners and measure the distance to their 2D
 * bounding rectangle. "Screen" variants use Unity pixel coordinates with y pointing up. "Gui"
 * variants map the viewport into textureRect with y flipped to point down.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Screen/world geometry helpers for selecting visualization elements.
/// </summary>
public static class DeathVizTooltipGeometry
{
    /// <summary>
    /// Maps the world point through viewport space into textureRect and flips y, because viewport y
    /// grows upward while GUI y grows downward. For example, viewport (0.5, 0.25) in rect (10, 20,
    /// 200, 100) gives (110, 95).
    /// </summary>
    public static bool TryProjectWorldPointToGui(
        Camera camera,
        Rect textureRect,
        Vector3 worldPos,
        out Vector2 guiPoint)
    {
        guiPoint = Vector2.zero;
        if (camera == null) return false;

        Vector3 vp = camera.WorldToViewportPoint(worldPos);
        // Rejects points behind the camera and points more than 5% of the viewport beyond any
        // edge.
        if (vp.z <= 0f || vp.x < -0.05f || vp.x > 1.05f ||
            vp.y < -0.05f || vp.y > 1.05f)
        {
            return false;
        }

        guiPoint = new Vector2(
            textureRect.x + vp.x * textureRect.width,
            textureRect.y + (1f - vp.y) * textureRect.height);
        return true;
    }

    /// <summary>
    /// Same mapping as TryProjectWorldPointToGui, but it only rejects points behind the camera.
    /// Off-screen corners and segment ends can therefore still produce coordinates outside
    /// textureRect.
    /// </summary>
    public static bool TryProjectWorldPointToGuiUnclipped(
        Camera camera,
        Rect textureRect,
        Vector3 worldPos,
        out Vector2 guiPoint)
    {
        guiPoint = Vector2.zero;
        if (camera == null) return false;

        Vector3 vp = camera.WorldToViewportPoint(worldPos);
        if (vp.z <= 0f) return false;

        guiPoint = new Vector2(
            textureRect.x + vp.x * textureRect.width,
            textureRect.y + (1f - vp.y) * textureRect.height);
        return true;
    }

    /// <summary>
    /// Checks each consecutive pair of points as a segment. closestWorldPoint is found by lerping
    /// between the clipped world endpoints with the screen-space parameter t. Returns false when
    /// fewer than two points exist or no segment survives clipping.
    /// </summary>
    public static bool TryGetScreenDistanceToWorldPath(
        Camera camera,
        List<Vector3> worldPoints,
        Vector2 focusScreen,
        out float bestDistance,
        out Vector3 closestWorldPoint)
    {
        bestDistance = float.MaxValue;
        closestWorldPoint = Vector3.zero;
        if (camera == null || worldPoints == null || worldPoints.Count < 2)
            return false;

        bool found = false;
        for (int i = 1; i < worldPoints.Count; i++)
        {
            Vector3 aWorld = worldPoints[i - 1];
            Vector3 bWorld = worldPoints[i];

            // Clipping first keeps a point behind the camera from projecting to a mirrored screen
            // position. The endpoints are replaced in place, so the later lerp uses the clipped
            // ends.
            if (!TryClipWorldSegmentToNearPlane(camera, ref aWorld, ref bWorld))
                continue;

            Vector3 aScreen = camera.WorldToScreenPoint(aWorld);
            Vector3 bScreen = camera.WorldToScreenPoint(bWorld);
            if (aScreen.z <= 0f || bScreen.z <= 0f)
                continue;

            var a = new Vector2(aScreen.x, aScreen.y);
            var b = new Vector2(bScreen.x, bScreen.y);
            float t;
            float dist = DistancePointToSegment(focusScreen, a, b, out t);
            if (dist < bestDistance)
            {
                bestDistance = dist;
                closestWorldPoint = Vector3.Lerp(aWorld, bWorld, t);
                found = true;
            }
        }

        return found;
    }

    /// <summary>
    /// Builds the screen rectangle that encloses the projected corners which lie in front of the
    /// camera. The distance is 0 when the focus point is inside that rectangle. depth is the screen
    /// z of the bounds center, used to compare elements that are equally close.
    /// </summary>
    public static bool TryGetScreenDistanceToRendererBounds(
        Camera camera,
        GameObject sourceObject,
        Vector2 focusScreen,
        out float distance,
        out float depth)
    {
        distance = float.MaxValue;
        depth = float.MaxValue;

        if (camera == null || !TryGetActiveRenderer(sourceObject, out var renderer))
            return false;

        Bounds bounds = renderer.bounds;
        Vector3 centerScreen = camera.WorldToScreenPoint(bounds.center);
        // The box is rejected outright when its center is behind the camera, even if some corners
        // are in front.
        if (centerScreen.z <= 0f)
            return false;

        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;
        bool any = false;

        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = GetBoundsCorner(bounds, i);
            Vector3 screen = camera.WorldToScreenPoint(corner);
            if (screen.z <= 0f)
                continue;

            minX = Mathf.Min(minX, screen.x);
            minY = Mathf.Min(minY, screen.y);
            maxX = Mathf.Max(maxX, screen.x);
            maxY = Mathf.Max(maxY, screen.y);
            any = true;
        }

        if (!any)
            return false;

        distance = DistancePointToRect(focusScreen, minX, minY, maxX, maxY);
        depth = centerScreen.z;
        return true;
    }

    /// <summary>
    /// GUI-space version of TryGetScreenDistanceToRendererBounds. Corners go through the unclipped
    /// projection, so corners off screen still widen the rectangle. depth is the viewport z of the
    /// center.
    /// </summary>
    public static bool TryGetGuiDistanceToRendererBounds(
        Camera camera,
        Rect textureRect,
        GameObject sourceObject,
        Vector2 focusGui,
        out float distance,
        out float depth)
    {
        distance = float.MaxValue;
        depth = float.MaxValue;

        if (camera == null || !TryGetActiveRenderer(sourceObject, out var renderer))
            return false;

        Bounds bounds = renderer.bounds;
        Vector3 centerVp = camera.WorldToViewportPoint(bounds.center);
        if (centerVp.z <= 0f)
            return false;

        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;
        bool any = false;

        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = GetBoundsCorner(bounds, i);
            if (!TryProjectWorldPointToGuiUnclipped(camera, textureRect, corner, out Vector2 gui))
                continue;

            minX = Mathf.Min(minX, gui.x);
            minY = Mathf.Min(minY, gui.y);
            maxX = Mathf.Max(maxX, gui.x);
            maxY = Mathf.Max(maxY, gui.y);
            any = true;
        }

        if (!any)
            return false;

        distance = DistancePointToRect(focusGui, minX, minY, maxX, maxY);
        depth = centerVp.z;
        return true;
    }

    /// <summary>
    /// Approximates the on-screen half width of a line at worldPoint. It takes half the larger of
    /// the start and end widths, offsets the point by that much along the camera right and up axes,
    /// and returns the longer projected offset in pixels. It returns 0 when the point is behind the
    /// camera or the width is not positive.
    /// </summary>
    public static float GetProjectedLineHalfWidthScreen(
        Camera camera,
        LineRenderer line,
        Vector3 worldPoint)
    {
        if (camera == null || line == null) return 0f;

        float worldHalf = Mathf.Max(Mathf.Abs(line.startWidth), Mathf.Abs(line.endWidth)) * 0.5f;
        if (worldHalf <= 0f) return 0f;

        Vector3 center = camera.WorldToScreenPoint(worldPoint);
        if (center.z <= 0f) return 0f;

        Vector3 right = camera.WorldToScreenPoint(worldPoint + camera.transform.right * worldHalf);
        Vector3 up = camera.WorldToScreenPoint(worldPoint + camera.transform.up * worldHalf);

        var p = new Vector2(center.x, center.y);
        float best = 0f;
        if (right.z > 0f)
            best = Mathf.Max(best, Vector2.Distance(p, new Vector2(right.x, right.y)));
        if (up.z > 0f)
            best = Mathf.Max(best, Vector2.Distance(p, new Vector2(up.x, up.y)));
        return best;
    }

    /// <summary>
    /// Same estimate as GetProjectedLineHalfWidthScreen, measured in GUI coordinates inside
    /// textureRect.
    /// </summary>
    public static float GetProjectedLineHalfWidthGui(
        Camera camera,
        Rect textureRect,
        LineRenderer line,
        Vector3 worldPoint)
    {
        if (camera == null || line == null) return 0f;

        float worldHalf = Mathf.Max(Mathf.Abs(line.startWidth), Mathf.Abs(line.endWidth)) * 0.5f;
        if (worldHalf <= 0f) return 0f;

        if (!TryProjectWorldPointToGuiUnclipped(camera, textureRect, worldPoint, out Vector2 center))
            return 0f;

        float best = 0f;
        if (TryProjectWorldPointToGuiUnclipped(camera, textureRect,
                worldPoint + camera.transform.right * worldHalf, out Vector2 right))
        {
            best = Mathf.Max(best, Vector2.Distance(center, right));
        }

        if (TryProjectWorldPointToGuiUnclipped(camera, textureRect,
                worldPoint + camera.transform.up * worldHalf, out Vector2 up))
        {
            best = Mathf.Max(best, Vector2.Distance(center, up));
        }

        return best;
    }

    /// <summary>
    /// GUI-space version of TryGetScreenDistanceToWorldPath. A segment is skipped if either clipped
    /// end fails to project.
    /// </summary>
    public static bool TryGetGuiDistanceToWorldPath(
        Camera camera,
        Rect textureRect,
        List<Vector3> worldPoints,
        Vector2 focusGui,
        out float bestDistance,
        out Vector3 closestWorldPoint)
    {
        bestDistance = float.MaxValue;
        closestWorldPoint = Vector3.zero;
        if (camera == null || worldPoints == null || worldPoints.Count < 2)
            return false;

        bool found = false;
        for (int i = 1; i < worldPoints.Count; i++)
        {
            Vector3 aWorld = worldPoints[i - 1];
            Vector3 bWorld = worldPoints[i];

            if (!TryClipWorldSegmentToNearPlane(camera, ref aWorld, ref bWorld))
                continue;

            if (!TryProjectWorldPointToGuiUnclipped(camera, textureRect, aWorld, out Vector2 a) ||
                !TryProjectWorldPointToGuiUnclipped(camera, textureRect, bWorld, out Vector2 b))
            {
                continue;
            }

            float t;
            float dist = DistancePointToSegment(focusGui, a, b, out t);
            if (dist < bestDistance)
            {
                bestDistance = dist;
                closestWorldPoint = Vector3.Lerp(aWorld, bWorld, t);
                found = true;
            }
        }

        return found;
    }

    /// <summary>
    /// Looks for a renderer on the object itself, then on its children. It succeeds only if the
    /// object and the renderer's object are both active in the hierarchy and the renderer is
    /// enabled.
    /// </summary>
    private static bool TryGetActiveRenderer(GameObject sourceObject, out Renderer renderer)
    {
        renderer = null;
        if (sourceObject == null || !sourceObject.activeInHierarchy)
            return false;

        renderer = sourceObject.GetComponent<Renderer>();
        if (renderer == null)
            renderer = sourceObject.GetComponentInChildren<Renderer>();

        return renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Bits 0, 1 and 2 of index choose the positive or negative extent on x, y and z. Index 5
    /// (binary 101) gives center + (ex, -ey, ez), and indices 0 to 7 cover all eight corners.
    /// </summary>
    private static Vector3 GetBoundsCorner(Bounds bounds, int index)
    {
        Vector3 c = bounds.center;
        Vector3 e = bounds.extents;
        return new Vector3(
            c.x + ((index & 1) == 0 ? -e.x : e.x),
            c.y + ((index & 2) == 0 ? -e.y : e.y),
            c.z + ((index & 4) == 0 ? -e.z : e.z));
    }

    /// <summary>
    /// Returns 0 inside the rectangle, otherwise the Euclidean distance to its nearest edge or
    /// corner. For example, point (0, 0) against x 3..5 and y 4..6 gives dx 3, dy 4, and a distance
    /// of 5.
    /// </summary>
    private static float DistancePointToRect(Vector2 point, float minX, float minY, float maxX, float maxY)
    {
        float dx = 0f;
        float dy = 0f;

        if (point.x < minX) dx = minX - point.x;
        else if (point.x > maxX) dx = point.x - maxX;

        if (point.y < minY) dy = minY - point.y;
        else if (point.y > maxY) dy = point.y - maxY;

        return Mathf.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Depth is the z of each endpoint in camera local space. The clip depth is the near plane plus
    /// 0.001, and never less than 0.001. The method returns false when both ends are nearer than
    /// that. It also returns false when the depths are almost equal and the ends lie in front of
    /// nothing usable. Otherwise it moves each too-near endpoint to where the segment crosses the
    /// clip depth. For example, depths -1 and 3 with near 0.3 give a clip depth of 0.301 and t =
    /// 1.301 / 4 ≈ 0.325.
    /// </summary>
    private static bool TryClipWorldSegmentToNearPlane(Camera camera, ref Vector3 aWorld, ref Vector3 bWorld)
    {
        if (camera == null) return false;

        Vector3 originalA = aWorld;
        Vector3 originalB = bWorld;

        float aDepth = camera.transform.InverseTransformPoint(originalA).z;
        float bDepth = camera.transform.InverseTransformPoint(originalB).z;
        float nearDepth = Mathf.Max(0.001f, camera.nearClipPlane + 0.001f);

        if (aDepth < nearDepth && bDepth < nearDepth)
            return false;

        float denom = bDepth - aDepth;
        if (Mathf.Abs(denom) <= 0.000001f)
            return aDepth >= nearDepth;

        if (aDepth < nearDepth)
        {
            float t = Mathf.Clamp01((nearDepth - aDepth) / denom);
            aWorld = Vector3.Lerp(originalA, originalB, t);
        }

        if (bDepth < nearDepth)
        {
            // The crossing parameter is measured from A in both branches, because the lerp always
            // runs from originalA to originalB.
            float t = Mathf.Clamp01((nearDepth - aDepth) / denom);
            bWorld = Vector3.Lerp(originalA, originalB, t);
        }

        return true;
    }

    /// <summary>
    /// Projects the point onto the segment and clamps t to 0..1, so the nearest point is an
    /// endpoint whenever the projection falls outside the segment. Segments shorter than 0.01 units
    /// are treated as the single point a, with t set to 0.
    /// </summary>
    public static float DistancePointToSegment(Vector2 point, Vector2 a, Vector2 b, out float t)
    {
        Vector2 ab = b - a;
        float len2 = ab.sqrMagnitude;
        if (len2 <= 0.0001f)
        {
            t = 0f;
            return Vector2.Distance(point, a);
        }

        t = Vector2.Dot(point - a, ab) / len2;
        t = Mathf.Clamp01(t);
        Vector2 closest = a + ab * t;
        return Vector2.Distance(point, closest);
    }

    /// <summary>
    /// Returns a new list of the line's positions, or an empty list for a null line or a line with
    /// no positions.
    /// </summary>
    public static List<Vector3> GetLinePoints(LineRenderer line)
    {
        var points = new List<Vector3>();
        if (line == null || line.positionCount <= 0)
            return points;

        for (int i = 0; i < line.positionCount; i++)
            points.Add(line.GetPosition(i));

        return points;
    }

    /// <summary>
    /// Returns 73 points spaced 5 degrees apart around a circle in the horizontal XZ plane at
    /// center.y. The last point repeats the first, so the path closes when walked as segments.
    /// </summary>
    public static List<Vector3> BuildHorizontalCirclePoints(Vector3 center, float radius)
    {
        const int segments = 72;
        var points = new List<Vector3>(segments + 1);
        for (int i = 0; i <= segments; i++)
        {
            float angle = i / (float)segments * Mathf.PI * 2f;
            points.Add(new Vector3(
                center.x + Mathf.Cos(angle) * radius,
                center.y,
                center.z + Mathf.Sin(angle) * radius));
        }

        return points;
    }

    public static bool IsGuiPointInsideAnyRect(Vector2 guiPoint, List<Rect> blockedRects)
    {
        if (blockedRects == null) return false;

        for (int i = 0; i < blockedRects.Count; i++)
        {
            if (blockedRects[i].Contains(guiPoint))
                return true;
        }

        return false;
    }
}
