/*
 * Sorts one hit on the player into a coarse label such as "melee", "projectile" or "dot" by
 * running ordered checks, and the first match wins. Hard signals come first: the fall-damage flag,
 * a real DoT index, and a hit marked by the bullet capture. After those come lowercase substring
 * tests on the inflictor's object name and on the attacker's state-machine type names, and then
 * distance and height tests. ResolveDotType refines a "dot" result into a named type, and
 * BuildUnknownSignature turns an event that stayed "unknown" into a pipe-joined key so similar
 * unclassified hits group together.
 */
using RoR2;
using UnityEngine;
using EntityStates;

public class DamageClassifier
{
    /// <summary>
    /// Passes empty state names, which join to a string of spaces that ContainsAny treats as blank,
    /// so only flags, inflictor name and geometry decide the result.
    /// </summary>
    public string ClassifyHitKind(CharacterBody attacker, DamageInfo damageInfo, float distance, bool hasProjectileController)
    {
        return ClassifyHitKind(attacker, damageInfo, distance, hasProjectileController, "", "", "", "");
    }

    public string ClassifyHitKind(CharacterBody attacker, DamageInfo damageInfo, float distance, bool hasProjectileController, string attackerBodyState, string attackerWeaponState, string attackerAimState, string attackerStateSummary)
    {
        var hasAttacker = attacker != null;
        var hasInflictor = damageInfo.inflictor != null;

        if ((DamageType)(damageInfo.damageType & DamageType.FallDamage) != 0) return "fall_damage";
        if (damageInfo.dotIndex != DotController.DotIndex.None) return "dot";
        // True only while BulletDamageEvidence is applying this same DamageInfo from a bullet hit,
        // so such a hit is "hitscan" whatever its inflictor is named.
        if (BulletDamageEvidence.Matches(damageInfo)) return "hitscan";
        // With neither an attacker body nor an inflictor, none of the name or distance tests below
        // could match, so the result is settled here.
        if (!hasAttacker && !hasInflictor) return "unknown";
        var attackerName = hasAttacker ? (attacker.baseNameToken ?? "").ToLowerInvariant() : "";
        var inflictorName = hasInflictor ? damageInfo.inflictor.name.ToLowerInvariant() : "";
        var runtimeState = BuildRuntimeStateText(attackerBodyState, attackerWeaponState, attackerAimState, attackerStateSummary);
        var verticalDistance = 0f;
        // Positive when the attacker's core is above the hit point; later tests use only its
        // magnitude, so above and below count alike.
        if (hasAttacker) verticalDistance = attacker.corePosition.y - damageInfo.position.y;

        // A projectile controller wins over every name test, so a projectile whose name contains
        // "blast" still counts as "projectile".
        if (hasProjectileController) return "projectile";

        // Matching is by substring, so an inflictor named "MageFireTrail" lowers to
        // "magefiretrail" and returns "dot"; any inflictor name containing "dot" also lands here.
        if (ContainsAny(inflictorName, "firetrail", "dot", "burn", "bleed", "poison", "blight") ||
            ContainsAny(runtimeState, "firetrail", "dot", "burn", "bleed", "poison", "blight"))
            return "dot";

        // Blast is tested before ground, so an inflictor named "GroundBlast" becomes "aoe_blast",
        // not "aoe_ground".
        if (ContainsAny(inflictorName, "blast", "explosion", "bomb", "nova") ||
            ContainsAny(runtimeState, "meganova", "nova", "explosion", "explode", "detonate", "blast"))
            return "aoe_blast";

        if (ContainsAny(inflictorName, "wave", "quake", "slam", "ground", "spike", "pillar", "pool") ||
            ContainsAny(runtimeState, "groundslam", "slam", "quake", "shockwave", "ground", "pillar", "spike", "pool"))
            return "aoe_ground";

        if (ContainsAny(inflictorName, "beam", "laser", "breath", "flamethrower", "cone") ||
            ContainsAny(runtimeState, "beam", "laser", "firelaser", "chargelaser", "breath", "flamethrower", "cone"))
            return "beam_or_cone";

        // Hits whose inflictor is the attacker's own body object are split by geometry or proc
        // coefficient: a golem hit from beyond 5 units is a beam, and a titan hit with proc
        // coefficient at or below 0.15 is a beam.
        if (attackerName.Contains("golem") && inflictorName.Contains("golembody") && distance > 5f)
            return "beam_or_cone";

        if (attackerName.Contains("titan") && inflictorName.Contains("titanbody") && damageInfo.procCoefficient <= 0.15f)
            return "beam_or_cone";

        if (attackerName.Contains("beetleguard") && inflictorName.Contains("beetleguardbody") && distance <= 8f)
            return "aoe_ground";

        if (attackerName.Contains("beetleguard") && inflictorName.Contains("sunder"))
            return "projectile";

        // An attacker whose state machines run a BasicMeleeAttack, hitting with no inflictor or
        // with its own object, is melee at any distance.
        if (hasAttacker && (!hasInflictor || damageInfo.inflictor == attacker.gameObject) && HasActiveMeleeAttack(attacker))
            return "melee";

        // Without a melee state, a self-inflicted hit is still melee inside the conservative melee
        // range and within 3.5 units of height; 2 units up passes and 4 fails.
        if (hasAttacker && hasInflictor && damageInfo.inflictor == attacker.gameObject && distance <= TelemetryConstants.ConservativeMeleeRange && Mathf.Abs(verticalDistance) <= 3.5f)
            return "melee";

        if (hasAttacker && !hasProjectileController && distance <= TelemetryConstants.ConservativeMeleeRange && Mathf.Abs(verticalDistance) <= 3.5f)
            return "melee";

        // Environment is chosen only with no attacker body and an inflictor name containing
        // "trap", "hazard" or "ward".
        if (!hasAttacker && hasInflictor && (inflictorName.Contains("trap") || inflictorName.Contains("hazard") || inflictorName.Contains("ward")))
            return "environment";

        return "unknown";
    }

