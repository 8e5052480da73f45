/*
 * Serializable records for one projectile: timed position samples, and a track holding owner
 * identity, launch-time state names, hit flags and nearest approach to the player.
 * ProjectileTracker fills these and keeps them in RunTelemetry.projectile_tracks.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

[System.Serializable]
public class ProjectileSample
{
    public float t;
    public float[] pos = new float[3];
}

[System.Serializable]
public class ProjectileTrack
{
    public string owner_id = "";
    public string owner_type = "";
    public string projectile_name = "";
    public bool owner_is_monster = false;
    public bool has_damage_evidence = false;
    public bool has_projectile_path_evidence = false;
    public float launch_t = -1f;
    public string launch_body_state = "";
    public string launch_weapon_state = "";
    public string launch_aim_state = "";
    public string launch_state_summary = "";
    public List<ProjectileSample> samples = new List<ProjectileSample>();
    public bool hit_player = false;
    public bool is_killing_projectile = false;
    public float first_seen_t = -1f;
    public float last_seen_t = -1f;
    /// <summary>
    /// float.MaxValue means no distance to the player has been measured.
    /// </summary>
    public float min_distance_to_player = float.MaxValue;
}
