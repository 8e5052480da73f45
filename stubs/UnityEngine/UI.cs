// Stand-in for Unity's UI package (UnityEngine.UI, UnityEngine.EventSystems).
// A plain stand-in written for this project's plug-in: nothing is drawn; graphics keep the state set on them.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UnityEngine.EventSystems.UIBehaviour
    {
        public virtual Texture mainTexture => null;
        protected virtual void OnPopulateMesh(VertexHelper vh) { }
    }
    public abstract class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic { }
    public class RawImage : MaskableGraphic { }
    public class VertexHelper { }
    public class CanvasScaler : UnityEngine.EventSystems.UIBehaviour { }
    public class GraphicRaycaster : UnityEngine.EventSystems.UIBehaviour { }
}
