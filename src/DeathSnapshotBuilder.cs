/*
 * Builds the run's death record in one of two ways. With a DamageReport, it finds the recorded
 * damage_taken event for the lethal hit or builds one. It then enriches that event through the
 * projectile, classification, DoT, source-less and area helpers, makes it the only authoritative
 * killing blow among damage_taken events, and copies it into telemetry.death. Without a report, it
 * infers the killer from a recent pending lethal event, the best-scoring cached hostile context or
 * a lone recent hit, or else marks the death ambiguous or unknown. Each call replaces
 * telemetry.death, lists recent damage events as candidates and appends one death event.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using DeathViz;
using DeathViz.Tracking;

/// <summary>
/// Holds no state; every method works only on the telemetry, session and helper objects passed to
/// it.
/// </summary>
public class DeathSnapshotBuilder
{
    /// <summary>
    /// Returns the lethal damage event it settled on, or null when the report lacks damage info or
    /// a victim body; either way telemetry.death is replaced and a death event is appended.
    /// projectileTracker, registryService, dotAttributionTracker and sourceLessDamageTracker may be
    /// null, and their step is then skipped.
    /// </summary>
    public TelemetryEvent SaveDeathSnapshotAuthoritative(
    RunTelemetry telemetry,
    DamageReport damageReport,
    float runTimer,
    DamageClassifier damageClassifier,
    DamageEventBuilder damageEventBuilder,
    RegistryService registryService,
    DotAttributionTracker dotAttributionTracker,
    PreDamageAttributionLedger preDamageLedger,
    ProjectileTracker projectileTracker,
    SourceLessDamageAttributionTracker sourceLessDamageTracker,
    HostileContextCache hostileContextCache)
    {
        telemetry.death = new DeathSnapshot();
        telemetry.death.t = runTimer;
        // Starts as authoritative and stays so even when no lethal event is found, so the death
        // event's authoritative flag is also true on the unknown-killer path.
        telemetry.death.killer_resolution = "authoritative";
        telemetry.death.ambiguous_killing_blow = false;

        CharacterBody victimBody = damageReport.victimBody;

        if (victimBody != null)
        {
            // The victim's core position and remaining health become the death event's victim
            // position and the snapshot health; without a victim body both keep the snapshot
            // defaults of zero.
            Vector3 playerPos = victimBody.corePosition;
            telemetry.death.player_pos[0] = playerPos.x;
            telemetry.death.player_pos[1] = playerPos.y;
            telemetry.death.player_pos[2] = playerPos.z;
            telemetry.death.player_hp = victimBody.healthComponent != null
                ? victimBody.healthComponent.health
                : 0f;
        }

        // Reuses the damage_taken event already recorded for this hit when one is found, so the
        // death links to the same object the timeline shows; otherwise a synthetic event is built
        // and appended.
        TelemetryEvent lethalEvent = GetOrCreateAuthoritativeLethalDamageEvent(
        telemetry,
        damageReport,
        runTimer,
        damageClassifier,
        damageEventBuilder);
        if (lethalEvent != null)
        {
            // Enrichment runs before anything is copied into the snapshot, because
            // ApplyDeathFromEvent and BuildDeathEvent read the event's final attacker, hit kind,
            // DoT and area fields.
            projectileTracker?.TryApplyOwnerEvidence(telemetry, lethalEvent);
            registryService?.ApplyAttackClassificationOverride(lethalEvent);

            if (damageReport.damageInfo != null && victimBody != null && dotAttributionTracker != null)
            {
                dotAttributionTracker.ApplyToDamageEvent(
                lethalEvent,
                damageReport.damageInfo,
                victimBody,
                runTimer,
                preDamageLedger);
            }

            if (damageReport.damageInfo != null && victimBody != null && sourceLessDamageTracker != null)
            {
                sourceLessDamageTracker.ApplyToDamageEvent(
                lethalEvent,
                damageReport.damageInfo,
                victimBody,
                runTimer,
                hostileContextCache);
            }
            DeathVizHitPolicy.ApplyRuntimeSemanticNormalization(lethalEvent);

            // damageInfo is non-null here, because a lethal event is only returned when the report
            // carried damage info.
            damageEventBuilder.ApplyPersistentAreaEvidence(
            lethalEvent,
            damageReport.damageInfo.inflictor);

            // Clears the killing-blow and authoritative flags from every other damage_taken event
            // in the run, so flags set earlier on other hits cannot leave two killing blows.
            NormalizeAuthoritativeLethalDamageEvent(telemetry, lethalEvent);

            NormalizeAuthoritativeLethalDamageEvent(telemetry, lethalEvent);

            ApplyDeathFromEvent(telemetry.death, lethalEvent);
            // Candidates are rebuilt after normalization, so their copied is_killing_blow and
            // authoritative values reflect the final flags; the lethal event is listed first.
            CaptureDeathCandidatesIncludingLethal(
            telemetry,
            lethalEvent,
            telemetry.death.t,
            TelemetryConstants.DeathCandidateDisplayWindow);
            // The death marker inherits the lethal event's canonical id and attribution, which
            // ties the two together in the event list.
            telemetry.events.Add(BuildDeathEvent(telemetry.death, lethalEvent));
            return lethalEvent;
        }

        // No usable report: the killer is recorded as unknown, and the candidates are the recent
        // damage events as they stand.
        telemetry.death.killer.id = "unknown";
        telemetry.death.killer.type = "Unknown";
        telemetry.death.killing_blow_hit_kind = "unknown";
        telemetry.death.killing_blow_damage = 0f;
        telemetry.death.killing_blow_distance_to_player = -1f;
        telemetry.death.killing_blow_inflictor_name = "";
        telemetry.death.killing_blow_inflictor_has_projectile_controller = false;

        CaptureDeathCandidates(telemetry, telemetry.death.t, TelemetryConstants.DeathCandidateDisplayWindow);
        // lethalEvent is null here, so BuildDeathEvent derives has_attacker from the killer id;
        // that id is unknown, which yields false.
        telemetry.events.Add(BuildDeathEvent(telemetry.death, lethalEvent));

        return null;
    }

    /// <summary>
    /// Builds the snapshot without a DamageReport. The killer comes from the first source that
    /// yields one: a pending lethal damage event still recent within FallbackCandidateWindow, then
    /// the best hostile context scoring at least 20, then a single recent damage event. More than
    /// one recent event marks the death ambiguous, and none marks it unknown. killer_resolution
    /// records which branch decided.
    /// </summary>
    public void SaveDeathSnapshotFallback(
        RunTelemetry telemetry,
        TelemetrySession session,
        float runTimer)
    {
        telemetry.death = new DeathSnapshot();
        telemetry.death.t = runTimer;
        telemetry.death.killer_resolution = "fallback";
        telemetry.death.ambiguous_killing_blow = false;

        CharacterBody playerBody = null;

        // Position and health come from the first local user's live body; if that body is gone the
        // session's last recorded player state is used, and with neither they stay zero.
        if (LocalUserManager.readOnlyLocalUsersList.Count > 0)
            playerBody = LocalUserManager.readOnlyLocalUsersList[0].cachedBody;

        if (playerBody != null)
        {
            Vector3 playerPos = playerBody.corePosition;
            telemetry.death.player_pos[0] = playerPos.x;
            telemetry.death.player_pos[1] = playerPos.y;
            telemetry.death.player_pos[2] = playerPos.z;
            telemetry.death.player_hp = playerBody.healthComponent != null
                ? playerBody.healthComponent.health
                : 0f;
        }
        else if (session.LastKnownPlayerState.HasValue)
        {
            telemetry.death.player_pos[0] = session.LastKnownPlayerState.Pos[0];
            telemetry.death.player_pos[1] = session.LastKnownPlayerState.Pos[1];
            telemetry.death.player_pos[2] = session.LastKnownPlayerState.Pos[2];
            telemetry.death.player_hp = session.LastKnownPlayerState.Hp;
        }

        TelemetryEvent pendingEvent = null;
        if (session.PendingLethalContext.IsRecent(runTimer, TelemetryConstants.FallbackCandidateWindow))
        {
            pendingEvent = session.PendingLethalContext.DamageEvent;
        }

        // Recent damage events are listed as candidates, oldest first, before any killer is
        // chosen.
        List<TelemetryEvent> recentDamageEvents =
            GetRecentDamageCandidates(telemetry, telemetry.death.t, TelemetryConstants.FallbackCandidateWindow);

        foreach (TelemetryEvent evt in recentDamageEvents)
            telemetry.death.candidates.Add(BuildDeathCandidate(evt));

        if (pendingEvent != null)
        {
            // The pending event may already be in the recent list (same attacker, inflictor, DoT
            // index, time and value); it is added as a candidate only when it is not.
            if (!ContainsEquivalentCandidate(recentDamageEvents, pendingEvent))
                telemetry.death.candidates.Add(BuildDeathCandidate(pendingEvent));

            pendingEvent.is_killing_blow = true;
            ApplyDeathFromEvent(telemetry.death, pendingEvent);
            telemetry.death.killer_resolution = "fallback_pending_lethal";
        }
        else
        {
            // Without a pending event, a cached hostile context is preferred over raw damage
            // events, even when exactly one recent damage event exists.
            HostileContext bestCtx = FindBestHostileContext(
                session,
                telemetry.death.t,
                TelemetryConstants.FallbackCandidateWindow);

            if (bestCtx != null)
            {
                telemetry.death.candidates.Add(BuildDeathCandidate(bestCtx));
                ApplyDeathFromHostileContext(telemetry.death, bestCtx);
                telemetry.death.killer_resolution = "fallback_hostile_cache";
            }
            else if (recentDamageEvents.Count == 1)
            {
                TelemetryEvent evt = recentDamageEvents[0];
                evt.is_killing_blow = true;
                ApplyDeathFromEvent(telemetry.death, evt);
                telemetry.death.killer_resolution = "fallback_recent_damage";
            }
            else if (recentDamageEvents.Count > 1)
            {
                telemetry.death.killer.id = "";
                telemetry.death.killer.type = "ambiguous";
                telemetry.death.ambiguous_killing_blow = true;
                telemetry.death.killing_blow_hit_kind = "unknown";
                telemetry.death.killing_blow_damage = 0f;
                telemetry.death.killing_blow_distance_to_player = -1f;
                telemetry.death.killing_blow_inflictor_name = "";
                telemetry.death.killing_blow_inflictor_has_projectile_controller = false;
            }
            else
            {
                telemetry.death.killer.id = "";
                telemetry.death.killer.type = "unknown";
                telemetry.death.killing_blow_hit_kind = "unknown";
                telemetry.death.killing_blow_damage = 0f;
                telemetry.death.killing_blow_distance_to_player = -1f;
                telemetry.death.killing_blow_inflictor_name = "";
                telemetry.death.killing_blow_inflictor_has_projectile_controller = false;
            }
        }

        // No lethal event is passed, so attribution fields on the death event keep their defaults
        // and has_attacker depends only on whether a killer id was set.
        telemetry.events.Add(BuildDeathEvent(telemetry.death));
    }

    private void FillDeathKillingBlowDetails(
    DeathSnapshot death,
    CharacterBody attacker,
    DamageInfo damageInfo,
    CharacterBody victimBody,
    DamageClassifier damageClassifier)
    {
        if (damageInfo == null)
        {
            death.killing_blow_hit_kind = "unknown";
            death.killing_blow_damage = 0f;
            death.killing_blow_distance_to_player = -1f;
            death.killing_blow_inflictor_name = "";
            death.killing_blow_inflictor_has_projectile_controller = false;
            return;
        }

        // Victim world position; killing_blow_distance_to_player is measured from this point.
        Vector3 victimPos =
            victimBody != null
                ? victimBody.corePosition
                : new Vector3(death.player_pos[0], death.player_pos[1], death.player_pos[2]);

        Vector3 attackerPos = victimPos;
        if (attacker != null)
            attackerPos = attacker.corePosition;
        else if (damageInfo.inflictor != null)
            attackerPos = damageInfo.inflictor.transform.position;

        float distanceToPlayer = Vector3.Distance(attackerPos, victimPos);
        bool inflictorHasProjectileController = damageInfo.inflictor != null &&
            damageInfo.inflictor.GetComponent<ProjectileController>() != null;

        death.killing_blow_damage = damageInfo.damage;
        death.killing_blow_distance_to_player = distanceToPlayer;

        if (damageInfo.inflictor != null)
            death.killing_blow_inflictor_name = damageInfo.inflictor.name;
        else if (attacker != null)
            death.killing_blow_inflictor_name = attacker.gameObject.name;
        else
            death.killing_blow_inflictor_name = "";

        death.killing_blow_inflictor_has_projectile_controller = inflictorHasProjectileController;
        death.killing_blow_hit_kind = damageClassifier.ClassifyHitKind(
            attacker,
            damageInfo,
            distanceToPlayer,
            inflictorHasProjectileController);
    }

    /// <summary>
    /// Appends rather than clears, adding every damage_taken event within window seconds before
    /// deathTime, oldest first.
    /// </summary>
    private void CaptureDeathCandidates(
        RunTelemetry telemetry,
        float deathTime,
        float window)
    {
        List<TelemetryEvent> candidates = GetRecentDamageCandidates(telemetry, deathTime, window);

        foreach (TelemetryEvent evt in candidates)
        {
            telemetry.death.candidates.Add(BuildDeathCandidate(evt));
        }
    }

    /// <summary>
    /// Returns null when the report, its damage info or its victim body is missing, which sends the
    /// caller down the unknown-killer path.
    /// </summary>
    private TelemetryEvent GetOrCreateAuthoritativeLethalDamageEvent(
    RunTelemetry telemetry,
    DamageReport damageReport,
    float deathTime,
    DamageClassifier damageClassifier,
    DamageEventBuilder damageEventBuilder)
    {
        if (damageReport == null || damageReport.damageInfo == null || damageReport.victimBody == null)
            return null;

        // An event already recorded for this damage is marked lethal but not synthetic, and is not
        // appended a second time.
        TelemetryEvent existing = FindMatchingAuthoritativeDamageEvent(telemetry, damageReport);
        if (existing != null)
        {
            MarkAsAuthoritativeLethal(existing, false);
            return existing;
        }

        // Otherwise the event is rebuilt from the report's attacker, damage info and victim, and
        // stamped with the death time.
        TelemetryEvent fallback = damageEventBuilder.BuildDamageEvent(
            damageReport.attackerBody,
            damageReport.damageInfo,
            damageReport.victimBody,
            deathTime,
            damageClassifier);

        // Rewrites the take_damage_postfix marker in the builder's source string to damage_report;
        // a string without that marker is left as it is.
        fallback.source = fallback.source.Replace("take_damage_postfix", "damage_report");
        MarkAsAuthoritativeLethal(fallback, true);
        // Appended at the end of the event list with t equal to the death time, so
        // GetRecentDamageCandidates finds it at delta zero.
        telemetry.events.Add(fallback);

        return fallback;
    }

    private TelemetryEvent FindMatchingAuthoritativeDamageEvent(
    RunTelemetry telemetry,
    DamageReport damageReport)
    {
        return DamageEventIdentity.FindRecordedEvent(telemetry, damageReport?.damageInfo);
    }

    /// <summary>
    /// synthetic is true only for events built from the report rather than found among the recorded
    /// events.
    /// </summary>
    private void MarkAsAuthoritativeLethal(TelemetryEvent evt, bool synthetic)
    {
        evt.is_killing_blow = true;
        evt.authoritative = true;
        evt.synthetic = synthetic;
        evt.evidence_role = "authoritative_lethal_damage";

        // An existing canonical id is kept; otherwise a new GUID in N format (32 hex digits, no
        // hyphens) is assigned, which IsSameCanonicalEvent and the death event use to match the
        // lethal hit.
        if (string.IsNullOrEmpty(evt.canonical_event_id))
            evt.canonical_event_id = Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Walks all damage_taken events and, matching by reference rather than by id or fields, leaves
    /// the killing-blow and authoritative flags set only on authoritativeEvent. Other events lose
    /// both flags; their evidence_role is reset to normal_damage only if it was
    /// authoritative_lethal_damage, so other roles survive.
    /// </summary>
    private void NormalizeAuthoritativeLethalDamageEvent(
    RunTelemetry telemetry,
    TelemetryEvent authoritativeEvent)
    {
        if (telemetry == null || telemetry.events == null || authoritativeEvent == null)
            return;

        for (int i = 0; i < telemetry.events.Count; i++)
        {
            TelemetryEvent evt = telemetry.events[i];
            if (evt == null || evt.type != "damage_taken")
                continue;

            bool isAuthoritative = ReferenceEquals(evt, authoritativeEvent);
            if (isAuthoritative)
            {
                evt.is_killing_blow = true;
                evt.authoritative = true;
                evt.evidence_role = "authoritative_lethal_damage";
            }
            else
            {
                evt.is_killing_blow = false;
                evt.authoritative = false;
                if (evt.evidence_role == "authoritative_lethal_damage")
                    evt.evidence_role = "normal_damage";
            }
        }
    }

    /// <summary>
    /// Replaces the whole candidate list: the lethal event first, then the recent damage events in
    /// time order, except those that IsSameCanonicalEvent matches to the lethal one. This keeps the
    /// lethal hit from appearing twice, since it is also in telemetry.events.
    /// </summary>
    private void CaptureDeathCandidatesIncludingLethal(
    RunTelemetry telemetry,
    TelemetryEvent lethalEvent,
    float deathTime,
    float displayWindow)
    {
        telemetry.death.candidates.Clear();

        telemetry.death.candidates.Add(BuildDeathCandidate(lethalEvent));

        List<TelemetryEvent> recent =
            GetRecentDamageCandidates(telemetry, deathTime, displayWindow);

        foreach (TelemetryEvent evt in recent)
        {
            if (IsSameCanonicalEvent(evt, lethalEvent))
                continue;

            telemetry.death.candidates.Add(BuildDeathCandidate(evt));
        }
    }

    /// <summary>
    /// Two events match by canonical id when both have one; otherwise they must share attacker and
    /// inflictor ids and agree within 0.001 in both time and value. Example: with no ids, two hits
    /// from attacker 42 at t 10.0004 and 10.0 with value 25 match, while t 10.002 does not.
    /// </summary>
    private bool IsSameCanonicalEvent(TelemetryEvent a, TelemetryEvent b)
    {
        if (a == null || b == null)
            return false;

        if (!string.IsNullOrEmpty(a.canonical_event_id) &&
            !string.IsNullOrEmpty(b.canonical_event_id))
        {
            return a.canonical_event_id == b.canonical_event_id;
        }

        return a.attacker_id == b.attacker_id &&
               a.inflictor_id == b.inflictor_id &&
               Mathf.Abs(a.t - b.t) <= 0.001f &&
               Mathf.Abs(a.value - b.value) <= 0.001f;
    }

    /// <summary>
    /// Scans from the newest event backwards, skipping events that are not damage_taken or are
    /// later than deathTime, and stops at the first damage_taken event older than window, so it
    /// relies on events being appended in time order. Example: death at 30, window 5: events at 31,
    /// 28 and 26 yield 26 and 28, and one at 24.9 ends the scan.
    /// </summary>
    private List<TelemetryEvent> GetRecentDamageCandidates(
        RunTelemetry telemetry,
        float deathTime,
        float window)
    {
        List<TelemetryEvent> results = new List<TelemetryEvent>();

        for (int i = telemetry.events.Count - 1; i >= 0; i--)
        {
            TelemetryEvent evt = telemetry.events[i];
            if (evt.type != "damage_taken")
                continue;

            float delta = deathTime - evt.t;
            if (delta < 0f)
                continue;

            if (delta > window)
                break;

            results.Add(evt);
        }

        // The backward scan collected newest first; reversing returns the events oldest first.
        results.Reverse();
        return results;
    }

    /// <summary>
    /// Copies the event's display fields and current flags at this moment, so later flag changes on
    /// the event do not reach the candidate.
    /// </summary>
    private DeathCandidate BuildDeathCandidate(TelemetryEvent evt)
    {
        DeathCandidate candidate = new DeathCandidate();
        candidate.attacker_id = evt.attacker_id;
        candidate.attacker_type = evt.attacker_type;
        candidate.t = evt.t;
        candidate.damage = evt.value;
        candidate.hit_kind = evt.hit_kind;
        candidate.distance_to_player = evt.distance_to_player;
        candidate.body_state = evt.attacker_body_state;
        candidate.weapon_state = evt.attacker_weapon_state;
        candidate.aim_state = evt.attacker_aim_state;
        candidate.state_summary = evt.attacker_state_summary;
        candidate.is_killing_blow = evt.is_killing_blow;
        candidate.authoritative = evt.authoritative;
        candidate.synthetic = evt.synthetic;
        candidate.source = evt.source;
        candidate.evidence_role = evt.evidence_role;
        candidate.canonical_event_id = evt.canonical_event_id;
        return candidate;
    }

    /// <summary>
    /// Adds independent evidence terms, each counted only if its time is set (non-negative) and
    /// within window before death. These are damage at 100 minus 20 per second, sighting at 25
    /// minus 3 per second, and line of sight at 15 minus 2 per second. Distance within 12, 25 or 40
    /// units adds 15, 8 or 4, and a projectile inflictor adds 8. Example: damage 1 s ago (80), seen
    /// 0.5 s ago (23.5) and distance 10 (15) total 118.5.
    /// </summary>
    private float ScoreHostileContext(HostileContext ctx, float deathTime, float window)
    {
        float score = 0f;

        if (ctx.last_damage_t >= 0f)
        {
            float dt = deathTime - ctx.last_damage_t;
            if (dt >= 0f && dt <= window)
                score += 100f - (dt * 20f);
        }

        if (ctx.last_saw_player_t >= 0f)
        {
            float dt = deathTime - ctx.last_saw_player_t;
            if (dt >= 0f && dt <= window)
                score += 25f - (dt * 3f);
        }

        if (ctx.last_los_t >= 0f)
        {
            float dt = deathTime - ctx.last_los_t;
            if (dt >= 0f && dt <= window)
                score += 15f - (dt * 2f);
        }

        if (ctx.last_distance_to_player >= 0f)
        {
            if (ctx.last_distance_to_player <= 12f)
                score += 15f;
            else if (ctx.last_distance_to_player <= 25f)
                score += 8f;
            else if (ctx.last_distance_to_player <= 40f)
                score += 4f;
        }

        if (ctx.last_inflictor_has_projectile_controller)
            score += 8f;

        return score;
    }

    /// <summary>
    /// Only contexts that report themselves recent are scored. The highest strictly positive score
    /// wins, ties keep the one enumerated first, and the winner must reach 20. Example: a context
    /// with only line of sight 1 s ago at 30 units scores 13 + 4 = 17 and is rejected, so the
    /// caller falls through to the recent-damage branches.
    /// </summary>
    private HostileContext FindBestHostileContext(
        TelemetrySession session,
        float deathTime,
        float window)
    {
        HostileContext best = null;
        float bestScore = 0f;

        foreach (HostileContext ctx in session.HostileContextCache.Values)
        {
            if (!ctx.IsRecent(deathTime, window))
                continue;

            float score = ScoreHostileContext(ctx, deathTime, window);
            if (score > bestScore)
            {
                best = ctx;
                bestScore = score;
            }
        }

        return bestScore >= 20f ? best : null;
    }

    /// <summary>
    /// Copies the context's latest attacker, hit and DoT details as the killing blow; position,
    /// health, resolution and candidates are left untouched.
    /// </summary>
    private void ApplyDeathFromHostileContext(DeathSnapshot death, HostileContext ctx)
    {
        death.killer.id = ctx.attacker_id;
        death.killer.type = ctx.attacker_type;

        death.killing_blow_hit_kind = ctx.last_hit_kind;
        death.killing_blow_damage = ctx.last_damage_value;
        death.killing_blow_distance_to_player = ctx.last_distance_to_player;
        death.killing_blow_inflictor_name = ctx.last_inflictor_name;
        death.killing_blow_inflictor_has_projectile_controller = ctx.last_inflictor_has_projectile_controller;

        death.killing_blow_dot_index = ctx.last_dot_index;
        death.killing_blow_dot_type = ctx.last_dot_type;
        death.killing_blow_dot_chain_id = ctx.last_dot_chain_id;
        death.killing_blow_dot_application_t = ctx.last_dot_application_t;
        death.killing_blow_dot_application_duration = ctx.last_dot_application_duration;
        death.killing_blow_dot_source_attack_name = ctx.last_dot_source_attack_name;
        death.killing_blow_dot_source_body_state = ctx.last_dot_source_body_state;
        death.killing_blow_dot_source_weapon_state = ctx.last_dot_source_weapon_state;
        death.killing_blow_dot_source_aim_state = ctx.last_dot_source_aim_state;
        death.killing_blow_dot_source_state_summary = ctx.last_dot_source_state_summary;
    }

    /// <summary>
    /// A cache-derived candidate is marked synthetic, non-lethal and non-authoritative, and gets a
    /// fresh random canonical id, so it does not match another candidate by id; its time is the
    /// context's most recent evidence time.
    /// </summary>
    private DeathCandidate BuildDeathCandidate(HostileContext ctx)
    {
        DeathCandidate candidate = new DeathCandidate();
        candidate.attacker_id = ctx.attacker_id;
        candidate.attacker_type = ctx.attacker_type;
        candidate.t = ctx.MostRecentEvidenceTime;
        candidate.damage = ctx.last_damage_value;
        candidate.hit_kind = ctx.last_hit_kind;
        candidate.distance_to_player = ctx.last_distance_to_player;
        candidate.body_state = ctx.last_body_state;
        candidate.weapon_state = ctx.last_weapon_state;
        candidate.aim_state = ctx.last_aim_state;
        candidate.state_summary = ctx.last_state_summary;
        candidate.is_killing_blow = false;
        candidate.authoritative = false;
        candidate.synthetic = true;
        candidate.source = "hostile_context_cache";
        candidate.evidence_role = "candidate_damage";
        candidate.canonical_event_id = Guid.NewGuid().ToString("N");
        return candidate;
    }

    /// <summary>
    /// Counterpart of ApplyDeathFromHostileContext for a damage event; the event's value becomes
    /// the killing-blow damage.
    /// </summary>
    private void ApplyDeathFromEvent(DeathSnapshot death, TelemetryEvent evt)
    {
        death.killer.id = evt.attacker_id;
        death.killer.type = evt.attacker_type;

        death.killing_blow_hit_kind = evt.hit_kind;
        death.killing_blow_damage = evt.value;
        death.killing_blow_distance_to_player = evt.distance_to_player;
        death.killing_blow_inflictor_name = evt.inflictor_name;
        death.killing_blow_inflictor_has_projectile_controller = evt.inflictor_has_projectile_controller;

        death.killing_blow_dot_index = evt.dot_index;
        death.killing_blow_dot_type = evt.dot_type;
        death.killing_blow_dot_chain_id = evt.dot_chain_id;
        death.killing_blow_dot_application_t = evt.dot_application_t;
        death.killing_blow_dot_application_duration = evt.dot_application_duration;
        death.killing_blow_dot_source_attack_name = evt.dot_source_attack_name;
        death.killing_blow_dot_source_body_state = evt.dot_source_body_state;
        death.killing_blow_dot_source_weapon_state = evt.dot_source_weapon_state;
        death.killing_blow_dot_source_aim_state = evt.dot_source_aim_state;
        death.killing_blow_dot_source_state_summary = evt.dot_source_state_summary;
    }

    /// <summary>
    /// Field match used only in the fallback path. Unlike IsSameCanonicalEvent it ignores canonical
    /// ids and also requires the same DoT index, so ticks of two different DoTs at one instant with
    /// equal value stay distinct.
    /// </summary>
    private bool ContainsEquivalentCandidate(List<TelemetryEvent> candidates, TelemetryEvent target)
    {
        foreach (TelemetryEvent evt in candidates)
        {
            if (evt.attacker_id == target.attacker_id &&
                evt.inflictor_id == target.inflictor_id &&
                evt.dot_index == target.dot_index &&
                Mathf.Abs(evt.t - target.t) <= 0.001f &&
                Mathf.Abs(evt.value - target.value) <= 0.001f)
            {
                return true;
            }
        }

        return false;
    }

    private void MarkAuthoritativeKillingBlowEvent(
        RunTelemetry telemetry,
        string killerId,
        float deathTime)
    {
        TelemetryEvent best = null;
        float bestDelta = float.MaxValue;

        for (int i = telemetry.events.Count - 1; i >= 0; i--)
        {
            TelemetryEvent evt = telemetry.events[i];
            if (evt.type != "damage_taken")
                continue;

            if (evt.attacker_id != killerId)
                continue;

            float delta = deathTime - evt.t;
            if (delta < 0f)
                continue;

            if (delta > TelemetryConstants.AuthoritativeDamageMatchWindow)
                break;

            if (delta < bestDelta)
            {
                best = evt;
                bestDelta = delta;
            }
        }

        if (best != null)
            best.is_killing_blow = true;
    }

    /// <summary>
    /// Builds the lifecycle marker: it carries the snapshot's killer, killing-blow and DoT fields,
    /// with the player position as victim position, value 0 and is_killing_blow false. Its type
    /// death keeps it out of every damage_taken scan in this class.
    /// </summary>
    private TelemetryEvent BuildDeathEvent(DeathSnapshot death, TelemetryEvent lethalEvent = null)
    {
        TelemetryEvent evt = new TelemetryEvent();

        evt.t = death.t;
        evt.type = "death";
        evt.value = 0f;

        evt.attacker_id = death.killer.id;
        evt.attacker_type = death.killer.type;

        evt.hit_kind = death.killing_blow_hit_kind;
        evt.distance_to_player = death.killing_blow_distance_to_player;
        evt.inflictor_name = death.killing_blow_inflictor_name;
        evt.inflictor_has_projectile_controller = death.killing_blow_inflictor_has_projectile_controller;

        evt.dot_index = death.killing_blow_dot_index;
        evt.dot_type = death.killing_blow_dot_type;
        evt.dot_chain_id = death.killing_blow_dot_chain_id;
        evt.dot_application_t = death.killing_blow_dot_application_t;
        evt.dot_application_duration = death.killing_blow_dot_application_duration;
        evt.dot_source_attack_name = death.killing_blow_dot_source_attack_name;
        evt.dot_source_body_state = death.killing_blow_dot_source_body_state;
        evt.dot_source_weapon_state = death.killing_blow_dot_source_weapon_state;
        evt.dot_source_aim_state = death.killing_blow_dot_source_aim_state;
        evt.dot_source_state_summary = death.killing_blow_dot_source_state_summary;

        evt.victim_pos[0] = death.player_pos[0];
        evt.victim_pos[1] = death.player_pos[1];
        evt.victim_pos[2] = death.player_pos[2];
        evt.has_victim_position = true;

        // Authoritative exactly when the snapshot came from the authoritative path, including that
        // path's unknown-killer case.
        evt.authoritative = death.killer_resolution == "authoritative";
        evt.synthetic = false;
        evt.source = "death_snapshot";
        evt.evidence_role = "lifecycle_death_marker";
        evt.is_killing_blow = false;

        // With a lethal event, attribution, positions, blast and persistent-area evidence are
        // copied from it, with arrays copied element by element into the marker's own arrays.
        if (lethalEvent != null)
        {
            evt.canonical_event_id = lethalEvent.canonical_event_id;
            evt.attribution_method = lethalEvent.attribution_method;
            evt.attribution_confidence = lethalEvent.attribution_confidence;
            evt.attribution_inferred = lethalEvent.attribution_inferred;
            evt.attribution_chain_id = lethalEvent.attribution_chain_id;

            evt.has_attacker = lethalEvent.has_attacker;
            evt.has_inflictor = lethalEvent.has_inflictor;
            evt.has_attacker_position = lethalEvent.has_attacker_position;
            evt.has_inflictor_position = lethalEvent.has_inflictor_position;
            evt.is_environmental = lethalEvent.is_environmental;

            evt.attacker_pos[0] = lethalEvent.attacker_pos[0];
            evt.attacker_pos[1] = lethalEvent.attacker_pos[1];
            evt.attacker_pos[2] = lethalEvent.attacker_pos[2];
            evt.attacker_forward[0] = lethalEvent.attacker_forward[0];
            evt.attacker_forward[1] = lethalEvent.attacker_forward[1];
            evt.attacker_forward[2] = lethalEvent.attacker_forward[2];
            evt.inflictor_id = lethalEvent.inflictor_id;
            evt.inflictor_type = lethalEvent.inflictor_type;
            evt.vertical_distance_to_player = lethalEvent.vertical_distance_to_player;
            evt.damage_flags = lethalEvent.damage_flags;
            evt.damage_color_index = lethalEvent.damage_color_index;
            evt.proc_coefficient = lethalEvent.proc_coefficient;

            evt.attacker_body_state = lethalEvent.attacker_body_state;
            evt.attacker_weapon_state = lethalEvent.attacker_weapon_state;
            evt.attacker_aim_state = lethalEvent.attacker_aim_state;
            evt.attacker_state_summary = lethalEvent.attacker_state_summary;

            evt.has_blast_origin = lethalEvent.has_blast_origin;
            evt.has_blast_radius = lethalEvent.has_blast_radius;
            evt.blast_origin[0] = lethalEvent.blast_origin[0];
            evt.blast_origin[1] = lethalEvent.blast_origin[1];
            evt.blast_origin[2] = lethalEvent.blast_origin[2];
            evt.blast_radius = lethalEvent.blast_radius;

            evt.has_persistent_area_center = lethalEvent.has_persistent_area_center;
            evt.has_persistent_area_radius = lethalEvent.has_persistent_area_radius;
            evt.persistent_area_center[0] = lethalEvent.persistent_area_center[0];
            evt.persistent_area_center[1] = lethalEvent.persistent_area_center[1];
            evt.persistent_area_center[2] = lethalEvent.persistent_area_center[2];
            evt.persistent_area_radius = lethalEvent.persistent_area_radius;
            evt.persistent_area_measurement = lethalEvent.persistent_area_measurement;
        }
        else
        {
            // Without one, an attacker counts as present only for a non-empty killer id other than
            // unknown; the ambiguous and unknown fallback branches set an empty id and so give
            // false.
            evt.has_attacker = !string.IsNullOrEmpty(death.killer.id) &&
                                 death.killer.id != "unknown";
            evt.has_inflictor = false;
            evt.has_attacker_position = false;
            evt.has_inflictor_position = false;
        }

        return evt;
    }
}
