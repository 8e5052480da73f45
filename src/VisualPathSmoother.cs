/*
 * Turns a recorded polyline into a denser, smoothed line for drawing. SmoothForSingleLine walks
 * the raw points and cuts them into chunks wherever two consecutive points are farther apart than
 * maxSegmentDistance, and at sharp turns when ShouldSplitHardTurnsForActiveMode allows it. The
 * curve is not drawn across such a gap: the two chunks meet by a straight step. Each chunk of
 * three or more points is sampled as a cubic Hermite spline whose tangents are capped relative to
 * segment length, while shorter chunks are copied as they are. All results are appended into one
 * list, dropping points within 0.001 of the previous output point.
 */
using System.Collections.Generic;
using UnityEngine;

public static class VisualPathSmoother
{
    /// <summary>
    /// Exponent applied to point distances when spacing knots; 0.5 gives centripetal Catmull-Rom
    /// spacing.
    /// </summary>
    private const float Alpha = 0.5f;
    /// <summary>
    /// Threshold for degenerate distances, knot spans and tangent caps; IsHardTurn compares squared
    /// magnitudes against it.
    /// </summary>
    private const float Epsilon = 0.0001f;
    /// <summary>
    /// Tangents are capped at this fraction of their segment's length to limit overshoot; e.g. a 2
    /// m segment allows tangents of at most 1.7 m.
    /// </summary>
    private const float HermiteTangentClampMultiplier = 0.85f;
    private const float AkimaTangentClampMultiplier = 0.85f;
    private const float BezierTangentClampMultiplier = 0.75f;

    /// <summary>
    /// Uses the turn thresholds from TelemetryConstants.
    /// </summary>
    public static List<Vector3> SmoothForSingleLine(
        List<Vector3> rawPoints,
        int samplesPerSegment,
        float maxSegmentDistance)
    {
        return SmoothForSingleLine(rawPoints, samplesPerSegment, maxSegmentDistance, TelemetryConstants.VisualPathSmoothingMaxTurnAngleDeg, TelemetryConstants.VisualPathSmoothingReverseTurnAngleDeg);
    }

    public static List<Vector3> SmoothForSingleLine(
        List<Vector3> rawPoints,
        int samplesPerSegment,
        float maxSegmentDistance,
        float maxTurnAngleDeg,
        float reverseTurnAngleDeg)
    {
        // Fewer than three points come back as a new list, never as the input itself; null gives
        // an empty list.
        if (rawPoints == null || rawPoints.Count < 3)
            return Copy(rawPoints);

        // Sample counts below one are raised to one so every segment still reaches its end point.
        samplesPerSegment = Mathf.Max(1, samplesPerSegment);

        List<Vector3> result = new List<Vector3>();
        List<Vector3> chunk = new List<Vector3>();

        chunk.Add(rawPoints[0]);

        for (int i = 1; i < rawPoints.Count; i++)
        {
            Vector3 previous = rawPoints[i - 1];
            Vector3 current = rawPoints[i];

            // A maxSegmentDistance of zero or less turns off gap splitting.
            bool longJump =
                maxSegmentDistance > 0f &&
                Vector3.Distance(previous, current) > maxSegmentDistance;

            bool hardTurn = false;

            // The last point has no successor, so it can never be a turn.
            if (ShouldSplitHardTurnsForActiveMode() && i < rawPoints.Count - 1)
            {
                hardTurn = IsHardTurn(
                    rawPoints[i - 1],
                    rawPoints[i],
                    rawPoints[i + 1],
                    maxTurnAngleDeg,
                    reverseTurnAngleDeg);
            }

            // After a gap, the current point starts the new chunk on its own.
            if (longJump)
            {
                AppendSmoothedChunk(result, chunk, samplesPerSegment);

                chunk.Clear();
                chunk.Add(current);
            }
            else
            {
                chunk.Add(current);

                // At a hard turn the current point ends this chunk and also starts the next, so
                // the corner is shared; AppendUniquePoints then drops the repeated point.
                if (hardTurn)
                {
                    AppendSmoothedChunk(result, chunk, samplesPerSegment);

                    chunk.Clear();
                    chunk.Add(current);
                }
            }
        }

        // The final chunk always holds at least one point, since each split re-seeds the chunk.
        AppendSmoothedChunk(result, chunk, samplesPerSegment);

        return result;
    }

