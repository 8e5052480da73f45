/*
 * Holds the fixed settings for the orthographic 2D death view: render-texture size limits, camera
 * size, zoom and clip ranges, ribbon widths, marker and triangle sizes, pan limits, label sizes
 * and colors. Most values are compile-time constants, while the colors are copied from
 * DeathViz3DStyle. The size getters derive the texture size from the current screen. The width
 * getters pass each default to DeathVizVisualConfig and return its result.
 */
using UnityEngine;

public static class DeathViz2DStyle
{
    /// <summary>
    /// Render texture size bounds for the orthographic 2D capture.
    /// </summary>
    public const int MinRenderTextureWidth = 1280;
    /// <summary>
    /// Width and height are clamped separately, so the texture keeps the screen's aspect only when
    /// both fall inside 1280–2560 by 720–1440.
    /// </summary>
    public const int MinRenderTextureHeight = 720;
    public const int MaxRenderTextureWidth = 2560;
    public const int MaxRenderTextureHeight = 1440;

    // 2D prompt art only needs screen resolution.
    public const float RenderTextureScale = 1.0f;

    public const int RenderTextureAntiAliasing = 4;

    /// <summary>
    /// The default of 45 lies inside the 6 to 90 range; the zoom percentage default of 85 lies
    /// inside 1 to 100.
    /// </summary>
    public const float DefaultOrthographicSize = 45f;
    public const float MinOrthographicSize = 6f;
    public const float MaxOrthographicSize = 90f;
    public const float MinZoomPercentage = 1f;
    public const float MaxZoomPercentage = 100f;
    public const float DefaultZoomPercentage = 85f;
    /// <summary>Multiplicative zoom step for scroll in/out.</summary>
    public const float ZoomStep = 0.88f;
    /// <summary>Keyboard zoom speed, applied over real elapsed time.</summary>
    public const float KeyboardZoomSpeed = 0.8f;

    public const float NearOrthographicFieldOfView = 20f;
    public const float MinimumPerspectiveFieldOfView = 1f;

    public const float CameraNearClip = 1f;
    public const float CameraFarClip = 5000f;

    public const float DepthTestWorldLift = 0.08f;

    /// <summary>
    /// Fallback 2D-only geometry, width and marker scales.
    /// </summary>
    public const float GeometryScale = 0.3333f;
    public const float WidthScale = 0.22f;
    public const float MarkerScale = 0.3333f;

    public const float EntityContextPathWidth = 0.0528f;
    /// <summary>
    /// EntityReplayPathWidth, PlayerActivePathWidth and KillerActivePathWidth all alias WidthScale,
    /// so changing WidthScale (0.22) moves all three; the context widths are separate 0.0528
    /// values.
    /// </summary>
    public const float EntityReplayPathWidth = WidthScale;
    public const float PlayerContextPathWidth = 0.0528f;
    public const float KillerPathWidth = 0.0528f;
    public const float AttackerMovementPathWidth = 0.0528f;
    public const float SawOnlyMovementPathWidth = 0.0528f;

    public const float PlayerActivePathWidth = WidthScale;
    public const float KillerActivePathWidth = WidthScale;

    public const float KillerToDeathTetherWidth = 0.066f;
    public const float ProjectilePathWidth = 0.057199996f;
    public const float HitProjectilePathWidth = 0.0836f;
    public const float KillingProjectilePathWidth = 0.11f;
    public const float HitLineWidth = 0.0616f;

    public const float AoeRingWidth = 0.044f;

    public const float LineWidthMinScreenPixels = 2.0f;

    /// <summary>
    /// Keeps normal death-region trails bounded during extreme zoom.
    /// </summary>
    public const float LineWidthMaxWorldWidth = 0.65f;