    private static bool HasActiveMeleeAttack(CharacterBody attacker)
    {
        // Every EntityStateMachine on the attacker is checked, so a melee state in any of them
        // counts.
        foreach (var machine in attacker.GetComponents<EntityStateMachine>())
        {
            if (machine != null && machine.state is BasicMeleeAttack) return true;
        }
        return false;
    }

    public string ResolveDotType(DamageInfo damageInfo, string attackerBodyState, string attackerWeaponState, string attackerAimState, string attackerStateSummary)
    {
        // A real DoT index wins and yields its enum name; the name tests below serve hits that
        // were labelled "dot" only by name.
        if (damageInfo.dotIndex != DotController.DotIndex.None) return damageInfo.dotIndex.ToString();

        var inflictorName = damageInfo.inflictor != null ? damageInfo.inflictor.name.ToLowerInvariant() : "";
        var runtimeState = BuildRuntimeStateText(attackerBodyState, attackerWeaponState, attackerAimState, attackerStateSummary);
        var combined = inflictorName + " " + runtimeState;

        // Test order sets priority when several tokens appear: "burnbleed" returns "Bleed" because
        // bleed is checked first. No match returns an empty string.
        if (ContainsAny(combined, "bleed", "hemorrhage")) return "Bleed";
        if (ContainsAny(combined, "poison", "venom")) return "Poison";
        if (ContainsAny(combined, "blight")) return "Blight";
        if (ContainsAny(combined, "collapse", "fracture")) return "Collapse";
        if (ContainsAny(combined, "firetrail", "fire trail", "burn", "ignite", "flame", "hellfire", "helfire")) return "Burn";

        return "";
    }

    /// <summary>
    /// Distance and height are bucketed and the proc coefficient is cut to three decimals, so
    /// near-identical hits share one key. Nulls become empty strings, so each of the 14 fields
    /// keeps its place between the pipes.
    /// </summary>
    public string BuildUnknownSignature(TelemetryEvent evt)
    {
        return string.Join("|", new[]
        {
            evt.attacker_type ?? "",
            evt.inflictor_name ?? "",
            evt.inflictor_type ?? "",
            evt.has_attacker ? "has_attacker" : "no_attacker",
            evt.has_inflictor ? "has_inflictor" : "no_inflictor",
            evt.inflictor_has_projectile_controller ? "projctrl" : "no_projctrl",
            GetDistanceBucket(evt.distance_to_player),
            GetVerticalBucket(evt.vertical_distance_to_player),
            evt.proc_coefficient.ToString("F3"),
            evt.damage_flags.ToString(),
            evt.attacker_body_state ?? "",
            evt.attacker_weapon_state ?? "",
            evt.attacker_aim_state ?? "",
            evt.attacker_state_summary ?? ""
        });
    }

    private static string BuildRuntimeStateText(string bodyState, string weaponState, string aimState, string stateSummary)
    {
        // Lowercases the joined names so the lowercase tokens match regardless of case; nulls
        // become empty strings instead of failing.
        return string.Join(" ", new[] { bodyState ?? "", weaponState ?? "", aimState ?? "", stateSummary ?? "" }).ToLowerInvariant();
    }

    private static bool ContainsAny(string value, params string[] tokens)
    {
        // string.Contains is case-sensitive here, so callers lowercase the value first; blank
        // tokens are skipped so they cannot match every string.
        if (string.IsNullOrWhiteSpace(value) || tokens == null) return false;
        for (var i = 0; i < tokens.Length; i++)
        {
            var token = tokens[i];
            if (string.IsNullOrWhiteSpace(token)) continue;
            if (value.Contains(token)) return true;
        }
        return false;
    }

    private string GetDistanceBucket(float distance)
    {
        // A negative distance is what the event builder stores when there is neither attacker nor
        // inflictor. Upper bounds are inclusive: 5.0 gives "0_5" and 5.01 gives "5_10".
        if (distance < 0f) return "unknown_dist";
        if (distance <= 5f) return "0_5";
        if (distance <= 10f) return "5_10";
        if (distance <= 20f) return "10_20";
        if (distance <= 35f) return "20_35";
        return "35_plus";
    }

    private string GetVerticalBucket(float verticalDistance)
    {
        // Absolute height is used, so 3 units above or below both give "mid"; exactly 2 is still
        // "flat" and exactly 6 still "mid".
        var absVertical = Mathf.Abs(verticalDistance);
        if (absVertical <= 2f) return "flat";
        if (absVertical <= 6f) return "mid";
        return "high";
    }
}
