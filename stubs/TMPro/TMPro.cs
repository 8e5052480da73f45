// Stand-in for TextMeshPro (namespace TMPro).
// A plain stand-in written for this project's plug-in: nothing is drawn; texts and settings stay readable.
using System;
using UnityEngine;

namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic { }
    public class TextMeshProUGUI : TMP_Text { }
    public class TMP_FontAsset : ScriptableObject { }
    public class TMP_Settings : ScriptableObject { }
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, Right = 516 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3 }
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum FontWeight { Thin = 100, Light = 300, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700 }
}
