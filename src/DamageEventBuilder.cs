/*
 * Builds one "damage_taken" telemetry event from a hit on the player. It resolves the attacker
 * first, falling back from the given body to the DamageInfo attacker object and then to the owner
 * of a projectile inflictor. It then reads that attacker's state-machine state names and measures
 * distance and height to the victim. DamageClassifier supplies the hit kind and DoT type, and
 * later steps may overwrite fields in a fixed order: the void-fog signature, then bullet or blast
 * evidence, then persistent-area evidence from the inflictor's hitboxes. The unknown signature
 * comes last so it reflects the final kind, and BuildDamageFingerprint turns a finished event into
 * a comparison key.
 */
using RoR2;
using UnityEngine;
using System;
using System.Collections.Generic;
using Object = UnityEngine.Object;
using DeathViz;

public class DamageEventBuilder
{
    /// <summary>
    /// victimBody must not be null, because its core position is read for every event and serves as
    /// the last-resort attacker position.
    /// </summary>
    public TelemetryEvent BuildDamageEvent(CharacterBody attacker, DamageInfo damageInfo, CharacterBody victimBody, float eventTime, DamageClassifier damageClassifier)
    {
        string attackerId;
        string attackerType;
        Vector3 attackerPosition;
        var attackerForward = Vector3.zero;

        var bodyState = "";
        var weaponState = "";
        var aimState = "";
        var stateSummary = "";
        // The passed body takes priority. Otherwise the raw attacker object from the DamageInfo is
        // resolved to a body where possible, and attackerObject is switched to that body's object
        // so ids and positions agree.
        var attackerObject = attacker != null ? attacker.gameObject : damageInfo.attacker;
        if (attacker == null && attackerObject != null)
        {
            attacker = ResolveAttackerBody(attackerObject);
            if (attacker != null) attackerObject = attacker.gameObject;
        }

        // Reached only when no attacker is known at all. The owner of a projectile inflictor
        // stands in, so a projectile owned by a character master resolves to that master's current
        // body.
        if (attacker == null && attackerObject == null && damageInfo.inflictor != null)
        {
            var projectileController = damageInfo.inflictor.GetComponent<RoR2.Projectile.ProjectileController>();
            if (projectileController != null && projectileController.owner != null)
            {
                attacker = ResolveAttackerBody(projectileController.owner);
                attackerObject = attacker != null ? attacker.gameObject : projectileController.owner;
            }
        }

        // Can be true while attacker is still null, for an attacker object without a body. The
        // classifier sees only the body and treats such a hit as having no attacker.
        var hasAttacker = attackerObject != null || attacker != null;
        var hasInflictor = damageInfo.inflictor != null;

        if (attacker != null)
        {
            attackerId = attacker.gameObject.GetInstanceID().ToString();
            attackerType = attacker.baseNameToken ?? "Unknown";
            attackerPosition = attacker.corePosition;
            attackerForward = attacker.transform.forward;

            // State names are read only for a character body; other attackers keep empty strings
            // and an empty summary.
            bodyState = GetStateTypeName(attacker.gameObject, "Body");
            weaponState = GetStateTypeName(attacker.gameObject, "Weapon");
            aimState = GetStateTypeName(attacker.gameObject, "Aim");
            stateSummary = BuildStateSummary(bodyState, weaponState, aimState);
        }
        else if (attackerObject != null)
        {
            attackerId = attackerObject.GetInstanceID().ToString();
            attackerType = attackerObject.name ?? attackerObject.GetType().Name;
            attackerPosition = attackerObject.transform.position;
            attackerForward = attackerObject.transform.forward;
        }
        else
        {
            attackerId = "unknown";
            attackerType = hasInflictor ? "Unknown_Attacker" : "Unknown";
            // With no attacker, the inflictor's position stands in, and without one the victim's
            // own position is used; that zero distance is then replaced by -1 below.
            attackerPosition = damageInfo.inflictor != null ? damageInfo.inflictor.transform.position : victimBody.corePosition;
        }

        var victimPosition = victimBody.corePosition;
        // -1 marks "no source", which the classifier's distance bucket reports as unknown; height
        // is 0 in that case.
        var distance = (hasAttacker || hasInflictor) ? Vector3.Distance(attackerPosition, victimPosition) : -1f;
        var verticalDistance = (hasAttacker || hasInflictor) ? attackerPosition.y - victimPosition.y : 0f;
        var hasProjectileController = damageInfo.inflictor != null && damageInfo.inflictor.GetComponent<RoR2.Projectile.ProjectileController>() != null;
        var inflictorName = damageInfo.inflictor != null ? damageInfo.inflictor.name : "";
        var inflictorId = damageInfo.inflictor != null ? damageInfo.inflictor.GetInstanceID().ToString() : "";
        var inflictorType = damageInfo.inflictor != null ? damageInfo.inflictor.GetType().Name : "";
        var hitKind = damageClassifier.ClassifyHitKind(attacker, damageInfo, distance, hasProjectileController, bodyState, weaponState, aimState, stateSummary);
        // Fall damage counts as environmental as well as "environment"; the type is renamed to
        // "Environment" only when no attacker object was found.
        var isEnvironmental = string.Equals(hitKind, "environment", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(hitKind, "fall_damage", StringComparison.OrdinalIgnoreCase);
        if (isEnvironmental && !hasAttacker)
        {
            attackerType = "Environment";
        }

        // Attribution follows the first source available: an attacker gives
        // "damage_info_attacker"/"reported", an inflictor alone gives
        // "damage_info_inflictor_only"/"partial", an environmental kind gives
        // "explicit_environment"/"reported", and anything else gives "unresolved"/"none". The DoT
        // type is resolved only for a real DoT index or a "dot" kind. damage_flags goes through
        // ulong to uint, which keeps only the low 32 bits.
        var damageEvent = new TelemetryEvent
        {
            t = eventTime,
            type = "damage_taken",
            value = damageInfo.damage,
            canonical_event_id = DamageEventIdentity.GetOrCreateId(damageInfo),
            authoritative = false,
            synthetic = false,
            source = "take_damage_postfix",
            evidence_role = "normal_damage",
            attribution_method = hasAttacker ? "damage_info_attacker" : hasInflictor ? "damage_info_inflictor_only" : isEnvironmental ? "explicit_environment" : "unresolved",
            attribution_confidence = hasAttacker ? "reported" : hasInflictor ? "partial" : isEnvironmental ? "reported" : "none",
            attacker_id = attackerId,
            attacker_type = attackerType,
            has_victim_position = true,
            has_attacker_position = hasAttacker,
            has_inflictor_position = hasInflictor,
            attacker_body_state = bodyState,
            attacker_weapon_state = weaponState,
            attacker_aim_state = aimState,
            attacker_state_summary = stateSummary,
            hit_kind = hitKind,
            distance_to_player = distance,
            vertical_distance_to_player = verticalDistance,
            has_attacker = hasAttacker,
            has_inflictor = hasInflictor,
            is_environmental = isEnvironmental,
            inflictor_name = inflictorName,
            inflictor_id = inflictorId,
            inflictor_type = inflictorType,
            inflictor_has_projectile_controller = hasProjectileController,
            dot_index = (int)damageInfo.dotIndex,
            dot_type = (damageInfo.dotIndex != DotController.DotIndex.None || hitKind == "dot") ? damageClassifier.ResolveDotType(damageInfo, bodyState, weaponState, aimState, stateSummary) : "",
            damage_flags = (uint)(ulong)damageInfo.damageType,
            damage_color_index = (int)damageInfo.damageColorIndex,
            proc_coefficient = damageInfo.procCoefficient
        };

        // The position arrays are filled by index rather than assigned, so TelemetryEvent must
        // already hold arrays of at least three elements; the forward vector stays zero when there
        // is no attacker object.
        damageEvent.attacker_pos[0] = attackerPosition.x;
        damageEvent.attacker_pos[1] = attackerPosition.y;
        damageEvent.attacker_pos[2] = attackerPosition.z;
        damageEvent.victim_pos[0] = victimPosition.x;
        damageEvent.victim_pos[1] = victimPosition.y;
        damageEvent.victim_pos[2] = victimPosition.z;
        damageEvent.attacker_forward[0] = attackerForward.x;
        damageEvent.attacker_forward[1] = attackerForward.y;
        damageEvent.attacker_forward[2] = attackerForward.z;

        // For the void-fog case the inflictor is null, so the persistent-area step further down
        // returns without touching the rewritten event.
        ApplyKnownEnvironmentalDamageEvidence(damageEvent, damageInfo);

        // A hit applied inside a bullet callback gets its source tagged, as in
        // "take_damage_postfix+bullet_attack", and skips the blast cache.
        if (BulletDamageEvidence.Matches(damageInfo))
        {
            damageEvent.source += "+bullet_attack";
        }
        else
        {
            BlastEvidenceCache.TryApplyToEvent(damageEvent, damageInfo, victimBody);
        }
        ApplyPersistentAreaEvidence(damageEvent, damageInfo.inflictor);

        // Runs after every evidence step, so a hit they reclassify gets an empty signature; only a
        // final "unknown" kind gets a key.
        damageEvent.unknown_signature = damageEvent.hit_kind == "unknown" ? damageClassifier.BuildUnknownSignature(damageEvent) : "";

        return damageEvent;
    }

    private static bool ApplyKnownEnvironmentalDamageEvidence(TelemetryEvent damageEvent, DamageInfo damageInfo)
    {
        if (damageEvent == null || damageInfo == null) return false;

        // The match needs both attacker and inflictor absent, plus one exact damage-flag value and
        // one exact damage colour index; any other flag combination fails.
        var voidFog = damageInfo.attacker == null &&
                      damageInfo.inflictor == null &&
                      damageEvent.damage_flags == 66u &&
                      damageEvent.damage_color_index == 9;

        if (!voidFog) return false;

        // Overwrites the attribution fields and clears the position flags so the hit reads as an
        // area effect with no source distance. The source gets "+void_fog_signature" appended, or
        // becomes just that when it is blank.
        damageEvent.attacker_id = "environment:void_fog";
        damageEvent.attacker_type = "Void Fog";
        damageEvent.has_attacker = false;
        damageEvent.has_inflictor = false;
        damageEvent.has_attacker_position = false;
        damageEvent.has_inflictor_position = false;
        damageEvent.distance_to_player = -1f;
        damageEvent.vertical_distance_to_player = 0f;
        damageEvent.hit_kind = "persistent_area";
        damageEvent.is_environmental = true;
        damageEvent.unknown_signature = "";
        damageEvent.attribution_method = "void_fog_signature";
        damageEvent.attribution_confidence = "reported";
        damageEvent.attribution_inferred = false;
        damageEvent.attribution_chain_id = "environment:void_fog";
        damageEvent.source = string.IsNullOrWhiteSpace(damageEvent.source)
            ? "void_fog_signature"
            : damageEvent.source + "+void_fog_signature";
        return true;
    }

    /// <summary>
    /// Marks a hit as coming from a lingering damage zone and records its centre and, where
    /// hitboxes allow, a horizontal radius. It returns false and changes nothing unless the event
    /// is already "persistent_area" or the inflictor holds a ProjectileDotZone.
    /// </summary>
    public bool ApplyPersistentAreaEvidence(TelemetryEvent damageEvent, GameObject inflictor)
    {
        if (damageEvent == null || inflictor == null) return false;

        var markedPersistentArea = string.Equals(damageEvent.hit_kind, "persistent_area", StringComparison.OrdinalIgnoreCase);
        var hasDotZone = false;
        var transform = inflictor.transform;
        var hasHitBounds = false;
        var hitBounds = new Bounds();

        // Inactive children are included, and components are matched by type-name string rather
        // than by type. The transform of the last ProjectileDotZone found becomes the centre
        // source.
        var components = inflictor.GetComponentsInChildren<Component>(true);
        for (var i = 0; i < components.Length; i++)
        {
            var component = components[i];
            if (component == null) continue;

            var componentType = component.GetType().Name;
            if (string.Equals(componentType, "ProjectileDotZone", StringComparison.Ordinal))
            {
                hasDotZone = true;
                transform = component.transform;
            }

            // Only enabled HitBox colliders whose size vector is longer than 0.01 are merged into
            // one world-space bounds.
            if (!string.Equals(componentType, "HitBox", StringComparison.Ordinal)) continue;

            var collider = component.GetComponent<Collider>();
            if (collider == null || !collider.enabled) continue;

            var bounds = collider.bounds;
            if (bounds.size.sqrMagnitude <= 0.0001f) continue;
            if (!hasHitBounds)
            {
                hitBounds = bounds;
                hasHitBounds = true;
            }
            else
            {
                hitBounds.Encapsulate(bounds);
            }
        }

        if (!markedPersistentArea && !hasDotZone) return false;

        if (hasDotZone)
        {
            damageEvent.hit_kind = "persistent_area";
            damageEvent.unknown_signature = "";
        }

        // A centre already set, for example by an earlier evidence step, is kept, and the
        // measurement label is set only when blank; both are replaced below once hitbox bounds
        // exist.
        if (!damageEvent.has_persistent_area_center)
        {
            var centerPosition = transform.position;
            damageEvent.has_persistent_area_center = true;
            damageEvent.persistent_area_center[0] = centerPosition.x;
            damageEvent.persistent_area_center[1] = centerPosition.y;
            damageEvent.persistent_area_center[2] = centerPosition.z;
        }

        if (string.IsNullOrWhiteSpace(damageEvent.persistent_area_measurement))
        {
            damageEvent.persistent_area_measurement = hasDotZone
                ? "projectile_dot_zone_transform"
                : "stationary_projectile_transform";
        }

        if (!hasHitBounds) return true;

        // The radius is the larger horizontal half-extent, so extents (3, 1, 4) give 4. Height is
        // ignored, and the centre's y comes from the zone transform rather than from the middle of
        // the box.
        var radius = Mathf.Max(hitBounds.extents.x, hitBounds.extents.z);
        // Bounds with almost no horizontal size leave only the transform-based centre, without a
        // radius.
        if (radius <= 0.01f) return true;

        var center = hitBounds.center;
        center.y = transform.position.y;

        damageEvent.has_persistent_area_center = true;
        damageEvent.has_persistent_area_radius = true;
        damageEvent.persistent_area_center[0] = center.x;
        damageEvent.persistent_area_center[1] = center.y;
        damageEvent.persistent_area_center[2] = center.z;
        damageEvent.persistent_area_radius = radius;
        damageEvent.persistent_area_measurement = hasDotZone
            ? "projectile_dot_zone_hitbox_bounds"
            : "stationary_projectile_hitbox_bounds";
        return true;
    }

    /// <summary>
    /// Prefers the inflictor's instance id over its name. Numbers use fixed decimals, so distances
    /// 4.996 and 5.004 both become "5.00" and compare equal.
    /// </summary>
    public string BuildDamageFingerprint(TelemetryEvent evt)
    {
        var identity = string.IsNullOrEmpty(evt.inflictor_id) ? (evt.inflictor_name ?? "") : evt.inflictor_id;
        return string.Join("|", new[]
        {
            evt.attacker_id ?? "",
            evt.attacker_type ?? "",
            identity,
            evt.hit_kind ?? "",
            evt.dot_index.ToString(),
            evt.dot_chain_id ?? "",
            evt.damage_flags.ToString(),
            evt.damage_color_index.ToString(),
            evt.proc_coefficient.ToString("F3"),
            evt.distance_to_player.ToString("F2"),
            evt.vertical_distance_to_player.ToString("F2"),
            evt.victim_pos[0].ToString("F2"),
            evt.victim_pos[1].ToString("F2"),
            evt.victim_pos[2].ToString("F2")
        });
    }

    /// <summary>
    /// Reads the first state machine whose customName equals machineName exactly. A matching
    /// machine with no current state returns an empty string at once, as does finding no match.
    /// </summary>
    private static string GetStateTypeName(GameObject obj, string machineName)
    {
        if (obj == null) return "";

        var machines = obj.GetComponents<EntityStateMachine>();
        for (var i = 0; i < machines.Length; i++)
        {
            var machine = machines[i];
            if (machine == null) continue;
            if (machine.customName != machineName) continue;

            var state = machine.state;
            if (state == null) return "";

            var type = state.GetType();
            return type.FullName ?? type.Name ?? "";
        }

        return "";
    }

    /// <summary>
    /// Tries the object's own body, then a master's live body, then the owner of a projectile
    /// recursively, stopping when a projectile owns itself. Last it tries a body on the object or a
    /// parent, and returns null when none is found.
    /// </summary>
    private static CharacterBody ResolveAttackerBody(GameObject attackerObject)
    {
        if (attackerObject == null) return null;

        var body = attackerObject.GetComponent<CharacterBody>();
        if (body != null) return body;

        var master = attackerObject.GetComponent<CharacterMaster>();
        if (master != null && master.GetBody() != null) return master.GetBody();

        var projectileController = attackerObject.GetComponent<RoR2.Projectile.ProjectileController>();
        if (projectileController != null && projectileController.owner != null && projectileController.owner != attackerObject)
        {
            return ResolveAttackerBody(projectileController.owner);
        }

        return attackerObject.GetComponentInParent<CharacterBody>();
    }

    /// <summary>
    /// Body "A" and aim "C" with no weapon state give "Body=A | Aim=C"; all-empty input gives an
    /// empty string.
    /// </summary>
    private static string BuildStateSummary(string bodyState, string weaponState, string aimState)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(bodyState)) parts.Add("Body=" + bodyState);
        if (!string.IsNullOrEmpty(weaponState)) parts.Add("Weapon=" + weaponState);
        if (!string.IsNullOrEmpty(aimState)) parts.Add("Aim=" + aimState);
        return string.Join(" | ", parts);
    }
}