    private static void AppendSmoothedChunk(
        List<Vector3> output,
        List<Vector3> chunk,
        int samplesPerSegment)
    {
        if (chunk == null || chunk.Count == 0)
            return;

        List<Vector3> smoothed;

        // One- or two-point chunks are copied, so a two-point chunk stays a straight segment.
        if (chunk.Count < 3)
        {
            smoothed = Copy(chunk);
        }
        else
        {
            smoothed = SmoothCubicHermite(chunk, samplesPerSegment);
        }

        AppendUniquePoints(output, smoothed);
    }

    private static void AppendUniquePoints(List<Vector3> output, List<Vector3> smoothed)
    {
        if (smoothed == null)
            return;

        for (int i = 0; i < smoothed.Count; i++)
        {
            Vector3 point = smoothed[i];

            // Only consecutive near-duplicates are removed, and the check also spans chunk
            // boundaries because it compares against the last point already in the output.
            if (output.Count > 0 && Vector3.Distance(output[output.Count - 1], point) < 0.001f)
                continue;

            output.Add(point);
        }
    }

    /// <summary>
    /// The ends get mirrored phantom neighbours: first points (0,0,0) and (1,0,0) give p0 =
    /// (-1,0,0). Each segment adds samplesPerSegment points after the first, so n points yield 1 +
    /// (n-1)·samples outputs.
    /// </summary>
    private static List<Vector3> SmoothCentripetalCatmullRom(
        List<Vector3> points,
        int samplesPerSegment)
    {
        List<Vector3> result = new List<Vector3>();

        if (points == null || points.Count < 3)
            return Copy(points);

        result.Add(points[0]);

        for (int i = 0; i < points.Count - 1; i++)
        {
            Vector3 p1 = points[i];
            Vector3 p2 = points[i + 1];

            Vector3 p0;

            if (i == 0)
                p0 = p1 + (p1 - p2);
            else
                p0 = points[i - 1];

            Vector3 p3;

            if (i + 2 < points.Count)
                p3 = points[i + 2];
            else
                p3 = p2 + (p2 - p1);

            AddCatmullRomSegment(result, p0, p1, p2, p3, samplesPerSegment);
        }

        return result;
    }

    private static void AddCatmullRomSegment(
        List<Vector3> output,
        Vector3 p0,
        Vector3 p1,
        Vector3 p2,
        Vector3 p3,
        int samplesPerSegment)
    {
        float t0 = 0f;
        float t1 = GetKnot(t0, p0, p1);
        float t2 = GetKnot(t1, p1, p2);
        float t3 = GetKnot(t2, p2, p3);

        // u runs from 1/samples to 1, so the segment's start, already in the output, is not added
        // again, and the last sample lands on p2.
        for (int i = 1; i <= samplesPerSegment; i++)
        {
            float u = (float)i / samplesPerSegment;
            float t = Mathf.Lerp(t1, t2, u);

            Vector3 point = InterpolateCentripetal(
                p0,
                p1,
                p2,
                p3,
                t0,
                t1,
                t2,
                t3,
                t
            );

            output.Add(point);
        }
    }

