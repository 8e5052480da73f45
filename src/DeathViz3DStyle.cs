/*
 * Holds the fixed visual vocabulary for the 3D death replay: line widths, marker and area sizes,
 * alpha ranges, UI panel dimensions and colors, all as constants or static readonly values. Most
 * sizes are a raw factor times one of three shared multipliers, so editing WidthScale, MarkerScale
 * or RadiusScale rescales whole families at once. The code does not read path widths and several
 * attacker and saw-only colors directly. Instead, getter methods pass the built-in default into
 * the matching DeathVizVisualConfig method and return its answer. Gradient builders and time-color
 * lerps turn start/end color pairs into values along a path or replay, and GetLegendsPanelRect
 * places a fixed-size panel from the current screen size.
 */
using UnityEngine;
using System;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.UI;
using BepInEx;
using BepInEx.Logging;
using Object = UnityEngine.Object;
using UnityEngine.UI;
using TMPro;

public static class DeathViz3DStyle
{
    /// <summary>
    /// Shared multiplier for widths written as a raw factor times WidthScale; with 0.1,
    /// HitProjectilePathWidth is 0.18 × 0.1 = 0.018. Widths given as plain literals, such as the
    /// 0.008 entity paths, do not follow it.
    /// </summary>
    public const float WidthScale = 0.1f;
    /// <summary>
    /// Shared multiplier for marker sizes, cone dimensions and several heights;
    /// PlayerStartMarkerScale works out to 0.55 × 0.3333 ≈ 0.183.
    /// </summary>
    public const float MarkerScale = 0.3333f;
    /// <summary>
    /// In this class it scales only the two 3D enemy role ring radii, for example 1.2 × 0.3333 ≈
    /// 0.4 for the normal ring.
    /// </summary>
    public const float RadiusScale = 0.3333f;

    /// <summary>
    /// The base context widths for every entity kind are equal literals. Callers get per-role
    /// values through the Get*ContextPathWidth methods, which hand these defaults to
    /// DeathVizVisualConfig.
    /// </summary>
    public const float EntityContextPathWidth = 0.008f;
    public const float PlayerPathWidth = 0.008f;
    public const float KillerPathWidth = 0.008f;
    public const float AttackerMovementPathWidth = 0.008f;
    public const float SawOnlyMovementPathWidth = 0.008f;

    /// <summary>
    /// ProjectilePathWidth is a literal 0.012, while the hit and killing variants are WidthScale
    /// products, 0.018 and 0.026. The ordering plain &lt; hit &lt; killing therefore holds only
    /// while WidthScale stays above about 0.067 (0.012 / 0.18).
    /// </summary>
    public const float ProjectilePathWidth = 0.012f;
    public const float HitProjectilePathWidth = 0.18f * WidthScale;
    public const float KillingProjectilePathWidth = 0.26f * WidthScale;
    /// <summary>
    /// Replay paths are 6.25 times the context width: 0.008 × 6.25 = 0.05. Player and killer active
    /// trails reuse that value, so changing EntityContextPathWidth widens context paths, replay
    /// paths and both active trails together.
    /// </summary>
    public const float EntityReplayPathWidth = EntityContextPathWidth * 6.25f;
    public const float PlayerActiveTrailWidth = EntityReplayPathWidth;
    public const float KillerActiveTrailWidth = EntityReplayPathWidth;
    public const float ProjectileActiveTrailWidth = ProjectilePathWidth;
    /// <summary>
    /// Active trail widths for hit and killing projectiles are literals, independent of WidthScale,
    /// unlike their static path widths.
    /// </summary>
    public const float HitProjectileActiveTrailWidth = 0.017f;
    public const float KillingProjectileActiveTrailWidth = 0.024f;
    public const float ActiveProjectileTrailWidthMultiplier = 1.25f;

    /// <summary>
    /// Each width getter pairs one role with either the context or the replay default. It returns
    /// whatever the corresponding DeathVizVisualConfig method yields for that default; the constant
    /// itself is only the value passed in.
    /// </summary>
    public static float GetPlayerContextPathWidth()
    {
        return DeathVizVisualConfig.Player3DContextPathWidth(EntityContextPathWidth);
    }

    public static float GetPlayerReplayPathWidth()
    {
        return DeathVizVisualConfig.Player3DReplayPathWidth(EntityReplayPathWidth);
    }

