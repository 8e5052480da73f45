using System;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

public class DeathVizController
{
    // Safety config during implementation/debug:
    // Re-enables the previously validated 3D death replay mode.
    // The 2D panel mode remains disabled while its foundation retest is still pending.
    private static readonly bool Enable3DMode = true;
    private static readonly bool Enable2DMode = false;

    private DeathVizMode mode = DeathVizMode.Off;

    private readonly VizInputController input = new VizInputController();
    private readonly FreeCameraController freeCamera = new FreeCameraController();
    private readonly TelemetryGeometryRenderer geometryRenderer = new TelemetryGeometryRenderer();
    private readonly TimeControlService timeControl = new TimeControlService();
    private readonly Death2DPanelRenderer panel2D = new Death2DPanelRenderer();
    private readonly ReplayTimelineController sharedReplayTimeline = new ReplayTimelineController();
    private const int EscapeSuppressFrameCount = 8;
    private int escapeSuppressFrames = 0;

    private bool legendsExpanded = false;
    private bool deathAnalysisExpanded = false;

    private RunTelemetry activeTelemetry;
    private RegistryService activeRegistryService;

    public bool IsActive => mode != DeathVizMode.Off;
    public bool Is3DMode => mode == DeathVizMode.Replay3D;
    public bool Is2DMode => mode == DeathVizMode.Replay2D;
    public bool LegendsExpanded => legendsExpanded;
    public bool DeathAnalysisExpanded => deathAnalysisExpanded;

    public void Update(RunTelemetry telemetry, bool deathSaved, RegistryService registryService, ManualLogSource logger)
    {
        if (mode != DeathVizMode.Off)
        {
            // DeathViz owns Escape while its replay UI is active. Consume the key itself,
            // hide/suppress vanilla pause instances, and consume the first post-close ESC
            // if Unity input/event processing still leaks that keypress to RoR2 for a few frames.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Re-arming the counter on every Escape press keeps the pause menu suppressed for
                // the next 8 frames after this one as well. That covers a keypress that RoR2 reads
                // later in the same frame or shortly after.
                escapeSuppressFrames = EscapeSuppressFrameCount;
                SuppressRoR2PauseMenu();
                logger?.LogInfo("DeathViz: ESC consumed while DeathViz is active.");
                // Returning here skips all other input for this frame, so an F1 press or a toggle
                // key pressed in the same frame as Escape is ignored.
                return;
            }

            // This countdown only runs while a replay mode is active. Exit and Reset zero it, so
            // nothing keeps suppressing the pause menu once the replay is closed.
            if (escapeSuppressFrames > 0)
            {
                escapeSuppressFrames--;
                SuppressRoR2PauseMenu();
            }
        }

