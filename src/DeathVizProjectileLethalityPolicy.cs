/*
 * Delegates both the killing-projectile test and its colour to DeathVizCombatColorPolicy, so
 * projectile paths that policy treats as killing take its projectile colour and all others keep
 * the caller's normalColor. The overloads with and without a projectile id give the same result
 * for the same telemetry and track.
 */
using UnityEngine;

public static class DeathVizProjectileLethalityPolicy
{
    public static bool IsKillingProjectile(RunTelemetry telemetry, string projectileId, ProjectileTrack track)
    {
        return DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track);
    }

    public static bool IsKillingProjectile(RunTelemetry telemetry, ProjectileTrack track)
    {
        return DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track);
    }

    public static Color GetProjectilePathColor(
        RunTelemetry telemetry,
        string projectileId,
        ProjectileTrack track,
        Color normalColor)
    {
        return IsKillingProjectile(telemetry, projectileId, track)
            ? DeathVizCombatColorPolicy.GetProjectileColor(track, telemetry)
            : normalColor;
    }

    public static Color GetProjectilePathColor(
        RunTelemetry telemetry,
        ProjectileTrack track,
        Color normalColor)
    {
        return IsKillingProjectile(telemetry, track)
            ? DeathVizCombatColorPolicy.GetProjectileColor(track, telemetry)
            : normalColor;
    }
}