    public static float GetKillerContextPathWidth()
    {
        return DeathVizVisualConfig.Killer3DContextPathWidth(EntityContextPathWidth);
    }

    public static float GetKillerReplayPathWidth()
    {
        return DeathVizVisualConfig.Killer3DReplayPathWidth(EntityReplayPathWidth);
    }

    public static float GetAttackerContextPathWidth()
    {
        return DeathVizVisualConfig.Attacker3DContextPathWidth(EntityContextPathWidth);
    }

    public static float GetAttackerReplayPathWidth()
    {
        return DeathVizVisualConfig.Attacker3DReplayPathWidth(EntityReplayPathWidth);
    }

    public static float GetSawOnlyContextPathWidth()
    {
        return DeathVizVisualConfig.SawOnly3DContextPathWidth(EntityContextPathWidth);
    }

    public static float GetSawOnlyReplayPathWidth()
    {
        return DeathVizVisualConfig.SawOnly3DReplayPathWidth(EntityReplayPathWidth);
    }

    /// <summary>
    /// Marker sizes follow one tier pattern, each times MarkerScale. Player start, killer and death
    /// markers share 0.55, attackers use 0.42, saw-only 0.36, and passive and projectile spawn
    /// markers 0.28. Relative sizes therefore stay fixed when MarkerScale changes.
    /// </summary>
    public const float PlayerStartMarkerScale = 0.55f * MarkerScale;
    public const float KillerMarkerScale = 0.55f * MarkerScale;
    public const float PlayerDeathMarkerScale = 0.55f * MarkerScale;
    public const float AttackerMarkerScale = 0.42f * MarkerScale;
    public const float SawOnlyMarkerScale = 0.36f * MarkerScale;
    public const float PassiveEnemyMarkerScale = 0.28f * MarkerScale;
    public const float ProjectileSpawnMarkerScale = 0.28f * MarkerScale;
    public const float ProjectileHitSphereScale = 0.42f * MarkerScale;
    public const float ProjectileKillingHitSphereScale = 0.66f * MarkerScale;
    public const float ProjectilePathEndConeLength = 0.85f * MarkerScale;
    public const float ProjectilePathEndConeRadius = 0.24f * MarkerScale;
    /// <summary>
    /// Projectile end cones grow with importance: plain 0.85 by 0.24, hit 1 by 0.28, killing 1.18
    /// by 0.34, length by radius, all times MarkerScale.
    /// </summary>
    public const float HitProjectilePathEndConeLength = 1f * MarkerScale;
    public const float HitProjectilePathEndConeRadius = 0.28f * MarkerScale;
    public const float KillingProjectilePathEndConeLength = 1.18f * MarkerScale;
    public const float KillingProjectilePathEndConeRadius = 0.34f * MarkerScale;
    public const float MeleeHitCubeScale = 0.52f * MarkerScale;
    public const float KillingMeleeHitCubeScale = 0.72f * MarkerScale;
    public const float GenericHitSphereScale = 0.42f * MarkerScale;
    public const float KillingHitMarkerScale = 0.66f * MarkerScale;
    public const float BeamConeHitMarkerScale = 0.38f * MarkerScale;
    public const float AoeHitMarkerScale = 0.42f * MarkerScale;
    public const float DotHitMarkerScale = 0.34f * MarkerScale;
    public const float EnvironmentHitMarkerScale = 0.34f * MarkerScale;

    /// <summary>
    /// ActivePlayerMarkerScale aliases the start marker. The active killer and projectile tiers
    /// have their own factors, rising 0.5, 0.65, 0.8 from plain to killing projectile.
    /// </summary>
    public const float ActivePlayerMarkerScale = PlayerStartMarkerScale;
    public const float ActiveKillerMarkerScale = 0.7f * MarkerScale;
    public const float ActiveProjectileMarkerScale = 0.5f * MarkerScale;
    public const float ActiveHitProjectileMarkerScale = 0.65f * MarkerScale;
    public const float ActiveKillingProjectileMarkerScale = 0.8f * MarkerScale;

