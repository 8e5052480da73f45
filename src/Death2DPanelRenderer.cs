/*
 * Combines a top-down render surface and the replay geometry drawn over it into one panel. Build
 * clears old state, creates the surface at the player's death position, builds the geometry under
 * the surface root at the surface's overlay height, then reapplies the overlay layer to everything
 * under that root. Per-frame Update and OnGUI, the layer controls and the layer settings do
 * nothing until ready is set from the surface at the end of a build.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

public class Death2DPanelRenderer
{
    private readonly DeathViz2DRenderSurface surface = new DeathViz2DRenderSurface();
    private readonly DeathViz2DGeometryRenderer geometry = new DeathViz2DGeometryRenderer();
    private readonly DeathViz2DTextureCanvasPresenter texturePresenter = new DeathViz2DTextureCanvasPresenter();
    /// <summary>
    /// Texture rect recorded by the last OnGUI; Update reuses it for input so hit tests match what
    /// was drawn, and falls back to DeathViz2DStyle when it is still empty.
    /// </summary>
    private Rect lastTextureRect;
    private bool ready;

    public bool EnvironmentGrayscaleEnabled => surface != null && surface.EnvironmentGrayscaleEnabled;
    public float CurrentZoomPercentage => surface != null ? surface.CurrentZoomPercentage : 100f;
    public float CurrentKeyboardPanSpeed => surface != null ? surface.CurrentKeyboardPanSpeed : 0f;
    public string CurrentKeyboardPanSpeedMode => surface != null ? surface.CurrentKeyboardPanSpeedMode : "normal";

    public void Build(RunTelemetry telemetry, ReplayTimelineController sharedReplayTimeline, DeathAttackRegistryMatch match, RegistryService registryService = null, IEnumerable<string> sceneSuppressionTokens = null, Camera cameraSettingsSource = null, ManualLogSource logger = null)
    {
        // Clearing first means a failed argument check leaves the panel not ready, with nothing
        // from an earlier build left behind.
        Clear();
        if (telemetry == null || telemetry.death == null || sharedReplayTimeline == null) return;

        Vector3 origin = VizUtil.Vec3(telemetry.death.player_pos);
        surface.Build(origin, cameraSettingsSource, logger);
        surface.SetSceneSuppressionTokens(sceneSuppressionTokens);
        // Geometry needs the surface root and OverlayY, which only exist after the surface's
        // Build, so this order is required.
        geometry.Build(surface.Root, telemetry, sharedReplayTimeline, surface.OverlayY, match, registryService);
        // Runs after the geometry is parented so newly created objects get the layer the camera
        // always renders.
        surface.ApplyOverlayLayerRecursive();

        ready = surface.IsReady;
    }

    public void Update()
    {
        if (!ready) return;
        // Update can run before the first OnGUI, when the rect is still zero after Clear.
        if (lastTextureRect.width <= 1f || lastTextureRect.height <= 1f)
            lastTextureRect = DeathViz2DStyle.GetTextureRect();
        surface.HandleInput(lastTextureRect);
        geometry.Update();
    }

    public void OnGUI()
    {
        if (!ready || surface.Camera == null)
        {
            texturePresenter.Hide();
            return;
        }

        texturePresenter.Hide();
        lastTextureRect = DeathViz2DStyle.GetTextureRect();
        geometry.OnGUI(surface.Camera, lastTextureRect);
    }

    /// <summary>
    /// The shorter overloads show both control groups and place the panel at the 3D panel's Y.
    /// </summary>
    public void OnLayerControlsGUI(bool interactive)
        => OnLayerControlsGUI(interactive, showQuickControls: true, showAdvancedLayers: true, panelY: DeathViz3DStyle.LayerPanelY);

    public void OnLayerControlsGUI(bool interactive, bool showQuickControls, bool showAdvancedLayers)
        => OnLayerControlsGUI(interactive, showQuickControls, showAdvancedLayers, panelY: DeathViz3DStyle.LayerPanelY);

    public void OnLayerControlsGUI(bool interactive, bool showQuickControls, bool showAdvancedLayers, float panelY)
    {
        if (!ready) return;
        geometry.OnLayerControlsGUI(interactive, showQuickControls, showAdvancedLayers, panelY);
    }

    public DeathVizLayerSettings CaptureLayerSettings()
    {
        // Returns null when not ready; RestoreLayerSettings ignores null, so a capture and restore
        // pair is harmless either way.
        if (!ready) return null;
        return geometry.CaptureLayerSettings();
    }

    public void RestoreLayerSettings(DeathVizLayerSettings settings)
    {
        if (!ready || settings == null) return;
        geometry.RestoreLayerSettings(settings);
    }

    public bool RebuildGeometryOnly(RunTelemetry telemetry, ReplayTimelineController sharedReplayTimeline, DeathAttackRegistryMatch match, RegistryService registryService = null)
    {
        if (!ready || surface == null || !surface.IsReady || surface.Root == null || telemetry == null || telemetry.death == null || sharedReplayTimeline == null)
            return false;

        // Layer settings are captured before the rebuild and restored after it, and the surface's
        // camera and view are kept, so only the drawn geometry changes.
        DeathVizLayerSettings preservedSettings = geometry.CaptureLayerSettings();
        geometry.Build(surface.Root, telemetry, sharedReplayTimeline, surface.OverlayY, match, registryService);
        surface.ApplyOverlayLayerRecursive();
        geometry.RestoreLayerSettings(preservedSettings);
        // After a rebuild, enemy role overlays are shown or hidden to match the grayscale state.
        geometry.SetEnemyRoleOverlaysVisible(EnvironmentGrayscaleEnabled);
        ready = surface.IsReady;
        return ready;
    }

    public void ToggleEnvironmentGrayscale(ManualLogSource logger)
    {
        surface.ToggleEnvironmentGrayscale(logger);
    }

    public void SetEnvironmentGrayscale(bool enabled, ManualLogSource logger)
    {
        surface.SetEnvironmentGrayscale(enabled, logger);
    }

    public void SetEnemyRoleOverlaysVisible(bool visible)
    {
        geometry.SetEnemyRoleOverlaysVisible(visible);
    }

    public void ResetView()
    {
        surface?.ResetView();
    }

    public List<string> GetLearnedSceneSuppressionTokens()
    {
        return surface.GetLearnedSceneSuppressionTokens();
    }

    public void Clear()
    {
        ready = false;
        lastTextureRect = Rect.zero;
        // Geometry is cleared before the surface, which destroys the root the geometry lives
        // under.
        geometry.Clear();
        surface.Clear();
        texturePresenter.Clear();
    }
}
