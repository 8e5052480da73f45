/*
 * Drives the DeathViz replay through a simulated game and checks what it shows. Each test first
 * builds a scripted death: the player and the Golem move in 60-tick steps, with hits in between.
 * Then `ShowRunReport` or an object named like the report makes the report active, and `Tap`,
 * `Hold` and the mouse helpers inject input. The results are read back from the log,
 * `Time.timeScale`, the free camera and scene objects found by name. The fields are filled by the
 * death setup and read by later helpers, so `Walk` needs `player` and `golem` spawned first.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;
using static Replay;

// The 3D death replay as the user opens it with F1 on the game's run report, one test per job, then the rules
// the jobs rest on.
public class ReplayTests : PluginTest
{
    /// <summary>
    /// The player's last position in `Die`; expected replay endpoints are this point raised by 0.45
    /// for player geometry or 0.55 for enemy and attack geometry.
    /// </summary>
    private static readonly Vector3 DeathPoint = new Vector3(8f, 0f, 8f);
    /// <summary>
    /// Where `Die` leaves the Golem when it fires the killing bullet.
    /// </summary>
    private static readonly Vector3 KillerAtDeath = new Vector3(6f, 0f, 14f);

    private CharacterBody player;
    private CharacterBody lemurian;
    private CharacterBody golem;
    /// <summary>
    /// The run report returned by `ShowRunReport`; tests hide it to remove the report, and check
    /// that the replay hides it and restores it on exit.
    /// </summary>
    private GameObject hud;

    [Fact]
    public void F1WithoutADeathOrWithoutTheRunReportIsIgnored()
    {
        // The first F1 comes with a report but no death. The second comes after a death, but the
        // report was deactivated first, so both are logged as ignored.
        player = StartWithPlayer();
        hud = Replay.ShowRunReport();
        Tap(KeyCode.F1);
        hud.SetActive(false);
        Game.Melee(Game.SpawnMonster("Lemurian", Vector3.one), player, 5000f);
        Game.Seconds(0.5f);
        Tap(KeyCode.F1);

        Assert.Equal(2, Count(Log, "[Info   :DeathViz] DeathViz: F1 ignored because no post-run death report is active."));
        Assert.Null(FreeCamera());
        Assert.Equal(1f, Time.timeScale);
        Assert.DoesNotContain("ENTER", Log);
    }

    [Fact]
    public void F1OnTheRunReportPausesTheGameAndBuildsTheReplayAroundTheDeath()
    {
        DieAndOpenReplay();

        // The death at 4.0 matches the timeline test, where Home puts the cursor at -4.0s, so here
        // the timeline starts with the run.
        Assert.Contains("[Info   :DeathViz] DeathViz: ENTER 3D mode. death_t=4.0", Log);
        Assert.Contains(", killer=GOLEM_BODY_NAME", Log);
        Assert.Equal(0f, Time.timeScale);
        Assert.False(hud.activeSelf);
        Camera camera = FreeCamera();
        // The camera sits 21 units above the death point and aims so that one unit above it lands
        // at the exact viewport centre (0.5, 0.5).
        Assert.Equal(DeathPoint.y + 21f, camera.transform.position.y, 3);
        Vector3 onScreen = camera.WorldToViewportPoint(DeathPoint + Vector3.up);
        Assert.Equal(0.5f, onScreen.x, 3);
        Assert.Equal(0.5f, onScreen.y, 3);

        // Every renderer of the replay geometry is on layer 31; the exit test relies on this by
        // checking that nothing on layer 31 survives.
        Assert.All(Find("DeathViz_GeometryRoot").GetComponentsInChildren<Renderer>(true), r => Assert.Equal(31, r.gameObject.layer));
        Assert.Equal(DeathPoint + Vector3.up * 0.45f, LastPoint("Replay_PlayerActiveTrail"));
        Assert.True(Line("Replay_PlayerActiveTrail").positionCount > 50);
        Assert.Equal(KillerAtDeath + Vector3.up * 0.55f, LastPoint("Replay_KillerActiveTrail"));
        // The Lemurian's trail ends where `Die` teleported it before its melee hit, since it never
        // moves after that.
        Assert.Equal(new Vector3(5f, 0.55f, 2f), LastPoint("ATTACKER REPLAY_" + lemurian.gameObject.GetInstanceID() + "_Trail"));
        Assert.NotNull(Find(n => n.StartsWith("Replay_ProjectileActiveTrail_")));
        Assert.NotNull(Find(n => n.StartsWith("ProjectileReplayCone_")));
        // Attack index 2 is the third hit in `Die`'s order, the Golem's bullet, so its line ends
        // at the death point raised by 0.55.
        Assert.Equal(DeathPoint + Vector3.up * 0.55f, LastPoint("AttackReplayLine_2"));
        Assert.Equal(3, FindAll(n => n.StartsWith("AttackReplayShape_2_")).Count(o => o.activeInHierarchy));
        Assert.Equal(DeathPoint + Vector3.up * 0.45f, Find("DeathPoint_TetherDeathEndpoint").transform.position);
        Assert.True(Find("DeathPoint_TetherKillerEndpoint").activeInHierarchy);
        Assert.Equal(DeathPoint + Vector3.up * 0.45f, LastPoint("DeathPoint_KillerToDeathTether"));
        // `Die` spawns two monsters; the grayscale test shows that two of these status objects are
        // spheres.
        Assert.Equal(4, FindAll(n => n.StartsWith("EnemyLifeStatus")).Count(o => o.activeInHierarchy));

        Assert.Contains("REPLAY TIMELINE", ScreenTexts());
        Assert.Contains("Cursor: 0.0s Before Death", ScreenTexts());
        Assert.Subset(ScreenTexts().ToHashSet(), new HashSet<string> { "3D | Exit", "Reset", "Grayscale", "Legend", "Analysis", "Move", "Down", "Up", "CamSpeed +/-", "Pan" });
        AssertNoUnityErrors();
    }

    [Fact]
    public void F1AgainOrANewRunClosesTheReplayAndGivesTheGameBack()
    {
        DieAndOpenReplay();
        // The legend is opened before closing, so exit must also clear panels that are still open.
        Tap(KeyCode.L);
        Tap(KeyCode.F1);

        Assert.Contains("[Info   :DeathViz] DeathViz: EXIT.", Log);
        Assert.Null(FreeCamera());
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), o => o.layer == 31);
        // Only the game's own camera may remain once the free camera is gone.
        Assert.Equal(new[] { "Main Camera" }, Camera.allCameras.Select(c => c.name));
        Assert.True(hud.activeSelf);
        Assert.Equal(1f, Time.timeScale);
        Assert.Empty(ScreenTexts());
        Assert.Equal(CursorLockMode.None, UnityEngine.Cursor.lockState);

        // Reopening right away shows that closing left nothing behind that blocks a second entry;
        // starting a new run must then close the replay like F1 does.
        Tap(KeyCode.F1);
        Assert.NotNull(FreeCamera());
        Game.StartRun();
        Assert.Equal(2, Count(Log, "DeathViz: EXIT."));
        Assert.Null(FreeCamera());
        Assert.Equal(1f, Time.timeScale);
        AssertNoUnityErrors();
    }

    [Fact]
    public void EscapeIsConsumedAndThePauseScreenSuppressedWhileTheReplayStaysOpen()
    {
        DieAndOpenReplay();
        GameObject pauseInstance = new GameObject("PauseMenu");
        RoR2Application.pauseScreenInstance = pauseInstance;
        PauseScreenController pauseScreen = new GameObject("UI").AddComponent<PauseScreenController>();
        Tap(KeyCode.Escape);

        Assert.Contains("[Info   :DeathViz] DeathViz: ESC consumed while DeathViz is active.", Log);
        Assert.Null(RoR2Application.pauseScreenInstance);
        // Unity objects compare equal to null once destroyed, so these checks prove that both the
        // pause menu and the pause controller were removed.
        Assert.True(pauseInstance == null);
        Assert.True(pauseScreen == null);
        Assert.NotNull(FreeCamera());
        Assert.Equal(0f, Time.timeScale);
        Assert.Contains("REPLAY TIMELINE", ScreenTexts());
        AssertNoUnityErrors();
    }

    [Fact]
    public void TheTimelineKeysMoveTheCursorAndTheReplayFollowsIt()
    {
        DieAndOpenReplay();

        // Home jumps the cursor to the start of recording. By then the player stands at the origin
        // and the bullet has not happened, so its line is hidden.
        Tap(KeyCode.Home);
        Assert.Contains("Cursor: -4.0s Before Death", ScreenTexts());
        Assert.Equal(new Vector3(0f, 0.45f, 0f), LastPoint("Replay_PlayerActiveTrail"));
        Assert.False(Find("AttackReplayLine_2").activeInHierarchy);

        // Holding the arrow for 1s moves the cursor 2s: from -4.0 to -2.0.
        Hold(KeyCode.RightArrow, 1f);
        Assert.Contains("Cursor: -2.0s Before Death", ScreenTexts());
        Assert.Equal(new Vector3(5.93f, 0.45f, 4f), LastPoint("Replay_PlayerActiveTrail"));
        Assert.True(Find("AttackReplayMarker_0").activeInHierarchy);

        // While F9 is held over 30 frames, the cursor advances 0.5s. At -1.5s the fireball is in
        // flight, so its cone shows and its trail has only two points.
        Tap(KeyCode.F9, 30);
        Assert.Contains("Cursor: -1.5s Before Death", ScreenTexts());
        Assert.True(Find(n => n.StartsWith("ProjectileReplayCone_")).activeInHierarchy);
        Assert.Equal(2, Line(Find(n => n.StartsWith("Replay_ProjectileActiveTrail_")).name).positionCount);

        // Playback keeps running and stops at 0.0; by then the fireball has landed and its cone is
        // hidden.
        Game.Seconds(5f);
        Assert.Contains("Cursor: 0.0s Before Death", ScreenTexts());
        Assert.False(Find(n => n.StartsWith("ProjectileReplayCone_")).activeInHierarchy);

        // Left moves back at the same rate: 0.5s held gives -1.0s. End returns to 0.0, where the
        // killing bullet's line shows again.
        Hold(KeyCode.LeftArrow, 0.5f);
        Assert.Contains("Cursor: -1.0s Before Death", ScreenTexts());
        Tap(KeyCode.End);
        Assert.Contains("Cursor: 0.0s Before Death", ScreenTexts());
        Assert.True(Find("AttackReplayLine_2").activeInHierarchy);
        AssertNoUnityErrors();
    }

    [Fact]
    public void LShowsAndHidesTheLegendWithItsGeometrySymbols()
    {
        DieAndOpenReplay();
        Tap(KeyCode.L);

        Assert.Subset(ScreenTexts().ToHashSet(), new HashSet<string>
        {
            "LEGEND", "COLOR", "3D GEOMETRY", "Player", "Killer / Lethal", "Attacker / Damage", "Saw You", "Uninvolved",
            "STATUS MARKERS", "Alive Enemy", "Dead Enemy", "Unknown Enemy", "Movement Path", "Projectile Hit", "Melee Hit",
            "Beam / Hitscan Hit", "Ground Hit", "Persistent Area Damage", "AOE Blast", "Damage Over Time", "Unknown Hit", "Environment Hit",
        });
        // Ten geometry symbols are expected, each with a non-empty mesh. Joining each mesh's
        // positions into one string lets `Distinct` prove that no two symbols share a shape.
        DeathVizLegendGeometryGraphic[] symbols = UnityEngine.Object.FindObjectsOfType<DeathVizLegendGeometryGraphic>();
        Assert.Equal(10, symbols.Length);
        List<string> meshes = symbols.Select(s => string.Join(";", s.RebuildMesh().Positions)).ToList();
        Assert.All(meshes, m => Assert.NotEqual("", m));
        Assert.Equal(10, meshes.Distinct().Count());

        Tap(KeyCode.L);
        Assert.DoesNotContain("LEGEND", ScreenTexts());
        // Closing the legend must destroy its symbol graphics, not just hide the text.
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<DeathVizLegendGeometryGraphic>());
        AssertNoUnityErrors();
    }

    [Fact]
    public void XShowsAndHidesTheDeathAnalysis()
    {
        DieAndOpenReplay();
        Tap(KeyCode.X);

        // The killer distance comes from `KillerAtDeath` (6,0,14) to `DeathPoint` (8,0,8): sqrt(2²
        // + 6²) = sqrt(40) ≈ 6.32, shown as 6.3m. Both monsters are still alive at the death.
        Assert.Subset(ScreenTexts().ToHashSet(), new HashSet<string>
        {
            "DEATH ANALYSIS", "Attack Type: Hitscan / Direct Ranged", "Killer: Golem | Type: Regular", "Inflictor: Golem",
            "Likely Attack: Hitscan / Direct Ranged", "Killer Distance: 6.3m", "Enemies: 2 Alive | 0 Dead",
        });

        Tap(KeyCode.X);
        Assert.DoesNotContain("DEATH ANALYSIS", ScreenTexts());
        AssertNoUnityErrors();
    }

    [Fact]
    public void GTurnsTheGrayscaleVolumeOnAndOffAndTheReplayRemovesIt()
    {
        DieAndOpenReplay();
        Tap(KeyCode.G);

        // Grayscale is one global volume on layer 30. Its single `ColorGrading` overrides
        // saturation to -100. The free camera's `PostProcessLayer` only looks at that layer: mask
        // 1 << 30.
        PostProcessVolume volume = UnityEngine.Object.FindObjectsOfType<PostProcessVolume>().Single();
        Assert.Equal(30, volume.gameObject.layer);
        Assert.True(volume.isGlobal);
        ColorGrading grading = (ColorGrading)volume.sharedProfile.settings.Single();
        Assert.True(grading.saturation.overrideState);
        Assert.Equal(-100f, grading.saturation.value);
        PostProcessLayer layer = FreeCamera().GetComponent<PostProcessLayer>();
        Assert.True(layer.enabled);
        Assert.Equal(1 << 30, layer.volumeLayer.value);
        // The status spheres stay at two whether grayscale is on or off.
        Assert.Equal(2, FindAll(n => n.StartsWith("EnemyLifeStatusSphere_")).Count(o => o.activeInHierarchy));

        Tap(KeyCode.G);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<PostProcessVolume>());
        Assert.False(layer.enabled);
        Assert.Equal(2, FindAll(n => n.StartsWith("EnemyLifeStatusSphere_")).Count(o => o.activeInHierarchy));

        // Closing with grayscale on must still unregister and destroy both the volume and its
        // profile. Without that, they would remain in `FindObjectsOfTypeAll`.
        Tap(KeyCode.G);
        Tap(KeyCode.F1);
        Assert.Empty(Resources.FindObjectsOfTypeAll<PostProcessVolume>());
        Assert.Empty(Resources.FindObjectsOfTypeAll<PostProcessProfile>());
        Assert.Contains("DeathViz PostProcessing cleanup: volume unregistered", Log);
        Assert.DoesNotContain("[Warning:DeathViz]", Log);
        AssertNoUnityErrors();
    }

    [Fact]
    public void TheCameraMovesTurnsChangesSpeedAndRReturnsItToTheDeathView()
    {
        DieAndOpenReplay();
        Transform camera = FreeCamera().transform;
        Vector3 deathView = camera.position;
        Quaternion deathLook = camera.rotation;

        // W moves along the camera's own forward, including pitch. E and Q move straight up and
        // down by more than one unit in half a second.
        Vector3 forward = Move(KeyCode.W);
        Assert.True(Vector3.Dot(forward.normalized, camera.forward) > 0.999f);
        Assert.True(Move(KeyCode.E).y > 1f);
        Assert.True(Move(KeyCode.Q).y < -1f);
        // One scroll step raises camera speed by 15%, so the same W hold now covers 1.15 times the
        // distance.
        EngineLoop.Scroll(1f);
        Game.Tick(1);
        Assert.Equal(1.15f, Move(KeyCode.W).magnitude / forward.magnitude, 2);

        // Dragging with the right button turns the camera 4.2 degrees per mouse unit: 10 units
        // give 42 degrees of yaw.
        EngineLoop.PressMouseButton(1);
        EngineLoop.MoveMouse(10f, 0f);
        Game.Tick(30);
        EngineLoop.ReleaseMouseButton(1);
        Game.Tick(1);
        Assert.Equal(42f, Mathf.DeltaAngle(deathLook.eulerAngles.y, camera.eulerAngles.y), 2);

        // R restores the position, the rotation and the speed, so the next W move matches the
        // first again.
        Tap(KeyCode.R);
        Assert.Equal(deathView, camera.position);
        Assert.True(Vector3.Angle(deathLook * Vector3.forward, camera.forward) < 0.01f);
        Assert.Equal(forward.magnitude, Move(KeyCode.W).magnitude, 3);
        AssertNoUnityErrors();
    }

    [Fact]
    public void TheReticleShowsTheTooltipOfTheReplayObjectUnderTheScreenCentre()
    {
        DieAndOpenReplay();
        // At opening, the reticle rests on the death point, where the killing hitscan attack is
        // drawn.
        Assert.StartsWith("ATTACK REPLAY\nKILLING HITSCAN HIT: Golem", Tooltip());

        // (3, 0.55, 0) is the Lemurian's spawn point at enemy trail height. Its 22 damage is the
        // sum of the 10 melee and 12 fireball hits from `Die`.
        AimAt(new Vector3(3f, 0.55f, 0f));
        Assert.Equal("ATTACKER REPLAY TRAIL\nALIVE • ATTACKER: Lemurian • Regular • 2 hits • 22 dmg", Tooltip());

        // Aiming high above the camera hits nothing, so no tooltip is shown.
        AimAt(FreeCamera().transform.position + new Vector3(0f, 10f, 1f));
        Assert.Null(Tooltip());
        AssertNoUnityErrors();
    }

    [Fact]
    public void ReplayKeysCountOnlyWhileItIsOpenAndOneToggleAFrame()
    {
        Die();
        hud = Replay.ShowRunReport();
        // Before F1, the replay keys must have no effect at all: no panels, no camera, no
        // grayscale log.
        foreach (KeyCode key in new[] { KeyCode.L, KeyCode.X, KeyCode.G, KeyCode.F9, KeyCode.F5 }) Tap(key);
        Assert.Empty(ScreenTexts());
        Assert.Null(FreeCamera());
        Assert.DoesNotContain("grayscale", Log);

        // F1 and L arrive in the same frame; only one toggle counts per frame, so the legend stays
        // closed.
        EngineLoop.TapKey(KeyCode.F1);
        EngineLoop.TapKey(KeyCode.L);
        Game.Tick(2);
        Assert.NotNull(FreeCamera());
        Assert.DoesNotContain("LEGEND", ScreenTexts());

        // Escape is consumed in the same frame, so X is dropped as well.
        EngineLoop.TapKey(KeyCode.Escape);
        EngineLoop.TapKey(KeyCode.X);
        Game.Tick(2);
        Assert.DoesNotContain("DEATH ANALYSIS", ScreenTexts());

        // F5 must not switch to a 2D mode; the 3D hint stays on screen.
        Tap(KeyCode.F5);
        Assert.Contains("3D | Exit", ScreenTexts());
        Assert.DoesNotContain("ENTER 2D", Log);
    }

    [Fact]
    public void EscapeKeepsPauseScreensAwayForEightMoreFramesWhileTheReplayIsOpen()
    {
        DieAndOpenReplay();
        // After the Escape frame, the suppression window lasts eight more frames. `late` is made
        // inside it and destroyed on the next tick, and `later`, made one tick after, survives.
        Tap(KeyCode.Escape, 1);
        Game.Tick(7);
        PauseScreenController late = new GameObject("UI").AddComponent<PauseScreenController>();
        Game.Tick(1);
        PauseScreenController later = new GameObject("UI").AddComponent<PauseScreenController>();
        Game.Tick(1);
        Assert.True(late == null);
        Assert.True(later != null);

        // Once the replay is closed, Escape is no longer consumed and the pause menu stays. The
        // log still has only one "ESC consumed" line.
        Tap(KeyCode.F1);
        GameObject afterReplay = new GameObject("PauseMenu");
        RoR2Application.pauseScreenInstance = afterReplay;
        Tap(KeyCode.Escape);
        Assert.Same(afterReplay, RoR2Application.pauseScreenInstance);
        Assert.True(afterReplay != null);
        Assert.Equal(1, Count(Log, "ESC consumed"));
        // `pauseScreenInstance` is static, so it is reset here to keep it from leaking into other
        // tests.
        RoR2Application.pauseScreenInstance = null;
    }

    [Fact]
    public void ReopeningStartsWithPanelsClosedAndClosingRestoresTheGamesTimeScale()
    {
        Die();
        hud = Replay.ShowRunReport();
        // A time scale of 0.5 set by the game must come back on close, not a fixed 1.
        Time.timeScale = 0.5f;
        foreach (KeyCode key in new[] { KeyCode.F1, KeyCode.L, KeyCode.X, KeyCode.F1 }) Tap(key);
        Assert.Equal(0.5f, Time.timeScale);

        // Reopening pauses again and starts with legend and analysis closed, even though both were
        // open at the last close.
        Tap(KeyCode.F1);
        Assert.Equal(0f, Time.timeScale);
        Assert.DoesNotContain("LEGEND", ScreenTexts());
        Assert.DoesNotContain("DEATH ANALYSIS", ScreenTexts());
    }

    [Fact]
    public void TheTimelineCoversTheLast15SecondsAndTheCursorStaysInsideIt()
    {
        player = StartWithPlayer();
        golem = Game.SpawnMonster("Golem", new Vector3(0f, 0f, 20f));
        // Twenty seconds pass before the kill, more than the 15 seconds the timeline keeps.
        Game.Seconds(20f);
        Game.Bullet(golem, player, 500f);
        Game.Seconds(0.5f);
        hud = Replay.ShowRunReport();
        Tap(KeyCode.F1);

        Tap(KeyCode.Home);
        Assert.Contains("Cursor: -15.0s Before Death", ScreenTexts());
        // The cursor clamps at -15.0s and cannot go further left.
        Hold(KeyCode.LeftArrow, 0.5f);
        Assert.Contains("Cursor: -15.0s Before Death", ScreenTexts());
        // Shift triples the scrub rate: 0.5s held moves 3s, from -15.0 to -12.0, against 1s with
        // no modifier.
        EngineLoop.PressKey(KeyCode.LeftShift);
        Hold(KeyCode.RightArrow, 0.5f);
        EngineLoop.ReleaseKey(KeyCode.LeftShift);
        Assert.Contains("Cursor: -12.0s Before Death", ScreenTexts());
        Hold(KeyCode.RightArrow, 10f);
        Assert.Contains("Cursor: 0.0s Before Death", ScreenTexts());
        // Playing at the end does not push the cursor past 0.0.
        Tap(KeyCode.F9, 30);
        Assert.Contains("Cursor: 0.0s Before Death", ScreenTexts());
    }

    [Fact]
    public void AnyActiveObjectNamedLikeTheReportOpensTheReplayAlsoWithoutAMainCamera()
    {
        Die();
        // No `ShowRunReport` here; an active object named "GameEndScreen" with a type of unrelated
        // name is enough to count as the report.
        new GameObject("GameEndScreen").AddComponent<GameScreen>();
        Tap(KeyCode.F1);

        Camera camera = FreeCamera();
        Assert.Equal(DeathPoint.y + 21f, camera.transform.position.y, 3);
        Vector3 onScreen = camera.WorldToViewportPoint(DeathPoint + Vector3.up);
        Assert.Equal(0.5f, onScreen.x, 3);
        Assert.Equal(0.5f, onScreen.y, 3);
        AssertNoUnityErrors();
    }

    // Helpers: the death, the game's run report, the user's keys and what the replay shows.

    // The player walks to the death point while a Lemurian hits it in melee and with a fireball and the Golem
    // walks closer, then the Golem's bullet kills it; the game shows its run report and the user presses F1.
    private void DieAndOpenReplay()
    {
        Die();
        hud = Replay.ShowRunReport();
        Tap(KeyCode.F1);
    }

    private void Die()
    {
        player = StartWithPlayer();
        // The Lemurian starts at (3,0,0), the point the tooltip test aims at on its trail.
        lemurian = Game.SpawnMonster("Lemurian", new Vector3(3f, 0f, 0f));
        golem = Game.SpawnMonster("Golem", new Vector3(0f, 0f, 20f));
        Walk(new Vector3(4f, 0f, 4f), new Vector3(2f, 0f, 16f));
        // Teleported before its melee hit; this is where its trail ends in the replay.
        lemurian.transform.position = new Vector3(5f, 0f, 2f);
        Game.Melee(lemurian, player, 10f);
        Walk(new Vector3(8f, 0f, 4f), new Vector3(4f, 0f, 14f));
        Game.Projectile(lemurian, player, 12f);
        Walk(DeathPoint, KillerAtDeath);
        // 500 damage from the Golem's bullet is the killing hit; the extra half second lets the
        // death be recorded.
        Game.Bullet(golem, player, 500f);
        Game.Seconds(0.5f);
    }

    private void Walk(Vector3 playerTo, Vector3 golemTo)
    {
        Vector3 playerFrom = player.transform.position, golemFrom = golem.transform.position;
        // The loop starts at 1 and divides by 60, so step 60 lands exactly on the targets. Both
        // bodies move together, one tick per step.
        for (int i = 1; i <= 60; i++)
        {
            player.transform.position = Vector3.Lerp(playerFrom, playerTo, i / 60f);
            golem.transform.position = Vector3.Lerp(golemFrom, golemTo, i / 60f);
            Game.Tick(1);
        }
    }

    // Holds the key half a second, lets the camera come to rest and returns how far it went.
    private static Vector3 Move(KeyCode key)
    {
        Vector3 before = FreeCamera().transform.position;
        Hold(key, 0.5f);
        Game.Tick(60);
        // The result is the total distance moved, including any movement after the key is
        // released.
        return FreeCamera().transform.position - before;
    }

    // The user holds the right mouse button and moves the mouse until the reticle is on the target
    // (4.2 degrees per mouse unit).
    private static void AimAt(Vector3 target)
    {
        Transform camera = FreeCamera().transform;
        Vector3 look = (target - camera.position).normalized;
        // `Atan2(x, z)` gives the Unity y Euler angle. Pitch is negated because a positive x Euler
        // angle tilts the camera down.
        float yaw = Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg;
        float pitch = -Mathf.Asin(look.y) * Mathf.Rad2Deg;
        EngineLoop.PressMouseButton(1);
        // `DeltaAngle` takes the short way round, and dividing by 4.2 turns degrees into mouse
        // units. Vertical mouse movement is negated to match the pitch sign.
        EngineLoop.MoveMouse(Mathf.DeltaAngle(camera.eulerAngles.y, yaw) / 4.2f, -Mathf.DeltaAngle(camera.eulerAngles.x, pitch) / 4.2f);
        Game.Tick(30);
        EngineLoop.ReleaseMouseButton(1);
        Game.Tick(1);
    }

    /// <summary>
    /// `Resources.FindObjectsOfTypeAll` also returns inactive objects, so tests can find hidden
    /// replay objects and check `activeInHierarchy`.
    /// </summary>
    private static IEnumerable<GameObject> FindAll(System.Func<string, bool> name) => Resources.FindObjectsOfTypeAll<GameObject>().Where(o => name(o.name));

    /// <summary>
    /// Returns null when no object matches.
    /// </summary>
    private static GameObject Find(System.Func<string, bool> name) => FindAll(name).FirstOrDefault();

    private static GameObject Find(string name) => Find(n => n == name);

    private static LineRenderer Line(string name) => Find(name).GetComponent<LineRenderer>();

    // Rounded to centimetres, so positions compare as the replay lays them out.
    private static Vector3 LastPoint(string name)
    {
        LineRenderer line = Line(name);
        Vector3 p = line.GetPosition(line.positionCount - 1);
        // For example, 5.9333 becomes 5.93, so exact `Vector3` comparisons with two-decimal
        // expectations work.
        return new Vector3(Mathf.Round(p.x * 100f) / 100f, Mathf.Round(p.y * 100f) / 100f, Mathf.Round(p.z * 100f) / 100f);
    }

    /// <summary>
    /// Counts occurrences by how much the text shrinks: two copies of a 10-character part remove 20
    /// characters, giving 2.
    /// </summary>
    private static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

    /// <summary>
    /// Unity errors reach the same log with this prefix, so any Unity error during a test fails it.
    /// </summary>
    private void AssertNoUnityErrors() => Assert.DoesNotContain("[Error  : Unity Log]", Log);

    // The game's pause screen, found by its type name.
    private sealed class PauseScreenController : MonoBehaviour
    {
    }

    // Some screen of the game whose type name says nothing.
    private sealed class GameScreen : MonoBehaviour
    {
    }
}
