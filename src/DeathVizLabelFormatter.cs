/*
 * Builds the short rich-text labels and tooltips for a death replay: the player, the death point,
 * killers and attackers, hits, projectiles, damage-over-time groups and death candidates. The
 * public Format methods read names from telemetry records and an optional RegistryService. They
 * pass raw type and attack identifiers through a shared cleaning chain (suffix stripping,
 * compound-token splitting, camel-case splitting and title casing) and drop attack names that only
 * repeat the enemy name. Most results are finished by Label, which escapes both parts and bolds
 * the title. The class keeps no state, so calls can come in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

public static class DeathVizLabelFormatter {

    /// <summary>
    /// Title-only marker: with an empty detail, Label returns just "&lt;b&gt;DEATH&lt;/b&gt;", with
    /// no trailing space.
    /// </summary>
    public static string FormatDeathPointLabel() {
        return Label("DEATH", "");
    }

    /// <summary>
    /// Picks the player name from the first usable source: the recorded survivor name, then the
    /// survivor token cleaned like an enemy type, then "Unknown".
    /// </summary>
    public static string FormatPlayerLabel(RunTelemetry telemetry) {
        if (telemetry == null) return Label("PLAYER:", "Unknown");

        string playerName = telemetry.player_survivor_name;
        // CleanEnemyType returns "Enemy" for a blank token and can return "" when only a suffix
        // remains, so the check on the next line is still needed.
        if (string.IsNullOrWhiteSpace(playerName)) playerName = CleanEnemyType(telemetry.player_survivor_token);
        if (string.IsNullOrWhiteSpace(playerName)) playerName = "Unknown";

        return Label("PLAYER:", playerName);
    }

    public static string FormatPlayerReplayTrailTooltip(RunTelemetry telemetry, float health) {
        // Negative health is shown as zero. "0.#" keeps at most one decimal, so 87.3 gives "87.3",
        // 100 gives "100" and -5 gives "0".
        float shownHealth = health < 0f ? 0f : health;
        string healthText = shownHealth.ToString("0.#", CultureInfo.InvariantCulture);
        return "PLAYER REPLAY TRAIL" + "\n" +
               FormatPlayerLabel(telemetry) + "\n" +
               Label("HEALTH:", healthText + " HP");
    }

    /// <summary>
    /// The category is joined straight onto the resolved name, without AppendEnemyCategory's
    /// "Enemy" default or its duplicate check. For example, "Beetle" with category "Elite" gives
    /// "KILLER: Beetle • Elite".
    /// </summary>
    public static string FormatKillerLabel(string enemyType, RegistryService registryService) {
        string enemyName = ResolveEnemyName(enemyType, registryService);
        string category = registryService != null ? registryService.ResolveEnemyCategoryLabel(enemyType) : "";
        string value = enemyName;

        if (!string.IsNullOrWhiteSpace(category)) {
            value = enemyName + " • " + category;
        }

        return Label("KILLER:", value);
    }

    public static string FormatAttackerLabel(string enemyType, RegistryService registryService) {
        string enemyName = ResolveEnemyName(enemyType, registryService);
        return Label("ATTACKER:", AppendEnemyCategory(enemyName, enemyType, registryService));
    }

    /// <summary>
    /// Returns "" for a null event. A killing blow is labelled as KILLER and any other hit as
    /// ATTACKER.
    /// </summary>
    public static string FormatAttackReplayRoleLabel(TelemetryEvent e, RunTelemetry telemetry, RegistryService registryService) {
        if (e == null) return "";

        string attackerType = e.attacker_type;

        // For a killing blow, the killer type recorded in the death data replaces the event's
        // attacker type, so the replay label names the same killer as the death record. This
        // happens only when every link in that chain is present and the type is not blank.
        if (e.is_killing_blow &&
            telemetry != null &&
            telemetry.death != null &&
            telemetry.death.killer != null &&
            !string.IsNullOrWhiteSpace(telemetry.death.killer.type)) {
            attackerType = telemetry.death.killer.type;
        }

        return e.is_killing_blow
            ? FormatKillerLabel(attackerType, registryService)
            : FormatAttackerLabel(attackerType, registryService);
    }

    public static string FormatKillerDistanceLabel(float distanceMeters) {
        // Zero or negative distances mean the range was not measured. For example, 12.34 gives
        // "RANGE: 12.3m".
        if (distanceMeters <= 0f) return Label("RANGE:", "unknown");
        return Label("RANGE:", String.Format("{0:0.0}m", distanceMeters));
    }

    public static string FormatEnemyRoleLabel(string rolePrefix, EnemySnapshot enemy, RegistryService registryService, bool includeDetails) {
        // Role aliases are collapsed first, so a caller passing "nearby" or "Saw only" gets
        // "UNINVOLVED" or "SAW YOU".
        string role = NormalizeRolePrefix(rolePrefix);

        string enemyType = enemy != null ? enemy.type : "";
        string enemyName = ResolveEnemyName(enemyType, registryService);
        string enemyLabel = AppendEnemyCategory(enemyName, enemyType, registryService);

        // With no snapshot the type is "", so the name falls back to the cleaned default and no
        // hit details can be added.
        if (enemy == null) {
            return Label(role + ":", enemyLabel);
        }

        // Per-enemy hit details are shown only for the attacker role and only when asked for. For
        // example, 3 hits totalling 42.4 give "Beetle • 3 hits • 42 dmg". Any count other than 1,
        // including 0, uses "hits".
        if (role == "ATTACKER" && includeDetails) {
            string hitWord = enemy.hit_count == 1 ? "hit" : "hits";
            string detail = String.Format(
                "{0} • {1} {2} • {3} dmg",
                enemyLabel,
                enemy.hit_count,
                hitWord,
                FormatDamage(enemy.damage_total)
            );

            return Label("ATTACKER:", detail);
        }

        return Label(role + ":", enemyLabel);
    }

    public static string FormatDeathAttackLabel(string hitKind, DeathAttackRegistryMatch registryMatch) {
        string value = "";

        // The registry's display name is used only when the match reports found and the name
        // survives CleanAttackName. Otherwise the humanized hit kind is used, e.g. "burn" gives
        // "Burn / DOT".
        if (registryMatch != null && registryMatch.found) {
            value = CleanAttackName(registryMatch.display_name);
        }

        if (string.IsNullOrWhiteSpace(value)) {
            value = HumanizeHitKind(hitKind);
        }

        return Label("KILLING HIT:", value);
    }

    public static string FormatProjectileHitLabel(bool isKillingProjectile) {
        return isKillingProjectile ? Label("KILLING PROJECTILE", "") : Label("PROJECTILE HIT", "");
    }

    /// <summary>
    /// Three levels of fallback. First comes a full hit title and detail from the damage event
    /// linked to this track. If that fails, the owner's name is used after a KILLING or plain
    /// prefix. Last comes a bare title. In the first case the KILLING prefix follows the event's
    /// own flag; in the fallbacks it follows the colour policy's decision.
    /// </summary>
    public static string FormatProjectileHitLabel(ProjectileTrack track, RunTelemetry telemetry, RegistryService registryService) {
        bool isKilling = DeathVizCombatColorPolicy.ShouldRenderKillingProjectileVisual(telemetry, track);
        string ownerName = ResolveProjectileOwnerName(track, telemetry, registryService);
        TelemetryEvent damageEvent;

        if (TryGetProjectileDamageEvent(track, telemetry, out damageEvent)) {
            string damageHitKind = DeathVizHitPolicy.ResolveHitKindForEvent(damageEvent, null, true);
            string title = BuildHitTitle(damageEvent, damageHitKind);
            string detail = BuildProjectileDamageDetail(ownerName, damageEvent, registryService);

            // The detail is normally non-empty, since BuildEnemyAttackDetail always writes an
            // enemy name and damage. The check keeps the owner-name fallback reachable if it ever
            // is blank.
            if (!string.IsNullOrWhiteSpace(detail)) {
                return Label(title, detail);
            }
        }

        if (string.IsNullOrWhiteSpace(ownerName)) {
            return Label(isKilling ? "KILLING PROJECTILE" : "PROJECTILE HIT", "");
        }

        return Label(isKilling ? "KILLING PROJECTILE:" : "PROJECTILE HIT:", ownerName);
    }

    /// <summary>
    /// The owner name is searched for in order: enemies matched by id in the death data, then the
    /// track's own owner type when a monster fired it, then the attacker of the damage event linked
    /// to the projectile.
    /// </summary>
    public static string FormatProjectileSpawnLabel(ProjectileTrack track, RunTelemetry telemetry, RegistryService registryService) {
        string ownerName = ResolveProjectileOwnerName(track, telemetry, registryService);
        string ownerType = track != null ? track.owner_type : "";

        if (string.IsNullOrWhiteSpace(ownerName) && track != null && track.owner_is_monster && !string.IsNullOrWhiteSpace(track.owner_type)) {
            ownerName = ResolveEnemyName(track.owner_type, registryService);
        }

        if (string.IsNullOrWhiteSpace(ownerName)) {
            string projectileId = ResolveProjectileIdForTrack(track, telemetry);
            TelemetryEvent linkedDamageEvent = FindProjectileDamageEvent(projectileId, telemetry);

            if (linkedDamageEvent != null && !string.IsNullOrWhiteSpace(linkedDamageEvent.attacker_type)) {
                // The owner type is replaced as well, so the category appended below belongs to
                // the same enemy whose name is shown.
                ownerType = linkedDamageEvent.attacker_type;
                ownerName = ResolveEnemyName(linkedDamageEvent.attacker_type, registryService);
            }
        }

        if (string.IsNullOrWhiteSpace(ownerName)) return Label("PROJECTILE SPAWN", "");

        string ownerLabel = AppendEnemyCategory(ownerName, ownerType, registryService);
        return Label("PROJECTILE SPAWN:", ownerLabel);
    }

    /// <summary>
    /// With no event, only the uppercased hit kind is shown as the title, e.g. "burn" gives "BURN /
    /// DOT".
    /// </summary>
    public static string FormatHitLabel(TelemetryEvent e, string hitKind, RegistryService registryService, DeathAttackRegistryMatch deathAttackMatch) {
        if (e == null) {
            return Label(HumanizeHitKind(hitKind).ToUpperInvariant(), "");
        }

        string normalizedHit = NormalizeHitKind(hitKind);
        string enemyName = ResolveEnemyName(e.attacker_type, registryService);
        string attackName = "";

        // Attack name priority: the recorded DoT source attack, then the registry's death-attack
        // match (killing blows only), then the registry's general lookup. The chosen name is then
        // cleaned and removed if it only repeats the enemy name.
        if (!String.IsNullOrWhiteSpace(e.dot_source_attack_name)) {
            attackName = e.dot_source_attack_name;
        } else if (e.is_killing_blow && deathAttackMatch != null && deathAttackMatch.found && !String.IsNullOrWhiteSpace(deathAttackMatch.display_name)) {
            attackName = deathAttackMatch.display_name;
        } else if (registryService != null) {
            attackName = registryService.ResolveAttackDisplayName(e);
        }

        attackName = CleanAttackName(attackName);
        attackName = SuppressRedundantAttackName(enemyName, attackName);

        string title = BuildHitTitle(e, normalizedHit);

        // Environment hits have no enemy to name. The detail becomes the resolved hazard type and
        // damage, joined by " * " rather than the bullet used elsewhere.
        if (normalizedHit == "environment") {
            string environmentType = ResolveEnvironmentDamageType(e, registryService);
            return Label(title, environmentType + " * " + FormatDamage(e.value) + " dmg");
        }

        string detail = BuildEnemyAttackDetail(enemyName, attackName, e.value);
        string label = Label(title, detail);

        // A second line with the radius is added only when the event recorded one above 0.01. For
        // example, 3.46 adds "AREA RADIUS: 3.5m". This line is added after Label, so it is not
        // escaped.
        if (normalizedHit == "persistent_area" && e.has_persistent_area_radius && e.persistent_area_radius > 0.01f) {
            label += "\n" + String.Format("AREA RADIUS: {0:0.0}m", e.persistent_area_radius);
        }

        return label;
    }

    public static string FormatDotReplayLabel(DeathVizDotReplayGroup group, float cursorTime, RegistryService registryService, DeathAttackRegistryMatch deathAttackMatch) {
        // A null group gives an "Unknown" label. A group with nothing visible at the cursor gives
        // "", so callers can hide the label until the first tick plays.
        if (group == null) return Label("DOT HIT:", "Unknown");

        int visibleTickCount;
        float visibleTotalDamage;
        // Counts and damage cover only the ticks visible up to cursorTime. The returned tick
        // supplies the event used for the names and the title.
        DeathVizDotReplayTick summary = group.GetVisibleSummary(cursorTime, out visibleTickCount, out visibleTotalDamage);
        if (summary == null || summary.evt == null) return "";

        TelemetryEvent e = summary.evt;

        string enemyName = ResolveEnemyName(e.attacker_type, registryService);
        string attackName = "";

        if (!String.IsNullOrWhiteSpace(e.dot_source_attack_name)) {
            attackName = e.dot_source_attack_name;
        } else if (e.is_killing_blow && deathAttackMatch != null && deathAttackMatch.found && !String.IsNullOrWhiteSpace(deathAttackMatch.display_name)) {
            attackName = deathAttackMatch.display_name;
        } else if (registryService != null) {
            attackName = registryService.ResolveAttackDisplayName(e);
        }

        attackName = CleanAttackName(attackName);
        attackName = SuppressRedundantAttackName(enemyName, attackName);

        // Example detail: "Beetle Acid • 3 ticks • 27 dmg total". When the attack name was
        // suppressed, the label starts with just the enemy name.
        string attackLabel = String.IsNullOrWhiteSpace(attackName) ? enemyName : enemyName + " " + attackName;
        string tickWord = visibleTickCount == 1 ? "tick" : "ticks";
        string detail = attackLabel + " • " + visibleTickCount + " " + tickWord + " • " + FormatDamage(visibleTotalDamage) + " dmg total";

        return Label(BuildHitTitle(e, "dot"), detail);
    }

    public static string FormatCandidateLabel(DeathCandidate candidate, RegistryService registryService) {
        if (candidate == null) return Label("CANDIDATE:", "");

        string enemyName = ResolveEnemyName(candidate.attacker_type, registryService);
        string attackerLabel = AppendEnemyCategory(enemyName, candidate.attacker_type, registryService);

        string value =
            attackerLabel +
            " • " + HumanizeHitKind(candidate.hit_kind) +
            " • " + FormatDamage(candidate.damage) + " dmg";

        // The same value text is used for both cases; only the prefix marks the killing-blow
        // candidate.
        string prefix = candidate.is_killing_blow ? "KILL CANDIDATE:" : "CANDIDATE:";
        return Label(prefix, value);
    }

    /// <summary>
    /// A registry display name is preferred, but it still goes through CleanEnemyType. That
    /// title-cases it and splits known compound tokens, so registry and raw names look alike.
    /// </summary>
    public static string ResolveEnemyName(string enemyType, RegistryService registryService) {
        if (registryService != null) {
            string registeredName = registryService.ResolveEnemyDisplayName(enemyType);
            if (!String.IsNullOrWhiteSpace(registeredName)) return CleanEnemyType(registeredName);
        }

        return CleanEnemyType(enemyType);
    }

    private static string AppendEnemyCategory(string enemyName, string enemyType, RegistryService registryService) {
        // A blank name becomes "Enemy", so the result is never blank.
        string safeEnemyName = String.IsNullOrWhiteSpace(enemyName) ? "Enemy" : enemyName.Trim();

        if (registryService == null) return safeEnemyName;

        string category = registryService.ResolveEnemyCategoryLabel(enemyType);
        if (String.IsNullOrWhiteSpace(category)) return safeEnemyName;

        string suffix = "• " + category;
        // Stops a second copy of the category. For example, a name already reading "Beetle •
        // Elite" with category "Elite" is returned unchanged, whatever the case.
        if (safeEnemyName.IndexOf(suffix, StringComparison.OrdinalIgnoreCase) >= 0) return safeEnemyName;

        return safeEnemyName + " • " + category;
    }

    /// <summary>
    /// Example: "BEETLEGUARD_BODY_NAME" becomes "BEETLEGUARD", then "BEETLE GUARD" after the
    /// compound split, then "Beetle Guard". A blank input gives "Enemy".
    /// </summary>
    public static string CleanEnemyType(string enemyType) {
        if (String.IsNullOrWhiteSpace(enemyType)) return "Enemy";

        string cleaned = enemyType.Trim();

        if (cleaned.EndsWith("_BODY_NAME", StringComparison.OrdinalIgnoreCase)) cleaned = cleaned.Substring(0, cleaned.Length - "_BODY_NAME".Length);
        // This second check catches types with no underscore before the suffix, such as
        // "LEMURIANBODY_NAME", which gives "Lemurian".
        if (cleaned.EndsWith("BODY_NAME", StringComparison.OrdinalIgnoreCase)) cleaned = cleaned.Substring(0, cleaned.Length - "BODY_NAME".Length);

        cleaned = cleaned.Replace("_", " ").Trim();
        cleaned = SplitKnownCompoundToken(cleaned);

        return TitleCase(cleaned);
    }

    public static string CleanAttackName(string value) {
        if (String.IsNullOrWhiteSpace(value)) return "";

        string cleaned = value.Trim();

        // Strings still holding internal identifiers are dropped before any cleanup, so they
        // cannot leak into a label in part-cleaned form.
        if (IsDebugToken(cleaned)) return "";

        // These case-sensitive removals take out the substring wherever it occurs. For example,
        // "SpikeBallProjectile(Clone)" becomes "SpikeBall" here and then "Spike Ball" after the
        // camel-case split.
        cleaned = cleaned.Replace("(Clone)", "");
        cleaned = cleaned.Replace("Controller", "");
        cleaned = cleaned.Replace("Projectile", "");
        cleaned = cleaned.Replace("Body", "");

        cleaned = Regex.Replace(cleaned, "([a-z0-9])([A-Z])", "$1 $2");
        cleaned = cleaned.Replace("  ", " ").Trim();

        // Generic words would add nothing after the enemy name, so they give "". The lowercase
        // "projectile" gets here because the case-sensitive removal above does not touch it.
        if (
            String.Equals(cleaned, "unknown", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(cleaned, "melee", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(cleaned, "projectile", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(cleaned, "hit", StringComparison.OrdinalIgnoreCase)
        ) {
            return "";
        }

        cleaned = SplitKnownCompoundToken(cleaned);
        // Collapses the repetition that the camel-case split creates, e.g. "FireFireball" becomes
        // "Fire Fireball" and then "Fireball".
        cleaned = Regex.Replace(cleaned, "\\bFire\\s+Fireball\\b", "Fireball", RegexOptions.IgnoreCase);

        return TitleCase(cleaned);
    }

    /// <summary>
    /// Maps the hit kind, after alias normalization, to a title. Unrecognised kinds such as "laser"
    /// fall to "UNKNOWN HIT".
    /// </summary>
    private static string BuildHitTitle(TelemetryEvent e, string hitKind) {
        string normalized = NormalizeHitKind(hitKind);
        string prefix;

        switch (normalized) {
            case "projectile": prefix = "PROJECTILE HIT"; break;
            case "melee": prefix = "MELEE HIT"; break;
            case "beam_or_cone": prefix = "BEAM / CONE HIT"; break;
            case "hitscan": prefix = "HITSCAN HIT"; break;
            case "dot": prefix = "DOT HIT"; break;
            case "aoe_ground": prefix = "GROUND AOE HIT"; break;
            case "persistent_area": prefix = "PERSISTENT AREA HIT"; break;
            case "aoe_blast": prefix = "AOE BLAST HIT"; break;
            case "environment": prefix = "ENVIRONMENT HIT"; break;
            default: prefix = "UNKNOWN HIT"; break;
        }

        // Marks kinds that arrived by projectile. For example, a killing aoe_blast fired as a
        // projectile gives "KILLING PROJECTILE → AOE BLAST HIT:". Plain projectile and unknown
        // kinds are not prefixed.
        if (DeathVizHitPolicy.IsProjectileDelivery(e) && normalized != "projectile" && normalized != "unknown") {
            prefix = "PROJECTILE → " + prefix;
        }

        return (e != null && e.is_killing_blow) ? "KILLING " + prefix + ":" : prefix + ":";
    }

    private static string BuildEnemyAttackDetail(string enemyName, string attackName, float damage) {
        string safeEnemyName = String.IsNullOrWhiteSpace(enemyName) ? "Enemy" : enemyName.Trim();
        string damageText = FormatDamage(damage) + " dmg";

        if (!String.IsNullOrWhiteSpace(attackName)) return safeEnemyName + " " + attackName + " • " + damageText;
        return safeEnemyName + " • " + damageText;
    }

    /// <summary>
    /// Tries four sources in order, taking the first one that is not generic: the registry's attack
    /// name, the attacker (through the registry unless already generic), the inflictor name, then
    /// the hit kind. If none fits, the result is "Environment".
    /// </summary>
    private static string ResolveEnvironmentDamageType(TelemetryEvent e, RegistryService registryService) {
        if (e == null) return "Environment";

        string resolved = GetMeaningfulEnvironmentType(registryService != null ? registryService.ResolveAttackDisplayName(e) : "");
        if (!String.IsNullOrWhiteSpace(resolved)) return resolved;

        string attacker = e.attacker_type;
        if (registryService != null && !IsGenericEnvironmentType(attacker)) {
            attacker = registryService.ResolveEnemyDisplayName(attacker);
        }
        resolved = GetMeaningfulEnvironmentType(attacker);
        if (!String.IsNullOrWhiteSpace(resolved)) return resolved;

        resolved = GetMeaningfulEnvironmentType(e.inflictor_name);
        if (!String.IsNullOrWhiteSpace(resolved)) return resolved;

        resolved = GetMeaningfulEnvironmentType(e.hit_kind);
        return String.IsNullOrWhiteSpace(resolved) ? "Environment" : resolved;
    }

    /// <summary>
    /// Keeps only the text after the last dot, splits camel case and separators, and title-cases
    /// the result. The generic check runs again after cleanup: "UnityEngine.GameObject" passes the
    /// first check, becomes "Game Object", and is then rejected.
    /// </summary>
    private static string GetMeaningfulEnvironmentType(string value) {
        if (IsGenericEnvironmentType(value)) return "";

        string cleaned = value.Trim();
        int lastDot = cleaned.LastIndexOf('.');
        // A trailing dot leaves the string whole, so the substring is never empty.
        if (lastDot >= 0 && lastDot < cleaned.Length - 1) {
            cleaned = cleaned.Substring(lastDot + 1);
        }

        cleaned = cleaned.Replace("(Clone)", "");
        cleaned = Regex.Replace(cleaned, "([a-z0-9])([A-Z])", "$1 $2");
        cleaned = cleaned.Replace("_", " ").Replace("-", " ");
        cleaned = TitleCase(cleaned);

        return IsGenericEnvironmentType(cleaned) ? "" : cleaned;
    }

    private static bool IsGenericEnvironmentType(string value) {
        if (String.IsNullOrWhiteSpace(value)) return true;

        // Comparison ignores case and punctuation and removes "clone" anywhere. For example,
        // "Environment_Hit(Clone)" becomes "environmenthit".
        string normalized = Regex.Replace(value, "[^a-zA-Z0-9]", "").ToLowerInvariant();
        normalized = normalized.Replace("clone", "");

        switch (normalized) {
            case "environment":
            case "environmental":
            case "environmenthit":
            case "environmentdamage":
            case "unknown":
            case "unknownattacker":
            case "unknownattack":
            case "gameobject":
                return true;
        }

        return false;
    }

    /// <summary>
    /// Matches the track's owner id against nearby enemy ids first, then against the killer's id.
    /// It returns "" when neither matches, and callers treat that as no owner.
    /// </summary>
    private static string ResolveProjectileOwnerName(ProjectileTrack track, RunTelemetry telemetry, RegistryService registryService) {
        if (track == null || telemetry == null) return "";

        if (!String.IsNullOrWhiteSpace(track.owner_id) && telemetry.death != null && telemetry.death.nearby_enemies != null) {
            for (int i = 0; i < telemetry.death.nearby_enemies.Count; i++) {
                EnemySnapshot enemy = telemetry.death.nearby_enemies[i];
                if (enemy == null) continue;
                if (enemy.id == track.owner_id) return ResolveEnemyName(enemy.type, registryService);
            }
        }

        if (!String.IsNullOrWhiteSpace(track.owner_id) && telemetry.death != null && telemetry.death.killer != null && telemetry.death.killer.id == track.owner_id) {
            return ResolveEnemyName(telemetry.death.killer.type, registryService);
        }

        return "";
    }

    public static bool TryGetProjectileDamageEvent(ProjectileTrack track, RunTelemetry telemetry, out TelemetryEvent damageEvent) {
        damageEvent = null;
        string projectileId = ResolveProjectileIdForTrack(track, telemetry);
        damageEvent = FindProjectileDamageEvent(projectileId, telemetry);
        return damageEvent != null;
    }

    /// <summary>
    /// Reverse lookup of the track's key by reference identity. The object casts make == compare
    /// references even if ProjectileTrack overloads it. The scan is linear and returns the first
    /// entry holding this track.
    /// </summary>
    private static string ResolveProjectileIdForTrack(ProjectileTrack track, RunTelemetry telemetry) {
        if (track == null || telemetry == null || telemetry.projectile_tracks == null) return "";

        foreach (KeyValuePair<string, ProjectileTrack> item in telemetry.projectile_tracks) {
            if ((object)item.Value == (object)track) return item.Key;
        }

        return "";
    }

    private static TelemetryEvent FindProjectileDamageEvent(string projectileId, RunTelemetry telemetry) {
        TelemetryEvent linkedDamageEvent;
        if (DeathVizProjectileFilter.TryGetLinkedDamageEvent(telemetry, projectileId, out linkedDamageEvent)) {
            return linkedDamageEvent;
        }

        return null;
    }

    private static string BuildProjectileDamageDetail(string ownerName, TelemetryEvent e, RegistryService registryService) {
        if (e == null) return ownerName;

        // The event's attacker type wins over the owner name. If both end up blank, "Enemy" is
        // used.
        string enemyName = !String.IsNullOrWhiteSpace(e.attacker_type) ? ResolveEnemyName(e.attacker_type, registryService) : ownerName;
        if (String.IsNullOrWhiteSpace(enemyName)) enemyName = String.IsNullOrWhiteSpace(ownerName) ? "Enemy" : ownerName;

        string attackName = registryService != null ? registryService.ResolveAttackDisplayName(e) : "";
        attackName = CleanAttackName(attackName);

        // The projectile's inflictor name is the fallback when the registry gives no usable attack
        // name.
        if (String.IsNullOrWhiteSpace(attackName)) attackName = CleanAttackName(e.inflictor_name);
        attackName = SuppressRedundantAttackName(enemyName, attackName);

        return BuildEnemyAttackDetail(enemyName, attackName, e.value);
    }

    /// <summary>
    /// Drops an attack name that equals, contains or is contained in the enemy name, after both are
    /// normalized. For example, enemy "Greater Wisp" with attack "Wisp" gives "", and "Beetle
    /// Guard" with "Beetle Guard Slam" also gives "".
    /// </summary>
    private static string SuppressRedundantAttackName(string enemyName, string attackName) {
        if (String.IsNullOrWhiteSpace(attackName)) return "";

        string normalizedEnemy = NormalizeComparison(enemyName);
        string normalizedAttack = NormalizeComparison(attackName);

        // If either side normalizes to nothing, there is nothing to compare, so the attack name is
        // kept.
        if (String.IsNullOrWhiteSpace(normalizedEnemy) || String.IsNullOrWhiteSpace(normalizedAttack)) return attackName;
        if (normalizedAttack == normalizedEnemy) return "";
        if (normalizedAttack.Contains(normalizedEnemy)) return "";
        if (normalizedEnemy.Contains(normalizedAttack)) return "";

        return attackName;
    }

    private static string NormalizeRolePrefix(string rolePrefix) {
        string role = (rolePrefix ?? "").Trim().ToUpperInvariant();

        switch (role) {
            case "KILLER": return "KILLER";
            case "ATTACKER": return "ATTACKER";
            case "SAW ONLY": case "SAW BUT DID NOT ATTACK": return "SAW YOU";
            case "PASSIVE": case "NEARBY": case "UNINVOLVED": case "UNINVOLVED ENEMY": case "UNINVOLVED ENEMIES": return "UNINVOLVED";
            // Unlisted roles are kept in uppercase, e.g. "boss" gives "BOSS". A null or blank role
            // gives "ENEMY".
            default: return String.IsNullOrWhiteSpace(role) ? "ENEMY" : role;
        }
    }

    private static string HumanizeHitKind(string hitKind) {
        switch (NormalizeHitKind(hitKind)) {
            case "projectile": return "Projectile";
            case "melee": return "Melee";
            case "beam_or_cone": return "Beam / Cone";
            case "aoe_ground": return "Ground AOE";
            case "aoe_blast": return "AOE";
            case "dot": return "Burn / DOT";
            case "environment": return "Environment";
            case "hitscan": return "Hitscan / Ranged";
            case "persistent_area": return "Persistent Area";
            default: return "Unknown";
        }
    }

    /// <summary>
    /// Maps the many recorded spellings to one canonical kind, e.g. "Fall_Damage" gives
    /// "environment" and "aura" gives "dot". Unrecognised values come back trimmed and lowercased,
    /// and a blank value gives "unknown".
    /// </summary>
    private static string NormalizeHitKind(string hitKind) {
        string value = (hitKind ?? "").Trim().ToLowerInvariant();

        switch (value) {
            case "beam": case "cone": case "beam/cone": case "beam_or_cone": return "beam_or_cone";
            case "aoe": case "aoe_blast": case "blast": return "aoe_blast";
            case "ground": case "aoe_ground": return "aoe_ground";
            case "dot": case "burn": case "aura": return "dot";
            case "environment": case "environmental": case "environment_hit": case "environmental_hit": case "environment_damage": case "environmental_damage": case "env": case "world": case "terrain": case "fall": case "fall_damage": case "void": case "void_death": case "out_of_bounds": return "environment";
            case "hitscan": case "ranged": case "direct_ranged": return "hitscan";
            case "persistent": case "persistent_area": case "continuous_area": return "persistent_area";
            case "projectile": case "melee": return value;
            default: return String.IsNullOrWhiteSpace(value) ? "unknown" : value;
        }
    }

    /// <summary>
    /// These replacements are case-insensitive substring matches, so they also apply inside longer
    /// strings. Each one runs on the output of the one before, so their order matters.
    /// </summary>
    private static string SplitKnownCompoundToken(string value) {
        if (String.IsNullOrWhiteSpace(value)) return "";

        string v = value.Trim();
        v = Regex.Replace(v, "BEETLEGUARD", "BEETLE GUARD", RegexOptions.IgnoreCase);
        v = Regex.Replace(v, "BEETLEQUEEN", "BEETLE QUEEN", RegexOptions.IgnoreCase);
        v = Regex.Replace(v, "GREATERWISP", "GREATER WISP", RegexOptions.IgnoreCase);
        v = Regex.Replace(v, "LEMURIANBRUISER", "ELDER LEMURIAN", RegexOptions.IgnoreCase);
        v = Regex.Replace(v, "CLAYBOSS", "CLAY DUNESTRIDER", RegexOptions.IgnoreCase);
        v = Regex.Replace(v, "CLAYBRUISER", "CLAY TEMPLAR", RegexOptions.IgnoreCase);
        v = Regex.Replace(v, "IMP_BOSS", "IMP OVERLORD", RegexOptions.IgnoreCase);
        v = Regex.Replace(v, "IMPBOSS", "IMP OVERLORD", RegexOptions.IgnoreCase);
        v = Regex.Replace(v, "MAGMAWORM", "MAGMA WORM", RegexOptions.IgnoreCase);
        v = Regex.Replace(v, "MINIMUSHROOM", "MINI MUSHROOM", RegexOptions.IgnoreCase);
        v = Regex.Replace(v, "ROBOBALLBOSS", "SOLUS CONTROL UNIT", RegexOptions.IgnoreCase);
        v = Regex.Replace(v, "ROBOBALLMINI", "SOLUS PROBE", RegexOptions.IgnoreCase);
        v = Regex.Replace(v, "GRAVEKEEPER", "GROVETENDER", RegexOptions.IgnoreCase);

        return v;
    }

    /// <summary>
    /// These checks are case-sensitive, so a lowercase "_body_name" is not caught here.
    /// </summary>
    private static bool IsDebugToken(string value) {
        if (String.IsNullOrWhiteSpace(value)) return true;
        if (value.Contains("_BODY_NAME")) return true;
        if (value.Contains("EntityStates.")) return true;
        return false;
    }

    /// <summary>
    /// Rounds to whole numbers, e.g. 42.4 gives "42" and 0.3 gives "0". Zero and negative damage
    /// always show as "0".
    /// </summary>
    private static string FormatDamage(float damage) {
        if (damage <= 0f) return "0";
        return damage.ToString("0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The text is lowercased first because ToTitleCase leaves all-caps words as they are. Without
    /// this step "BEETLE GUARD" would stay in capitals.
    /// </summary>
    private static string TitleCase(string value) {
        if (String.IsNullOrWhiteSpace(value)) return "";

        value = Regex.Replace(value.Trim(), "\\s+", " ");
        value = value.ToLowerInvariant();

        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value);
    }

    /// <summary>
    /// Both sides go through CleanEnemyType, so suffix stripping and compound splits match up.
    /// Dropping spaces, dashes and underscores then makes "Beetle-Guard" and "BeetleGuard" compare
    /// equal as "BEETLEGUARD".
    /// </summary>
    private static string NormalizeComparison(string value) {
        if (String.IsNullOrWhiteSpace(value)) return "";

        string normalized = CleanEnemyType(value);

        normalized = normalized.Replace(" ", "");
        normalized = normalized.Replace("-", "");
        normalized = normalized.Replace("_", "");
        normalized = normalized.ToUpperInvariant();

        return normalized;
    }

    /// <summary>
    /// Both parts are escaped before the bold tags are added, so any '&lt;' in a name shows as text
    /// and is not read as markup.
    /// </summary>
    private static string Label(string title, string detail) {
        string safeTitle = EscapeRichText(title ?? "").Trim();
        string safeDetail = EscapeRichText(detail ?? "").Trim();
        if (string.IsNullOrWhiteSpace(safeDetail)) return "<b>" + safeTitle + "</b>";
        return "<b>" + safeTitle + "</b> " + safeDetail;
    }

    private static string EscapeRichText(string value) {
        if (string.IsNullOrEmpty(value)) return "";
        // The ampersand must be replaced first. Otherwise the '&' inside the "&lt;" and "&gt;"
        // just produced would be escaped a second time.
        return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }
}
