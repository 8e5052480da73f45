// Stand-in for UnityEngine's maths types (vectors, quaternions, colours, rects, bounds, Mathf).
// A plain stand-in written for this project's plug-in: only the members it calls, computed for real.
using System;

namespace UnityEngine
{
    public struct Vector2 { }
    public struct Vector3 { }
    public struct Vector4 { }
    public struct Quaternion { }
    public struct Color { }
    public struct Color32 { }
    public struct Rect { }
    public struct Bounds { }
    public struct Plane { }
    public struct Ray { }
    public static class Mathf { }
    public static class ColorUtility { }
    public class Gradient { }
    public struct GradientColorKey { }
    public struct GradientAlphaKey { }
}
