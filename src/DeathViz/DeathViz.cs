/*
 * Keeps the per-run state that links a player's damage and death to its likely source.
 * TelemetrySession owns a cached player snapshot, a copied lethal damage event, per-attacker
 * hostile contexts built from damage and perception updates, and a ledger of damage-over-time
 * applications, and its Reset clears all of them together. Separately, a Harmony prefix records
 * every blast attack with a positive radius into a static cache just before it fires. When a later
 * non-DoT damage event is built, TryApplyToEvent can match it to one of those recent blasts and
 * fill in the blast origin, the radius and, if missing, the attacker. The blast cache is static,
 * so TelemetrySession.Reset leaves it alone and only BlastEvidenceCache.Clear empties it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using TMPro;
using UnityEngine.SceneManagement;
using System.Linq;
using Newtonsoft.Json;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine.UI;

namespace DeathViz
{
    /// <summary>
    /// Last known snapshot of the player's time, position, health and shield. HasValue separates a
    /// real capture from the reset defaults, where T is -1.
    /// </summary>
    public class CachedPlayerState
    {
        public bool HasValue { get; private set; } = false;
        public float T { get; private set; } = -1f;
        /// <summary>
        /// Get-only array that Capture and Reset write element by element, so a reference a caller
        /// holds to it stays valid across captures.
        /// </summary>
        public float[] Pos { get; } = new float[3];
        public float Hp { get; private set; } = 0f;
        public float Shield { get; private set; } = 0f;

        /// <summary>
        /// Overwrites every field in one call, so no field can be left over from an earlier
        /// capture.
        /// </summary>
        public void Capture(float t, float x, float y, float z, float hp, float shield)
        {
            HasValue = true;
            T = t;
            Pos[0] = x;
            Pos[1] = y;
            Pos[2] = z;
            Hp = hp;
            Shield = shield;
        }

        public void Reset()
        {
            HasValue = false;
            T = -1f;
            Pos[0] = 0f;
            Pos[1] = 0f;
            Pos[2] = 0f;
            Hp = 0f;
            Shield = 0f;
        }
    }

    /// <summary>
    /// Holds a copy of a damage event taken as possibly lethal, plus the player's health and shield
    /// at that moment, stamped with its capture time so the copy can later be checked for age.
    /// </summary>
    public class PendingLethalContext
    {
        public bool HasValue { get; private set; } = false;
        public float CapturedAt { get; private set; } = -1f;
        public TelemetryEvent DamageEvent { get; private set; } = null;
        public float[] PlayerPos { get; } = new float[3];
        public float PlayerHp { get; private set; } = 0f;
        public float PlayerShield { get; private set; } = 0f;

        /// <summary>
        /// damageEvent must be non-null and its victim_pos must have at least three elements, or
        /// the copy of the position throws.
        /// </summary>
        public void Capture(TelemetryEvent damageEvent, float capturedAt, float playerHp, float playerShield)
        {
            HasValue = true;
            CapturedAt = capturedAt;
            // Stores a separate event object, so later changes to the caller's event fields, such
            // as the attribution written by the blast cache, do not alter what is held here.
            DamageEvent = CloneTelemetryEvent(damageEvent);
            // The player's position comes from the event's victim position, not from
            // CachedPlayerState.
            PlayerPos[0] = damageEvent.victim_pos[0];
            PlayerPos[1] = damageEvent.victim_pos[1];
            PlayerPos[2] = damageEvent.victim_pos[2];
            PlayerHp = playerHp;
            PlayerShield = playerShield;
        }

        /// <summary>
        /// Example: with a capture at 10.0 and a limit of 0.5, a time of 10.4 gives an age of 0.4
        /// and returns true. A time of 9.9 gives a negative age and returns false, as does 10.6.
        /// </summary>
        public bool IsRecent(float now, float maxAgeSeconds)
        {
            if (!HasValue) return false;
            float age = now - CapturedAt;
            return age >= 0f && age <= maxAgeSeconds;
        }

        public void Reset()
        {
            HasValue = false;
            CapturedAt = -1f;
            DamageEvent = null;
            PlayerPos[0] = 0f;
            PlayerPos[1] = 0f;
            PlayerPos[2] = 0f;
            PlayerHp = 0f;
            PlayerShield = 0f;
        }

        /// <summary>
        /// Copies each scalar and string field through the initializer, then copies the five
        /// three-element arrays element by element into the clone's own arrays instead of assigning
        /// them. A field added to TelemetryEvent but not listed here drops out of the stored lethal
        /// copy.
        /// </summary>
        private static TelemetryEvent CloneTelemetryEvent(TelemetryEvent src)
        {
            var clone = new TelemetryEvent
            {
                t = src.t,
                type = src.type,
                value = src.value,
                canonical_event_id = src.canonical_event_id,
                authoritative = src.authoritative,
                synthetic = src.synthetic,
                source = src.source,
                evidence_role = src.evidence_role,
                attribution_method = src.attribution_method,
                attribution_confidence = src.attribution_confidence,
                attribution_inferred = src.attribution_inferred,
                attribution_chain_id = src.attribution_chain_id,
                attacker_id = src.attacker_id,
                attacker_type = src.attacker_type,
                is_killing_blow = src.is_killing_blow,
                hit_kind = src.hit_kind,
                dot_index = src.dot_index,
                dot_type = src.dot_type,
                dot_chain_id = src.dot_chain_id,
                dot_application_t = src.dot_application_t,
                dot_application_duration = src.dot_application_duration,
                dot_source_attack_name = src.dot_source_attack_name,
                dot_source_body_state = src.dot_source_body_state,
                dot_source_weapon_state = src.dot_source_weapon_state,
                dot_source_aim_state = src.dot_source_aim_state,
                dot_source_state_summary = src.dot_source_state_summary,
                has_blast_origin = src.has_blast_origin,
                has_blast_radius = src.has_blast_radius,
                blast_radius = src.blast_radius,
                has_persistent_area_center = src.has_persistent_area_center,
                has_persistent_area_radius = src.has_persistent_area_radius,
                persistent_area_radius = src.persistent_area_radius,
                persistent_area_measurement = src.persistent_area_measurement,
                distance_to_player = src.distance_to_player,
                inflictor_name = src.inflictor_name,
                inflictor_has_projectile_controller = src.inflictor_has_projectile_controller,
                has_projectile_path_evidence = src.has_projectile_path_evidence,
                has_victim_position = src.has_victim_position,
                has_attacker_position = src.has_attacker_position,
                has_inflictor_position = src.has_inflictor_position,
                has_attacker = src.has_attacker,
                has_inflictor = src.has_inflictor,
                inflictor_id = src.inflictor_id,
                inflictor_type = src.inflictor_type,
                attacker_body_state = src.attacker_body_state,
                attacker_weapon_state = src.attacker_weapon_state,
                attacker_aim_state = src.attacker_aim_state,
                attacker_state_summary = src.attacker_state_summary,
                vertical_distance_to_player = src.vertical_distance_to_player,
                damage_flags = src.damage_flags,
                damage_color_index = src.damage_color_index,
                proc_coefficient = src.proc_coefficient,
                is_environmental = src.is_environmental,
                unknown_signature = src.unknown_signature
            };
            clone.attacker_pos[0] = src.attacker_pos[0];
            clone.attacker_pos[1] = src.attacker_pos[1];
            clone.attacker_pos[2] = src.attacker_pos[2];
            clone.blast_origin[0] = src.blast_origin[0];
            clone.blast_origin[1] = src.blast_origin[1];
            clone.blast_origin[2] = src.blast_origin[2];
            clone.persistent_area_center[0] = src.persistent_area_center[0];
            clone.persistent_area_center[1] = src.persistent_area_center[1];
            clone.persistent_area_center[2] = src.persistent_area_center[2];
            clone.victim_pos[0] = src.victim_pos[0];
            clone.victim_pos[1] = src.victim_pos[1];
            clone.victim_pos[2] = src.victim_pos[2];
            clone.attacker_forward[0] = src.attacker_forward[0];
            clone.attacker_forward[1] = src.attacker_forward[1];
            clone.attacker_forward[2] = src.attacker_forward[2];
            return clone;
        }
    }

    /// <summary>
    /// Rolling record of one attacker, merged from damage events and perception updates. A time of
    /// -1 means that kind of evidence was never seen.
    /// </summary>
    public class HostileContext
    {
        public string attacker_id = "";
        public string attacker_type = "";
        public float[] last_pos = new float[] { 0f, 0f, 0f };
        public float last_seen_t = -1f;
        public float last_saw_player_t = -1f;
        public float last_los_t = -1f;
        public float last_damage_t = -1f;
        public float last_damage_value = 0f;
        public int damage_count = 0;
        public float last_distance_to_player = -1f;
        public string last_hit_kind = "unknown";
        public int last_dot_index = -1;
        public string last_dot_type = "";
        public string last_dot_chain_id = "";
        public float last_dot_application_t = -1f;
        public float last_dot_application_duration = 0f;
        public string last_dot_source_attack_name = "";
        public string last_dot_source_body_state = "";
        public string last_dot_source_weapon_state = "";
        public string last_dot_source_aim_state = "";
        public string last_dot_source_state_summary = "";
        public string last_inflictor_name = "";
        public string last_inflictor_id = "";
        public bool last_inflictor_has_projectile_controller = false;
        public string last_body_state = "";
        public string last_weapon_state = "";
        public string last_aim_state = "";
        public string last_state_summary = "";

        /// <summary>
        /// Latest of the four evidence times. Example: seen at 12, line of sight at 15, damage at
        /// 14 and saw-player at -1 gives 15. If all four are -1, the result is -1.
        /// </summary>
        public float MostRecentEvidenceTime
        {
            get
            {
                float t = last_seen_t;
                if (last_saw_player_t > t) t = last_saw_player_t;
                if (last_los_t > t) t = last_los_t;
                if (last_damage_t > t) t = last_damage_t;
                return t;
            }
        }

        /// <summary>
        /// Example: a latest evidence time of 50, a current time of 53 and a window of 5 give an
        /// age of 3, so the context is recent. A context with no evidence at all is never recent.
        /// </summary>
        public bool IsRecent(float now, float window)
        {
            float t = MostRecentEvidenceTime;
            if (t < 0f) return false;
            float age = now - t;
            return age >= 0f && age <= window;
        }
    }

    /// <summary>
    /// Hostile contexts keyed by attacker id string, one context per id.
    /// </summary>
    public class HostileContextCache
    {
        private readonly Dictionary<string, HostileContext> byAttackerId =
            new Dictionary<string, HostileContext>();

        public IEnumerable<HostileContext> Values => byAttackerId.Values;

        public void Reset()
        {
            byAttackerId.Clear();
        }

        /// <summary>
        /// Collects stale keys first and removes them after the loop, because removing from a
        /// Dictionary while enumerating it throws. Contexts that hold no timestamps at all are
        /// always removed.
        /// </summary>
        public void Cleanup(float now, float window)
        {
            var stale = new List<string>();
            foreach (var kv in byAttackerId)
            {
                if (!kv.Value.IsRecent(now, window))
                    stale.Add(kv.Key);
            }
            for (int i = 0; i < stale.Count; i++)
                byAttackerId.Remove(stale[i]);
        }

        /// <summary>
        /// Merges one damage event into its attacker's context. Null, environmental and
        /// unknown-attacker events are ignored. Each call raises damage_count, so the same event
        /// passed twice is counted twice.
        /// </summary>
        public void UpdateFromDamage(TelemetryEvent evt, float now)
        {
            if (evt == null || evt.is_environmental) return;
            if (IsUnknownAttacker(evt.attacker_id, evt.attacker_type)) return;

            var ctx = GetOrCreate(evt.attacker_id, evt.attacker_type);
            // A null type keeps the stored one instead of blanking it.
            ctx.attacker_type = evt.attacker_type ?? ctx.attacker_type;
            // Without an attacker position, the earlier position, last_seen_t and distance are
            // kept as they were.
            if (evt.has_attacker_position)
            {
                ctx.last_pos[0] = evt.attacker_pos[0];
                ctx.last_pos[1] = evt.attacker_pos[1];
                ctx.last_pos[2] = evt.attacker_pos[2];
                // The sighting is stamped with the caller's time, while the damage time below uses
                // the event's own time.
                ctx.last_seen_t = now;
                ctx.last_distance_to_player = evt.distance_to_player;
            }
            ctx.last_damage_t = evt.t;
            ctx.last_damage_value = evt.value;
            ctx.damage_count++;
            // All remaining hit, inflictor, DoT and state fields are replaced by the latest
            // event's values, with null strings turned into empty strings or "unknown", so nothing
            // from an older hit survives.
            ctx.last_hit_kind = evt.hit_kind ?? "unknown";
            ctx.last_inflictor_name = evt.inflictor_name ?? "";
            ctx.last_inflictor_id = evt.inflictor_id ?? "";
            ctx.last_inflictor_has_projectile_controller = evt.inflictor_has_projectile_controller;
            ctx.last_dot_index = evt.dot_index;
            ctx.last_dot_type = evt.dot_type ?? "";
            ctx.last_dot_chain_id = evt.dot_chain_id ?? "";
            ctx.last_dot_application_t = evt.dot_application_t;
            ctx.last_dot_application_duration = evt.dot_application_duration;
            ctx.last_dot_source_attack_name = evt.dot_source_attack_name ?? "";
            ctx.last_dot_source_body_state = evt.dot_source_body_state ?? "";
            ctx.last_dot_source_weapon_state = evt.dot_source_weapon_state ?? "";
            ctx.last_dot_source_aim_state = evt.dot_source_aim_state ?? "";
            ctx.last_dot_source_state_summary = evt.dot_source_state_summary ?? "";
            ctx.last_body_state = evt.attacker_body_state ?? "";
            ctx.last_weapon_state = evt.attacker_weapon_state ?? "";
            ctx.last_aim_state = evt.attacker_aim_state ?? "";
            ctx.last_state_summary = evt.attacker_state_summary ?? "";
        }

        /// <summary>
        /// Merges a sighting of a hostile: it always refreshes position, distance, states and
        /// last_seen_t. The line-of-sight and saw-player times only move forward when their flag is
        /// true, so they keep the last moment each was true. Unlike damage updates, no attacker
        /// type is filtered out here, and the damage fields are left untouched.
        /// </summary>
        public void UpdateFromPerception(
            string attackerId,
            string attackerType,
            float x, float y, float z,
            float distanceToPlayer,
            bool hasLineOfSight,
            bool sawPlayer,
            string bodyState,
            string weaponState,
            string aimState,
            string stateSummary,
            float now)
        {
            if (string.IsNullOrEmpty(attackerId)) return;

            var ctx = GetOrCreate(attackerId, attackerType);
            ctx.attacker_type = attackerType ?? ctx.attacker_type;
            ctx.last_pos[0] = x;
            ctx.last_pos[1] = y;
            ctx.last_pos[2] = z;
            ctx.last_seen_t = now;
            ctx.last_distance_to_player = distanceToPlayer;
            if (hasLineOfSight) ctx.last_los_t = now;
            if (sawPlayer) ctx.last_saw_player_t = now;
            ctx.last_body_state = bodyState ?? "";
            ctx.last_weapon_state = weaponState ?? "";
            ctx.last_aim_state = aimState ?? "";
            ctx.last_state_summary = stateSummary ?? "";
        }

        /// <summary>
        /// Blank or whitespace ids are rejected before the lookup, so the dictionary is never asked
        /// for them.
        /// </summary>
        public bool TryGet(string attackerId, out HostileContext context)
        {
            if (string.IsNullOrWhiteSpace(attackerId))
            {
                context = null;
                return false;
            }
            return byAttackerId.TryGetValue(attackerId, out context);
        }

        /// <summary>
        /// A new context gets "Unknown" as its type when none is given. An existing one is returned
        /// unchanged, and callers then apply the type themselves.
        /// </summary>
        private HostileContext GetOrCreate(string attackerId, string attackerType)
        {
            HostileContext ctx;
            if (!byAttackerId.TryGetValue(attackerId, out ctx))
            {
                ctx = new HostileContext
                {
                    attacker_id = attackerId,
                    attacker_type = attackerType ?? "Unknown"
                };
                byAttackerId[attackerId] = ctx;
            }
            return ctx;
        }

        /// <summary>
        /// An attacker counts as unknown if its id is blank or "unknown", or its type is
        /// Environment, Unknown or Unknown_Attacker. All of these comparisons ignore case.
        /// </summary>
        private static bool IsUnknownAttacker(string attackerId, string attackerType)
        {
            if (string.IsNullOrWhiteSpace(attackerId) ||
                string.Equals(attackerId, "unknown", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return string.Equals(attackerType, "Environment", StringComparison.OrdinalIgnoreCase)
                || string.Equals(attackerType, "Unknown", StringComparison.OrdinalIgnoreCase)
                || string.Equals(attackerType, "Unknown_Attacker", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// One recorded damage-over-time application on a victim: who applied it, the source's state at
    /// that time, and when it expires. The ledger matches it against later ticks.
    /// </summary>
    public sealed class PreDamageAttributionEvidence
    {
        public string evidenceId = "";
        public string evidenceKind = "";
        public int victimInstanceId = 0;
        public string sourceId = "";
        public string sourceType = "";
        public bool hasSourcePosition = false;
        public float[] sourcePos = new float[] { 0f, 0f, 0f };
        public float[] sourceForward = new float[] { 0f, 0f, 0f };
        public string sourceBodyState = "";
        public string sourceWeaponState = "";
        public string sourceAimState = "";
        public string sourceStateSummary = "";
        public int dotIndex = -1;
        public string dotType = "";
        public string dotChainId = "";
        public float applicationT = -1f;
        public float applicationDuration = 0f;
        public float expiresT = -1f;
        public string sourceAttackName = "";
    }

    /// <summary>
    /// Damage-over-time evidence keyed by evidenceId. Entries stay until they expire past the grace
    /// period or the ledger is reset.
    /// </summary>
    public sealed class PreDamageAttributionLedger
    {
        private readonly Dictionary<string, PreDamageAttributionEvidence> evidenceById = new Dictionary<string, PreDamageAttributionEvidence>();

        public void Reset()
        {
            evidenceById.Clear();
        }

        /// <summary>
        /// Stores only "dot" evidence that has an id and a known source. A repeated id replaces the
        /// earlier entry, so the latest application for that id wins.
        /// </summary>
        public void UpsertDot(PreDamageAttributionEvidence evidence)
        {
            if (evidence == null || !string.Equals(evidence.evidenceKind, "dot", StringComparison.Ordinal) ||
                string.IsNullOrEmpty(evidence.evidenceId) || IsUnknownSourceId(evidence.sourceId))
            {
                return;
            }

            evidenceById[evidence.evidenceId] = evidence;
        }

        /// <summary>
        /// Finds the application behind a DoT tick on a given victim and DoT index. If the reported
        /// source is known, the newest match from that source is returned. If it is unknown, the
        /// call only succeeds when exactly one candidate exists. resolved can be non-null even when
        /// false is returned.
        /// </summary>
        public bool TryResolveDot(int victimInstanceId, int dotIndex, string reportedSourceId, float now, out PreDamageAttributionEvidence resolved)
        {
            // Expired entries are dropped first, so the dictionary does not grow across a run.
            Cleanup(now);
            resolved = null;
            bool reportedKnown = !IsUnknownSourceId(reportedSourceId);
            int matches = 0;

            foreach (var evidence in evidenceById.Values)
            {
                if (!string.Equals(evidence.evidenceKind, "dot", StringComparison.Ordinal) ||
                    evidence.victimInstanceId != victimInstanceId ||
                    evidence.dotIndex != dotIndex ||
                    now > evidence.expiresT + TelemetryConstants.DotChainExpiryGrace)
                {
                    continue;
                }
                // A known reported source narrows the candidates to that source. Evidence from
                // other sources that applied the same DoT is then ignored.
                if (reportedKnown && !string.Equals(evidence.sourceId, reportedSourceId, StringComparison.Ordinal))
                {
                    continue;
                }
                matches++;
                // The newest application wins. Ties keep the first one found, because the
                // comparison is strict.
                if (resolved == null || evidence.applicationT > resolved.applicationT)
                {
                    resolved = evidence;
                }
            }

            if (reportedKnown)
            {
                return resolved != null;
            }

            // Example: sources A and B both hold matching evidence while the reported source is
            // unknown, so matches is 2 and the result is false. This avoids crediting either
            // source.
            return matches == 1 && resolved != null;
        }

        /// <summary>
        /// Removes entries whose expiry plus TelemetryConstants.DotChainExpiryGrace has passed,
        /// using the same test as the match loop.
        /// </summary>
        private void Cleanup(float now)
        {
            var stale = new List<string>();
            foreach (var kv in evidenceById)
            {
                if (now > kv.Value.expiresT + TelemetryConstants.DotChainExpiryGrace)
                {
                    stale.Add(kv.Key);
                }
            }
            for (int i = 0; i < stale.Count; i++)
            {
                evidenceById.Remove(stale[i]);
            }
        }

        /// <summary>
        /// Blank and "unknown" (in any case) ids both count as an unknown source.
        /// </summary>
        private static bool IsUnknownSourceId(string sourceId)
        {
            return string.IsNullOrWhiteSpace(sourceId) ||
                string.Equals(sourceId, "unknown", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Owns all mutable state for one run. Reset must be called to start a run, because the run id
    /// and stage are only assigned there.
    /// </summary>
    public class TelemetrySession
    {
        public RunTelemetry Telemetry { get; private set; } = new RunTelemetry();
        public float RunTimer { get; set; } = 0f;
        public float SampleTimer { get; set; } = 0f;

        public float LastHealth { get; set; } = -1f;
        public bool HadBody { get; set; } = false;
        public bool DeathSaved { get; set; } = false;
        public string LastDamageFingerprint { get; set; } = "";
        /// <summary>
        /// Starts far below any run time, while the index starts at -1 to mean no damage event has
        /// been recorded yet.
        /// </summary>
        public float LastDamageLoggedAt { get; set; } = -999f;
        public int LastDamageEventIndex { get; set; } = -1;
        public CachedPlayerState LastKnownPlayerState { get; } = new CachedPlayerState();
        public PendingLethalContext PendingLethalContext { get; } = new PendingLethalContext();
        public HostileContextCache HostileContextCache { get; } = new HostileContextCache();
        public PreDamageAttributionLedger PreDamageLedger { get; } = new PreDamageAttributionLedger();

        /// <summary>
        /// Replaces the telemetry object with a new one that has a fresh GUID run id and stage 1.
        /// Code still holding the old object keeps the old data. The get-only helper objects are
        /// reset in place, so references to them stay valid.
        /// </summary>
        public void Reset()
        {
            Telemetry = new RunTelemetry();
            Telemetry.run_id = Guid.NewGuid().ToString();
            Telemetry.stage = 1;

            RunTimer = 0f;
            SampleTimer = 0f;

            LastHealth = -1f;
            HadBody = false;
            DeathSaved = false;
            LastDamageFingerprint = "";
            LastDamageLoggedAt = -999f;
            LastDamageEventIndex = -1;
            LastKnownPlayerState.Reset();
            PendingLethalContext.Reset();
            HostileContextCache.Reset();
            PreDamageLedger.Reset();
        }
    }

    /// <summary>
    /// Harmony prefix on BlastAttack.Fire. It runs before each fire, so the blast is recorded
    /// before any damage it deals is processed.
    /// </summary>
    [HarmonyPatch(typeof(BlastAttack), nameof(BlastAttack.Fire))]
    public static class BlastAttackPatches
    {
        private static void Prefix(BlastAttack __instance)
        {
            BlastEvidenceCache.Record(__instance);
        }
    }

    /// <summary>
    /// Static list of recently fired blasts, shared by every session. Damage events look here to
    /// find the blast that hit the victim.
    /// </summary>
    public static class BlastEvidenceCache
    {
        /// <summary>
        /// Only blasts fired within this many seconds of a damage event can match it.
        /// </summary>
        private const float MaxEvidenceAgeSeconds = 0.35f;
        /// <summary>
        /// Extra distance allowed beyond a blast's radius when checking whether the victim was
        /// inside it.
        /// </summary>
        private const float MatchDistancePadding = 2.0f;
        /// <summary>
        /// If the two best candidates score closer than this and no owner id is available, the
        /// match is refused as ambiguous.
        /// </summary>
        private const float AmbiguousScoreMargin = 0.25f;
        /// <summary>
        /// The oldest entries are dropped once the list goes past this size.
        /// </summary>
        private const int MaxEntries = 128;

        private sealed class BlastEvidence
        {
            public float capturedRealtime;
            public Vector3 origin;
            public float radius;
            /// <summary>
            /// -1 cast to TeamIndex stands for an unknown team throughout this class.
            /// </summary>
            public TeamIndex teamIndex = unchecked((TeamIndex)(-1));
            public string attackerId = "";
            public string inflictorId = "";
            public string inflictorName = "";
            public string sourceId = "";
            public string sourceType = "";
            public bool hasSourcePosition = false;
            public Vector3 sourcePos;
            public Vector3 sourceForward;
            public string bodyState = "";
            public string weaponState = "";
            public string aimState = "";
            public string stateSummary = "";
        }

        private static readonly List<BlastEvidence> entries = new List<BlastEvidence>();

        public static void Clear()
        {
            entries.Clear();
        }

        /// <summary>
        /// Records a blast with a positive radius, timestamped with game time. The stored radius is
        /// at least 0.05. Old entries are pruned before the add, and the list is trimmed from the
        /// front past MaxEntries.
        /// </summary>
        public static void Record(BlastAttack blast)
        {
            if (blast == null || blast.radius <= 0f) return;

            float now = UnityEngine.Time.time;
            Prune(now);

            var evidence = new BlastEvidence
            {
                capturedRealtime = now,
                origin = blast.position,
                radius = Mathf.Max(0.05f, blast.radius),
                teamIndex = blast.teamIndex,
                attackerId = GetObjectId(blast.attacker),
                inflictorId = GetObjectId(blast.inflictor),
                inflictorName = blast.inflictor != null ? blast.inflictor.name ?? "" : ""
            };
            // The source snapshot uses the attacker, or the inflictor when no attacker is set.
            CaptureSourceSnapshot(evidence, blast.attacker != null ? blast.attacker : blast.inflictor);

            entries.Add(evidence);
            while (entries.Count > MaxEntries)
            {
                entries.RemoveAt(0);
            }
        }

        /// <summary>
        /// Tries to link a non-DoT damage event to a recent blast that covered the victim. On
        /// success it writes the blast origin and radius, sets hit_kind to aoe_blast and, if the
        /// event had no attacker, fills the attacker from the blast's source snapshot. It returns
        /// false for DoT events, for no candidate, for a candidate that contradicts the damage
        /// owner, and for an ambiguous choice.
        /// </summary>
        public static bool TryApplyToEvent(TelemetryEvent evt, DamageInfo damageInfo, CharacterBody victimBody)
        {
            if (evt == null || damageInfo == null || victimBody == null || evt.is_environmental)
            {
                return false;
            }

            Vector3 victimPos = victimBody.corePosition;
            string victimId = GetObjectId(victimBody.gameObject);
            TeamIndex victimTeam = victimBody.teamComponent != null ? victimBody.teamComponent.teamIndex : unchecked((TeamIndex)(-1));
            float now = UnityEngine.Time.time;
            // DoT ticks are never tied to blasts. This check runs before pruning, so a DoT call
            // leaves the list unchanged.
            if (DeathVizHitPolicy.NormalizeHitKind(evt.hit_kind) == "dot" ||
                evt.dot_index >= 0 || !string.IsNullOrWhiteSpace(evt.dot_type))
            {
                return false;
            }

            Prune(now);

            string damageAttackerId = GetObjectId(damageInfo.attacker);
            string damageInflictorId = GetObjectId(damageInfo.inflictor);
            // Explicit owner means the damage info names an attacker or inflictor object that can
            // be compared with the blast records.
            bool explicitOwner = !string.IsNullOrEmpty(damageAttackerId) || !string.IsNullOrEmpty(damageInflictorId);

            int bestIndex = -1;
            float bestScore = float.MaxValue;
            float secondScore = float.MaxValue;

            for (int i = 0; i < entries.Count; i++)
            {
                BlastEvidence entry = entries[i];
                float age = now - entry.capturedRealtime;
                // A small negative age is tolerated, so a blast stamped just after the damage time
                // can still match.
                if (age < -0.05f || age > MaxEvidenceAgeSeconds)
                {
                    continue;
                }

                float distance = Vector3.Distance(victimPos, entry.origin);
                // Example: with a radius of 6 the limit is 8, so a victim 7.5 away is kept and one
                // 8.1 away is skipped.
                if (distance > entry.radius + MatchDistancePadding)
                {
                    continue;
                }

                bool ownerMatch =
                    (!string.IsNullOrEmpty(damageAttackerId) && damageAttackerId == entry.attackerId) ||
                    (!string.IsNullOrEmpty(damageInflictorId) && damageInflictorId == entry.inflictorId);
                // True when the blast's source or attacker is the victim itself.
                bool reportedSourceMatch =
                    (!string.IsNullOrEmpty(entry.sourceId) && entry.sourceId == victimId) ||
                    (!string.IsNullOrEmpty(entry.attackerId) && entry.attackerId == victimId);
                bool teamMatch = entry.teamIndex != unchecked((TeamIndex)(-1)) &&
                                 victimTeam != unchecked((TeamIndex)(-1)) &&
                                 entry.teamIndex == victimTeam;

                // Without owner ids, blasts from the victim or from the victim's team are skipped
                // outright. With owner ids they stay in the comparison and rely on the penalties
                // below.
                if (!explicitOwner && (reportedSourceMatch || teamMatch))
                {
                    continue;
                }

                // Recent, close blasts score lower. Example: an age of 0.1 and a distance of 4
                // give 0.2 + 0.04 = 0.24. An owned blast whose owner does not match adds 5, making
                // 5.24, and an inflictor mismatch adds another 0.75.
                float score = age * 2.0f + distance * 0.01f;
                if ((!string.IsNullOrEmpty(entry.attackerId) || !string.IsNullOrEmpty(entry.inflictorId)) &&
                    !ownerMatch)
                {
                    score += 5.0f;
                }
                if (!string.IsNullOrEmpty(damageInflictorId))
                {
                    if (!damageInflictorId.Equals(entry.inflictorId, StringComparison.Ordinal))
                    {
                        score += 0.75f;
                    }
                }

                // Keeps the best and second-best scores so that how far apart they are can be
                // checked after the loop.
                if (score < bestScore)
                {
                    secondScore = bestScore;
                    bestScore = score;
                    bestIndex = i;
                }
                else if (score < secondScore)
                {
                    secondScore = score;
                }
            }

            if (bestIndex < 0)
            {
                return false;
            }

            BlastEvidence chosen = entries[bestIndex];
            bool ownerCanProveSource = !string.IsNullOrEmpty(damageAttackerId) || !string.IsNullOrEmpty(damageInflictorId);
            bool ownerMatchesChosen =
                (!string.IsNullOrEmpty(damageAttackerId) && damageAttackerId == chosen.attackerId) ||
                (!string.IsNullOrEmpty(damageInflictorId) && damageInflictorId == chosen.inflictorId);
            // When the damage names its owner but the best blast belongs to someone else, the call
            // fails instead of falling back to that blast.
            if (ownerCanProveSource && !ownerMatchesChosen)
            {
                return false;
            }
            // Example: best 0.24 and second 0.40 differ by 0.16, which is under 0.25, so the call
            // returns false. With a single candidate, secondScore stays at MaxValue and the check
            // passes.
            if (!ownerCanProveSource && secondScore < float.MaxValue && secondScore - bestScore < AmbiguousScoreMargin)
            {
                return false;
            }

            evt.has_blast_origin = true;
            evt.has_blast_radius = true;
            evt.blast_origin[0] = chosen.origin.x;
            evt.blast_origin[1] = chosen.origin.y;
            evt.blast_origin[2] = chosen.origin.z;
            evt.blast_radius = chosen.radius;
            bool changedSource = false;

            // An attacker already on the event is never replaced. Only events with no attacker
            // take the blast's source.
            if (!evt.has_attacker && !string.IsNullOrWhiteSpace(chosen.sourceId))
            {
                evt.attacker_id = chosen.sourceId;
                evt.attacker_type = !string.IsNullOrWhiteSpace(chosen.sourceType) ? chosen.sourceType : "Unknown";
                evt.has_attacker = true;
                evt.has_attacker_position = chosen.hasSourcePosition;
                evt.is_environmental = false;
                if (chosen.hasSourcePosition)
                {
                    evt.attacker_pos[0] = chosen.sourcePos.x;
                    evt.attacker_pos[1] = chosen.sourcePos.y;
                    evt.attacker_pos[2] = chosen.sourcePos.z;
                    evt.attacker_forward[0] = chosen.sourceForward.x;
                    evt.attacker_forward[1] = chosen.sourceForward.y;
                    evt.attacker_forward[2] = chosen.sourceForward.z;
                    evt.distance_to_player = Vector3.Distance(chosen.sourcePos, victimPos);
                    evt.vertical_distance_to_player = chosen.sourcePos.y - victimPos.y;
                }
                evt.attacker_body_state = chosen.bodyState;
                evt.attacker_weapon_state = chosen.weaponState;
                evt.attacker_aim_state = chosen.aimState;
                evt.attacker_state_summary = chosen.stateSummary;
                changedSource = true;
            }

            if (string.IsNullOrWhiteSpace(evt.inflictor_name))
            {
                evt.inflictor_name = chosen.inflictorName;
            }
            // The hit kind and the cleared signature apply to every accepted match, including ones
            // where the attacker was left as it was.
            evt.hit_kind = "aoe_blast";
            evt.unknown_signature = "";
            if (changedSource)
            {
                evt.attribution_method = "blast_fire_snapshot";
                evt.attribution_confidence = "linked";
                evt.attribution_inferred = false;
                // Prefers the inflictor id as the chain id and falls back to the source body id.
                evt.attribution_chain_id = !string.IsNullOrEmpty(chosen.inflictorId) ? chosen.inflictorId : chosen.sourceId;
            }
            AppendEventSource(evt, "blast_fire_snapshot");

            return true;
        }

        /// <summary>
        /// Fills the source fields from the body resolved from the given object. If no body is
        /// found, the source fields stay empty.
        /// </summary>
        private static void CaptureSourceSnapshot(BlastEvidence evidence, GameObject attackerObject)
        {
            if (evidence == null || attackerObject == null) return;

            CharacterBody body = ResolveBody(attackerObject);
            if (body == null) return;
            GameObject bodyObject = body.gameObject;

            evidence.sourceId = bodyObject.GetInstanceID().ToString();
            evidence.sourceType = body.baseNameToken ?? body.name ?? "Unknown";
            evidence.sourcePos = body.corePosition;
            evidence.sourceForward = bodyObject.transform.forward;
            evidence.hasSourcePosition = true;
            // The body's team is used only when the blast itself carried the unknown team value.
            if (evidence.teamIndex == unchecked((TeamIndex)(-1)) && body.teamComponent != null)
            {
                evidence.teamIndex = body.teamComponent.teamIndex;
            }
            evidence.bodyState = GetStateTypeName(bodyObject, "Body");
            evidence.weaponState = GetStateTypeName(bodyObject, "Weapon");
            evidence.aimState = GetStateTypeName(bodyObject, "Aim");
            evidence.stateSummary = BuildStateSummary(evidence.bodyState, evidence.weaponState, evidence.aimState);
        }

        /// <summary>
        /// Looks for a body in this order: a CharacterBody on the object, then a CharacterMaster's
        /// current body, then a projectile's owner (resolved recursively), then a CharacterBody on
        /// a parent. The owner != source test stops a projectile that owns itself from looping
        /// forever.
        /// </summary>
        private static CharacterBody ResolveBody(GameObject source)
        {
            if (source == null) return null;

            CharacterBody body = source.GetComponent<CharacterBody>();
            if (body != null) return body;

            CharacterMaster master = source.GetComponent<CharacterMaster>();
            if (master != null && master.GetBody() != null) return master.GetBody();

            ProjectileController projectile = source.GetComponent<ProjectileController>();
            if (projectile != null && projectile.owner != null && projectile.owner != source)
            {
                return ResolveBody(projectile.owner);
            }

            return source.GetComponentInParent<CharacterBody>();
        }

        /// <summary>
        /// Returns the full type name of the current state of the first state machine on the object
        /// with that custom name and a non-null state, or an empty string if there is none.
        /// </summary>
        private static string GetStateTypeName(GameObject stateObject, string machineName)
        {
            if (stateObject == null) return "";
            EntityStateMachine[] machines = stateObject.GetComponents<EntityStateMachine>();
            for (int i = 0; i < machines.Length; i++)
            {
                EntityStateMachine machine = machines[i];
                if (machine == null || machine.customName != machineName || machine.state == null) continue;
                Type type = machine.state.GetType();
                return type.FullName ?? type.Name ?? "";
            }
            return "";
        }

        /// <summary>
        /// Example: body "X", weapon "" and aim "Z" give "Body=X | Aim=Z". All three blank give an
        /// empty string.
        /// </summary>
        private static string BuildStateSummary(string bodyState, string weaponState, string aimState)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(bodyState)) parts.Add("Body=" + bodyState);
            if (!string.IsNullOrWhiteSpace(weaponState)) parts.Add("Weapon=" + weaponState);
            if (!string.IsNullOrWhiteSpace(aimState)) parts.Add("Aim=" + aimState);
            return string.Join(" | ", parts);
        }

        /// <summary>
        /// Example: source "a" becomes "a+blast_fire_snapshot", and a second call leaves it as it
        /// is. The check is a substring search, so any source already containing the marker text is
        /// left alone.
        /// </summary>
        private static void AppendEventSource(TelemetryEvent evt, string sourceMarker)
        {
            if (string.IsNullOrWhiteSpace(evt.source))
            {
                evt.source = sourceMarker;
                return;
            }
            if (evt.source.IndexOf(sourceMarker, StringComparison.Ordinal) >= 0)
            {
                return;
            }
            evt.source = evt.source + "+" + sourceMarker;
        }

        /// <summary>
        /// Walks backward so that RemoveAt does not skip the element that shifts into the freed
        /// slot. Entries with a negative age are kept.
        /// </summary>
        private static void Prune(float now)
        {
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                if (now - entries[i].capturedRealtime > MaxEvidenceAgeSeconds)
                    entries.RemoveAt(i);
            }
        }

        /// <summary>
        /// The instance id as a string, or an empty string for a missing object. The matching code
        /// treats an empty id as having no owner.
        /// </summary>
        private static string GetObjectId(GameObject obj)
        {
            return obj != null ? obj.GetInstanceID().ToString() : "";
        }
    }
}