    /// <summary>
    /// Responsive 2D path width: path ribbons become thinner when the orthographic camera
    /// zooms in and thicker when it zooms out.
    /// </summary>
    public const float ResponsivePathReferenceScreenPixels = 2.0f;
    public const float ResponsivePathMinScreenPixels = 1.35f;
    public const float ResponsivePathMaxScreenPixels = 4.5f;
    public const float ResponsivePathZoomedInMultiplier = 0.70f;
    public const float ResponsivePathZoomedOutMultiplier = 1.75f;
    public const float ResponsivePathWidthResponseSpeed = 12.0f;

    public const float DeathMarkerScale = 0.416625f;

    public const float KillerMarkerScale = 0.516615f;
    public const float KillingHitMarkerScale = 0.516615f;
    /// <summary>
    /// Alias: ProjectileKillingHitMarkerScale follows KillingHitMarkerScale whenever that value
    /// changes.
    /// </summary>
    public const float ProjectileKillingHitMarkerScale = KillingHitMarkerScale;
    public const float PlayerMarkerScale = 0.416625f;
    public const float PlayerStartMarkerScale = 0.3333f;
    public const float AttackerMarkerScale = 0.286638f;
    public const float SawOnlyMarkerScale = 0.246642f;
    public const float PassiveEnemyMarkerScale = 0.219978f;
    public const float ProjectileMarkerScale = 0.206646f;
    public const float ProjectileHitMarkerScale = 0.25997397f;

    public const float ProjectilePathEndTriangleLength = 0.34996498f;
    public const float ProjectilePathEndTriangleHalfWidth = 0.13332f;
    public const float HitProjectilePathEndTriangleLength = 0.39329398f;
    public const float HitProjectilePathEndTriangleHalfWidth = 0.153318f;
    public const float KillingProjectilePathEndTriangleLength = 0.449955f;
    public const float KillingProjectilePathEndTriangleHalfWidth = 0.179982f;
    public const float ProjectileTriangleYOffset = 0.035f;

    public const float MeleeHitMarkerScale = 0.359964f;
    public const float BeamConeHitMarkerScale = 0.253308f;
    public const float AoeHitMarkerScale = 0.27330598f;
    public const float DotHitMarkerScale = 0.226644f;
    public const float EnvironmentHitMarkerScale = 0.34996498f;
    public const float GenericHitMarkerScale = 0.246642f;

    public const float DeathCandidateMarkerScale = 0.239976f;

    /// <summary>
    /// The crosshair radius aliases MarkerScale (0.3333).
    /// </summary>
    public const float BeamConeCrosshair2DRadius = MarkerScale;
    public const float BeamConeCrosshair2DLineWidth = 0.0484f;

    public const int GroundHitTriangleCount = 9;
    public const float GroundHitTriangleLength = 0.239976f;
    public const float GroundHitTriangleHalfWidth = 0.079992f;
    public const float GroundHitTrianglePlacementRadiusMultiplier = 0.72f;
    public const float AoeBlastStaticAlpha = 0.045f;
    public const float AoeBlastReplayMinAlpha = 0.012f;
    public const float AoeBlastReplayMaxAlpha = 0.065f;
    public const float EnvironmentalDiamondWidth = 0.549945f;
    public const float EnvironmentalDiamondHeight = 0.949905f;
    public const float UnknownTriangleLength = 0.339966f;
    public const float UnknownTriangleHalfWidth = 0.143319f;
    public const float MaxPanDistanceFromDeath = 160f;
    public const float KeyboardPanSpeedFactor = 0.95f;
    public const float KeyboardPanFastMultiplier = 3.0f;
    public const float KeyboardPanSlowMultiplier = 0.25f;

    public const int WorldLabelFontSize = 16;
    public const float WorldLabelWidth = 560f;
    public const float WorldLabelHeight = 24f;

    /// <summary>
    /// Near-black and fully opaque, with alpha 1.
    /// </summary>
    public static readonly Color FallbackBackgroundColor = new Color(0.015f, 0.018f, 0.022f, 1f);

