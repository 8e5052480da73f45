/*
 * Defines the string keys that name each visualisation layer and routes the three OnGUI overloads
 * to a private panel instance, passing this object as the settings to edit. Because the class
 * inherits DeathVizLayerSettings, the same instance carries the visibility flags that the panel
 * changes.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using RoR2;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Layer keys are compared by exact string equality in the policy and settings code, so these
/// values must match the keys on drawn elements character for character.
/// </summary>
public class DeathVizLayerControls : DeathVizLayerSettings
{
    public const string PlayerStart = "PlayerStart";
    public const string PlayerPath = "PlayerPath";
    public const string PlayerDeathLocation = "PlayerDeathLocation";
    public const string Killer = "Killer";
    public const string KillerPath = "KillerPath";
    public const string KillerStart = "killer_start";
    public const string Attackers = "Attackers";
    public const string AttackerMovementPaths = "AttackerMovementPaths";
    public const string SawButDidNotAttack = "SawButDidNotAttack";
    public const string SawOnlyMovementPaths = "SawOnlyMovementPaths";
    public const string AttackerReplayPaths = "attacker_replay_paths";
    public const string SawOnlyReplayPaths = "saw_only_replay_paths";
    public const string PassiveEnemies = "PassiveEnemies";
    public const string EnemyStatusMarkers = "EnemyStatusMarkers";
    public const string DeadEnemyStatusMarkers = "DeadEnemyStatusMarkers";
    public const string AliveEnemyStatusMarkers = "AliveEnemyStatusMarkers";
    public const string ProjectileSpawn = "ProjectileSpawn";
    public const string ProjectilePath = "ProjectilePath";
    public const string AttackEventReplay = "AttackEventReplay";
    public const string ProjectileHits = "ProjectileHits";
    public const string MeleeHits = "MeleeHits";
    public const string BeamConeHits = "BeamConeHits";
    public const string AoeGroundHits = "AoeGroundHits";
    public const string AoeBlastHits = "AoeBlastHits";
    public const string DotHits = "DotHits";
    public const string EnvironmentalHits = "EnvironmentalHits";
    public const string UnknownHits = "UnknownHits";
    public const string DeathCandidates = "DeathCandidates";

    /// <summary>
    /// There is one panel per controls object, and the panel keeps no fields of its own. It reads
    /// and writes everything through the settings passed in.
    /// </summary>
    private readonly DeathVizLayerControlsPanel panel = new DeathVizLayerControlsPanel();

    public void OnGUI(bool interactive)
    {
        panel.OnGUI(this, interactive);
    }

    public void OnGUI(bool interactive, bool showQuickControls, bool showAdvancedLayers)
    {
        panel.OnGUI(this, interactive, showQuickControls, showAdvancedLayers);
    }

    /// <summary>
    /// panelY replaces the default vertical position from DeathViz3DStyle.LayerPanelY.
    /// </summary>
    public void OnGUI(bool interactive, bool showQuickControls, bool showAdvancedLayers, float panelY)
    {
        panel.OnGUI(this, interactive, showQuickControls, showAdvancedLayers, panelY);
    }
}