    private static Vector3 InterpolateCentripetal(
        Vector3 p0,
        Vector3 p1,
        Vector3 p2,
        Vector3 p3,
        float t0,
        float t1,
        float t2,
        float t3,
        float t)
    {
        // Three blends over neighbouring knot spans, then two, then one, each weighted by where t
        // sits between the knots.
        Vector3 A1 = WeightedPoint(p0, p1, t0, t1, t);
        Vector3 A2 = WeightedPoint(p1, p2, t1, t2, t);
        Vector3 A3 = WeightedPoint(p2, p3, t2, t3, t);

        Vector3 B1 = WeightedPoint(A1, A2, t0, t2, t);
        Vector3 B2 = WeightedPoint(A2, A3, t1, t3, t);

        return WeightedPoint(B1, B2, t1, t2, t);
    }

    private static Vector3 WeightedPoint(Vector3 a, Vector3 b, float ta, float tb, float t)
    {
        // Near-equal knots return b rather than divide by almost zero. Example: ta=0, tb=2 and
        // t=0.5 give 0.75a + 0.25b.
        float denominator = tb - ta;

        if (Mathf.Abs(denominator) < Epsilon)
            return b;

        float wa = (tb - t) / denominator;
        float wb = (t - ta) / denominator;

        return a * wa + b * wb;
    }

    /// <summary>
    /// Each knot step is distance^0.5, so points 4 apart add 2. Coincident points still add 0.01
    /// (Epsilon^0.5), which keeps the knots strictly increasing.
    /// </summary>
    private static float GetKnot(float previous, Vector3 a, Vector3 b)
    {
        float distance = Vector3.Distance(a, b);

        if (distance < Epsilon)
            distance = Epsilon;

        return previous + Mathf.Pow(distance, Alpha);
    }

    /// <summary>
    /// End tangents use the segment's own direction, and interior tangents are half the chord
    /// between neighbours. Example: for (0,0,0), (2,0,0), (4,2,0), the first segment gets m1 =
    /// (2,0,0), capped to (1.7,0,0), and m2 = (2,1,0) with length ≈2.24, capped to length 1.7.
    /// </summary>
    private static List<Vector3> SmoothCubicHermite(
        List<Vector3> points,
        int samplesPerSegment)
    {
        List<Vector3> result = new List<Vector3>();

        if (points == null || points.Count < 3)
            return Copy(points);

        result.Add(points[0]);

        for (int i = 0; i < points.Count - 1; i++)
        {
            Vector3 prev = i > 0 ? points[i - 1] : points[i];
            Vector3 p1 = points[i];
            Vector3 p2 = points[i + 1];
            Vector3 next = i + 2 < points.Count ? points[i + 2] : points[i + 1];

            float segmentLength = Vector3.Distance(p1, p2);

            // A zero-length segment adds no samples; its point is already in the output from the
            // previous step.
            if (segmentLength < Epsilon)
                continue;

            Vector3 m1;
            Vector3 m2;

            if (i == 0)
                m1 = p2 - p1;
            else
                m1 = (p2 - prev) * 0.5f;

            if (i + 2 >= points.Count)
                m2 = p2 - p1;
            else
                m2 = (next - p1) * 0.5f;

            m1 = ClampMagnitude(m1, segmentLength * HermiteTangentClampMultiplier);
            m2 = ClampMagnitude(m2, segmentLength * HermiteTangentClampMultiplier);

            AddHermiteSegment(
                result,
                p1,
                p2,
                m1,
                m2,
                samplesPerSegment
            );
        }

        return result;
    }

    private static void AddHermiteSegment(
        List<Vector3> output,
        Vector3 p1,
        Vector3 p2,
        Vector3 m1,
        Vector3 m2,
        int samplesPerSegment)
    {
        // The t = 1 sample evaluates exactly to p2, which closes each segment on its end point.
        for (int i = 1; i <= samplesPerSegment; i++)
        {
            float t = (float)i / samplesPerSegment;

            Vector3 point = EvaluateHermite(
                p1,
                p2,
                m1,
                m2,
                t
            );

            output.Add(point);
        }
    }

