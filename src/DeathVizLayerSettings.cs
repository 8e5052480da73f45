/// <summary>
/// Holds the on/off switch for every visualisation layer plus the label density, and answers
/// IsVisible and ShouldDrawLabel queries by layer key. Presets rewrite the flags in bulk through
/// SetAll, and Minimal then re-enables a chosen subset, while the Custom preset only relabels
/// ActivePreset. A few members are fixed: ShowFullContextPaths and OverlayDepthTest read false,
/// HitFilter reads All, and assignments to them are discarded, so the context-path and saw-only
/// replay queries always answer false. CopyFrom and CreateCopy give an independent snapshot of the
/// flag values.
/// </summary>
public class DeathVizLayerSettings
{
    public bool ShowFullContextPaths { get => false; set { } }
    public DeathVizLabelDensityMode LabelDensity = DeathVizLabelDensityMode.None;
    public DeathVizHitFilterMode HitFilter { get => DeathVizHitFilterMode.All; set { } }
    public bool OverlayDepthTest { get => false; set { } }

    /// <summary>
    /// Attacker replay paths and the Attackers role layer both follow ShowAttackerPaths alone,
    /// while attacker context paths also need ShowFullContextPaths.
    /// </summary>
    public bool ShouldShowAttackerReplayPaths => ShowAttackerPaths;
    public bool ShouldShowSawOnlyReplayPaths => false;

    public bool ShouldShowAttackerContextPaths => ShowFullContextPaths && ShowAttackerPaths;
    public bool ShouldShowSawOnlyContextPaths => false;

    public bool ShouldShowAttackerRoleLayer => ShowAttackerPaths;
    public bool ShouldShowSawOnlyRoleLayer => ShowSawOnlyPaths;

    public void SetAttackerPaths(bool visible)
    {
        ShowAttackerPaths = visible;
    }

    public void SetSawOnlyPaths(bool visible)
    {
        ShowSawOnlyPaths = visible;
    }

    /// <summary>
    /// A dead flag takes precedence over alive, and an enemy with neither flag set is shown if
    /// either marker toggle is on. A null enemy is never shown.
    /// </summary>
    public bool ShouldShowEnemyLifeStatusMarker(EnemySnapshot enemy)
    {
        if (enemy == null) return false;
        if (enemy.is_dead)
        {
            return ShowDeadEnemyMarkers;
        }
        if (enemy.is_alive)
        {
            return ShowAliveEnemyMarkers;
        }
        return ShowDeadEnemyMarkers || ShowAliveEnemyMarkers;
    }

    /// <summary>
    /// Tags and labels share the same density setting, so turning tags off also turns labels off.
    /// </summary>
    public bool ShouldShowAnyLabels => LabelDensity != DeathVizLabelDensityMode.None;
    public bool ShouldShowAnyTags => ShouldShowAnyLabels;

    /// <summary>
    /// Setting true selects Minimal density, never All, and setting false selects None. Reading
    /// returns true for any density other than None, including All.
    /// </summary>
    public bool ShowLabels
    {
        get => ShouldShowAnyLabels;
        set => LabelDensity = value ? DeathVizLabelDensityMode.Minimal : DeathVizLabelDensityMode.None;
    }

    public bool ShowTags
    {
        get => ShowLabels;
        set => ShowLabels = value;
    }

    /// <summary>
    /// Field defaults give the same flags as ApplyFullAnalysisPreset: every layer on, FullAnalysis
    /// active, and label density None.
    /// </summary>
    public DeathVizLayerPreset ActivePreset = DeathVizLayerPreset.FullAnalysis;
    public bool ShowPlayerStart = true;
    public bool ShowPlayerPath = true;
    public bool ShowPlayerDeathLocation = true;
    public bool ShowKillerStart = true;
    public bool ShowKiller = true;
    public bool ShowKillerPath = true;
    public bool ShowAttackerPaths = true;
    public bool ShowSawOnlyPaths = true;
    public bool ShowPassiveEnemies = true;
    public bool ShowDeadEnemyMarkers = true;
    public bool ShowAliveEnemyMarkers = true;
    public bool ShowProjectileSpawn = true;
    public bool ShowProjectilePath = true;
    public bool ShowAttackEventReplay = true;
    public bool ShowProjectileHits = true;
    public bool ShowMeleeHits = true;
    public bool ShowBeamConeHits = true;
    public bool ShowAoeGroundHits = true;
    public bool ShowAoeBlastHits = true;
    public bool ShowDotHits = true;
    public bool ShowEnvironmentalHits = true;
    public bool ShowUnknownHits = true;
    public bool ShowDeathCandidates = true;

    public void ResetDefaults()
    {
        ApplyPreset(DeathVizLayerPreset.FullAnalysis);
    }

