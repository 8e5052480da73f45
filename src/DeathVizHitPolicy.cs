/*
 * Classifies telemetry damage events into a closed set of hit kinds and derives the overlay layer,
 * label, display name and visibility for each. NormalizeHitKind is the shared gate: the other
 * methods pass stored, registry or resolved kinds through it, so a new kind must be added there
 * before the layer, label and display switches can see it. ApplyRuntimeSemanticNormalization
 * rewrites an event's stored kind in place. ResolveHitKindForEvent computes a kind without
 * mutating the event, checking in turn the stored kind, blast and DoT fields, a killer-registry
 * match, projectile path evidence and finally keyword inference. The rendering filters drop
 * duplicate killing blows and apply the hit filter mode, while colour and killer checks are
 * delegated to DeathVizCombatColorPolicy.
 */
using System;
using UnityEngine;

/// <summary>
/// Central, conservative hit-kind + overlay-label policy for DeathViz.
///
/// This file is the single place that decides which category can be animated
/// and which labels may be shown.
/// </summary>
public static class DeathVizHitPolicy
{
    /// <summary>
    /// Only two rewrites occur, and both use the same stationary-controller tests as
    /// ResolveHitKindForEvent. Once an event is rewritten, ResolveHitKindForEvent returns the new
    /// stored kind through its stored-kind branch, so the two paths agree.
    /// </summary>
    public static void ApplyRuntimeSemanticNormalization(TelemetryEvent e)
    {
        if (e == null) return;

        // Normalizing first lets spellings such as "blast" or "explosion" qualify for the
        // aoe_blast rewrite.
        string stored = NormalizeHitKind(e.hit_kind);
        // Both branches require a stationary ProjectileController inflictor. The ground branch
        // also needs a blast origin within the ground height band below the victim.
        if (stored == "aoe_blast" && IsStationaryGroundAreaProxy(e))
        {
            e.hit_kind = "aoe_ground";
            e.unknown_signature = "";
        }
        else if (stored == "projectile" && IsStationaryControllerArea(e))
        {
            // Heart-of-the-Elder / Overloading-style proxy: an entity with
            // ProjectileController that did not travel and became the damage
            // inflictor is an area/zone actor, not a projectile impact.
            // Ordinary projectile hits still have observed travel and remain projectile.
            e.hit_kind = "persistent_area";
            e.unknown_signature = "";
        }
    }

    /// <summary>
    /// Resolution order matters, and the first step that yields a known kind wins. The order is:
    /// environment flag, stationary-controller rewrites, any recognized stored kind, blast
    /// geometry, DoT fields, killer registry, projectile path evidence, then optional keyword
    /// inference. Example: a stored "unknown" event with blast_radius 3 returns aoe_blast even if
    /// it also has a dot_index.
    /// </summary>
    public static string ResolveHitKindForEvent(
        TelemetryEvent e,
        DeathAttackRegistryMatch registryMatch,
        bool inferFromEventEvidence)
    {
        if (e == null) return "unknown";
        // The environmental flag outranks every stored kind, so a stored projectile with
        // is_environmental set still resolves to environment.
        if (e.is_environmental) return "environment";

        string stored = NormalizeHitKind(e.hit_kind);
        if (stored == "aoe_blast" && IsStationaryGroundAreaProxy(e))
        {
            // HAN-D Micro Missile Rack / Missile-adjacent late-spawn actors can
            // be tagged blast by their inflictor but have no authored blast
            // radius/origin. If damage happens near the victim's feet and the
            // controller never travels, it is an area/ground payload, not a
            // blast animation. The no-travel guard prevents this proxy classifier
            // from hijacking exact projectile impacts such as Loader punch/thwack
            // when native origins/radii are present.
            return "aoe_ground";
        }

        if (stored == "projectile" && IsStationaryControllerArea(e))
        {
            // Do not let a stationary ProjectileController inflictor drive the
            // impact cascade. Models like Heart of the Elder and Overloading can
            // emit circular spell-area damage through an entity that never
            // travels, and a projectile explosion produced huge proxy blast rings.
            // This keeps contact projectile rows intact, but routes stationary
            // controller areas away from the plugin's heuristic projectile fallback.
            return "persistent_area";
        }

        // Any recognized stored kind, including hitscan and persistent_area, is final from here.
        // Only unknown or unrecognized spellings continue to the evidence checks.
        if (stored != "unknown") return stored;

        // A radius of 0.01 or less counts as absent, but a blast origin flag alone is enough.
        if (e.has_blast_origin || (e.has_blast_radius && e.blast_radius > 0.01f))
        {
            return "aoe_blast";
        }

        // Any DoT field counts: a non-negative index, or a non-blank type or chain id.
        if ((e.dot_index >= 0 || !string.IsNullOrWhiteSpace(e.dot_type)) ||
            !string.IsNullOrWhiteSpace(e.dot_chain_id))
        {
            return "dot";
        }

        // Authoritative killer-hitbox registry is allowed to classify ambiguous
        // killing blows because it has already matched several native event fields.
        if (e.is_killing_blow && registryMatch != null && registryMatch.found &&
            !string.IsNullOrEmpty(registryMatch.hit_kind))
        {
            // A registry kind that normalizes to unknown falls through rather than ending
            // resolution.
            string r = NormalizeHitKind(registryMatch.hit_kind);
            if (r != "unknown") return r;
        }

        // The stored kind is unknown at this point, so only a ProjectileController inflictor with
        // path evidence can return projectile here.
        if (IsProjectileDelivery(e)) return "projectile";

        // Keyword inference runs last and only when the caller opts in, since it reads free-text
        // names and states.
        if (inferFromEventEvidence)
        {
            string inferred = InferHitKindFromEventEvidence(e);
            if (inferred != "unknown") return inferred;
        }

        return "unknown";
    }

