/*
 * Draws an immediate-mode style screen UI by reusing pooled UGUI objects on one persistent
 * ScreenSpaceOverlay canvas. Callers wrap each frame's drawing in BeginFrame and EndFrame. Each
 * draw call takes the next pooled Image, TextMeshProUGUI or legend graphic, places it by a
 * top-left, y-down rect, and moves it to the end of the sibling list so it renders over earlier
 * calls. EndFrame hides the pool entries that were not reached this frame, and HideAll hides
 * everything, including the canvas. Hover and clicks are read from Event.current, so buttons only
 * react while an IMGUI event is current.
 */
using System.Collections.Generic;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// UGUI Canvas 기반 UI 렌더러.
/// 그리기는 ScreenSpaceOverlay Canvas에서 하고, 마우스 판정만 현재 IMGUI 이벤트를 사용한다.
/// 처음 사용할 때 초기화되며 풀에 보관한 UI 객체를 재사용한다.
/// </summary>
public static class DeathVizScreenUI
{
    /// <summary>
    /// Main Menu/StageScene 모두 ScreenSpaceOverlay Canvas를 사용한다. 이
    /// 값을 canvas.sortingOrder로 고정해 DeathViz UI가 항상 같은 레이어에서 그려지게 한다.
    /// </summary>
    private const int ScreenUISortingOrder = 32500;

    /// <summary>
    /// Persistent root that owns the Canvas and parents every pooled object. A destroyed root
    /// compares equal to null, which makes EnsureCanvas rebuild everything.
    /// </summary>
    private static GameObject root;
    /// <summary>
    /// Configured in EnsureCanvas and reconfigured in every BeginFrame.
    /// </summary>
    private static Canvas canvas;

    // pool[0..used) 는 active. 풀 재사용: 이번 프레임에 쓰지 않은 객체는 EndFrame에서 숨김.
    private static readonly List<ImageEntry> images = new List<ImageEntry>(384);
    private static readonly List<TextEntry> texts = new List<TextEntry>(128);
    /// <summary>
    /// Index of the next image entry to hand out. BeginFrame resets it to zero, and EndFrame hides
    /// every entry at or past it.
    /// </summary>
    private static int usedImages;
    /// <summary>
    /// Same role as usedImages, for the text pool.
    /// </summary>
    private static int usedTexts;

    /// <summary>입력 후 짧은 시간 동안 강조 상태를 유지한다.</summary>
    private static readonly Dictionary<string, float> controlFlashUntil =
        new Dictionary<string, float>();

    /// <summary>
    /// Seconds of unscaled time that a control stays highlighted after the last call that passed
    /// inputActive.
    /// </summary>
    private const float ControlFlashDuration = 0.15f;
    /// <summary>
    /// Width of the column reserved for a key visual. Key widths are clamped between
    /// ControlVisualHeight (25) and this value (44).
    /// </summary>
    private const float ControlVisualColumnWidth = 44f;
    private const float ControlVisualHeight = 25f;
    /// <summary>
    /// Horizontal space between the key visual column and the label in KeyControl rows.
    /// </summary>
    private const float ControlTextGap = 8f;

    // Risk of Options의 흰 텍스트/민트 체크 위젯과 어색하지 않은 가독성 있는 팔레트
    private static readonly Color PanelBackground = new Color(0.015f, 0.018f, 0.022f, 0.80f);
    private static readonly Color PanelBorder = new Color(1f, 1f, 1f, 0.32f);
    private static readonly Color ButtonBackground = new Color(0.04f, 0.05f, 0.06f, 0.82f);
    private static readonly Color ButtonHoverBackground = new Color(0.08f, 0.10f, 0.12f, 0.88f);
    private static readonly Color ButtonSelectedBackground = new Color(0.08f, 0.32f, 0.38f, 0.95f);
    private static readonly Color TextWhite = new Color(1f, 1f, 1f, 1f);
    private static readonly Color DisabledText = new Color(0.7f, 0.7f, 0.7f, 1f);
    /// <summary>
    /// Fill and text color for highlighted controls. Keycaps, icon tints and captions all use it.
    /// </summary>
    private static readonly Color ActiveControlTint = new Color(0.2f, 0.92f, 1f, 1f);
    /// <summary>
    /// Normal keycap colors. Keycap text stays dark even when the keycap turns cyan.
    /// </summary>
    private static readonly Color KeycapBackground = new Color(0.92f, 0.94f, 0.96f, 1f);
    private static readonly Color KeycapBorder = new Color(0.08f, 0.10f, 0.12f, 1f);
    private static readonly Color KeycapText = new Color(0.02f, 0.02f, 0.02f, 1f);

    // 3D Graph에서 공유하는 procedural node와 geometry legend
    private static readonly List<ProceduralLegendCircleEntry> proceduralLegendCircles =
        new List<ProceduralLegendCircleEntry>(12);
    /// <summary>
    /// Second legend pool, holding geometry symbols. Circle symbols use the pool above.
    /// </summary>
    private static readonly List<ProceduralLegendGeometryEntry> proceduralLegendGeometries =
        new List<ProceduralLegendGeometryEntry>(12);

    /// <summary>
    /// Per-frame use counters for the two legend pools, reset by BeginLegendFrame.
    /// </summary>
    private static int usedProceduralLegendCircles;
    private static int usedProceduralLegendGeometries;

    /// <summary>
    /// Canvas 및 UI 객체 풀을 초기화한다.
    /// </summary>
    public static void BeginFrame()
    {
        // Creates the canvas on first use, or again after the root was destroyed.
        EnsureCanvas();

        // The cached persistent canvas is re-activated every frame, since
        // HideAll deactivates it when the menu closes.
        if (root != null)
        {
            // Undoes the SetActive(false) from HideAll, then moves the root to the end of its
            // sibling list.
            root.SetActive(true);
            root.transform.SetAsLastSibling();
        }

        if (canvas != null)
        {
            // Reapplies the canvas settings every frame, so any outside change to them lasts at
            // most one frame.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingOrder = ScreenUISortingOrder;
            canvas.pixelPerfect = true;
        }

        // Only the counters are reset here. Objects from the last frame stay active until they are
        // reused or hidden by EndFrame.
        usedImages = 0;
        BeginLegendFrame();
        usedTexts = 0;
    }

