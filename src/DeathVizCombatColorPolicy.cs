/*
 * Sorts the enemies, damage events and projectile tracks from a run's telemetry into roles and
 * maps each role to a color, a layer key or a label prefix. Each enemy role is decided by a fixed
 * cascade: killer first, then attacker, then the two sight flags, with passive as the catch-all.
 * The killer is found by comparing ids loosely against death.killer.id. Projectiles get the
 * killing color only through a strict predicate that needs the track's killing flag, path evidence
 * and a projectile death. The class holds no state, and each color property calls
 * DeathVizVisualConfig every time it is read.
 */
using System;
using System.Linq;
using UnityEngine;
using TMPro;
using RoR2;

/// <summary>
/// Role colors are read from the BepInEx config via DeathVizVisualConfig, falling back to the
/// DeathViz3DStyle defaults. Editing the matching config entry recolors markers/labels on the
/// next render.
/// </summary>
public static class DeathVizCombatColorPolicy
{
    // Config-driven (falls back to DeathViz3DStyle.* defaults). No per-frame allocation.
    public static Color PlayerColor => DeathVizVisualConfig.PlayerColor(DeathViz3DStyle.PlayerColor);
    public static Color KillerColor => DeathVizVisualConfig.KillerColor(DeathViz3DStyle.KillerColor);
    public static Color AttackerColor => DeathVizVisualConfig.AttackerColor(DeathViz3DStyle.AttackerColor);
    public static Color SawOnlyColor => DeathVizVisualConfig.SawOnlyColor(DeathViz3DStyle.SawOnlyColor);
    public static Color PassiveColor => DeathVizVisualConfig.PassiveEnemyColor(DeathViz3DStyle.PassiveEnemyColor);
    public static Color DeathCandidateColor => DeathVizVisualConfig.DeathCandidateColor(DeathViz3DStyle.DeathCandidateColor);
    public static Color EnvironmentColor => DeathVizVisualConfig.EnvironmentColor(DeathViz3DStyle.EnvironmentHitColor);

    /// <summary>
    /// Returns "" rather than null when telemetry, death or killer is missing or the id is null.
    /// This lets callers pass the result straight to StringEqualsLoose, which treats a blank id as
    /// no match.
    /// </summary>
    public static string GetKillerId(RunTelemetry telemetry)
    {
        return telemetry != null && telemetry.death != null && telemetry.death.killer != null
            ? telemetry.death.killer.id ?? ""
            : "";
    }