    /// <summary>
    /// Color is a struct, so these fields hold copies taken when this class is first initialized;
    /// later changes to DeathViz3DStyle fields are not seen here.
    /// </summary>
    public static readonly Color PlayerContextPathColor = DeathViz3DStyle.PlayerPathColor;
    public static readonly Color PlayerActivePathColor = DeathViz3DStyle.ActivePlayerColor;
    public static readonly Color AttackerMovementPathColor = DeathViz3DStyle.AttackerMovementPathColor;
    public static readonly Color SawOnlyMovementPathColor = DeathViz3DStyle.SawOnlyMovementPathColor;
    public static readonly Color PlayerStartColor = DeathViz3DStyle.PlayerColor;
    public static readonly Color PlayerMarkerColor = DeathViz3DStyle.ActivePlayerColor;
    public static readonly Color DeathColor = DeathViz3DStyle.DeathColor;

    /// <summary>
    /// RenderTextureScale is 1, so the width is the screen width clamped: 1920 stays 1920, 1024
    /// becomes 1280, and 3840 becomes 2560.
    /// </summary>
    public static int GetRenderTextureWidth()
    {
        int w = Mathf.CeilToInt(Screen.width * RenderTextureScale);
        return Mathf.Clamp(w, MinRenderTextureWidth, MaxRenderTextureWidth);
    }

    /// <summary>
    /// Clamped independently of the width: a 3840×1600 screen gives 2560×1440, changing the aspect
    /// from 2.4 to about 1.78.
    /// </summary>
    public static int GetRenderTextureHeight()
    {
        int h = Mathf.CeilToInt(Screen.height * RenderTextureScale);
        return Mathf.Clamp(h, MinRenderTextureHeight, MaxRenderTextureHeight);
    }

    /// <summary>
    /// 2D ribbon widths are configurable; these constants are the defaults passed to the visual config.
    /// </summary>
    public static float GetPlayerContextPathWidth()
    {
        // The constant is only the default argument; the value returned comes from
        // DeathVizVisualConfig.
        return DeathVizVisualConfig.Player2DContextPathWidth(PlayerContextPathWidth);
    }

    public static float GetPlayerReplayPathWidth()
    {
        return DeathVizVisualConfig.Player2DReplayPathWidth(PlayerActivePathWidth);
    }

    public static float GetKillerContextPathWidth()
    {
        return DeathVizVisualConfig.Killer2DContextPathWidth(KillerPathWidth);
    }

    public static float GetKillerReplayPathWidth()
    {
        return DeathVizVisualConfig.Killer2DReplayPathWidth(KillerActivePathWidth);
    }

    public static float GetAttackerContextPathWidth()
    {
        return DeathVizVisualConfig.Attacker2DContextPathWidth(AttackerMovementPathWidth);
    }

    public static float GetAttackerReplayPathWidth()
    {
        // The attacker replay default is KillerActivePathWidth (0.22), not
        // AttackerMovementPathWidth.
        return DeathVizVisualConfig.Attacker2DReplayPathWidth(KillerActivePathWidth);
    }

    public static float GetSawOnlyContextPathWidth()
    {
        return DeathVizVisualConfig.SawOnly2DContextPathWidth(SawOnlyMovementPathWidth);
    }

    public static float GetSawOnlyReplayPathWidth()
    {
        // The saw-only replay default is also KillerActivePathWidth.
        return DeathVizVisualConfig.SawOnly2DReplayPathWidth(KillerActivePathWidth);
    }

    /// <summary>
    /// Orthographic 2D fills the full screen: Screen.width × Screen.height.
    /// </summary>
    public static Rect GetPanelRect()
    {
        // Uses the raw screen size, not the clamped texture size, so it returns the full screen
        // even when the texture is smaller or larger.
        return new Rect(0f, 0f, Screen.width, Screen.height);
    }

    public static Rect GetTextureRect()
    {
        // Returns the same rectangle as GetPanelRect.
        return new Rect(0f, 0f, Screen.width, Screen.height);
    }
}