    /// <summary>
    /// Only relabels the preset as Custom; no layer flags change.
    /// </summary>
    public void MarkCustomPreset()
    {
        ActivePreset = DeathVizLayerPreset.Custom;
    }

    /// <summary>
    /// Any value other than Custom and Minimal, including an unknown enum value, falls through to
    /// the full-analysis preset.
    /// </summary>
    public void ApplyPreset(DeathVizLayerPreset preset)
    {
        if (preset == DeathVizLayerPreset.Custom)
        {
            ActivePreset = DeathVizLayerPreset.Custom;
            return;
        }

        ActivePreset = preset;
        switch (preset)
        {
            case DeathVizLayerPreset.Minimal:
                ApplyMinimalPreset();
                break;
            case DeathVizLayerPreset.FullAnalysis:
            default:
                ApplyFullAnalysisPreset();
                break;
        }
    }

    /// <summary>
    /// Order matters here. SetAll(false) first clears every flag and resets density to None. This
    /// method then turns the death point, killer, all eight hit layers, projectile spawn,
    /// projectile path and attack replay back on, and sets density to Minimal.
    /// </summary>
    private void ApplyMinimalPreset()
    {
        SetAll(false);
        ActivePreset = DeathVizLayerPreset.Minimal;
        ShowPlayerDeathLocation = true;
        ShowKiller = true;
        ShowProjectileHits = true;
        ShowMeleeHits = true;
        ShowBeamConeHits = true;
        ShowAoeGroundHits = true;
        ShowAoeBlastHits = true;
        ShowDotHits = true;
        ShowEnvironmentalHits = true;
        ShowUnknownHits = true;
        ShowProjectileSpawn = true;
        ShowProjectilePath = true;
        ShowAttackEventReplay = true;
        SetAttackerPaths(false);
        SetSawOnlyPaths(false);
        LabelDensity = DeathVizLabelDensityMode.Minimal;
        HitFilter = DeathVizHitFilterMode.All;
    }

    /// <summary>
    /// SetAll also resets density to None, so the full-analysis preset shows every layer but no
    /// labels.
    /// </summary>
    private void ApplyFullAnalysisPreset()
    {
        SetAll(true);
        ActivePreset = DeathVizLayerPreset.FullAnalysis;
        LabelDensity = DeathVizLabelDensityMode.None;
        HitFilter = DeathVizHitFilterMode.All;
    }

    /// <summary>
    /// Leaves ActivePreset unchanged and always resets label density to None, whatever the value of
    /// visible.
    /// </summary>
    public void SetAll(bool visible)
    {
        ShowFullContextPaths = visible;
        LabelDensity = DeathVizLabelDensityMode.None;
        ShowPlayerStart = visible;
        ShowPlayerPath = visible;
        ShowPlayerDeathLocation = visible;
        ShowKillerStart = visible;
        ShowKiller = visible;
        ShowKillerPath = visible;
        SetAttackerPaths(visible);
        SetSawOnlyPaths(visible);
        ShowPassiveEnemies = visible;
        ShowDeadEnemyMarkers = visible;
        ShowAliveEnemyMarkers = visible;
        ShowProjectileSpawn = visible;
        ShowProjectilePath = visible;
        ShowAttackEventReplay = visible;
        ShowProjectileHits = visible;
        ShowMeleeHits = visible;
        ShowBeamConeHits = visible;
        ShowAoeGroundHits = visible;
        ShowAoeBlastHits = visible;
        ShowDotHits = visible;
        ShowEnvironmentalHits = visible;
        ShowUnknownHits = visible;
        ShowDeathCandidates = visible;
    }