    /// <summary>
    /// 프레임 종료 후 사용되지 않은 풀 객체들을 비활성화한다.
    /// </summary>
    public static void EndFrame()
    {
        // Entries from usedImages onward were not requested this frame, so they are hidden rather
        // than destroyed and stay available for reuse.
        for (int i = usedImages; i < images.Count; i++)
        {
            if (images[i] != null && images[i].root != null)
                images[i].root.SetActive(false);
        }

        // Hides the legend pools the same way.
        EndLegendFrame();

        for (int i = usedTexts; i < texts.Count; i++)
        {
            if (texts[i] != null && texts[i].root != null)
                texts[i].root.SetActive(false);
        }
    }

    /// <summary>
    /// 메뉴가 닫힐 때 모든 UI 객체를 숨긴다.
    /// </summary>
    public static void HideAll()
    {
        // Resets the counters and clears all flash timers, so a menu that is reopened shows no
        // leftover highlight.
        usedImages = 0;
        usedTexts = 0;
        controlFlashUntil.Clear();
        HideLegendGraphics();

        for (int i = 0; i < images.Count; i++)
        {
            if (images[i] != null && images[i].root != null)
                images[i].root.SetActive(false);
        }

        for (int i = 0; i < texts.Count; i++)
        {
            if (texts[i] != null && texts[i].root != null)
                texts[i].root.SetActive(false);
        }

        // canvas는 재사용하기 위해 파괴하지 않고 숨김
        if (root != null)
            root.SetActive(false);
    }

    // ==================== 렌더링 API ====================

    /// <summary>
    /// 패널 배경과 테두리를 그린다.
    /// </summary>
    public static void Panel(Rect rect, string title, int titleFontSize = 15)
    {
        // Draw order matters here: background first, then the border, then the title. Each later
        // call is moved to last sibling and renders on top.
        DrawImage(rect, PanelBackground);
        DrawOutline(rect, PanelBorder, 1f);

        if (!string.IsNullOrWhiteSpace(title))
        {
            // The title sits in a 22 px band that starts 2 px below the panel top and is centered
            // across the full panel width.
            Label(
                new Rect(rect.x, rect.y + 2f, rect.width, 22f),
                title,
                titleFontSize,
                TextWhite,
                TextAlignmentOptions.Center);
        }
    }

    /// <summary>
    /// 텍스트를 표시한다.
    /// </summary>
    public static void Label(
        Rect rect,
        string value,
        int fontSize = 14,
        Color? color = null,
        TextAlignmentOptions alignment = TextAlignmentOptions.Left)
    {
        // Blank or null text returns before a pool entry is taken, so it uses no text object.
        if (string.IsNullOrWhiteSpace(value))
            return;

        TextEntry entry = GetTextEntry();

        // A failed pool lookup (no root) makes the label silently not draw.
        if (entry == null || entry.root == null || entry.rect == null || entry.text == null)
            return;

        entry.root.SetActive(true);
        ApplyRect(entry.rect, rect);
        // Uses the panel font at Medium weight with word wrapping off; longer text overflows the
        // rect.
        ConfigureText(
            entry,
            value,
            fontSize,
            color                 ?? TextWhite,
            alignment,
            false,
            false);

        // Moves the text above any images drawn before it in this frame.
        entry.root.transform.SetAsLastSibling();
    }

    /// <summary>게임 TMP 폰트를 기본 굵기로 사용하는 라벨.</summary>
    public static void GeometryLabel(
        Rect rect,
        string value,
        int fontSize,
        Color? color = null,
        TextAlignmentOptions alignment = TextAlignmentOptions.Left)
    {
        // Differs from Label only in passing useGeometryFont, which selects the game TMP font at
        // Regular weight with zero material weight offsets.
        if (string.IsNullOrWhiteSpace(value))
            return;

        TextEntry entry = GetTextEntry();

        if (entry == null || entry.root == null || entry.rect == null || entry.text == null)
            return;

        entry.root.SetActive(true);
        ApplyRect(entry.rect, rect);
        ConfigureText(
            entry,
            value,
            fontSize,
            color ?? TextWhite,
            alignment,
            false,
            true);

        entry.root.transform.SetAsLastSibling();
    }

    /// <summary>
    /// 클릭 가능한 버튼을 그리고 클릭 여부를 반환한다.
    /// 클릭은 현재 IMGUI 이벤트의 왼쪽 버튼 MouseDown으로 판정한다.
    /// </summary>
    public static bool Button(Rect rect, string label, int fontSize = 14)
    {
        // A disabled button still draws, using DisabledText, but never reports hover or a click.
        bool enabled = GUI.enabled;
        bool hover = enabled && IsMouseOver(rect);
        // A click is consumed with Event.Use. Once that happens, a later button that also contains
        // the point no longer sees a MouseDown, so the first button drawn under the cursor takes
        // the click.
        bool clicked = enabled && ConsumeMouseClick(rect);

        Color bg = hover ? ButtonHoverBackground : ButtonBackground;

        DrawImage(rect, bg);
        DrawOutline(rect, PanelBorder, 1f);
        Label(
            rect,
            label,
            fontSize,
            enabled ? TextWhite : DisabledText,
            TextAlignmentOptions.Center);

        return clicked;
    }

