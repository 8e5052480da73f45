/*
 * Keeps two in-memory registries, enemies keyed by an "enemy:" slug and attacks keyed by an
 * "attack:" slug of their identifying fields, learns them from damage_taken telemetry and death
 * snapshots, and stores them as indented JSON in the plugin's RoR2DB folder. LoadAndImportExisting
 * must run before anything else: it seeds any missing registry file, loads both files and the list
 * of imported run ids, replays unimported run_*.json telemetry files, then saves. At runtime,
 * callers feed new damage events and scene-suppression tokens in, and query enemy names,
 * boss/regular labels, attack names, suppression tokens and the attack behind a death. Every query
 * scores registry entries against event fields with fixed weights and a minimum score. Attack
 * entries flagged classification_locked act as overrides: they rewrite an event's hit_kind, take
 * priority in lookups, and are never renamed by later observations.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Stats;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class RegistryService
{
    /// <summary>
    /// Enemy entries keyed by enemy_registry_id. Generated ids are lower-case slugs, but ids loaded
    /// from the file are used exactly as stored, and the default comparer is case-sensitive.
    /// </summary>
    private readonly Dictionary<string, EnemyRegistryEntry> enemiesById =
        new Dictionary<string, EnemyRegistryEntry>();

    /// <summary>
    /// Attack entries keyed by attack_registry_id. New ids come from BuildAttackRegistryId, except
    /// that a matched locked entry's own id is reused so its counters keep growing.
    /// </summary>
    private readonly Dictionary<string, AttackRegistryEntry> attacksById =
        new Dictionary<string, AttackRegistryEntry>();

    /// <summary>
    /// Run ids already replayed into the registry, persisted one per line so later starts do not
    /// count the same run's sightings and damage twice.
    /// </summary>
    private readonly HashSet<string> importedRunIds =
        new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Set when the enemy registry file existed but reading or parsing it threw. Save then leaves
    /// that file on disk as it is.
    /// </summary>
    private bool enemyRegistryLoadFailed;

    /// <summary>
    /// Same as enemyRegistryLoadFailed, for the attack registry file.
    /// </summary>
    private bool attackRegistryLoadFailed;

    /// <summary>
    /// A non-blank value of this variable replaces the default dev backup folder.
    /// </summary>
    private const string DevBackupRegistryEnvironmentVariable = "ROR2MOD_DEV_REGISTRY_ROOT";

    private string TelemetryFolder =>
        Path.Combine(Paths.BepInExRootPath, "telemetry");

    private string ModFolder =>
        Path.Combine(Paths.PluginPath, "DeathViz");

    private string RegistryFolder =>
        Path.Combine(ModFolder, "RoR2DB");

    /// <summary>
    /// Returns the override folder, else a fixed path under the user's Documents, else "" when no
    /// Documents folder is known. Callers treat "" as "no backup folder".
    /// </summary>
    private string DevBackupFolder
    {
        get
        {
            string envPath = Environment.GetEnvironmentVariable(DevBackupRegistryEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(envPath))
                return envPath;

            string myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrWhiteSpace(myDocuments))
                return "";

            return Path.Combine(myDocuments, "MyGithub", "RoR2Mod", "RoR2DB");
        }
    }

    /// <summary>
    /// The runtime registry files sit under the plugin folder; the dev backup folder uses the same
    /// file names.
    /// </summary>
    private string EnemyRegistryPath =>
        Path.Combine(RegistryFolder, "enemy_registry.json");

    private string AttackRegistryPath =>
        Path.Combine(RegistryFolder, "attack_registry.json");

    private string ImportedRunsStatePath =>
        Path.Combine(RegistryFolder, "registry_imported_runs.txt");

    private string DevBackupImportedRunsStatePath =>
        Path.Combine(DevBackupFolder, "registry_imported_runs.txt");

    /// <summary>
    /// The order matters. The files must exist before they are loaded, the registries and import
    /// state must be loaded before the replay so it adds to them and skips finished runs, and the
    /// state and registries are written only after the replay.
    /// </summary>
    public void LoadAndImportExisting(ManualLogSource logger)
    {
        Directory.CreateDirectory(TelemetryFolder);
        Directory.CreateDirectory(RegistryFolder);

        // Only creates files that are missing, so an existing runtime registry is never replaced
        // here.
        EnsureRuntimeRegistryFiles(logger);

        LoadEnemyRegistry(logger);
        LoadAttackRegistry(logger);
        LoadImportedRunState(logger);

        // Adds each newly replayed run id to importedRunIds, which SaveImportedRunState then
        // persists.
        ImportExistingRunJsons(logger);

        SaveImportedRunState(logger);
        // Runs even when no run was imported, so the files are rewritten in sorted form after
        // every start.
        Save(logger);
    }

    /// <summary>
    /// Entries are sorted by id with ordinal comparison, so unchanged data produces identical JSON
    /// on every save.
    /// </summary>
    public void Save(ManualLogSource logger)
    {
        Directory.CreateDirectory(TelemetryFolder);
        Directory.CreateDirectory(RegistryFolder);

        EnemyRegistryFile enemyFile = new EnemyRegistryFile
        {
            enemies = enemiesById.Values
                .OrderBy(e => e.enemy_registry_id, StringComparer.Ordinal)
                .ToList()
        };

        AttackRegistryFile attackFile = new AttackRegistryFile
        {
            attacks = attacksById.Values
                .OrderBy(a => a.attack_registry_id, StringComparer.Ordinal)
                .ToList()
        };

        // A registry file that failed to load is left untouched on disk so its contents are kept.
        if (!enemyRegistryLoadFailed)
            File.WriteAllText(
                EnemyRegistryPath,
                JsonConvert.SerializeObject(enemyFile, Formatting.Indented)
            );
        else
            logger?.LogWarning("Enemy registry not written because it failed to load.");

        if (!attackRegistryLoadFailed)
            File.WriteAllText(
                AttackRegistryPath,
                JsonConvert.SerializeObject(attackFile, Formatting.Indented)
            );
        else
            logger?.LogWarning("Attack registry not written because it failed to load.");

        // Mirroring copies both files from disk, so it only happens when both were just written
        // from memory.
        if (!enemyRegistryLoadFailed && !attackRegistryLoadFailed)
            MirrorRegistryToDevBackup(logger);

        // The counts are in-memory totals and include a registry whose file was not written.
        logger.LogInfo(
            $"Registry saved. enemies={enemyFile.enemies.Count}, attacks={attackFile.attacks.Count}"
        );
    }

    /// <summary>
    /// Every call adds one sighting. first_seen_* is set once and last_seen_* is overwritten each
    /// time. Stage 0 counts as unset, so calls at stage 0 and then 3 leave first_seen_stage at 3.
    /// </summary>
    public void UpsertEnemyObservation(
        string enemyType,
        string bodyState,
        string weaponState,
        string aimState,
        string stateSummary,
        string runId,
        int stage)
    {
        // Blank, Unknown, Environment, Void Fog and Dead_Or_Environment sources create no entry.
        if (ShouldSkipEnemyType(enemyType))
            return;

        string enemyRegistryId = BuildEnemyRegistryId(enemyType);
        EnemyRegistryEntry enemy = GetOrCreateEnemy(enemyRegistryId, enemyType);

        enemy.sightings++;

        if (string.IsNullOrEmpty(enemy.first_seen_run_id))
            enemy.first_seen_run_id = runId;

        enemy.last_seen_run_id = runId;

        if (enemy.first_seen_stage == 0)
            enemy.first_seen_stage = stage;

        enemy.last_seen_stage = stage;

        // Each list gathers distinct non-blank values, compared case-sensitively.
        AddIfMissing(enemy.observed_body_states, bodyState);
        AddIfMissing(enemy.observed_weapon_states, weaponState);
        AddIfMissing(enemy.observed_aim_states, aimState);
        AddIfMissing(enemy.observed_state_summaries, stateSummary);
    }

    /// <summary>
    /// Changes evt in place when a locked entry matches, and returns true only when its hit_kind
    /// was rewritten.
    /// </summary>
    public bool ApplyAttackClassificationOverride(TelemetryEvent evt)
    {
        AttackRegistryEntry match;
        return TryApplyAttackClassificationOverride(evt, out match);
    }

    private bool TryApplyAttackClassificationOverride(TelemetryEvent evt, out AttackRegistryEntry match)
    {
        match = FindBestLockedAttackClassificationOverride(evt);

        if (match == null)
            return false;

        // A locked entry whose hit kind normalizes to "unknown" is ignored, so the event keeps its
        // own classification.
        string hitKind = DeathVizHitPolicy.NormalizeHitKind(match.hit_kind);
        if (hitKind == "unknown")
            return false;

        evt.hit_kind = hitKind;
        // The event is now classified, so its unknown signature is cleared.
        evt.unknown_signature = "";
        return true;
    }

    /// <summary>
    /// Looks only at locked entries that have the event's attacker type (case-insensitive) and
    /// exactly its projectile-controller flag. The score starts at 10 and adds 40 for inflictor, 35
    /// each for body and weapon state, 10 for aim, 20 for state summary, and 0.2 per observation up
    /// to 10. At least one of inflictor, body, weapon or summary must match, because aim alone does
    /// not count.
    /// </summary>
    private AttackRegistryEntry FindBestLockedAttackClassificationOverride(TelemetryEvent evt)
    {
        if (evt == null || attacksById == null || attacksById.Count == 0)
            return null;

        // Events that already carry geometry or DOT evidence keep their own classification.
        bool hasRuntimeEvidence =
            evt.has_blast_origin ||
            (evt.has_blast_radius && evt.blast_radius > 0.01f) ||
            evt.has_persistent_area_center ||
            (evt.has_persistent_area_radius && evt.persistent_area_radius > 0.01f) ||
            evt.dot_index >= 0 ||
            !string.IsNullOrWhiteSpace(evt.dot_type) ||
            !string.IsNullOrWhiteSpace(evt.dot_chain_id);

        // Events attributed by "state_sequence_correlation" also keep their own classification,
        // whatever they carry.
        if (hasRuntimeEvidence ||
            string.Equals(evt.attribution_method, "state_sequence_correlation", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The comparison below is strict, so on a tie the entry enumerated first stays best.
        AttackRegistryEntry best = null;
        float bestScore = 0f;

        foreach (AttackRegistryEntry attack in attacksById.Values)
        {
            if (attack == null)
                continue;

            if (!attack.classification_locked)
                continue;

            if (!StringEqualsLoose(attack.enemy_type, evt.attacker_type))
                continue;

            // Here the projectile flag is a hard filter. The display and death lookups only give
            // it a 5-point bonus.
            if (attack.inflictor_has_projectile_controller != evt.inflictor_has_projectile_controller)
                continue;

            float score = 10f;
            bool identityMatched = false;

            if (!string.IsNullOrWhiteSpace(evt.inflictor_name) &&
                !string.IsNullOrWhiteSpace(attack.inflictor_name) &&
                StringEqualsLoose(
                    RemoveCloneSuffix(attack.inflictor_name),
                    RemoveCloneSuffix(evt.inflictor_name)))
            {
                score += 40f;
                identityMatched = true;
            }

            if (!string.IsNullOrWhiteSpace(evt.attacker_body_state) &&
                !string.IsNullOrWhiteSpace(attack.body_state) &&
                StringEqualsLoose(attack.body_state, evt.attacker_body_state))
            {
                score += 35f;
                identityMatched = true;
            }

            if (!string.IsNullOrWhiteSpace(evt.attacker_weapon_state) &&
                !string.IsNullOrWhiteSpace(attack.weapon_state) &&
                StringEqualsLoose(attack.weapon_state, evt.attacker_weapon_state))
            {
                score += 35f;
                identityMatched = true;
            }

            if (!string.IsNullOrWhiteSpace(evt.attacker_aim_state) &&
                !string.IsNullOrWhiteSpace(attack.aim_state) &&
                StringEqualsLoose(attack.aim_state, evt.attacker_aim_state))
            {
                score += 10f;
            }

            if (!string.IsNullOrWhiteSpace(evt.attacker_state_summary) &&
                !string.IsNullOrWhiteSpace(attack.state_summary) &&
                StringEqualsLoose(attack.state_summary, evt.attacker_state_summary))
            {
                score += 20f;
                identityMatched = true;
            }

            // The observation bonus reaches its cap of 10 at 50 observations.
            score += Math.Min(10f, attack.times_observed * 0.2f);

            if (!identityMatched)
                continue;

            if (score > bestScore)
            {
                best = attack;
                bestScore = score;
            }
        }

        // Example: an entry seen 20 times that matches only the weapon state scores 10+35+4=49 and
        // is rejected. If the aim state also matches, it scores 59 and is returned. An
        // inflictor-only match needs 25 observations to reach 55.
        return bestScore >= 55f ? best : null;
    }

    /// <summary>
    /// Accepts only non-environmental damage_taken events from a valid attacker type. It applies
    /// any locked override first, records an enemy sighting, then creates or updates the attack
    /// entry and links it to the enemy.
    /// </summary>
    public void UpsertAttackObservation(TelemetryEvent evt, string runId, int stage)
    {
        if (evt == null)
            return;

        if (evt.type != "damage_taken")
            return;

        if (evt.is_environmental)
            return;

        if (ShouldSkipEnemyType(evt.attacker_type))
            return;

        AttackRegistryEntry overrideMatch;
        // Runs first so a rewritten evt.hit_kind is what reaches the built id, the new entry and
        // the display name below.
        bool overrideApplied = TryApplyAttackClassificationOverride(evt, out overrideMatch);

        string enemyRegistryId = BuildEnemyRegistryId(evt.attacker_type);
        // Resolves the same entry that UpsertEnemyObservation updates, so this reference can
        // record the attack id at the end.
        EnemyRegistryEntry enemy = GetOrCreateEnemy(enemyRegistryId, evt.attacker_type);

        // Counts a sighting for every damage hit, so sightings grows with hits, not with distinct
        // encounters.
        UpsertEnemyObservation(
            evt.attacker_type,
            evt.attacker_body_state,
            evt.attacker_weapon_state,
            evt.attacker_aim_state,
            evt.attacker_state_summary,
            runId,
            stage
        );

        // When an override applied, the locked entry's id is reused, so hits that would build a
        // different id still count toward that entry.
        string attackRegistryId =
            overrideApplied && overrideMatch != null && !string.IsNullOrWhiteSpace(overrideMatch.attack_registry_id)
                ? overrideMatch.attack_registry_id
                : BuildAttackRegistryId(
                    evt.attacker_type,
                    evt.attacker_body_state,
                    evt.attacker_weapon_state,
                    evt.attacker_aim_state,
                    evt.inflictor_name,
                    evt.inflictor_has_projectile_controller,
                    evt.hit_kind
                );

        AttackRegistryEntry attack;

        // A new entry takes its identity fields from the event and its first/last seen from this
        // run. Its counters start at the class defaults and are updated below like any other
        // entry's.
        if (!attacksById.TryGetValue(attackRegistryId, out attack))
        {
            attack = new AttackRegistryEntry
            {
                attack_registry_id = attackRegistryId,
                enemy_registry_id = enemyRegistryId,
                enemy_type = evt.attacker_type,
                display_name = InferAttackDisplayName(
                    evt.attacker_weapon_state,
                    evt.attacker_body_state,
                    evt.inflictor_name,
                    evt.hit_kind
                ),
                hit_kind = evt.hit_kind ?? "",
                classification_source = overrideApplied ? "manual_registry" : "observed",
                inflictor_name = evt.inflictor_name ?? "",
                inflictor_has_projectile_controller = evt.inflictor_has_projectile_controller,
                body_state = evt.attacker_body_state ?? "",
                weapon_state = evt.attacker_weapon_state ?? "",
                aim_state = evt.attacker_aim_state ?? "",
                state_summary = evt.attacker_state_summary ?? "",
                first_seen_run_id = runId,
                last_seen_run_id = runId,
                first_seen_stage = stage,
                last_seen_stage = stage
            };

            attacksById[attackRegistryId] = attack;
        }

        // Entries loaded from a file may carry no source. Treating that as "observed" lets
        // display-name refinement run for them.
        if (string.IsNullOrWhiteSpace(attack.classification_source))
            attack.classification_source = "observed";

        // Runs before the counters change. For an entry created just now the names are equal, so
        // nothing changes.
        RefreshObservedAttackDisplayNameIfBetter(
            attack,
            evt.attacker_weapon_state,
            evt.attacker_body_state,
            evt.inflictor_name,
            evt.hit_kind
        );

        attack.times_observed++;
        // total_damage adds up every hit's value, while max_damage keeps only the largest single
        // hit.
        attack.total_damage += evt.value;

        if (evt.value > attack.max_damage)
            attack.max_damage = evt.value;

        attack.last_seen_run_id = runId;
        attack.last_seen_stage = stage;

        // Links the enemy to this attack id, compared case-sensitively.
        AddIfMissing(enemy.observed_attack_registry_ids, attackRegistryId);
    }


    /// <summary>
    /// Merges suppression tokens from both registries, normalizes each again so hand-edited JSON
    /// values are cleaned too, and removes duplicates and sorts without regard to case.
    /// </summary>
    public List<string> Get2DSceneSuppressionTokens()
    {
        HashSet<string> tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (EnemyRegistryEntry enemy in enemiesById.Values)
        {
            if (enemy?.viz_2d_scene_suppression_tokens == null)
                continue;

            foreach (string raw in enemy.viz_2d_scene_suppression_tokens)
            {
                string token = Normalize2DSceneSuppressionToken(raw);
                if (!string.IsNullOrWhiteSpace(token))
                    tokens.Add(token);
            }
        }

        foreach (AttackRegistryEntry attack in attacksById.Values)
        {
            if (attack?.viz_2d_scene_suppression_tokens == null)
                continue;

            foreach (string raw in attack.viz_2d_scene_suppression_tokens)
            {
                string token = Normalize2DSceneSuppressionToken(raw);
                if (!string.IsNullOrWhiteSpace(token))
                    tokens.Add(token);
            }
        }

        return tokens
            .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// An unedited entry stores the raw type as its display name (see InferEnemyDisplayName), so it
    /// returns that raw type. Names that still contain "_BODY_NAME" or "EntityStates." fall back to
    /// DeathVizLabelFormatter.CleanEnemyType.
    /// </summary>
    public string ResolveEnemyDisplayName(string enemyType)
    {
        if (string.IsNullOrWhiteSpace(enemyType))
            return "";

        string enemyRegistryId = BuildEnemyRegistryId(enemyType);

        EnemyRegistryEntry enemy;
        if (enemiesById.TryGetValue(enemyRegistryId, out enemy) && enemy != null)
        {
            if (!string.IsNullOrWhiteSpace(enemy.display_name))
            {
                if (!enemy.display_name.Contains("_BODY_NAME") &&
                    !enemy.display_name.Contains("EntityStates."))
                {
                    return enemy.display_name;
                }
            }
        }

        return DeathVizLabelFormatter.CleanEnemyType(enemyType);
    }

    /// <summary>
    /// Returns "" for sources that are not enemies. Otherwise it returns "Boss" when the type, the
    /// registry display name or the registry id contains a boss marker. Example: "ImpBossBody"
    /// normalizes to "IMPBOSSBODY", which contains IMPBOSS.
    /// </summary>
    public string ResolveEnemyCategoryLabel(string enemyType)
    {
        if (string.IsNullOrWhiteSpace(enemyType))
            return "";

        if (ShouldSkipEnemyType(enemyType))
            return "";

        if (enemyType.Equals("Environment", StringComparison.OrdinalIgnoreCase))
            return "";

        string enemyRegistryId = BuildEnemyRegistryId(enemyType);

        string displayName = "";
        string registryId = enemyRegistryId;

        EnemyRegistryEntry enemy;
        if (enemiesById.TryGetValue(enemyRegistryId, out enemy) && enemy != null)
        {
            displayName = enemy.display_name ?? "";
            registryId = enemy.enemy_registry_id ?? enemyRegistryId;
        }

        // Including the display name lets an edited registry name mark an enemy as a boss even
        // when its type alone would not.
        string combined = enemyType + " " + displayName + " " + registryId;
        return IsBossEnemyToken(combined) ? "Boss" : "Regular";
    }

    /// <summary>
    /// Uses no registry data. With an empty inflictor, only the weapon and body state can produce a
    /// name, and the aim state is tried only when the result is the "Unknown Attack" fallback. That
    /// fallback is returned as "".
    /// </summary>
    public static string ResolveCapturedAttackName(string weaponState, string bodyState, string aimState)
    {
        string best = InferAttackDisplayName(weaponState, bodyState, "", "unknown");

        if (best == "Unknown Attack" && IsMeaningfulAttackStateName(aimState))
        {
            best = FormatStateAttackName(aimState);
        }

        return best == "Unknown Attack" ? "" : best;
    }

    /// <summary>
    /// Tries four sources in order: a locked override, the exact attack id, a fuzzy registry match
    /// scoring at least 35, and finally inference from the event's own fields. Unlike
    /// ApplyAttackClassificationOverride, it leaves evt unchanged.
    /// </summary>
    public string ResolveAttackDisplayName(TelemetryEvent evt)
    {
        if (evt == null)
            return "";

        AttackRegistryEntry locked = FindBestLockedAttackClassificationOverride(evt);
        if (locked != null && !string.IsNullOrWhiteSpace(locked.display_name))
            return locked.display_name;

        string attackRegistryId = BuildAttackRegistryId(
            evt.attacker_type,
            evt.attacker_body_state,
            evt.attacker_weapon_state,
            evt.attacker_aim_state,
            evt.inflictor_name,
            evt.inflictor_has_projectile_controller,
            evt.hit_kind
        );

        AttackRegistryEntry attack;
        if (attacksById.TryGetValue(attackRegistryId, out attack) && attack != null)
        {
            if (!string.IsNullOrWhiteSpace(attack.display_name))
                return attack.display_name;
        }

        AttackRegistryEntry fuzzy = FindBestAttackDisplayMatch(evt);
        if (fuzzy != null && !string.IsNullOrWhiteSpace(fuzzy.display_name))
            return fuzzy.display_name;

        string inferred = InferAttackDisplayName(
            evt.attacker_weapon_state,
            evt.attacker_body_state,
            evt.inflictor_name,
            evt.hit_kind
        );

        return string.Equals(inferred, "Unknown Attack", StringComparison.OrdinalIgnoreCase)
            ? ""
            : inferred;
    }

    /// <summary>
    /// Does not filter on the locked flag or require an identity field. For the same attacker type
    /// it adds 40 for hit kind, 35 for inflictor, 25 for weapon state, 20 for body state, 5 for the
    /// projectile flag and up to 10 for observation count. Example: a hit-kind match alone scores
    /// 40 and is accepted, while a projectile-flag match with 100 observations scores only 15.
    /// </summary>
    private AttackRegistryEntry FindBestAttackDisplayMatch(TelemetryEvent evt)
    {
        if (evt == null)
            return null;

        AttackRegistryEntry best = null;
        float bestScore = 0f;

        foreach (AttackRegistryEntry attack in attacksById.Values)
        {
            if (attack == null)
                continue;

            if (!StringEqualsLoose(attack.enemy_type, evt.attacker_type))
                continue;

            float score = 0f;

            if (!string.IsNullOrWhiteSpace(evt.hit_kind) &&
                StringEqualsLoose(attack.hit_kind, evt.hit_kind))
            {
                score += 40f;
            }

            if (!string.IsNullOrWhiteSpace(evt.inflictor_name) &&
                StringEqualsLoose(
                    RemoveCloneSuffix(attack.inflictor_name),
                    RemoveCloneSuffix(evt.inflictor_name)))
            {
                score += 35f;
            }

            if (!string.IsNullOrWhiteSpace(evt.attacker_weapon_state) &&
                StringEqualsLoose(attack.weapon_state, evt.attacker_weapon_state))
            {
                score += 25f;
            }

            if (!string.IsNullOrWhiteSpace(evt.attacker_body_state) &&
                StringEqualsLoose(attack.body_state, evt.attacker_body_state))
            {
                score += 20f;
            }

            if (attack.inflictor_has_projectile_controller == evt.inflictor_has_projectile_controller)
                score += 5f;

            score += Math.Min(10f, attack.times_observed * 0.2f);

            if (score > bestScore)
            {
                best = attack;
                bestScore = score;
            }
        }

        return bestScore >= 35f ? best : null;
    }


    /// <summary>
    /// Adds each normalized token to every valid enemy in the death scene (killer, nearby enemies,
    /// candidates) and returns the number of new enemy-token pairs. Example: 2 new tokens and 3
    /// enemies give 6. Seen run and stage are updated, but sightings is not.
    /// </summary>
    public int Upsert2DSceneSuppressionObservation(
        RunTelemetry telemetry,
        IEnumerable<string> observedTokens,
        ManualLogSource logger)
    {
        // Without a death snapshot there are no scene enemies to attach tokens to.
        if (telemetry == null || telemetry.death == null || observedTokens == null)
            return 0;

        HashSet<string> cleanedTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (string raw in observedTokens)
        {
            string token = Normalize2DSceneSuppressionToken(raw);
            if (!string.IsNullOrWhiteSpace(token))
                cleanedTokens.Add(token);
        }

        // Tokens shorter than three characters or without letters or digits are dropped, so all of
        // them can be rejected.
        if (cleanedTokens.Count == 0)
            return 0;

        List<string> enemyTypes = CollectDeathSceneEnemyTypes(telemetry);
        if (enemyTypes.Count == 0)
            return 0;

        int added = 0;
        string runId = telemetry.run_id ?? "";
        int stage = telemetry.stage;

        foreach (string enemyType in enemyTypes)
        {
            if (ShouldSkipEnemyType(enemyType))
                continue;

            string enemyRegistryId = BuildEnemyRegistryId(enemyType);
            EnemyRegistryEntry enemy = GetOrCreateEnemy(enemyRegistryId, enemyType);

            if (string.IsNullOrEmpty(enemy.first_seen_run_id))
                enemy.first_seen_run_id = runId;

            enemy.last_seen_run_id = runId;

            if (enemy.first_seen_stage == 0)
                enemy.first_seen_stage = stage;

            enemy.last_seen_stage = stage;

            if (enemy.viz_2d_scene_suppression_tokens == null)
                enemy.viz_2d_scene_suppression_tokens = new List<string>();

            foreach (string token in cleanedTokens)
            {
                if (AddIfMissingIgnoreCase(enemy.viz_2d_scene_suppression_tokens, token))
                    added++;
            }
        }

        if (added > 0)
        {
            logger?.LogInfo(
                $"Registry learned 2D scene suppression tokens. added={added}, enemies={enemyTypes.Count}"
            );
        }

        return added;
    }

    /// <summary>
    /// Rebuilds importedRunIds from the runtime state file. If that file is missing, it first
    /// copies the dev backup copy without overwriting. A read error is logged and not rethrown,
    /// leaving the set with whatever lines were read before it.
    /// </summary>
    private void LoadImportedRunState(ManualLogSource logger)
    {
        importedRunIds.Clear();

        if (!File.Exists(ImportedRunsStatePath))
        {
            try
            {
                string devBackupFolder = DevBackupFolder;

                if (!string.IsNullOrWhiteSpace(devBackupFolder)
                    && Directory.Exists(devBackupFolder)
                    && File.Exists(DevBackupImportedRunsStatePath))
                {
                    Directory.CreateDirectory(RegistryFolder);
                    File.Copy(DevBackupImportedRunsStatePath, ImportedRunsStatePath, overwrite: false);

                    logger?.LogInfo(
                        "Registry import state bootstrap: copied registry_imported_runs.txt from dev backup to BepInEx/plugins/DeathViz/RoR2DB"
                    );
                }
            }
            catch (Exception ex)
            {
                logger?.LogWarning("Failed to bootstrap registry import state from dev backup: " + ex.Message);
            }
        }

        if (!File.Exists(ImportedRunsStatePath))
            return;

        try
        {
            string[] lines = File.ReadAllLines(ImportedRunsStatePath);

            for (int i = 0; i < lines.Length; i++)
            {
                // Lines are trimmed and blank lines are skipped, so hand-edited files with padding
                // still load.
                string runId = lines[i]?.Trim() ?? "";

                if (!string.IsNullOrWhiteSpace(runId))
                    importedRunIds.Add(runId);
            }
        }
        catch (Exception ex)
        {
            logger?.LogWarning("Failed to load registry import state: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes the ids in ordinal order, then overwrites the dev backup copy when that folder
    /// exists. Any IO error is only logged.
    /// </summary>
    private void SaveImportedRunState(ManualLogSource logger)
    {
        try
        {
            Directory.CreateDirectory(RegistryFolder);

            File.WriteAllLines(
                ImportedRunsStatePath,
                importedRunIds.OrderBy(id => id, StringComparer.Ordinal).ToArray()
            );

            string devBackupFolder = DevBackupFolder;

            if (!string.IsNullOrWhiteSpace(devBackupFolder) && Directory.Exists(devBackupFolder))
            {
                File.Copy(ImportedRunsStatePath, DevBackupImportedRunsStatePath, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            logger?.LogWarning("Failed to save registry import state: " + ex.Message);
        }
    }

    /// <summary>
    /// Falls back to the file name without its extension when run_id is missing or blank, so
    /// "run_x.json" gives "run_x". Returns false on any read or parse error.
    /// </summary>
    private bool TryReadRunIdFromRunJson(string filePath, out string runId)
    {
        runId = "";

        try
        {
            string json = File.ReadAllText(filePath);
            JObject root = JObject.Parse(json);

            runId = root["run_id"]?.ToString() ?? "";

            if (string.IsNullOrWhiteSpace(runId))
                runId = Path.GetFileNameWithoutExtension(filePath);

            return !string.IsNullOrWhiteSpace(runId);
        }
        catch
        {
            runId = "";
            return false;
        }
    }

    /// <summary>
    /// Scans only the top level of the telemetry folder, and parses each file twice: once for its
    /// id, once for the import. If ImportSingleRunJson throws partway through, the observations
    /// already applied stay in memory but the run id is not recorded.
    /// </summary>
    private void ImportExistingRunJsons(ManualLogSource logger)
    {
        if (!Directory.Exists(TelemetryFolder))
            return;

        string[] files = Directory.GetFiles(TelemetryFolder, "run_*.json");

        int imported = 0;
        int skipped = 0;

        for (int fileIndex = 0; fileIndex < files.Length; fileIndex++)
        {
            string file = files[fileIndex];

            try
            {
                string runId;

                if (!TryReadRunIdFromRunJson(file, out runId))
                {
                    logger?.LogWarning(
                        "Registry import skipped for " +
                        Path.GetFileName(file) +
                        ": could not read run_id."
                    );
                    continue;
                }

                if (importedRunIds.Contains(runId))
                {
                    skipped++;
                    continue;
                }

                ImportSingleRunJson(file);

                importedRunIds.Add(runId);
                imported++;
            }
            catch (Exception ex)
            {
                logger?.LogWarning(
                    "Registry import skipped for " +
                    Path.GetFileName(file) +
                    ": " +
                    ex.Message
                );
            }
        }

        logger?.LogInfo(
            $"Registry backfill complete. imported_run_jsons={imported}, skipped_already_imported={skipped}"
        );
    }

    /// <summary>
    /// Rebuilds each damage_taken event and passes it through UpsertAttackObservation, so the usual
    /// filters and overrides apply. It then records the killer by type only and each nearby enemy
    /// with its states. A run_id that is present but empty stays empty here.
    /// </summary>
    private void ImportSingleRunJson(string filePath)
    {
        string json = File.ReadAllText(filePath);
        JObject root = JObject.Parse(json);

        string runId = root["run_id"]?.ToString() ?? Path.GetFileNameWithoutExtension(filePath);
        // Value<int> throws on a stage that cannot be converted, which the caller logs as a
        // skipped file.
        int stage = root["stage"]?.Value<int>() ?? 0;

        JArray events = root["events"] as JArray;
        if (events != null)
        {
            for (int i = 0; i < events.Count; i++)
            {
                JObject evt = events[i] as JObject;
                if (evt == null)
                    continue;

                string type = evt["type"]?.ToString() ?? "";
                if (type != "damage_taken")
                    continue;

                UpsertAttackObservation(BuildTelemetryEventFromJson(evt), runId, stage);
            }
        }

        JObject death = root["death"] as JObject;
        if (death == null)
            return;

        // The killer carries no states here, so only a sighting and its seen run and stage are
        // recorded.
        JObject killer = death["killer"] as JObject;
        if (killer != null)
        {
            UpsertEnemyObservation(
                killer["type"]?.ToString() ?? "",
                "",
                "",
                "",
                "",
                runId,
                stage
            );
        }

        JArray nearby = death["nearby_enemies"] as JArray;
        if (nearby != null)
        {
            for (int i = 0; i < nearby.Count; i++)
            {
                JObject enemy = nearby[i] as JObject;
                if (enemy == null)
                    continue;

                UpsertEnemyObservation(
                    enemy["type"]?.ToString() ?? "",
                    enemy["body_state"]?.ToString() ?? "",
                    enemy["weapon_state"]?.ToString() ?? "",
                    enemy["aim_state"]?.ToString() ?? "",
                    enemy["state_summary"]?.ToString() ?? "",
                    runId,
                    stage
                );
            }
        }
    }
    private void EnsureRuntimeRegistryFiles(ManualLogSource logger)
    {
        EnsureRuntimeRegistryFile("enemy_registry.json", logger);
        EnsureRuntimeRegistryFile("attack_registry.json", logger);
    }

    /// <summary>
    /// Tries each source only when the runtime file is missing: first a copy from the dev backup,
    /// then the embedded resource "RoR2DB."+fileName, then an empty registry. The backup copy sits
    /// outside the try, so an IO error there reaches LoadAndImportExisting.
    /// </summary>
    private void EnsureRuntimeRegistryFile(string fileName, ManualLogSource logger)
    {
        string targetPath = Path.Combine(RegistryFolder, fileName);

        if (File.Exists(targetPath))
            return;

        Directory.CreateDirectory(RegistryFolder);

        string devBackupPath = Path.Combine(DevBackupFolder, fileName);

        if (File.Exists(devBackupPath))
        {
            File.Copy(devBackupPath, targetPath, overwrite: false);
            logger?.LogInfo($"Registry bootstrap: copied {fileName} from dev backup to BepInEx/plugins/DeathViz/RoR2DB.");
            return;
        }

        string embeddedName = "RoR2DB." + fileName;

        try
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            // GetManifestResourceStream returns null when no resource has exactly this name, which
            // leads to the empty-file fallback.
            using (Stream stream = assembly.GetManifestResourceStream(embeddedName))
            {
                if (stream != null)
                {
                    using (FileStream fileStream = File.Create(targetPath))
                    {
                        stream.CopyTo(fileStream);
                        logger?.LogInfo($"Registry bootstrap: extracted embedded {fileName} to BepInEx/plugins/DeathViz/RoR2DB.");
                        return;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger?.LogWarning($"Registry bootstrap: failed to extract embedded {fileName}: {ex.Message}");
        }

        // Final fallback: create an empty valid registry so runtime does not crash.
        string emptyJson = fileName == "enemy_registry.json"
            ? "{\n  \"enemies\": []\n}"
            : "{\n  \"attacks\": []\n}";

        // The root key matches the file kind, so the later load finds an empty list and does not
        // mark a failure.
        File.WriteAllText(targetPath, emptyJson);
        logger?.LogWarning($"Registry bootstrap: created empty {fileName} in BepInEx/plugins/DeathViz/RoR2DB.");
    }

    /// <summary>
    /// Copies only the fields the registry uses. A missing key becomes "", false or 0, and
    /// Value&lt;T&gt; throws on a value that cannot be converted.
    /// </summary>
    private TelemetryEvent BuildTelemetryEventFromJson(JObject evt)
    {
        return new TelemetryEvent
        {
            type = evt["type"]?.ToString() ?? "",
            attacker_type = evt["attacker_type"]?.ToString() ?? "",
            attacker_body_state = evt["attacker_body_state"]?.ToString() ?? "",
            attacker_weapon_state = evt["attacker_weapon_state"]?.ToString() ?? "",
            attacker_aim_state = evt["attacker_aim_state"]?.ToString() ?? "",
            attacker_state_summary = evt["attacker_state_summary"]?.ToString() ?? "",
            hit_kind = evt["hit_kind"]?.ToString() ?? "",
            inflictor_name = evt["inflictor_name"]?.ToString() ?? "",
            inflictor_has_projectile_controller = evt["inflictor_has_projectile_controller"]?.Value<bool>() ?? false,
            has_projectile_path_evidence = evt["has_projectile_path_evidence"]?.Value<bool>() ?? false,
            is_environmental = evt["is_environmental"]?.Value<bool>() ?? false,
            value = evt["value"]?.Value<float>() ?? 0f
        };
    }

    /// <summary>
    /// Clears the failure flag first. A missing file, or JSON with no enemies list, is not a
    /// failure. Entries with empty ids are dropped, later duplicates replace earlier ones, and a
    /// null element throws inside the loop and marks the load failed.
    /// </summary>
    private void LoadEnemyRegistry(ManualLogSource logger)
    {
        enemyRegistryLoadFailed = false;

        if (!File.Exists(EnemyRegistryPath))
            return;

        try
        {
            string json = File.ReadAllText(EnemyRegistryPath);
            EnemyRegistryFile file = JsonConvert.DeserializeObject<EnemyRegistryFile>(json);

            if (file == null || file.enemies == null)
                return;

            for (int i = 0; i < file.enemies.Count; i++)
            {
                EnemyRegistryEntry entry = file.enemies[i];

                if (!string.IsNullOrEmpty(entry.enemy_registry_id))
                    enemiesById[entry.enemy_registry_id] = entry;
            }
        }
        catch (Exception ex)
        {
            // If an exception occurs mid-file, any entries added before the failure stay loaded;
            // the file on disk is not overwritten by Save.
            enemyRegistryLoadFailed = true;
            logger.LogWarning("Failed to load enemy registry: " + ex.Message);
        }
    }

    /// <summary>
    /// Follows the same rules as LoadEnemyRegistry, for the attack file and attacksById.
    /// </summary>
    private void LoadAttackRegistry(ManualLogSource logger)
    {
        attackRegistryLoadFailed = false;

        if (!File.Exists(AttackRegistryPath))
            return;

        try
        {
            string json = File.ReadAllText(AttackRegistryPath);
            AttackRegistryFile file = JsonConvert.DeserializeObject<AttackRegistryFile>(json);

            if (file == null || file.attacks == null)
                return;

            for (int i = 0; i < file.attacks.Count; i++)
            {
                AttackRegistryEntry entry = file.attacks[i];

                if (!string.IsNullOrEmpty(entry.attack_registry_id))
                    attacksById[entry.attack_registry_id] = entry;
            }
        }
        catch (Exception ex)
        {
            attackRegistryLoadFailed = true;
            logger.LogWarning("Failed to load attack registry: " + ex.Message);
        }
    }

    /// <summary>
    /// Types that slug to the same id share one entry: "Beetle Body" and "beetle_body" both map to
    /// "enemy:beetle_body". The entry keeps the spelling seen first.
    /// </summary>
    private EnemyRegistryEntry GetOrCreateEnemy(string enemyRegistryId, string enemyType)
    {
        EnemyRegistryEntry entry;

        if (!enemiesById.TryGetValue(enemyRegistryId, out entry))
        {
            entry = new EnemyRegistryEntry
            {
                enemy_registry_id = enemyRegistryId,
                enemy_type = enemyType ?? "",
                display_name = InferEnemyDisplayName(enemyType ?? "")
            };

            enemiesById[enemyRegistryId] = entry;
        }

        return entry;
    }

    /// <summary>
    /// Overwrites both backup files with the runtime copies. Copy errors are not caught here and
    /// propagate out of Save.
    /// </summary>
    private void MirrorRegistryToDevBackup(ManualLogSource logger)
    {
        string devBackupFolder = DevBackupFolder;

        if (string.IsNullOrWhiteSpace(devBackupFolder))
            return;

        if (!Directory.Exists(devBackupFolder))
        {
            logger?.LogInfo("Registry dev backup skipped. Folder not found: " + devBackupFolder);
            return;
        }

        File.Copy(
            EnemyRegistryPath,
            Path.Combine(devBackupFolder, "enemy_registry.json"),
            overwrite: true
        );

        File.Copy(
            AttackRegistryPath,
            Path.Combine(devBackupFolder, "attack_registry.json"),
            overwrite: true
        );
    }

    private static bool ShouldSkipEnemyType(string enemyType)
    {
        if (string.IsNullOrWhiteSpace(enemyType))
            return true;

        string cleaned = enemyType.Trim();

        return cleaned.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
            || cleaned.Equals("unknown", StringComparison.OrdinalIgnoreCase)
            || cleaned.Equals("Environment", StringComparison.OrdinalIgnoreCase)
            || cleaned.Equals("Void Fog", StringComparison.OrdinalIgnoreCase)
            || cleaned.Equals("Dead_Or_Environment", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks by substring after normalization. The named bosses are tested before the
    /// MINORCONSTRUCTONKILL exclusion, so that exclusion only blocks the HALCYONITE and generic
    /// BOSS matches. Example: "MinorConstructOnKillBody" returns false.
    /// </summary>
    private static bool IsBossEnemyToken(string value)
    {
        string token = NormalizeEnemyCategoryToken(value);
        if (string.IsNullOrWhiteSpace(token))
            return false;

        if (token.Contains("BEETLEQUEEN")) return true;
        if (token.Contains("CLAYBOSS")) return true;
        if (token.Contains("DUNESTRIDER")) return true;
        if (token.Contains("GRAVEKEEPER")) return true;
        if (token.Contains("GROVETENDER")) return true;
        if (token.Contains("IMPBOSS")) return true;
        if (token.Contains("IMPOVERLORD")) return true;
        if (token.Contains("MAGMAWORM")) return true;
        if (token.Contains("ELECTRICWORM")) return true;
        if (token.Contains("OVERLOADINGWORM")) return true;
        if (token.Contains("ROBOBALLBOSS")) return true;
        if (token.Contains("SOLUSCONTROLUNIT")) return true;
        if (token.Contains("VAGRANT")) return true;
        if (token.Contains("TITAN")) return true;
        if (token.Contains("GRANDPARENT")) return true;
        if (token.Contains("SCAVENGER")) return true;
        if (token.Contains("BROTHER")) return true;
        if (token.Contains("MITHRIX")) return true;
        if (token.Contains("VOIDRAIDCRAB")) return true;

        // Do not classify ordinary construct kills as bosses.
        if (token.Contains("MINORCONSTRUCTONKILL")) return false;

        if (token.Contains("HALCYONITE")) return true;

        if (token.Contains("BOSS")) return true;

        return false;
    }

    /// <summary>
    /// Upper-cases the text and removes underscores, hyphens, spaces, colons and dots, so
    /// "enemy:imp_boss" and "ImpBoss" both contain "IMPBOSS".
    /// </summary>
    private static string NormalizeEnemyCategoryToken(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        string token = value.ToUpperInvariant();
        token = token.Replace("_", "");
        token = token.Replace("-", "");
        token = token.Replace(" ", "");
        token = token.Replace(":", "");
        token = token.Replace(".", "");
        return token;
    }

    /// <summary>
    /// Example: "Lemurian Body" becomes "enemy:lemurian_body". A value with no ASCII letters or
    /// digits slugs to "enemy:" followed by an empty or "unknown" slug.
    /// </summary>
    private static string BuildEnemyRegistryId(string enemyType)
    {
        return "enemy:" + Slug(enemyType);
    }

    /// <summary>
    /// Fields are trimmed, blanks become "-", "(Clone)" is removed from the inflictor, and the
    /// parts are joined with "|" and slugged. Example: ("BeetleBody", "",
    /// "EntityStates.BeetleMonster.HeadbuttState", "", "", false, "melee") gives
    /// "attack:beetlebody_entitystates_beetlemonster_headbuttstate_noproj_melee". Because the
    /// separators and blank markers collapse, the id cannot be split back into fields, and
    /// case-only differences share one id.
    /// </summary>
    private static string BuildAttackRegistryId(
        string enemyType,
        string bodyState,
        string weaponState,
        string aimState,
        string inflictorName,
        bool hasProjectileController,
        string hitKind)
    {
        string raw = string.Join("|", new[]
        {
            CleanKey(enemyType),
            CleanKey(bodyState),
            CleanKey(weaponState),
            CleanKey(aimState),
            CleanKey(RemoveCloneSuffix(inflictorName)),
            hasProjectileController ? "proj" : "noproj",
            CleanKey(hitKind)
        });

        return "attack:" + Slug(raw);
    }

    /// <summary>
    /// Returns the type unchanged, so new enemies are named by their raw type.
    /// </summary>
    private static string InferEnemyDisplayName(string enemyType)
    {
        return enemyType ?? "";
    }

    /// <summary>
    /// Order of preference: a meaningful weapon or body state (both: the one sharing more tokens
    /// with the inflictor, weapon on ties), then a non-generic inflictor name, then a label for the
    /// normalized hit kind, else "Unknown Attack". Example: weapon "EntityStates.Foo.Leap", body
    /// "EntityStates.Foo.FireOrb" and inflictor "OrbProjectile(Clone)" give affinities 0 and 1, so
    /// "Fire Orb".
    /// </summary>
    private static string InferAttackDisplayName(
        string weaponState,
        string bodyState,
        string inflictorName,
        string hitKind)
    {
        bool weaponIsReal = IsMeaningfulAttackStateName(weaponState);
        bool bodyIsReal = IsMeaningfulAttackStateName(bodyState);

        if (weaponIsReal && bodyIsReal)
        {
            int weaponAffinity = GetAttackIdentityAffinity(weaponState, inflictorName);
            int bodyAffinity = GetAttackIdentityAffinity(bodyState, inflictorName);

            // Equal or unrelated affinity falls back to the weapon state.
            if (bodyAffinity > weaponAffinity)
                return FormatStateAttackName(bodyState);

            return FormatStateAttackName(weaponState);
        }

        if (weaponIsReal)
            return FormatStateAttackName(weaponState);

        if (bodyIsReal)
            return FormatStateAttackName(bodyState);

        // Inflictor is useful for projectiles, area effects, and pools, but
        // generic body-spawn/body-prefab names should not overwrite a more
        // descriptive hit-kind label such as DOT.
        if (!IsGenericBodyInflictorName(inflictorName) &&
            !string.IsNullOrWhiteSpace(inflictorName))
        {
            // Example: "FireballProjectile(Clone)" becomes "Fireball Projectile".
            return SplitCamel(RemoveCloneSuffix(inflictorName));
        }

        // These labels are the vague names that ShouldReplaceObservedAttackDisplayName later lets
        // a state name replace.
        string normalizedHitKind = DeathVizHitPolicy.NormalizeHitKind(hitKind);
        if (normalizedHitKind == "aoe_blast") return "AOE Blast";
        if (normalizedHitKind == "aoe_ground") return "Ground AOE";
        if (normalizedHitKind == "beam_or_cone") return "Beam / Cone";
        if (normalizedHitKind == "hitscan") return "Hitscan / Direct Ranged";
        if (normalizedHitKind == "persistent_area") return "Persistent Area";
        if (normalizedHitKind == "projectile") return "Projectile";
        if (normalizedHitKind == "melee") return "Melee";
        if (normalizedHitKind == "dot") return "DOT";
        if (normalizedHitKind == "environment") return "Environment";

        return "Unknown Attack";
    }

    /// <summary>
    /// Counts the distinct tokens the two names share; 0 when either is blank or shares nothing.
    /// </summary>
    private static int GetAttackIdentityAffinity(string candidateName, string inflictorName)
    {
        HashSet<string> candidateTokens = GetAttackIdentityTokens(candidateName);
        HashSet<string> inflictorTokens = GetAttackIdentityTokens(inflictorName);

        int score = 0;
        foreach (string token in candidateTokens)
        {
            if (inflictorTokens.Contains(token))
                score += 1;
        }

        return score;
    }

    /// <summary>
    /// Removes "(Clone)", splits camel case and separators, lower-cases the parts, and drops parts
    /// under three characters and generic words. "EntityStates.Foo.ChargeOrb" yields foo, charge
    /// and orb.
    /// </summary>
    private static HashSet<string> GetAttackIdentityTokens(string value)
    {
        HashSet<string> tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(value))
            return tokens;

        string clean = RemoveCloneSuffix(value);
        string split = SplitCamel(clean);
        string[] parts = split.Split(new[] { ' ', '.', '_', '-', '/', ':', '+' }, StringSplitOptions.RemoveEmptyEntries);

        for (int i = 0; i < parts.Length; i++)
        {
            string token = parts[i].Trim().ToLowerInvariant();
            if (token.Length < 3)
                continue;

            if (IsIgnoredAttackIdentityToken(token))
                continue;

            tokens.Add(token);
        }

        return tokens;
    }

    private static bool IsIgnoredAttackIdentityToken(string token)
    {
        switch (token)
        {
            case "entity":
            case "entities":
            case "entitystates":
            case "state":
            case "states":
            case "monster":
            case "weapon":
            case "body":
            case "projectile":
            case "clone":
            case "prefab":
            case "attack":
                return true;
        }

        return false;
    }

    /// <summary>
    /// Judges only the part after the last dot, lower-cased. Idle, movement, hurt, stun, frozen,
    /// spawn and death states do not name an attack, so "EntityStates.Foo.SpawnState" returns
    /// false.
    /// </summary>
    private static bool IsMeaningfulAttackStateName(string stateName)
    {
        if (string.IsNullOrWhiteSpace(stateName))
            return false;

        string leaf = LeafName(stateName).Trim();

        if (string.IsNullOrWhiteSpace(leaf))
            return false;

        string lower = leaf.ToLowerInvariant();

        switch (lower)
        {
            case "idle":
            case "genericcharactermain":
            case "flystate":
            case "hurtstate":
            case "hurtstateflyer":
            case "stunstate":
            case "frozenstate":
            case "uninitialized":
            case "genericcharacterdeath":
                return false;
        }

        if (lower.EndsWith("spawnstate"))
            return false;

        if (lower == "spawnstate")
            return false;

        if (lower == "deathstate" || lower.EndsWith(".deathstate"))
        {
            return false;
        }


        return true;
    }

    /// <summary>
    /// Example: "EntityStates.Foo.FireOrbState" keeps "FireOrbState", loses the suffix and becomes
    /// "Fire Orb". A leaf of exactly "State" is kept whole.
    /// </summary>
    private static string FormatStateAttackName(string stateName)
    {
        if (string.IsNullOrWhiteSpace(stateName))
            return "";

        string leaf = LeafName(stateName).Trim();

        if (leaf.EndsWith("State", StringComparison.OrdinalIgnoreCase) &&
            leaf.Length > "State".Length)
        {
            leaf = leaf.Substring(0, leaf.Length - "State".Length);
        }

        return SplitCamel(leaf);
    }

    /// <summary>
    /// True for inflictor names that end in "body" or "bodyprefab" once "(Clone)" is removed, such
    /// as "LemurianBody(Clone)". "lemurianbodyprefab" needs the second check because it does not
    /// end in "body".
    /// </summary>
    private static bool IsGenericBodyInflictorName(string inflictorName)
    {
        if (string.IsNullOrWhiteSpace(inflictorName))
            return false;

        string clean = RemoveCloneSuffix(inflictorName).Trim();

        if (string.IsNullOrWhiteSpace(clean))
            return false;

        string lower = clean.ToLowerInvariant();

        if (lower == "body")
            return true;

        if (lower.EndsWith("body"))
            return true;

        if (lower.EndsWith("bodyprefab"))
            return true;

        return false;
    }

    /// <summary>
    /// Compares case-sensitively, ignores blank values, and expects a non-null list.
    /// </summary>
    private static void AddIfMissing(List<string> list, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        if (!list.Contains(value))
            list.Add(value);
    }

    /// <summary>
    /// Only unlocked entries with a blank or "observed" source are renamed. The new name is
    /// inferred from the current event and adopted only when ShouldReplaceObservedAttackDisplayName
    /// allows it.
    /// </summary>
    private static void RefreshObservedAttackDisplayNameIfBetter(
        AttackRegistryEntry attack,
        string weaponState,
        string bodyState,
        string inflictorName,
        string hitKind)
    {
        if (attack == null)
            return;

        // Respect manually/reviewed locked attack classifications.
        // This prevents observed-event backfill from overwriting them.
        if (attack.classification_locked)
            return;

        // Only auto-refine unlocked observed entries, not manual or explicitly reviewed ones.
        if (!string.IsNullOrWhiteSpace(attack.classification_source)
            && !attack.classification_source.Equals("observed", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        string betterName = InferAttackDisplayName(weaponState, bodyState, inflictorName, hitKind);

        if (string.IsNullOrWhiteSpace(betterName))
            return;

        // A first-observed label may be replaced later by a more specific one.
        if (ShouldReplaceObservedAttackDisplayName(attack.display_name, betterName, weaponState, bodyState, inflictorName))
        {
            attack.display_name = betterName;
        }
    }

    /// <summary>
    /// Checks in order: an empty current name is replaced, an equal name is kept, a
    /// body-prefab-like name is replaced, and a vague hit-kind label is replaced when the event has
    /// a meaningful state. Otherwise the new name must share strictly more tokens with the
    /// inflictor. Example: "Projectile" with weapon "EntityStates.Foo.FireOrb" becomes "Fire Orb".
    /// </summary>
    private static bool ShouldReplaceObservedAttackDisplayName(
        string currentName,
        string betterName,
        string weaponState,
        string bodyState,
        string inflictorName)
    {
        if (string.IsNullOrWhiteSpace(currentName))
            return true;

        if (string.Equals(currentName, betterName, StringComparison.OrdinalIgnoreCase))
            return false;

        // Always allow repair away from obviously generic body-spawn labels.
        if (IsGenericBodyInflictorDisplayName(currentName))
            return true;

        string currentLower = currentName.Trim().ToLowerInvariant();

        // Allow a later, more specific state label to replace vague fallback names.
        if (currentLower == "unknown attack" ||
            currentLower == "projectile" ||
            currentLower == "melee" ||
            currentLower == "dot" ||
            currentLower == "aoe blast" ||
            currentLower == "ground aoe" ||
            currentLower == "beam / cone" ||
            currentLower == "hitscan / direct ranged" ||
            currentLower == "persistent area")
        {
            if (IsMeaningfulAttackStateName(weaponState) || IsMeaningfulAttackStateName(bodyState))
                return true;
        }

        // Prefer the label that most strongly matches the projectile/inflictor identity.
        int currentAffinity = GetAttackIdentityAffinity(currentName, inflictorName);
        int betterAffinity = GetAttackIdentityAffinity(betterName, inflictorName);

        if (betterAffinity > currentAffinity)
            return true;

        return false;
    }

    /// <summary>
    /// Removes spaces, underscores and hyphens before the suffix test, so "Lemurian Body" counts as
    /// generic.
    /// </summary>
    private static bool IsGenericBodyInflictorDisplayName(string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
            return false;

        string lower = displayName
            .Replace(" ", "")
            .Replace("_", "")
            .Replace("-", "")
            .Trim()
            .ToLowerInvariant();

        return lower.EndsWith("body") || lower.EndsWith("bodyprefab");
    }


    /// <summary>
    /// Compares case-insensitively with a linear scan. Returns true only when the value was
    /// appended, which is what the caller counts.
    /// </summary>
    private static bool AddIfMissingIgnoreCase(List<string> list, string value)
    {
        if (list == null || string.IsNullOrWhiteSpace(value))
            return false;

        for (int i = 0; i < list.Count; i++)
        {
            if (string.Equals(list[i], value, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        list.Add(value);
        return true;
    }

    /// <summary>
    /// Removes "(Clone)", lower-cases the text and keeps only letters and digits, which may be
    /// non-ASCII here, unlike Slug. Example: "Fx_Smoke-Trail(Clone)" becomes "fxsmoketrail".
    /// </summary>
    private static string Normalize2DSceneSuppressionToken(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        string clean = RemoveCloneSuffix(value).ToLowerInvariant();
        char[] chars = new char[clean.Length];
        int count = 0;

        for (int i = 0; i < clean.Length; i++)
        {
            char c = clean[i];
            if (char.IsLetterOrDigit(c))
                chars[count++] = c;
        }

        string token = new string(chars, 0, count);

        // Avoid learning tiny tokens like "a", "fx", or "on".
        return token.Length >= 3 ? token : "";
    }

    /// <summary>
    /// Gathers the killer, nearby enemies and death candidates' attacker types, removes duplicates
    /// without regard to case (keeping the first spelling), drops non-enemy sources, and sorts.
    /// </summary>
    private static List<string> CollectDeathSceneEnemyTypes(RunTelemetry telemetry)
    {
        HashSet<string> enemyTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (telemetry == null || telemetry.death == null)
            return new List<string>();

        if (!string.IsNullOrWhiteSpace(telemetry.death.killer?.type))
            enemyTypes.Add(telemetry.death.killer.type);

        if (telemetry.death.nearby_enemies != null)
        {
            for (int i = 0; i < telemetry.death.nearby_enemies.Count; i++)
            {
                EnemySnapshot enemy = telemetry.death.nearby_enemies[i];
                if (!string.IsNullOrWhiteSpace(enemy?.type))
                    enemyTypes.Add(enemy.type);
            }
        }

        if (telemetry.death.candidates != null)
        {
            for (int i = 0; i < telemetry.death.candidates.Count; i++)
            {
                DeathCandidate candidate = telemetry.death.candidates[i];
                if (!string.IsNullOrWhiteSpace(candidate?.attacker_type))
                    enemyTypes.Add(candidate.attacker_type);
            }
        }

        return enemyTypes
            .Where(t => !ShouldSkipEnemyType(t))
            .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Removes every case-sensitive "(Clone)" occurrence, not only a trailing one, then trims. Null
    /// gives "".
    /// </summary>
    private static string RemoveCloneSuffix(string value)
    {
        if (string.IsNullOrEmpty(value))
            return "";

        return value.Replace("(Clone)", "").Trim();
    }

    /// <summary>
    /// A name ending in a dot, or containing none, is returned whole: "A.B." stays "A.B.".
    /// </summary>
    private static string LeafName(string fullName)
    {
        if (string.IsNullOrEmpty(fullName))
            return "";

        int idx = fullName.LastIndexOf('.');

        if (idx >= 0 && idx < fullName.Length - 1)
            return fullName.Substring(idx + 1);

        return fullName;
    }

    /// <summary>
    /// Blank fields become "-" so they still take a slot before slugging.
    /// </summary>
    private static string CleanKey(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
    }

    /// <summary>
    /// Keeps ASCII a-z and 0-9 after lower-casing. Every other character, non-ASCII letters
    /// included, becomes "_", runs collapse and edge underscores are trimmed. Blank input gives
    /// "unknown", but "!!!" gives "".
    /// </summary>
    private static string Slug(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "unknown";

        char[] chars = value.ToLowerInvariant().ToCharArray();

        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            bool ok =
                (c >= 'a' && c <= 'z') ||
                (c >= '0' && c <= '9');

            chars[i] = ok ? c : '_';
        }

        string raw = new string(chars);

        while (raw.Contains("__"))
            raw = raw.Replace("__", "_");

        return raw.Trim('_');
    }

    /// <summary>
    /// Turns "_" and "-" into spaces and puts a space before a capital that follows a non-space,
    /// non-capital character. Runs of capitals stay together: "FireOrb" gives "Fire Orb", while
    /// "AOEBlast" is unchanged.
    /// </summary>
    private static string SplitCamel(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        StringBuilder sb = new StringBuilder();
        char prev = '\0';

        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];

            if (c == '_' || c == '-')
            {
                sb.Append(' ');
                prev = c;
                continue;
            }

            if (i > 0 &&
                char.IsUpper(c) &&
                prev != '\0' &&
                !char.IsWhiteSpace(prev) &&
                !char.IsUpper(prev))
            {
                sb.Append(' ');
            }

            sb.Append(c);
            prev = c;
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Finds the damage event that best explains the death, takes the attacker's fields from it,
    /// falling back to the snapshot's killer and killing-blow fields, then tries in order a locked
    /// override, the exact attack id and a fuzzy match. When none applies, found stays unset and
    /// match_reason explains why.
    /// </summary>
    public DeathAttackRegistryMatch ResolveDeathAttack(RunTelemetry telemetry)
    {
        DeathAttackRegistryMatch result = new DeathAttackRegistryMatch();

        if (telemetry == null || telemetry.death == null)
        {
            result.match_reason = "No death snapshot available.";
            return result;
        }

        string killerId = telemetry.death.killer != null ? telemetry.death.killer.id : "";
        string killerType = telemetry.death.killer != null ? telemetry.death.killer.type : "";

        string hitKind = telemetry.death.killing_blow_hit_kind ?? "";
        string inflictorName = telemetry.death.killing_blow_inflictor_name ?? "";
        bool hasProjectile = telemetry.death.killing_blow_inflictor_has_projectile_controller;

        // Evidence comes from the damage event that best matches the killing blow.
        TelemetryEvent best = FindBestDeathEvidenceEvent(telemetry, killerId, killerType);

        string enemyType = best != null && !string.IsNullOrWhiteSpace(best.attacker_type)
            ? best.attacker_type
            : killerType;

        string bodyState = best?.attacker_body_state ?? "";
        string weaponState = best?.attacker_weapon_state ?? "";
        string aimState = best?.attacker_aim_state ?? "";
        string stateSummary = best?.attacker_state_summary ?? "";

        string effectiveInflictor = !string.IsNullOrWhiteSpace(best?.inflictor_name)
            ? best.inflictor_name
            : inflictorName;

        // Whenever an evidence event exists, its projectile flag is used even when it is false.
        bool effectiveHasProjectile = best != null
            ? best.inflictor_has_projectile_controller
            : hasProjectile;

        string effectiveHitKind = !string.IsNullOrWhiteSpace(best?.hit_kind)
            ? best.hit_kind
            : hitKind;

        if (ShouldSkipEnemyType(enemyType))
        {
            result.match_reason = "No valid enemy type for registry lookup.";
            return result;
        }

        if (best != null)
        {
            // Needs an evidence event, because states and the override filters come from it.
            AttackRegistryEntry locked = FindBestLockedAttackClassificationOverride(best);
            if (locked != null)
            {
                FillDeathAttackMatch(result, locked, "manual", "Locked registry classification override.");
                return result;
            }
        }

        // States are empty without an evidence event, so only entries recorded with blank states
        // can match exactly.
        string exactId = BuildAttackRegistryId(
            enemyType,
            bodyState,
            weaponState,
            aimState,
            effectiveInflictor,
            effectiveHasProjectile,
            effectiveHitKind
        );

        AttackRegistryEntry exact;
        if (attacksById.TryGetValue(exactId, out exact))
        {
            FillDeathAttackMatch(result, exact, "exact", "Exact registry id match from death evidence.");
            return result;
        }

        // Fuzzy fallback only.
        AttackRegistryEntry bestAttack = null;
        float bestScore = 0f;
        string bestReason = "";

        // Adds 45 for hit kind, 35 for inflictor, 25 for weapon state, 20 for body state, 15 for
        // state summary, 5 for the projectile flag, and 0.25 per observation up to 10, reached at
        // 40 observations. Aim state is not scored.
        foreach (AttackRegistryEntry attack in attacksById.Values)
        {
            if (attack == null)
                continue;

            if (!StringEqualsLoose(attack.enemy_type, enemyType))
                continue;

            float score = 0f;
            List<string> matched = new List<string>();

            if (!string.IsNullOrWhiteSpace(effectiveHitKind) &&
                StringEqualsLoose(attack.hit_kind, effectiveHitKind))
            {
                score += 45f;
                matched.Add("hit kind");
            }

            if (!string.IsNullOrWhiteSpace(effectiveInflictor) &&
                StringEqualsLoose(
                    RemoveCloneSuffix(attack.inflictor_name),
                    RemoveCloneSuffix(effectiveInflictor)))
            {
                score += 35f;
                matched.Add("inflictor");
            }

            if (!string.IsNullOrWhiteSpace(weaponState) &&
                StringEqualsLoose(attack.weapon_state, weaponState))
            {
                score += 25f;
                matched.Add("weapon state");
            }

            if (!string.IsNullOrWhiteSpace(bodyState) &&
                StringEqualsLoose(attack.body_state, bodyState))
            {
                score += 20f;
                matched.Add("body state");
            }

            if (!string.IsNullOrWhiteSpace(stateSummary) &&
                StringEqualsLoose(attack.state_summary, stateSummary))
            {
                score += 15f;
                matched.Add("state summary");
            }

            if (attack.inflictor_has_projectile_controller == effectiveHasProjectile)
            {
                score += 5f;
                matched.Add("projectile flag");
            }

            score += Math.Min(10f, attack.times_observed * 0.25f);

            if (score > bestScore)
            {
                bestAttack = attack;
                bestScore = score;
                bestReason = string.Join(", ", matched);
            }
        }

        if (bestAttack != null && bestScore >= 35f)
        {
            // Examples: hit kind plus projectile flag with 40 observations scores 60, "medium".
            // Hit kind, inflictor and weapon score at least 105, "high". Inflictor alone with no
            // observations scores 35, "low".
            string conf = bestScore >= 80f ? "high" : (bestScore >= 55f ? "medium" : "low");

            FillDeathAttackMatch(
                result,
                bestAttack,
                conf,
                $"Best fuzzy registry match. score={bestScore:0.0}; matched={bestReason}"
            );

            return result;
        }

        result.match_reason =
            "No registry match. enemy=" + enemyType +
            ", hit_kind=" + effectiveHitKind +
            ", inflictor=" + effectiveInflictor;

        return result;
    }

    /// <summary>
    /// Walks events from newest to oldest. It skips events after the death and stops at the first
    /// one older than the sliding window, so it relies on events being stored in time order. The
    /// attacker must match the killer's id or exact type, compared case-sensitively.
    /// </summary>
    private TelemetryEvent FindBestDeathEvidenceEvent(RunTelemetry telemetry, string killerId, string killerType)
    {
        if (telemetry == null || telemetry.events == null || telemetry.death == null)
            return null;

        float deathTime = telemetry.death.t;
        TelemetryEvent best = null;
        float bestScore = float.MinValue;

        for (int i = telemetry.events.Count - 1; i >= 0; i--)
        {
            TelemetryEvent evt = telemetry.events[i];

            if (evt == null)
                continue;

            if (evt.type != "damage_taken")
                continue;

            float age = deathTime - evt.t;

            if (age < 0f)
                continue;

            // Everything before this point is older still, so the scan can stop.
            if (age > TelemetryConstants.SlidingWindowSeconds)
                break;

            // Attacker ids may not line up between events and the death snapshot,
            // so a matching attacker type is accepted as well.
            bool attackerIdMatches =
                !string.IsNullOrWhiteSpace(killerId) &&
                evt.attacker_id == killerId;

            bool attackerTypeMatches =
                !string.IsNullOrWhiteSpace(killerType) &&
                evt.attacker_type == killerType;

            if (!attackerIdMatches && !attackerTypeMatches)
                continue;

            float score = 0f;

            if (evt.is_killing_blow)
                score += 1000f;

            // The recency term falls as the event gets older.
            score += 100f - age;

            if (!string.IsNullOrWhiteSpace(evt.inflictor_name))
                score += 20f;

            if (!string.IsNullOrWhiteSpace(evt.attacker_weapon_state))
                score += 15f;

            if (!string.IsNullOrWhiteSpace(evt.attacker_body_state))
                score += 10f;

            // Example: a killing blow 2s before death with no names scores 1098, beating a
            // non-killing hit 0.5s before with all three names, which scores 144.5.
            if (score > bestScore)
            {
                best = evt;
                bestScore = score;
            }
        }

        return best;
    }

    /// <summary>
    /// Copies the registry entry's stored fields, not the event's, plus the given confidence and
    /// reason.
    /// </summary>
    private void FillDeathAttackMatch(DeathAttackRegistryMatch result, AttackRegistryEntry attack, string confidence, string reason)
    {
        result.found = true;
        result.attack_registry_id = attack.attack_registry_id;
        result.enemy_registry_id = attack.enemy_registry_id;
        result.enemy_type = attack.enemy_type;
        result.display_name = attack.display_name;
        result.hit_kind = attack.hit_kind;
        result.inflictor_name = attack.inflictor_name;
        result.inflictor_has_projectile_controller = attack.inflictor_has_projectile_controller;
        result.body_state = attack.body_state;
        result.weapon_state = attack.weapon_state;
        result.aim_state = attack.aim_state;
        result.state_summary = attack.state_summary;
        result.times_observed = attack.times_observed;
        result.max_damage = attack.max_damage;
        result.confidence = confidence;
        result.match_reason = reason;
    }

    /// <summary>
    /// Treats null as "" and ignores case, so a null field equals an empty one.
    /// </summary>
    private static bool StringEqualsLoose(string a, string b)
    {
        return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
    }
}