        // The mode toggles are checked in an if/else-if chain. Only one mode toggle is handled per
        // frame, and a frame that handles one does not process the legend, analysis or grayscale
        // keys.
        if (Enable3DMode && input.ToggleDeathViz3DPressed())
        {
            if (mode == DeathVizMode.Replay3D)
            {
                Exit(logger);
            }
            else
            {
                // The report-screen check only gates the first entry from Off. Switching between
                // the 3D and 2D modes skips it and relies on the snapshot checks in TryEnter3D and
                // TryEnter2D.
                if (mode == DeathVizMode.Off && !CanOpenDeathReplay(telemetry, deathSaved))
                {
                    logger.LogInfo("DeathViz: F1 ignored because no post-run death report is active.");
                    return;
                }

                TryEnter3D(telemetry, deathSaved, registryService, logger);
            }
        }
        else if (Enable2DMode && input.ToggleDeathViz2DPressed())
        {
            if (mode == DeathVizMode.Replay2D)
            {
                Exit(logger);
            }
            else
            {
                if (mode == DeathVizMode.Off && !CanOpenDeathReplay(telemetry, deathSaved))
                {
                    logger.LogInfo("DeathViz: F5 ignored because no post-run death report is active.");
                    return;
                }

                TryEnter2D(telemetry, deathSaved, registryService, logger);
            }
        }
        else
        {
            // When no replay is active, all other replay keys are ignored, so the legend and
            // analysis flags cannot change while the mode is Off.
            if (mode == DeathVizMode.Off) return;

            if (input.ToggleLegendsPressed())
            {
                legendsExpanded = !legendsExpanded;
                DeathVizLabelPolicy.SetLegendsPanelVisible(legendsExpanded);
            }

            if (input.ToggleDeathAnalysisPressed())
            {
                deathAnalysisExpanded = !deathAnalysisExpanded;
                DeathVizLabelPolicy.SetDeathAnalysisPanelVisible(deathAnalysisExpanded);
            }

            if (mode == DeathVizMode.Replay3D && input.ToggleEnvironmentGrayscalePressed())
            {
                freeCamera.ToggleEnvironmentGrayscale(logger);

                // 3D environment grayscale also colors the role/status overlays
                // as neutral geometry. Keep the Legend text readable by syncing the
                // overlay/text visibility to the same 3D grayscale state instead of
                // waiting for the F1 skip/loss gate to reapply it later.
                geometryRenderer.SetEnemyRoleOverlaysVisible(freeCamera.EnvironmentGrayscaleEnabled);
            }

            if (mode == DeathVizMode.Replay3D && input.ResetViewPressed())
            {
                freeCamera.ResetView(logger);
            }

            if (mode == DeathVizMode.Replay2D &&
                input.ToggleEnvironmentGrayscalePressed())
            {
                panel2D.ToggleEnvironmentGrayscale(logger);

                // Keep the Legend affordance in the same grayscale domain as the 2D
                // orthographic panel: when the big 2D environment is neutral, the
                // hidden LEGEND control should be neutral too instead of showing a
                // fixed special color on its own.
                panel2D.SetEnemyRoleOverlaysVisible(panel2D.EnvironmentGrayscaleEnabled);
            }

            // The timeline is shared by both modes and advances before the mode-specific update,
            // so the panel and renderer read the current frame's replay time.
            sharedReplayTimeline.Update();

            if (mode == DeathVizMode.Replay2D)
            {
                // In the orthographic panel, keep mouse-controlled camera movement
                // disabled. WASD/arrow/numpad and zoom controls are handled by the panel.
                freeCamera.Update(false);
                panel2D.Update();
            }
            else if (mode == DeathVizMode.Replay3D)
            {
                freeCamera.Update(true);
                geometryRenderer.Update();
            }
        }
    }

    /// <summary>
    /// This returns true only when a snapshot is saved and an active object's type or name looks
    /// like a run-report screen. Each call scans every MonoBehaviour in the scene, so it is
    /// expensive. It only runs on the frame a toggle key is pressed from Off.
    /// </summary>
    private bool CanOpenDeathReplay(RunTelemetry telemetry, bool deathSaved)
    {
        // During a live stage, HUD labels and world objects can have DeathZone
        // type/name strings too. Do not let those strings open Death Replay before
        // the post-run report exists. The report itself exists only after the mod has
        // a completed death snapshot and a visible Victory/Game End report is active.
        if (!deathSaved || telemetry == null || telemetry.death == null) return false;

        MonoBehaviour[] behaviours = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>();
        for (int i = 0; i < behaviours.Length; i++)
        {
            MonoBehaviour behaviour = behaviours[i];
            if (behaviour == null || behaviour.gameObject == null) continue;
            // Inactive report objects are skipped, so a report that is hidden but still loaded
            // does not count as visible.
            if (!behaviour.gameObject.activeInHierarchy) continue;

            string typeName = behaviour.GetType().Name;
            string objectName = behaviour.gameObject.name;
            bool looksRunReport =
                typeName.Contains("RunReport") ||
                typeName.Contains("GameEndReport") ||
                objectName.Contains("RunReport") ||
                objectName.Contains("GameEndReport") ||
                objectName.Contains("ReportScreen") ||
                objectName.Contains("GameEnd");

            if (looksRunReport) return true;
        }

        return false;
    }

    public void ForceExit(ManualLogSource logger)
    {
        if (mode == DeathVizMode.Off) return;
        Exit(logger);
    }

    /// <summary>
    /// Reset tears down the same state as Exit but passes a null logger to the camera and writes no
    /// EXIT log. The time control is reset rather than restored.
    /// </summary>
    public void Reset()
    {
        geometryRenderer.Clear();
        panel2D.Clear();
        ClearSharedReplayTimeline();

        if (freeCamera.IsActive)
        {
            freeCamera.Exit(null);
        }

        timeControl.Reset();
        activeTelemetry = null;
        activeRegistryService = null;
        escapeSuppressFrames = 0;
        // SetMode also collapses the legend and analysis panels, so Off never starts with a panel
        // left open.
        SetMode(DeathVizMode.Off);
        DeathVizScreenUI.HideAll();
    }

    /// <summary>
    /// Every call collapses both label panels before the mode switches. Entering a mode therefore
    /// always shows the legend and analysis panels closed, even when switching directly from 3D to
    /// 2D.
    /// </summary>
    private void SetMode(DeathVizMode nextMode)
    {
        // Every mode entry/exit must start from a clean label state.
        // OFF has no business exposing the replay legend/detail panels.
        legendsExpanded = false;
        deathAnalysisExpanded = false;
        DeathVizLabelPolicy.SetLegendsPanelVisible(false);
        DeathVizLabelPolicy.SetDeathAnalysisPanelVisible(false);
        mode = nextMode;
    }

    private void TryEnter3D(RunTelemetry telemetry, bool deathSaved, RegistryService registryService, ManualLogSource logger)
    {
        if (!deathSaved || telemetry == null || telemetry.death == null)
        {
            logger.LogInfo("DeathViz: F1 pressed, but no death snapshot is available yet.");
            return;
        }

        activeTelemetry = telemetry;
        activeRegistryService = registryService;
        // Any suppression countdown left from the previous mode is cleared on entry, so Escape
        // suppression starts fresh.
        escapeSuppressFrames = 0;

        // Game time is paused before any replay geometry is built, so the scene does not advance
        // while the snapshot is being laid out.
        timeControl.Pause(logger);
        // The timeline is rebuilt from this telemetry on each entry, so switching modes never
        // reuses timeline data from another snapshot.
        BuildSharedReplayTimeline(telemetry);

        // The camera is exited before it is entered again, so its enter logic always runs from a
        // clean state, for example when switching from 2D to 3D.
        if (freeCamera.IsActive)
        {
            freeCamera.Exit(logger);
        }

        freeCamera.Enter(logger);
        // The camera focuses on the recorded player position at death, which is the anchor the
        // geometry is aligned around.
        Vector3 deathPos = VizUtil.Vec3(telemetry.death.player_pos);
        freeCamera.FocusOnPlayerDeath(deathPos, logger);

        // Freelook uses a dedicated Death Replay render layer. The player/death
        // coordinates remain the core truth for alignment, but visible geometry can
        // move around that core while still telling the previous-state story.
        freeCamera.SetLayerUiMode(false, logger);

        geometryRenderer.BuildFromTelemetry(telemetry, registryService, input, logger);
        // Layer 31 is the dedicated Death Replay render layer named above. SetLayerUiMode(false)
        // has just configured the camera for it.
        geometryRenderer.SetRenderLayerRecursive(DeathVizEnvironmentFilter.DeathVizOverlayLayer);
        geometryRenderer.SetEnemyRoleOverlaysVisible(false); // 3D starts with role overlays hidden until grayscale is toggled.
        // Anything left from the 2D panel is cleared when switching into 3D.
        panel2D.Clear();

        SetMode(DeathVizMode.Replay3D);

        // A death with no killer record is logged as "unknown" rather than failing on null.
        string killerType = telemetry.death.killer != null ? telemetry.death.killer.type : "unknown";
        logger.LogInfo("DeathViz: ENTER 3D mode. death_t=" + telemetry.death.t + ", killer=" + killerType);
    }

    private void TryEnter2D(RunTelemetry telemetry, bool deathSaved, RegistryService registryService, ManualLogSource logger)
    {
        if (!deathSaved || telemetry == null || telemetry.death == null)
        {
            logger.LogInfo("DeathViz: F5 pressed, but no death snapshot is available yet.");
            return;
        }

        activeTelemetry = telemetry;
        activeRegistryService = registryService;
        escapeSuppressFrames = 0;

        timeControl.Pause(logger);
        BuildSharedReplayTimeline(telemetry);

        // F5 is the true orthographic panel entry. It uses the same camera pose and
        // orthographic replay policy as TAB. The old 2D capsule/visual model path is
        // intentionally not used here.
        freeCamera.Enter(logger);
        freeCamera.SetEnvironmentGrayscale(false, logger);
        freeCamera.SetLayerUiMode(true, logger);
        Camera cam = freeCamera.ActiveCamera;

        // In orthographic panel mode, do not add shaded 3D placeholders to the
        // underlying scene. The panel itself draws the UI-shaped Damage Viewer
        // replacements. Keep only the diagnostic summary visible and move it
        // above the panel layer.
        geometryRenderer.Clear();
        // activeTelemetry and activeRegistryService were set just above from this call's
        // arguments. ResolveDeathAttack is skipped when there is no registry service, and
        // deathMatch is then null.
        geometryRenderer.BuildDeathSummaryOnly(activeTelemetry, activeRegistryService);
        DeathAttackRegistryMatch deathMatch = activeRegistryService != null ? activeRegistryService.ResolveDeathAttack(activeTelemetry) : null;
        // The camera is captured before rendering is turned off, so the panel still gets the pose
        // and projection it builds from.
        panel2D.Build(activeTelemetry, sharedReplayTimeline, deathMatch, activeRegistryService, null, cam, logger);
        // Scene rendering from the free camera is turned off once the panel is built, and the
        // panel is drawn in its place.
        freeCamera.SetRenderingEnabled(false, logger);

        // Keep the panel role overlay off until grayscale is toggled.
        panel2D.SetEnemyRoleOverlaysVisible(false);

        SetMode(DeathVizMode.Replay2D);

        string killerType = telemetry.death.killer != null ? telemetry.death.killer.type : "unknown";
        logger.LogInfo("DeathViz: ENTER 2D mode. death_t=" + telemetry.death.t + ", killer=" + killerType);
    }

    private void Exit(ManualLogSource logger)
    {
        // Geometry and the panel are cleared before the camera exits, then time is restored. Game
        // time therefore resumes only after the replay visuals are gone.
        geometryRenderer.Clear();
        panel2D.Clear();

        if (freeCamera.IsActive)
        {
            freeCamera.Exit(logger);
        }

        ClearSharedReplayTimeline();
        // Pause and Restore are paired through Enter and Exit. Exit runs only when the mode is not
        // Off, so Restore is not called without a matching Pause.
        timeControl.Restore(logger);
        activeTelemetry = null;
        activeRegistryService = null;
        escapeSuppressFrames = 0;
        SetMode(DeathVizMode.Off);
        logger.LogInfo("DeathViz: EXIT.");

        // Death Replay exit is the final cleanup point. Remove panel/event
        // shards and suppression shields so pause/input state returns to normal.
        DeathVizScreenUI.HideAll();
    }

    private void BuildSharedReplayTimeline(RunTelemetry telemetry)
    {
        ClearSharedReplayTimeline();
        sharedReplayTimeline.BuildDataOnly(telemetry, input);
    }

    private void ClearSharedReplayTimeline()
    {
        sharedReplayTimeline.Clear();
    }


    /// <summary>
    /// While the mode is Off, this runs every GUI event and keeps re-hiding the label panels and
    /// screen UI. A label toggle that arrives late cannot make a panel reappear after Exit.
    /// </summary>
    public void OnGUI()
    {
        if (mode == DeathVizMode.Off)
        {
            // DeathViz can be closed while TAB/F1/F2/F5 are still ticking.
            // Do not let a call-time label visibility decision resurrect the
            // analysis/status panel after cleanup. OFF means no replay labels.
            DeathVizLabelPolicy.SetLegendsPanelVisible(false);
            DeathVizLabelPolicy.SetDeathAnalysisPanelVisible(false);
            DeathVizScreenUI.HideAll();
            return;
        }

        // BeginFrame is matched by EndFrame in the finally block, so the frame also closes on the
        // early returns and on exceptions while drawing.
        DeathVizScreenUI.BeginFrame();
        try
        {
            // ESC firewall:
            // Before any replay GUI is drawn, consume ESC while DeathViz is
            // active. This is the last DeathViz-owned barrier before Unity / RoR2
            // get a chance to interpret the key as a pause-menu request.
            UnityEngine.Event currentEvent = UnityEngine.Event.current;
            // Use() marks the Escape event as consumed, so later IMGUI handlers see it as used.
            // The replay GUI is skipped for that event.
            if (currentEvent != null && currentEvent.type == EventType.KeyDown && currentEvent.keyCode == KeyCode.Escape)
            {
                escapeSuppressFrames = EscapeSuppressFrameCount;
                SuppressRoR2PauseMenu();
                currentEvent.Use();
                return;
            }

            // In 3D the draw order is buttons, then world tags and analysis, then the legend, so
            // the legend panel draws on top.
            if (mode == DeathVizMode.Replay3D)
            {
                // Keep IMGUI tags in 3D; the proxy layer uses world-
                // positioned UnityEngine.UI/TMP labels for Role State and avoids
                // IMGUI drawing order inside a dedicated replay render shard.
                DrawControlButtons();
                geometryRenderer.OnGUI(freeCamera.ActiveCamera, deathAnalysisExpanded);
                DrawLegendsPanel();
                return;
            }

            if (mode == DeathVizMode.Replay2D)
            {
                // F5: Draw 2D after the Death Replay time shard path,
                // so the orthographic panel is not clipped by the lighter 3D atlas UI.
                panel2D.OnGUI();
                DrawControlButtons();

                // F5 2D mode now owns the same analysis panel system as 3D.
                // TAB replay labels are kept visible in the source render; only
                // the message panel can be expanded/collapsed with X.
                if (deathAnalysisExpanded)
                {
                    geometryRenderer.DrawDeathAnalysisOnly();
                }
                DrawLegendsPanel();

                // 2D keeps the shared replay time shard above the
                // orthographic panel instead of relying on skip-drag culling.
                sharedReplayTimeline.OnGUI();
                return;
            }
        }
        finally
        {
            DeathVizScreenUI.EndFrame();
        }
    }

    /// <summary>
    /// Two layers of suppression: the instance field RoR2Application holds is destroyed and
    /// cleared, then any remaining object that looks like a pause screen is destroyed as well.
    /// </summary>
    private void SuppressRoR2PauseMenu()
    {
        ClearRoR2PauseScreenInstance();
        DestroyActivePauseScreens();
    }

    private void ClearRoR2PauseScreenInstance()
    {
        try
        {
            Type roR2ApplicationType = FindType("RoR2.RoR2Application");
            if (roR2ApplicationType == null) return;

            const System.Reflection.BindingFlags flags =
                System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic;

            // The field is looked up by name through reflection. If it is missing or renamed, this
            // step does nothing and the name-based scan still runs.
            System.Reflection.FieldInfo field = roR2ApplicationType.GetField("pauseScreenInstance", flags);
            if (field == null) return;

            object value = field.GetValue(null);
            if (value == null) return;

            GameObject instanceObj = null;
            if (value is GameObject go)
            {
                instanceObj = go;
            }
            else if (value is Component component)
            {
                instanceObj = component.gameObject;
            }

            if (instanceObj != null)
            {
                // The object is deactivated before Destroy because Destroy takes effect only at
                // the end of the frame. This keeps the menu hidden for the rest of the current
                // frame.
                instanceObj.SetActive(false);
                UnityEngine.Object.Destroy(instanceObj);
            }

            // The field is cleared even when the value was neither a GameObject nor a Component.
            field.SetValue(null, null);
        }
        catch
        {
            // Reflection is only a best-effort anti-pause shield.
        }
    }

    private void DestroyActivePauseScreens()
    {
        // This scan also includes inactive-hierarchy checks being skipped, so any matching object
        // returned by the search is destroyed. Any MonoBehaviour whose type or object name
        // contains "PauseScreen" is removed.
        MonoBehaviour[] behaviours = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>();
        for (int i = 0; i < behaviours.Length; i++)
        {
            MonoBehaviour behaviour = behaviours[i];
            if (behaviour == null || behaviour.gameObject == null) continue;

            string typeName = behaviour.GetType().Name;
            string objectName = behaviour.gameObject.name;
            bool looksPauseScreen =
                ContainsIgnoreCase(typeName, "PauseScreen") ||
                ContainsIgnoreCase(objectName, "PauseScreen") ||
                ContainsIgnoreCase(objectName, "Pause Screen");

            if (!looksPauseScreen) continue;

            behaviour.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(behaviour.gameObject);
        }
    }

    private Type FindType(string fullName)
    {
        // Type.GetType with a bare full name only searches the calling assembly and the core
        // library. The loop below finds types in game assemblies.
        Type direct = Type.GetType(fullName);
        if (direct != null) return direct;

        System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
        for (int i = 0; i < assemblies.Length; i++)
        {
            Type found = assemblies[i].GetType(fullName);
            if (found != null) return found;
        }

        return null;
    }

    private bool ContainsIgnoreCase(string source, string value)
    {
        // An empty or null source or needle counts as no match, so an object with an empty name
        // never matches.
        if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(value)) return false;
        return source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
    }


    private void DrawLegendsPanel()
    {
        if (!legendsExpanded) return;

        Rect panel = DeathViz3DStyle.GetLegendsPanelRect();
        DeathVizScreenUI.Panel(panel, "LEGEND", 15);

        float gap = 14f;
        float left = panel.x + 14f;
        // The two columns share the inner width after a 14 px margin on each side and a 14 px gap.
        // For example, a 600 px panel gives columns of (600 - 28 - 14) / 2 = 279 px.
        float width = (panel.width - 28f - gap) * 0.5f;
        float right = left + width + gap;
        float headingY = panel.y + 29f;
        float leftStartY = panel.y + 50f;
        float rightStartY = panel.y + 50f;

        bool is3D = mode == DeathVizMode.Replay3D;

        // Key Colors = primary marker colors, not Damage Viewer icon recolors.
        Color playerColor = DeathVizCombatColorPolicy.PlayerColor;

        // Status marker taxonomy: neutral white geometry icons on the
        // left; marker colors are UNP primary semantic colors.
        // Keep one whole-panel neutral-geometry source regardless of 2D/3D.
        // Previously the fixed white line/sword icons made F5 legends look like a
        // separate panel theme. The LEGEND title + border + divider still define
        // the panel chrome in both modes.
        Color neutralGeometryColor = DeathViz3DStyle.LegendNeutralGeometryColor;

        DeathVizScreenUI.Label(new Rect(left, headingY, width, 18f), "COLOR", 13, playerColor, TMPro.TextAlignmentOptions.Center);
        DeathVizScreenUI.Label(new Rect(right, headingY, width, 18f), is3D ? "3D GEOMETRY" : "2D GEOMETRY", 13, playerColor, TMPro.TextAlignmentOptions.Center);

        // The left column's rows start 21 px below the column headings at y + 29.
        float leftY = leftStartY;
        DrawLegendRow(left, ref leftY, width, is3D, DeathVizLegendSymbol.ProceduralCircle, "Player", DeathViz3DStyle.ActivePlayerTimeEndColor);
        DrawLegendRow(left, ref leftY, width, is3D, DeathVizLegendSymbol.ProceduralCircle, "Killer / Lethal", DeathVizCombatColorPolicy.KillerColor);
        DrawLegendRow(left, ref leftY, width, is3D, DeathVizLegendSymbol.ProceduralCircle, "Attacker / Damage", DeathVizCombatColorPolicy.AttackerColor);
        DrawLegendRow(left, ref leftY, width, is3D, DeathVizLegendSymbol.ProceduralCircle, "Saw You", DeathVizCombatColorPolicy.SawOnlyColor);
        DrawLegendRow(left, ref leftY, width, is3D, DeathVizLegendSymbol.ProceduralCircle, "Uninvolved", DeathVizCombatColorPolicy.PassiveColor);

        // With five 23 px color rows above, the status-marker heading sits 5 * 23 + 25 = 140 px
        // below the first color row.
        leftY += 25f;
        DeathVizScreenUI.Label(new Rect(left, leftY, width, 18f), "STATUS MARKERS", 13, playerColor, TMPro.TextAlignmentOptions.Center);
        leftY += 21f;
        DrawLegendRow(left, ref leftY, width, is3D, DeathVizLegendSymbol.ProceduralStatusMarker, "Alive Enemy", DeathVizVisualConfig.EnemyStatusMarkerColor(true, false));
        DrawLegendRow(left, ref leftY, width, is3D, DeathVizLegendSymbol.ProceduralStatusMarker, "Dead Enemy", DeathVizVisualConfig.EnemyStatusMarkerColor(false, true));
        DrawLegendRow(left, ref leftY, width, is3D, DeathVizLegendSymbol.ProceduralStatusMarker, "Unknown Enemy", DeathVizVisualConfig.EnemyStatusMarkerColor(false, false));

        float rightY = rightStartY;
        DrawLegendRow(right, ref rightY, width, is3D, DeathVizLegendSymbol.Path, "Movement Path", neutralGeometryColor);
        DrawLegendRow(right, ref rightY, width, is3D, DeathVizLegendSymbol.Projectile, "Projectile Hit", neutralGeometryColor);
        DrawLegendRow(right, ref rightY, width, is3D, DeathVizLegendSymbol.Melee, "Melee Hit", neutralGeometryColor);
        DrawLegendRow(right, ref rightY, width, is3D, DeathVizLegendSymbol.BeamCone, "Beam / Hitscan Hit", neutralGeometryColor);
        DrawLegendRow(right, ref rightY, width, is3D, DeathVizLegendSymbol.GroundHit, "Ground Hit", neutralGeometryColor);
        DrawLegendRow(right, ref rightY, width, is3D, DeathVizLegendSymbol.PersistentArea, "Persistent Area Damage", neutralGeometryColor);
        DrawLegendRow(right, ref rightY, width, is3D, DeathVizLegendSymbol.Blast, "AOE Blast", neutralGeometryColor);
        DrawLegendRow(right, ref rightY, width, is3D, DeathVizLegendSymbol.Dot, "Damage Over Time", neutralGeometryColor);
        DrawLegendRow(right, ref rightY, width, is3D, DeathVizLegendSymbol.Unknown, "Unknown Hit", neutralGeometryColor);
        DrawLegendRow(right, ref rightY, width, is3D, DeathVizLegendSymbol.Environment, "Environment Hit", neutralGeometryColor);

        // The divider and footer are anchored to the panel bottom, 39 px and 32 px up. They stay
        // in place regardless of how many rows are drawn above them.
        DeathVizScreenUI.FilledRect(new Rect(panel.x + 14f, panel.yMax - 39f, panel.width - 28f, 1f), new Color(1f, 1f, 1f, 0.28f));
        DeathVizScreenUI.Label(new Rect(panel.x + 14f, panel.yMax - 32f, panel.width - 28f, 18f), "Status Markers: Ring = Role | Center = Life Status", 12, null, TMPro.TextAlignmentOptions.Center);
    }

    private static void DrawLegendRow(
        float x,
        ref float y,
        float width,
        bool is3D,
        DeathVizLegendSymbol symbol,
        string label,
        Color color,
        Color? secondaryColor = null)
    {
        DeathVizScreenUI.LegendEntry(new Rect(x, y, width, 21f), symbol, label, color, is3D, secondaryColor);

        // Rows are 21 px tall with a 23 px step, leaving a 2 px gap between rows.
        y += 23f;
    }

    private void DrawControlButtons()
    {
        bool movementInput = Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.D);
        // Both the legacy axis and mouseScrollDelta are read, so wheel activity registers under
        // either input path.
        bool wheelInput = Mathf.Abs(Input.GetAxis("Mouse ScrollWheel")) > 0.001f || Mathf.Abs(Input.mouseScrollDelta.y) > 0.01f;

        float totalW = Mathf.Min(DeathViz3DStyle.ControlStripWidth, Screen.width - 40f);
        // Ten buttons share the width, with four 4 px gaps between each pair, giving 36 px for 9
        // gaps. At the 845 px cap, each button is (845 - 36) / 10 = 80.9 px wide.
        float bw = (totalW - 36f) / 10f;
        float x = Mathf.Round((Screen.width - totalW) * 0.5f);
        // The 50 px button row sits 20 px above the bottom edge of the screen.
        float y = Screen.height - DeathViz3DStyle.ControlStripHeight - DeathViz3DStyle.ControlStripBottomMargin;

        if (mode == DeathVizMode.Replay3D)
        {
            DrawStackedControlButton(ref x, y, bw, "3d.mode", "F1", 32f, "3D | Exit", Input.GetKey(KeyCode.F1));
            DrawStackedControlButton(ref x, y, bw, "3d.reset", "R", 25f, "Reset", Input.GetKey(KeyCode.R));
            DrawStackedControlButton(ref x, y, bw, "3d.grayscale", "G", 25f, "Grayscale", Input.GetKey(KeyCode.G), freeCamera.EnvironmentGrayscaleEnabled);
            // The legend and analysis hints read the configurable keys from the input controller.
            // The other hints poll fixed KeyCodes.
            DrawStackedControlButton(ref x, y, bw, "3d.legends", "L", 25f, "Legend", Input.GetKey(input.ToggleLegendsKey), legendsExpanded);
            DrawStackedControlButton(ref x, y, bw, "3d.analysis", "X", 25f, "Analysis", Input.GetKey(input.ToggleDeathAnalysisKey), deathAnalysisExpanded);
            DrawStackedControlButton(ref x, y, bw, "3d.movement", "WASD", 44f, "Move", movementInput);
            DrawStackedControlButton(ref x, y, bw, "3d.down", "Q", 25f, "Down", Input.GetKey(KeyCode.Q));
            DrawStackedControlButton(ref x, y, bw, "3d.up", "E", 25f, "Up", Input.GetKey(KeyCode.E));
            DrawStackedControlButton(ref x, y, bw, "3d.speed", "MW", 32f, "CamSpeed +/-", wheelInput);
            DrawStackedControlButton(ref x, y, bw, "3d.pan", "RMB", 44f, "Pan", Input.GetMouseButton(1));
        }
        else
        {
            DrawStackedControlButton(ref x, y, bw, "2d.mode", "F5", 32f, "2D | Exit", Input.GetKey(KeyCode.F5));
            DrawStackedControlButton(ref x, y, bw, "2d.reset", "R", 25f, "Reset", Input.GetKey(KeyCode.R));
            DrawStackedControlButton(ref x, y, bw, "2d.grayscale", "G", 25f, "Grayscale", Input.GetKey(KeyCode.G), panel2D.EnvironmentGrayscaleEnabled);
            DrawStackedControlButton(ref x, y, bw, "2d.legends", "L", 25f, "Legend", Input.GetKey(input.ToggleLegendsKey), legendsExpanded);
            DrawStackedControlButton(ref x, y, bw, "2d.analysis", "X", 25f, "Analysis", Input.GetKey(input.ToggleDeathAnalysisKey), deathAnalysisExpanded);
            DrawStackedControlButton(ref x, y, bw, "2d.movement", "WASD", 44f, "Move", movementInput);
            DrawStackedControlButton(ref x, y, bw, "2d.zoom_in", "Q", 25f, "Zoom +", Input.GetKey(KeyCode.Q));
            DrawStackedControlButton(ref x, y, bw, "2d.zoom_out", "E", 25f, "Zoom -", Input.GetKey(KeyCode.E));
            DrawStackedControlButton(ref x, y, bw, "2d.wheel_zoom", "MW", 32f, "Zoom +/-", wheelInput);
            DrawStackedControlButton(ref x, y, bw, "2d.pan", "RMB", 44f, "Pan", Input.GetMouseButton(1));
        }
    }

    private void DrawStatusPanel()
    {
        Rect panel = new Rect(DeathViz3DStyle.StatusPanelScreenMargin, DeathViz3DStyle.StatusPanelScreenMargin, DeathViz3DStyle.StatusPanelWidth, DeathViz3DStyle.StatusPanelHeight);
        DeathVizScreenUI.Panel(panel, "STATUS MARKERS", 15);

        float x = panel.x + 15f;
        float width = panel.width - 30f;

        bool is3D = mode == DeathVizMode.Replay3D;
        string modeLine = is3D ? "3D Mode is Active." : "2D Mode is Active.";
        bool grayscaleEnabled = is3D ? freeCamera.EnvironmentGrayscaleEnabled : panel2D.EnvironmentGrayscaleEnabled;
        string grayscaleLine = "Grayscale Mode " + (grayscaleEnabled ? "ON" : "OFF");
        string cameraLine = is3D
            ? string.Format("FreeCam Speed: {0:0.00}", freeCamera.CurrentMoveSpeed)
            : string.Format("Zoom: {0:0}%", panel2D.CurrentZoomPercentage);

        DeathVizScreenUI.Label(new Rect(x, panel.y + 31f, width, 20f), "Game Time is Paused!", 14, null, TMPro.TextAlignmentOptions.Left);
        DeathVizScreenUI.Label(new Rect(x, panel.y + 53f, width, 20f), modeLine, 14, null, TMPro.TextAlignmentOptions.Left);
        DeathVizScreenUI.FilledRect(new Rect(x, panel.y + 78f, width, 1f), new Color(1f, 1f, 1f, 0.32f));
        DeathVizScreenUI.Label(new Rect(x, panel.y + 86f, width, 20f), grayscaleLine, 14, null, TMPro.TextAlignmentOptions.Left);
        DeathVizScreenUI.Label(new Rect(x, panel.y + 108f, width, 20f), cameraLine, 14, null, TMPro.TextAlignmentOptions.Left);
        DeathVizScreenUI.FilledRect(new Rect(x, panel.y + 134f, width, 1f), new Color(1f, 1f, 1f, 0.32f));
        DeathVizScreenUI.Label(new Rect(x, panel.y + 142f, width, 20f), "Hint: Hover object for details.", 14, null, TMPro.TextAlignmentOptions.Left);
    }

    private static void DrawStackedControlButton(
        ref float x,
        float y,
        float width,
        string controlId,
        string keyText,
        float keyWidth,
        string label,
        bool inputActive,
        bool selected = false)
    {
        Rect outer = new Rect(x, y, width, DeathViz3DStyle.ControlStripHeight);
        DeathVizScreenUI.StackedKeyControl(outer, controlId, keyText, keyWidth, label, inputActive, selected);

        // The 4 px step after each button matches the 36 px of gaps budgeted for ten buttons in
        // DrawControlButtons.
        x += width + DeathViz3DStyle.ControlStripCellGap;
    }

}
