/*
 * Builds the display strings for projectile markers, trails and replay actors. A base label comes
 * from either the hit formatter or the spawn formatter, chosen by ShouldUseHitLabel, with a fixed
 * uppercase fallback when the formatter returns blank. Tooltips put a heading line above that
 * label. AppendProjectileCombatRoleLabel then adds at most one killer or attacker line. Whether a
 * projectile is the killer or hostile is taken from DeathVizCombatColorPolicy and the damage-event
 * lookup.
 */
using System;

/// <summary>
/// Projectile-specific display formatting.
///
/// Color truth must come from DeathVizCombatColorPolicy. This class only chooses
/// display text/tooltips and must not rediscover team/player relationships.
/// </summary>
public static class DeathVizProjectileTextPolicy
{
    /// <summary>
    /// A null track returns "PROJECTILE" before any formatter is called. Otherwise a blank
    /// formatter result falls back to wording based on kill status.
    /// </summary>
    public static string BuildProjectileEvidenceLabel(
        ProjectileTrack track,
        RunTelemetry telemetry,
        RegistryService registryService)
    {
        if (track == null) return "PROJECTILE";

        string label = ShouldUseHitLabel(track, telemetry)
            ? DeathVizLabelFormatter.FormatProjectileHitLabel(track, telemetry, registryService)
            : DeathVizLabelFormatter.FormatProjectileSpawnLabel(track, telemetry, registryService);

        if (!String.IsNullOrWhiteSpace(label)) return label;

        return DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track)
            ? "KILLING PROJECTILE"
            : "PROJECTILE";
    }

    /// <summary>
    /// There is no null check here; the track goes straight to the formatter.
    /// </summary>
    public static string BuildProjectileSpawnLabel(ProjectileTrack track, RunTelemetry telemetry, RegistryService registryService)
    {
        string label = DeathVizLabelFormatter.FormatProjectileSpawnLabel(track, telemetry, registryService);
        if (!String.IsNullOrWhiteSpace(label)) return label;
        return "PROJECTILE SPAWN";
    }

    /// <summary>
    /// The killer line takes precedence, so a killing projectile never also gets "ATTACKER". Lines
    /// are separated by "\n".
    /// </summary>
    public static string BuildProjectileSpawnTooltip(
        ProjectileTrack track,
        RunTelemetry telemetry,
        RegistryService registryService)
    {
        string label = BuildProjectileSpawnLabel(track, telemetry, registryService);

        if (DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track))
        {
            return label + "\nKILLER";
        }

        if (DeathVizCombatColorPolicy.IsProjectileHostile(track))
            return label + "\nATTACKER";

        return label;
    }

    /// <summary>
    /// Always uses the hit formatter, whatever ShouldUseHitLabel would choose.
    /// </summary>
    public static string BuildProjectileHitLabel(ProjectileTrack track, RunTelemetry telemetry, RegistryService registryService)
    {
        string label = DeathVizLabelFormatter.FormatProjectileHitLabel(track, telemetry, registryService);
        if (!String.IsNullOrWhiteSpace(label)) return label;

        return DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track)
            ? "KILLING PROJECTILE"
            : "PROJECTILE HIT";
    }

    /// <summary>
    /// Produces three lines: the heading, the evidence label, and an optional role line added by
    /// AppendProjectileCombatRoleLabel.
    /// </summary>
    public static string BuildProjectilePathTooltip(
        ProjectileTrack track,
        RunTelemetry telemetry,
        RegistryService registryService,
        bool inferredKillingTrail)
    {
        string baseLabel = inferredKillingTrail ? "INFERRED KILLING PROJECTILE TRAIL" : "PROJECTILE TRAIL";
        string evidence = BuildProjectileEvidenceLabel(track, telemetry, registryService);
        return AppendProjectileCombatRoleLabel(baseLabel + "\n" + evidence, track, telemetry, registryService);
    }

    public static string BuildProjectilePathEndTooltip(
        ProjectileTrack track,
        RunTelemetry telemetry,
        RegistryService registryService)
    {
        return AppendProjectileCombatRoleLabel(
            "PROJECTILE END POSITION\n" + BuildProjectileEvidenceLabel(track, telemetry, registryService),
            track,
            telemetry,
            registryService);
    }

    /// <summary>
    /// Uses the same hit-or-spawn choice as BuildProjectileEvidenceLabel, but with replay-specific
    /// fallback wording.
    /// </summary>
    public static string BuildProjectileReplayBaseLabel(ProjectileTrack track, RunTelemetry telemetry, RegistryService registryService)
    {
        if (track == null) return "PROJECTILE REPLAY";

        string label = ShouldUseHitLabel(track, telemetry)
            ? DeathVizLabelFormatter.FormatProjectileHitLabel(track, telemetry, registryService)
            : DeathVizLabelFormatter.FormatProjectileSpawnLabel(track, telemetry, registryService);

        if (!String.IsNullOrWhiteSpace(label)) return label;
        return DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track)
            ? "KILLING PROJECTILE REPLAY"
            : "PROJECTILE REPLAY";
    }

    public static string BuildProjectileReplayEndTooltip(ProjectileTrack track, RunTelemetry telemetry, RegistryService registryService)
    {
        return AppendProjectileCombatRoleLabel(
            "PROJECTILE REPLAY END POSITION\n" + BuildProjectileReplayBaseLabel(track, telemetry, registryService),
            track,
            telemetry,
            registryService);
    }

    public static string BuildProjectileReplayTrailTooltip(ProjectileTrack track, RunTelemetry telemetry, RegistryService registryService)
    {
        string baseTooltip = "PROJECTILE REPLAY TRAIL\n" + BuildProjectileReplayBaseLabel(track, telemetry, registryService);
        return AppendProjectileCombatRoleLabel(baseTooltip, track, telemetry, registryService);
    }

    /// <summary>
    /// For the killing projectile the role line names the killer. For any other hostile projectile
    /// it names the attacker. A blank type or blank formatted label leaves the tooltip unchanged.
    /// </summary>
    private static string AppendProjectileCombatRoleLabel(
        string tooltip,
        ProjectileTrack track,
        RunTelemetry telemetry,
        RegistryService registryService)
    {
        bool isLethal = DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track);

        if (isLethal)
        {
            // The death record's killer type is preferred; the track's owner_type is used only
            // when that is blank or missing.
            string killerType =
                telemetry != null && telemetry.death != null && telemetry.death.killer != null
                ? telemetry.death.killer.type
                : "";

            if (String.IsNullOrWhiteSpace(killerType)) killerType = track.owner_type;
            if (String.IsNullOrWhiteSpace(killerType)) return tooltip;

            string killerLabel = DeathVizLabelFormatter.FormatKillerLabel(killerType, registryService);
            return String.IsNullOrWhiteSpace(killerLabel) ? tooltip : tooltip + "\n" + killerLabel;
        }

        if (track == null) return tooltip;

        TelemetryEvent damageEvent;
        bool hasDamageEvent = DeathVizLabelFormatter.TryGetProjectileDamageEvent(track, telemetry, out damageEvent);

        // Any one of three signals marks the projectile hostile: it came from the attacker, it hit
        // the player, or a damage event is linked to it.
        bool isHostile =
            DeathVizCombatColorPolicy.IsProjectileFromAttacker(track, telemetry) ||
            track.hit_player ||
            hasDamageEvent;

        if (!isHostile) return tooltip;

        // An attacker_type on the damage event overrides the track's owner_type.
        string attackerType =
            damageEvent != null && !String.IsNullOrWhiteSpace(damageEvent.attacker_type)
            ? damageEvent.attacker_type
            : track.owner_type;

        if (String.IsNullOrWhiteSpace(attackerType)) return tooltip;

        string attackerLabel = DeathVizLabelFormatter.FormatAttackerLabel(attackerType, registryService);
        return String.IsNullOrWhiteSpace(attackerLabel) ? tooltip : tooltip + "\n" + attackerLabel;
    }

    /// <summary>
    /// Hit wording is used when the track hit the player, is the authoritative killing projectile,
    /// or has a linked damage event; otherwise spawn wording is used.
    /// </summary>
    private static bool ShouldUseHitLabel(ProjectileTrack track, RunTelemetry telemetry)
    {
        if (track == null) return false;
        if (track.hit_player ||
            DeathVizCombatColorPolicy.IsAuthoritativeKillingProjectile(track, telemetry))
        {
            return true;
        }

        TelemetryEvent damageEvent;
        return DeathVizLabelFormatter.TryGetProjectileDamageEvent(track, telemetry, out damageEvent);
    }
}