    /// <summary>
    /// Unknown or null keys fall to the default case and count as visible, so a layer missing from
    /// this switch is never hidden. Grouped keys resolve through the derived properties; for
    /// example, EnemyStatusMarkers is visible when either the dead or the alive marker toggle is
    /// on.
    /// </summary>
    public bool IsVisible(string layerKey)
    {
        switch (layerKey)
        {
            case DeathVizLayerControls.PlayerStart: return ShowPlayerStart;
            case DeathVizLayerControls.PlayerPath: return ShowPlayerPath;
            case DeathVizLayerControls.PlayerDeathLocation: return ShowPlayerDeathLocation;
            case DeathVizLayerControls.KillerStart: return ShowKillerStart;
            case DeathVizLayerControls.Killer: return ShowKiller;
            case DeathVizLayerControls.KillerPath: return ShowKillerPath;
            case DeathVizLayerControls.Attackers: return ShouldShowAttackerRoleLayer;
            case DeathVizLayerControls.AttackerMovementPaths: return ShouldShowAttackerContextPaths;
            case DeathVizLayerControls.AttackerReplayPaths: return ShouldShowAttackerReplayPaths;
            case DeathVizLayerControls.SawButDidNotAttack: return ShouldShowSawOnlyRoleLayer;
            case DeathVizLayerControls.SawOnlyMovementPaths: return ShouldShowSawOnlyContextPaths;
            case DeathVizLayerControls.SawOnlyReplayPaths: return ShouldShowSawOnlyReplayPaths;
            case DeathVizLayerControls.PassiveEnemies: return ShowPassiveEnemies;
            case DeathVizLayerControls.EnemyStatusMarkers: return ShowDeadEnemyMarkers || ShowAliveEnemyMarkers;
            case DeathVizLayerControls.DeadEnemyStatusMarkers: return ShowDeadEnemyMarkers;
            case DeathVizLayerControls.AliveEnemyStatusMarkers: return ShowAliveEnemyMarkers;
            case DeathVizLayerControls.ProjectileSpawn: return ShowProjectileSpawn;
            case DeathVizLayerControls.ProjectilePath: return ShowProjectilePath;
            case DeathVizLayerControls.AttackEventReplay: return ShowAttackEventReplay;
            case DeathVizLayerControls.ProjectileHits: return ShowProjectileHits;
            case DeathVizLayerControls.MeleeHits: return ShowMeleeHits;
            case DeathVizLayerControls.BeamConeHits: return ShowBeamConeHits;
            case DeathVizLayerControls.AoeGroundHits: return ShowAoeGroundHits;
            case DeathVizLayerControls.AoeBlastHits: return ShowAoeBlastHits;
            case DeathVizLayerControls.DotHits: return ShowDotHits;
            case DeathVizLayerControls.EnvironmentalHits: return ShowEnvironmentalHits;
            case DeathVizLayerControls.UnknownHits: return ShowUnknownHits;
            case DeathVizLayerControls.DeathCandidates: return ShowDeathCandidates;
            default: return true;
        }
    }

    /// <summary>
    /// Delegates to DeathVizLabelPolicy, so label gating uses the current density together with the
    /// layer key.
    /// </summary>
    public bool ShouldDrawLabel(string layerKey, string text)
    {
        return DeathVizLabelPolicy.ShouldDrawForDensity(LabelDensity, layerKey, text);
    }

    /// <summary>
    /// A null source leaves this object unchanged. Assignments to the fixed-value properties have
    /// no effect, so only LabelDensity, ActivePreset and the field flags are actually copied.
    /// </summary>
    public void CopyFrom(DeathVizLayerSettings source)
    {
        if (source == null) return;

        ShowFullContextPaths = source.ShowFullContextPaths;
        LabelDensity = source.LabelDensity;
        HitFilter = source.HitFilter;
        OverlayDepthTest = source.OverlayDepthTest;
        ActivePreset = source.ActivePreset;

        ShowPlayerStart = source.ShowPlayerStart;
        ShowPlayerPath = source.ShowPlayerPath;
        ShowPlayerDeathLocation = source.ShowPlayerDeathLocation;
        ShowKillerStart = source.ShowKillerStart;
        ShowKiller = source.ShowKiller;
        ShowKillerPath = source.ShowKillerPath;
        ShowAttackerPaths = source.ShowAttackerPaths;
        ShowSawOnlyPaths = source.ShowSawOnlyPaths;
        ShowPassiveEnemies = source.ShowPassiveEnemies;
        ShowDeadEnemyMarkers = source.ShowDeadEnemyMarkers;
        ShowAliveEnemyMarkers = source.ShowAliveEnemyMarkers;
        ShowProjectileSpawn = source.ShowProjectileSpawn;
        ShowProjectilePath = source.ShowProjectilePath;
        ShowAttackEventReplay = source.ShowAttackEventReplay;
        ShowProjectileHits = source.ShowProjectileHits;
        ShowMeleeHits = source.ShowMeleeHits;
        ShowBeamConeHits = source.ShowBeamConeHits;
        ShowAoeGroundHits = source.ShowAoeGroundHits;
        ShowAoeBlastHits = source.ShowAoeBlastHits;
        ShowDotHits = source.ShowDotHits;
        ShowEnvironmentalHits = source.ShowEnvironmentalHits;
        ShowUnknownHits = source.ShowUnknownHits;
        ShowDeathCandidates = source.ShowDeathCandidates;
    }

    /// <summary>
    /// The new instance starts from field defaults and is then overwritten, so it shares no state
    /// with this one.
    /// </summary>
    public DeathVizLayerSettings CreateCopy()
    {
        var copy = new DeathVizLayerSettings();
        copy.CopyFrom(this);
        return copy;
    }
}
