/*
 * Builds the text lines of a death summary panel from a run's telemetry. Populate picks the lethal
 * damage_taken event, resolves the hit kind through DeathVizHitPolicy, and then fills each label
 * field in turn, each holding a complete line with its own prefix. Later steps read values set
 * earlier, such as the DOT flag and the likelyAttack text, so the order of steps inside Populate
 * matters. IsEmpty tests only attackType, which Populate sets whenever telemetry and its death
 * record exist, and Clear resets every field to an empty string.
 */
using System;
using UnityEngine;

public class DeathVizSummary
{
    /// <summary>
    /// Each field holds a whole display line including its label, e.g. "Killer: ..."; all stay
    /// empty until Populate runs.
    /// </summary>
    public string attackType = "";
    public string killer = "";
    public string inflictor = "";
    public string distance = "";
    public string impactDistance = "";
    public string enemyCounts = "";
    public string likelyAttack = "";
    public string attribution = "";
    public string registryConfidence = "";
    public string registryReason = "";

    /// <summary>
    /// Keyed on attackType alone because Populate assigns it on both of its branches. A Populate
    /// call that returns early changes nothing, so values from an earlier call remain.
    /// </summary>
    public bool IsEmpty
    {
        get { return string.IsNullOrEmpty(attackType); }
    }

    public void Clear()
    {
        attackType = "";
        killer = "";
        inflictor = "";
        distance = "";
        impactDistance = "";
        enemyCounts = "";
        likelyAttack = "";
        registryConfidence = "";
        registryReason = "";
        attribution = "";
    }