    private static Vector3 EvaluateHermite(
        Vector3 p1,
        Vector3 p2,
        Vector3 m1,
        Vector3 m2,
        float t)
    {
        float t2 = t * t;
        float t3 = t2 * t;

        // Standard Hermite basis: the result is p1 at t=0 and p2 at t=1, and the tangents shape
        // the path between.
        float h00 = 2f * t3 - 3f * t2 + 1f;
        float h10 = t3 - 2f * t2 + t;
        float h01 = -2f * t3 + 3f * t2;
        float h11 = t3 - t2;

        return
            p1 * h00 +
            m1 * h10 +
            p2 * h01 +
            m2 * h11;
    }

    /// <summary>
    /// Uses per-point tangents from BuildAkimaTangents, capped the same way as in the Hermite path.
    /// </summary>
    private static List<Vector3> SmoothAkima(
        List<Vector3> points,
        int samplesPerSegment)
    {
        List<Vector3> result = new List<Vector3>();

        if (points == null || points.Count < 3)
            return Copy(points);

        Vector3[] slopes = BuildAkimaTangents(points);

        result.Add(points[0]);

        for (int i = 0; i < points.Count - 1; i++)
        {
            Vector3 p1 = points[i];
            Vector3 p2 = points[i + 1];

            float segmentLength = Vector3.Distance(p1, p2);

            if (segmentLength < Epsilon)
                continue;

            Vector3 m1 = slopes[i];
            Vector3 m2 = slopes[i + 1];

            m1 = ClampMagnitude(m1, segmentLength * AkimaTangentClampMultiplier);
            m2 = ClampMagnitude(m2, segmentLength * AkimaTangentClampMultiplier);

            AddHermiteSegment(
                result,
                p1,
                p2,
                m1,
                m2,
                samplesPerSegment
            );
        }

        return result;
    }

    /// <summary>
    /// Needs at least three points, which every caller checks before calling. The first and last
    /// two tangents use plain segment directions or averages. Interior tangents weight each
    /// adjacent segment by how much the segments change on the opposite side, so a sudden bend
    /// pulls less on the far side.
    /// </summary>
    private static Vector3[] BuildAkimaTangents(List<Vector3> points)
    {
        int count = points.Count;

        Vector3[] segments = new Vector3[count - 1];

        for (int i = 0; i < count - 1; i++)
        {
            segments[i] = points[i + 1] - points[i];
        }

        Vector3[] slopes = new Vector3[count];

        slopes[0] = segments[0];
        slopes[1] = (segments[0] + segments[1]) * 0.5f;

        for (int i = 2; i <= count - 3; i++)
        {
            Vector3 previous2 = segments[i - 2];
            Vector3 previous1 = segments[i - 1];
            Vector3 current = segments[i];
            Vector3 next = segments[i + 1];

            float currentDelta = (next - current).magnitude;
            float previousDelta = (previous1 - previous2).magnitude;

            // When the neighbouring segments barely change on either side, the weights vanish and
            // a plain average is used instead.
            if (currentDelta + previousDelta < Epsilon)
            {
                slopes[i] = (previous1 + current) * 0.5f;
            }
            else
            {
                slopes[i] =
                    (
                        previous1 * currentDelta +
                        current * previousDelta
                    ) / (currentDelta + previousDelta);
            }
        }

        slopes[count - 2] = (segments[count - 3] + segments[count - 2]) * 0.5f;
        slopes[count - 1] = segments[count - 2];

        return slopes;
    }

