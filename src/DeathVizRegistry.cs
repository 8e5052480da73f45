/*
 * Data shapes for two persisted registries, one of enemy types and one of attacks, plus the result
 * of matching a death to an attack entry; each registry file wraps its entries in a single list.
 */
using System.Collections.Generic;

public class EnemyRegistryFile
{
    public List<EnemyRegistryEntry> enemies = new List<EnemyRegistryEntry>();
}

public class AttackRegistryFile
{
    public List<AttackRegistryEntry> attacks = new List<AttackRegistryEntry>();
}

public class EnemyRegistryEntry
{
    public string enemy_registry_id = "";
    public string enemy_type = "";
    public string display_name = "";

    public int first_seen_stage = 0;
    public int last_seen_stage = 0;

    public string first_seen_run_id = "";
    public string last_seen_run_id = "";

    /// <summary>
    /// Counts observations across runs and stages, bounded by the first and last seen fields.
    /// </summary>
    public int sightings = 0;

    public List<string> observed_body_states = new List<string>();
    public List<string> observed_weapon_states = new List<string>();
    public List<string> observed_aim_states = new List<string>();
    public List<string> observed_state_summaries = new List<string>();

    /// <summary>
    /// Holds attack_registry_id values from the attack registry, linking an enemy to the attacks
    /// seen from it.
    /// </summary>
    public List<string> observed_attack_registry_ids = new List<string>();

    public List<string> viz_2d_scene_suppression_tokens = new List<string>();
}

public class AttackRegistryEntry
{
    public string attack_registry_id = "";

    public string enemy_registry_id = "";
    public string enemy_type = "";
    public string display_name = "";

    public string hit_kind = "";
    /// <summary>
    /// Defaults describe an entry learned from play: not locked and sourced as "observed".
    /// </summary>
    public bool classification_locked = false;
    public string classification_source = "observed";
    public string classification_note = "";

    public string inflictor_name = "";
    public bool inflictor_has_projectile_controller = false;

    public string body_state = "";
    public string weapon_state = "";
    public string aim_state = "";
    public string state_summary = "";

    public List<string> viz_2d_scene_suppression_tokens = new List<string>();

    /// <summary>
    /// times_observed, total_damage and max_damage accumulate over every recorded hit for this
    /// attack.
    /// </summary>
    public int times_observed = 0;
    public float total_damage = 0f;
    public float max_damage = 0f;

    public int first_seen_stage = 0;
    public int last_seen_stage = 0;

    public string first_seen_run_id = "";
    public string last_seen_run_id = "";
}

/// <summary>
/// A lookup result rather than a stored entry; found false with confidence "none" is the default
/// for no match.
/// </summary>
public class DeathAttackRegistryMatch
{
    public bool found = false;
    public string attack_registry_id = "";
    public string enemy_registry_id = "";
    public string enemy_type = "";
    public string display_name = "";
    public string hit_kind = "";
    public string inflictor_name = "";
    public bool inflictor_has_projectile_controller = false;

    public string body_state = "";
    public string weapon_state = "";
    public string aim_state = "";
    public string state_summary = "";

    public int times_observed = 0;
    public float max_damage = 0f;
    public string confidence = "none";
    public string match_reason = "";
}
