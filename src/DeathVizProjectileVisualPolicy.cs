/*
 * Chooses line widths, marker scales and end-arrow sizes for projectile geometry in the 2D and 3D
 * views. Each track is sorted into tiers checked in a fixed order: lethal, then hit-the-player,
 * then ordinary. Every color getter returns the same color from DeathVizCombatColorPolicy,
 * whatever the role. Each sizing method has two overloads with identical values. The telemetry
 * overload decides lethality through ShouldRenderKillingProjectileVisual; the track-only overload
 * uses the is_killing_projectile flag. The two can therefore pick different tiers for the same
 * track.
 */
using System;
using UnityEngine;

/// <summary>
/// Visual role classification and geometry policy for projectiles.
///
/// This class intentionally does not compute projectile colors. Use
/// DeathVizCombatColorPolicy for all color decisions. Role helpers remain here
/// for geometry scaling only.
/// </summary>
public static class DeathVizProjectileVisualPolicy
{
    private const float StaticKillingTrailWidthScale = 0.80f;
    private const float StaticHitTrailWidthScale = 0.95f;
    private const float ActiveKillingTrailWidthScale = 1.55f;
    private const float ActiveHitTrailWidthScale = 1.20f;

    /// <summary>
    /// False for a null track, so null falls through to the ordinary tier in the track-only
    /// overloads.
    /// </summary>
    public static bool IsKillingProjectile(ProjectileTrack track)
    {
        return track != null && track.is_killing_projectile;
    }

    /// <summary>
    /// Reads only hit_player, so the telemetry overloads also use this flag for their hit tier.
    /// </summary>
    public static bool IsHitProjectile(ProjectileTrack track)
    {
        return track != null && track.hit_player;
    }

