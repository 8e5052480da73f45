using UnityEngine;
using System;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.UI;
using BepInEx;
using BepInEx.Logging;
using Object = UnityEngine.Object;
using System.Linq;
using UnityEngine.UI;
using TMPro;
using Newtonsoft.Json;

/// <summary>
/// Off disables the visualisation. The other two pick the 3D or 2D overlay.
/// </summary>
public enum DeathVizMode { Off, Replay3D, Replay2D }

public enum DeathVizLabelDensityMode
{
    None,
    Minimal,
    All
}

public enum DeathVizHitFilterMode
{
    All,
    Relevant,
    KillingOnly
}

public enum DeathVizLayerPreset
{
    Minimal,
    FullAnalysis,
    Custom
}

public enum DeathVizLegendSymbol
{
    ProceduralCircle,
    ProceduralStatusMarker,
    Path,
    Projectile,
    Melee,
    BeamCone,
    GroundHit,
    PersistentArea,
    Blast,
    Dot,
    Environment,
    Unknown
}

/// <summary>
/// Used to rank hover candidates. Which field takes precedence is decided where it is compared.
/// </summary>
public struct DeathVizHoverScore
{
    public int tier;
    public int priority;
    public float normalizedDistance;
    public float depth;
}

public static class DeathVizLayerKeys
{
    public const string PlayerStart = "PlayerStart";
    public const string PlayerPath = "PlayerPath";
    public const string PlayerDeathLocation = "PlayerDeathLocation";
    /// <summary>
    /// The layer key strings act as identifiers, so renaming one breaks any lookup or stored
    /// setting keyed by the old string. Some use snake_case while others use PascalCase, and each
    /// must be kept exactly as written.
    /// </summary>
    public const string KillerStart = "killer_start";
    public const string Killer = "Killer";
    public const string KillerPath = "KillerPath";
    public const string Attackers = "Attackers";
    public const string AttackerMovementPaths = "AttackerMovementPaths";
    public const string AttackerReplayPaths = "attacker_replay_paths";
    public const string SawButDidNotAttack = "SawButDidNotAttack";
    public const string SawOnlyMovementPaths = "SawOnlyMovementPaths";
    public const string SawOnlyReplayPaths = "saw_only_replay_paths";
    public const string PassiveEnemies = "PassiveEnemies";
    // The split status layers are grouping-only adapter names. They are
    // assigned by authoritative enemy status.
    public const string EnemyStatusMarkers = "EnemyStatusMarkers";
    /// <summary>
    /// These two keys only sort markers into groups, and which one a marker gets comes from the
    /// recorded dead or alive status, not from position or role.
    /// </summary>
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
}
public enum DeathVizProjectileRenderClass
{
    Context,
    DirectImpactLethal,
    ExplosiveOrSplash
}

/// <summary>
/// CubicHermite is the only value defined here.
/// </summary>
public enum DeathVizSplineMode
{
    CubicHermite
}

/// <summary>
/// Global timing constants for telemetry sampling, candidate matching, and visual stabilization.
/// </summary>
public static class TelemetryConstants
{
    /// <summary>Telemetry sample interval in seconds.</summary>
    public const float SampleInterval = 0.25f;

    /// <summary>Sliding window duration retained for fallback candidates.</summary>
    public const float SlidingWindowSeconds = 15f;

    /// <summary>Preferred short window for a candidate with strong non-authoritative context.</summary>
    public const float FallbackCandidateWindow = 0.1f;

    /// <summary>Maximum delta between authoritative damage time and local victim-loss time.</summary>
    public const float AuthoritativeDamageMatchWindow = 0.5f;

    /// <summary>Maximum delta between a provisional sampled candidate and victim-loss time.</summary>
    public const float DeathCandidateDisplayWindow = 1f;

    /// <summary>Conservative estimated melee range for render classification.</summary>
    public const float ConservativeMeleeRange = 5.5f;

    /// <summary>Unannotated sampled-enemy fallback visual range.</summary>
    public const float EnemyVisionRadius = 60f;

    /// <summary>Unannotated sampled-enemy fallback visual half-angle in degrees.</summary>
    public const float EnemyVisionConeHalfAngleDeg = 60f;

    /// <summary>Duplicate raw damage suppression window.</summary>
    public const float DuplicateDamageWindow = 0.02f;

    /// <summary>Maximum interval from a DoT proc to its own damage/expiry.</summary>
    public const float DotSourceDamageWindow = 0.5f;

    /// <summary>Grace before treating a DoT as gone when a damage/applied event is missed.</summary>
    public const float DotChainExpiryGrace = TelemetryConstants.DotSourceDamageWindow;

    /// <summary>
    /// Time-aware fallback duration for DoTs whose exact remaining duration is unknown.
    /// </summary>
    public const float DotChainFallbackDuration = 2f;

    /// <summary>
    /// Maximum time between a recorded source-less hit and a new previously bounded sequence.
    /// </summary>
    public const float SourceLessSequenceMaxGap = 0.75f;

    /// <summary>
    /// Maximum age beyond the retention window for a source-less candidate enemy sample.
    /// </summary>
    public const float SourceLessCandidateSampleMaxAge = 0.5f;

    /// <summary>
    /// Maximum time between a candidate and the most recent directional projectile on a victim.
    /// </summary>
    public const float SourceLessCandidateTargetingWindow = 1f;

    /// <summary>
    /// Maximum candidate/victim distance used for source-less death-candidate inference.
    /// </summary>
    public const float SourceLessCandidateMaxDistance = 60f;

    /// <summary>
    /// Consecutive last samples required before credibility is proven without an immediate impact.
    /// </summary>
    public const int SourceLessCandidateConfirmations = 2;

    /// <summary>
    /// Distance within which an intermittent non-projectile candidate is physically plausible as context.
    /// </summary>
    public const float ImportantProjectileDistance = 12f;

    /// <summary>
    /// Uniform tangent-spline samples inserted inside each recorded path segment.
    /// </summary>
    public const int VisualPathSmoothingSamplesPerSegment = 8;
    /// <summary>Consecutive segment length beyond which no existing endpoint is bridged.</summary>
    public const float VisualPathSmoothingMaxSegmentDistance = 18f;
    /// <summary>
    /// Turn-angle limits for path smoothing in degrees. 70 is a sharp turn and 135 is close to a
    /// full reversal. How each is applied is decided where they are read.
    /// </summary>
    public const float VisualPathSmoothingMaxTurnAngleDeg = 70f;
    public const float VisualPathSmoothingReverseTurnAngleDeg = 135f;
}
