/*
 * Serializes one run's telemetry into JSON text by hand and saves it as a numbered file.
 * TelemetryJsonWriter.Build walks the RunTelemetry object top to bottom and appends everything to
 * one StringBuilder: the run header, player samples, events, enemy tracks, filtered projectile
 * tracks and an optional death section. The helpers Escape, F and B turn strings, floats and
 * booleans into JSON literals along the way. TelemetryWriter.WriteToDisk scans the telemetry
 * folder for the next free death number, calls Build, and writes the result there. Calls share no
 * state except the files on disk, so each number depends on what earlier writes left in the
 * folder.
 */
using System;
using System.Text;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using System.Collections.Generic;

/// <summary>
/// The JSON is produced with string appends rather than a serializer, so key order, nesting and
/// every comma come from the order of the Append calls. Adding a field means writing its key, its
/// converted value and its separator in the right spot, or the output stops being valid JSON.
/// </summary>
public static class TelemetryJsonWriter
{
    /// <summary>
    /// Returns the document as one string. Five top-level keys appear in a fixed order, and death
    /// comes last, so it is the only top-level entry without a trailing comma. Every key is written
    /// on every call except the nested dot, persistent_area and killing_blow_dot objects, which
    /// depend on the tests below.
    /// </summary>
    public static string Build(RunTelemetry telemetry)
    {
        var b = new StringBuilder();

        b.AppendLine("{");
        // String values pass through Escape, which turns null into an empty string, so a missing
        // run_id is written as an empty quoted string rather than as null.
        b.AppendLine($"  \"run_id\": \"{Escape(telemetry.run_id)}\",");
        b.AppendLine($"  \"stage\": {telemetry.stage},");
        b.AppendLine($"  \"level_name\": \"{Escape(telemetry.level_name)}\",");
        b.AppendLine($"  \"scene_name\": \"{Escape(telemetry.scene_name)}\",");
        b.AppendLine($"  \"player_survivor_token\": \"{Escape(telemetry.player_survivor_token)}\",");
        b.AppendLine($"  \"player_survivor_name\": \"{Escape(telemetry.player_survivor_name)}\",");

        b.AppendLine("  \"player_samples\": [");
        // Each sample goes on its own line. A comma follows every element except the last, found
        // by comparing i with Count - 1, because JSON rejects trailing commas. With zero samples
        // the array is just the opening and closing brackets on separate lines.
        for (int i = 0; i < telemetry.player_samples.Count; i++)
        {
            var s = telemetry.player_samples[i];
            b.Append("    {");
            // Floats go through F so the decimal mark is always a dot. For example, 0.5 stays
            // "0.5" even on a locale that would print "0,5", which inside the pos array would
            // otherwise read as two numbers.
            b.Append($"\"t\": {F(s.t)}, ");
            // pos is indexed 0 to 2, so each sample's pos needs at least three entries or this
            // line throws.
            b.Append($"\"pos\": [{F(s.pos[0])}, {F(s.pos[1])}, {F(s.pos[2])}], ");
            b.Append($"\"hp\": {F(s.hp)}, ");
            b.Append($"\"shield\": {F(s.shield)}, ");
            b.Append($"\"ms\": {F(s.ms)}, ");
            // The member is spelled @as because as is a C# keyword; the JSON key is the plain
            // word.
            b.Append($"\"as\": {F(s.@as)}, ");
            b.Append($"\"crit\": {F(s.crit)}");
            b.Append("}");
            if (i < telemetry.player_samples.Count - 1) b.Append(",");
            b.AppendLine();
        }
        b.AppendLine("  ],");

        b.AppendLine("  \"events\": [");
        // Events are the widest records. Most fields are written for every event, but two nested
        // objects, dot and persistent_area, are written only when their tests pass, so readers
        // must treat those keys as optional.
        for (int i = 0; i < telemetry.events.Count; i++)
        {
            var e = telemetry.events[i];
            b.Append("    {");
            b.Append($"\"t\": {F(e.t)}, ");
            b.Append($"\"type\": \"{Escape(e.type)}\", ");
            b.Append($"\"value\": {F(e.value)}, ");
            b.Append($"\"canonical_event_id\": \"{Escape(e.canonical_event_id)}\", ");
            b.Append($"\"authoritative\": {B(e.authoritative)}, ");
            b.Append($"\"synthetic\": {B(e.synthetic)}, ");
            b.Append($"\"source\": \"{Escape(e.source)}\", ");
            b.Append($"\"evidence_role\": \"{Escape(e.evidence_role)}\", ");
            b.Append($"\"attribution_method\": \"{Escape(e.attribution_method)}\", ");
            b.Append($"\"attribution_confidence\": \"{Escape(e.attribution_confidence)}\", ");
            b.Append($"\"attribution_inferred\": {B(e.attribution_inferred)}, ");
            b.Append($"\"attribution_chain_id\": \"{Escape(e.attribution_chain_id)}\", ");
            b.Append($"\"attacker_id\": \"{Escape(e.attacker_id)}\", ");
            b.Append($"\"attacker_type\": \"{Escape(e.attacker_type)}\", ");
            b.Append($"\"attacker_pos\": [{F(e.attacker_pos[0])}, {F(e.attacker_pos[1])}, {F(e.attacker_pos[2])}], ");
            b.Append($"\"victim_pos\": [{F(e.victim_pos[0])}, {F(e.victim_pos[1])}, {F(e.victim_pos[2])}], ");
            b.Append($"\"has_victim_position\": {B(e.has_victim_position)}, ");
            b.Append($"\"has_attacker_position\": {B(e.has_attacker_position)}, ");
            b.Append($"\"has_inflictor_position\": {B(e.has_inflictor_position)}, ");
            b.Append($"\"attacker_forward\": [{F(e.attacker_forward[0])}, {F(e.attacker_forward[1])}, {F(e.attacker_forward[2])}], ");
            b.Append($"\"attacker_body_state\": \"{Escape(e.attacker_body_state)}\", ");
            b.Append($"\"attacker_weapon_state\": \"{Escape(e.attacker_weapon_state)}\", ");
            b.Append($"\"attacker_aim_state\": \"{Escape(e.attacker_aim_state)}\", ");
            b.Append($"\"attacker_state_summary\": \"{Escape(e.attacker_state_summary)}\", ");
            b.Append($"\"hit_kind\": \"{Escape(e.hit_kind)}\", ");
            // The dot object is written when there is a non-negative index or a non-blank type.
            // With dot_index -1 and dot_type null or whitespace, it is left out entirely. Its
            // closing "}, " carries the comma because more fields always follow it.
            if (e.dot_index >= 0 || !string.IsNullOrWhiteSpace(e.dot_type))
            {
                b.Append("\"dot\": {");
                b.Append($"\"index\": {e.dot_index}, ");
                b.Append($"\"type\": \"{Escape(e.dot_type)}\", ");
                b.Append($"\"chain_id\": \"{Escape(e.dot_chain_id)}\", ");
                b.Append($"\"application_t\": {F(e.dot_application_t)}, ");
                b.Append($"\"application_duration\": {F(e.dot_application_duration)}, ");
                b.Append($"\"source_attack_name\": \"{Escape(e.dot_source_attack_name)}\", ");
                b.Append($"\"source_state_summary\": \"{Escape(e.dot_source_state_summary)}\"");
                b.Append("}, ");
            }
            b.Append($"\"has_blast_origin\": {B(e.has_blast_origin)}, ");
            b.Append($"\"has_blast_radius\": {B(e.has_blast_radius)}, ");
            b.Append($"\"blast_origin\": [{F(e.blast_origin[0])}, {F(e.blast_origin[1])}, {F(e.blast_origin[2])}], ");
            b.Append($"\"blast_radius\": {F(e.blast_radius)}, ");
            // The match ignores case, so "Persistent_Area" counts too. The static string.Equals
            // returns false for a null hit_kind instead of throwing.
            bool isPersistentArea = string.Equals(e.hit_kind, "persistent_area", StringComparison.OrdinalIgnoreCase);
            // The block appears if the hit kind names a persistent area or if either the center or
            // radius flag is set. For example, a hit_kind of "bullet" with
            // has_persistent_area_radius true still writes it.
            if (isPersistentArea || e.has_persistent_area_center || e.has_persistent_area_radius)
            {
                b.Append("\"persistent_area\": {");
                b.Append($"\"has_center\": {B(e.has_persistent_area_center)}, ");
                b.Append($"\"has_radius\": {B(e.has_persistent_area_radius)}, ");
                b.Append($"\"center\": [{F(e.persistent_area_center[0])}, {F(e.persistent_area_center[1])}, {F(e.persistent_area_center[2])}], ");
                b.Append($"\"radius_m\": {F(e.persistent_area_radius)}, ");
                b.Append($"\"measurement\": \"{Escape(e.persistent_area_measurement)}\"");
                b.Append("}, ");
            }
            b.Append($"\"distance_to_player\": {F(e.distance_to_player)}, ");
            b.Append($"\"vertical_distance_to_player\": {F(e.vertical_distance_to_player)}, ");
            b.Append($"\"has_attacker\": {B(e.has_attacker)}, ");
            b.Append($"\"has_inflictor\": {B(e.has_inflictor)}, ");
            b.Append($"\"is_environmental\": {B(e.is_environmental)}, ");
            b.Append($"\"inflictor_name\": \"{Escape(e.inflictor_name)}\", ");
            b.Append($"\"inflictor_id\": \"{Escape(e.inflictor_id)}\", ");
            b.Append($"\"inflictor_type\": \"{Escape(e.inflictor_type)}\", ");
            b.Append($"\"inflictor_has_projectile_controller\": {B(e.inflictor_has_projectile_controller)}, ");
            b.Append($"\"has_projectile_path_evidence\": {B(e.has_projectile_path_evidence)}, ");
            // The two integer fields are interpolated with default formatting, unlike floats,
            // which go through F.
            b.Append($"\"damage_flags\": {e.damage_flags}, ");
            b.Append($"\"damage_color_index\": {e.damage_color_index}, ");
            b.Append($"\"proc_coefficient\": {F(e.proc_coefficient)}, ");
            b.Append($"\"unknown_signature\": \"{Escape(e.unknown_signature)}\", ");
            // This is the event's last field, so it has no trailing comma; a field added after it
            // must move the separator.
            b.Append($"\"is_killing_blow\": {B(e.is_killing_blow)}");
            b.Append("}");
            if (i < telemetry.events.Count - 1) b.Append(",");
            b.AppendLine();
        }
        b.AppendLine("  ],");

        b.AppendLine("  \"enemy_tracks\": {");
        // enemy_tracks is a dictionary walked with foreach, so this separate counter plays the
        // role of the index when deciding whether a comma follows the entry.
        int enemyIndex = 0;
        foreach (var kv in telemetry.enemy_tracks)
        {
            // Dictionary keys become JSON property names, so they are escaped like any other
            // string.
            b.Append($"    \"{Escape(kv.Key)}\": [");
            // All samples of one enemy sit on a single line, separated by ", ".
            for (int i = 0; i < kv.Value.Count; i++)
            {
                var s = kv.Value[i];
                b.Append("{");
                b.Append($"\"t\": {F(s.t)}, ");
                b.Append($"\"enemy_type\": \"{Escape(s.enemy_type)}\", ");
                b.Append($"\"team_index\": {s.team_index}, ");
                b.Append($"\"pos\": [{F(s.pos[0])}, {F(s.pos[1])}, {F(s.pos[2])}], ");
                b.Append($"\"distance_to_player\": {F(s.distance_to_player)}, ");
                b.Append($"\"in_vision_radius\": {B(s.in_vision_radius)}, ");
                b.Append($"\"in_vision_cone\": {B(s.in_vision_cone)}, ");
                b.Append($"\"has_line_of_sight\": {B(s.has_line_of_sight)}, ");
                b.Append($"\"saw_player\": {B(s.saw_player)}, ");
                b.Append($"\"hp\": {F(s.hp)}, ");
                b.Append($"\"shield\": {F(s.shield)}, ");
                b.Append($"\"barrier\": {F(s.barrier)}, ");
                b.Append($"\"combined_health\": {F(s.combined_health)}, ");
                b.Append($"\"full_combined_health\": {F(s.full_combined_health)}, ");
                b.Append($"\"health_fraction\": {F(s.health_fraction)}, ");
                b.Append($"\"is_alive\": {B(s.is_alive)}, ");
                b.Append($"\"is_dead\": {B(s.is_dead)}, ");
                b.Append($"\"body_state\": \"{Escape(s.body_state)}\", ");
                b.Append($"\"weapon_state\": \"{Escape(s.weapon_state)}\", ");
                b.Append($"\"aim_state\": \"{Escape(s.aim_state)}\", ");
                b.Append($"\"state_summary\": \"{Escape(s.state_summary)}\"");
                b.Append("}");
                if (i < kv.Value.Count - 1) b.Append(", ");
            }
            b.Append("]");
            if (enemyIndex < telemetry.enemy_tracks.Count - 1) b.Append(",");
            b.AppendLine();
            enemyIndex++;
        }
        b.AppendLine("  },");

        b.AppendLine("  \"projectile_tracks\": {");
        // Tracks are filtered into a list first so that the comma test below uses the count of
        // tracks actually written. Testing against the dictionary's count would leave a trailing
        // comma whenever the last entries are skipped.
        var projectileTracks = new List<KeyValuePair<string, ProjectileTrack>>();
        foreach (var kv in telemetry.projectile_tracks)
        {
            if (!ShouldWriteProjectileTrack(telemetry, kv.Key, kv.Value))
            {
                continue;
            }

            projectileTracks.Add(kv);
        }
        int projectileIndex = 0;
        foreach (var kv in projectileTracks)
        {
            // The doubled brace in the interpolated string emits one literal brace, opening the
            // track's object; the "]}" after its samples closes both the samples array and this
            // object.
            b.Append($"    \"{Escape(kv.Key)}\": {{");
            b.Append($"\"owner_id\": \"{Escape(kv.Value.owner_id)}\", ");
            b.Append($"\"owner_type\": \"{Escape(kv.Value.owner_type)}\", ");
            b.Append($"\"projectile_name\": \"{Escape(kv.Value.projectile_name)}\", ");
            b.Append($"\"owner_is_monster\": {B(kv.Value.owner_is_monster)}, ");
            b.Append($"\"has_damage_evidence\": {B(kv.Value.has_damage_evidence)}, ");
            b.Append($"\"has_projectile_path_evidence\": {B(kv.Value.has_projectile_path_evidence)}, ");
            b.Append($"\"launch_t\": {F(kv.Value.launch_t)}, ");
            b.Append($"\"launch_body_state\": \"{Escape(kv.Value.launch_body_state)}\", ");
            b.Append($"\"launch_weapon_state\": \"{Escape(kv.Value.launch_weapon_state)}\", ");
            b.Append($"\"launch_aim_state\": \"{Escape(kv.Value.launch_aim_state)}\", ");
            b.Append($"\"launch_state_summary\": \"{Escape(kv.Value.launch_state_summary)}\", ");
            b.Append($"\"hit_player\": {B(kv.Value.hit_player)}, ");
            b.Append($"\"is_killing_projectile\": {B(kv.Value.is_killing_projectile)}, ");
            b.Append($"\"first_seen_t\": {F(kv.Value.first_seen_t)}, ");
            b.Append($"\"last_seen_t\": {F(kv.Value.last_seen_t)}, ");
            b.Append($"\"min_distance_to_player\": {F(kv.Value.min_distance_to_player)}, ");
            b.Append("\"samples\": [");
            for (int i = 0; i < kv.Value.samples.Count; i++)
            {
                var s = kv.Value.samples[i];
                b.Append("{");
                b.Append($"\"t\": {F(s.t)}, ");
                b.Append($"\"pos\": [{F(s.pos[0])}, {F(s.pos[1])}, {F(s.pos[2])}]");
                b.Append("}");
                if (i < kv.Value.samples.Count - 1) b.Append(", ");
            }
            // Closes the samples array and the track object together; the comma test that follows
            // uses projectileIndex, which counts only kept tracks.
            b.Append("]}");
            if (projectileIndex < projectileTracks.Count - 1) b.Append(",");
            b.AppendLine();
            projectileIndex++;
        }
        b.AppendLine("  },");

        // A present death is written as a full object and an absent one as JSON null; either way
        // it is the final key of the document.
        if (telemetry.death != null)
        {
            b.AppendLine("  \"death\": {");
            b.AppendLine($"    \"t\": {F(telemetry.death.t)},");
            b.AppendLine($"    \"player_pos\": [{F(telemetry.death.player_pos[0])}, {F(telemetry.death.player_pos[1])}, {F(telemetry.death.player_pos[2])}],");
            b.AppendLine($"    \"player_hp\": {F(telemetry.death.player_hp)},");
            b.AppendLine($"    \"killing_blow_hit_kind\": \"{Escape(telemetry.death.killing_blow_hit_kind)}\",");
            b.AppendLine($"    \"killing_blow_damage\": {F(telemetry.death.killing_blow_damage)},");
            b.AppendLine($"    \"killing_blow_distance_to_player\": {F(telemetry.death.killing_blow_distance_to_player)},");
            b.AppendLine($"    \"killing_blow_inflictor_name\": \"{Escape(telemetry.death.killing_blow_inflictor_name)}\",");
            b.AppendLine($"    \"killing_blow_inflictor_has_projectile_controller\": {B(telemetry.death.killing_blow_inflictor_has_projectile_controller)},");
            // Same inclusion rule as the per-event dot object: a non-negative index or a non-blank
            // type. These lines use AppendLine with trailing commas because the killer key always
            // follows.
            if (telemetry.death.killing_blow_dot_index >= 0 || !string.IsNullOrWhiteSpace(telemetry.death.killing_blow_dot_type))
            {
                b.AppendLine("    \"killing_blow_dot\": {");
                b.AppendLine($"      \"index\": {telemetry.death.killing_blow_dot_index},");
                b.AppendLine($"      \"type\": \"{Escape(telemetry.death.killing_blow_dot_type)}\",");
                b.AppendLine($"      \"chain_id\": \"{Escape(telemetry.death.killing_blow_dot_chain_id)}\",");
                b.AppendLine($"      \"source_attack_name\": \"{Escape(telemetry.death.killing_blow_dot_source_attack_name)}\"");
                b.AppendLine("    },");
            }
            // The killer is written inline as an object with only its id and type.
            b.AppendLine($"    \"killer\": {{ \"id\": \"{Escape(telemetry.death.killer.id)}\", \"type\": \"{Escape(telemetry.death.killer.type)}\" }},");
            b.AppendLine($"    \"killer_resolution\": \"{Escape(telemetry.death.killer_resolution)}\",");
            b.AppendLine($"    \"ambiguous_killing_blow\": {B(telemetry.death.ambiguous_killing_blow)},");
            b.AppendLine("    \"enemy_summary\": {");
            // The enemy_summary counts are written raw; only window_seconds goes through F.
            b.AppendLine($"      \"window_seconds\": {F(telemetry.death.enemy_summary_window_seconds)},");
            b.AppendLine($"      \"alive_near_death\": {telemetry.death.alive_enemy_count},");
            b.AppendLine($"      \"dead_in_replay_window\": {telemetry.death.dead_enemy_count_in_replay_window},");
            b.AppendLine($"      \"attackers\": {telemetry.death.attacker_enemy_count},");
            b.AppendLine($"      \"saw_but_did_not_attack\": {telemetry.death.saw_only_enemy_count},");
            b.AppendLine($"      \"passive\": {telemetry.death.passive_enemy_count}");
            b.AppendLine("    },");

            b.AppendLine("    \"candidates\": [");
            // Candidates use the same one-line-per-element layout and last-element comma test as
            // the event list.
            for (int i = 0; i < telemetry.death.candidates.Count; i++)
            {
                var c = telemetry.death.candidates[i];
                b.Append("      {");
                b.Append($"\"attacker_id\": \"{Escape(c.attacker_id)}\", ");
                b.Append($"\"attacker_type\": \"{Escape(c.attacker_type)}\", ");
                b.Append($"\"t\": {F(c.t)}, ");
                b.Append($"\"damage\": {F(c.damage)}, ");
                b.Append($"\"hit_kind\": \"{Escape(c.hit_kind)}\", ");
                b.Append($"\"distance_to_player\": {F(c.distance_to_player)}, ");
                b.Append($"\"is_killing_blow\": {B(c.is_killing_blow)}, ");
                b.Append($"\"authoritative\": {B(c.authoritative)}, ");
                b.Append($"\"synthetic\": {B(c.synthetic)}, ");
                b.Append($"\"source\": \"{Escape(c.source)}\", ");
                b.Append($"\"evidence_role\": \"{Escape(c.evidence_role)}\", ");
                b.Append($"\"canonical_event_id\": \"{Escape(c.canonical_event_id)}\", ");
                b.Append($"\"body_state\": \"{Escape(c.body_state)}\", ");
                b.Append($"\"weapon_state\": \"{Escape(c.weapon_state)}\", ");
                b.Append($"\"aim_state\": \"{Escape(c.aim_state)}\", ");
                b.Append($"\"state_summary\": \"{Escape(c.state_summary)}\"");
                b.Append("}");
                if (i < telemetry.death.candidates.Count - 1) b.Append(",");
                b.AppendLine();
            }
            b.AppendLine("    ],");

            b.AppendLine("    \"dead_enemies_in_replay_window\": [");
            // This list is the one in the death section checked for null, and a missing list is
            // written as an empty array. Null entries inside it become {} through
            // AppendEnemySnapshotObject.
            List<EnemySnapshot> recentlyDeadEnemies = telemetry.death.dead_enemies_in_replay_window;
            int recentlyDeadCount = recentlyDeadEnemies != null ? recentlyDeadEnemies.Count : 0;
            for (int i = 0; i < recentlyDeadCount; i++)
            {
                var enemy = recentlyDeadEnemies[i];
                AppendEnemySnapshotObject(b, enemy);
                if (i < recentlyDeadCount - 1) b.Append(",");
                b.AppendLine();
            }
            b.AppendLine("    ],");

            b.AppendLine("    \"nearby_enemies\": [");
            // Each nearby enemy is written inline with the same fields, in the same order, as
            // AppendEnemySnapshotObject produces, so a change to one layout has to be copied into
            // the other for the two arrays to match.
            for (int i = 0; i < telemetry.death.nearby_enemies.Count; i++)
            {
                var e = telemetry.death.nearby_enemies[i];
                b.Append("      {");
                b.Append($"\"id\": \"{Escape(e.id)}\", ");
                b.Append($"\"team_index\": {e.team_index}, ");
                b.Append($"\"type\": \"{Escape(e.type)}\", ");
                b.Append($"\"pos\": [{F(e.pos[0])}, {F(e.pos[1])}, {F(e.pos[2])}], ");
                b.Append($"\"did_damage\": {B(e.did_damage)}, ");
                b.Append($"\"attacked_player\": {B(e.attacked_player)}, ");
                b.Append($"\"ever_saw_player\": {B(e.ever_saw_player)}, ");
                b.Append($"\"first_saw_t\": {F(e.first_saw_t)}, ");
                b.Append($"\"last_saw_t\": {F(e.last_saw_t)}, ");
                b.Append($"\"saw_duration\": {F(e.saw_duration)}, ");
                b.Append($"\"saw_but_did_not_attack\": {B(e.saw_but_did_not_attack)}, ");
                b.Append($"\"damage_total\": {F(e.damage_total)}, ");
                b.Append($"\"hit_count\": {e.hit_count}, ");
                b.Append($"\"last_hit_t\": {F(e.last_hit_t)}, ");
                b.Append($"\"time_since_last_hit\": {F(e.time_since_last_hit)}, ");
                b.Append($"\"distance_to_player\": {F(e.distance_to_player)}, ");
                b.Append($"\"hp\": {F(e.hp)}, ");
                b.Append($"\"shield\": {F(e.shield)}, ");
                b.Append($"\"barrier\": {F(e.barrier)}, ");
                b.Append($"\"combined_health\": {F(e.combined_health)}, ");
                b.Append($"\"full_combined_health\": {F(e.full_combined_health)}, ");
                b.Append($"\"health_fraction\": {F(e.health_fraction)}, ");
                b.Append($"\"is_alive\": {B(e.is_alive)}, ");
                b.Append($"\"is_dead\": {B(e.is_dead)}, ");
                b.Append($"\"body_state\": \"{Escape(e.body_state)}\", ");
                b.Append($"\"weapon_state\": \"{Escape(e.weapon_state)}\", ");
                b.Append($"\"aim_state\": \"{Escape(e.aim_state)}\", ");
                b.Append($"\"state_summary\": \"{Escape(e.state_summary)}\", ");
                b.Append($"\"is_killer\": {B(e.is_killer)}");
                b.Append("}");
                if (i < telemetry.death.nearby_enemies.Count - 1) b.Append(",");
                b.AppendLine();
            }
            // nearby_enemies is the death object's last key, so its closing bracket has no comma.
            b.AppendLine("    ]");
            b.AppendLine("  }");
        }
        else
        {
            // The literal null keeps the death key present in every document, so readers can test
            // for null instead of a missing key.
            b.AppendLine("  \"death\": null");
        }

        b.AppendLine("}");

        return b.ToString();
    }