    /// <summary>
    /// This telemetry-aware lethality test drives every overload that takes a RunTelemetry.
    /// </summary>
    public static bool IsLethalProjectile(ProjectileTrack track, RunTelemetry telemetry)
    {
        return DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track);
    }

    /// <summary>
    /// True only when the color policy assigns the ExplosiveOrSplash render class.
    /// </summary>
    public static bool IsExplosiveOrSplashProjectile(ProjectileTrack track, RunTelemetry telemetry)
    {
        return DeathVizCombatColorPolicy.GetProjectileRenderClass(track, telemetry)
               == DeathVizProjectileRenderClass.ExplosiveOrSplash;
    }

    public static bool IsOwnedByKiller(ProjectileTrack track, RunTelemetry telemetry)
    {
        return DeathVizCombatColorPolicy.IsProjectileFromKiller(track, telemetry);
    }

    private static bool IsMonsterAttackProjectile(ProjectileTrack track)
    {
        return track != null &&
               (track.owner_is_monster ||
                track.has_damage_evidence ||
                track.hit_player ||
                track.is_killing_projectile);
    }

    private static bool StringEqualsLoose(string a, string b)
    {
        if (String.IsNullOrWhiteSpace(a) || String.IsNullOrWhiteSpace(b)) return false;
        return String.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Spawn, path, hit and active colors are all the same value, so changing a role's color must
    /// be done in DeathVizCombatColorPolicy.
    /// </summary>
    public static Color GetStaticSpawnColor(ProjectileTrack track, RunTelemetry telemetry)
    {
        return DeathVizCombatColorPolicy.GetProjectileColor(track, telemetry);
    }

    public static Color GetStaticPathColor(ProjectileTrack track, RunTelemetry telemetry)
    {
        return DeathVizCombatColorPolicy.GetProjectileColor(track, telemetry);
    }

    public static Color GetStaticHitColor(ProjectileTrack track, RunTelemetry telemetry)
    {
        return DeathVizCombatColorPolicy.GetProjectileColor(track, telemetry);
    }

    public static Color GetActiveColor(ProjectileTrack track, RunTelemetry telemetry)
    {
        return DeathVizCombatColorPolicy.GetProjectileColor(track, telemetry);
    }

    /// <summary>
    /// The lethal tier is checked first, so a killing projectile that also hit the player gets the
    /// lethal width. Only the ordinary tier reads the shared 3D style constant.
    /// </summary>
    public static float Get3DStaticPathWidth(ProjectileTrack track, RunTelemetry telemetry)
    {
        if (IsLethalProjectile(track, telemetry))
        {
            return 0.0208f;
        }

        if (IsHitProjectile(track))
        {
            return 0.0171f;
        }

        return DeathViz3DStyle.ProjectilePathWidth;
    }

    /// <summary>
    /// Uses the same tier order as the 3D version, with 2D values; only the ordinary tier reads the
    /// 2D style.
    /// </summary>
    public static float Get2DStaticPathWidth(ProjectileTrack track, RunTelemetry telemetry)
    {
        if (IsLethalProjectile(track, telemetry)) return 0.088f;
        if (IsHitProjectile(track)) return 0.07942f;
        return DeathViz2DStyle.ProjectilePathWidth;
    }

    /// <summary>
    /// Hit markers have only two tiers, so a non-lethal projectile that hit the player uses the
    /// base sphere scale.
    /// </summary>
    public static float Get3DStaticHitMarkerScale(ProjectileTrack track, RunTelemetry telemetry)
    {
        if (IsLethalProjectile(track, telemetry)) return DeathViz3DStyle.ProjectileKillingHitSphereScale;
        return DeathViz3DStyle.ProjectileHitSphereScale;
    }

    public static float Get2DStaticHitMarkerScale(ProjectileTrack track, RunTelemetry telemetry)
    {
        if (IsLethalProjectile(track, telemetry)) return DeathViz2DStyle.ProjectileKillingHitMarkerScale;
        return DeathViz2DStyle.ProjectileHitMarkerScale;
    }

    /// <summary>
    /// All three widths are literal values rather than style constants. For example, the lethal 3D
    /// active width of 0.0465 is more than twice the static 0.0208.
    /// </summary>
    public static float Get3DActiveTrailWidth(ProjectileTrack track, RunTelemetry telemetry)
    {
        if (IsLethalProjectile(track, telemetry))
        {
            return 0.0465f;
        }

        if (IsHitProjectile(track))
        {
            return 0.025500003f;
        }

        return 0.015000001f;
    }

    /// <summary>
    /// These are 2D counterparts of the active widths, also literal values in the same lethal, hit,
    /// ordinary order.
    /// </summary>
    public static float Get2DActiveTrailWidth(ProjectileTrack track, RunTelemetry telemetry)
    {
        if (IsLethalProjectile(track, telemetry)) return 0.1705f;
        if (IsHitProjectile(track)) return 0.100320004f;
        return 0.07721999f;
    }

    /// <summary>
    /// Two tiers only: the lethal scale is a literal, and every other track uses the 2D style's
    /// marker scale.
    /// </summary>
    public static float Get2DActiveMarkerScale(ProjectileTrack track, RunTelemetry telemetry)
    {
        if (IsLethalProjectile(track, telemetry)) return 0.2789721f;
        return DeathViz2DStyle.ProjectileMarkerScale;
    }

    /// <summary>
    /// The three tiers each map to their own 3D style constant for the arrow cone at the end of a
    /// path.
    /// </summary>
    public static float Get3DPathEndConeLength(ProjectileTrack track, RunTelemetry telemetry)
    {
        if (IsLethalProjectile(track, telemetry)) return DeathViz3DStyle.KillingProjectilePathEndConeLength;
        if (IsHitProjectile(track)) return DeathViz3DStyle.HitProjectilePathEndConeLength;
        return DeathViz3DStyle.ProjectilePathEndConeLength;
    }

    /// <summary>
    /// The cone radius follows the same three tiers as the cone length, so length and radius change
    /// together.
    /// </summary>
    public static float Get3DPathEndConeRadius(ProjectileTrack track, RunTelemetry telemetry)
    {
        if (IsLethalProjectile(track, telemetry)) return DeathViz3DStyle.KillingProjectilePathEndConeRadius;
        if (IsHitProjectile(track)) return DeathViz3DStyle.HitProjectilePathEndConeRadius;
        return DeathViz3DStyle.ProjectilePathEndConeRadius;
    }

    /// <summary>
    /// The 2D end triangle takes its length from three per-tier style constants.
    /// </summary>
    public static float Get2DPathEndTriangleLength(ProjectileTrack track, RunTelemetry telemetry)
    {
        if (IsLethalProjectile(track, telemetry)) return DeathViz2DStyle.KillingProjectilePathEndTriangleLength;
        if (IsHitProjectile(track)) return DeathViz2DStyle.HitProjectilePathEndTriangleLength;
        return DeathViz2DStyle.ProjectilePathEndTriangleLength;
    }

    /// <summary>
    /// The triangle half-width follows the same tiers as its length.
    /// </summary>
    public static float Get2DPathEndTriangleHalfWidth(ProjectileTrack track, RunTelemetry telemetry)
    {
        if (IsLethalProjectile(track, telemetry)) return DeathViz2DStyle.KillingProjectilePathEndTriangleHalfWidth;
        if (IsHitProjectile(track)) return DeathViz2DStyle.HitProjectilePathEndTriangleHalfWidth;
        return DeathViz2DStyle.ProjectilePathEndTriangleHalfWidth;
    }

    /// <summary>
    /// This track-only overload returns the same numbers as the telemetry version, so the literals
    /// must be changed in both places together.
    /// </summary>
    public static float Get3DStaticPathWidth(ProjectileTrack track)
    {
        if (IsKillingProjectile(track))
        {
            return 0.0208f;
        }

        if (IsHitProjectile(track))
        {
            return 0.0171f;
        }

        return DeathViz3DStyle.ProjectilePathWidth;
    }

    public static float Get2DStaticPathWidth(ProjectileTrack track)
    {
        if (IsKillingProjectile(track)) return 0.088f;
        if (IsHitProjectile(track)) return 0.07942f;
        return DeathViz2DStyle.ProjectilePathWidth;
    }

    /// <summary>
    /// A hit marker's scale here depends only on is_killing_projectile.
    /// </summary>
    public static float Get3DStaticHitMarkerScale(ProjectileTrack track)
    {
        if (IsKillingProjectile(track)) return DeathViz3DStyle.ProjectileKillingHitSphereScale;
        return DeathViz3DStyle.ProjectileHitSphereScale;
    }

    public static float Get2DStaticHitMarkerScale(ProjectileTrack track)
    {
        if (IsKillingProjectile(track)) return DeathViz2DStyle.ProjectileKillingHitMarkerScale;
        return DeathViz2DStyle.ProjectileHitMarkerScale;
    }

    /// <summary>
    /// The literals match the telemetry overload exactly: 0.0465, 0.025500003 and 0.015000001.
    /// </summary>
    public static float Get3DActiveTrailWidth(ProjectileTrack track)
    {
        if (IsKillingProjectile(track))
        {
            return 0.0465f;
        }

        if (IsHitProjectile(track))
        {
            return 0.025500003f;
        }

        return 0.015000001f;
    }

    public static float Get2DActiveTrailWidth(ProjectileTrack track)
    {
        if (IsKillingProjectile(track)) return 0.1705f;
        if (IsHitProjectile(track)) return 0.100320004f;
        return 0.07721999f;
    }

    /// <summary>
    /// The lethal tier returns the same literal as the telemetry overload, 0.2789721.
    /// </summary>
    public static float Get2DActiveMarkerScale(ProjectileTrack track)
    {
        if (IsKillingProjectile(track)) return 0.2789721f;
        return DeathViz2DStyle.ProjectileMarkerScale;
    }

    /// <summary>
    /// The cone and triangle overloads from here on read the same style constants as their
    /// telemetry twins, chosen only by the track's flags.
    /// </summary>
    public static float Get3DPathEndConeLength(ProjectileTrack track)
    {
        if (IsKillingProjectile(track)) return DeathViz3DStyle.KillingProjectilePathEndConeLength;
        if (IsHitProjectile(track)) return DeathViz3DStyle.HitProjectilePathEndConeLength;
        return DeathViz3DStyle.ProjectilePathEndConeLength;
    }

    public static float Get3DPathEndConeRadius(ProjectileTrack track)
    {
        if (IsKillingProjectile(track)) return DeathViz3DStyle.KillingProjectilePathEndConeRadius;
        if (IsHitProjectile(track)) return DeathViz3DStyle.HitProjectilePathEndConeRadius;
        return DeathViz3DStyle.ProjectilePathEndConeRadius;
    }

    public static float Get2DPathEndTriangleLength(ProjectileTrack track)
    {
        if (IsKillingProjectile(track)) return DeathViz2DStyle.KillingProjectilePathEndTriangleLength;
        if (IsHitProjectile(track)) return DeathViz2DStyle.HitProjectilePathEndTriangleLength;
        return DeathViz2DStyle.ProjectilePathEndTriangleLength;
    }

    public static float Get2DPathEndTriangleHalfWidth(ProjectileTrack track)
    {
        if (IsKillingProjectile(track)) return DeathViz2DStyle.KillingProjectilePathEndTriangleHalfWidth;
        if (IsHitProjectile(track)) return DeathViz2DStyle.HitProjectilePathEndTriangleHalfWidth;
        return DeathViz2DStyle.ProjectilePathEndTriangleHalfWidth;
    }
}
