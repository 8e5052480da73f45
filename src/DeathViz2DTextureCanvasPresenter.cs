/*
 * Shows a finished texture on a screen-space overlay canvas that is built on first use and kept
 * across scene loads. Show builds or rebuilds the canvas if any part is missing, then places a
 * RawImage at a top-left GUI rectangle. Hide only deactivates the root, while Clear destroys the
 * root and the material so that the next Show rebuilds them.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 2D presentation path: shows a finished page texture on a persistent screen-space overlay canvas.
/// </summary>
public sealed class DeathViz2DTextureCanvasPresenter
{
    private GameObject root;
    private Canvas canvas;
    private RawImage image;
    private RectTransform imageRect;
    private Material opaqueTextureMaterial;

    public bool IsReady
    {
        get
        {
            return root != null && canvas != null && image != null && imageRect != null;
        }
    }

    public void Show(Texture texture, Rect guiRect)
    {
        // A null texture returns before anything is created or shown.
        if (texture == null)
            return;

        EnsureCanvas();
        if (!IsReady)
            return;

        root.SetActive(true);
        // Canvas settings are reapplied on every call, not only at creation.
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.overrideSorting = true;
        canvas.sortingOrder = 1000;
        image.texture = texture;
        image.color = Color.white;
        image.material = GetOpaqueTextureMaterial();
        image.raycastTarget = false;

        imageRect.anchorMin = new Vector2(0f, 1f);
        imageRect.anchorMax = new Vector2(0f, 1f);
        imageRect.pivot = new Vector2(0f, 1f);
        // GUI rectangles measure y downward from the top and RectTransform measures it upward,
        // hence the negation: rect (100, 50, 800, 600) gives position (100, -50) and size 800×600
        // from the top-left pivot.
        imageRect.anchoredPosition = new Vector2(guiRect.x, -guiRect.y);
        // Width and height are held to at least 1 pixel.
        imageRect.sizeDelta = new Vector2(Mathf.Max(1f, guiRect.width), Mathf.Max(1f, guiRect.height));
    }

    public void Hide()
    {
        if (root != null)
            root.SetActive(false);
    }

    public void Clear()
    {
        if (root != null)
        {
            // Object.Destroy takes effect at the end of the frame; nulling the fields at once
            // makes IsReady false immediately.
            Object.Destroy(root);
            root = null;
        }

        if (opaqueTextureMaterial != null)
        {
            Object.Destroy(opaqueTextureMaterial);
            opaqueTextureMaterial = null;
        }

        canvas = null;
        image = null;
        imageRect = null;
    }

    private void EnsureCanvas()
    {
        if (IsReady)
            return;

        // Clearing first discards a partly built or partly destroyed set before a fresh one is
        // made.
        Clear();

        root = new GameObject("DeathViz_2D_TextureCanvas");
        Object.DontDestroyOnLoad(root);

        canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.overrideSorting = true;
        canvas.sortingOrder = 1000;

        GameObject imageObject = new GameObject("DeathViz_2D_TextureRawImage");
        imageObject.transform.SetParent(root.transform, false);

        imageRect = imageObject.AddComponent<RectTransform>();
        image = imageObject.AddComponent<RawImage>();
        image.raycastTarget = false;
        image.color = Color.white;
        image.material = GetOpaqueTextureMaterial();
    }

    private Material GetOpaqueTextureMaterial()
    {
        if (opaqueTextureMaterial != null)
            return opaqueTextureMaterial;

        // Unlit/Texture draws the texture without alpha blending. The legacy name is tried if the
        // first is not found; if neither exists, null is returned and set as the image material.
        Shader shader = Shader.Find("Unlit/Texture");
        if (shader == null)
            shader = Shader.Find("Legacy Shaders/Unlit/Texture");

        if (shader == null)
            return null;

        opaqueTextureMaterial = new Material(shader);
        opaqueTextureMaterial.name = "DeathViz_2D_OpaqueTextureMaterial";
        // HideAndDontSave keeps the material out of the scene and out of automatic unloading, so
        // Clear destroys it explicitly.
        opaqueTextureMaterial.hideFlags = HideFlags.HideAndDontSave;
        return opaqueTextureMaterial;
    }
}