    /// <summary>
    /// RoR2의 Hold Any Key to Sprint 옵션에서 보여 주는 따로 독립된
    /// 키캡과 설명문 쌍을 그린다. 키가 입력되면 키캡만 짧게 바뀌고
    /// 조작 설명은 흔들리지 않도록 행의 절대 위치에 고정한다.
    /// </summary>
    public static void KeyControl(
        Rect rect,
        string controlId,
        string keyText,
        float keyWidth,
        string label,
        bool inputActive,
        bool selected = false,
        int fontSize = 14)
    {
        // Called before drawing so this call's inputActive already counts toward the highlight.
        bool highlighted = ResolveControlHighlight(
            controlId, inputActive, selected);

        // Example: keyWidth 60 clamps to 44, 10 clamps to 25, and 30 stays 30. With rect.x 100 and
        // width 30, visualX = 100 + (44 - 30) * 0.5 = 107, so the keycap is centered in the 44 px
        // column.
        float visualWidth = Mathf.Clamp(
            keyWidth, ControlVisualHeight, ControlVisualColumnWidth);
        float visualX = Mathf.Round(
            rect.x + (ControlVisualColumnWidth - visualWidth) * 0.5f);
        // Centers the 25 px keycap vertically. The offset is clamped to 0, so rows shorter than 25
        // px align the keycap to the top.
        float visualY = Mathf.Round(
            rect.y + Mathf.Max(
                0f, (rect.height - ControlVisualHeight) * 0.5f));
        Rect visual = new Rect(
            visualX, visualY, visualWidth, ControlVisualHeight);

        DrawKeycap(visual, highlighted);
        // Font size follows text length: "Z" gets 17, "Tab" gets 15 and "Space" gets 13. Null
        // falls to 17, but GeometryLabel then draws nothing.
        int visualFont = keyText != null && keyText.Length >= 4 ? 13
            : (keyText != null && keyText.Length >= 2 ? 15 : 17);
        GeometryLabel(
            visual, keyText, visualFont, KeycapText,
            TextAlignmentOptions.Center);

        // The label is offset by the fixed column width, not the keycap width, so descriptions
        // line up across rows whatever the key size.
        DrawControlLabel(rect, label, fontSize, highlighted);
    }

    /// <summary>
    /// 아이콘 스프라이트를 최대 32px 높이로 축소해 가운데 위쪽에 그리고,
    /// 그 아래에 설명을 둔다. 원본보다 크게 확대하지 않으며,
    /// 선택/입력 중에는 cyan으로 강조한다.
    /// </summary>
    public static void StackedHudIconControl(
        Rect rect,
        string controlId,
        Sprite icon,
        string caption,
        bool inputActive,
        bool selected = false)
    {
        // With no sprite nothing is drawn, and no highlight timer is refreshed, because
        // ResolveControlHighlight is never called.
        if (icon == null)
            return;

        bool highlighted = ResolveControlHighlight(
            controlId, inputActive, selected);

        // Source sizes and available width are clamped to at least 1, so the divisions below can
        // never divide by zero.
        float sourceWidth = Mathf.Max(1f, icon.rect.width);
        float sourceHeight = Mathf.Max(1f, icon.rect.height);
        float availableWidth = Mathf.Max(1f, rect.width - 4f);
        // The scale never exceeds 1. Example: a 64x64 sprite in a 100 px rect gives available 96,
        // and min(96/64, 32/64) = 0.5, so it draws at 32x32. A 16x16 sprite stays 16x16.
        float scale = Mathf.Min(
            1f,
            Mathf.Min(availableWidth / sourceWidth,
                32f / sourceHeight));
        float width = Mathf.Max(1f, Mathf.Round(sourceWidth * scale));
        float height = Mathf.Max(1f, Mathf.Round(sourceHeight * scale));

        // The icon is centered horizontally and bottom-aligned inside a 32 px band at the top of
        // the rect.
        Rect visual = new Rect(
            Mathf.Round(rect.x + (rect.width - width) * 0.5f),
            Mathf.Round(rect.y + 32f - height),
            width,
            height);
        // DrawSprite sets preserveAspect; the tint switches to cyan while highlighted.
        DrawSprite(visual, icon, highlighted
            ? ActiveControlTint : TextWhite);

        // The caption starts 33 px below the rect top, one pixel under the icon band, and fills
        // the remaining height (at least 1 px).
        GeometryLabel(
            new Rect(rect.x, rect.y + 33f, rect.width,
                Mathf.Max(1f, rect.height - 33f)),
            caption,
            14,
            highlighted ? ActiveControlTint : TextWhite,
            TextAlignmentOptions.Center);
    }

    /// <summary>
    /// 키캡 아이콘 아래에 조작 설명을 배치한다. 이 묶음은 호출자가 지정한
    /// 묶음 사각형 중앙에 위치하므로 Z, H, R의 게임플레이 그룹을 따로
    /// 어설프게 묶지 않고 정렬할 수 있다.
    /// </summary>
    public static void StackedKeyControl(
        Rect rect,
        string controlId,
        string keyText,
        float keyWidth,
        string label,
        bool inputActive,
        bool selected = false)
    {
        // A sprite from UIAssets for this control id takes priority, and the drawn keycap below is
        // used only when none is found.
        Sprite icon = UIAssets.ResolveControlIcon(controlId);
        if (icon != null)
        {
            StackedHudIconControl(
                rect, controlId, icon, label, inputActive, selected);
            return;
        }

        bool highlighted = ResolveControlHighlight(
            controlId, inputActive, selected);

        // Unlike KeyControl, the keycap is centered across the whole rect width, not inside the
        // fixed 44 px column.
        float visualWidth = Mathf.Clamp(
            keyWidth, ControlVisualHeight, ControlVisualColumnWidth);
        float visualX = Mathf.Round(
            rect.x + (rect.width - visualWidth) * 0.5f);
        float visualY = Mathf.Round(rect.y);
        Rect visual = new Rect(
            visualX, visualY, visualWidth, ControlVisualHeight);

        DrawKeycap(visual, highlighted);
        int visualFont = keyText != null && keyText.Length >= 4 ? 13
            : (keyText != null && keyText.Length >= 2 ? 15 : 17);
        GeometryLabel(
            visual, keyText, visualFont, KeycapText,
            TextAlignmentOptions.Center);
        // The label sits 29 px below the top: the 25 px keycap plus a 4 px gap.
        Label(
            new Rect(
                rect.x,
                rect.y + 29f,
                rect.width,
                Mathf.Max(
                    1f,
                    rect.height - 29f)),
            label,
            14,
            highlighted ? ActiveControlTint : TextWhite,
            TextAlignmentOptions.Center);
    }

