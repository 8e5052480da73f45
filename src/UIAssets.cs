/*
 * Loads keyboard and mouse control icons from PNG files in a ControlIcon folder beside the plugin
 * assembly and maps control ids to them, finds a usable in-game TextMeshPro font, and builds IMGUI
 * label styles and UI materials. Load must run before ResolveControlIcon returns anything; an icon
 * that is missing or fails to decode stays null and is only logged. The font is found lazily by
 * ResolveGameTmpFont and cached in GameTmpFont, which Load resets. Material helpers start from
 * Unity's default UI material and return null when it is unavailable.
 */
using BepInEx.Logging;
using Newtonsoft.Json.Linq;
using RoR2;
using RoR2.UI;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public static class UIAssets
{
    private static bool loaded = false;
    private static string controlIconDirectory = "";

    public static TMP_FontAsset GameTmpFont { get; private set; }
    public static Sprite EIcon { get; private set; }
    public static Sprite EndIcon { get; private set; }
    public static Sprite F9Icon { get; private set; }
    public static Sprite ForwardIcon { get; private set; }
    public static Sprite GIcon { get; private set; }
    public static Sprite HomeIcon { get; private set; }
    public static Sprite LIcon { get; private set; }
    public static Sprite XIcon { get; private set; }
    public static Sprite F1Icon { get; private set; }
    public static Sprite F5Icon { get; private set; }
    public static Sprite QIcon { get; private set; }
    public static Sprite RIcon { get; private set; }
    public static Sprite ReverseIcon { get; private set; }
    public static Sprite RMBIcon { get; private set; }
    public static Sprite ScrollIcon { get; private set; }
    public static Sprite WASDIcon { get; private set; }

    public static void Load(string pluginAssemblyPath, ManualLogSource logger)
    {
        // Later calls are ignored; loaded is set only after the directory resolves, so an early
        // return here leaves a retry possible.
        if (loaded) return;
        var pluginDirectory = Path.GetDirectoryName(pluginAssemblyPath);
        if (string.IsNullOrWhiteSpace(pluginDirectory))
        {
            logger?.LogError("UI Assets: could not resolve the plugin directory.");
            return;
        }

        controlIconDirectory = Path.Combine(pluginDirectory, "ControlIcon");
        loaded = true;

        GameTmpFont = null;
        EIcon = LoadControlIcon("E.png", logger);
        EndIcon = LoadControlIcon("End.png", logger);
        F9Icon = LoadControlIcon("F9.png", logger);
        ForwardIcon = LoadControlIcon("Forward.png", logger);
        GIcon = LoadControlIcon("G.png", logger);
        HomeIcon = LoadControlIcon("Home.png", logger);
        LIcon = LoadControlIcon("L.png", logger);
        XIcon = LoadControlIcon("X.png", logger);
        F1Icon = LoadControlIcon("F1.png", logger);
        F5Icon = LoadControlIcon("F5.png", logger);
        QIcon = LoadControlIcon("Q.png", logger);
        RIcon = LoadControlIcon("R.png", logger);
        ReverseIcon = LoadControlIcon("Reverse.png", logger);
        RMBIcon = LoadControlIcon("RMB.png", logger);
        ScrollIcon = LoadControlIcon("Scroll.png", logger);
        WASDIcon = LoadControlIcon("WASD.png", logger);
        logger?.LogInfo("UI Assets: RoR2 in-game font resolution enabled; custom HUD control icon loading enabled.");
    }

    private static Sprite LoadControlIcon(string fileName, ManualLogSource logger)
    {
        return LoadPngSprite(Path.Combine(controlIconDirectory, fileName), logger);
    }

    public static Sprite ResolveControlIcon(string controlId)
    {
        // Unknown ids return null, as do ids whose icon failed to load. Some keys serve two ids,
        // e.g. Q for 3d.down and 2d.zoom_in.
        switch (controlId)
        {
            case "3d.mode": return F1Icon;
            case "2d.mode": return F5Icon;
            case "3d.reset":
            case "2d.reset": return RIcon;
            case "3d.grayscale":
            case "2d.grayscale": return GIcon;
            case "3d.legends":
            case "2d.legends": return LIcon;
            case "3d.analysis":
            case "2d.analysis": return XIcon;
            case "3d.movement":
            case "2d.movement": return WASDIcon;
            case "3d.down":
            case "2d.zoom_in": return QIcon;
            case "3d.up":
            case "2d.zoom_out": return EIcon;
            case "3d.speed":
            case "2d.wheel_zoom": return ScrollIcon;
            case "3d.pan":
            case "2d.pan": return RMBIcon;
            case "timeline.reverse": return ReverseIcon;
            case "timeline.forward": return ForwardIcon;
            case "timeline.home": return HomeIcon;
            case "timeline.end": return EndIcon;
            case "timeline.autoplay": return F9Icon;
            default: return null;
        }
    }

    private static Sprite LoadPngSprite(string path, ManualLogSource logger)
    {
        if (!File.Exists(path))
        {
            logger?.LogWarning("UI Assets: control icon was not found: " + path);
            return null;
        }

        Texture2D texture = null;
        try
        {
            var bytes = File.ReadAllBytes(path);
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG, and its
            // final true argument drops the CPU-side copy, leaving it unreadable from script.
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
            texture.name = Path.GetFileNameWithoutExtension(path);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave keeps the texture out of the hierarchy and from scene unloads, so it
            // lives until destroyed.
            texture.hideFlags = HideFlags.HideAndDontSave;
            if (!ImageConversion.LoadImage(texture, bytes, true))
            {
                UnityEngine.Object.Destroy(texture);
                logger?.LogWarning("UI Assets: PNG data could not be decoded: " + path);
                return null;
            }

            // Full-texture sprite pivoted at its center with 100 pixels per unit, no edge
            // extrusion and a plain quad mesh.
            var sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                100f,
                0,
                SpriteMeshType.FullRect);
            sprite.name = texture.name + "_Sprite";
            logger?.LogInfo("UI Assets: loaded " + Path.GetFileName(path) + " (" + texture.width + "x" + texture.height + ").");
            return sprite;
        }
        catch (Exception ex)
        {
            // Any exception, including from reading the file, destroys the partly built texture
            // and yields null rather than propagating.
            if (texture != null) { UnityEngine.Object.Destroy(texture); }
            logger?.LogError("UI Assets: failed to load control icon: " + path + "\n" + ex);
            return null;
        }
    }

    public static void ApplyGeometryLabelFont(GUIStyle style)
    {
        if (style == null) return;
        // A null font makes the style fall back to the skin's font; rich text lets labels use
        // markup tags.
        style.font = null;
        style.fontStyle = FontStyle.Normal;
        style.richText = true;
    }

    public static GUIStyle CreateGeometryLabelStyle()
    {
        // Reads GUI.skin, so this must run inside OnGUI.
        var style = new GUIStyle(GUI.skin.label);
        ApplyGeometryLabelFont(style);
        return style;
    }

    public static TMP_FontAsset ResolveGameTmpFont()
    {
        // A cached font is reused while it still passes IsUsableGameFont; a destroyed asset
        // compares equal to null and forces a new search.
        if (IsUsableGameFont(GameTmpFont)) return GameTmpFont;

        var labels = Resources.FindObjectsOfTypeAll<HGTextMeshProUGUI>();
        // Pass 0 accepts only labels on active objects, pass 1 any label found, including inactive
        // ones; the first usable font wins and is cached.
        for (var pass = 0; pass < 2; pass++)
        {
            var activeOnly = pass == 0;
            for (var i = 0; i < labels.Length; i++)
            {
                var label = labels[i];
                if (label == null || label.font == null) continue;
                if (activeOnly && (label.gameObject == null || !label.gameObject.activeInHierarchy)) continue;
                if (!IsUsableGameFont(label.font)) continue;
                GameTmpFont = label.font;
                return GameTmpFont;
            }
        }

        // TMP_Settings exposes the project/default asset without searching scene objects.
        var def = TMP_Settings.defaultFontAsset;
        if (IsUsableGameFont(def))
        {
            GameTmpFont = def;
            return GameTmpFont;
        }

        // Returns null without caching, so the next call searches again.
        return null;
    }

    private static bool IsUsableGameFont(TMP_FontAsset font)
    {
        if (font == null) return false;
        var name = font.name ?? "";
        // A font counts as usable when it exists and its name does not contain Rajdhani, ignoring
        // case.
        return name.IndexOf("Rajdhani", StringComparison.OrdinalIgnoreCase) < 0;
    }

    public static TMP_FontAsset ResolvePanelTmpFont()
    {
        return ResolveGameTmpFont();
    }

    public static Material CreateOverlayMaterial(string materialName)
    {
        // Cloning Graphic.defaultGraphicMaterial gives a material with the standard UI shader;
        // returns null if Unity has none.
        var source = Graphic.defaultGraphicMaterial;
        if (source == null) return null;

        var mat = new Material(source);
        mat.name = materialName;
        // HideAndDontSave means the clone is not cleaned up with scenes, so its lifetime rests
        // with the caller.
        mat.hideFlags = HideFlags.HideAndDontSave;
        mat.mainTexture = Texture2D.whiteTexture;
        if (mat.HasProperty("_Color")) mat.color = Color.white;
        return mat;
    }

    public static Material CreateIconMaterial(Texture2D texture, Color tint)
    {
        if (texture == null) return null;
        // Returns null when either the texture or the base material is missing.
        var mat = CreateOverlayMaterial("UI_IconMaterial");
        if (mat == null) return null;

        mat.mainTexture = texture;
        if (mat.HasProperty("_Color")) mat.color = tint;

        mat.SetOverrideTag("RenderType", "Transparent");
        // Queue 3000 is Unity's Transparent queue. The blend, cull and depth-write settings apply
        // only if the shader exposes those properties: alpha blending, culling off (0) and no
        // depth writes.
        mat.renderQueue = 3000;
        if (mat.HasProperty("_SrcBlend")) { mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha); }
        if (mat.HasProperty("_DstBlend")) { mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha); }
        if (mat.HasProperty("_Cull")) { mat.SetInt("_Cull", 0); }
        if (mat.HasProperty("_ZWrite")) mat.SetInt("_ZWrite", 0);
        return mat;
    }
}
