// Stand-in for TextMeshPro (namespace TMPro).
// A plain stand-in written for this project's plug-in: nothing is drawn, no glyphs are laid out; texts and
// settings stay readable. ForceMeshUpdate runs the host-side Graphic.RebuildMesh (an empty mesh).
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_Text = "";
        private TMP_FontAsset m_FontAsset;
        private Material m_SharedMaterial;
        private Material m_FontMaterial;
        private float m_FontSize = 36f;

        public virtual string text
        {
            get { return m_Text; }
            set
            {
                m_Text = value ?? "";
                SetVerticesDirty();
            }
        }

        // Alpha lives in color.a.
        public float alpha
        {
            get { return color.a; }
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        public Color32 faceColor { get; set; } = (Color32)Color.white;
        public Color32 outlineColor { get; set; } = (Color32)Color.black;

        // A new font drops the per-text materials, so fontSharedMaterial is the font's material again.
        public TMP_FontAsset font
        {
            get { return m_FontAsset; }
            set
            {
                m_FontAsset = value;
                m_SharedMaterial = null;
                m_FontMaterial = null;
                SetAllDirty();
            }
        }

        public Material fontSharedMaterial
        {
            get
            {
                if (m_SharedMaterial != null)
                    return m_SharedMaterial;
                return m_FontAsset != null ? m_FontAsset.material : null;
            }
            set
            {
                m_SharedMaterial = value;
                if (m_FontMaterial != value)
                    m_FontMaterial = null;
                SetMaterialDirty();
            }
        }

        // Per-text material: the first read copies the shared material, and the copy becomes the shared one.
        public Material fontMaterial
        {
            get
            {
                if (m_FontMaterial == null)
                {
                    Material source = fontSharedMaterial;
                    if (source == null)
                        return null;
                    m_FontMaterial = new Material(source);
                    m_FontMaterial.name = source.name + " (Instance)";
                    m_SharedMaterial = m_FontMaterial;
                }
                return m_FontMaterial;
            }
            set
            {
                m_FontMaterial = value;
                m_SharedMaterial = value;
                SetMaterialDirty();
            }
        }

        public float fontSize
        {
            get { return m_FontSize; }
            set
            {
                m_FontSize = value;
                SetVerticesDirty();
            }
        }

        public FontStyles fontStyle { get; set; } = FontStyles.Normal;
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public Vector4 margin { get; set; }
        public bool richText { get; set; } = true;
        public bool enableVertexGradient { get; set; }

        // Host side: how many mesh updates actually ran.
        public int MeshUpdateCount { get; private set; }

        // Rebuilds now unless the object is inactive or disabled and ignoreActiveState is false.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (!ignoreActiveState && (!enabled || !gameObject.activeInHierarchy))
                return;
            RebuildMesh();
            MeshUpdateCount++;
        }

        // No glyphs are laid out: the text mesh stays empty.
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_Settings : ScriptableObject
    {
        // Set by the host; null when the project has no default font.
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    // Horizontal flags (1..32) combined with vertical flags (256..8192).
    public enum TextAlignmentOptions
    { TopLeft = 257, Left = 513, Center = 514 }

    public enum TextOverflowModes { Overflow = 0 }

    [Flags]
    public enum FontStyles
    { Normal = 0 }

    public enum FontWeight
    { Regular = 400, Medium = 500 }
}