    /// <summary>
    /// A null track is dropped. Otherwise the track is kept exactly when
    /// DeathVizProjectileFilter.HasLinkedDamageEvent returns true for its id, so what gets written
    /// depends on that check.
    /// </summary>
    private static bool ShouldWriteProjectileTrack(RunTelemetry telemetry, string projectileId, ProjectileTrack track)
    {
        if (track == null)
        {
            return false;
        }

        return DeathVizProjectileFilter.HasLinkedDamageEvent(telemetry, projectileId);
    }

    /// <summary>
    /// Writes one enemy object at the six-space indent but no trailing comma or newline; the caller
    /// adds both. A null snapshot becomes an empty object so the surrounding array stays well
    /// formed.
    /// </summary>
    private static void AppendEnemySnapshotObject(StringBuilder sb, EnemySnapshot e)
    {
        if (e == null)
        {
            sb.Append("      {}");
            return;
        }

        sb.Append("      {");
        sb.Append($"\"id\": \"{Escape(e.id)}\", ");
        sb.Append($"\"team_index\": {e.team_index}, ");
        sb.Append($"\"type\": \"{Escape(e.type)}\", ");
        sb.Append($"\"pos\": [{F(e.pos[0])}, {F(e.pos[1])}, {F(e.pos[2])}], ");
        sb.Append($"\"did_damage\": {B(e.did_damage)}, ");
        sb.Append($"\"attacked_player\": {B(e.attacked_player)}, ");
        sb.Append($"\"ever_saw_player\": {B(e.ever_saw_player)}, ");
        sb.Append($"\"first_saw_t\": {F(e.first_saw_t)}, ");
        sb.Append($"\"last_saw_t\": {F(e.last_saw_t)}, ");
        sb.Append($"\"saw_duration\": {F(e.saw_duration)}, ");
        sb.Append($"\"saw_but_did_not_attack\": {B(e.saw_but_did_not_attack)}, ");
        sb.Append($"\"damage_total\": {F(e.damage_total)}, ");
        sb.Append($"\"hit_count\": {e.hit_count}, ");
        sb.Append($"\"last_hit_t\": {F(e.last_hit_t)}, ");
        sb.Append($"\"time_since_last_hit\": {F(e.time_since_last_hit)}, ");
        sb.Append($"\"distance_to_player\": {F(e.distance_to_player)}, ");
        sb.Append($"\"hp\": {F(e.hp)}, ");
        sb.Append($"\"shield\": {F(e.shield)}, ");
        sb.Append($"\"barrier\": {F(e.barrier)}, ");
        sb.Append($"\"combined_health\": {F(e.combined_health)}, ");
        sb.Append($"\"full_combined_health\": {F(e.full_combined_health)}, ");
        sb.Append($"\"health_fraction\": {F(e.health_fraction)}, ");
        sb.Append($"\"is_alive\": {B(e.is_alive)}, ");
        sb.Append($"\"is_dead\": {B(e.is_dead)}, ");
        sb.Append($"\"body_state\": \"{Escape(e.body_state)}\", ");
        sb.Append($"\"weapon_state\": \"{Escape(e.weapon_state)}\", ");
        sb.Append($"\"aim_state\": \"{Escape(e.aim_state)}\", ");
        sb.Append($"\"state_summary\": \"{Escape(e.state_summary)}\", ");
        sb.Append($"\"is_killer\": {B(e.is_killer)}");
        sb.Append("}");
    }

