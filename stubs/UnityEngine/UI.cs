// Stand-in for Unity's UI package (UnityEngine.UI, UnityEngine.EventSystems).
// A plain stand-in written for this project's plug-in: nothing is drawn; graphics keep the state set on them.
// Host-side extras (not Unity API): Graphic.RebuildMesh() / BuiltMesh / VerticesDirty / MaterialDirty, and
// VertexHelper.Positions / Colors / UVs / Indices for reading back what OnPopulateMesh built.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UnityEngine.EventSystems.UIBehaviour
    {
        private static Material s_DefaultGraphicMaterial;

        private Color m_Color = Color.white;
        private Material m_Material;
        private RectTransform m_RectTransform;
        private CanvasRenderer m_CanvasRenderer;

        // Shared default UI material; made once on first use.
        public static Material defaultGraphicMaterial
        {
            get
            {
                if (s_DefaultGraphicMaterial == null)
                {
                    s_DefaultGraphicMaterial = new Material(Shader.Find("UI/Default"));
                    s_DefaultGraphicMaterial.name = "Default UI Material";
                }
                return s_DefaultGraphicMaterial;
            }
        }

        public virtual Color color
        {
            get { return m_Color; }
            set
            {
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget { get; set; } = true;

        public virtual Material defaultMaterial => defaultGraphicMaterial;

        // Null (or a destroyed material) falls back to the default material, as in Unity.
        public virtual Material material
        {
            get { return m_Material != null ? m_Material : defaultMaterial; }
            set
            {
                m_Material = value;
                SetMaterialDirty();
            }
        }

        public virtual Texture mainTexture => Texture2D.whiteTexture;

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (m_CanvasRenderer == null)
                {
                    m_CanvasRenderer = GetComponent<CanvasRenderer>();
                    if (m_CanvasRenderer == null)
                        m_CanvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                }
                return m_CanvasRenderer;
            }
        }

        // A Graphic always has a RectTransform; one is added when the object has none yet.
        public RectTransform rectTransform
        {
            get
            {
                if (m_RectTransform == null)
                {
                    m_RectTransform = GetComponent<RectTransform>();
                    if (m_RectTransform == null)
                        m_RectTransform = gameObject.AddComponent<RectTransform>();
                }
                return m_RectTransform;
            }
        }

        // Host side: dirty flags set by the Set*Dirty calls; RebuildMesh clears VerticesDirty.
        public bool VerticesDirty { get; private set; } = true;
        public bool MaterialDirty { get; private set; } = true;

        // Host side: the mesh of the last RebuildMesh call (null before the first).
        public VertexHelper BuiltMesh { get; private set; }

        public virtual void SetAllDirty()
        {
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetVerticesDirty()
        {
            VerticesDirty = true;
        }

        public virtual void SetMaterialDirty()
        {
            MaterialDirty = true;
        }

        // Host side: runs OnPopulateMesh into a new VertexHelper, keeps it as BuiltMesh and returns it.
        public VertexHelper RebuildMesh()
        {
            VertexHelper vh = new VertexHelper();
            OnPopulateMesh(vh);
            BuiltMesh = vh;
            VerticesDirty = false;
            MaterialDirty = false;
            return vh;
        }

        // Base mesh: one quad covering rectTransform.rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            AddQuad(vh, r, (Color32)color, new Rect(0f, 0f, 1f, 1f));
        }

        protected static void AddQuad(VertexHelper vh, Rect r, Color32 c, Rect uv)
        {
            int start = vh.currentVertCount;
            vh.AddVert(new Vector3(r.xMin, r.yMin, 0f), c, new Vector2(uv.xMin, uv.yMin));
            vh.AddVert(new Vector3(r.xMin, r.yMax, 0f), c, new Vector2(uv.xMin, uv.yMax));
            vh.AddVert(new Vector3(r.xMax, r.yMax, 0f), c, new Vector2(uv.xMax, uv.yMax));
            vh.AddVert(new Vector3(r.xMax, r.yMin, 0f), c, new Vector2(uv.xMax, uv.yMin));
            vh.AddTriangle(start, start + 1, start + 2);
            vh.AddTriangle(start + 2, start + 3, start);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple }

        private Sprite m_Sprite;

        public Sprite sprite
        {
            get { return m_Sprite; }
            set
            {
                m_Sprite = value;
                SetAllDirty();
            }
        }

        public Type type { get; set; } = Type.Simple;
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        private Texture m_Texture;
        private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture
        {
            get { return m_Texture; }
            set
            {
                m_Texture = value;
                SetMaterialDirty();
            }
        }

        public Rect uvRect
        {
            get { return m_UVRect; }
            set
            {
                m_UVRect = value;
                SetVerticesDirty();
            }
        }

        // Without a texture the white texture is used, so the quad shows its colour.
        public override Texture mainTexture => m_Texture != null ? m_Texture : Texture2D.whiteTexture;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            AddQuad(vh, rectTransform.rect, (Color32)color, m_UVRect);
        }
    }

    // Collects the vertices and triangles a graphic builds; host code reads them back through the lists.
    public class VertexHelper
    {
        private readonly List<Vector3> m_Positions = new List<Vector3>();
        private readonly List<Color32> m_Colors = new List<Color32>();
        private readonly List<Vector2> m_UVs = new List<Vector2>();
        private readonly List<int> m_Indices = new List<int>();

        public int currentVertCount => m_Positions.Count;

        // Host side read-back: vertex i is Positions[i]/Colors[i]/UVs[i]; Indices holds 3 entries per triangle.
        public IReadOnlyList<Vector3> Positions => m_Positions;
        public IReadOnlyList<Color32> Colors => m_Colors;
        public IReadOnlyList<Vector2> UVs => m_UVs;
        public IReadOnlyList<int> Indices => m_Indices;

        public void Clear()
        {
            m_Positions.Clear();
            m_Colors.Clear();
            m_UVs.Clear();
            m_Indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            m_Positions.Add(position);
            m_Colors.Add(color);
            m_UVs.Add(uv0);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0);
            m_Indices.Add(idx1);
            m_Indices.Add(idx2);
        }
    }

    public class CanvasScaler : UnityEngine.EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public float scaleFactor { get; set; } = 1f;
    }

    public class GraphicRaycaster : UnityEngine.EventSystems.UIBehaviour
    {
    }
}