    /// <summary>
    /// True only for a stationary controller area whose blast origin and victim position both have
    /// at least three components, and whose victim sits from 0.10 below to 2.50 above the origin on
    /// the y axis.
    /// </summary>
    private static bool IsStationaryGroundAreaProxy(TelemetryEvent e)
    {
        if (!IsStationaryControllerArea(e)) return false;
        if (!e.has_blast_origin || e.blast_origin == null || e.blast_origin.Length < 3) return false;
        if (!e.has_victim_position || e.victim_pos == null || e.victim_pos.Length < 3) return false;

        // Ground pools/spikes/fire fields are usually within a couple meters
        // above feet. Keep launch blasts and projectile impacts untouched.
        float dy = e.victim_pos[1] - e.blast_origin[1];
        // Example: origin y 4.0 and victim y 5.2 give dy 1.2, which is inside the band. Origin y
        // 6.0 with victim y 5.0 gives dy -1.0 and fails.
        return dy >= -0.10f && dy <= 2.50f;
    }

    /// <summary>
    /// A ProjectileController inflictor counts as stationary only with no path evidence, at least
    /// three position samples and total travel of 0.25 or less. A controller with fewer samples is
    /// never classed as an area.
    /// </summary>
    private static bool IsStationaryControllerArea(TelemetryEvent e)
    {
        return e != null &&
               e.inflictor_has_projectile_controller &&
               !e.has_projectile_path_evidence &&
               e.projectile_sample_count >= 3 &&
               e.projectile_travel_distance <= 0.25f;
    }

    /// <summary>
    /// Delivery is independent of the resolved kind: either the stored kind normalizes to
    /// projectile, or the inflictor has a ProjectileController with path evidence.
    /// </summary>
    public static bool IsProjectileDelivery(TelemetryEvent e)
    {
        if (e == null) return false;
        return NormalizeHitKind(e.hit_kind) == "projectile" ||
               (e.inflictor_has_projectile_controller && e.has_projectile_path_evidence);
    }

    /// <summary>
    /// Requires both projectile delivery and a resolved kind of projectile, so a projectile that
    /// resolved to a blast or ground kind is not pure.
    /// </summary>
    public static bool IsPureProjectileImpact(TelemetryEvent e, string resolvedHitKind)
    {
        return IsProjectileDelivery(e) && NormalizeHitKind(resolvedHitKind) == "projectile";
    }