    /// <summary>
    /// Maps null to an empty string, then doubles backslashes before escaping quotes. Doing it in
    /// this order keeps the backslash added for a quote from being doubled again. For example, a"b
    /// becomes a\"b.
    /// </summary>
    private static string Escape(string value)
    {
        return (value ?? "")
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"");
    }

    /// <summary>
    /// InvariantCulture fixes the decimal separator to a dot whatever the machine's locale, which
    /// JSON number syntax requires.
    /// </summary>
    private static string F(float value)
    {
        return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// bool.ToString gives "True" and "False", which JSON does not accept, so lower-case literals
    /// are returned instead.
    /// </summary>
    private static string B(bool value)
    {
        return value ? "true" : "false";
    }
}

public class TelemetryWriter
{
    /// <summary>
    /// Creates the folder if needed, numbers the file from what is already there, builds the JSON
    /// and writes it. Any exception from these steps reaches the caller before the log line runs.
    /// </summary>
    public void WriteToDisk(RunTelemetry telemetry, ManualLogSource logger)
    {
        // Files go in a telemetry subfolder of the BepInEx root path.
        string folder = Path.Combine(Paths.BepInExRootPath, "telemetry");
        // CreateDirectory does nothing when the folder already exists, so this is harmless on
        // every call after the first.
        Directory.CreateDirectory(folder);

        int deathNumber = GetNextDeathNumber(folder);

        // D2 pads to at least two digits: 3 becomes "03" and 12 stays "12", while 100 prints in
        // full as "100". run_id is inserted as it stands, after the number's underscore.
        string fileName = $"run_death{deathNumber:D2}_{telemetry.run_id}.json";
        string path = Path.Combine(folder, fileName);

        string json = TelemetryJsonWriter.Build(telemetry);
        // WriteAllText replaces any file already at this path.
        File.WriteAllText(path, json);

        logger.LogInfo("Telemetry file written successfully");
    }