    public const float DeathCandidateMarkerScale = 0.34f * MarkerScale;
    /// <summary>
    /// The DeathCandidate Y offsets are plain world values, not MarkerScale products, so rescaling
    /// markers does not move candidates up or down.
    /// </summary>
    public const float DeathCandidateBaseYOffset = 0.75f;
    public const float DeathCandidateGrayscaleExtraYOffset = 0.55f;
    /// <summary>
    /// Stack counts are whole numbers, 4 or 5 when killing. Sphere size, vertical spacing and side
    /// offset are all MarkerScale products (spacing ≈ 0.073), so the stack keeps its proportions
    /// when markers are rescaled.
    /// </summary>
    public const int DotStackCount = 4;
    public const int KillingDotStackCount = 5;
    public const float DotStackSphereScale = 0.18f * MarkerScale;
    public const float KillingDotStackSphereScale = 0.22f * MarkerScale;
    public const float DotStackVerticalSpacing = 0.22f * MarkerScale;
    public const float DotStackSideOffset = 0.06f * MarkerScale;
    public const float KillerToDeathTetherWidth = 0.008f;
    public const float BeamConeHitLineWidth = 0.1f * WidthScale;
    public const float KillingBeamConeHitLineWidth = 0.18f * WidthScale;
    public const float BeamConeTargetRingRadius = 1.4f * MarkerScale;
    /// <summary>
    /// Area radii use a literal 0.3333 rather than MarkerScale or RadiusScale, so changing those
    /// multipliers leaves them alone. Ground radius is 5 × 0.3333 = 1.6665, and the other variants
    /// derive from it: killing ground 1.9998, persistent 1.6665, killing persistent 1.9998.
    /// </summary>
    public const float GroundAoeRadius = 5f * 0.3333f;
    public const float KillingGroundAoeRadius = GroundAoeRadius * 1.2f;
    public const float PersistentAreaRadius = GroundAoeRadius;
    public const float KillingPersistentAreaRadius = GroundAoeRadius * 1.2f;
    public const float PersistentAreaWallHeight = 1.4f * MarkerScale;
    /// <summary>
    /// Persistent area alpha is 0.62 when static and ranges from 0.5 to 0.8 for replay; the static
    /// value lies inside that range.
    /// </summary>
    public const float PersistentAreaStaticAlpha = 0.62f;
    public const float PersistentAreaReplayMinAlpha = 0.5f;
    public const float PersistentAreaReplayMaxAlpha = 0.8f;
    public const int PersistentAreaXGridSize = 3;
    public const float PersistentAreaXGridExtentMultiplier = 0.52f;
    public const float PersistentAreaXPatternRadiusMultiplier = 0.8f;
    public const float PersistentAreaXHalfLengthMultiplier = 0.11f;
    public const float PersistentAreaXStrokeHalfWidthMultiplier = 0.02f;
    public const int GroundAoeConeCount = 9;
    public const float GroundAoeConeLength = 0.7f * MarkerScale;
    public const float GroundAoeConeRadius = 0.2f * MarkerScale;
    public const float GroundAoeConePlacementRadiusMultiplier = 0.72f;
    /// <summary>
    /// Blast radius is 4 × 0.3333 = 1.3332. The killing blast is 1.25 times that, 1.6665, equal to
    /// the plain ground radius, and the melee range ring is half the blast radius, 0.6666.
    /// </summary>
    public const float BlastAoeRadius = 4f * 0.3333f;
    public const float KillingBlastAoeRadius = BlastAoeRadius * 1.25f;
    public const float MeleeRangeRingRadius = BlastAoeRadius * 0.5f;
    public const float AoeRingWidth = 0.05f * WidthScale;
    public const int RingSegments = 96;

    public const float BeamConeCrosshairRadius = 0.85f * MarkerScale;

    /// <summary>
    /// Blast sphere alphas are very low: 0.045 when static, within a 0.012 to 0.065 replay range.
    /// </summary>
    public const float AoeBlastSphereStaticAlpha = 0.045f;
    public const float AoeBlastSphereReplayMinAlpha = 0.012f;
    public const float AoeBlastSphereReplayMaxAlpha = 0.065f;
    public const float LineWidthReferenceDistance = 45f;
    public const float LineWidthDistanceScalePower = 0.35f;
    public const float LineWidthMaxDistanceMultiplier = 5f;
    public const float LineWidthMinScreenPixels = 2f;
    public const float LineWidthMaxWorldWidth = 0.2f;
    /// <summary>
    /// Responsive path constants come in ordered pairs: near 8 and far 180 distances, 0.85 and 1.35
    /// multipliers, and screen pixels min 2.75 &lt; reference 3.25 &lt; max 5.
    /// </summary>
    public const float ResponsivePathNearDistance = 8f;
    public const float ResponsivePathFarDistance = 180f;
    public const float ResponsivePathMinimumWidthDistance = 3f;
    public const float ResponsivePathReferenceScreenPixels = 3.25f;
    public const float ResponsivePathMinScreenPixels = 2.75f;
    public const float ResponsivePathMaxScreenPixels = 5f;
    public const float ResponsivePathNearMultiplier = 0.85f;
    public const float ResponsivePathFarMultiplier = 1.35f;
    public const float ResponsivePathWidthResponseSpeed = 12f;