    /// <summary>
    /// Report Y yaw 화살표 시각물과 설명을 한 묶음으로 그린다.
    /// </summary>
    public static void StackedArrowControl(
        Rect rect,
        string controlId,
        bool pointsRight,
        string label,
        bool inputActive)
    {
        // The icon path is the same as in StackedKeyControl. This control never passes selected,
        // so only input flashes highlight it.
        Sprite icon = UIAssets.ResolveControlIcon(controlId);
        if (icon != null)
        {
            StackedHudIconControl(
                rect, controlId, icon, label, inputActive);
            return;
        }

        bool highlighted = ResolveControlHighlight(
            controlId, inputActive, false);

        // The keycap has a fixed 32 px width, centered horizontally, with its top at the rect top.
        Rect visual = new Rect(
            Mathf.Round(rect.x + (rect.width - 32f) * 0.5f),
            Mathf.Round(rect.y),
            32f,
            ControlVisualHeight);
        DrawKeycap(visual, highlighted);
        // Drawn after the keycap so the arrow pixels land on top of its fill.
        DrawHorizontalArrow(visual, pointsRight, KeycapText);
        Label(
            new Rect(
                rect.x,
                rect.y + 29f,
                rect.width,
                Mathf.Max(
                    1f,
                    rect.height - 29f)),
            label,
            14,
            highlighted ? ActiveControlTint : TextWhite,
            TextAlignmentOptions.Center);
    }

    /// <summary>
    /// Returns true when the control is selected or its flash has not yet expired. Each call with
    /// inputActive pushes the expiry to now + 0.15 s, so held input keeps the highlight and it
    /// fades 0.15 s after release. A null or empty id can only be highlighted through selected.
    /// Entries stay in the dictionary until HideAll.
    /// </summary>
    private static bool ResolveControlHighlight(
        string controlId, bool inputActive, bool selected)
    {
        if (inputActive && !string.IsNullOrEmpty(controlId))
        {
            controlFlashUntil[controlId] =
                Time.unscaledTime + ControlFlashDuration;
        }

        float until;
        bool transient = !string.IsNullOrEmpty(controlId)
            && controlFlashUntil.TryGetValue(controlId, out until)
            && Time.unscaledTime < until;
        return selected || transient;
    }

    private static void DrawKeycap(Rect rect, bool highlighted)
    {
        // A highlighted keycap becomes a cyan fill with a 2 px black border instead of the light
        // fill and 1 px dark border.
        DrawImage(rect,
            highlighted ? ActiveControlTint : KeycapBackground);
        DrawOutline(rect,
            highlighted ? Color.black : KeycapBorder,
            highlighted ? 2f : 1f);
    }

    /// <summary>
    /// Draws a 3 px shaft plus a head made of 1 px columns. Example, rect (0,0,32,25) pointing
    /// right: centerY = 12, tipX = 25, shaft x 6 to 21. Steps 0 to 6 give spreads 0,1,2,2,3,4,4, so
    /// column heights are 1,3,5,5,7,9,9, from x 25 back to 19.
    /// </summary>
    private static void DrawHorizontalArrow(
        Rect rect, bool pointsRight, Color color)
    {
        float centerY = Mathf.Round(rect.y + rect.height * 0.5f);
        float tipX = pointsRight
            ? Mathf.Round(rect.xMax - 7f)
            : Mathf.Round(rect.x + 7f);
        // Pointing left, the shaft starts 4 px past the tip and ends 6 px before the right edge,
        // mirroring the right-pointing case.
        float lineX = pointsRight
            ? Mathf.Round(rect.x + 6f)
            : tipX + 4f;
        float lineEnd = pointsRight
            ? tipX - 4f
            : Mathf.Round(rect.xMax - 6f);
        DrawImage(
            new Rect(
                lineX, centerY - 1f,
                Mathf.Max(1f, lineEnd - lineX), 3f),
            color);

        for (int step = 0; step <= 6; step++)
        {
            float spread = Mathf.Round(step * 0.75f);
            float x = pointsRight ? tipX - step : tipX + step;
            DrawImage(
                new Rect(x, centerY - spread, 1f, spread * 2f + 1f),
                color);
        }
    }

    /// <summary>
    /// The label starts 52 px (44 + 8) from the row's left edge and keeps the row's full height, so
    /// it is vertically centered with the keycap.
    /// </summary>
    private static void DrawControlLabel(
        Rect rect, string label, int fontSize, bool highlighted)
    {
        Label(
            new Rect(
                rect.x + ControlVisualColumnWidth + ControlTextGap,
                rect.y,
                Mathf.Max(
                    1f,
                    rect.width - ControlVisualColumnWidth - ControlTextGap),
                rect.height),
            label,
            fontSize,
            highlighted ? ActiveControlTint : TextWhite,
            TextAlignmentOptions.Left);
    }

    /// <summary>
    /// 라디오 선택지 버튼을 그리고 클릭 여부를 반환한다.
    /// </summary>
    public static bool RadioButton(Rect rect, string label, bool selected, int fontSize = 14)
    {
        bool enabled = GUI.enabled;
        bool isMouseOver = enabled && IsMouseOver(rect);
        bool isClicked = enabled && ConsumeMouseClick(rect);

        // The selected color wins over hover, so hovering a selected option does not change its
        // background.
        Color backgroundColor = selected
            ? ButtonSelectedBackground
            : (isMouseOver ? ButtonHoverBackground : ButtonBackground);

        DrawImage(rect, backgroundColor);
        DrawOutline(rect, PanelBorder, 1f);

        const float indicatorSize = 10f;

        // The indicator is a 10 px square, 6 px from the left edge and vertically centered; the
        // offset is clamped to 0 for short rows.
        Rect indicatorRect = new Rect(
            rect.x + 6f,
            rect.y + Mathf.Max(0f, (rect.height - indicatorSize) * 0.5f),
            indicatorSize,
            indicatorSize);

        DrawOutline(indicatorRect, enabled ? TextWhite : DisabledText, 1f);

        if (selected)
        {
            // The selected mark is a 4x4 fill inset 3 px inside the indicator outline.
            DrawImage(
                new Rect(indicatorRect.x + 3f,
                         indicatorRect.y + 3f,
                         indicatorSize - 6f,
                         indicatorSize - 6f),
                enabled ? TextWhite : DisabledText);
        }

        // The label starts 21 px in: 6 px margin, 10 px indicator, 5 px gap.
        Label(
            new Rect(rect.x + 21f, rect.y, Mathf.Max(1f, rect.width - 21f), rect.height),
            label,
            fontSize,
            enabled ? TextWhite : DisabledText,
            TextAlignmentOptions.Left);

        return isClicked;
    }