    /// <summary>
    /// Pure projectile rows use the selected-event impact cascade instead of a
    /// second standalone impact ripple. Non-projectile impacts keep their own geometry.
    /// </summary>
    public static bool ShouldSuppressStandaloneImpactGeometry(TelemetryEvent e, string resolvedHitKind)
    {
        return IsPureProjectileImpact(e, resolvedHitKind);
    }

    /// <summary>
    /// Prefixes the impact name with "Projectile → " when delivery was by projectile but the
    /// resolved kind is some other known kind. Example: a path-evidenced controller with resolved
    /// aoe_blast gives "Projectile → Explosion / Blast". Unknown kinds never get the prefix.
    /// </summary>
    public static string GetAttackMechanismDisplayName(TelemetryEvent e, string resolvedHitKind)
    {
        string kind = NormalizeHitKind(resolvedHitKind);
        string impact = GetImpactDisplayName(kind);
        if (IsProjectileDelivery(e) && kind != "projectile" && kind != "unknown")
        {
            return "Projectile → " + impact;
        }
        return impact;
    }

    /// <summary>
    /// Every kind outside the normalized set, including null and blank input, falls to "Unknown
    /// Attack".
    /// </summary>
    public static string GetImpactDisplayName(string hitKind)
    {
        switch (NormalizeHitKind(hitKind))
        {
            case "projectile": return "Projectile";
            case "melee": return "Melee";
            case "dot": return "Damage Over Time";
            case "aoe_ground": return "Ground Area Attack";
            case "aoe_blast": return "Explosion / Blast";
            case "beam_or_cone": return "Beam / Cone Attack";
            case "environment": return "Environmental Damage";
            case "hitscan": return "Hitscan / Direct Ranged";
            case "persistent_area": return "Persistent Area Damage";
            default: return "Unknown Attack";
        }
    }

    /// <summary>
    /// Converts any historical or model-specific hit-kind spelling into the
    /// closed set the overlay animator understands.
    /// </summary>
    public static string NormalizeHitKind(string hitKind)
    {
        if (string.IsNullOrWhiteSpace(hitKind)) return "unknown";
        // Trimming and invariant lowercasing make " Blast " and "BLAST" reach the same case.
        string h = hitKind.Trim().ToLowerInvariant();

        // Aliases collapse onto canonical kinds, so the result is always one of ten values:
        // projectile, melee, dot, aoe_blast, aoe_ground, beam_or_cone, environment, unknown,
        // hitscan or persistent_area.
        switch (h)
        {
            case "projectile":
            case "melee":
            case "dot":
            case "aoe_blast":
            case "aoe_ground":
            case "beam_or_cone":
            case "environment":
            case "unknown":
                return h;

            case "beam":
            case "cone":
            case "laser":
            case "beam_cone":
            case "beam/cone":
            case "beam_or_cone_hit":
            case "beam_cone_hit":
                return "beam_or_cone";

            case "aoe":
            case "blast":
            case "explosion":
            case "aoe_blast_hit":
            case "blast_aoe":
                return "aoe_blast";

            case "ground_aoe":
            case "ground":
            case "ground_hit":
            case "aoe_ground_hit":
            case "slam":
            case "ground_slam":
                return "aoe_ground";

            case "burn":
            case "poison":
            case "bleed":
            case "aura":
            case "damage_over_time":
            case "damage-over-time":
            case "dot_hit":
                return "dot";

            case "environmental":
            case "environment_hit":
            case "environmental_hit":
            case "environment_damage":
            case "environmental_damage":
            case "env":
            case "world":
            case "terrain":
            case "fall":
            case "fall_damage":
            case "void":
            case "void_death":
            case "out_of_bounds":
                return "environment";

            case "hitscan":
            case "persistent_area":
                return h;

            // Generic "ranged" is treated as hitscan, not projectile.
            case "ranged":
            case "direct_ranged":
            case "hitscan_hit":
                return "hitscan";

            case "persistent":
            case "continuous_area":
            case "persistent_damage":
                return "persistent_area";

            default:
                return "unknown";
        }
    }