    /// <summary>
    /// A blank or whitespace side never matches, even against another blank, so a missing killer id
    /// cannot tag every enemy that has no id. For example, " Beetle1 " against "beetle1" gives
    /// true.
    /// </summary>
    public static bool StringEqualsLoose(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The snapshot's own is_killer flag wins; otherwise the enemy's id is compared with the death
    /// record's killer id.
    /// </summary>
    public static bool IsEnemyKiller(EnemySnapshot enemy, RunTelemetry telemetry)
    {
        if (enemy == null) return false;
        if (enemy.is_killer) return true;
        return StringEqualsLoose(enemy.id, GetKillerId(telemetry));
    }

    public static bool IsEnemyAttacker(EnemySnapshot enemy, RunTelemetry telemetry)
    {
        if (enemy == null) return false;
        // The killer is excluded first, so no enemy is ever both killer and attacker.
        if (IsEnemyKiller(enemy, telemetry)) return false;

        if (enemy.attacked_player || enemy.did_damage || enemy.hit_count > 0 || enemy.damage_total > 0f)
            return true;

        // Legacy sessions may not have snapshot roles. Fall back to the player's late damage events.
        if (telemetry == null || telemetry.death == null || telemetry.events == null || string.IsNullOrEmpty(enemy.id))
            return false;

        // The lookback window is clamped at zero. If the window were 10 seconds, a death at t=25
        // would scan 15 to 25 and a death at t=4 would scan 0 to 4, with both ends inclusive.
        float start = Mathf.Max(0f, telemetry.death.t - TelemetryConstants.SlidingWindowSeconds);
        for (var i = 0; i < telemetry.events.Count; i++)
        {
            var e = telemetry.events[i];
            if (e == null) continue;
            // Only non-environmental damage_taken events count toward attacker status.
            if (e.type != "damage_taken" || e.is_environmental) continue;
            if (e.t < start || e.t > telemetry.death.t) continue;
            if (StringEqualsLoose(e.attacker_id, enemy.id)) return true;
        }

        return false;
    }

    /// <summary>
    /// The checks must stay in this order, and in the same order in the two methods below, so that
    /// an enemy's marker color, layer and label prefix always agree.
    /// </summary>
    public static Color GetEnemyRoleColor(EnemySnapshot enemy, RunTelemetry telemetry)
    {
        if (IsEnemyKiller(enemy, telemetry)) return KillerColor;
        if (IsEnemyAttacker(enemy, telemetry)) return AttackerColor;
        if (enemy != null && (enemy.saw_but_did_not_attack || enemy.ever_saw_player)) return SawOnlyColor;
        return PassiveColor;
    }

    public static string GetEnemyRoleLayer(EnemySnapshot enemy, RunTelemetry telemetry)
    {
        // Three of these keys (Attackers, SawButDidNotAttack, PassiveEnemies) are also cases in
        // GetStaticLabelColor.
        if (IsEnemyKiller(enemy, telemetry)) return "Killer";
        if (IsEnemyAttacker(enemy, telemetry)) return "Attackers";
        if (enemy != null && (enemy.saw_but_did_not_attack || enemy.ever_saw_player)) return "SawButDidNotAttack";
        return "PassiveEnemies";
    }

    public static string GetEnemyRolePrefix(EnemySnapshot enemy, RunTelemetry telemetry)
    {
        if (IsEnemyKiller(enemy, telemetry)) return "KILLER";
        if (IsEnemyAttacker(enemy, telemetry)) return "ATTACKER";
        if (enemy != null && (enemy.saw_but_did_not_attack || enemy.ever_saw_player)) return "SAW ONLY";
        return "UNINVOLVED";
    }

    public static bool IsDamageFromKiller(TelemetryEvent e, RunTelemetry telemetry)
    {
        if (e == null) return false;
        // Only the attacker id is matched. A null event or a run with no recorded killer gives
        // false.
        return StringEqualsLoose(e.attacker_id, GetKillerId(telemetry));
    }

    /// <summary>
    /// IMPORTANT COLOR RULE:
    /// Red is reserved for the killing blow.
    /// Other non-environmental damage is drawn in the orange attacker color.
    /// </summary>
    public static Color GetDamageColor(TelemetryEvent e, string hitKind, RunTelemetry telemetry)
    {
        string normalized = DeathVizHitPolicy.NormalizeHitKind(hitKind);
        // Environment wins over the killing-blow flag, so an environmental killing blow is drawn
        // in EnvironmentColor and not in the killer color.
        if (normalized == "environment" || (e != null && e.is_environmental))
            return EnvironmentColor;
        return e != null && e.is_killing_blow ? KillerColor : AttackerColor;
    }

    public static bool IsProjectileFromKiller(ProjectileTrack track, RunTelemetry telemetry)
    {
        if (track == null) return false;
        return StringEqualsLoose(track.owner_id, GetKillerId(telemetry));
    }

    public static bool IsProjectileDeath(RunTelemetry telemetry)
    {
        if (telemetry == null || telemetry.death == null) return false;
        // A death counts as a projectile death if its normalized hit kind is "projectile" or,
        // failing that, if the inflictor had a projectile controller.
        string hitKind = DeathVizHitPolicy.NormalizeHitKind(telemetry.death.killing_blow_hit_kind);
        if (hitKind == "projectile") return true;
        return telemetry.death.killing_blow_inflictor_has_projectile_controller;
    }

    /// <summary>
    /// Strict red projectile predicate: the track is marked as the killing projectile, has path
    /// evidence, and the death itself was a projectile death.
    /// </summary>
    public static bool IsAuthoritativeKillingProjectile(ProjectileTrack track, RunTelemetry telemetry)
    {
        return track != null && track.is_killing_projectile && track.has_projectile_path_evidence && IsProjectileDeath(telemetry);
    }

    public static bool IsExplosiveOrSplashProjectile(ProjectileTrack track, RunTelemetry telemetry)
    {
        return track != null && DeathVizProjectilePathResolver.IsSplashOrAreaProjectileTrack(telemetry, track, false);
    }

    public static DeathVizProjectileRenderClass GetProjectileRenderClass(ProjectileTrack track, RunTelemetry telemetry)
    {
        if (track == null)
            return DeathVizProjectileRenderClass.Context;
        // A killing projectile that is also splash falls through to ExplosiveOrSplash. A null
        // track or any other track is Context.
        if (IsAuthoritativeKillingProjectile(track, telemetry) && !IsExplosiveOrSplashProjectile(track, telemetry))
            return DeathVizProjectileRenderClass.DirectImpactLethal;
        if (IsExplosiveOrSplashProjectile(track, telemetry))
            return DeathVizProjectileRenderClass.ExplosiveOrSplash;
        return DeathVizProjectileRenderClass.Context;
    }

    public static bool ShouldRenderKillingProjectileVisual(RunTelemetry telemetry, ProjectileTrack track)
    {
        // Has the same strict meaning as IsAuthoritativeKillingProjectile; only the argument order
        // differs.
        return IsAuthoritativeKillingProjectile(track, telemetry);
    }

    public static bool IsExactKillingProjectile(ProjectileTrack track, RunTelemetry telemetry)
    {
        return IsAuthoritativeKillingProjectile(track, telemetry);
    }

    public static bool IsExactKillingProjectile(ProjectileTrack track)
    {
        // This overload checks only the track flag, so it can be true where the two-argument
        // overload is false, for example when there is no path evidence.
        return track != null && track.is_killing_projectile;
    }

    public static bool IsProjectileHostile(ProjectileTrack track)
    {
        if (track == null) return false;
        // Any one of the four flags is enough to make a track hostile.
        return track.owner_is_monster || track.has_damage_evidence || track.hit_player || track.is_killing_projectile;
    }

    public static bool IsProjectileFromAttacker(ProjectileTrack track, RunTelemetry telemetry)
    {
        // A hostile track that has the killing flag but lacks path evidence or a projectile death
        // still counts as an attacker projectile here.
        return IsProjectileHostile(track) && !ShouldRenderKillingProjectileVisual(telemetry, track);
    }

    public static Color GetProjectileColor(ProjectileTrack track, RunTelemetry telemetry)
    {
        // Tiers are checked in order: killing projectile, then hostile hit, then plain spawn
        // color, each read from config with a style default.
        if (ShouldRenderKillingProjectileVisual(telemetry, track))
            return DeathVizVisualConfig.KillingProjectileColor(DeathViz3DStyle.KillingProjectilePathColor);
        if (IsProjectileHostile(track))
            return DeathVizVisualConfig.HitProjectileColor(DeathViz3DStyle.HitProjectilePathColor);
        return DeathVizVisualConfig.ProjectileColor(DeathViz3DStyle.ProjectileSpawnColor);
    }

    public static Color GetStaticLabelColor(string layerKey, Color fallback)
    {
        // Keys are matched case-sensitively, and any key not listed returns the caller's fallback.
        switch (layerKey)
        {
            case "PlayerPath":
            case "PlayerStart":
                return PlayerColor;

            case "killer_start":
            case "KillerPath":
            case "PlayerDeathLocation":
                return KillerColor;

            case "Attackers":
            case "AttackerMovementPaths":
                return AttackerColor;

            case "SawButDidNotAttack":
            case "SawOnlyMovementPaths":
                return SawOnlyColor;

            case "PassiveEnemies":
                return PassiveColor;

            case "DeathCandidates":
                return DeathCandidateColor;

            case "EnvironmentalHits":
                return EnvironmentColor;

            default:
                return fallback;
        }
    }
}