    /// <summary>
    /// Returns one more than the highest number found in existing run_death file names, and 1 when
    /// none parse.
    /// </summary>
    private static int GetNextDeathNumber(string folder)
    {
        int maximum = 0;
        // The pattern requires an underscore after the prefix, which matches the names WriteToDisk
        // produces.
        string[] files = Directory.GetFiles(folder, "run_death*_*.json");
        for (int i = 0; i < files.Length; i++)
        {
            string fileName = Path.GetFileNameWithoutExtension(files[i]);
            // The search for '_' starts right after the nine-character "run_death" prefix, so it
            // finds the underscore that ends the number even when run_id holds more underscores.
            // For example, "run_death07_a_b" gives index 11.
            int separatorIndex = fileName.IndexOf('_', "run_death".Length);
            // An index of exactly 9 means there are no characters between the prefix and the
            // underscore, as in "run_death_x". An index of -1 means there is no underscore at all.
            // Both names are skipped.
            if (separatorIndex <= "run_death".Length)
            {
                continue;
            }

            // The number text runs from the end of the prefix up to the underscore; for example,
            // "run_death07_abc" yields "07", which parses to 7.
            string numberText = fileName.Substring("run_death".Length, separatorIndex - "run_death".Length);
            int parsedNumber;
            // Text that does not parse as an int is ignored, and only a larger value replaces the
            // current maximum.
            if (int.TryParse(numberText, out parsedNumber) && parsedNumber > maximum)
            {
                maximum = parsedNumber;
            }
        }

        // The count does not fill gaps: files numbered 01 and 05 give 6, and an empty folder gives
        // 1.
        return maximum + 1;
    }
}
