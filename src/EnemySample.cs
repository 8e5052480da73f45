/*
 * One timed observation of an enemy, stored in the per-enemy lists of RunTelemetry.enemy_tracks:
 * position, distance and visibility toward the player, health pools, state machine names and team.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

[System.Serializable]
public class EnemySample
{
    public float t;
    public float[] pos = new float[3];
    /// <summary>
    /// Distances and health values default to -1 rather than 0, so an unset field can be told apart
    /// from a measured zero.
    /// </summary>
    public float distance_to_player = -1f;
    public bool in_vision_radius = false;
    public bool in_vision_cone = false;
    public bool has_line_of_sight = false;
    public bool saw_player = false;
    public float hp = -1f;
    public float shield = -1f;
    public float barrier = -1f;
    public float combined_health = -1f;
    public float full_combined_health = -1f;
    public float health_fraction = -1f;
    public bool is_alive = false;
    public bool is_dead = false;

    public string body_state = "";
    public string weapon_state = "";
    public string aim_state = "";
    public string state_summary = "";
    public string enemy_type = "";
    public int team_index = -1;
}