    /// <summary>
    /// ON/OFF 토글 버튼을 그리고 클릭 여부를 반환한다.
    /// 기존 Button(rect, "ON" / "OFF") 패턴을 대체.
    /// </summary>
    public static bool ToggleButton(Rect rect, string label, bool selected, int fontSize = 14)
    {
        // Same drawing and click handling as RadioButton.
        return RadioButton(rect, label, selected, fontSize);
    }

    /// <summary>
    /// 단색 채워진 사각형을 그린다 (GUI.DrawTexture(FilledBox) 대체).
    /// </summary>
    public static void FilledRect(Rect rect, Color color)
    {
        DrawImage(rect, color);
    }

    /// <summary>
    /// 사각형 테두리만 그리는 헬퍼 (GUI.DrawTexture(Box) 대체).
    /// </summary>
    public static void Outline(Rect rect, Color color, float thickness = 1f)
    {
        DrawOutline(rect, color, thickness);
    }

    // ==================== 내부 렌더링 로직 ====================

    private static void EnsureCanvas()
    {
        // Unity's overloaded null check also catches a root or canvas that was destroyed, for
        // example by a scene teardown, which triggers a full rebuild.
        if (root != null && canvas != null)
            return;

        // Pooled entries were children of a previous root and went with it.
        images.Clear();
        texts.Clear();
        proceduralLegendCircles.Clear();
        proceduralLegendGeometries.Clear();

        root = new GameObject("DeathViz_ScreenUI");
        // Keeps the canvas alive across scene loads so one UI root serves both menu and stage
        // scenes.
        Object.DontDestroyOnLoad(root);

        canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.overrideSorting = true;
        canvas.sortingOrder = ScreenUISortingOrder;
        canvas.pixelPerfect = true;

        CanvasScaler scaler = root.AddComponent<CanvasScaler>();
        // With constant pixel size at factor 1, one layout unit equals one screen pixel.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
        scaler.scaleFactor = 1f;

        root.AddComponent<GraphicRaycaster>();
    }

    /// <summary>
    /// Hands out the next pooled image, or creates and appends one when the pool is exhausted. Both
    /// paths advance usedImages, so the returned entry counts as used this frame.
    /// </summary>
    private static ImageEntry GetImageEntry()
    {
        EnsureCanvas();

        if (root == null)
            return null;

        if (usedImages < images.Count)
            return images[usedImages++];

        GameObject go = new GameObject("DeathViz_UI_Image_" + images.Count);
        go.transform.SetParent(root.transform, false);

        RectTransform rectTransform = go.AddComponent<RectTransform>();
        Image image = go.AddComponent<Image>();
        // The pooled graphics do not take pointer raycasts; all input goes through the IMGUI
        // checks in this class.
        image.raycastTarget = false;

        ImageEntry entry = new ImageEntry
        {
            root = go,
            rect = rectTransform,
            image = image
        };

        images.Add(entry);
        usedImages++;
        return entry;
    }

    /// <summary>
    /// Same pooling pattern as GetImageEntry, for text objects.
    /// </summary>
    private static TextEntry GetTextEntry()
    {
        EnsureCanvas();

        if (root == null)
            return null;

        if (usedTexts < texts.Count)
            return texts[usedTexts++];

        GameObject go = new GameObject("DeathViz_UI_Text_" + texts.Count);
        go.transform.SetParent(root.transform, false);

        RectTransform rectTransform = go.AddComponent<RectTransform>();
        TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
        // These defaults apply when the object is created; ConfigureText sets them again on every
        // use.
        text.raycastTarget = false;
        text.margin = Vector4.zero;
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Overflow;
        text.enableVertexGradient = false;
        text.fontStyle = FontStyles.Normal;
        text.fontWeight = FontWeight.Medium;

        TextEntry entry = new TextEntry
        {
            root = go,
            rect = rectTransform,
            text = text
        };

        // Gives a new entry the panel font and its own material clone right away.
        AssignFontAndMaterial(entry);

        texts.Add(entry);
        usedTexts++;
        return entry;
    }

    private static void DrawSprite(
        Rect rect,
        Sprite sprite,
        Color tint)
    {
        // Null sprites and zero-size rects return before a pool entry is taken.
        if (
            sprite == null
            || rect.width <= 0f
            || rect.height <= 0f)
        {
            return;
        }

        ImageEntry entry = GetImageEntry();

        if (
            entry == null
            || entry.root == null
            || entry.rect == null
            || entry.image == null
        )
        {
            return;
        }

        entry.root.SetActive(true);
        ApplyRect(entry.rect, rect);
        entry.image.sprite = sprite;
        entry.image.type = Image.Type.Simple;
        entry.image.preserveAspect = true;
        // Each channel is clamped to 0..1 and alpha is kept, so translucent tints stay
        // translucent.
        entry.image.color = ForceOpaqueForVisibleAlpha(tint);
        entry.root.transform.SetAsLastSibling();
    }

