/*
 * Finds the one registered 2D hover target nearest the pointer and draws its tooltip, and turns
 * damage-taken telemetry events into hit geometry and labels. The drawing path starts in
 * DrawHoverTooltip2D. FindHoveredTooltip2D drops hidden items, measures each with
 * TryMeasure2DHoverTarget (disc, path, renderer bounds or point), skips occluded ones and keeps
 * the best DeathVizLabelPolicy score. The tooltip is sized with an IMGUI GUIStyle, then shown on
 * screen-space overlay objects. Those objects sit in the tmp2D... fields, are created lazily under
 * root, reused across calls, and deactivated by HideTmp2DHoverTooltip. DrawHitCategories draws
 * specialized geometry per hit kind, or a generic marker registered for hover, and adds a label
 * for each event.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class DeathViz2DGeometryRenderer
{
    /// <summary>
    /// Lays out and draws the tooltip for the current hover winner. Width and height are measured
    /// in GUI coordinates (origin top-left, y down) and passed as rects to the overlay background
    /// and label. The optional icon is drawn separately with IMGUI.
    /// </summary>
    private void DrawHoverTooltip2D(Camera camera, Rect textureRect)
    {
        HoverTooltip2DItem hoveredItem = FindHoveredTooltip2D(camera, textureRect);
        // A winner with blank text draws nothing. This method never hides a tooltip left from an
        // earlier call.
        if (hoveredItem == null || string.IsNullOrWhiteSpace(hoveredItem.text))
            return;

        Vector2 focusWindow = GetHoverFocusGuiPoint2D();
        GUIStyle labelStyle = UIAssets.CreateGeometryLabelStyle();
        labelStyle.fontSize = DeathViz3DStyle.HoverTooltipFontSize;
        labelStyle.richText = true;
        labelStyle.wordWrap = true;
        labelStyle.normal.textColor = DeathViz3DStyle.HoverTooltipTextColor;
        GUIContent content = new GUIContent(hoveredItem.text);
        bool hasIcon = hoveredItem.icon != null;
        float padding = DeathViz3DStyle.HoverTooltipPadding;
        // The icon takes a fixed 52 px square plus a 10 px gap, and the text column starts after
        // that prefix. With no icon both are 0, so the text starts right after the padding.
        float iconSize = hasIcon ? 52f : 0f;
        float iconGap = hasIcon ? 10f : 0f;
        float prefixWidth = iconSize + iconGap;
        float minTooltipWidth = DeathViz3DStyle.HoverTooltipMinWidth;
        // The maximum is widened by the prefix so an icon does not take room from the text budget.
        // Only the maximum is widened; the minimum is not.
        float maxTooltipWidth = DeathViz3DStyle.HoverTooltipMaxWidth + prefixWidth;
        float textWidth = labelStyle.CalcSize(content).x;
        // Example with padding 8, an icon, and one-line text 300 px wide: 300 + 62 + 16 = 378,
        // which is then clamped into [min, max + 62].
        float tooltipWidth = Mathf.Clamp(textWidth + prefixWidth + padding * 2f, minTooltipWidth, maxTooltipWidth);
        // The 40 px floor keeps a usable text column when clamping leaves little room after the
        // prefix and padding. CalcHeight then wraps the text to this width.
        float textMaxWidth = Mathf.Max(40f, tooltipWidth - prefixWidth - padding * 2f);
        float textHeight = labelStyle.CalcHeight(content, textMaxWidth);
        // With an icon the body is at least 52 px tall, so a one-line label beside an icon still
        // gets the full icon height.
        float contentHeight = hasIcon ? Mathf.Max(textHeight, iconSize) : textHeight;
        float tooltipHeight = contentHeight + padding * 2f;
        float x = focusWindow.x + DeathViz3DStyle.HoverTooltipOffsetX;
        float y = focusWindow.y + DeathViz3DStyle.HoverTooltipOffsetY;

        // If the tooltip would pass the right edge, less an 8 px margin, it flips to the left of
        // the focus point using the same offset.
        if (x + tooltipWidth > Screen.width - 8f)
            x = focusWindow.x - tooltipWidth - DeathViz3DStyle.HoverTooltipOffsetX;

        // Same flip vertically: the tooltip moves above the focus point when it would pass the
        // bottom edge.
        if (y + tooltipHeight > Screen.height - 8f)
            y = focusWindow.y - tooltipHeight - DeathViz3DStyle.HoverTooltipOffsetY;

        // Final clamp keeps the whole box within an 8 px margin of the screen after any flip.
        x = Mathf.Clamp(x, 8f, Screen.width - tooltipWidth - 8f);
        y = Mathf.Clamp(y, 8f, Screen.height - tooltipHeight - 8f);

        Rect outerTooltipRect = new Rect(x, y, tooltipWidth, tooltipHeight);
        // The icon sits in the top-left padded corner. The label starts after padding plus icon
        // prefix and uses the inner height.
        Rect iconRect = new Rect(x + padding, y + padding, iconSize, iconSize);
        Rect labelRect = new Rect(
            x + padding + prefixWidth,
            y + padding,
            textMaxWidth,
            tooltipHeight - padding * 2f);

        // The background is positioned first. The label later calls SetAsLastSibling, so it
        // renders above the background in the shared canvas.
        DrawTmp2DHoverTooltipBackground(outerTooltipRect);

        if (hasIcon)
            GUI.DrawTexture(iconRect, hoveredItem.icon, ScaleMode.ScaleToFit, true);

        // The label gets the raw text and the style's font size. The TMP label strips rich-text
        // tags and uses its own font, so its text may lay out differently from the IMGUI
        // measurement above.
        DrawTmp2DHoverTooltipLabel(labelRect, hoveredItem.text, labelStyle.fontSize, true);
    }

    /// <summary>
    /// Shows the background image and places it at a rect given in GUI coordinates.
    /// </summary>
    private void DrawTmp2DHoverTooltipBackground(Rect rect)
    {
        EnsureTmp2DHoverTooltipCanvas();
        EnsureTmp2DHoverTooltipBackground();

        // If root was missing, nothing could be created, and the tooltip background is skipped
        // quietly.
        if (tmp2DHoverTooltipBackgroundRoot == null || tmp2DHoverTooltipBackgroundRect == null || tmp2DHoverTooltipBackgroundImage == null)
            return;

        tmp2DHoverTooltipBackgroundRoot.SetActive(true);
        // Anchor and pivot at the top-left corner, so a GUI x maps straight across and a GUI y
        // (downward) becomes a negative anchored y (upward).
        tmp2DHoverTooltipBackgroundRect.anchorMin = new Vector2(0f, 1f);
        tmp2DHoverTooltipBackgroundRect.anchorMax = new Vector2(0f, 1f);
        tmp2DHoverTooltipBackgroundRect.pivot = new Vector2(0f, 1f);
        tmp2DHoverTooltipBackgroundRect.anchoredPosition = new Vector2(rect.x, -rect.y);
        // Width and height are kept at 1 or more, so a degenerate rect never gives the image a
        // zero or negative size.
        tmp2DHoverTooltipBackgroundRect.sizeDelta = new Vector2(Mathf.Max(1f, rect.width), Mathf.Max(1f, rect.height));
        tmp2DHoverTooltipBackgroundImage.color = DeathViz3DStyle.HoverTooltipBackgroundColor;
    }

    /// <summary>
    /// Shows and configures the TMP label at a GUI rect. Every text property is reapplied on each
    /// call, so the label does not depend on how it was first created.
    /// </summary>
    private void DrawTmp2DHoverTooltipLabel(Rect rect, string text, int fontSize, bool wordWrap)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        EnsureTmp2DHoverTooltipCanvas();
        EnsureTmp2DHoverTooltipLabel();

        if (tmp2DHoverTooltipLabelRoot == null || tmp2DHoverTooltipLabelRect == null || tmp2DHoverTooltipLabelText == null)
            return;

        tmp2DHoverTooltipLabelRoot.SetActive(true);
        // Moving to last sibling keeps the label drawn above the background and reticle images
        // under the same canvas, whatever order they were created in.
        tmp2DHoverTooltipLabelRoot.transform.SetAsLastSibling();
        tmp2DHoverTooltipLabelRect.anchorMin = new Vector2(0f, 1f);
        tmp2DHoverTooltipLabelRect.anchorMax = new Vector2(0f, 1f);
        tmp2DHoverTooltipLabelRect.pivot = new Vector2(0f, 1f);
        tmp2DHoverTooltipLabelRect.anchoredPosition = new Vector2(rect.x, -rect.y);
        tmp2DHoverTooltipLabelRect.sizeDelta = new Vector2(Mathf.Max(1f, rect.width), Mathf.Max(1f, rect.height));
        tmp2DHoverTooltipLabelText.text = StripRichText(text);
        // The font size is held at 8 or more.
        tmp2DHoverTooltipLabelText.fontSize = Mathf.Max(8, fontSize);
        tmp2DHoverTooltipLabelText.enableWordWrapping = wordWrap;
        // Overflow lets text run past the rect instead of being cut off. The rect height comes
        // from the IMGUI measurement.
        tmp2DHoverTooltipLabelText.overflowMode = TextOverflowModes.Overflow;
        tmp2DHoverTooltipLabelText.alignment = TextAlignmentOptions.TopLeft;
        tmp2DHoverTooltipLabelText.raycastTarget = false;
        tmp2DHoverTooltipLabelText.margin = Vector4.zero;
        tmp2DHoverTooltipLabelText.enableVertexGradient = false;

        TMP_FontAsset tooltipFont = UIAssets.ResolveGameTmpFont();
        if (tooltipFont != null)
            tmp2DHoverTooltipLabelText.font = tooltipFont;

        // Runs last, so the forced white color and plain style override anything the font
        // assignment or earlier settings brought in.
        ApplyTmp2DHoverTooltipWhite(tmp2DHoverTooltipLabelText);
    }

    /// <summary>
    /// Lazily creates the shared overlay canvas under root. Every other Ensure method calls this
    /// first, so the canvas always exists before any child is parented to it.
    /// </summary>
    private void EnsureTmp2DHoverTooltipCanvas()
    {
        if (tmp2DHoverTooltipCanvasRoot != null && tmp2DHoverTooltipCanvas != null)
            return;

        // With no root there is no parent, so nothing is created. All callers check the canvas
        // root afterward and bail out.
        if (root == null)
            return;

        tmp2DHoverTooltipCanvasRoot = new GameObject("DeathViz_2D_TMPHoverTooltipCanvas");
        tmp2DHoverTooltipCanvasRoot.transform.SetParent(root.transform, false);
        tmp2DHoverTooltipCanvas = tmp2DHoverTooltipCanvasRoot.AddComponent<Canvas>();
        tmp2DHoverTooltipCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        tmp2DHoverTooltipCanvas.overrideSorting = true;
        // The canvas overrides sorting and uses order 1500, so it draws above screen-space overlay
        // canvases with a lower sorting order.
        tmp2DHoverTooltipCanvas.sortingOrder = 1500;
    }

    /// <summary>
    /// Lazily creates the outer and inner reticle images on the tooltip canvas. Each is checked and
    /// created on its own. Only creation happens here; no position, size or color is set.
    /// </summary>
    private void EnsureTmp2DHoverReticle()
    {
        EnsureTmp2DHoverTooltipCanvas();
        if (tmp2DHoverTooltipCanvasRoot == null) return;

        if (tmp2DHoverReticleOuterRoot == null)
        {
            tmp2DHoverReticleOuterRoot = new GameObject("DeathViz_2D_HoverReticleOuter");
            tmp2DHoverReticleOuterRoot.transform.SetParent(tmp2DHoverTooltipCanvasRoot.transform, false);
            tmp2DHoverReticleOuterRect = tmp2DHoverReticleOuterRoot.AddComponent<RectTransform>();
            tmp2DHoverReticleOuterImage = tmp2DHoverReticleOuterRoot.AddComponent<Image>();
            tmp2DHoverReticleOuterImage.raycastTarget = false;
        }

        if (tmp2DHoverReticleInnerRoot == null)
        {
            tmp2DHoverReticleInnerRoot = new GameObject("DeathViz_2D_HoverReticleInner");
            tmp2DHoverReticleInnerRoot.transform.SetParent(tmp2DHoverTooltipCanvasRoot.transform, false);
            tmp2DHoverReticleInnerRect = tmp2DHoverReticleInnerRoot.AddComponent<RectTransform>();
            tmp2DHoverReticleInnerImage = tmp2DHoverReticleInnerRoot.AddComponent<Image>();
            tmp2DHoverReticleInnerImage.raycastTarget = false;
        }
    }

    private void EnsureTmp2DHoverTooltipBackground()
    {
        EnsureTmp2DHoverTooltipCanvas();

        if (tmp2DHoverTooltipCanvasRoot == null)
            return;

        // All three references must be present to reuse the background. If any one is null, a
        // whole new object set is built and assigned.
        if (tmp2DHoverTooltipBackgroundRoot != null &&
            tmp2DHoverTooltipBackgroundRect != null &&
            tmp2DHoverTooltipBackgroundImage != null)
            return;

        tmp2DHoverTooltipBackgroundRoot = new GameObject("DeathViz_2D_TMPHoverTooltipBackground");
        tmp2DHoverTooltipBackgroundRoot.transform.SetParent(tmp2DHoverTooltipCanvasRoot.transform, false);
        tmp2DHoverTooltipBackgroundRect = tmp2DHoverTooltipBackgroundRoot.AddComponent<RectTransform>();
        tmp2DHoverTooltipBackgroundImage = tmp2DHoverTooltipBackgroundRoot.AddComponent<Image>();
        tmp2DHoverTooltipBackgroundImage.raycastTarget = false;
        // The color is set at creation and again on every draw in DrawTmp2DHoverTooltipBackground.
        tmp2DHoverTooltipBackgroundImage.color = DeathViz3DStyle.HoverTooltipBackgroundColor;
    }

    private void EnsureTmp2DHoverTooltipLabel()
    {
        EnsureTmp2DHoverTooltipCanvas();

        if (tmp2DHoverTooltipCanvasRoot == null)
            return;

        // As with the background, the label is reused only when root, rect and text component are
        // all present.
        if (tmp2DHoverTooltipLabelRoot != null &&
            tmp2DHoverTooltipLabelRect != null &&
            tmp2DHoverTooltipLabelText != null)
            return;

        tmp2DHoverTooltipLabelRoot = new GameObject("DeathViz_2D_TMPHoverTooltipLabel");
        tmp2DHoverTooltipLabelRoot.transform.SetParent(tmp2DHoverTooltipCanvasRoot.transform, false);
        tmp2DHoverTooltipLabelRect = tmp2DHoverTooltipLabelRoot.AddComponent<RectTransform>();
        tmp2DHoverTooltipLabelText = tmp2DHoverTooltipLabelRoot.AddComponent<TextMeshProUGUI>();
        tmp2DHoverTooltipLabelText.raycastTarget = false;
        tmp2DHoverTooltipLabelText.margin = Vector4.zero;
        tmp2DHoverTooltipLabelText.enableWordWrapping = true;
        tmp2DHoverTooltipLabelText.overflowMode = TextOverflowModes.Overflow;
        tmp2DHoverTooltipLabelText.alignment = TextAlignmentOptions.TopLeft;

        TMP_FontAsset tooltipFont = UIAssets.ResolveGameTmpFont();
        if (tooltipFont != null)
            tmp2DHoverTooltipLabelText.font = tooltipFont;
    }

    /// <summary>
    /// Deactivates only the objects that exist. Nothing is destroyed, so the next draw reactivates
    /// the same objects.
    /// </summary>
    private void HideTmp2DHoverTooltip()
    {
        if (tmp2DHoverTooltipBackgroundRoot != null)
            tmp2DHoverTooltipBackgroundRoot.SetActive(false);

        if (tmp2DHoverTooltipLabelRoot != null)
            tmp2DHoverTooltipLabelRoot.SetActive(false);

        if (tmp2DHoverReticleOuterRoot != null)
            tmp2DHoverReticleOuterRoot.SetActive(false);

        if (tmp2DHoverReticleInnerRoot != null)
            tmp2DHoverReticleInnerRoot.SetActive(false);
    }

    /// <summary>
    /// Forces the label to plain opaque white at every level a TMP text can be tinted: component
    /// colors, vertex gradient, canvas renderer, and font material properties.
    /// </summary>
    private void ApplyTmp2DHoverTooltipWhite(TextMeshProUGUI text)
    {
        if (text == null)
            return;

        Color white = new Color(1f, 1f, 1f, 1f);
        text.color = white;
        text.alpha = 1f;
        text.faceColor = white;
        text.outlineColor = Color.clear;
        text.enableVertexGradient = false;
        text.fontStyle = FontStyles.Normal;
        text.fontWeight = FontWeight.Regular;

        if (text.canvasRenderer != null)
        {
            text.canvasRenderer.SetAlpha(1f);
            text.canvasRenderer.SetColor(white);
        }

        Material mat = text.fontMaterial;
        if (mat != null)
        {
            // Each material property is checked with HasProperty first, because the shader behind
            // the font material may not expose all of these.
            if (mat.HasProperty("_FaceColor")) mat.SetColor("_FaceColor", white);
            if (mat.HasProperty("_OutlineColor")) mat.SetColor("_OutlineColor", Color.clear);
            if (mat.HasProperty("_UnderlayColor")) mat.SetColor("_UnderlayColor", Color.clear);
            if (mat.HasProperty("_OutlineWidth")) mat.SetFloat("_OutlineWidth", 0f);
            if (mat.HasProperty("_FaceDilate")) mat.SetFloat("_FaceDilate", 0f);
        }

        // Marks the graphic dirty and rebuilds the text mesh now, so the new colors and text apply
        // immediately rather than at the next canvas update.
        text.SetAllDirty();
        text.ForceMeshUpdate();
    }

    /// <summary>
    /// Returns the best hover candidate under the focus point, or null. Candidates come from the
    /// hoverTooltips list filled elsewhere. Ranking is left to DeathVizLabelPolicy, using layer,
    /// text, normalized distance and depth.
    /// </summary>
    private HoverTooltip2DItem FindHoveredTooltip2D(Camera camera, Rect textureRect)
    {
        if (camera == null || hoverTooltips.Count == 0)
            return null;

        Vector2 mouseGui = GetHoverFocusGuiPoint2D();
        // The focus point must lie inside the rect where the 2D view texture is drawn. Points
        // outside it never select anything.
        if (!textureRect.Contains(mouseGui))
            return null;

        // Areas returned by BuildLabelBlockedRects suppress hovering completely, even when
        // geometry lies under them.
        if (IsMouseOverBlockedTooltipArea2D(mouseGui))
            return null;

        HoverTooltip2DItem bestItem = null;
        DeathVizHoverScore bestScore = default(DeathVizHoverScore);
        bool hasBestScore = false;

        for (int i = 0; i < hoverTooltips.Count; i++)
        {
            HoverTooltip2DItem item = hoverTooltips[i];
            if (!IsHoverTooltip2DVisible(item))
                continue;

            float normalizedDistance;
            float depth;
            Vector3 occlusionPoint;

            if (!TryMeasure2DHoverTarget(
                    camera,
                    textureRect,
                    mouseGui,
                    item,
                    out normalizedDistance,
                    out depth,
                    out occlusionPoint))
            {
                continue;
            }

            // The occlusion test uses the point from measurement. That is the closest path point
            // for lines, and overlayWorldPos in the other cases.
            if (Is2DOverlayPointOccluded(camera, occlusionPoint))
                continue;

            DeathVizHoverScore candidateScore = DeathVizLabelPolicy.BuildHoverScore(
                item.layerKey,
                item.text,
                normalizedDistance,
                depth);

            // hasBestScore lets the first surviving candidate win without being compared to the
            // default score.
            if (DeathVizLabelPolicy.IsBetterHoverCandidate(candidateScore, bestScore, hasBestScore))
            {
                bestItem = item;
                bestScore = candidateScore;
                hasBestScore = true;
            }
        }

        return bestItem;
    }

    /// <summary>
    /// Measures how close the focus point is to an item and gives a normalized distance (0 on or
    /// inside the shape, 1 at the hit threshold) plus a depth for tie-breaking. Only the first
    /// matching case is used: world radius, then a path of two or more points, then renderer bounds
    /// of sourceObject, then a plain projected point.
    /// </summary>
    private bool TryMeasure2DHoverTarget(
        Camera camera,
        Rect textureRect,
        Vector2 focusGui,
        HoverTooltip2DItem item,
        out float normalizedDistance,
        out float depth,
        out Vector3 occlusionPoint)
    {
        // Failure defaults: distance 1 and depth float.MaxValue are the worst values.
        // occlusionPoint starts at the overlay position.
        normalizedDistance = 1f;
        depth = float.MaxValue;
        occlusionPoint = item != null ? item.overlayWorldPos : Vector3.zero;

        if (camera == null || item == null)
            return false;

        float threshold = DeathViz3DStyle.HoverTooltipGeometryPaddingPx;

        if (item.worldRadius > 0f)
        {
            float screenDistanceToRadiusCircle;
            float projectedRadius;
            if (!TryGetScreenDistanceToFilledRadius2D(
                    camera,
                    textureRect,
                    item.overlayWorldPos,
                    item.worldRadius,
                    focusGui,
                    out screenDistanceToRadiusCircle,
                    out projectedRadius))
            {
                return false;
            }

            // Distance to a filled disc is zero anywhere inside it. Example: focus 30 px from the
            // center, projected radius 25 px, gives 5 px; with a 10 px threshold, normalized
            // distance is 0.5.
            float screenDistanceToFilledDisc = Mathf.Max(0f, screenDistanceToRadiusCircle - projectedRadius);
            if (screenDistanceToFilledDisc > threshold)
                return false;

            // Viewport z is depth along the camera's view direction. The disc case takes it from
            // the center and does not reject points behind the camera.
            Vector3 viewportPoint = camera.WorldToViewportPoint(item.overlayWorldPos);
            normalizedDistance = screenDistanceToFilledDisc / threshold;
            depth = viewportPoint.z;
            return true;
        }

        if (item.pathPoints != null && item.pathPoints.Count >= 2)
        {
            float bestScreenDistance;
            Vector3 closestWorldPoint;
            if (!TryGetScreenDistanceToPath2D(
                    camera,
                    textureRect,
                    item.pathPoints,
                    focusGui,
                    out bestScreenDistance,
                    out closestWorldPoint))
            {
                return false;
            }

            // Subtracting the line's projected half width measures from the drawn edge of a thick
            // line, not from its centerline.
            float projectedLineHalfWidth = DeathVizTooltipGeometry.GetProjectedLineHalfWidthGui(
                camera,
                textureRect,
                item.sourceLine,
                closestWorldPoint);

            float effectiveScreenDistance = Mathf.Max(0f, bestScreenDistance - projectedLineHalfWidth);
            if (effectiveScreenDistance > threshold)
                return false;

            Vector3 viewportPoint = camera.WorldToViewportPoint(closestWorldPoint);
            // A closest point on or behind the camera plane is rejected, even when its GUI
            // distance passes.
            if (viewportPoint.z <= 0f)
                return false;
            normalizedDistance = effectiveScreenDistance / threshold;
            depth = viewportPoint.z;
            occlusionPoint = closestWorldPoint;
            return true;
        }

        float screenDistance;
        float screenDepth;
        if (item.sourceObject != null &&
            DeathVizTooltipGeometry.TryGetGuiDistanceToRendererBounds(
                camera,
                textureRect,
                item.sourceObject,
                focusGui,
                out screenDistance,
                out screenDepth))
        {
            // Bounds distance uses the same padding threshold. The occlusion point stays at
            // overlayWorldPos.
            if (screenDistance > threshold)
                return false;
            normalizedDistance = screenDistance / threshold;
            depth = screenDepth;
            return true;
        }

        Vector2 tooltipGuiPoint;
        if (!TryProjectOverlayPointToGui(camera, textureRect, item.overlayWorldPos, out tooltipGuiPoint))
            return false;
        float screenDistanceToPoint = Vector2.Distance(focusGui, tooltipGuiPoint);
        // The last fallback hits within the item's own pixel radius when it is positive, and the
        // style's marker radius otherwise.
        float hitRadius = item.radiusPixels > 0f ? item.radiusPixels : DeathViz3DStyle.HoverTooltipMarkerRadiusPx;
        if (screenDistanceToPoint > hitRadius)
            return false;

        Vector3 viewport = camera.WorldToViewportPoint(item.overlayWorldPos);
        // Max(1, ...) keeps the division finite. Example: 6 px from the point with a 12 px radius
        // gives 0.5.
        normalizedDistance = screenDistanceToPoint / Mathf.Max(1f, hitRadius);
        depth = viewport.z;
        return true;
    }

    /// <summary>
    /// Projects a world-space horizontal circle to GUI space. It returns the focus distance to the
    /// projected center and an on-screen radius. Unclipped projection lets circles partly
    /// off-screen still be measured.
    /// </summary>
    private bool TryGetScreenDistanceToFilledRadius2D(
        Camera camera,
        Rect textureRect,
        Vector3 center,
        float worldRadius,
        Vector2 mouseGui,
        out float distance,
        out float projectedRadius)
    {
        distance = float.MaxValue;
        projectedRadius = 0f;

        if (camera == null || worldRadius <= 0f)
            return false;

        Vector2 projectedCenter;
        if (!DeathVizTooltipGeometry.TryProjectWorldPointToGuiUnclipped(camera, textureRect, center, out projectedCenter))
            return false;

        Vector2 projectedEdgeX;
        if (!DeathVizTooltipGeometry.TryProjectWorldPointToGuiUnclipped(
                camera,
                textureRect,
                center + Vector3.right * worldRadius,
                out projectedEdgeX))
        {
            return false;
        }

        Vector2 projectedEdgeZ;
        if (!DeathVizTooltipGeometry.TryProjectWorldPointToGuiUnclipped(
                camera,
                textureRect,
                center + Vector3.forward * worldRadius,
                out projectedEdgeZ))
        {
            return false;
        }

        // The radius is measured along world X and world Z, and the larger is kept. Under a tilted
        // or perspective view the two can differ, and taking the larger errs toward a bigger hit
        // area.
        projectedRadius = Mathf.Max(
            Vector2.Distance(projectedCenter, projectedEdgeX),
            Vector2.Distance(projectedCenter, projectedEdgeZ));

        distance = Vector2.Distance(mouseGui, projectedCenter);
        // Returns false when the projected radius collapses to zero, for example when both edge
        // points project onto the center.
        return projectedRadius > 0f;
    }

    /// <summary>
    /// Decides whether an item can be hovered right now. The checks run in order: text, label layer
    /// toggle, layer root, source object, source line, then the projectile hit filter.
    /// </summary>
    private bool IsHoverTooltip2DVisible(HoverTooltip2DItem item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.text))
            return false;

        if (!IsLabelLayerVisible(item.layerKey))
            return false;

        GameObject layerRoot;
        // A layer with no entry in layerRoots, or a null root, does not hide the item. Only an
        // existing but inactive root does.
        if (layerRoots.TryGetValue(item.layerKey, out layerRoot) &&
            layerRoot != null &&
            !layerRoot.activeInHierarchy)
        {
            return false;
        }

        if (item.sourceObject != null && !item.sourceObject.activeInHierarchy)
            return false;

        if (item.sourceLine != null)
        {
            if (!item.sourceLine.enabled)
                return false;

            if (item.sourceLine.gameObject != null && !item.sourceLine.gameObject.activeInHierarchy)
                return false;

            // A line with no positions has nothing to hover, even when it is enabled and active.
            if (item.sourceLine.positionCount <= 0)
                return false;
        }

        if (item.projectileTrack != null)
        {
            // Spawn items use the spawn rule of the projectile filter and all other projectile
            // items use the general rule. Either result is final, since no check follows.
            if (item.layerKey == "ProjectileSpawn")
            {
                return DeathVizProjectileFilter.ShouldShowSpawn(
                    telemetry,
                    item.projectileId,
                    item.projectileTrack,
                    layerControls.HitFilter);
            }

            return DeathVizProjectileFilter.ShouldShow(
                telemetry,
                item.projectileId,
                item.projectileTrack,
                layerControls.HitFilter);
        }

        return true;
    }

    private bool TryProjectOverlayPointToGui(Camera camera, Rect textureRect, Vector3 overlayWorldPos, out Vector2 guiPoint)
    {
        return DeathVizTooltipGeometry.TryProjectWorldPointToGui(camera, textureRect, overlayWorldPos, out guiPoint);
    }

    /// <summary>
    /// Reports whether scene geometry blocks the line from the camera to a world point. It always
    /// returns false when the overlay depth test toggle is off.
    /// </summary>
    private bool Is2DOverlayPointOccluded(Camera camera, Vector3 worldPos)
    {
        if (!layerControls.OverlayDepthTest)
            return false;

        if (camera == null)
            return false;

        Vector3 origin = camera.transform.position;
        Vector3 toTarget = worldPos - origin;
        float distance = toTarget.magnitude;
        // Points within 0.05 units of the camera are treated as visible, which also avoids
        // normalizing a near-zero vector.
        if (distance <= 0.05f)
            return false;

        Vector3 direction = toTarget / distance;
        // Starts from all layers and clears the overlay layer bit, so the visualization's own
        // geometry never hides its hover targets.
        int mask = ~0;
        mask &= ~(1 << DeathVizEnvironmentFilter.DeathVizOverlayLayer);
        int uiLayer = LayerMask.NameToLayer("UI");
        if (uiLayer >= 0)
            mask &= ~(1 << uiLayer);

        RaycastHit hit;
        // The ray stops 0.08 units short of the target, so the surface the point sits on does not
        // count. Trigger colliders are ignored.
        return Physics.Raycast(origin, direction, out hit, Mathf.Max(0f, distance - 0.08f), mask, QueryTriggerInteraction.Ignore);
    }

    private bool TryGetScreenDistanceToPath2D(
        Camera camera,
        Rect textureRect,
        List<Vector3> points,
        Vector2 mouseGui,
        out float bestDistance,
        out Vector3 closestWorldPoint)
    {
        return DeathVizTooltipGeometry.TryGetGuiDistanceToWorldPath(
            camera,
            textureRect,
            points,
            mouseGui,
            out bestDistance,
            out closestWorldPoint);
    }

    private List<Vector3> GetLinePoints2D(LineRenderer line)
    {
        return DeathVizTooltipGeometry.GetLinePoints(line);
    }

    private List<Vector3> BuildCircleTooltipPoints2D(Vector3 center, float radius)
    {
        return DeathVizTooltipGeometry.BuildHorizontalCirclePoints(center, radius);
    }

    /// <summary>
    /// True when the point is inside any rect from BuildLabelBlockedRects. Those rects are rebuilt
    /// on every call.
    /// </summary>
    private bool IsMouseOverBlockedTooltipArea2D(Vector2 mouseGui)
    {
        return DeathVizTooltipGeometry.IsGuiPointInsideAnyRect(mouseGui, BuildLabelBlockedRects());
    }

    private bool ShouldDrawLabelForDensity(string layerKey, string text)
    {
        return DeathVizLabelPolicy.ShouldDrawForDensity(
            layerControls.LabelDensity,
            layerKey,
            text);
    }

    private bool IsImportantLabel(string layerKey, string text)
    {
        return DeathVizLabelPolicy.IsImportant(layerKey, text);
    }

    private string StripRichText(string text)
    {
        return DeathVizLabelPolicy.StripRichText(text);
    }

    /// <summary>
    /// Decides whether a label passes the hit filter. Labels with no projectile track always pass.
    /// Unlike hover visibility, a spawn label also needs a ready timeline and a spawn that is
    /// visible at the current cursor time.
    /// </summary>
    private bool ShouldDrawLabelForHitFilter(LayeredLabel label)
    {
        if (label == null || label.projectileTrack == null)
            return true;

        if (label.layerKey == "ProjectileSpawn")
        {
            return timeline != null
                   && timeline.IsReady
                   && DeathVizProjectileReplayResolver.IsProjectileSpawnVisibleAtTime(label.projectileTrack, timeline.CursorTime)
                   && DeathVizProjectileFilter.ShouldShowSpawn(
                       telemetry,
                       label.projectileId,
                       label.projectileTrack,
                       layerControls.HitFilter);
        }

        return DeathVizProjectileFilter.ShouldShow(
            telemetry,
            label.projectileId,
            label.projectileTrack,
            layerControls.HitFilter);
    }

    /// <summary>
    /// Only normalizes the kind. DrawHitCategories already passes a normalized kind, so
    /// normalization runs twice there.
    /// </summary>
    private string GetRenderedHitKind2D(string hitKind)
    {
        return NormalizeHitKind(hitKind);
    }

    /// <summary>
    /// Draws every damage_taken event that passes the render and hit-filter policies. Each gets
    /// specialized geometry or a generic hover-registered marker, and then a label. Nothing happens
    /// when telemetry has no event list.
    /// </summary>
    private void DrawHitCategories()
    {
        if (telemetry.events == null)
            return;

        for (int i = 0; i < telemetry.events.Count; i++)
        {
            TelemetryEvent e = telemetry.events[i];
            if (e == null || e.type != "damage_taken")
                continue;

            if (!DeathVizHitPolicy.ShouldRenderDamageEvent(telemetry, e, i))
                continue;

            if (!DeathVizHitPolicy.ShouldShowDamageEventForHitFilter(
                    telemetry,
                    e,
                    layerControls.HitFilter))
            {
                continue;
            }

            // Three forms of the kind are used. The raw kind drives layer, color, scale and label
            // text. The normalized kind drives suppression and label placement. The rendered kind
            // picks the specialized geometry.
            string rawHitKind = ResolveHitKindForEvent(e);
            string normalizedHitKind = NormalizeHitKind(rawHitKind);
            string renderedHitKind = GetRenderedHitKind2D(normalizedHitKind);
            if (DeathVizHitPolicy.ShouldSuppressStandaloneImpactGeometry(e, normalizedHitKind))
                continue;
            string layerKey = GetLayerForHitKind(rawHitKind);

            Color color = GetHitColor(e, rawHitKind);
            float markerScale = GetHitMarkerScale(rawHitKind, e.is_killing_blow);
            string labelText = DeathVizLabelFormatter.FormatHitLabel(
                e,
                rawHitKind,
                registryService,
                registryMatch);

            // The marker uses the victim position when it is valid, and the death's player
            // position otherwise.
            Vector3 markerPos = HasValidVec3(e.victim_pos)
                ? VizUtil.Vec3(e.victim_pos)
                : VizUtil.Vec3(telemetry.death.player_pos);

            // The marker and everything placed from it use the projected position, not the raw
            // world position.
            Vector3 projectedMarkerPos = Project(markerPos);

            Texture2D attackerIcon = DeathVizRuntimeEnemyIconResolver.ResolveFromEvent(e);

            // Returns false for kinds with no specialized drawer, which sends the event to the
            // generic marker below.
            bool drewSpecializedGeometry = DrawSpecializedHitGeometry2D(
                e,
                renderedHitKind,
                layerKey,
                projectedMarkerPos,
                color,
                i,
                labelText,
                attackerIcon);

            if (!drewSpecializedGeometry)
            {
                // The event index in the name keeps marker names unique per event.
                GameObject hitMarker = CreateHitMarker2D(
                    GetLayerRoot(layerKey),
                    string.Format("Hit_{0}", i),
                    projectedMarkerPos,
                    markerScale,
                    color,
                    rawHitKind);

                if (hitMarker != null)
                {
                    // Registers the generic marker with its label text and attacker icon, so
                    // FindHoveredTooltip2D can select it.
                    RegisterHoverTooltip2D(
                        layerKey,
                        labelText,
                        projectedMarkerPos,
                        color,
                        hitMarker,
                        null,
                        null,
                        null,
                        0f,
                        null,
                        0f,
                        attackerIcon,
                        0f);
                }
            }

            // Area hits anchor their label at the area center. All other kinds use the marker
            // position. The label is then offset 0.75 world units along forward.
            Vector3 labelBasePos = normalizedHitKind == "aoe_blast"
                ? GetAoeBlastCenter2D(e, projectedMarkerPos)
                : normalizedHitKind == "persistent_area"
                    ? GetPersistentAreaCenter2D(e, projectedMarkerPos)
                    : projectedMarkerPos;

            AddLabel(
                layerKey,
                labelText,
                labelBasePos + Vector3.forward * 0.75f,
                color);
        }
    }

    /// <summary>
    /// Disc radius is half the 2D visual scale of the marker, never below 0.01. Example: a visual
    /// scale of 0.6 gives 0.3.
    /// </summary>
    private float GetDotDiscRadius2D(string objectName, float markerScale)
    {
        float visualScale = DeathVizVisualConfig.Apply2DMarkerScale(objectName, markerScale);
        return Mathf.Max(0.01f, visualScale * 0.5f);
    }

    private bool DrawSpecializedHitGeometry2D(
        TelemetryEvent e,
        string normalizedHitKind,
        string layerKey,
        Vector3 markerPos,
        Color color,
        int index,
        string formattedHitLabel,
        Texture2D attackerIcon)
    {
        // Beam-or-cone and hitscan share one drawer. Kinds not listed fall to default and return
        // false.
        switch (normalizedHitKind)
        {
            case "beam_or_cone":
            case "hitscan":
                return DrawBeamOrConeHitGeometry2D(e, layerKey, markerPos, color, index, formattedHitLabel, attackerIcon);

            case "aoe_ground":
                return DrawGroundHitGeometry2D(e, layerKey, markerPos, color, index, formattedHitLabel, attackerIcon);

            case "persistent_area":
                return DrawPersistentAreaHitGeometry2D(e, layerKey, markerPos, color, index, formattedHitLabel, attackerIcon);

            case "aoe_blast":
                return DrawAoeBlastHitGeometry2D(e, layerKey, markerPos, color, index, formattedHitLabel, attackerIcon);

            case "dot":
                return DrawDotHitGeometry2D(e, layerKey, markerPos, color, index, formattedHitLabel, attackerIcon);

            case "environment":
                return DrawEnvironmentalHitGeometry2D(e, layerKey, markerPos, color, index, formattedHitLabel, attackerIcon);

            case "unknown":
                return DrawUnknownHitGeometry2D(e, layerKey, markerPos, color, index, formattedHitLabel, attackerIcon);

            default:
                return false;
        }
    }
}
