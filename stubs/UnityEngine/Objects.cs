// Stand-in for UnityEngine's object and component model, transforms, the frame loop, time, input and physics.
// A plain stand-in written for this project's plug-in: only the members it calls. Object identity, Unity's
// null rules, the hierarchy, activation, the behaviour messages and transform maths are computed for real;
// there is no level geometry, so physics casts hit nothing. EngineLoop (not a Unity type) lets the example
// and the tests run frames and stage input.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int lastInstanceId;
        // Every live object, in creation order; destroyed entries are dropped lazily.
        internal static readonly List<Object> LiveObjects = new List<Object>();

        private readonly int instanceId;
        private string objectName = "";
        internal bool destroyed;

        public Object()
        {
            instanceId = --lastInstanceId;
            LiveObjects.Add(this);
        }

        public string name
        {
            get => this is Component c && c.gameObject is GameObject go ? go.name : objectName;
            set
            {
                if (this is Component c && c.gameObject is GameObject go) go.name = value;
                else objectName = value ?? "";
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        // Unity's equality: a destroyed object equals null.
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.destroyed;
            bool yNull = (object)y == null || y.destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object o) => (object)o != null && !o.destroyed;

        public static void Destroy(Object obj)
        {
            // Destruction happens inside this call here, with OnDisable and OnDestroy sent before
            // it returns. Unity instead delays the actual destruction until after the current
            // Update loop, so in Unity the object still compares as alive for the rest of that
            // frame.
            if (obj) obj.DestroyNow();
        }

        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            if (t <= 0f) obj.DestroyNow();
            else EngineLoop.ScheduleDestroy(obj, Time.time + t);
        }

        // Moves the root of the target's hierarchy to the DontDestroyOnLoad scene (recorded only).
        public static void DontDestroyOnLoad(Object target)
        {
            // For a child object, this marks its root, so the whole hierarchy it sits in is kept.
            // Unity only accepts root objects, or components on root objects, and logs a warning
            // for any other object.
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var result = new List<T>();
            foreach (Object o in FindLive(typeof(T), false)) result.Add((T)o);
            return result.ToArray();
        }

        public static Object[] FindObjectsOfType(Type type) => FindLive(type, false).ToArray();

        public static T FindObjectOfType<T>() where T : Object
        {
            List<Object> found = FindLive(typeof(T), false);
            return found.Count > 0 ? (T)found[0] : null;
        }

        public static Object FindObjectOfType(Type type)
        {
            List<Object> found = FindLive(type, false);
            return found.Count > 0 ? found[0] : null;
        }

        // Scene objects (GameObjects, components) count only when active in the hierarchy unless
        // includeInactive; other objects (materials, textures, scriptable objects) always count.
        internal static List<Object> FindLive(Type type, bool includeInactive)
        {
            var result = new List<Object>();
            if (type == null) return result;
            foreach (Object o in LiveObjects.ToArray())
            {
                if (o.destroyed || !type.IsInstanceOfType(o)) continue;
                if (!includeInactive)
                {
                    GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                    if (o is Component && go == null) continue;
                    if (go != null && !go.activeInHierarchy) continue;
                }
                result.Add(o);
            }
            return result;
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }
    }

    // Calls Unity's messages (Awake, Update, OnGUI, ...) found by name on the runtime type.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            if (Cache.TryGetValue((type, message), out MethodInfo found)) return found;
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                found = t.GetMethod(message, Flags, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            Cache[(type, message)] = found;
            return found;
        }

        internal static bool Has(object target, string message) => Find(target.GetType(), message) != null;

        // An exception in a message is logged and the frame goes on, as in the engine.
        internal static void Send(object target, string message)
        {
            MethodInfo method = Find(target.GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool selfActive = true;
        private string objectTag = "Untagged";
        private int objectLayer;
        internal bool dontDestroyOnLoad;
        private bool destroying;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name ?? "";
            Component.PendingOwner = this;
            transform = new Transform();
            this.components.Add(transform);
            if (components != null)
            {
                foreach (Type t in components) AddComponent(t);
            }
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;

        public string tag
        {
            get => objectTag;
            // Any string is accepted here, and null or empty becomes "Untagged". Unity throws a
            // UnityException when the tag is not defined in the project's tag list.
            set => objectTag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        /// <summary>
        /// This is a plain string comparison, so a tag that was never defined just compares false
        /// here. Unity also logs an error for an undefined tag.
        /// </summary>
        public bool CompareTag(string tag) => objectTag == tag;

        public int layer
        {
            get => objectLayer;
            set
            {
                if (value < 0 || value > 31) throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                objectLayer = value;
            }
        }

        public bool activeSelf => selfActive;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !selfActive) return false;
                Transform p = transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public Scene scene
        {
            get
            {
                if (destroyed) return default;
                return transform.root.gameObject.dontDestroyOnLoad ? Scene.DontDestroyOnLoadScene : Scene.GameScene;
            }
        }

        public void SetActive(bool value)
        {
            if (destroyed || selfActive == value) return;
            ChangeActivation(this, () => selfActive = value);
        }

        // Runs a change that may alter activeInHierarchy below root, then sends Awake/OnEnable or
        // OnDisable to the behaviours whose objects changed.
        internal static void ChangeActivation(GameObject root, Action change)
        {
            var objects = new List<GameObject>();
            root.CollectSubtree(objects);
            var before = new bool[objects.Count];
            for (int i = 0; i < objects.Count; i++) before[i] = objects[i].activeInHierarchy;
            change();
            for (int i = 0; i < objects.Count; i++)
            {
                GameObject go = objects[i];
                if (go.destroyed || go.activeInHierarchy == before[i]) continue;
                bool nowActive = !before[i];
                foreach (Component c in go.components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                    if (nowActive) mb.Activate();
                    else mb.Deactivate();
                }
            }
        }

        internal void CollectSubtree(List<GameObject> into)
        {
            into.Add(this);
            foreach (Transform child in transform.children.ToArray()) child.gameObject.CollectSubtree(into);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (destroyed || componentType == null) return null;
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: '" + componentType.Name + "' is not a component type that can be added.");
                return null;
            }
            if (componentType == typeof(Transform)) return transform;
            if (componentType == typeof(RectTransform)) return transform as RectTransform ?? ReplaceWithRectTransform();

            Component.PendingOwner = this;
            Component component;
            try
            {
                component = (Component)Activator.CreateInstance(componentType, true);
            }
            catch (Exception e)
            {
                Component.PendingOwner = null;
                Debug.LogException(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e);
                return null;
            }
            component.gameObjectRef = this;
            components.Add(component);
            if (component is MonoBehaviour mb)
            {
                EngineLoop.Register(mb);
                if (activeInHierarchy) mb.Activate();
            }
            return component;
        }

        // The plain Transform is swapped for a RectTransform with the same pose, parent, place and children.
        private RectTransform ReplaceWithRectTransform()
        {
            Transform old = transform;
            Component.PendingOwner = this;
            var rect = new RectTransform();
            Transform parent = old.parentRef;
            Vector3 local = old.localPosition;
            rect.parentRef = parent;
            if (parent != null) parent.children[parent.children.IndexOf(old)] = rect;
            foreach (Transform child in old.children)
            {
                rect.children.Add(child);
                child.parentRef = rect;
            }
            old.children.Clear();
            old.parentRef = null;
            rect.localRotation = old.localRotation;
            rect.localScale = old.localScale;
            rect.localPosition = local;
            components[components.IndexOf(old)] = rect;
            transform = rect;
            old.destroyed = true;
            return rect;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            if (destroyed || type == null) return null;
            foreach (Component c in components)
            {
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var result = new List<T>();
            CollectOwn(typeof(T), result);
            return result.ToArray();
        }

        private void CollectOwn<T>(Type type, List<T> into)
        {
            if (destroyed || type == null) return;
            foreach (Component c in components)
            {
                if (!c.destroyed && type.IsInstanceOfType(c)) into.Add((T)(object)c);
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        private Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            CollectInChildren(type, includeInactive, found, true);
            return found.Count > 0 ? found[0] : null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<Component>();
            CollectInChildren(typeof(T), includeInactive, found, false);
            var result = new T[found.Count];
            for (int i = 0; i < found.Count; i++) result[i] = (T)(object)found[i];
            return result;
        }

        // Depth first: own components, then each child's subtree in sibling order.
        private void CollectInChildren(Type type, bool includeInactive, List<Component> into, bool firstOnly)
        {
            if (destroyed || type == null) return;
            if (includeInactive || activeInHierarchy)
            {
                foreach (Component c in components)
                {
                    if (c.destroyed || !type.IsInstanceOfType(c)) continue;
                    into.Add(c);
                    if (firstOnly) return;
                }
            }
            foreach (Transform child in transform.children)
            {
                child.gameObject.CollectInChildren(type, includeInactive, into, firstOnly);
                if (firstOnly && into.Count > 0) return;
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)GetComponentInParent(typeof(T), includeInactive);

        private Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = destroyed ? null : transform; t != null; t = t.parent)
            {
                GameObject go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                Component c = go.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => PrimitiveFactory.Create(type);

        // OnDisable on everything active below, then OnDestroy, then the whole subtree is gone.
        internal override void DestroyNow()
        {
            if (destroyed || destroying) return;
            var objects = new List<GameObject>();
            CollectSubtree(objects);
            foreach (GameObject go in objects) go.destroying = true;
            foreach (GameObject go in objects)
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.components.ToArray())
                {
                    if (c is MonoBehaviour mb && !mb.destroyed) mb.Deactivate();
                }
            }
            foreach (GameObject go in objects)
            {
                foreach (Component c in go.components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) Messages.Send(mb, "OnDestroy");
                }
            }
            Transform parent = transform.parentRef;
            if (parent != null) parent.children.Remove(transform);
            transform.parentRef = null;
            foreach (GameObject go in objects)
            {
                foreach (Component c in go.components) c.destroyed = true;
                go.destroyed = true;
            }
        }
    }

    public class Component : Object
    {
        // Set by GameObject just before it constructs a component, so the component knows its owner
        // from its constructor on.
        [ThreadStatic]
        internal static GameObject PendingOwner;

        internal GameObject gameObjectRef;

        public Component()
        {
            gameObjectRef = PendingOwner;
            PendingOwner = null;
        }

        public GameObject gameObject => gameObjectRef;
        public Transform transform => gameObjectRef?.transform;

        public string tag
        {
            get => gameObjectRef?.tag;
            set
            {
                if (gameObjectRef != null) gameObjectRef.tag = value;
            }
        }

        public bool CompareTag(string tag) => gameObjectRef != null && gameObjectRef.CompareTag(tag);

        public T GetComponent<T>() => gameObjectRef != null ? gameObjectRef.GetComponent<T>() : default;
        public Component GetComponent(Type type) => gameObjectRef?.GetComponent(type);
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T[] GetComponents<T>() => gameObjectRef != null ? gameObjectRef.GetComponents<T>() : new T[0];
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObjectRef != null ? gameObjectRef.GetComponentInChildren<T>(includeInactive) : default;
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObjectRef != null ? gameObjectRef.GetComponentsInChildren<T>(includeInactive) : new T[0];
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObjectRef != null ? gameObjectRef.GetComponentInParent<T>(includeInactive) : default;

        // A component leaves its object: OnDisable (if it was enabled and active), OnDestroy, gone.
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed; destroy the game object instead.");
                return;
            }
            if (this is MonoBehaviour mb)
            {
                if (gameObjectRef != null && gameObjectRef.activeInHierarchy) mb.Deactivate();
                if (mb.awoken) Messages.Send(mb, "OnDestroy");
                if (destroyed) return;
            }
            gameObjectRef?.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour mb && !destroyed && gameObject != null && gameObject.activeInHierarchy && mb.awoken)
                {
                    Messages.Send(mb, value ? "OnEnable" : "OnDisable");
                }
            }
        }

    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        // The object became active in the hierarchy (or the behaviour was added to an active one).
        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                Messages.Send(this, "Awake");
            }
            if (enabled && !destroyed && gameObject != null && gameObject.activeInHierarchy) Messages.Send(this, "OnEnable");
        }

        internal void Deactivate()
        {
            if (awoken && enabled) Messages.Send(this, "OnDisable");
        }
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract) return null;
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Send(instance, "Awake");
            Messages.Send(instance, "OnEnable");
            return instance;
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        internal override void DestroyNow()
        {
            if (destroyed) return;
            Messages.Send(this, "OnDisable");
            Messages.Send(this, "OnDestroy");
            destroyed = true;
        }
    }

    public class Transform : Component
    {
        internal Vector3 localPos = new Vector3(0f, 0f, 0f);
        internal Quaternion localRot = Quaternion.identity;
        internal Vector3 localScl = new Vector3(1f, 1f, 1f);
        internal Transform parentRef;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform()
        {
        }

        // RectTransform keeps its local position as anchoredPosition, so the local position is virtual.
        internal virtual Vector3 LocalPositionValue
        {
            get => localPos;
            set => localPos = value;
        }

        public Vector3 localPosition
        {
            get => LocalPositionValue;
            set => LocalPositionValue = value;
        }

        public Quaternion localRotation
        {
            get => localRot;
            set => localRot = value.normalized;
        }

        public Vector3 localScale
        {
            get => localScl;
            set => localScl = value;
        }

        public Vector3 localEulerAngles
        {
            get => localRot.eulerAngles;
            set => localRot = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => parentRef != null ? parentRef.TransformPoint(LocalPositionValue) : LocalPositionValue;
            set => LocalPositionValue = parentRef != null ? parentRef.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentRef != null ? parentRef.rotation * localRot : localRot;
            set => localRot = (parentRef != null ? Quaternion.Inverse(parentRef.rotation) * value : value).normalized;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        // Product of the scales up the chain (rotation shear is ignored).
        public Vector3 lossyScale => parentRef != null ? Vector3.Scale(parentRef.lossyScale, localScl) : localScl;

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = FromTo(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = FromTo(Vector3.up, value);
        }

        // Shortest rotation turning a into b.
        private static Quaternion FromTo(Vector3 a, Vector3 b)
        {
            a = a.normalized;
            b = b.normalized;
            float d = Vector3.Dot(a, b);
            if (d < -0.999999f)
            {
                Vector3 axis = Vector3.Cross(Vector3.right, a);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
                return Quaternion.AngleAxis(180f, axis.normalized);
            }
            Vector3 c = Vector3.Cross(a, b);
            return new Quaternion(c.x, c.y, c.z, 1f + d).normalized;
        }

        public Transform parent
        {
            get => parentRef;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentRef != null) t = t.parentRef;
                return t;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= children.Count) throw new UnityException("Transform child out of bounds");
            return children[index];
        }

        internal bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentRef)
            {
                if (t == other) return true;
            }
            return false;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (destroyed || (object)p != null && p.destroyed || ReferenceEquals(p, parentRef)) return;
            if ((object)p != null && p.IsChildOf(this))
            {
                Debug.LogError("SetParent: a transform cannot be parented to itself or its own child.");
                return;
            }
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            GameObject.ChangeActivation(gameObject, () =>
            {
                parentRef?.children.Remove(this);
                parentRef = p;
                p?.children.Add(this);
            });
            if (worldPositionStays)
            {
                localRot = p != null ? (Quaternion.Inverse(p.rotation) * worldRot).normalized : worldRot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScl = new Vector3(Div(worldScale.x, ps.x), Div(worldScale.y, ps.y), Div(worldScale.z, ps.z));
                position = worldPos;
            }
        }

        private void SetSiblingIndex(int index)
        {
            if (parentRef == null) return;
            List<Transform> list = parentRef.children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = LocalPositionValue + localRot * Vector3.Scale(localScl, p);
            return parentRef != null ? parentRef.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parentRef != null ? parentRef.InverseTransformPoint(p) : p;
            Vector3 v = Quaternion.Inverse(localRot) * (inParent - LocalPositionValue);
            return new Vector3(Div(v.x, localScl.x), Div(v.y, localScl.y), Div(v.z, localScl.z));
        }


        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(dir, worldUp);
        }
    }

    public sealed class RectTransform : Transform
    {
        private Vector2 anchored;
        private float localZ;

        internal RectTransform()
        {
        }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // Position of the pivot relative to the reference point (the pivot's place inside the anchor box).
        public Vector2 anchoredPosition
        {
            get => anchored;
            set => anchored = value;
        }

        internal override Vector3 LocalPositionValue
        {
            get
            {
                Vector2 r = ReferencePoint();
                return new Vector3(r.x + anchored.x, r.y + anchored.y, localZ);
            }
            set
            {
                Vector2 r = ReferencePoint();
                anchored = new Vector2(value.x - r.x, value.y - r.y);
                localZ = value.z;
            }
        }

        private Rect ParentRect()
        {
            if (parentRef is RectTransform pr) return pr.rect;
            return new Rect(0f, 0f, 0f, 0f);
        }

        private Vector2 ReferencePoint()
        {
            Rect p = ParentRect();
            float minX = p.x + anchorMin.x * p.width, maxX = p.x + anchorMax.x * p.width;
            float minY = p.y + anchorMin.y * p.height, maxY = p.y + anchorMax.y * p.height;
            return new Vector2(minX + pivot.x * (maxX - minX), minY + pivot.y * (maxY - minY));
        }

        // sizeDelta plus the anchor box's share of the parent's size; a root under a screen-space
        // canvas covers the screen.
        public Rect rect
        {
            get
            {
                Vector2 size;
                Canvas canvas = parentRef == null ? GetComponent<Canvas>() : null;
                if (canvas != null && canvas.renderMode != RenderMode.WorldSpace)
                {
                    float s = canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
                    size = new Vector2(Screen.width / s, Screen.height / s);
                }
                else
                {
                    Rect p = ParentRect();
                    size = new Vector2(sizeDelta.x + (anchorMax.x - anchorMin.x) * p.width, sizeDelta.y + (anchorMax.y - anchorMin.y) * p.height);
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    // Colliders: world bounds come from the shape through the transform; disabled ones report empty bounds.
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public Bounds bounds
        {
            get
            {
                if (!enabled || gameObject == null || !gameObject.activeInHierarchy) return new Bounds(Vector3.zero, Vector3.zero);
                return WorldBounds();
            }
        }

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        // Axis-aligned world box around the 8 corners of a local box.
        internal Bounds BoxToWorld(Vector3 center, Vector3 extents)
        {
            Vector3 min = Vector3.zero, max = Vector3.zero;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    center.x + ((i & 1) != 0 ? extents.x : -extents.x),
                    center.y + ((i & 2) != 0 ? extents.y : -extents.y),
                    center.z + ((i & 4) != 0 ? extents.z : -extents.z));
                Vector3 w = transform.TransformPoint(corner);
                min = i == 0 ? w : Vector3.Min(min, w);
                max = i == 0 ? w : Vector3.Max(max, w);
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds WorldBounds() => BoxToWorld(center, size * 0.5f);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal override Bounds WorldBounds()
        {
            Vector3 s = transform.lossyScale;
            float r = Math.Abs(radius) * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            return new Bounds(transform.TransformPoint(center), new Vector3(2f * r, 2f * r, 2f * r));
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds WorldBounds()
        {
            float r = Math.Abs(radius);
            float h = Math.Max(Math.Abs(height) * 0.5f, r);
            var e = new Vector3(direction == 0 ? h : r, direction == 1 ? h : r, direction == 2 ? h : r);
            return BoxToWorld(center, e);
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override Bounds WorldBounds() => sharedMesh != null ? BoxToWorld(sharedMesh.bounds.center, sharedMesh.bounds.extents) : base.WorldBounds();
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }

    // Unity's primitive meshes, unit sized: sphere diameter 1, cube edge 1, cylinder and capsule radius
    // 0.5 height 2, quad 1x1 facing -Z, plane 10x10 facing +Y. Triangles wind so that
    // Cross(b - a, c - a) points outward.
    internal static class PrimitiveFactory
    {
        private static Material defaultMaterial;

        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = BuildMesh(type);
            mesh.name = type.ToString();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (defaultMaterial == null) defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
            }
            return go;
        }

        private static Mesh BuildMesh(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    AddRoundRows(v, n, uv, t, 16, false);
                    break;
                case PrimitiveType.Capsule:
                    AddRoundRows(v, n, uv, t, 16, true);
                    break;
                case PrimitiveType.Cube:
                    AddFace(v, n, uv, t, Vector3.up, Vector3.forward);
                    AddFace(v, n, uv, t, Vector3.forward, Vector3.up);
                    AddFace(v, n, uv, t, Vector3.forward, Vector3.right);
                    AddFace(v, n, uv, t, Vector3.right, Vector3.forward);
                    AddFace(v, n, uv, t, Vector3.right, Vector3.up);
                    AddFace(v, n, uv, t, Vector3.up, Vector3.right);
                    break;
                case PrimitiveType.Cylinder:
                    AddCylinder(v, n, uv, t, 24);
                    break;
                case PrimitiveType.Quad:
                    v.AddRange(new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) });
                    for (int i = 0; i < 4; i++) n.Add(Vector3.back);
                    uv.AddRange(new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) });
                    t.AddRange(new[] { 0, 3, 1, 3, 0, 2 });
                    break;
                case PrimitiveType.Plane:
                    for (int i = 0; i <= 10; i++)
                    {
                        for (int j = 0; j <= 10; j++)
                        {
                            v.Add(new Vector3(i - 5f, 0f, j - 5f));
                            n.Add(Vector3.up);
                            uv.Add(new Vector2(i / 10f, j / 10f));
                        }
                    }
                    for (int i = 0; i < 10; i++)
                    {
                        for (int j = 0; j < 10; j++)
                        {
                            int a = i * 11 + j, b = a + 11, c = a + 1, d = b + 1;
                            t.AddRange(new[] { a, c, b, c, d, b });
                        }
                    }
                    break;
            }
            var mesh = new Mesh();
            mesh.vertices = v.ToArray();
            mesh.normals = n.ToArray();
            mesh.uv = uv.ToArray();
            mesh.triangles = t.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        // One face of the unit cube, its normal Cross(u, w).
        private static void AddFace(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, Vector3 u, Vector3 w)
        {
            Vector3 normal = Vector3.Cross(u, w);
            Vector3 c = normal * 0.5f, hu = u * 0.5f, hw = w * 0.5f;
            int start = v.Count;
            v.Add(c - hu - hw);
            v.Add(c + hu - hw);
            v.Add(c - hu + hw);
            v.Add(c + hu + hw);
            for (int i = 0; i < 4; i++) n.Add(normal);
            uv.AddRange(new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) });
            t.AddRange(new[] { start, start + 1, start + 2, start + 2, start + 1, start + 3 });
        }

        // Latitude rows of radius 0.5 from the top pole down; a capsule splits them at the equator and
        // shifts the halves by +-0.5.
        private static void AddRoundRows(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, int rows, bool capsule)
        {
            const int Columns = 24;
            var rowAngles = new List<(float theta, float offset)>();
            for (int i = 0; i <= rows; i++)
            {
                float theta = MathF.PI * i / rows;
                if (!capsule) rowAngles.Add((theta, 0f));
                else if (i < rows / 2) rowAngles.Add((theta, 0.5f));
                else if (i == rows / 2)
                {
                    rowAngles.Add((theta, 0.5f));
                    rowAngles.Add((theta, -0.5f));
                }
                else rowAngles.Add((theta, -0.5f));
            }
            for (int i = 0; i < rowAngles.Count; i++)
            {
                (float theta, float offset) = rowAngles[i];
                for (int j = 0; j <= Columns; j++)
                {
                    float phi = 2f * MathF.PI * j / Columns;
                    var dir = new Vector3(MathF.Sin(theta) * MathF.Cos(phi), MathF.Cos(theta), MathF.Sin(theta) * MathF.Sin(phi));
                    v.Add(dir * 0.5f + new Vector3(0f, offset, 0f));
                    n.Add(dir);
                    uv.Add(new Vector2((float)j / Columns, 1f - (float)i / (rowAngles.Count - 1)));
                }
            }
            for (int i = 0; i + 1 < rowAngles.Count; i++)
            {
                for (int j = 0; j < Columns; j++)
                {
                    int a = i * (Columns + 1) + j, b = a + Columns + 1, c = a + 1, d = b + 1;
                    t.AddRange(new[] { a, c, b, c, d, b });
                }
            }
        }

        private static void AddCylinder(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, int segments)
        {
            for (int j = 0; j <= segments; j++)
            {
                float phi = 2f * MathF.PI * j / segments;
                var dir = new Vector3(MathF.Cos(phi), 0f, MathF.Sin(phi));
                v.Add(dir * 0.5f + new Vector3(0f, -1f, 0f));
                v.Add(dir * 0.5f + new Vector3(0f, 1f, 0f));
                n.Add(dir);
                n.Add(dir);
                uv.Add(new Vector2((float)j / segments, 0f));
                uv.Add(new Vector2((float)j / segments, 1f));
            }
            for (int j = 0; j < segments; j++)
            {
                int a = 2 * j, b = a + 1, c = a + 2, d = a + 3;
                t.AddRange(new[] { a, b, c, b, d, c });
            }
            foreach (float y in new[] { 1f, -1f })
            {
                int center = v.Count;
                var normal = new Vector3(0f, y, 0f);
                v.Add(normal);
                n.Add(normal);
                uv.Add(new Vector2(0.5f, 0.5f));
                for (int j = 0; j <= segments; j++)
                {
                    float phi = 2f * MathF.PI * j / segments;
                    v.Add(new Vector3(0.5f * MathF.Cos(phi), y, 0.5f * MathF.Sin(phi)));
                    n.Add(normal);
                    uv.Add(new Vector2(0.5f + 0.5f * MathF.Cos(phi), 0.5f + 0.5f * MathF.Sin(phi)));
                }
                for (int j = 0; j < segments; j++)
                {
                    int r0 = center + 1 + j, r1 = r0 + 1;
                    if (y > 0f) t.AddRange(new[] { center, r1, r0 });
                    else t.AddRange(new[] { center, r0, r1 });
                }
            }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static float scale = 1f;

        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }

        public static float timeScale
        {
            get => scale;
            set
            {
                if (value < 0f || float.IsNaN(value)) throw new ArgumentException("Time.timeScale must be a positive number (or zero).");
                scale = value;
            }
        }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            // The host's dt is used as given, with no upper limit. Unity clamps each frame's
            // deltaTime to Time.maximumDeltaTime.
            deltaTime = dt * scale;
            unscaledTime += dt;
            time += deltaTime;
        }

        internal static void Reset()
        {
            scale = 1f;
            deltaTime = 0f;
            unscaledDeltaTime = 0f;
            time = 0f;
            unscaledTime = 0f;
            frameCount = 0;
        }
    }

    // What the host staged for the current frame (see EngineLoop).
    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();
        internal static float wheel;
        internal static float mouseDx;
        internal static float mouseDy;

        public static Vector3 mousePosition { get; internal set; }
        public static Vector2 mouseScrollDelta => new Vector2(0f, wheel);

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);

        public static bool GetMouseButton(int button) => Held.Contains(MouseKey(button));
        public static bool GetMouseButtonDown(int button) => Down.Contains(MouseKey(button));
        public static bool GetMouseButtonUp(int button) => Up.Contains(MouseKey(button));

        internal static KeyCode MouseKey(int button)
        {
            if (button < 0 || button > 6) throw new ArgumentException("Invalid mouse button index.");
            return KeyCode.Mouse0 + button;
        }

        // Mouse axes are the raw motion the host gave; the wheel axis is 0.1 per notch; the keyboard
        // axes are -1, 0 or 1 from the arrow keys and WASD (no smoothing).
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);

        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return mouseDx;
                case "Mouse Y": return mouseDy;
                case "Mouse ScrollWheel": return wheel * 0.1f;
                case "Horizontal": return KeyAxis(KeyCode.RightArrow, KeyCode.D, KeyCode.LeftArrow, KeyCode.A);
                case "Vertical": return KeyAxis(KeyCode.UpArrow, KeyCode.W, KeyCode.DownArrow, KeyCode.S);
                default: throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        private static float KeyAxis(KeyCode pos1, KeyCode pos2, KeyCode neg1, KeyCode neg2)
        {
            float v = 0f;
            if (GetKey(pos1) || GetKey(pos2)) v += 1f;
            if (GetKey(neg1) || GetKey(neg2)) v -= 1f;
            return v;
        }

        internal static void Reset()
        {
            Held.Clear();
            Down.Clear();
            Up.Clear();
            wheel = 0f;
            mouseDx = 0f;
            mouseDy = 0f;
            mousePosition = Vector3.zero;
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; } = true;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            // The new size takes effect at once, so Screen.width and Screen.height read it
            // straight away. Unity applies a resolution change only when the current frame has
            // finished.
            Screen.width = Math.Max(1, width);
            Screen.height = Math.Max(1, height);
            fullScreen = fullscreen;
        }

        internal static void Reset() => SetResolution(1920, 1080, true);
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }

    public static class Debug
    {
        public static void Log(object message) => Write("Info   ", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error  ", message);
        public static void LogException(Exception exception) => Write("Error  ", exception);

        private static void Write(string level, object message)
        {
            Console.Out.WriteLine("[" + level + ": Unity Log] " + (message == null ? "Null" : message.ToString()));
        }
    }

    public static class Resources
    {
        // Also the inactive ones.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var result = new List<T>();
            foreach (Object o in Object.FindLive(typeof(T), true)) result.Add((T)o);
            return result.ToArray();
        }

        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindLive(type, true).ToArray();
    }

    // No level geometry exists here, so every cast and overlap finds nothing.
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => false;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            return false;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            return false;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => false;
    }

    public struct LayerMask
    {
        private static readonly string[] BuiltinNames = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        private int mask;

        public int value
        {
            get => mask;
            set => mask = value;
        }

        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { mask = intVal };

        /// <summary>
        /// Only the built-in names in the table resolve here; any other name gives -1. Unity also
        /// resolves layers named in the project's Tags and Layers settings.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < BuiltinNames.Length; i++)
            {
                if (BuiltinNames[i] != null && BuiltinNames[i] == layerName) return i;
            }
            return -1;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }
    public enum CursorLockMode { None = 0, Locked = 1 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum KeyCode
    { None = 0, Escape = 27, A = 97, D = 100, E = 101, G = 103, L = 108, Q = 113, R = 114, S = 115, W = 119, X = 120, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Home = 278, End = 279, F1 = 282, F5 = 286, F9 = 290, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308, Mouse0 = 323, Mouse6 = 329 }

    // The engine's part, for the example and the tests: one call runs one frame; the Press/Release/Scroll/
    // Move calls stage input for the next Tick.
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object target, float due)> PendingDestroys = new List<(Object, float)>();
        private static readonly HashSet<KeyCode> StagedDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> StagedUp = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Tapped = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> HeldNext = new HashSet<KeyCode>();
        private static float stagedWheel;
        private static float stagedDx;
        private static float stagedDy;

        internal static void Register(MonoBehaviour mb) => Behaviours.Add(mb);

        internal static void ScheduleDestroy(Object target, float due) => PendingDestroys.Add((target, due));

        public static void Tick(float deltaTime)
        {
            Behaviours.RemoveAll(b => b.destroyed);
            Object.LiveObjects.RemoveAll(o => o.destroyed);
            Time.Advance(Math.Max(0f, deltaTime));
            BeginInput();

            // Each frame sends Start, Update and LateUpdate to the behaviours in this snapshot,
            // but never FixedUpdate. Unity's player loop also sends FixedUpdate, at its fixed
            // timestep.
            MonoBehaviour[] snapshot = Behaviours.ToArray();
            foreach (MonoBehaviour mb in snapshot)
            {
                if (Runs(mb) && !mb.started)
                {
                    mb.started = true;
                    Messages.Send(mb, "Start");
                }
            }
            foreach (MonoBehaviour mb in snapshot)
            {
                if (Runs(mb) && mb.started) Messages.Send(mb, "Update");
            }
            foreach (MonoBehaviour mb in snapshot)
            {
                if (Runs(mb) && mb.started) Messages.Send(mb, "LateUpdate");
            }
            Render();
            RunGui();
            DestroyDue();
            EndInput();
        }

        private static bool Runs(MonoBehaviour mb) => !mb.destroyed && mb.enabled && mb.gameObject != null && mb.gameObject.activeInHierarchy;

        // Cameras by depth; each camera's own behaviours get OnPreCull and OnPostRender.
        private static void Render()
        {
            var cameras = new List<Camera>(Camera.allCameras);
            cameras.Sort((a, b) => a.depth.CompareTo(b.depth));
            // Every camera gets OnPreCull first, then every camera gets OnPostRender, with no
            // OnPreRender. Unity renders the cameras one after another, and sends each camera's
            // OnPreCull, OnPreRender and OnPostRender before moving on to the next camera.
            foreach (string message in new[] { "OnPreCull", "OnPostRender" })
            {
                foreach (Camera cam in cameras)
                {
                    if (!cam || !cam.enabled || !cam.gameObject.activeInHierarchy) continue;
                    foreach (Component c in cam.gameObject.GetComponents<Component>())
                    {
                        if (c is MonoBehaviour mb && Runs(mb)) Messages.Send(mb, message);
                    }
                }
            }
        }

        private static void RunGui()
        {
            var events = new List<Event> { new Event(EventType.Layout) };
            foreach (KeyCode key in Input.Down)
            {
                if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6) events.Add(new Event(EventType.MouseDown) { button = key - KeyCode.Mouse0 });
                else events.Add(new Event(EventType.KeyDown) { keyCode = key });
            }
            foreach (KeyCode key in Input.Up)
            {
                if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6) events.Add(new Event(EventType.MouseUp) { button = key - KeyCode.Mouse0 });
                else events.Add(new Event(EventType.KeyUp) { keyCode = key });
            }
            if (Input.wheel != 0f) events.Add(new Event(EventType.ScrollWheel));
            events.Add(new Event(EventType.Repaint));

            List<MonoBehaviour> handlers = Behaviours.FindAll(b => !b.destroyed && Messages.Has(b, "OnGUI"));
            Vector3 mouse = Input.mousePosition;
            foreach (Event e in events)
            {
                e.mousePosition = new Vector2(mouse.x, Screen.height - mouse.y);
                e.shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                e.control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                e.alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                foreach (MonoBehaviour mb in handlers)
                {
                    if (!Runs(mb)) continue;
                    GUI.BeginBehaviour();
                    Event.current = e;
                    try
                    {
                        Messages.Send(mb, "OnGUI");
                    }
                    finally
                    {
                        Event.current = null;
                    }
                }
            }
        }

        private static void DestroyDue()
        {
            if (PendingDestroys.Count == 0) return;
            var due = PendingDestroys.FindAll(p => p.due <= Time.time);
            PendingDestroys.RemoveAll(p => p.due <= Time.time);
            foreach ((Object target, float _) in due) Object.Destroy(target);
        }

        private static void BeginInput()
        {
            Input.Down.Clear();
            Input.Up.Clear();
            Input.Down.UnionWith(StagedDown);
            Input.Up.UnionWith(StagedUp);
            Input.Held.Clear();
            Input.Held.UnionWith(HeldNext);
            StagedDown.Clear();
            StagedUp.Clear();
            Input.wheel = stagedWheel;
            Input.mouseDx = stagedDx;
            Input.mouseDy = stagedDy;
            stagedWheel = 0f;
            stagedDx = 0f;
            stagedDy = 0f;
        }

        // One-frame input ends with the frame; tapped keys are released (GetKeyUp on the next Tick).
        private static void EndInput()
        {
            Input.Down.Clear();
            Input.Up.Clear();
            Input.wheel = 0f;
            Input.mouseDx = 0f;
            Input.mouseDy = 0f;
            foreach (KeyCode key in Tapped) ReleaseKey(key);
            Tapped.Clear();
        }

        public static void PressKey(KeyCode key)
        {
            if (HeldNext.Add(key)) StagedDown.Add(key);
            StagedUp.Remove(key);
        }

        public static void ReleaseKey(KeyCode key)
        {
            if (HeldNext.Remove(key) && !StagedDown.Remove(key)) StagedUp.Add(key);
        }

        public static void TapKey(KeyCode key)
        {
            PressKey(key);
            Tapped.Add(key);
        }

        public static void PressMouseButton(int button) => PressKey(Input.MouseKey(button));
        public static void ReleaseMouseButton(int button) => ReleaseKey(Input.MouseKey(button));

        // Screen pixels, origin bottom-left.

        // Wheel notches: mouseScrollDelta.y = wheel, GetAxis("Mouse ScrollWheel") = wheel * 0.1.
        public static void Scroll(float wheel) => stagedWheel += wheel;

        // GetAxis/GetAxisRaw "Mouse X"/"Mouse Y" on the next Tick.
        public static void MoveMouse(float dx, float dy)
        {
            stagedDx += dx;
            stagedDy += dy;
        }

        public static void Reset()
        {
            foreach (Object o in Object.LiveObjects.ToArray())
            {
                if (o is GameObject go && !go.destroyed && go.transform.parent == null) Object.Destroy(go);
            }
            // Twice, for objects that OnDestroy handlers made.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (Object o in Object.LiveObjects.ToArray())
                {
                    if (!o.destroyed) Object.Destroy(o);
                }
            }
            Object.LiveObjects.Clear();
            Behaviours.Clear();
            PendingDestroys.Clear();
            StagedDown.Clear();
            StagedUp.Clear();
            Tapped.Clear();
            HeldNext.Clear();
            stagedWheel = 0f;
            stagedDx = 0f;
            stagedDy = 0f;
            Time.Reset();
            Input.Reset();
            Screen.Reset();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            GUI.Reset();
            Event.current = null;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal static readonly Scene GameScene = new Scene(1, "Game");
        internal static readonly Scene DontDestroyOnLoadScene = new Scene(-1, "DontDestroyOnLoad");

        private Scene(int handle, string name)
        {
            this.handle = handle;
            this.name = name;
        }

        public int handle { get; }
        public string name { get; }

        public bool IsValid() => handle != 0;

        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }
}