    private static void DrawImage(Rect rect, Color color)
    {
        if (rect.width <= 0f || rect.height <= 0f)
            return;

        ImageEntry entry = GetImageEntry();

        if (entry == null || entry.root == null || entry.rect == null || entry.image == null)
        {
            return;
        }

        entry.root.SetActive(true);
        ApplyRect(entry.rect, rect);
        // Clears any sprite left from an earlier DrawSprite use of this pooled entry, so the Image
        // draws as a plain colored quad.
        entry.image.sprite = null;
        entry.image.type = Image.Type.Simple;
        entry.image.preserveAspect = false;
        entry.image.color = ForceOpaqueForVisibleAlpha(color);
        entry.root.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Builds the border from four filled strips, using four image entries per outline. Example: a
    /// 100x40 rect with thickness 2 gives top (x, y, 100, 2), bottom (x, y+38, 100, 2), left (x, y,
    /// 2, 40) and right (x+98, y, 2, 40). The corners are covered twice.
    /// </summary>
    private static void DrawOutline(Rect rect, Color color, float thickness)
    {
        float t = Mathf.Max(1f, thickness);

        DrawImage(new Rect(rect.x, rect.y, rect.width, t), color);
        DrawImage(new Rect(rect.x, rect.yMax - t, rect.width, t), color);
        DrawImage(new Rect(rect.x, rect.y, t, rect.height), color);
        DrawImage(new Rect(rect.xMax - t, rect.y, t, rect.height), color);
    }

    /// <summary>
    /// Maps a top-left, y-down rect onto the canvas. Anchor and pivot are both at the top-left, and
    /// y is negated because UGUI's y axis points up. Example: (10, 20, 100, 30) becomes
    /// anchoredPosition (10, -20) and sizeDelta (100, 30). Sizes are clamped to at least 1.
    /// </summary>
    private static void ApplyRect(RectTransform transform, Rect rect)
    {
        transform.anchorMin = new Vector2(0f, 1f);
        transform.anchorMax = new Vector2(0f, 1f);
        transform.pivot = new Vector2(0f, 1f);
        transform.localRotation = Quaternion.identity;
        transform.localScale = Vector3.one;
        transform.anchoredPosition = new Vector2(rect.x, -rect.y);
        transform.sizeDelta = new Vector2(
            Mathf.Max(1f, rect.width),
            Mathf.Max(1f, rect.height)
        );
    }

    /// <summary>
    /// Unlike images, text always has its alpha forced to 1. The same color is pushed to the
    /// component, its face color, the CanvasRenderer and the cloned material, so none of these
    /// layers can tint or fade it.
    /// </summary>
    private static void ConfigureText(
        TextEntry entry,
        string value,
        int fontSize,
        Color color,
        TextAlignmentOptions alignment,
        bool wordWrap,
        bool useGeometryFont = false)
    {
        // A pooled text entry may switch between panel and geometry fonts from one frame to the
        // next, so the font is resolved again on every call.
        AssignFontAndMaterial(entry, useGeometryFont);

        Color visibleColor = ForceOpaque(color);

        entry.text.richText = true;
        entry.text.text = value;
        // Sizes below 8 are raised to 8.
        entry.text.fontSize = Mathf.Max(8, fontSize);
        entry.text.enableWordWrapping = wordWrap;
        entry.text.overflowMode = TextOverflowModes.Overflow;
        entry.text.alignment = alignment;
        entry.text.margin = Vector4.zero;
        entry.text.enableVertexGradient = false;
        entry.text.fontStyle = FontStyles.Normal;
        entry.text.fontWeight = useGeometryFont
            ? FontWeight.Regular
            : FontWeight.Medium;
        entry.text.color = visibleColor;
        entry.text.alpha = 1f;
        entry.text.faceColor = visibleColor;
        entry.text.outlineColor = Color.clear;

        if (entry.text.canvasRenderer != null)
        {
            entry.text.canvasRenderer.SetAlpha(1f);
            entry.text.canvasRenderer.SetColor(visibleColor);
        }

        // Each entry has its own material clone, so the SetColor and SetFloat calls below affect
        // only this text object.
        Material material = entry.material;

        if (material != null)
        {
            if (material.HasProperty("_FaceColor"))
                material.SetColor("_FaceColor", visibleColor);

            if (material.HasProperty("_Color"))
                material.SetColor("_Color", visibleColor);

            if (material.HasProperty("_OutlineColor"))
                material.SetColor("_OutlineColor", Color.clear);

            if (material.HasProperty("_UnderlayColor"))
                material.SetColor("_UnderlayColor", Color.clear);

            if (material.HasProperty("_OutlineWidth"))
                material.SetFloat("_OutlineWidth", 0f);

            // Geometry labels remove all dilation and weight offsets to match the game font's
            // normal look.
            if (useGeometryFont)
            {
                if (material.HasProperty("_FaceDilate"))
                    material.SetFloat("_FaceDilate", 0f);

                if (material.HasProperty("_WeightNormal"))
                    material.SetFloat("_WeightNormal", 0f);

                if (material.HasProperty("_WeightBold"))
                    material.SetFloat("_WeightBold", 0f);
            }
            else
            {
                if (material.HasProperty("_FaceDilate"))
                    material.SetFloat("_FaceDilate", 0f);

                // Panel text is drawn slightly heavier through a small
                // positive weight.
                if (material.HasProperty("_WeightNormal"))
                    material.SetFloat("_WeightNormal", 0.30f);

                if (material.HasProperty("_WeightBold"))
                    material.SetFloat("_WeightBold", 0.45f);
            }
        }

        // Marks layout, vertices and material dirty so the changes are rebuilt.
        entry.text.SetAllDirty();
    }

    /// <summary>
    /// Uses the resolved font, falls back to the component's current font, and does nothing if both
    /// are null. A new material clone is made only when the font changes or no clone exists yet.
    /// </summary>
    private static void AssignFontAndMaterial(TextEntry entry, bool useGeometryFont = false)
    {
        if (entry == null || entry.text == null)
            return;

        TMP_FontAsset font = useGeometryFont
            ? UIAssets.ResolveGameTmpFont()
            : UIAssets.ResolvePanelTmpFont();

        if (font == null)
            font = entry.text.font;

        if (font == null)
            return;

        if (entry.text.font != font)
            entry.text.font = font;

        if (entry.font != font || entry.material == null)
            RebuildTextMaterial(entry, font);

        if (entry.material != null)
        {
            entry.text.fontSharedMaterial = entry.material;
            entry.text.fontMaterial = entry.material;
        }
    }

    /// <summary>
    /// Destroys the previous clone before making a new one, so each entry holds at most one
    /// material. When the font has no material, entry.font is updated but entry.material stays
    /// null, which makes AssignFontAndMaterial try again on the next call.
    /// </summary>
    private static void RebuildTextMaterial(TextEntry entry, TMP_FontAsset font)
    {
        if (entry == null)
            return;

        if (entry.material != null)
        {
            Object.Destroy(entry.material);
            entry.material = null;
        }

        entry.font = font;

        if (font == null || font.material == null)
            return;

        entry.material = new Material(font.material);
        entry.material.name = "DeathViz_ScreenUI_TextMaterial";
        // HideAndDontSave keeps the clone out of the hierarchy and out of scene saves.
        entry.material.hideFlags = HideFlags.HideAndDontSave;

        if (entry.text != null)
        {
            entry.text.font = font;
            entry.text.fontSharedMaterial = entry.material;
            entry.text.fontMaterial = entry.material;
        }
    }

    /// <summary>
    /// Checks only position against the current event, with no event-type filter; it returns false
    /// when no event is current.
    /// </summary>
    private static bool IsMouseOver(Rect rect)
    {
        Event evt = Event.current;

        if (evt == null)
            return false;

        return rect.Contains(evt.mousePosition);
    }

    /// <summary>
    /// 현재 IMGUI 이벤트가 사각형 안에서의 왼쪽 버튼 MouseDown이면
    /// 이벤트를 소비하고 클릭으로 판정한다.
    /// </summary>
    private static bool ConsumeMouseClick(Rect rect)
    {
        Event evt = Event.current;

        if (evt == null)
            return false;

        // Only a left-button MouseDown counts; MouseUp and other buttons are ignored.
        if (evt.type != EventType.MouseDown || evt.button != 0)
            return false;

        if (!rect.Contains(evt.mousePosition))
            return false;

        // Marks the event as used, so later controls in the same pass see it as Used instead of
        // MouseDown.
        evt.Use();
        return true;
    }

    private static Color ForceOpaque(Color color)
    {
        return new Color(color.r, color.g, color.b, 1f);
    }


    private static Color ForceOpaqueForVisibleAlpha(Color color)
    {
        return new Color(
            Mathf.Clamp01(color.r),
            Mathf.Clamp01(color.g),
            Mathf.Clamp01(color.b),
            Mathf.Clamp01(color.a));
    }

    /// <summary>
    /// Called from BeginFrame so the legend pools restart alongside the image and text pools.
    /// </summary>
    private static void BeginLegendFrame()
    {
        usedProceduralLegendCircles = 0;
        usedProceduralLegendGeometries = 0;
    }

    /// <summary>
    /// Hides the legend entries not requested this frame, in the same way EndFrame handles images
    /// and text.
    /// </summary>
    private static void EndLegendFrame()
    {
        for (int i = usedProceduralLegendCircles;
            i < proceduralLegendCircles.Count; i++)
        {
            ProceduralLegendCircleEntry entry =
                proceduralLegendCircles[i];
            if (entry != null && entry.root != null)
                entry.root.SetActive(false);
        }

        for (int i = usedProceduralLegendGeometries;
            i < proceduralLegendGeometries.Count; i++)
        {
            ProceduralLegendGeometryEntry entry =
                proceduralLegendGeometries[i];
            if (entry != null && entry.root != null)
                entry.root.SetActive(false);
        }
    }

    /// <summary>
    /// Called from HideAll; resets both legend counters and hides every legend entry.
    /// </summary>
    private static void HideLegendGraphics()
    {
        usedProceduralLegendCircles = 0;
        usedProceduralLegendGeometries = 0;
        for (int i = 0; i < proceduralLegendCircles.Count; i++)
        {
            ProceduralLegendCircleEntry entry = proceduralLegendCircles[i];
            if (entry != null && entry.root != null)
                entry.root.SetActive(false);
        }

        for (int i = 0; i < proceduralLegendGeometries.Count; i++)
        {
            ProceduralLegendGeometryEntry entry =
                proceduralLegendGeometries[i];
            if (entry != null && entry.root != null)
                entry.root.SetActive(false);
        }
    }

    /// <summary>
    /// Same pooling pattern as GetImageEntry, creating a DeathVizLegendCircleGraphic for each new
    /// entry.
    /// </summary>
    private static ProceduralLegendCircleEntry
        GetProceduralLegendCircleEntry()
    {
        EnsureCanvas();

        if (root == null)
            return null;

        if (usedProceduralLegendCircles < proceduralLegendCircles.Count)
            return proceduralLegendCircles[usedProceduralLegendCircles++];

        GameObject go = new GameObject(
            "DeathViz_UI_ProceduralLegendCircle_" +
            proceduralLegendCircles.Count);
        go.transform.SetParent(root.transform, false);

        RectTransform rectTransform =
            go.AddComponent<RectTransform>();
        DeathVizLegendCircleGraphic graphic =
            go.AddComponent<DeathVizLegendCircleGraphic>();
        graphic.raycastTarget = false;
        // Non-maskable, with a null material so the graphic uses the default UI material.
        graphic.maskable = false;
        graphic.material = null;

        ProceduralLegendCircleEntry entry =
            new ProceduralLegendCircleEntry
            {
                root = go,
                rect = rectTransform,
                graphic = graphic
            };
        proceduralLegendCircles.Add(entry);
        usedProceduralLegendCircles++;
        return entry;
    }

    private static void DrawProceduralLegendCircle(
        Rect rect, Color color, bool drawRing)
    {
        ProceduralLegendCircleEntry entry =
            GetProceduralLegendCircleEntry();
        if (entry == null || entry.root == null || entry.rect == null ||
            entry.graphic == null)
        {
            return;
        }

        entry.root.SetActive(true);
        ApplyRect(entry.rect, rect);
        // Passes the clamped color and ring flag; the shape itself is produced by
        // DeathVizLegendCircleGraphic.
        entry.graphic.Configure(
            ForceOpaqueForVisibleAlpha(color), drawRing);
        entry.root.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Same pooling pattern, creating a DeathVizLegendGeometryGraphic for each new entry.
    /// </summary>
    private static ProceduralLegendGeometryEntry
        GetProceduralLegendGeometryEntry()
    {
        EnsureCanvas();

        if (root == null)
            return null;

        if (usedProceduralLegendGeometries <
            proceduralLegendGeometries.Count)
        {
            return proceduralLegendGeometries[
                usedProceduralLegendGeometries++];
        }

        GameObject go = new GameObject(
            "DeathViz_UI_ProceduralLegendGeometry_" +
            proceduralLegendGeometries.Count);
        go.transform.SetParent(root.transform, false);

        RectTransform rectTransform =
            go.AddComponent<RectTransform>();
        DeathVizLegendGeometryGraphic graphic =
            go.AddComponent<DeathVizLegendGeometryGraphic>();
        graphic.raycastTarget = false;
        graphic.maskable = false;
        graphic.material = null;

        ProceduralLegendGeometryEntry entry =
            new ProceduralLegendGeometryEntry
            {
                root = go,
                rect = rectTransform,
                graphic = graphic
            };
        proceduralLegendGeometries.Add(entry);
        usedProceduralLegendGeometries++;
        return entry;
    }

    private static void DrawProceduralLegendGeometry(
        Rect rect,
        DeathVizLegendSymbol symbol,
        Color primaryColor,
        Color secondaryColor,
        bool is3D)
    {
        ProceduralLegendGeometryEntry entry =
            GetProceduralLegendGeometryEntry();
        if (entry == null || entry.root == null || entry.rect == null ||
            entry.graphic == null)
        {
            return;
        }

        entry.root.SetActive(true);
        ApplyRect(entry.rect, rect);
        // Passes both clamped colors and the 3D flag to the geometry graphic.
        entry.graphic.Configure(
            symbol,
            ForceOpaqueForVisibleAlpha(primaryColor),
            ForceOpaqueForVisibleAlpha(secondaryColor),
            is3D);
        entry.root.transform.SetAsLastSibling();
    }

    /// <summary>
    /// The ten symbols listed here are drawn by the geometry graphic. Every other symbol goes to
    /// the circle cases in DrawLegendSymbol.
    /// </summary>
    private static bool IsGeometryLegendSymbol(
        DeathVizLegendSymbol symbol)
    {
        switch (symbol)
        {
            case DeathVizLegendSymbol.Path:
            case DeathVizLegendSymbol.Projectile:
            case DeathVizLegendSymbol.Melee:
            case DeathVizLegendSymbol.BeamCone:
            case DeathVizLegendSymbol.GroundHit:
            case DeathVizLegendSymbol.PersistentArea:
            case DeathVizLegendSymbol.Blast:
            case DeathVizLegendSymbol.Dot:
            case DeathVizLegendSymbol.Environment:
            case DeathVizLegendSymbol.Unknown:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// 왼쪽에 20px 심볼을, 그 오른쪽에 라벨을 배치한다.
    /// </summary>
    public static void LegendEntry(
        Rect rect,
        DeathVizLegendSymbol symbol,
        string label,
        Color primaryColor,
        bool is3D,
        Color? secondaryColor = null)
    {
        // A 20x20 symbol box at the left, vertically centered. Example: row height 24 gives a y
        // offset of 2.
        Rect symbolRect = new Rect(
            Mathf.Round(rect.x),
            Mathf.Round(rect.y + (rect.height - 20f) * 0.5f),
            20f,
            20f);
        DrawLegendSymbol(
            symbolRect,
            symbol,
            primaryColor,
            secondaryColor ?? primaryColor,
            is3D);

        // The label starts 27 px in, after the 20 px symbol and a 7 px gap.
        Label(
            new Rect(
                Mathf.Round(rect.x + 27f),
                Mathf.Round(rect.y),
                Mathf.Max(1f, Mathf.Floor(rect.width - 27f)),
                Mathf.Max(1f, Mathf.Round(rect.height))),
            label,
            14,
            TextWhite,
            TextAlignmentOptions.Left);
    }

    private static void DrawLegendSymbol(
        Rect rect,
        DeathVizLegendSymbol symbol,
        Color primaryColor,
        Color secondaryColor,
        bool is3D)
    {
        // Center point used only by the circle cases below; geometry symbols fill the whole 20 px
        // rect instead.
        float cx = Mathf.Round(rect.x + rect.width * 0.5f);
        float cy = Mathf.Round(rect.y + rect.height * 0.5f);

        if (IsGeometryLegendSymbol(symbol))
        {
            DrawProceduralLegendGeometry(
                rect,
                symbol,
                primaryColor,
                secondaryColor,
                is3D);
            return;
        }

        // A symbol that is neither a geometry symbol nor one of these two cases draws nothing,
        // leaving only the label.
        switch (symbol)
        {
            // A solid 16 px circle in the primary color, centered in the symbol box.
            case DeathVizLegendSymbol.ProceduralCircle:
                DrawProceduralLegendCircle(
                    new Rect(
                        Mathf.Round(cx - 8f),
                        Mathf.Round(cy - 8f),
                        16f,
                        16f),
                    primaryColor,
                    false);
                break;

            // An 18 px ring in translucent white (alpha 0.82 survives the clamp), then an 8 px
            // primary-colored dot drawn after it so it sits on top.
            case DeathVizLegendSymbol.ProceduralStatusMarker:
                DrawProceduralLegendCircle(
                    new Rect(
                        Mathf.Round(cx - 9f),
                        Mathf.Round(cy - 9f),
                        18f,
                        18f),
                    new Color(1f, 1f, 1f, 0.82f),
                    true);
                DrawProceduralLegendCircle(
                    new Rect(
                        Mathf.Round(cx - 4f),
                        Mathf.Round(cy - 4f),
                        8f,
                        8f),
                    primaryColor,
                    false);
                break;
        }
    }

    // ==================== 내부 타입 ====================

    private sealed class ImageEntry
    {
        /// <summary>
        /// Keeps the GameObject and its components together so pooled objects are reused without
        /// component lookups.
        /// </summary>
        public GameObject root;
        public RectTransform rect;
        public Image image;
    }

    private sealed class TextEntry
    {
        public GameObject root;
        public RectTransform rect;
        public TextMeshProUGUI text;
        /// <summary>
        /// Records which font the material was cloned from, so AssignFontAndMaterial can tell when
        /// the clone has to be rebuilt.
        /// </summary>
        public TMP_FontAsset font;
        /// <summary>
        /// Owned by this entry; it is destroyed only when RebuildTextMaterial replaces it.
        /// </summary>
        public Material material;
    }

    private sealed class ProceduralLegendCircleEntry
    {
        public GameObject root;
        public RectTransform rect;
        public DeathVizLegendCircleGraphic graphic;
    }

    private sealed class ProceduralLegendGeometryEntry
    {
        public GameObject root;
        public RectTransform rect;
        public DeathVizLegendGeometryGraphic graphic;
    }
}
