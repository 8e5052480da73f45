// After the death: the game shows its run report (with its main camera and HUD canvas), then the user opens the
// 3D death replay with F1, uses its keys and closes it again; what the replay shows is printed on the way.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

public static class Replay
{
    // The game's part: the run report screen, the main camera (with its post-processing layer) and the HUD canvas.
    public static GameObject ShowRunReport()
    {
        GameObject camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.transform.position = new Vector3(0f, 12f, -14f);
        camera.transform.LookAt(Vector3.zero);
        camera.AddComponent<Camera>();
        camera.AddComponent<PostProcessLayer>().resources = ScriptableObject.CreateInstance<PostProcessResources>();
        GameObject hud = new GameObject("HUDSimple");
        hud.AddComponent<Canvas>();
        new GameObject("GameEndReportPanel").AddComponent<GameEndReportPanelController>().transform.SetParent(hud.transform, false);
        Game.Tick(1);
        return hud;
    }

    public static void Show()
    {
        ShowRunReport();
        Console.WriteLine("Run report shown; the user presses F1.");
        Tap(KeyCode.F1, 5);
        Print("F1", true);
        Tap(KeyCode.L, 2);
        Print("L", false);
        Tap(KeyCode.X, 2);
        Print("X", false);
        Hold(KeyCode.LeftArrow, 0.5f);
        Console.WriteLine("<- held 0.5 s: " + CursorText());
        Hold(KeyCode.RightArrow, 0.25f);
        Console.WriteLine("-> held 0.25 s: " + CursorText());
        Tap(KeyCode.Home, 1);
        Console.WriteLine("Home: " + CursorText());
        Tap(KeyCode.F9, 30);
        Console.WriteLine("F9, 0.5 s later: " + CursorText());
        Game.Seconds(15f);
        Console.WriteLine("15 s later: " + CursorText());
        Tap(KeyCode.G, 2);
        PostProcessVolume volume = UnityEngine.Object.FindObjectsOfType<PostProcessVolume>().FirstOrDefault();
        Console.WriteLine("G: grayscale volume " + (volume != null ? "on, saturation " + ((ColorGrading)volume.sharedProfile.settings[0]).saturation.value : "off"));
        Hold(KeyCode.W, 0.5f);
        Console.WriteLine("W held 0.5 s: camera at " + FreeCamera().transform.position);
        Tap(KeyCode.R, 1);
        Console.WriteLine("R: camera back at " + FreeCamera().transform.position);
        Tap(KeyCode.Escape, 1);
        Console.WriteLine("Escape: replay still open = " + (FreeCamera() != null));
        Tap(KeyCode.F1, 2);
        Console.WriteLine("F1 again: replay open = " + (FreeCamera() != null) + ", time scale " + Time.timeScale + ", replay objects left " + ReplayObjects().Count);
    }

    public static void Tap(KeyCode key, int frames = 2)
    {
        EngineLoop.TapKey(key);
        Game.Tick(frames);
    }

    public static void Hold(KeyCode key, float seconds)
    {
        EngineLoop.PressKey(key);
        Game.Seconds(seconds);
        EngineLoop.ReleaseKey(key);
        Game.Tick(1);
    }

    public static Camera FreeCamera() => UnityEngine.Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.name == "DeathViz_FreeCamera");

    private static string CursorText() => ScreenTexts().FirstOrDefault(t => t.StartsWith("Cursor:")) ?? "(no timeline)";

    // Screen texts in drawing order (timeline, control bar, legend, analysis); the hover tooltip is its own label.
    public static List<string> ScreenTexts()
    {
        return UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().Where(t => t.name.StartsWith("DeathViz_UI_Text")).Select(t => t.text).ToList();
    }

    public static string Tooltip()
    {
        return UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault(t => t.name == "DeathViz_3D_TMPHoverTooltip")?.text;
    }

    private static List<GameObject> ReplayObjects()
    {
        return Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.layer == 31 && !g.name.StartsWith("Layer_") && g.name != "DeathViz_GeometryRoot").ToList();
    }

    private static List<string> shownTexts = new List<string>();

    // The screen texts new since the last print (all of them after F1), the tooltip and, after F1, the replay objects.
    private static void Print(string key, bool withObjects)
    {
        List<string> texts = ScreenTexts();
        Console.WriteLine(key + ": " + (withObjects ? "screen texts: " : "new screen texts: ") + string.Join(" | ", texts.Where(t => withObjects || !shownTexts.Contains(t))));
        shownTexts = texts;
        Console.WriteLine("  tooltip at the reticle: " + (Tooltip()?.Replace("\n", " / ") ?? "(none)"));
        if (!withObjects) return;
        List<GameObject> objects = ReplayObjects();
        foreach (GameObject go in objects.Where(g => g.activeInHierarchy))
        {
            LineRenderer line = go.GetComponent<LineRenderer>();
            Console.WriteLine("  " + go.name + ", layer " + go.layer + ", active" + (line != null ? ", " + line.positionCount + " points" : ""));
        }
        Console.WriteLine("  (" + objects.Count(g => !g.activeInHierarchy) + " more replay objects hidden until the cursor reaches them or their layer is shown)");
    }
}
