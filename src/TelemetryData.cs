/*
 * Serializable data model of one run's telemetry. RunTelemetry owns the player sample list, the
 * event list, the optional death snapshot, per-enemy sample lists and projectile tracks keyed by
 * id. TelemetryEvent carries a damage or death event with attribution, DoT, blast, area and
 * attacker-state fields, while DeathSnapshot holds the resolved killer, killing-blow details and
 * candidate list. Sentinel defaults mark unset values: -1 for indices, times and distances,
 * unknown for hit kinds, and has_ flags that say whether a paired array holds real data.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;

[System.Serializable]
public class RunTelemetry
{
    public string run_id = "";
    public int stage = 0;
    public string level_name = "";
    public string scene_name = "";
    public string player_survivor_token = "";
    public string player_survivor_name = "";
    public List<PlayerSample> player_samples = new List<PlayerSample>();
    public List<TelemetryEvent> events = new List<TelemetryEvent>();
    /// <summary>
    /// Null until a death is recorded; the death builder replaces it with a fresh snapshot on each
    /// call.
    /// </summary>
    public DeathSnapshot death = null;
    public Dictionary<string, List<EnemySample>> enemy_tracks = new Dictionary<string, List<EnemySample>>();
    public Dictionary<string, ProjectileTrack> projectile_tracks = new Dictionary<string, ProjectileTrack>();
}

[System.Serializable]
public class PlayerSample
{
    public float t;
    public float hp;
    public float shield;
    public float ms;
    /// <summary>
    /// The @ prefix lets the field be named as, which is a C# keyword.
    /// </summary>
    public float @as;
    public float crit;
    public float[] pos = new float[3];
}

[System.Serializable]
public class TelemetryEvent
{
    public float t;
    /// <summary>
    /// Event kind; the death builder reads damage_taken events and writes death markers.
    /// </summary>
    public string type = "";
    /// <summary>
    /// Empty by default; marking an event as the lethal hit gives it a GUID if it has none.
    /// </summary>
    public string canonical_event_id = "";
    public bool authoritative = false;
    public bool synthetic = false;
    public string source = "";
    public string evidence_role = "";
    public string attribution_method = "unresolved";
    public string attribution_confidence = "none";
    public bool attribution_inferred = false;
    public string attribution_chain_id = "";
    /// <summary>
    /// Damage amount for damage events; death markers keep 0.
    /// </summary>
    public float value = 0f;

    public string attacker_id = "";
    public string attacker_type = "";
    public float[] attacker_pos = new float[3];

    public bool is_killing_blow = false;
    public string hit_kind = "unknown";

    /// <summary>
    /// -1 means the hit is not a DoT tick.
    /// </summary>
    public int dot_index = -1;
    public string dot_type = "";
    public string dot_chain_id = "";
    public float dot_application_t = -1f;
    public float dot_application_duration = 0f;
    public string dot_source_attack_name = "";
    public string dot_source_body_state = "";
    public string dot_source_weapon_state = "";
    public string dot_source_aim_state = "";
    public string dot_source_state_summary = "";

    /// <summary>
    /// Each has_ flag says whether the array or radius next to it was filled; the arrays exist
    /// either way and hold zeros when unset.
    /// </summary>
    public bool has_blast_origin = false;
    public bool has_blast_radius = false;
    public float[] blast_origin = new float[3];
    public float blast_radius = -1f;

    public bool has_persistent_area_center = false;
    public bool has_persistent_area_radius = false;
    public float[] persistent_area_center = new float[3];
    public float persistent_area_radius = -1f;
    public string persistent_area_measurement = "";

    public float distance_to_player = -1f;
    public string inflictor_name = "";
    public bool inflictor_has_projectile_controller = false;
    public bool has_projectile_path_evidence = false;

    public int projectile_sample_count = 0;
    public float projectile_travel_distance = 0f;

    public float[] victim_pos = new float[3];
    public bool has_victim_position = false;
    public bool has_attacker_position = false;
    public bool has_inflictor_position = false;
    public bool has_attacker = false;
    public bool has_inflictor = false;
    public string inflictor_id = "";
    public string inflictor_type = "";
    public float[] attacker_forward = new float[3];
    public float vertical_distance_to_player = 0f;
    public uint damage_flags = 0;
    public int damage_color_index = 0;
    public float proc_coefficient = 0f;
    public bool is_environmental = false;
    public string unknown_signature = "";

    public string attacker_body_state = "";
    public string attacker_weapon_state = "";
    public string attacker_aim_state = "";
    public string attacker_state_summary = "";
}

[System.Serializable]
public class DeathSnapshot
{
    public float t;
    public float player_hp;
    public KillerInfo killer = new KillerInfo();

    /// <summary>
    /// The builder sets authoritative, fallback, fallback_pending_lethal, fallback_hostile_cache or
    /// fallback_recent_damage; the default unknown appears only before that.
    /// </summary>
    public string killer_resolution = "unknown";
    public bool ambiguous_killing_blow = false;
    /// <summary>
    /// Damage events considered around the death, each copied at build time.
    /// </summary>
    public List<DeathCandidate> candidates = new List<DeathCandidate>();

    public List<EnemySnapshot> nearby_enemies = new List<EnemySnapshot>();
    public List<EnemySnapshot> dead_enemies_in_replay_window = new List<EnemySnapshot>();
    public float enemy_summary_window_seconds = 0f;
    public int alive_enemy_count = 0;
    public int dead_enemy_count_in_replay_window = 0;
    public int attacker_enemy_count = 0;
    public int saw_only_enemy_count = 0;
    public int passive_enemy_count = 0;
    public float[] player_pos = new float[3];

    public string killing_blow_hit_kind = "unknown";
    public float killing_blow_damage = 0f;
    public float killing_blow_distance_to_player = -1f;
    public string killing_blow_inflictor_name = "";
    public bool killing_blow_inflictor_has_projectile_controller = false;

    public int killing_blow_dot_index = -1;
    public string killing_blow_dot_type = "";
    public string killing_blow_dot_chain_id = "";
    public float killing_blow_dot_application_t = -1f;
    public float killing_blow_dot_application_duration = 0f;
    public string killing_blow_dot_source_attack_name = "";
    public string killing_blow_dot_source_body_state = "";
    public string killing_blow_dot_source_weapon_state = "";
    public string killing_blow_dot_source_aim_state = "";
    public string killing_blow_dot_source_state_summary = "";
}
