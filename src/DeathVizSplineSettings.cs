/*
 * Keeps the spline mode pinned to cubic Hermite: any mode passed in is ignored, and the display
 * name is always "Hermite".
 */
using UnityEngine;

/// <summary>
/// Legacy spline mode hook. The mod uses fixed cubic Hermite interpolation.
/// </summary>
public static class DeathVizSplineSettings
{
    public static readonly DeathVizSplineMode DefaultMode = DeathVizSplineMode.CubicHermite;
    public static DeathVizSplineMode ActiveMode = DeathVizSplineMode.CubicHermite;

    public static string GetDisplayName(DeathVizSplineMode mode)
    {
        return "Hermite";
    }

    /// <summary>
    /// SetMode and ResetToDefault both force ActiveMode back to CubicHermite and always return
    /// false, whatever mode is requested.
    /// </summary>
    public static bool SetMode(DeathVizSplineMode mode)
    {
        ActiveMode = DeathVizSplineMode.CubicHermite;
        return false;
    }

    public static bool ResetToDefault()
    {
        ActiveMode = DeathVizSplineMode.CubicHermite;
        return false;
    }
}