    /// <summary>
    /// Layers are coarser than kinds: hitscan shares the beam/cone layer and persistent_area shares
    /// the ground layer, so toggling one layer shows or hides both kinds.
    /// </summary>
    public static string GetLayerForHitKind(string hitKind)
    {
        switch (NormalizeHitKind(hitKind))
        {
            case "projectile": return "ProjectileHits";
            case "melee": return "MeleeHits";
            case "beam_or_cone":
            case "hitscan": return "BeamConeHits";
            case "aoe_ground":
            case "persistent_area": return "AoeGroundHits";
            case "aoe_blast": return "AoeBlastHits";
            case "dot": return "DotHits";
            case "environment": return "EnvironmentalHits";
            default: return "UnknownHits";
        }
    }

    public static Color GetHitColor(
        TelemetryEvent e,
        string hitKind,
        RunTelemetry telemetry,
        Color killerAttackColor,
        Color attackerAttackColor,
        Color environmentColor)
    {
        // The result depends only on e, hitKind and telemetry, since those are the only values
        // passed on.
        return DeathVizCombatColorPolicy.GetDamageColor(e, hitKind, telemetry);
    }

    public static bool IsDamageEventFromKiller(TelemetryEvent e, RunTelemetry telemetry)
    {
        return DeathVizCombatColorPolicy.IsDamageFromKiller(e, telemetry);
    }

    /// <summary>
    /// The KILLING prefix goes in front of whichever label is chosen, including the fallback, so a
    /// killing unrecognized hit reads "KILLING UNKNOWN HIT".
    /// </summary>
    public static string GetHitLabel(string hitKind, bool killingBlow)
    {
        string prefix = killingBlow ? "KILLING " : "";
        switch (NormalizeHitKind(hitKind))
        {
            case "projectile": return prefix + "PROJECTILE HIT";
            case "melee": return prefix + "MELEE HIT";
            case "beam_or_cone": return prefix + "BEAM/CONE HIT";
            case "aoe_ground": return prefix + "GROUND AOE HIT";
            case "aoe_blast": return prefix + "AOE/BLAST HIT";
            case "dot": return prefix + "DOT HIT";
            case "environment": return prefix + "ENVIRONMENT HIT";
            case "hitscan": return prefix + "HITSCAN HIT";
            case "persistent_area": return prefix + "PERSISTENT AREA HIT";
            default: return prefix + "UNKNOWN HIT";
        }
    }

    public static Color GetTetherColor(Color deathColor)
    {
        // Keeps the death colour's RGB but always sets alpha to 0.45, whatever the input alpha.
        return new Color(deathColor.r, deathColor.g, deathColor.b, 0.45f);
    }

    /// <summary>
    /// Hide the recorded Deep Void proxy so the recorded actual damage_taken
    /// remains the single drawn explosion. Pre-fix records can contain the proxy;
    /// this filter makes the visualization correct without changing the JSON.
    /// </summary>
    public static bool ShouldRenderDamageEvent(RunTelemetry telemetry, TelemetryEvent e, int eventIndex)
    {
        // Non-damage events never render. Non-killing hits render, as do events when telemetry or
        // its event list is missing and any eventIndex of zero or less, because there is nothing
        // earlier to compare.
        if (e == null || e.type != "damage_taken") return false;
        if (!e.is_killing_blow || telemetry == null || telemetry.events == null || eventIndex <= 0)
        {
            return true;
        }

        int count = telemetry.events.Count;
        // Only events before eventIndex are scanned, clamped to the list length, so the first of a
        // duplicate set renders and later copies are hidden. Each call scans linearly.
        int end = Mathf.Min(eventIndex, count);
        for (int i = 0; i < end; i++)
        {
            TelemetryEvent earlier = telemetry.events[i];
            if (IsDuplicateKillingBlowEvent(earlier, e)) return false;
        }
        return true;
    }

    public static bool ShouldShowDamageEventForHitFilter(
        RunTelemetry telemetry,
        TelemetryEvent e,
        DeathVizHitFilterMode mode)
    {
        // Relevant mode keeps killing blows plus any hit the colour policy attributes to the
        // killer. An unrecognized mode shows everything.
        if (e == null || e.type != "damage_taken") return false;
        switch (mode)
        {
            case DeathVizHitFilterMode.All:
                return true;
            case DeathVizHitFilterMode.KillingOnly:
                return e.is_killing_blow;
            case DeathVizHitFilterMode.Relevant:
                return e.is_killing_blow || IsDamageEventFromKiller(e, telemetry);
            default:
                return true;
        }
    }