    /// <summary>
    /// attackKind is used only when no killing-blow event exists. A null registryService drops the
    /// killer category and the event-based fallback for Likely Attack.
    /// </summary>
    public void Populate(RunTelemetry telemetry, string attackKind, DeathAttackRegistryMatch registryMatch, RegistryService registryService = null)
    {
        if (telemetry == null || telemetry.death == null)
            return;

        TelemetryEvent lethalEvent = FindAuthoritativeLethalDamageEvent(telemetry);
        // With a lethal event, the hit kind comes from the event plus the registry match;
        // otherwise the caller's attackKind is normalized.
        string resolvedAttackKind = lethalEvent != null
            ? DeathVizHitPolicy.ResolveHitKindForEvent(lethalEvent, registryMatch, true)
            : DeathVizHitPolicy.NormalizeHitKind(attackKind);
        // The resolved kind is normalized again before comparing to "dot", so the check does not
        // depend on how the resolver formats its result.
        bool isDotDeath = DeathVizHitPolicy.NormalizeHitKind(resolvedAttackKind) == "dot";
        // Left empty for non-DOT deaths, which turns off every DOT-specific branch below.
        string dotTypeName = isDotDeath
            ? DeathVizLabelFormatter.CleanAttackName(telemetry.death.killing_blow_dot_type)
            : "";
        string attackMechanism = DeathVizHitPolicy.GetAttackMechanismDisplayName(lethalEvent, resolvedAttackKind);

        // Attack Type: for DOTs, name the damage type; for everything else,
        // label how the damage actually arrived.
        if (isDotDeath && !string.IsNullOrWhiteSpace(dotTypeName))
        {
            // Example: a DOT type named Burn gives "Attack Type: Burn / Damage Over Time", or
            // "Attack Type: Projectile → Burn / Damage Over Time" when it was delivered by a
            // projectile.
            string dotWithSub = dotTypeName + " / Damage Over Time";
            attackType = DeathVizHitPolicy.IsProjectileDelivery(lethalEvent)
                ? "Attack Type: " + "Projectile \u2192 " + dotWithSub
                : "Attack Type: " + dotWithSub;
        }
        else
        {
            attackType = "Attack Type: " + attackMechanism;
        }

        if (telemetry.death.killer != null && !string.IsNullOrWhiteSpace(telemetry.death.killer.type))
        {
            string killerType = telemetry.death.killer.type;
            string killerName = DeathVizLabelFormatter.ResolveEnemyName(killerType, registryService);
            // The category is appended only when the registry returns a non-blank label, e.g.
            // "Killer: Name | Type: Category".
            string killerCategory = registryService != null
                ? registryService.ResolveEnemyCategoryLabel(killerType)
                : "";

            killer = !string.IsNullOrWhiteSpace(killerCategory)
                ? "Killer: " + killerName + " | Type: " + killerCategory
                : "Killer: " + killerName;
        }
        else
        {
            killer = "Killer: unknown";
        }

        string inflictorRaw = telemetry.death.killing_blow_inflictor_name ?? "";
        // For DOT deaths, an inflictor whose name contains DotController (case-insensitive) is
        // replaced by the DOT type name when one is known.
        bool inflictorIsDotController =
            isDotDeath &&
            inflictorRaw.IndexOf("DotController", StringComparison.OrdinalIgnoreCase) >= 0;
        string inflictorDisplay = inflictorIsDotController && !string.IsNullOrWhiteSpace(dotTypeName)
            ? dotTypeName
            : DeathVizLabelFormatter.CleanAttackName(inflictorRaw);

        // Only non-DOT hits with an event get a delivery suffix. A blank inflictor id counts as
        // not being the attacker, so an object with a projectile controller gets "(projectile)"
        // when a path was recorded, or "(attack object)" otherwise.
        if (!isDotDeath && lethalEvent != null)
        {
            bool inflictorIsAttacker =
                !string.IsNullOrWhiteSpace(lethalEvent.inflictor_id) &&
                lethalEvent.inflictor_id == lethalEvent.attacker_id;

            if (!inflictorIsAttacker && lethalEvent.inflictor_has_projectile_controller)
            {
                string suffix = lethalEvent.has_projectile_path_evidence
                    ? "projectile"
                    : "attack object";
                inflictorDisplay = !string.IsNullOrWhiteSpace(inflictorDisplay)
                    ? inflictorDisplay + " (" + suffix + ")"
                    : suffix;
            }
        }

        inflictor = !string.IsNullOrWhiteSpace(inflictorDisplay)
            ? "Inflictor: " + inflictorDisplay
            : "Inflictor: not reported by game";

        // A negative distance means unknown. Example: 12.34 is shown as "Killer Distance: 12.3m".
        distance = telemetry.death.killing_blow_distance_to_player >= 0f
            ? string.Format("Killer Distance: {0:0.0}m", telemetry.death.killing_blow_distance_to_player)
            : "Killer Distance: unknown";

        impactDistance = BuildImpactDistanceSummary(lethalEvent);

        int aliveEnemies;
        int deadEnemies;
        GetEnemyStatusCounts(telemetry, out aliveEnemies, out deadEnemies);
        enemyCounts = string.Format("Enemies: {0} Alive | {1} Dead", aliveEnemies, deadEnemies);

        // The first guess at the likely attack is the DOT's source attack; a registry match found
        // below replaces it.
        string dotSourceAttack = isDotDeath
            ? DeathVizLabelFormatter.CleanAttackName(telemetry.death.killing_blow_dot_source_attack_name)
            : "";
        likelyAttack = isDotDeath && !string.IsNullOrWhiteSpace(dotSourceAttack)
            ? "Likely Attack: " + dotSourceAttack
            : "Likely Attack: unknown";
        // Defaults are set first so they hold when there is no match at all.
        registryConfidence = "Registry Match: none";
        registryReason = "Why: no registry match available";

        // A found match overrides the DOT guess; a blank display name falls back to the humanized
        // hit kind. Example: confidence "high" with 4 observations gives "Registry Match: high
        // confidence (4 observations)".
        if (registryMatch != null && registryMatch.found)
        {
            string cleanedMatchedName = DeathVizLabelFormatter.CleanAttackName(registryMatch.display_name);

            if (!string.IsNullOrWhiteSpace(cleanedMatchedName))
            {
                likelyAttack = "Likely Attack: " + cleanedMatchedName;
            }
            else
            {
                likelyAttack = "Likely Attack: " + VizUtil.HumanizeAttackKindForPanel(resolvedAttackKind);
            }

            registryConfidence = string.Format(
                "Registry Match: {0} ({1} observations)",
                VizUtil.HumanizeRegistryConfidence(registryMatch.confidence),
                registryMatch.times_observed);

            registryReason = !string.IsNullOrWhiteSpace(registryMatch.match_reason)
                ? "Why: " + VizUtil.HumanizeRegistryReason(registryMatch.match_reason)
                : "Why: matched against previously observed death evidence";
        }
        else if (registryMatch != null && !string.IsNullOrWhiteSpace(registryMatch.match_reason))
        {
            // A match that was not found can still carry a reason, which replaces the default Why
            // line.
            registryReason = "Why: " + VizUtil.HumanizeRegistryReason(registryMatch.match_reason);
        }

        // Last fallback. Comparing against the exact default text means any earlier source of a
        // name wins, and the registry's name for the lethal event is used only when nothing else
        // named the attack.
        if (likelyAttack == "Likely Attack: unknown" && lethalEvent != null && registryService != null)
        {
            string eventAttackName = DeathVizLabelFormatter.CleanAttackName(registryService.ResolveAttackDisplayName(lethalEvent));
            if (!string.IsNullOrWhiteSpace(eventAttackName))
            {
                likelyAttack = "Likely Attack: " + eventAttackName;
            }
        }

        // The inferred flag only changes the wording for correlated and unrecognized methods.
        attribution = lethalEvent != null
            ? "Attribution: " + HumanizeAttributionMethod(lethalEvent.attribution_method, lethalEvent.attribution_inferred)
            : "Attribution: unavailable";
    }

