// Stand-in for Unity's immediate-mode GUI (GUI, GUISkin, GUIStyle, GUIContent, Event) and the Font type.
// A plain stand-in written for this project's plug-in: nothing is drawn; text sizes are measured plainly
// (a fixed advance per character, a fixed line height, rich-text tags not counted). EngineLoop (Objects.cs)
// sends the events to OnGUI.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public static class GUI
    {
        private static GUISkin currentSkin;

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        public static GUISkin skin
        {
            get => currentSkin ??= new GUISkin();
            set => currentSkin = value;
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
        }

        // Each behaviour's OnGUI starts from the default colour and enabled state.
        internal static void BeginBehaviour()
        {
            color = Color.white;
            enabled = true;
        }

        internal static void Reset()
        {
            BeginBehaviour();
            currentSkin = null;
        }
    }

    public class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }
    }

    public sealed class GUISkin
    {
        public GUISkin()
        {
            label = new GUIStyle { name = "label", wordWrap = true };
        }

        public GUIStyle label { get; set; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }

        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public sealed class GUIStyle
    {
        internal const int DefaultFontSize = 13;
        private static readonly Regex RichTag = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?( [^>]*)?>", RegexOptions.Compiled);

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            richText = other.richText;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
        }

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }

        // Width: the widest line, 0.55 x size per character (1.0 for wide East Asian ones, 10% more when
        // bold); height: 1.25 x size per line. An image adds its width and raises the height to its own.
        public Vector2 CalcSize(GUIContent content)
        {
            // The style's font is never consulted, so assigning a Font changes no measurement.
            // Unity measures with that font's glyphs.
            float size = EffectiveSize;
            string[] lines = VisibleLines(content);
            float width = 0f;
            foreach (string line in lines) width = Math.Max(width, LineWidth(line, size));
            float height = lines.Length * LineHeight;
            AddImage(content, ref width, ref height);
            return new Vector2(width, height);
        }

        // Height for the given width: with word wrap, each line is broken at spaces (or inside a word
        // longer than the width) so no piece is wider than the width.
        public float CalcHeight(GUIContent content, float width)
        {
            float size = EffectiveSize;
            int count = 0;
            foreach (string line in VisibleLines(content))
            {
                count += wordWrap ? WrappedLineCount(line, size, width) : 1;
            }
            float height = count * LineHeight;
            float imageWidth = 0f;
            AddImage(content, ref imageWidth, ref height);
            return height;
        }

        private float EffectiveSize => fontSize > 0 ? fontSize : DefaultFontSize;
        private float LineHeight => EffectiveSize * 1.25f;

        private string[] VisibleLines(GUIContent content)
        {
            string text = content?.text ?? "";
            if (richText) text = RichTag.Replace(text, "");
            return text.Replace("\r\n", "\n").Split('\n');
        }

        private float CharWidth(char c, float size)
        {
            float w = c >= 0x1100 && (c <= 0x115F || c >= 0x2E80 && c <= 0xA4CF || c >= 0xAC00 && c <= 0xD7A3 || c >= 0xF900 && c <= 0xFAFF || c >= 0xFF00 && c <= 0xFF60) ? 1f : 0.55f;
            if (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic) w *= 1.1f;
            return w * size;
        }

        private float LineWidth(string line, float size)
        {
            float w = 0f;
            foreach (char c in line) w += CharWidth(c, size);
            return w;
        }

        private int WrappedLineCount(string line, float size, float width)
        {
            if (width <= 0f) return 1;
            int lines = 1;
            float x = 0f;
            foreach (string word in line.Split(' '))
            {
                float wordWidth = LineWidth(word, size);
                float gap = x > 0f ? CharWidth(' ', size) : 0f;
                if (x > 0f && x + gap + wordWidth > width)
                {
                    lines++;
                    x = 0f;
                    gap = 0f;
                }
                if (wordWidth <= width)
                {
                    x += gap + wordWidth;
                    continue;
                }
                // A word wider than the line is broken by characters.
                x += gap;
                foreach (char c in word)
                {
                    float cw = CharWidth(c, size);
                    if (x > 0f && x + cw > width)
                    {
                        lines++;
                        x = 0f;
                    }
                    x += cw;
                }
            }
            return lines;
        }

        private static void AddImage(GUIContent content, ref float width, ref float height)
        {
            Texture image = content?.image;
            if (image == null) return;
            width += image.width;
            height = Math.Max(height, image.height);
        }
    }

    public sealed class GUIContent
    {
        public GUIContent()
        {
        }

        public GUIContent(string text)
        {
            this.text = text;
        }

        public GUIContent(string text, Texture image)
        {
            this.text = text;
            this.image = image;
        }

        public string text { get; set; } = "";
        public Texture image { get; set; }
    }

    public sealed class Event
    {
        public Event()
        {
        }

        internal Event(EventType type)
        {
            this.type = type;
        }

        // The event being handled; null outside OnGUI.
        public static Event current { get; set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool alt { get; set; }

        public void Use() => type = EventType.Used;
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum FontStyle { Normal = 0, Bold = 1, BoldAndItalic = 3 }
    public enum TextClipping { Clip = 1 }
    public enum ScaleMode { ScaleToFit = 2 }
}
