// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIContent, Event).
// A plain stand-in written for this project's plug-in: nothing is drawn; text sizes are measured plainly.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI { }
    public sealed class GUISkin { }
    public sealed class GUIStyle { }
    public sealed class GUIStyleState { }
    public sealed class GUIContent { }
    public sealed class Event { }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
}