    /// <summary>
    /// Two killing-blow damage events are duplicates when they share a non-blank canonical id.
    /// Otherwise all of these must agree: attacker id or type, normalized kind, damage within
    /// tolerance, time within 0.5, and an inflictor id or name whenever any inflictor field is
    /// present.
    /// </summary>
    private static bool IsDuplicateKillingBlowEvent(TelemetryEvent earlier, TelemetryEvent current)
    {
        if (earlier == null || current == null) return false;
        if (earlier.type != "damage_taken" || current.type != "damage_taken") return false;
        if (!earlier.is_killing_blow || !current.is_killing_blow) return false;

        if (!string.IsNullOrWhiteSpace(earlier.canonical_event_id) &&
            !string.IsNullOrWhiteSpace(current.canonical_event_id) &&
            earlier.canonical_event_id == current.canonical_event_id)
        {
            return true;
        }

        bool sameAttacker =
            (!string.IsNullOrWhiteSpace(earlier.attacker_id) &&
             !string.IsNullOrWhiteSpace(current.attacker_id) &&
             DeathVizCombatColorPolicy.StringEqualsLoose(earlier.attacker_id, current.attacker_id)) ||
            (!string.IsNullOrWhiteSpace(earlier.attacker_type) &&
             !string.IsNullOrWhiteSpace(current.attacker_type) &&
             DeathVizCombatColorPolicy.StringEqualsLoose(earlier.attacker_type, current.attacker_type));
        if (!sameAttacker) return false;

        if (NormalizeHitKind(earlier.hit_kind) != NormalizeHitKind(current.hit_kind)) return false;
        float maxDamage = Mathf.Max(Mathf.Abs(earlier.value), Mathf.Abs(current.value));
        // Tolerance is 1% of the larger magnitude with a 0.05 floor. Example: 100 and 100.8 give
        // tolerance 1.008, so they match. The values 2.00 and 2.04 fall back to the 0.05 floor and
        // also match.
        float damageTolerance = Mathf.Max(0.05f, maxDamage * 0.01f);
        if (Mathf.Abs(earlier.value - current.value) > damageTolerance) return false;
        if (Mathf.Abs(earlier.t - current.t) > 0.5f) return false;

        // This is true when any of the four inflictor id and name fields is non-blank.
        bool hasInflictorEvidence =
            !(string.IsNullOrWhiteSpace(earlier.inflictor_id) &&
              string.IsNullOrWhiteSpace(current.inflictor_id) &&
              string.IsNullOrWhiteSpace(earlier.inflictor_name)) ||
            !string.IsNullOrWhiteSpace(current.inflictor_name);
        // With no inflictor data on either event, the attacker, kind, damage and time checks alone
        // decide.
        if (!hasInflictorEvidence) return true;

        bool actualIdMatches =
            !string.IsNullOrWhiteSpace(earlier.inflictor_id) &&
            !string.IsNullOrWhiteSpace(current.inflictor_id) &&
            DeathVizCombatColorPolicy.StringEqualsLoose(earlier.inflictor_id, current.inflictor_id);
        bool actualNameMatches =
            !string.IsNullOrWhiteSpace(earlier.inflictor_name) &&
            !string.IsNullOrWhiteSpace(current.inflictor_name) &&
            DeathVizCombatColorPolicy.StringEqualsLoose(earlier.inflictor_name, current.inflictor_name);

        // Once inflictor data exists, a blank field on either side cannot match. So if one event
        // has only an id and the other has only a name, they are not duplicates.
        return actualIdMatches || actualNameMatches;
    }

    public static string GetAttackDisplayNameForEvent(TelemetryEvent e, DeathAttackRegistryMatch registryMatch)
    {
        // Killing blows take the registry display name without field checks, while other events
        // need EventMatchesRegistryAttack. An empty string means no name.
        if (e == null || registryMatch == null || !registryMatch.found) return "";
        if (e.is_killing_blow || EventMatchesRegistryAttack(e, registryMatch))
        {
            return registryMatch.display_name;
        }
        return "";
    }