    /// <summary>
    /// Uses the same tangents as the Hermite path. Control points sit one third of a tangent away
    /// from each end, which gives the same curve as a Hermite segment with those tangents, here
    /// with a tighter 0.75 cap.
    /// </summary>
    private static List<Vector3> SmoothBezier(
        List<Vector3> points,
        int samplesPerSegment)
    {
        List<Vector3> result = new List<Vector3>();

        if (points == null || points.Count < 3)
            return Copy(points);

        result.Add(points[0]);

        for (int i = 0; i < points.Count - 1; i++)
        {
            Vector3 prev = i > 0 ? points[i - 1] : points[i];
            Vector3 p1 = points[i];
            Vector3 p2 = points[i + 1];
            Vector3 next = i + 2 < points.Count
                ? points[i + 2]
                : points[i + 1];

            float segmentLength = Vector3.Distance(p1, p2);

            if (segmentLength < Epsilon)
                continue;

            Vector3 t1;
            Vector3 t2;

            if (i == 0)
                t1 = p2 - p1;
            else
                t1 = (p2 - prev) * 0.5f;

            if (i + 2 >= points.Count)
                t2 = p2 - p1;
            else
                t2 = (next - p1) * 0.5f;

            t1 = ClampMagnitude(t1, segmentLength * BezierTangentClampMultiplier);
            t2 = ClampMagnitude(t2, segmentLength * BezierTangentClampMultiplier);

            Vector3 control1 = p1 + t1 / 3f;
            Vector3 control2 = p2 - t2 / 3f;

            AddBezierSegment(
                result,
                p1,
                control1,
                control2,
                p2,
                samplesPerSegment
            );
        }

        return result;
    }

    private static void AddBezierSegment(
        List<Vector3> output,
        Vector3 p0,
        Vector3 c1,
        Vector3 c2,
        Vector3 p1,
        int samplesPerSegment)
    {
        for (int i = 1; i <= samplesPerSegment; i++)
        {
            float t = (float)i / samplesPerSegment;

            Vector3 point = EvaluateBezier(
                p0,
                c1,
                c2,
                p1,
                t
            );

            output.Add(point);
        }
    }

    private static Vector3 EvaluateBezier(
        Vector3 p0,
        Vector3 c1,
        Vector3 c2,
        Vector3 p1,
        float t)
    {
        float u = 1f - t;
        // Cubic Bernstein form: the result starts at p0 and ends at p1, pulled toward c1 and c2 in
        // between.
        return
            p0 * u * u * u +
            c1 * 3f * u * u * t +
            c2 * 3f * u * t * t +
            p1 * t * t * t;
    }

    /// <summary>
    /// A limit at or below Epsilon returns zero. Example: a vector of length 3 with limit 1.5 keeps
    /// its direction at length 1.5.
    /// </summary>
    private static Vector3 ClampMagnitude(Vector3 value, float maxMagnitude)
    {
        if (maxMagnitude <= Epsilon)
            return Vector3.zero;

        float magnitude = value.magnitude;

        if (magnitude <= maxMagnitude)
            return value;

        return value.normalized * maxMagnitude;
    }

    private static bool ShouldSplitHardTurnsForActiveMode()
    {
        return false;
    }

    /// <summary>
    /// Always returns a new list, so callers can change the result without touching the input.
    /// </summary>
    private static List<Vector3> Copy(List<Vector3> points)
    {
        if (points == null)
            return new List<Vector3>();

        return new List<Vector3>(points);
    }

    /// <summary>
    /// Measures the angle between the incoming and outgoing steps, where 0° is straight and 180° is
    /// a full reversal; reaching either threshold counts as a hard turn. Example: (1,0,0) then
    /// (0,1,0) is 90°. Near-zero steps never count.
    /// </summary>
    private static bool IsHardTurn(
        Vector3 previous,
        Vector3 current,
        Vector3 next,
        float maxTurnAngleDeg,
        float reverseTurnAngleDeg)
    {
        Vector3 a = current - previous;
        Vector3 b = next - current;

        if (a.sqrMagnitude < Epsilon || b.sqrMagnitude < Epsilon)
            return false;

        float angle = Vector3.Angle(a, b);

        if (angle >= reverseTurnAngleDeg)
            return true;

        if (angle >= maxTurnAngleDeg)
            return true;

        return false;
    }
}
