/*
 * Links damage-over-time ticks on the local victim back to the application that started them, so
 * that each tick event carries the attacker's identity, position and entity states.
 * RegisterApplication creates or refreshes a chain for each victim, attacker and dot index, and
 * pushes a snapshot of it into the pre-damage ledger. ObserveDamageEvent remembers the latest
 * direct hit per victim and attacker, so that chains applied close in time adopt that hit's
 * attacker states and attack name. ApplyToDamageEvent stamps each tick, preferring ledger evidence
 * and otherwise using the local chain or a new fallback chain. Each public method except Reset
 * prunes stale entries with Cleanup after its own early-exit checks, using the caller's clock.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace DeathViz.Tracking;

public sealed class DotAttributionTracker
{
    /// <summary>
    /// Keyed by "victim|attacker|dotIndex" (BuildChainKey). An entry survives until the time passes
    /// expiresT plus DotChainExpiryGrace.
    /// </summary>
    private readonly Dictionary<string, DotChain> activeChains = new Dictionary<string, DotChain>();
    /// <summary>
    /// Keyed by "victim|attacker" (BuildDirectKey). It holds only the latest direct hit per pair,
    /// and entries are dropped once they are older than DotSourceDamageWindow.
    /// </summary>
    private readonly Dictionary<string, RecentDirectDamage> recentDirectDamage = new Dictionary<string, RecentDirectDamage>();

    /// <summary>
    /// Empties both tables. The ledger passed to the other methods is left untouched.
    /// </summary>
    public void Reset()
    {
        activeChains.Clear();
        recentDirectDamage.Clear();
    }

    /// <summary>
    /// Records a dot being applied to the local victim. The victim check accepts either the
    /// object's CharacterBody or the victim's own gameObject.
    /// </summary>
    public void RegisterApplication(
        InflictDotInfo dotInfo,
        CharacterBody localVictim,
        float now,
        RegistryService registryService,
        PreDamageAttributionLedger preDamageLedger)
    {
        if (localVictim == null || dotInfo.victimObject == null)
            return;

        var victimBody = dotInfo.victimObject.GetComponent<CharacterBody>();
        if (victimBody != localVictim && dotInfo.victimObject != localVictim.gameObject)
            return;

        var dotIndex = (int)dotInfo.dotIndex;
        // Negative indices and DotIndex.None are not real dots, so they are ignored.
        if (dotIndex < 0 || dotInfo.dotIndex == DotController.DotIndex.None)
            return;

        Cleanup(now);

        // The attacker id is the instance id of the resolved body, or "unknown".
        // ApplyToDamageEvent builds its key from damageEvent.attacker_id, so a tick only finds
        // this chain when that string matches.
        var attackerId = GetRuntimeObjectId(dotInfo.attackerObject);
        var victimInstanceId = localVictim.gameObject.GetInstanceID();
        var chainKey = BuildChainKey(victimInstanceId, attackerId, dotIndex);
        var duration = Mathf.Max(0f, dotInfo.duration);
        // A zero or negative duration uses the fallback lifetime instead. For example, duration 4
        // at now 10 gives an expiry of at least 14.
        var chainTtl = duration > 0f ? duration : TelemetryConstants.DotChainFallbackDuration;

        // An existing chain that is still live is reused, which keeps its chainId. Reapplying the
        // same dot therefore stays one chain, and only a chain that has gone stale past the grace
        // period is replaced.
        if (!activeChains.TryGetValue(chainKey, out var chain) || now > chain.expiresT + TelemetryConstants.DotChainExpiryGrace)
        {
            chain = new DotChain
            {
                victimInstanceId = victimInstanceId,
                attackerId = attackerId,
                dotIndex = dotIndex,
                dotType = dotInfo.dotIndex.ToString(),
                chainId = $"dot-{Guid.NewGuid():N}",
            };
        }

        chain.applicationT = now;
        chain.applicationDuration = duration;
        // Max keeps a short reapplication from cutting a chain short. With expiresT 20, a reapply
        // at 12 with duration 3 yields max(20, 15) = 20.
        chain.expiresT = Mathf.Max(chain.expiresT, now + chainTtl);
        chain.capturedFromApplication = true;
        // States are first read live from the attacker object, and the name is resolved from them.
        // A recent direct hit below can overwrite both.
        CaptureSourceStates(chain, dotInfo.attackerObject);
        chain.sourceAttackName = RegistryService.ResolveCapturedAttackName(
            chain.sourceWeaponState,
            chain.sourceBodyState,
            chain.sourceAimState);

        var directKey = BuildDirectKey(victimInstanceId, attackerId);
        // Abs allows a hit on either side of now, though after Cleanup only past hits within the
        // window remain.
        if (recentDirectDamage.TryGetValue(directKey, out var recentDirect) &&
            Mathf.Abs(now - recentDirect.observedT) <= TelemetryConstants.DotSourceDamageWindow)
        {
            CaptureSourceFromDirectDamage(chain, recentDirect.damageEvent, registryService);
        }

        activeChains[chainKey] = chain;
        // The ledger receives a fresh evidence snapshot each time the chain changes.
        preDamageLedger.UpsertDot(BuildLedgerEvidence(chain));
    }

    /// <summary>
    /// Fills the dot fields of a tick event. The victim is passed in rather than checked against
    /// the local player here.
    /// </summary>
    public void ApplyToDamageEvent(
        TelemetryEvent damageEvent,
        DamageInfo damageInfo,
        CharacterBody victimBody,
        float now,
        PreDamageAttributionLedger preDamageLedger)
    {
        if (damageEvent == null || victimBody == null)
            return;

        var dotIndex = (int)damageInfo.dotIndex;
        if (dotIndex < 0 || damageInfo.dotIndex == DotController.DotIndex.None)
            return;

        Cleanup(now);

        var victimInstanceId = victimBody.gameObject.GetInstanceID();
        // A null attacker id maps to "unknown", the same string GetRuntimeObjectId returns for a
        // null attacker, so the keys can line up.
        var attackerId = damageEvent.attacker_id ?? "unknown";
        var chainKey = BuildChainKey(victimInstanceId, attackerId, dotIndex);

        // Ledger evidence takes priority and also rewrites attacker identity and position. In that
        // case activeChains is neither read nor updated.
        if (preDamageLedger.TryResolveDot(victimInstanceId, dotIndex, attackerId, now, out var resolvedEvidence) && resolvedEvidence != null)
        {
            ApplyLedgerEvidenceToEvent(resolvedEvidence, damageEvent);
            return;
        }

        if (!activeChains.TryGetValue(chainKey, out var chain) || now > chain.expiresT + TelemetryConstants.DotChainExpiryGrace)
        {
            // No live chain exists, so one is built from the tick itself, with an id prefixed
            // "dot-fallback-".
            chain = CreateFallbackChain(damageEvent, victimInstanceId, attackerId, dotIndex, now);
        }
        else if (!chain.capturedFromApplication)
        {
            // Fallback chains slide their expiry forward on every tick, so they live as long as
            // ticks keep arriving. Chains from a real application keep the expiry that was set
            // there.
            chain.expiresT = now + TelemetryConstants.DotChainFallbackDuration;
        }

        activeChains[chainKey] = chain;
        // Only the dot_* fields are copied. Unlike the ledger path, attacker identity, position
        // and attribution fields stay as the caller set them.
        CopyChainToEvent(chain, damageEvent);
    }

    /// <summary>
    /// Remembers a direct (non-dot) hit and back-fills source states on matching chains applied
    /// within the window.
    /// </summary>
    public void ObserveDamageEvent(
        TelemetryEvent damageEvent,
        CharacterBody victimBody,
        float now,
        RegistryService registryService,
        PreDamageAttributionLedger preDamageLedger)
    {
        if (damageEvent == null || victimBody == null)
            return;

        // Either a dot index or hit_kind "dot" marks a tick. Ticks are skipped so that they never
        // count as the direct hit behind a dot.
        var isDot =
            damageEvent.dot_index >= 0 ||
            string.Equals(damageEvent.hit_kind, "dot", StringComparison.OrdinalIgnoreCase);
        if (isDot)
            return;

        Cleanup(now);

        var victimInstanceId = victimBody.gameObject.GetInstanceID();
        var attackerId = damageEvent.attacker_id ?? "unknown";
        var directKey = BuildDirectKey(victimInstanceId, attackerId);
        recentDirectDamage[directKey] = new RecentDirectDamage
        {
            damageEvent = damageEvent,
            observedT = now,
        };

        // Chains are mutated in place while only Values is enumerated, so the dictionary itself is
        // not modified during the loop. Fallback chains also match, because their applicationT is
        // the time of their first tick.
        foreach (var chain in activeChains.Values)
        {
            if (chain.victimInstanceId != victimInstanceId || chain.attackerId != attackerId)
                continue;
            if (Mathf.Abs(now - chain.applicationT) > TelemetryConstants.DotSourceDamageWindow)
                continue;

            CaptureSourceFromDirectDamage(chain, damageEvent, registryService);
            preDamageLedger.UpsertDot(BuildLedgerEvidence(chain));
        }
    }

    /// <summary>
    /// A fallback chain takes its states from the tick event. It has no source position and an
    /// empty sourceType.
    /// </summary>
    private static DotChain CreateFallbackChain(TelemetryEvent damageEvent, int victimInstanceId, string attackerId, int dotIndex, float now)
    {
        return new DotChain
        {
            victimInstanceId = victimInstanceId,
            attackerId = attackerId,
            dotIndex = dotIndex,
            dotType = damageEvent.dot_type ?? "",
            chainId = $"dot-fallback-{Guid.NewGuid():N}",
            applicationT = now,
            applicationDuration = 0f,
            expiresT = now + TelemetryConstants.DotChainFallbackDuration,
            capturedFromApplication = false,
            sourceBodyState = damageEvent.attacker_body_state ?? "",
            sourceWeaponState = damageEvent.attacker_weapon_state ?? "",
            sourceAimState = damageEvent.attacker_aim_state ?? "",
            sourceStateSummary = damageEvent.attacker_state_summary ?? "",
        };
    }

    /// <summary>
    /// Snapshots the attacker's type, position, facing and the states of its Body, Weapon and Aim
    /// machines.
    /// </summary>
    private static void CaptureSourceStates(DotChain chain, GameObject? attackerObject)
    {
        if (attackerObject == null)
            return;

        var sourceBody = ResolveSourceBody(attackerObject);
        // When a body is resolved (for example a projectile's owner), states and facing come from
        // the body's object rather than the projectile.
        var stateObject = sourceBody != null ? sourceBody.gameObject : attackerObject;
        chain.sourceType = sourceBody != null ? sourceBody.baseNameToken ?? "Unknown" : attackerObject.name ?? "Unknown";
        // A resolved body uses corePosition; otherwise the raw object's transform position is
        // used.
        var sourcePosition = sourceBody != null ? sourceBody.corePosition : stateObject.transform.position;
        var sourceForward = stateObject.transform.forward;
        chain.hasSourcePosition = true;
        chain.sourcePos[0] = sourcePosition.x;
        chain.sourcePos[1] = sourcePosition.y;
        chain.sourcePos[2] = sourcePosition.z;
        chain.sourceForward[0] = sourceForward.x;
        chain.sourceForward[1] = sourceForward.y;
        chain.sourceForward[2] = sourceForward.z;
        chain.sourceBodyState = GetStateTypeName(stateObject, "Body");
        chain.sourceWeaponState = GetStateTypeName(stateObject, "Weapon");
        chain.sourceAimState = GetStateTypeName(stateObject, "Aim");
        chain.sourceStateSummary = BuildStateSummary(chain.sourceBodyState, chain.sourceWeaponState, chain.sourceAimState);
    }

    /// <summary>
    /// Replaces the state strings and attack name with the direct hit's values. Position and
    /// sourceType are left unchanged.
    /// </summary>
    private static void CaptureSourceFromDirectDamage(DotChain chain, TelemetryEvent damageEvent, RegistryService registryService)
    {
        chain.sourceBodyState = damageEvent.attacker_body_state ?? "";
        chain.sourceWeaponState = damageEvent.attacker_weapon_state ?? "";
        chain.sourceAimState = damageEvent.attacker_aim_state ?? "";
        chain.sourceStateSummary = damageEvent.attacker_state_summary ?? "";
        // A non-blank name from the registry wins; otherwise the name is derived from the captured
        // state names.
        var resolvedName = registryService != null
            ? registryService.ResolveAttackDisplayName(damageEvent)
            : "";
        chain.sourceAttackName = !string.IsNullOrWhiteSpace(resolvedName)
            ? resolvedName
            : RegistryService.ResolveCapturedAttackName(
                chain.sourceWeaponState,
                chain.sourceBodyState,
                chain.sourceAimState);
    }

    /// <summary>
    /// Builds a ledger record from a chain. The chainId serves as both evidenceId and dotChainId,
    /// and the vectors are copied element by element.
    /// </summary>
    private static PreDamageAttributionEvidence BuildLedgerEvidence(DotChain chain)
    {
        var evidence = new PreDamageAttributionEvidence
        {
            evidenceId = chain.chainId,
            evidenceKind = "dot",
            victimInstanceId = chain.victimInstanceId,
            sourceId = chain.attackerId,
            sourceType = chain.sourceType,
            hasSourcePosition = chain.hasSourcePosition,
            sourceBodyState = chain.sourceBodyState,
            sourceWeaponState = chain.sourceWeaponState,
            sourceAimState = chain.sourceAimState,
            sourceStateSummary = chain.sourceStateSummary,
            dotIndex = chain.dotIndex,
            dotType = chain.dotType,
            dotChainId = chain.chainId,
            applicationT = chain.applicationT,
            applicationDuration = chain.applicationDuration,
            expiresT = chain.expiresT,
            sourceAttackName = chain.sourceAttackName,
        };
        evidence.sourcePos[0] = chain.sourcePos[0];
        evidence.sourcePos[1] = chain.sourcePos[1];
        evidence.sourcePos[2] = chain.sourcePos[2];
        evidence.sourceForward[0] = chain.sourceForward[0];
        evidence.sourceForward[1] = chain.sourceForward[1];
        evidence.sourceForward[2] = chain.sourceForward[2];
        return evidence;
    }

    /// <summary>
    /// Rewrites the event as a dot tick linked to its application. It sets the attacker fields,
    /// clears is_environmental and marks the attribution as not inferred.
    /// </summary>
    private static void ApplyLedgerEvidenceToEvent(PreDamageAttributionEvidence evidence, TelemetryEvent damageEvent)
    {
        damageEvent.attacker_id = evidence.sourceId;
        damageEvent.attacker_type = !string.IsNullOrWhiteSpace(evidence.sourceType) ? evidence.sourceType : "Unknown";
        damageEvent.has_attacker = true;
        damageEvent.is_environmental = false;

        if (evidence.hasSourcePosition)
        {
            damageEvent.has_attacker_position = true;
            damageEvent.attacker_pos[0] = evidence.sourcePos[0];
            damageEvent.attacker_pos[1] = evidence.sourcePos[1];
            damageEvent.attacker_pos[2] = evidence.sourcePos[2];
            damageEvent.attacker_forward[0] = evidence.sourceForward[0];
            damageEvent.attacker_forward[1] = evidence.sourceForward[1];
            damageEvent.attacker_forward[2] = evidence.sourceForward[2];

            // Distance is computed only when the victim position is known. The vertical distance
            // is positive when the source is above the victim.
            if (damageEvent.has_victim_position)
            {
                var attackerPosition = new Vector3(
                    evidence.sourcePos[0],
                    evidence.sourcePos[1],
                    evidence.sourcePos[2]);
                var victimPosition = new Vector3(
                    damageEvent.victim_pos[0],
                    damageEvent.victim_pos[1],
                    damageEvent.victim_pos[2]);
                damageEvent.distance_to_player = Vector3.Distance(attackerPosition, victimPosition);
                damageEvent.vertical_distance_to_player = attackerPosition.y - victimPosition.y;
            }
        }

        damageEvent.attacker_body_state = evidence.sourceBodyState;
        damageEvent.attacker_weapon_state = evidence.sourceWeaponState;
        damageEvent.attacker_aim_state = evidence.sourceAimState;
        damageEvent.attacker_state_summary = evidence.sourceStateSummary;
        damageEvent.dot_index = evidence.dotIndex;
        damageEvent.dot_type = evidence.dotType;
        damageEvent.dot_chain_id = evidence.dotChainId;
        damageEvent.dot_application_t = evidence.applicationT;
        damageEvent.dot_application_duration = evidence.applicationDuration;
        damageEvent.dot_source_attack_name = evidence.sourceAttackName;
        damageEvent.dot_source_body_state = evidence.sourceBodyState;
        damageEvent.dot_source_weapon_state = evidence.sourceWeaponState;
        damageEvent.dot_source_aim_state = evidence.sourceAimState;
        damageEvent.dot_source_state_summary = evidence.sourceStateSummary;
        damageEvent.hit_kind = "dot";
        damageEvent.unknown_signature = "";
        damageEvent.attribution_method = "dot_application";
        damageEvent.attribution_confidence = "linked";
        damageEvent.attribution_inferred = false;
        damageEvent.attribution_chain_id = evidence.dotChainId;
        AppendEventSource(damageEvent, "pre_damage_ledger:dot_application");
    }

    /// <summary>
    /// Adds a marker without duplicating it. "hook" becomes
    /// "hook+pre_damage_ledger:dot_application", and a second call leaves it unchanged.
    /// </summary>
    private static void AppendEventSource(TelemetryEvent damageEvent, string sourceMarker)
    {
        if (string.IsNullOrWhiteSpace(damageEvent.source))
        {
            damageEvent.source = sourceMarker;
        }
        else if (damageEvent.source.IndexOf(sourceMarker, StringComparison.Ordinal) < 0)
        {
            damageEvent.source += $"+{sourceMarker}";
        }
    }

    private static void CopyChainToEvent(DotChain chain, TelemetryEvent damageEvent)
    {
        damageEvent.dot_index = chain.dotIndex;
        damageEvent.dot_type = chain.dotType;
        damageEvent.dot_chain_id = chain.chainId;
        damageEvent.dot_application_t = chain.applicationT;
        damageEvent.dot_application_duration = chain.applicationDuration;
        damageEvent.dot_source_attack_name = chain.sourceAttackName;
        damageEvent.dot_source_body_state = chain.sourceBodyState;
        damageEvent.dot_source_weapon_state = chain.sourceWeaponState;
        damageEvent.dot_source_aim_state = chain.sourceAimState;
        damageEvent.dot_source_state_summary = chain.sourceStateSummary;
    }

    /// <summary>
    /// Keys are collected first and removed afterwards, because a Dictionary cannot be modified
    /// while it is being enumerated.
    /// </summary>
    private void Cleanup(float now)
    {
        var staleKeys = new List<string>();
        foreach (var pair in activeChains)
        {
            if (now > pair.Value.expiresT + TelemetryConstants.DotChainExpiryGrace)
            {
                staleKeys.Add(pair.Key);
            }
        }

        for (var i = 0; i < staleKeys.Count; i++)
            activeChains.Remove(staleKeys[i]);

        var staleDirectKeys = new List<string>();
        foreach (var pair in recentDirectDamage)
        {
            if (now - pair.Value.observedT > TelemetryConstants.DotSourceDamageWindow)
            {
                staleDirectKeys.Add(pair.Key);
            }
        }

        for (var i = 0; i < staleDirectKeys.Count; i++)
            recentDirectDamage.Remove(staleDirectKeys[i]);
    }

    /// <summary>
    /// Returns the instance id of the owning body when one resolves, so hits from a projectile and
    /// from its owner share an id.
    /// </summary>
    private static string GetRuntimeObjectId(GameObject? attackerObject)
    {
        if (attackerObject == null)
            return "unknown";

        var sourceBody = ResolveSourceBody(attackerObject);
        var runtimeObject = sourceBody != null ? sourceBody.gameObject : attackerObject;
        return runtimeObject.GetInstanceID().ToString();
    }

    /// <summary>
    /// Tries, in order: a body on the object, the master's body, the projectile owner's body
    /// (recursing, but skipping self-ownership), and finally a body on a parent.
    /// </summary>
    private static CharacterBody? ResolveSourceBody(GameObject sourceObject)
    {
        if (sourceObject == null)
            return null;

        var body = sourceObject.GetComponent<CharacterBody>();
        if (body != null)
            return body;

        var master = sourceObject.GetComponent<CharacterMaster>();
        if (master != null && master.GetBody() != null)
            return master.GetBody();

        var projectile = sourceObject.GetComponent<ProjectileController>();
        if (projectile != null && projectile.owner != null && projectile.owner != sourceObject)
            return ResolveSourceBody(projectile.owner);

        return sourceObject.GetComponentInParent<CharacterBody>();
    }

    /// <summary>
    /// For example, victim 123, attacker "456" and dot 2 give "123|456|2".
    /// </summary>
    private static string BuildChainKey(int victimInstanceId, string attackerId, int dotIndex)
    {
        return $"{victimInstanceId}|{attackerId}|{dotIndex}";
    }

    private static string BuildDirectKey(int victimInstanceId, string attackerId)
    {
        return $"{victimInstanceId}|{attackerId}";
    }

    /// <summary>
    /// Returns the full type name of the current state on the first machine whose customName
    /// matches and whose state is non-null, or "" when there is none.
    /// </summary>
    private static string GetStateTypeName(GameObject? stateObject, string machineName)
    {
        var stateMachines = stateObject.GetComponents<EntityStateMachine>();
        for (var i = 0; i < stateMachines.Length; i++)
        {
            var machine = stateMachines[i];
            if (machine == null || machine.customName != machineName || machine.state == null)
                continue;

            var type = machine.state.GetType();
            return type.FullName ?? type.Name ?? "";
        }

        return "";
    }

    /// <summary>
    /// For example, body "A", a blank weapon and aim "C" give "Body=A | Aim=C"; all blanks give "".
    /// </summary>
    private static string BuildStateSummary(string bodyState, string weaponState, string aimState)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(bodyState)) parts.Add($"Body={bodyState}");
        if (!string.IsNullOrWhiteSpace(weaponState)) parts.Add($"Weapon={weaponState}");
        if (!string.IsNullOrWhiteSpace(aimState)) parts.Add($"Aim={aimState}");
        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Mutable per-chain record shared between activeChains and the snapshots written to the
    /// ledger.
    /// </summary>
    private sealed class DotChain
    {
        public int victimInstanceId;
        public string attackerId = "";
        public int dotIndex = -1;
        public string dotType = "";
        public string chainId = "";
        /// <summary>
        /// -1 means the value was never set.
        /// </summary>
        public float applicationT = -1f;

        public float applicationDuration;

        public float expiresT = -1f;

        /// <summary>
        /// True only for chains created or refreshed by RegisterApplication. It controls whether
        /// ticks slide the expiry forward.
        /// </summary>
        public bool capturedFromApplication;

        public string sourceAttackName = "";
        public string sourceBodyState = "";
        public string sourceWeaponState = "";
        public string sourceAimState = "";
        public string sourceStateSummary = "";

        public string sourceType = "";

        public bool hasSourcePosition;

        public float[] sourcePos = new float[3];

        public float[] sourceForward = new float[3];
    }

    /// <summary>
    /// The latest direct hit for a victim and attacker pair, with the time it was seen.
    /// </summary>
    private sealed class RecentDirectDamage
    {
        public TelemetryEvent damageEvent = new();

        public float observedT = -1f;
    }
}