    /// <summary>
    /// Returns an empty string when there is no event or not enough geometry to show a distance.
    /// </summary>
    private static string BuildImpactDistanceSummary(TelemetryEvent lethalEvent)
    {
        if (lethalEvent == null)
            return "";

        bool isPersistentArea = DeathVizHitPolicy.NormalizeHitKind(lethalEvent.hit_kind) == "persistent_area";

        // A radius at or below 0.01 is treated as missing.
        if (isPersistentArea)
        {
            // Persistent areas have no meaningful impact distance; report
            // the recorded area radius instead.
            if (!lethalEvent.has_persistent_area_radius || lethalEvent.persistent_area_radius <= 0.01f)
            {
                return "";
            }

            return string.Format("Area Radius: {0:0.0}m", lethalEvent.persistent_area_radius);
        }

        // Both positions need at least three components; VizUtil.Vec3 would turn a short array
        // into the origin and give a false distance. Example: origin (0,0,0) and victim (3,4,0)
        // give "Impact Distance: 5.0m", plus " | Radius: 6.0m" when a radius of 6 is recorded.
        bool hasBlastOrigin =
            lethalEvent.has_blast_origin &&
            lethalEvent.blast_origin != null &&
            lethalEvent.blast_origin.Length >= 3;

        bool hasVictimPos =
            lethalEvent.victim_pos != null &&
            lethalEvent.victim_pos.Length >= 3;

        if (!hasBlastOrigin || !hasVictimPos)
        {
            return "";
        }

        float dist = Vector3.Distance(
            VizUtil.Vec3(lethalEvent.blast_origin),
            VizUtil.Vec3(lethalEvent.victim_pos)
        );

        string summary = string.Format("Impact Distance: {0:0.0}m", dist);

        if (lethalEvent.has_blast_radius && lethalEvent.blast_radius > 0.01f)
        {
            summary += string.Format(" | Radius: {0:0.0}m", lethalEvent.blast_radius);
        }

        return summary;
    }

    // Returns the most recent authoritative killing-blow damage_taken
    // event; falls back to the most recent non-authoritative one only
    // when no authoritative candidate is in the run.
    private static TelemetryEvent FindAuthoritativeLethalDamageEvent(RunTelemetry telemetry)
    {
        if (telemetry == null || telemetry.events == null)
            return null;

        TelemetryEvent fallback = null;

        for (int i = telemetry.events.Count - 1; i >= 0; i--)
        {
            TelemetryEvent ev = telemetry.events[i];

            // Non-damage events and non-lethal hits are skipped whatever their authority flag
            // says.
            if (ev == null || ev.type != "damage_taken")
                continue;

            if (!ev.is_killing_blow)
                continue;

            if (ev.authoritative)
                return ev;

            if (fallback == null)
                fallback = ev;
        }

        return fallback;
    }