    /// <summary>
    /// Builds a new two-stop Gradient with one color key and one alpha key at each end. Alpha is
    /// read from the colors' own a channel, so the path changes in opacity as well as hue. Each
    /// call allocates a fresh instance, so callers may modify the result without touching other
    /// gradients. Example: start alpha 0.7 and end alpha 0.95 give an alpha ramp from 0.7 at time 0
    /// to 0.95 at time 1.
    /// </summary>
    public static Gradient CreateGradient(Color start, Color end)
    {
        var gradient = new Gradient();
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(start, 0f),
                new GradientColorKey(end, 1f)
            },
            new[]
            {
                new GradientAlphaKey(start.a, 0f),
                new GradientAlphaKey(end.a, 1f)
            });
        return gradient;
    }

    /// <summary>
    /// Player, killer and projectile gradients read the static color pairs directly. The attacker
    /// and saw-only gradients go through the configurable color getters instead.
    /// </summary>
    public static Gradient CreatePlayerPathTimeGradient()
    {
        return CreateGradient(PlayerPathTimeStartColor, PlayerPathTimeEndColor);
    }

    public static Gradient CreateKillerPathTimeGradient()
    {
        return CreateGradient(KillerPathTimeStartColor, KillerPathTimeEndColor);
    }

    /// <summary>
    /// Returns DeathVizVisualConfig's result for the built-in attacker start color. The gradient
    /// builders call these getters at each use rather than caching.
    /// </summary>
    public static Color GetAttackerMovementPathTimeStartColor()
    {
        return DeathVizVisualConfig.AttackerPathStartColor(AttackerPathTimeStartColor);
    }

    public static Color GetAttackerMovementPathTimeEndColor()
    {
        return DeathVizVisualConfig.AttackerPathEndColor(AttackerPathTimeEndColor);
    }

    public static Color GetSawOnlyMovementPathTimeStartColor()
    {
        return DeathVizVisualConfig.SawOnlyPathStartColor(SawOnlyPathTimeStartColor);
    }

    public static Color GetSawOnlyMovementPathTimeEndColor()
    {
        return DeathVizVisualConfig.SawOnlyPathEndColor(SawOnlyPathTimeEndColor);
    }

    public static Gradient CreateAttackerMovementPathTimeGradient()
    {
        return CreateGradient(GetAttackerMovementPathTimeStartColor(), GetAttackerMovementPathTimeEndColor());
    }

    public static Gradient CreateSawOnlyMovementPathTimeGradient()
    {
        return CreateGradient(GetSawOnlyMovementPathTimeStartColor(), GetSawOnlyMovementPathTimeEndColor());
    }

    public static Gradient CreateProjectilePathTimeGradient()
    {
        return CreateGradient(ProjectilePathTimeStartColor, ProjectilePathTimeEndColor);
    }

    public static Gradient CreateHitProjectilePathTimeGradient()
    {
        return CreateGradient(HitProjectilePathTimeStartColor, HitProjectilePathTimeEndColor);
    }

    public static Gradient CreateKillingProjectilePathTimeGradient()
    {
        return CreateGradient(KillingProjectilePathTimeStartColor, KillingProjectilePathTimeEndColor);
    }

    /// <summary>
    /// Normalized time is clamped to 0–1 before the lerp, so 1.4 yields the end color exactly and
    /// -0.2 the start color. At 0.5 the player color is halfway: (0.35, 0.55, 1, 1).
    /// </summary>
    public static Color GetActivePlayerTimeColor(float normalizedTime)
    {
        return Color.Lerp(ActivePlayerTimeStartColor, ActivePlayerTimeEndColor, Mathf.Clamp01(normalizedTime));
    }

    public static Color GetActiveKillerTimeColor(float normalizedTime)
    {
        return Color.Lerp(ActiveKillerTimeStartColor, ActiveKillerTimeEndColor, Mathf.Clamp01(normalizedTime));
    }

    public static Color GetActiveAttackerTimeStartColor()
    {
        return DeathVizVisualConfig.AttackerReplayStartColor(ActiveAttackerTimeStartColor);
    }

    public static Color GetActiveAttackerTimeEndColor()
    {
        return DeathVizVisualConfig.AttackerReplayEndColor(ActiveAttackerTimeEndColor);
    }

    public static Color GetActiveSawOnlyTimeStartColor()
    {
        return DeathVizVisualConfig.SawOnlyReplayStartColor(ActiveSawOnlyTimeStartColor);
    }

    public static Color GetActiveSawOnlyTimeEndColor()
    {
        return DeathVizVisualConfig.SawOnlyReplayEndColor(ActiveSawOnlyTimeEndColor);
    }

    /// <summary>
    /// Attacker and saw-only lerps fetch both endpoints through the config getters on every call,
    /// so each sample costs two DeathVizVisualConfig calls.
    /// </summary>
    public static Color GetActiveAttackerTimeColor(float normalizedTime)
    {
        return Color.Lerp(GetActiveAttackerTimeStartColor(), GetActiveAttackerTimeEndColor(), Mathf.Clamp01(normalizedTime));
    }

    public static Color GetActiveSawOnlyTimeColor(float normalizedTime)
    {
        return Color.Lerp(GetActiveSawOnlyTimeStartColor(), GetActiveSawOnlyTimeEndColor(), Mathf.Clamp01(normalizedTime));
    }

    /// <summary>
    /// The color depends only on the two flags, and killing wins over hit. A projectile that both
    /// hit and killed returns ActiveKillingProjectileColor, and normalizedTime does not affect the
    /// result.
    /// </summary>
    public static Color GetActiveProjectileTimeColor(float normalizedTime, bool hitPlayer, bool killingProjectile)
    {
        if (killingProjectile)
            return ActiveKillingProjectileColor;
        if (hitPlayer)
            return ActiveHitProjectileColor;
        return ActiveProjectileColor;
    }

    /// <summary>
    /// Anchors the legends panel one margin in from the far horizontal and vertical edges, using
    /// the live Screen size. On 1920×1080, x = 1920 − 410 − 20 = 1490 and y = 1080 − 345 − 20 =
    /// 715.
    /// </summary>
    public static Rect GetLegendsPanelRect()
    {
        // Max keeps the origin at least one margin from the near edges. On a 400-wide screen, 400
        // − 410 − 20 = −30 becomes 20, and the fixed 410 width then runs past the far edge.
        float x = Mathf.Max(LegendsPanelScreenMargin, Screen.width - LegendsPanelWidth - LegendsPanelScreenMargin);
        float y = Mathf.Max(LegendsPanelScreenMargin, Screen.height - LegendsPanelHeight - LegendsPanelScreenMargin);
        // Only the position is rounded to whole pixels; width and height stay at the constant
        // values.
        return new Rect(Mathf.Round(x), Mathf.Round(y), LegendsPanelWidth, LegendsPanelHeight);
    }

    /// <summary>
    /// The legends width, height and margin are combined with Screen.width and Screen.height, so
    /// they are in screen pixels, unlike the world-unit sizes above.
    /// </summary>
    public const float DeathAnalysisPanelWidth = 360f;
    public const float DeathAnalysisPanelHeight = 224f;
    public const float LegendsPanelWidth = 410f;
    public const float LegendsPanelHeight = 345f;
    public const float LegendsPanelGap = 8f;
    public const float LegendsPanelScreenMargin = 20f;
    public const int WorldLabelFontSize = 16;
    public const float WorldLabelWidth = 560f;
    public const float WorldLabelHeight = 24f;
    public const float WorldLabelShadowOffsetX = 1f;
    public const float WorldLabelShadowOffsetY = 1f;
    public const int HoverTooltipFontSize = 14;
    public const float HoverTooltipMinWidth = 180f;
    public const float HoverTooltipMaxWidth = 420f;
    public const float HoverTooltipPadding = 8f;
    public const float HoverTooltipOffsetX = 18f;
    public const float HoverTooltipOffsetY = 18f;
    public const float HoverTooltipMarkerRadiusPx = 18f;
    public const float HoverTooltipConeRadiusPx = 20f;
    public const float HoverTooltipPathRadiusPx = 11f;
    public const float HoverTooltipGeometryPaddingPx = 6f;
    public const float HoverTooltipReticleOuterSize = 8f;
    public const float HoverTooltipReticleInnerSize = 4f;
    public const float StatusPanelWidth = 230f;
    public const float StatusPanelHeight = 166f;
    public const float StatusPanelScreenMargin = 20f;
    public const float ControlStripWidth = 845f;
    public const float ControlStripHeight = 50f;
    public const float ControlStripCellGap = 4f;
    /// <summary>
    /// The bottom margin and layer panel X reuse StatusPanelScreenMargin. Changing that one value
    /// moves the status panel margin, the control strip bottom margin and the layer panel left edge
    /// together.
    /// </summary>
    public const float ControlStripBottomMargin = StatusPanelScreenMargin;
    public const float PresetsPanelWidth = 315f;
    public const float LayerPanelX = StatusPanelScreenMargin;
    public const float LayerPanelY = 216f;
    public const float LayerPanelWidth = 315f;
    public const float LayerPanelHeight = 720f;
    public const float LayerPanelRowHeight = 22f;
    public const float ReplayPanelWidth = 470f;
    public const float ReplayPanelHeight = 82f;
    public const float ReplayButtonGap = 8f;
    public const float ReplayButtonRowHeight = 50f;
    public const float ReplayPanelTopMargin = 20f;

    /// <summary>
    /// These colors are static readonly fields, so their initializers run in declaration order when
    /// the class is first used. An alias such as AttackLabelColor = DeathColor only works because
    /// DeathColor is declared above it. Moving a source color below its alias would give the alias
    /// the default transparent black.
    /// </summary>
    public static readonly Color PlayerColor = new Color(0.15f, 0.9f, 1f, 1f);
    public static readonly Color PlayerPathColor = new Color(0.2f, 0.8f, 1f, 0.35f);
    public static readonly Color ActivePlayerColor = new Color(0.10f, 1f, 1f, 1f);
    public static readonly Color DeathColor = new Color(1f, 0f, 0f, 1f);
    public static readonly Color AttackLabelColor = DeathColor;
    /// <summary>
    /// The four enemy role colors are the sources for the role and overlay aliases below; for
    /// example, KillerColor and EnemyOverlayKillerColor both copy EnemyRoleKillerColor.
    /// </summary>
    public static readonly Color EnemyRoleKillerColor = new Color(1f, 0.04f, 0.04f, 1f);
    public static readonly Color EnemyRoleAttackerColor = new Color(1f, 0.45f, 0.05f, 1f);
    public static readonly Color EnemyRoleSawOnlyColor = new Color(0.45f, 1f, 0.25f, 1f);
    public static readonly Color EnemyRolePassiveColor = new Color(0.88f, 0.88f, 0.88f, 1f);
    public static readonly Color KillerColor = EnemyRoleKillerColor;
    public static readonly Color KillerPathColor = new Color(1f, 0.05f, 0.05f, 0.35f);
    public static readonly Color ActiveKillerColor = DeathColor;
    public static readonly Color AttackerColor = EnemyRoleAttackerColor;
    public static readonly Color AttackerMovementPathColor = new Color(1f, 0.45f, 0.05f, 0.7f);
    public static readonly Color SawOnlyColor = EnemyRoleSawOnlyColor;
    public static readonly Color SawOnlyMovementPathColor = new Color(0.45f, 1f, 0.25f, 0.65f);
    public static readonly Color PassiveEnemyColor = EnemyRolePassiveColor;
    /// <summary>
    /// NormalAttackColor feeds the hit projectile path, the active hit projectile and every
    /// per-kind hit color except EnvironmentHitColor, which has its own cyan. DeathColor likewise
    /// feeds the label, lethal, killing projectile and active killer colors.
    /// </summary>
    public static readonly Color NormalAttackColor = new Color(1f, 0.45f, 0.05f, 1f);
    public static readonly Color LethalAttackColor = DeathColor;
    /// <summary>
    /// The alive fallback and alive status colors hold identical values but are separate fields, so
    /// editing one does not change the other.
    /// </summary>
    public static readonly Color EnemyRoleAliveFallbackColor = new Color(0.15f, 0.95f, 1f, 1f);
    public static readonly Color EnemyStatusAliveColor = new Color(0.15f, 0.95f, 1f, 1f);
    public static readonly Color EnemyStatusDeadColor = new Color(0.18f, 0.32f, 0.75f, 1f);
    public static readonly Color EnemyStatusUnknownColor = new Color(1f, 1f, 1f, 1f);
    public static readonly Color EnemyOverlayKillerColor = EnemyRoleKillerColor;
    public static readonly Color EnemyOverlayAttackerColor = EnemyRoleAttackerColor;
    public static readonly Color EnemyOverlaySawOnlyColor = EnemyRoleSawOnlyColor;
    public static readonly Color EnemyOverlayPassiveColor = EnemyRolePassiveColor;
    public static readonly Color ProjectileSpawnColor = new Color(1f, 0.88f, 0f, 1f);
    public static readonly Color ProjectilePathColor = ProjectileSpawnColor;
    public static readonly Color HitProjectilePathColor = NormalAttackColor;
    public static readonly Color KillingProjectilePathColor = DeathColor;
    public static readonly Color ActiveProjectileColor = ProjectileSpawnColor;
    public static readonly Color ActiveHitProjectileColor = NormalAttackColor;
    public static readonly Color ActiveKillingProjectileColor = DeathColor;
    /// <summary>
    /// Path time colors run from an alpha near 0.7 at the start to 0.95 at the end (killing
    /// projectiles 0.75 to 1) and feed CreateGradient. The Active* time colors below use similar
    /// hues at full alpha.
    /// </summary>
    public static readonly Color PlayerPathTimeStartColor = new Color(0.65f, 1f, 1f, 0.7f);
    public static readonly Color PlayerPathTimeEndColor = new Color(0f, 0.1f, 1f, 0.95f);
    public static readonly Color KillerPathTimeStartColor = new Color(1f, 0.85f, 0.2f, 0.70f);
    public static readonly Color KillerPathTimeEndColor = new Color(1f, 0.0f, 0.0f, 0.95f);
    public static readonly Color AttackerPathTimeStartColor = new Color(1f, 0.76f, 0.4f, 0.7f);
    public static readonly Color AttackerPathTimeEndColor = new Color(0.8f, 0.29f, 0f, 0.95f);
    public static readonly Color SawOnlyPathTimeStartColor = new Color(0.71f, 1f, 0.6f, 0.7f);
    public static readonly Color SawOnlyPathTimeEndColor = new Color(0.22f, 1f, 0.22f, 0.95f);
    public static readonly Color ProjectilePathTimeStartColor = new Color(1f, 1f, 0.2f, 0.7f);
    public static readonly Color ProjectilePathTimeEndColor = new Color(1f, 0.35f, 0.0f, 0.95f);
    public static readonly Color HitProjectilePathTimeStartColor = new Color(1f, 0.68f, 0.1f, 0.7f);
    public static readonly Color HitProjectilePathTimeEndColor = new Color(1f, 0.42f, 0.04f, 0.95f);
    public static readonly Color KillingProjectilePathTimeStartColor = new Color(1f, 0.06f, 0.06f, 0.75f);
    public static readonly Color KillingProjectilePathTimeEndColor = new Color(1f, 0f, 0f, 1f);
    public static readonly Color ActivePlayerTimeStartColor = new Color(0.70f, 1f, 1f, 1f);
    public static readonly Color ActivePlayerTimeEndColor = new Color(0.00f, 0.1f, 1.00f, 1f);
    public static readonly Color ActiveKillerTimeStartColor = new Color(1f, 0.8f, 0.2f, 1f);
    public static readonly Color ActiveKillerTimeEndColor = new Color(1f, 0f, 0f, 1f);
    public static readonly Color ActiveAttackerTimeStartColor = new Color(1f, 0.76f, 0.4f, 1f);
    public static readonly Color ActiveAttackerTimeEndColor = new Color(0.8f, 0.29f, 0f, 1f);
    public static readonly Color ActiveSawOnlyTimeStartColor = new Color(0.71f, 1f, 0.6f, 1f);
    public static readonly Color ActiveSawOnlyTimeEndColor = new Color(0.22f, 1f, 0.22f, 1f);
    public static readonly Color ActiveProjectileTimeStartColor = new Color(1f, 1f, 0.15f, 1f);
    public static readonly Color ActiveProjectileTimeEndColor = new Color(1f, 0.3f, 0f, 1f);
    public static readonly Color ActiveHitProjectileTimeStartColor = new Color(1f, 0.68f, 0.1f, 1f);
    public static readonly Color ActiveHitProjectileTimeEndColor = new Color(1f, 0.42f, 0.04f, 1f);
    public static readonly Color ActiveKillingProjectileTimeStartColor = new Color(1f, 0.08f, 0.08f, 1f);
    public static readonly Color ActiveKillingProjectileTimeEndColor = new Color(1f, 0f, 0f, 1f);
    public static readonly Color ProjectileHitColor = NormalAttackColor;
    public static readonly Color MeleeHitColor = NormalAttackColor;
    public static readonly Color BeamConeHitColor = NormalAttackColor;
    public static readonly Color AoeGroundHitColor = NormalAttackColor;
    public static readonly Color AoeBlastHitColor = NormalAttackColor;
    public static readonly Color DotHitColor = NormalAttackColor;
    public static readonly Color UnknownHitColor = NormalAttackColor;
    public static readonly Color EnvironmentHitColor = new Color(0.00f, 0.92f, 1.00f, 1f);
    public static readonly Color DeathCandidateColor = new Color(1f, 0.20f, 0.85f, 1f);
    public static readonly Color LegendNeutralGeometryColor = new Color(0.72f, 0.72f, 0.72f, 1f);
    public static readonly Color WorldLabelShadowColor = new Color(0f, 0f, 0f, 0.7f);
    public static readonly Color HoverTooltipReticleOuterColor = new Color(0f, 0f, 0f, 0.85f);
    public static readonly Color HoverTooltipReticleInnerColor = new Color(1f, 1f, 1f, 0.95f);
    public static readonly Color HoverTooltipBackgroundColor = new Color(0f, 0f, 0f, 0.86f);
    public static readonly Color HoverTooltipTextColor = new Color(1f, 1f, 1f, 1f);
    public static readonly Color ReplayProgressBarBackground = new Color(1f, 1f, 1f, 0.8f);
    public static readonly Color ReplayProgressBarFill = new Color(0.10f, 0.95f, 1f, 1f);
    public static readonly Color ReplayProgressBarBorder = new Color(0f, 0f, 0f, 0.85f);

    /// <summary>
    /// The 3D enemy role overlay uses a normal ring radius of 1.2 × 0.3333 ≈ 0.4 and a killer
    /// radius of 1.5 × 0.3333 ≈ 0.5. The normal ring width is a WidthScale product, 0.0065. The
    /// killer ring width and both pillar widths are literals unaffected by WidthScale.
    /// </summary>
    public const float EnemyRoleOverlayRingRadius = 1.2f * RadiusScale;
    public const float EnemyRoleOverlayKillerRingRadius = 1.5f * RadiusScale;
    public const float EnemyRoleOverlayRingWidth = 0.065f * WidthScale;
    public const float EnemyRoleOverlayKillerRingWidth = 0.0095f;
    public const float EnemyRoleOverlayPillarHeight = 2.15f * MarkerScale;
    public const float EnemyRoleOverlayKillerPillarHeight = 2.65f * MarkerScale;
    public const float EnemyRoleOverlayPillarWidth = 0.0055f;
    public const float EnemyRoleOverlayKillerPillarWidth = 0.008f;
    public const float EnemyRoleOverlayTopMarkerScale = 0.28f * MarkerScale;
    public const float EnemyRoleOverlayKillerTopMarkerScale = 0.38f * MarkerScale;

    /// <summary>
    /// The 2D overlay sizes are separate from the 3D ones. Its ring radii are literals not tied to
    /// RadiusScale, and its normal ring width is 0.075 × 0.1 = 0.0075 against a literal 0.0105 for
    /// the killer.
    /// </summary>
    public const float EnemyRoleOverlay2DRingRadius = 0.449955f;
    public const float EnemyRoleOverlay2DKillerRingRadius = 0.56661f;
    public const float EnemyRoleOverlay2DRingWidth = 0.075f * WidthScale;
    public const float EnemyRoleOverlay2DKillerRingWidth = 0.0105f;
    public const float EnemyRoleOverlay2DMarkerScale = 0.26f * MarkerScale;
    public const float EnemyRoleOverlay2DKillerMarkerScale = 0.36f * MarkerScale;
}
