// Stand-in for UnityEngine's object and component model, transforms, the frame loop, time, input and physics.
// A plain stand-in written for this project's plug-in: only the members it calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object { }
    public sealed class GameObject : Object { }
    public class Component : Object { }
    public class Transform : Component { }
    public sealed class RectTransform : Transform { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { }
    public class Collider : Component { }
    public static class Time { }
    public static class Input { }
    public static class Screen { }
    public static class Cursor { }
    public static class Debug { }
    public static class Resources { }
    public static class Physics { }
    public struct LayerMask { }
    public struct RaycastHit { }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CursorLockMode { None, Locked, Confined }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum KeyCode { None }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { }
}