    /// <summary>
    /// The input is trimmed and lowercased first, so " Damage_Info_Attacker " maps to "Reported by
    /// Game". Null or blank input gives "unresolved". Unknown methods have their underscores turned
    /// into spaces, e.g. "foo_bar" with inferred set becomes "foo bar (inferred)".
    /// </summary>
    private static string HumanizeAttributionMethod(string method, bool inferred)
    {
        string normalized = (method ?? "").Trim().ToLowerInvariant();

        switch (normalized)
        {
            case "damage_info_attacker":
                return "Reported by Game";

            case "damage_info_inflictor_only":
                return "inflictor only";

            case "projectile_owner_track":
                return "projectile owner link";

            case "dot_application":
                return "DOT application link";

            case "blast_fire_snapshot":
                return "blast fire link";

            case "state_sequence_correlation":
                return inferred ? "correlated hit sequence (inferred)" : "correlated hit sequence";

            case "explicit_environment":
                return "explicit environment flag";

            case "unresolved":
            case "":
                return "unresolved";

            default:
                return inferred ? normalized.Replace("_", " ") + " (inferred)" : normalized.Replace("_", " ");
        }
    }

    /// <summary>
    /// Counts nearby enemies first and then the replay-window dead list, sharing one id set. An
    /// enemy in both lists is counted once, with the status from its nearby snapshot. Both counts
    /// stay zero when there is no death record.
    /// </summary>
    private static void GetEnemyStatusCounts(RunTelemetry telemetry, out int aliveEnemies, out int deadEnemies)
    {
        aliveEnemies = 0;
        deadEnemies = 0;

        if (telemetry == null || telemetry.death == null)
            return;

        System.Collections.Generic.HashSet<string> seenEnemyIds =
            new System.Collections.Generic.HashSet<string>();

        if (telemetry.death.nearby_enemies != null)
        {
            for (int i = 0; i < telemetry.death.nearby_enemies.Count; i++)
            {
                AddEnemyToStatusCounts(
                    telemetry,
                    telemetry.death.nearby_enemies[i],
                    false,
                    seenEnemyIds,
                    ref aliveEnemies,
                    ref deadEnemies);
            }
        }

        if (telemetry.death.dead_enemies_in_replay_window != null)
        {
            for (int i = 0; i < telemetry.death.dead_enemies_in_replay_window.Count; i++)
            {
                AddEnemyToStatusCounts(
                    telemetry,
                    telemetry.death.dead_enemies_in_replay_window[i],
                    true,
                    seenEnemyIds,
                    ref aliveEnemies,
                    ref deadEnemies);
            }
        }
    }

    /// <summary>
    /// Snapshots rejected by the enemy policy are skipped before the id check, so they don't use up
    /// an id. Enemies with an empty id are never deduplicated. A snapshot that is neither dead nor
    /// alive, and not forced dead, goes into neither count.
    /// </summary>
    private static void AddEnemyToStatusCounts(
        RunTelemetry telemetry,
        EnemySnapshot enemy,
        bool forceDead,
        System.Collections.Generic.HashSet<string> seenEnemyIds,
        ref int aliveEnemies,
        ref int deadEnemies)
    {
        if (!DeathVizEnemyPolicy.IsRenderableEnemySnapshot(telemetry, enemy))
            return;

        string enemyId = enemy.id;

        if (!string.IsNullOrEmpty(enemyId))
        {
            if (seenEnemyIds.Contains(enemyId))
                return;

            seenEnemyIds.Add(enemyId);
        }

        // Dead takes precedence, so a snapshot flagged both dead and alive counts as dead.
        if (forceDead || enemy.is_dead)
        {
            deadEnemies++;
        }
        else if (enemy.is_alive)
        {
            aliveEnemies++;
        }
    }
}