    public static bool EventMatchesRegistryAttack(TelemetryEvent e, DeathAttackRegistryMatch registryMatch)
    {
        // The attacker type must equal the registry enemy type or registry id. Then at least one
        // non-empty registry field (inflictor, body, weapon, aim or state summary) must equal the
        // event's field. If every such registry field is empty, the event never matches.
        if (e == null || registryMatch == null || !registryMatch.found) return false;

        // Uses the local StringEqualsLoose, so a null or empty attacker_type never matches.
        bool enemyOk = StringEqualsLoose(e.attacker_type, registryMatch.enemy_type) ||
                       StringEqualsLoose(e.attacker_type, registryMatch.enemy_registry_id);
        if (!enemyOk) return false;

        bool inflictorOk = !string.IsNullOrEmpty(registryMatch.inflictor_name) &&
                           StringEqualsLoose(e.inflictor_name, registryMatch.inflictor_name);
        bool bodyOk = !string.IsNullOrEmpty(registryMatch.body_state) &&
                      StringEqualsLoose(e.attacker_body_state, registryMatch.body_state);
        bool weaponOk = !string.IsNullOrEmpty(registryMatch.weapon_state) &&
                        StringEqualsLoose(e.attacker_weapon_state, registryMatch.weapon_state);
        bool aimOk = !string.IsNullOrEmpty(registryMatch.aim_state) &&
                     StringEqualsLoose(e.attacker_aim_state, registryMatch.aim_state);
        bool summaryOk = !string.IsNullOrEmpty(registryMatch.state_summary) &&
                         StringEqualsLoose(e.attacker_state_summary, registryMatch.state_summary);

        return inflictorOk || bodyOk || weaponOk || aimOk || summaryOk;
    }

    /// <summary>
    /// Joins nine free-text fields and checks keyword groups in a fixed order, and the first group
    /// with a hit wins. Example: a haystack containing both "laser" and "explosion" returns
    /// beam_or_cone. It never yields projectile, melee, hitscan or environment.
    /// </summary>
    private static string InferHitKindFromEventEvidence(TelemetryEvent e)
    {
        if (e == null) return "unknown";
        string haystack = string.Join(" ", new[] {
            e.inflictor_name ?? "",
            e.inflictor_type ?? "",
            e.attacker_body_state ?? "",
            e.attacker_weapon_state ?? "",
            e.attacker_aim_state ?? "",
            e.attacker_state_summary ?? "",
            e.attribution_method ?? "",
            e.source ?? "",
            e.unknown_signature ?? ""
        }).ToLowerInvariant();

        if (string.IsNullOrEmpty(haystack)) return "unknown";
        // Needles use substring search, so they also match inside longer words. All needles are
        // lowercase to match the lowercased haystack.
        if (ContainsAny(haystack, "beam", "laser", "breath", "flamethrower", "cone", "firemegalaser", "mega laser"))
            return "beam_or_cone";
        if (ContainsAny(haystack, "ground", "slam", "fist", "quake", "wave", "spike", "pillar", "pool"))
            return "aoe_ground";
        if (ContainsAny(haystack, "blast", "explosion", "bomb", "nova", "detonate"))
            return "aoe_blast";
        if (ContainsAny(haystack, "dot", "burn", "bleed", "poison", "blight", "firetrail", "aura"))
            return "dot";
        if (ContainsAny(haystack, "state_sequence_correlation", "persistent_area", "persistent damage"))
            return "persistent_area";

        return "unknown";
    }

    /// <summary>
    /// Case-sensitive substring test. Null or empty needles are skipped rather than matching every
    /// source.
    /// </summary>
    private static bool ContainsAny(string source, params string[] needles)
    {
        if (string.IsNullOrEmpty(source) || needles == null) return false;
        for (int i = 0; i < needles.Length; i++)
        {
            string n = needles[i];
            if (string.IsNullOrEmpty(n)) continue;
            if (source.Contains(n)) return true;
        }
        return false;
    }

    /// <summary>
    /// Null or empty strings on either side are never equal here. Otherwise both sides are trimmed
    /// and compared ordinally, ignoring case.
    /// </summary>
    private static bool StringEqualsLoose(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
