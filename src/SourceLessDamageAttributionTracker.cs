/*
 * Attributes damage events that carry no attacker, inflictor, environmental or damage-over-time
 * tag to a single nearby hostile that seems to be acting. Hits on one victim are grouped into a
 * sequence keyed by the victim's instance ID while they keep the same damage flags and proc
 * coefficient and arrive within a maximum gap. Each hit searches the hostile context cache for
 * exactly one eligible candidate. Once the same candidate has been found on enough consecutive
 * hits, the sequence resolves and every buffered hit, earlier ones included, is rewritten in place
 * with that attacker's id, position and the states that stayed constant. After that, later hits in
 * the sequence are rewritten at once without a new search.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using DeathViz;

/// <summary>
/// All state lives in the sequences map. Calls are expected in time order, since a time earlier
/// than a sequence's last hit starts a new sequence.
/// </summary>
public sealed class SourceLessDamageAttributionTracker
{
    /// <summary>
    /// Keyed by the victim GameObject's instance ID, with at most one open sequence per victim. An
    /// entry is replaced when a hit does not continue it and is otherwise removed only by Reset.
    /// </summary>
    private readonly Dictionary<int, DamageSequence> sequences = new Dictionary<int, DamageSequence>();

    public void Reset()
    {
        sequences.Clear();
    }

    /// <summary>
    /// Returns true when the event has been rewritten with an inferred attacker, and false when it
    /// is ineligible or its sequence is still unresolved. An eligible hit that returns false stays
    /// buffered, and a later call may still rewrite it.
    /// </summary>
    public bool ApplyToDamageEvent(
        TelemetryEvent damageEvent,
        DamageInfo damageInfo,
        CharacterBody victimBody,
        float now,
        HostileContextCache hostileContextCache)
    {
        if (!IsEligibleSourceLessDamage(damageEvent, damageInfo, victimBody))
        {
            return false;
        }

        int victimInstanceId = victimBody.gameObject.GetInstanceID();
        DamageSequence sequence;
        // A missing sequence, or a break in timing, flags or proc coefficient, starts a fresh
        // sequence with a new chain id. The map then drops the previous sequence and its buffered
        // hits.
        if (!sequences.TryGetValue(victimInstanceId, out sequence) || !IsContinuation(sequence, damageEvent, now))
        {
            sequence = new DamageSequence
            {
                victimInstanceId = victimInstanceId,
                damageFlags = damageEvent.damage_flags,
                procCoefficient = damageEvent.proc_coefficient
            };
            sequences[victimInstanceId] = sequence;
        }

        // This is set before the duplicate check, so a repeated delivery of the same event still
        // extends the time window.
        sequence.lastT = now;
        // An event object passed again (same reference) is not buffered twice. The call only
        // reports whether the sequence is already resolved.
        for (int index = 0; index < sequence.hits.Count; index++)
        {
            if (ReferenceEquals(sequence.hits[index].damageEvent, damageEvent))
            {
                return !string.IsNullOrEmpty(sequence.resolvedSourceId);
            }
        }

        PendingHit pendingHit = new PendingHit { damageEvent = damageEvent };
        sequence.hits.Add(pendingHit);

        // Once resolved, the source is fixed and no candidate search runs. The snapshot is
        // refreshed from the cache if the source is still there, and otherwise the last known
        // snapshot is reused.
        if (!string.IsNullOrEmpty(sequence.resolvedSourceId))
        {
            HostileContext cachedSource;
            if (hostileContextCache.TryGet(sequence.resolvedSourceId, out cachedSource) && cachedSource != null)
            {
                pendingHit.sourceSnapshot = BuildSourceSnapshot(sequence, cachedSource);
                sequence.lastSourceSnapshot = pendingHit.sourceSnapshot;
                // Any state that differs from earlier hits loses its stable value here, and the
                // next rewrite then clears it on all hits.
                ObserveStableStates(sequence, pendingHit.sourceSnapshot);
            }
            else
            {
                pendingHit.sourceSnapshot = sequence.lastSourceSnapshot;
            }

            // Every buffered hit is rewritten, not just the new one, because stable states and the
            // summary may have just changed for all of them.
            ApplyResolvedSequence(sequence);
            return true;
        }

        HostileContext candidate;
        // A hit with no unique candidate breaks the confirmation streak. Buffered hits stay
        // unresolved.
        if (!TryFindUniqueActiveSource(hostileContextCache, now, out candidate) || candidate == null)
        {
            sequence.candidateSourceId = "";
            sequence.candidateConfirmations = 0;
            return false;
        }

        pendingHit.sourceSnapshot = BuildSourceSnapshot(sequence, candidate);
        // With a required count of 2, hits that find A then A resolve on the second hit. Hits that
        // find A, B, A leave the count at 1.
        if (string.Equals(sequence.candidateSourceId, candidate.attacker_id, StringComparison.Ordinal))
        {
            sequence.candidateConfirmations++;
        }
        else
        {
            sequence.candidateSourceId = candidate.attacker_id;
            sequence.candidateConfirmations = 1;
        }

        if (sequence.candidateConfirmations < TelemetryConstants.SourceLessCandidateConfirmations)
        {
            return false;
        }

        // This is the first time stable states are observed. Hits before resolution recorded
        // snapshots but fed no states.
        sequence.resolvedSourceId = candidate.attacker_id;
        sequence.lastSourceSnapshot = pendingHit.sourceSnapshot;

        // Earlier hits whose snapshot is missing or names a different candidate get the resolving
        // snapshot. Each hit's states then feed the stability check in hit order.
        for (int index = 0; index < sequence.hits.Count; index++)
        {
            PendingHit hit = sequence.hits[index];
            if (hit.sourceSnapshot == null || !string.Equals(hit.sourceSnapshot.sourceId, sequence.resolvedSourceId, StringComparison.Ordinal))
            {
                hit.sourceSnapshot = sequence.lastSourceSnapshot;
            }

            ObserveStableStates(sequence, hit.sourceSnapshot);
        }

        ApplyResolvedSequence(sequence);
        return true;
    }

    /// <summary>
    /// Qualifying damage is positive and not rejected, has no attacker, inflictor, environmental
    /// flag or DoT index (a negative dot_index means none), and has hit_kind "unknown" in any case.
    /// </summary>
    private static bool IsEligibleSourceLessDamage(TelemetryEvent damageEvent, DamageInfo damageInfo, CharacterBody victimBody)
    {
        if (damageEvent == null || damageInfo == null || victimBody == null || damageInfo.rejected || damageEvent.value <= 0.0f)
        {
            return false;
        }

        if (damageEvent.has_attacker || damageEvent.has_inflictor || damageEvent.is_environmental || damageEvent.dot_index >= 0)
        {
            return false;
        }

        return string.Equals(damageEvent.hit_kind, "unknown", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The gap must lie within zero and the maximum gap. Proc coefficients within 0.001 of each
    /// other count as equal.
    /// </summary>
    private static bool IsContinuation(DamageSequence sequence, TelemetryEvent damageEvent, float now)
    {
        if (sequence == null || damageEvent == null)
        {
            return false;
        }

        float gap = now - sequence.lastT;
        return gap >= 0.0f
            && gap <= TelemetryConstants.SourceLessSequenceMaxGap
            && sequence.damageFlags == damageEvent.damage_flags
            && Mathf.Abs(sequence.procCoefficient - damageEvent.proc_coefficient) <= 0.001f;
    }

    /// <summary>
    /// Counts the contexts that pass each of two tests, and a second match sets that test's
    /// candidate to null. Example: two active contexts and one body-state context yield the
    /// body-state one. One of each with different attacker ids yields false.
    /// </summary>
    private static bool TryFindUniqueActiveSource(HostileContextCache hostileContextCache, float now, out HostileContext resolved)
    {
        resolved = null;
        if (hostileContextCache == null)
        {
            return false;
        }

        HostileContext activeCandidate = null;
        HostileContext persistentBodyStateCandidate = null;
        int activeCount = 0;
        int persistentBodyStateCount = 0;

        foreach (HostileContext context in hostileContextCache.Values)
        {
            if (IsEligibleActiveSource(context, now))
            {
                activeCount++;
                activeCandidate = activeCount == 1 ? context : null;
            }

            if (IsEligiblePersistentBodyStateSource(context, now))
            {
                persistentBodyStateCount++;
                persistentBodyStateCandidate = persistentBodyStateCount == 1 ? context : null;
            }
        }

        bool hasActiveCandidate = activeCount == 1 && activeCandidate != null;
        bool hasPersistentBodyStateCandidate = persistentBodyStateCount == 1 && persistentBodyStateCandidate != null;

        if (hasActiveCandidate
            && hasPersistentBodyStateCandidate
            && !string.Equals(activeCandidate.attacker_id, persistentBodyStateCandidate.attacker_id, StringComparison.Ordinal))
        {
            return false;
        }

        // When both tests give a candidate they agree by now, so body-state evidence is preferred.
        // Otherwise the single active candidate is used, or null when there is none.
        resolved = hasPersistentBodyStateCandidate ? persistentBodyStateCandidate : activeCandidate;
        return resolved != null;
    }

    /// <summary>
    /// Besides being recent and near, the context must have had line of sight or seen the player
    /// within the targeting window, and at least one of its body, weapon or aim states must be an
    /// action state. A negative last time counts as never.
    /// </summary>
    private static bool IsEligibleActiveSource(HostileContext context, float now)
    {
        if (!IsEligibleRecentNearbySource(context, now))
            return false;
        float lastMechanicT = Mathf.Max(context.last_los_t, context.last_saw_player_t);
        float mechanicAge = now - lastMechanicT;
        if (lastMechanicT < 0.0f || mechanicAge < 0.0f || mechanicAge > TelemetryConstants.SourceLessCandidateTargetingWindow)
            return false;
        return IsActionState(context.last_body_state) || IsActionState(context.last_weapon_state) || IsActionState(context.last_aim_state);
    }

    /// <summary>
    /// This test has no targeting-window requirement, but the body state alone must be an action
    /// state.
    /// </summary>
    private static bool IsEligiblePersistentBodyStateSource(HostileContext context, float now)
    {
        return IsEligibleRecentNearbySource(context, now) && IsActionState(context.last_body_state);
    }

    /// <summary>
    /// Rejects null, blank or "unknown" attacker ids, samples older than the maximum age or stamped
    /// after now, and distances that are negative or beyond the maximum.
    /// </summary>
    private static bool IsEligibleRecentNearbySource(HostileContext context, float now)
    {
        if (context == null || string.IsNullOrWhiteSpace(context.attacker_id) || string.Equals(context.attacker_id, "unknown", StringComparison.OrdinalIgnoreCase))
            return false;
        float age = now - context.last_seen_t;
        if (age < 0.0f || age > TelemetryConstants.SourceLessCandidateSampleMaxAge)
            return false;
        return context.last_distance_to_player >= 0.0f && context.last_distance_to_player <= TelemetryConstants.SourceLessCandidateMaxDistance;
    }

    /// <summary>
    /// Any non-blank state outside the deny list counts as acting, unfamiliar ones included.
    /// Matching ignores case and surrounding spaces, so "EntityStates.Foo.Idle " ends with ".idle"
    /// and returns false.
    /// </summary>
    private static bool IsActionState(string stateName)
    {
        if (string.IsNullOrWhiteSpace(stateName))
            return false;
        string normalized = stateName.Trim().ToLowerInvariant();
        if (normalized == "entitystates.genericcharactermain"
            || normalized == "entitystates.idle"
            || normalized.EndsWith(".idle", StringComparison.Ordinal)
            || normalized == "entitystates.flystate"
            || normalized.EndsWith(".flystate", StringComparison.Ordinal)
            || normalized.Contains("hurtstate")
            || normalized.Contains("spawnstate")
            || normalized.Contains("deathstate")
            || normalized.Contains("frozenstate")
            || normalized.Contains("stunstate")
            || normalized.Contains("knockback"))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Every snapshot in a sequence shares the chain id as its evidence id. applicationT is the
    /// first buffered hit's time, and expiresT is one maximum gap after the latest hit. The
    /// position is copied into the evidence's existing sourcePos array.
    /// </summary>
    private static PreDamageAttributionEvidence BuildSourceSnapshot(DamageSequence sequence, HostileContext context)
    {
        PreDamageAttributionEvidence evidence = new PreDamageAttributionEvidence
        {
            evidenceId = sequence.chainId,
            evidenceKind = "state_sequence",
            victimInstanceId = sequence.victimInstanceId,
            sourceId = context.attacker_id,
            sourceType = context.attacker_type,
            hasSourcePosition = true,
            sourceBodyState = context.last_body_state,
            sourceWeaponState = context.last_weapon_state,
            sourceAimState = context.last_aim_state,
            sourceStateSummary = context.last_state_summary,
            applicationT = sequence.hits.Count > 0 ? sequence.hits[0].damageEvent.t : sequence.lastT,
            expiresT = sequence.lastT + TelemetryConstants.SourceLessSequenceMaxGap
        };
        evidence.sourcePos[0] = context.last_pos[0];
        evidence.sourcePos[1] = context.last_pos[1];
        evidence.sourcePos[2] = context.last_pos[2];
        return evidence;
    }

    private static void ObserveStableStates(DamageSequence sequence, PreDamageAttributionEvidence snapshot)
    {
        if (sequence == null || snapshot == null)
        {
            return;
        }

        ObserveStableState(snapshot.sourceBodyState, ref sequence.bodyObserved, ref sequence.bodyStable, ref sequence.stableBodyState);
        ObserveStableState(snapshot.sourceWeaponState, ref sequence.weaponObserved, ref sequence.weaponStable, ref sequence.stableWeaponState);
        ObserveStableState(snapshot.sourceAimState, ref sequence.aimObserved, ref sequence.aimStable, ref sequence.stableAimState);
    }

    /// <summary>
    /// The first call records the state, with null stored as empty. From then on, any different
    /// value clears the flag and blanks the stable value for the rest of the sequence, and it never
    /// recovers. Example: body states A, A, B end as "", while A, A, A stay A.
    /// </summary>
    private static void ObserveStableState(string state, ref bool observed, ref bool stable, ref string stableState)
    {
        string normalized = state ?? "";
        if (!observed)
        {
            observed = true;
            stableState = normalized;
            return;
        }

        if (!stable)
        {
            return;
        }

        if (!string.Equals(stableState, normalized, StringComparison.Ordinal))
        {
            stable = false;
            stableState = "";
        }
    }

    /// <summary>
    /// Repeated calls overwrite the same fields on every buffered hit, and the source marker is not
    /// duplicated. Hits with no snapshot of their own and no sequence snapshot are skipped.
    /// </summary>
    private static void ApplyResolvedSequence(DamageSequence sequence)
    {
        if (sequence == null || string.IsNullOrEmpty(sequence.resolvedSourceId))
        {
            return;
        }

        string stateSummary = BuildStateSummary(sequence.stableBodyState, sequence.stableWeaponState, sequence.stableAimState);
        for (int index = 0; index < sequence.hits.Count; index++)
        {
            PendingHit hit = sequence.hits[index];
            PreDamageAttributionEvidence source = hit.sourceSnapshot ?? sequence.lastSourceSnapshot;
            if (source == null)
            {
                continue;
            }

            TelemetryEvent damageEvent = hit.damageEvent;
            damageEvent.attacker_id = source.sourceId;
            damageEvent.attacker_type = !string.IsNullOrWhiteSpace(source.sourceType) ? source.sourceType : "Unknown";
            damageEvent.has_attacker = true;
            damageEvent.is_environmental = false;

            if (source.hasSourcePosition)
            {
                damageEvent.has_attacker_position = true;
                damageEvent.attacker_pos[0] = source.sourcePos[0];
                damageEvent.attacker_pos[1] = source.sourcePos[1];
                damageEvent.attacker_pos[2] = source.sourcePos[2];
                // Distances are filled only when the victim position is known. The vertical value
                // is attacker minus victim, so a positive value means the attacker is above.
                if (damageEvent.has_victim_position)
                {
                    Vector3 attackerPosition = new Vector3(source.sourcePos[0], source.sourcePos[1], source.sourcePos[2]);
                    Vector3 victimPosition = new Vector3(damageEvent.victim_pos[0], damageEvent.victim_pos[1], damageEvent.victim_pos[2]);
                    damageEvent.distance_to_player = Vector3.Distance(attackerPosition, victimPosition);
                    damageEvent.vertical_distance_to_player = attackerPosition.y - victimPosition.y;
                }
            }

            // These are the sequence's stable states, not the per-hit snapshot states, so all hits
            // report the same values, blank for any that changed.
            damageEvent.attacker_body_state = sequence.stableBodyState;
            damageEvent.attacker_weapon_state = sequence.stableWeaponState;
            damageEvent.attacker_aim_state = sequence.stableAimState;
            damageEvent.attacker_state_summary = stateSummary;
            damageEvent.hit_kind = "persistent_area";
            damageEvent.unknown_signature = "";
            damageEvent.attribution_method = "state_sequence_correlation";
            damageEvent.attribution_confidence = "correlated";
            damageEvent.attribution_inferred = true;
            damageEvent.attribution_chain_id = sequence.chainId;
            AppendEventSource(damageEvent, "state_sequence_correlation");
        }
    }

    /// <summary>
    /// Blank parts are left out. Body X, empty weapon and aim Z give "Body=X | Aim=Z", and all
    /// blank gives an empty string.
    /// </summary>
    private static string BuildStateSummary(string bodyState, string weaponState, string aimState)
    {
        List<string> pieces = new List<string>();
        if (!string.IsNullOrWhiteSpace(bodyState))
            pieces.Add("Body=" + bodyState);
        if (!string.IsNullOrWhiteSpace(weaponState))
            pieces.Add("Weapon=" + weaponState);
        if (!string.IsNullOrWhiteSpace(aimState))
            pieces.Add("Aim=" + aimState);
        return string.Join(" | ", pieces);
    }

    /// <summary>
    /// Uses a substring check, so a marker already present anywhere in source, even inside a longer
    /// token, is not appended again.
    /// </summary>
    private static void AppendEventSource(TelemetryEvent damageEvent, string sourceMarker)
    {
        if (string.IsNullOrWhiteSpace(damageEvent.source))
        {
            damageEvent.source = sourceMarker;
            return;
        }

        if (damageEvent.source.IndexOf(sourceMarker, StringComparison.Ordinal) >= 0)
        {
            return;
        }

        damageEvent.source = damageEvent.source + "+" + sourceMarker;
    }


    /// <summary>
    /// Holds the live event reference that gets rewritten, together with the snapshot chosen for
    /// it.
    /// </summary>
    private sealed class PendingHit
    {
        public TelemetryEvent damageEvent = new TelemetryEvent();
        public PreDamageAttributionEvidence sourceSnapshot;
    }

    /// <summary>
    /// One run of related hits on a victim. Each state triple records whether the state was seen,
    /// whether it stayed the same and its value while it did. lastT starts at -1 and is set on the
    /// first hit, and chainId is unique per sequence.
    /// </summary>
    private sealed class DamageSequence
    {
        public int victimInstanceId;
        public uint damageFlags;
        public float procCoefficient;
        public readonly List<PendingHit> hits = new List<PendingHit>();
        public PreDamageAttributionEvidence lastSourceSnapshot;
        public string candidateSourceId = "";
        public int candidateConfirmations;
        public string resolvedSourceId = "";
        public float lastT = -1.0f;
        public string chainId = "source-less-" + Guid.NewGuid().ToString("N");
        public bool bodyObserved;
        public bool bodyStable = true;
        public string stableBodyState = "";
        public bool weaponObserved;
        public bool weaponStable = true;
        public string stableWeaponState = "";
        public bool aimObserved;
        public bool aimStable = true;
        public string stableAimState = "";
    }

}
