/*
 * Draws the death-analysis overlay each IMGUI pass: an optional death summary panel, the replay
 * timeline, world-anchored labels that are projected to screen, and a hover tooltip picked by a
 * reticle at the screen centre rather than the mouse. Labels and hover targets are registered
 * elsewhere through AddLabel, AddProjectileLabel and RegisterHoverTooltip. OnGUI then filters them
 * by layer visibility, density and hit filter, lays the survivors out with ScreenLabelLayout and
 * draws them. Screen labels are TextMeshPro objects on a lazily created overlay canvas, and their
 * entries are reused across frames by index. Hover candidates from the static list and from the
 * replay are scored together, so only one tooltip wins.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public partial class TelemetryGeometryRenderer
{
    /// <summary>
    /// Runs once per GUI event. The TMP labels and the tooltip pieces are hidden before any early
    /// return, so they only reappear if this pass draws them again. With a null camera, only the
    /// panel and the timeline are drawn.
    /// </summary>
    public void OnGUI(Camera camera, bool showDeathAnalysisPanel)
    {
        if (showDeathAnalysisPanel)
            DrawDeathSummaryPanel();

        replayTimeline.OnGUI();

        HideTmpScreenLabels();
        HideTmpHoverTooltipBackground();
        HideTmpHoverTooltipLabel();

        if (camera == null)
            return;

        if (layerControls.ShouldShowAnyTags)
        {
            // A fresh style is built on each pass. Its font size is reused by DrawScreenLabelTmp
            // and by the label rect sizing inside TryAdd3DScreenLabel.
            GUIStyle style = UIAssets.CreateGeometryLabelStyle();
            style.fontSize = DeathViz3DStyle.WorldLabelFontSize;
            style.normal.textColor = Color.white;
            style.richText = true;
            style.clipping = TextClipping.Clip;
            style.wordWrap = false;

            List<ScreenLabelLayout.Item> labelItems = new List<ScreenLabelLayout.Item>();
            // This counter is passed by ref to every TryAdd3DScreenLabel call, static and replay
            // alike, so it runs across both loops.
            int stableLabelIndex = 0;

            foreach (LayeredLabel label in labels)
            {
                if (label == null || !IsLayerVisibleForScreenLabel(label.layerKey))
                    continue;

                if (!ShouldDrawLabelForDensity(label.layerKey, label.text))
                    continue;

                if (!ShouldDrawLabelForHitFilter(label))
                    continue;

                TryAdd3DScreenLabel(labelItems, camera, label.layerKey, label.text, label.worldPos, label.color, style, label.stableSlotIndex, ref stableLabelIndex);
            }

            // Replay-driven labels are only added when full context paths are off. Otherwise the
            // full paths already carry their own labels in the static list.
            if (!layerControls.ShowFullContextPaths)
            {
                List<DeathVizReplayHoverTarget> activeAttackLabels = new List<DeathVizReplayHoverTarget>();
                CollectActiveAttackReplay3DLabels(activeAttackLabels, registryService);
                CollectActiveReplay3DPathLabels(activeAttackLabels);

                for (int i = 0; i < activeAttackLabels.Count; i++)
                {
                    DeathVizReplayHoverTarget target = activeAttackLabels[i];

                    if (target == null || !IsLayerVisibleForScreenLabel(target.layerKey))
                        continue;

                    if (!ShouldDrawLabelForDensity(target.layerKey, target.text))
                        continue;

                    // Replay labels get slot indices from labels.Count + 10000 upward, so they
                    // can't collide with static labels, whose slots equal their list positions.
                    // For example, with 40 static labels the third replay label uses slot 10042.
                    TryAdd3DScreenLabel(labelItems, camera, target.layerKey, target.text, target.worldPos, target.color, style, labels.Count + 10000 + i, ref stableLabelIndex);
                }
            }

            if (labelItems.Count > 0)
            {
                // The whole screen is the bounding area, and the rects from BuildLabelBlockedRects
                // (the same ones that block hovering) are the areas to keep clear, with a spacing
                // of 4.
                ScreenLabelLayout.ResolveStableSlots(
                    labelItems,
                    new Rect(0, 0, Screen.width, Screen.height),
                    BuildLabelBlockedRects(),
                    4f);

                // The list position is used as the TMP entry index, so entries are reused by
                // position from frame to frame.
                for (int labelIndex = 0; labelIndex < labelItems.Count; labelIndex++)
                    DrawScreenLabelTmp(labelIndex, labelItems[labelIndex], style);
            }
        }

        DrawCenterHoverReticle();
        DrawHoverTooltip(camera);
    }


    /// <summary>
    /// Lets a caller show only the summary panel, without labels, timeline or tooltip.
    /// </summary>
    public void DrawDeathAnalysisOnly()
    {
        DrawDeathSummaryPanel();
    }

    /// <summary>
    /// Anchors a fixed-width panel to the bottom-left corner with a 20px margin. Rows are laid out
    /// at fixed offsets below a 31px header strip.
    /// </summary>
    void DrawDeathSummaryPanel()
    {
        if (deathSummary.IsEmpty)
            return;

        bool showImpactDistance = !string.IsNullOrWhiteSpace(deathSummary.impactDistance);

        float panelWidth = DeathViz3DStyle.DeathAnalysisPanelWidth;
        // Dropping the impact-distance row removes 22px, which matches the 22px gap between 137
        // and 159 in the divider offset below. That way the last divider and the enemy-count row
        // move up together.
        float panelHeight = DeathViz3DStyle.DeathAnalysisPanelHeight - (showImpactDistance ? 0f : 22f);
        float margin = 20f;
        float contentPadding = 15f;

        float x = margin;
        // For example, with a 1080px-high screen and a 200px panel, y is 1080 - 200 - 20 = 860.
        // Mathf.Max keeps the panel top at least 20px from the top edge when the screen is shorter
        // than the panel.
        float y = Mathf.Max(margin, Screen.height - panelHeight - margin);
        Rect panelRect = new Rect(x, y, panelWidth, panelHeight);

        DeathVizScreenUI.Panel(panelRect, "DEATH ANALYSIS", 15);

        float contentX = x + contentPadding;
        float contentY = y + 31f;
        float contentWidth = panelWidth - (contentPadding * 2f);
        Color thinDividerColor = new Color(1f, 1f, 1f, 0.32f);

        DeathVizScreenUI.Label(new Rect(contentX, contentY, contentWidth, 20f), deathSummary.attackType, 14, null, TextAlignmentOptions.Left);
        DeathVizScreenUI.Label(new Rect(contentX, contentY + 22f, contentWidth, 20f), deathSummary.killer, 14, null, TextAlignmentOptions.Left);
        DeathVizScreenUI.FilledRect(new Rect(contentX, contentY + 47f, contentWidth, 1f), thinDividerColor);

        DeathVizScreenUI.Label(new Rect(contentX, contentY + 55f, contentWidth, 20f), deathSummary.inflictor, 14, null, TextAlignmentOptions.Left);
        DeathVizScreenUI.Label(new Rect(contentX, contentY + 77f, contentWidth, 20f), deathSummary.likelyAttack, 14, null, TextAlignmentOptions.Left);
        DeathVizScreenUI.FilledRect(new Rect(contentX, contentY + 103f, contentWidth, 1f), thinDividerColor);

        DeathVizScreenUI.Label(new Rect(contentX, contentY + 111f, contentWidth, 20f), deathSummary.distance, 14, null, TextAlignmentOptions.Left);

        float dividerAfterDistanceY = contentY + (showImpactDistance ? 159f : 137f);
        if (showImpactDistance)
            DeathVizScreenUI.Label(new Rect(contentX, contentY + 133f, contentWidth, 20f), deathSummary.impactDistance, 14, null, TextAlignmentOptions.Left);

        DeathVizScreenUI.FilledRect(new Rect(contentX, dividerAfterDistanceY, contentWidth, 1f), thinDividerColor);

        DeathVizScreenUI.Label(new Rect(contentX, dividerAfterDistanceY + 8f, contentWidth, 20f), deathSummary.enemyCounts, 14, null, TextAlignmentOptions.Left);
    }

    void AddLabel(string layerKey, string text, Vector3 worldPos, Color color)
    {
        // The slot index is the label's own position in the list, taken before the Add, so the
        // first label gets 0.
        int stableSlotIndex = labels.Count;
        labels.Add(new LayeredLabel(layerKey, text, worldPos, color, null, null, stableSlotIndex));
    }

    /// <summary>
    /// Same as AddLabel, but it also keeps the projectile id and track, which
    /// ShouldDrawLabelForHitFilter later uses to apply the hit filter and the spawn timing.
    /// </summary>
    void AddProjectileLabel(string layerKey, string text, Vector3 worldPos, Color color, string projectileId, ProjectileTrack track)
    {
        int stableSlotIndex = labels.Count;
        labels.Add(new LayeredLabel(layerKey, text, worldPos, color, projectileId, track, stableSlotIndex));
    }

    /// <summary>
    /// The tooltip focus is always the screen centre in screen coordinates, where y runs up from
    /// the bottom. It matches the reticle, so hovering follows the camera's aim rather than the
    /// cursor.
    /// </summary>
    Vector2 GetTooltipFocusScreenPoint()
    {
        return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
    }

    /// <summary>
    /// Converts from screen space (origin bottom-left) to IMGUI space (origin top-left) by flipping
    /// y. For example, screen y 100 on a 1080px screen becomes GUI y 980.
    /// </summary>
    Vector2 ScreenToGuiPoint(Vector2 screenPoint)
    {
        return new Vector2(screenPoint.x, Screen.height - screenPoint.y);
    }

    /// <summary>
    /// Draws two centred squares, outer then inner, so the inner colour sits on top of the outer
    /// one.
    /// </summary>
    void DrawCenterHoverReticle()
    {
        Vector2 center = ScreenToGuiPoint(GetTooltipFocusScreenPoint());
        float outerSize = DeathViz3DStyle.HoverTooltipReticleOuterSize;
        float innerSize = DeathViz3DStyle.HoverTooltipReticleInnerSize;

        Rect outerRect = new Rect(center.x - (outerSize * 0.5f), center.y - (outerSize * 0.5f), outerSize, outerSize);
        Rect innerRect = new Rect(center.x - (innerSize * 0.5f), center.y - (innerSize * 0.5f), innerSize, innerSize);

        Color previousColor = GUI.color;
        GUI.color = DeathViz3DStyle.HoverTooltipReticleOuterColor;
        GUI.DrawTexture(outerRect, Texture2D.whiteTexture);
        GUI.color = DeathViz3DStyle.HoverTooltipReticleInnerColor;
        GUI.DrawTexture(innerRect, Texture2D.whiteTexture);
        // GUI.color is restored so that later IMGUI draws in this pass are not tinted by the
        // reticle colour.
        GUI.color = previousColor;
    }

    /// <summary>
    /// Zero radii and null geometry act as "not provided". TryMeasure3DHoverTarget then falls back
    /// to the next measuring method, and finally to a plain point test with the default marker
    /// radius.
    /// </summary>
    void RegisterHoverTooltip(
        string layerKey,
        string text,
        Vector3 worldPos,
        Color color,
        GameObject sourceObject = null,
        string projectileId = null,
        ProjectileTrack projectileTrack = null,
        float radiusPixels = 0f,
        LineRenderer sourceLine = null,
        List<Vector3> pathPoints = null,
        float pathRadiusPixels = 0f,
        Texture2D icon = null,
        float worldRadius = 0f)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        hoverTooltips.Add(new HoverTooltipItem(layerKey, text, worldPos, color, sourceObject, projectileId, projectileTrack, radiusPixels, sourceLine, pathPoints, pathRadiusPixels, icon, worldRadius));
    }

    /// <summary>
    /// Sizes the tooltip to its text, plus an optional 52px icon with a 10px gap. It places the
    /// tooltip at an offset from the reticle and flips it to the other side when it would cross the
    /// right or bottom 8px margin.
    /// </summary>
    void DrawHoverTooltip(Camera camera)
    {
        HoverTooltipItem hovered = FindHoveredTooltip(camera);
        if (hovered == null)
            return;

        string tooltipText = hovered.text;

        if (string.IsNullOrWhiteSpace(tooltipText))
            return;

        Vector2 focusScreen = ScreenToGuiPoint(GetTooltipFocusScreenPoint());

        GUIStyle tooltipStyle = UIAssets.CreateGeometryLabelStyle();
        tooltipStyle.fontSize = DeathViz3DStyle.HoverTooltipFontSize;
        tooltipStyle.richText = true;
        tooltipStyle.wordWrap = true;
        tooltipStyle.normal.textColor = DeathViz3DStyle.HoverTooltipTextColor;

        GUIContent content = new GUIContent(tooltipText);
        bool showIcon = hovered.icon != null;
        float padding = DeathViz3DStyle.HoverTooltipPadding;
        float iconSize = showIcon ? 52f : 0f;
        float iconGap = showIcon ? 10f : 0f;
        float iconBlockWidth = iconSize + iconGap;
        float contentWidth = tooltipStyle.CalcSize(content).x;
        // The width clamp's upper bound grows by the icon block, so adding an icon never narrows
        // the text area below the normal maximum.
        float width = Mathf.Clamp(contentWidth + iconBlockWidth + (padding * 2f), DeathViz3DStyle.HoverTooltipMinWidth, DeathViz3DStyle.HoverTooltipMaxWidth + iconBlockWidth);
        // The text area is at least 40px wide. The text height is measured at that wrapped width,
        // so long text grows the panel downward rather than sideways.
        float textAvailableWidth = Mathf.Max(40f, width - iconBlockWidth - (padding * 2f));
        float textHeight = tooltipStyle.CalcHeight(content, textAvailableWidth);
        float contentHeight = showIcon ? Mathf.Max(textHeight, iconSize) : textHeight;
        float height = contentHeight + (padding * 2f);

        float panelX = focusScreen.x + DeathViz3DStyle.HoverTooltipOffsetX;
        float panelY = focusScreen.y + DeathViz3DStyle.HoverTooltipOffsetY;

        // For example, with the focus at x 1800 on a 1920px screen and a 200px-wide panel, 1800 +
        // offset + 200 exceeds 1912. The panel then goes to 1800 - 200 - offset, left of the
        // reticle.
        if (panelX + width > Screen.width - 8f)
            panelX = focusScreen.x - width - DeathViz3DStyle.HoverTooltipOffsetX;

        if (panelY + height > Screen.height - 8f)
            panelY = focusScreen.y - height - DeathViz3DStyle.HoverTooltipOffsetY;

        // After any flip, a final clamp keeps the panel within 8px of every screen edge.
        panelX = Mathf.Clamp(panelX, 8f, Screen.width - width - 8f);
        panelY = Mathf.Clamp(panelY, 8f, Screen.height - height - 8f);

        Rect panelRect = new Rect(panelX, panelY, width, height);
        Rect iconRect = new Rect(panelRect.x + padding, panelRect.y + padding, iconSize, iconSize);
        Rect labelRect = new Rect(panelRect.x + padding + iconBlockWidth, panelRect.y + padding, textAvailableWidth, height - (padding * 2f));

        DrawTmpHoverTooltipBackground(panelRect);

        if (showIcon)
            GUI.DrawTexture(iconRect, hovered.icon, ScaleMode.ScaleToFit, true);

        DrawTmpHoverTooltipLabel(labelRect, tooltipText, Color.white, tooltipStyle.fontSize, true);
    }
    /// <summary>
    /// Returns null if the camera is missing or the reticle sits over a blocked UI rect. Otherwise
    /// it keeps the best-scoring visible, unoccluded registered tooltip, and then lets replay
    /// targets compete against that same best score.
    /// </summary>
    HoverTooltipItem FindHoveredTooltip(Camera camera)
    {
        if (camera == null)
            return null;

        // The blocked-area test needs the GUI-space point, but the measuring code compares against
        // WorldToScreenPoint output, so it gets the screen-space point.
        Vector2 focusScreen = GetTooltipFocusScreenPoint();
        Vector2 focusGui = ScreenToGuiPoint(focusScreen);

        if (IsMouseOverBlockedTooltipArea(focusGui))
            return null;

        HoverTooltipItem bestItem = null;
        DeathVizHoverScore bestScore = default;
        bool hasBestScore = false;

        for (int i = 0; i < hoverTooltips.Count; i++)
        {
            HoverTooltipItem item = hoverTooltips[i];
            if (!IsHoverTooltipVisible(item))
                continue;

            float normalizedDistance;
            float depth;
            Vector3 occlusionPoint;
            if (!TryMeasure3DHoverTarget(
                    camera,
                    focusScreen,
                    item.worldPos,
                    item.sourceObject,
                    item.sourceLine,
                    item.pathPoints,
                    item.radiusPixels,
                    item.worldRadius,
                    out normalizedDistance,
                    out depth,
                    out occlusionPoint)) continue;

            if (IsWorldLabelOccluded(camera, occlusionPoint)) continue;

            DeathVizHoverScore score = DeathVizLabelPolicy.BuildHoverScore(item.layerKey, item.text, normalizedDistance, depth);
            if (DeathVizLabelPolicy.IsBetterHoverCandidate(score, bestScore, hasBestScore))
            {
                bestItem = item;
                bestScore = score;
                hasBestScore = true;
            }
        }

        // The best score is passed by ref, so a replay target only replaces the static winner when
        // it scores better under IsBetterHoverCandidate.
        HoverTooltipItem hoveredReplayItem = FindHoveredReplayTooltip(camera, focusScreen, ref bestScore, ref hasBestScore);
        if (hoveredReplayItem != null)
            bestItem = hoveredReplayItem;

        return bestItem;
    }

    /// <summary>
    /// Rebuilds the shared replayHoverTargets list from the three replay collectors on every call.
    /// It then applies visibility checks much like IsHoverTooltipVisible, but without the
    /// layer-root check or the separate spawn rule.
    /// </summary>
    HoverTooltipItem FindHoveredReplayTooltip(Camera camera, Vector2 focusScreen, ref DeathVizHoverScore bestScore, ref bool hasBestScore)
    {
        if (camera == null || replayTimeline == null)
            return null;

        replayHoverTargets.Clear();
        CollectActiveReplay3DHoverTargets(replayHoverTargets);
        CollectAttackReplay3DHoverTargets(replayHoverTargets, registryService);
        CollectEnemyReplayHoverTargets(replayHoverTargets);

        if (replayHoverTargets.Count == 0)
            return null;

        HoverTooltipItem bestItem = null;

        for (int i = 0; i < replayHoverTargets.Count; i++)
        {
            DeathVizReplayHoverTarget target = replayHoverTargets[i];
            if (target == null || string.IsNullOrWhiteSpace(target.text))
                continue;

            if (!layerControls.IsVisible(target.layerKey))
                continue;

            if (target.sourceObject != null && !target.sourceObject.activeInHierarchy)
                continue;

            if (target.sourceLine != null)
            {
                if (!target.sourceLine.enabled)
                    continue;

                if (target.sourceLine.gameObject != null && !target.sourceLine.gameObject.activeInHierarchy)
                    continue;
            }

            if (target.projectileTrack != null)
            {
                bool visibleProjectile = DeathVizProjectileFilter.ShouldShow(
                    telemetry,
                    target.projectileId,
                    target.projectileTrack,
                    layerControls.HitFilter);

                if (!visibleProjectile)
                    continue;
            }

            float normalizedDistance;
            float depth;
            Vector3 occlusionPoint;
            if (!TryMeasure3DHoverTarget(
                    camera,
                    focusScreen,
                    target.worldPos,
                    target.sourceObject,
                    target.sourceLine,
                    target.pathPoints,
                    target.radiusPixels,
                    target.worldRadius,
                    out normalizedDistance,
                    out depth,
                    out occlusionPoint)) continue;

            if (IsWorldLabelOccluded(camera, occlusionPoint)) continue;

            DeathVizHoverScore score = DeathVizLabelPolicy.BuildHoverScore(target.layerKey, target.text, normalizedDistance, depth);
            if (!DeathVizLabelPolicy.IsBetterHoverCandidate(score, bestScore, hasBestScore))
                continue;

            bestScore = score;
            hasBestScore = true;
            // A new tooltip item is built only when a target improves on the best score, and it
            // copies the target's fields.
            bestItem = new HoverTooltipItem(target.layerKey, target.text, target.worldPos, target.color, target.sourceObject, target.projectileId, target.projectileTrack, target.radiusPixels, target.sourceLine, target.pathPoints, target.pathRadiusPixels, target.icon, target.worldRadius);
        }

        return bestItem;
    }

    /// <summary>
    /// Measures how close the focus point is to a target. The first applicable method is used, in
    /// this order: a path of two or more points, a world radius, renderer bounds of the source
    /// object, then the projected point. On success, normalizedDistance runs from 0 (on the target)
    /// to 1 (at the limit), and depth is the camera-space z used to break ties. On failure, the
    /// defaults below are left unused.
    /// </summary>
    bool TryMeasure3DHoverTarget(
        Camera camera,
        Vector2 focusScreen,
        Vector3 worldPos,
        GameObject sourceObject,
        LineRenderer sourceLine,
        List<Vector3> pathPoints,
        float radiusPixels,
        float worldRadius,
        out float normalizedDistance,
        out float depth,
        out Vector3 occlusionPoint)
    {
        normalizedDistance = 1f;
        depth = float.MaxValue;
        occlusionPoint = worldPos;

        float maxDistance = DeathViz3DStyle.HoverTooltipGeometryPaddingPx;
        float bestDistance;
        float bestDepth;

        if (pathPoints != null && pathPoints.Count >= 2)
        {
            if (!TryGetScreenDistanceToPath(camera, pathPoints, focusScreen, out bestDistance, out Vector3 bestPoint))
                return false;

            // The line's on-screen half width is subtracted, so the reticle anywhere on the drawn
            // thickness counts as distance 0. For example, 14px from the centre line with a 6px
            // half width gives 8px.
            float visibleHalfWidth = DeathVizTooltipGeometry.GetProjectedLineHalfWidthScreen(camera, sourceLine, bestPoint);
            float effectiveDistance = Mathf.Max(0f, bestDistance - visibleHalfWidth);
            if (effectiveDistance > maxDistance)
                return false;

            Vector3 projected = camera.WorldToScreenPoint(bestPoint);
            if (projected.z <= 0f)
                return false;

            normalizedDistance = effectiveDistance / maxDistance;
            depth = projected.z;
            occlusionPoint = bestPoint;
            return true;
        }

        if (worldRadius > 0f)
        {
            if (!TryGetScreenDistanceToWorldRadius(camera, worldPos, worldRadius, focusScreen, out bestDistance, out bestDepth))
                return false;

            // The second out value of TryGetScreenDistanceToWorldRadius is the projected radius,
            // not a depth. Subtracting it makes any point inside the circle count as distance 0.
            float effectiveDistance = Mathf.Max(0f, bestDistance - bestDepth);
            if (effectiveDistance > maxDistance)
                return false;

            // No z check is needed here, because TryGetScreenDistanceToWorldRadius already
            // rejected centres behind the camera. The occlusion point stays at worldPos.
            Vector3 projected = camera.WorldToScreenPoint(worldPos);
            normalizedDistance = effectiveDistance / maxDistance;
            depth = projected.z;
            return true;
        }

        // If the bounds can't be measured, this falls through to the point test instead of
        // rejecting the target.
        if (sourceObject != null && DeathVizTooltipGeometry.TryGetScreenDistanceToRendererBounds(camera, sourceObject, focusScreen, out bestDistance, out bestDepth))
        {
            if (bestDistance > maxDistance)
                return false;

            normalizedDistance = bestDistance / maxDistance;
            depth = bestDepth;
            return true;
        }

        Vector3 pointProjected = camera.WorldToScreenPoint(worldPos);
        if (pointProjected.z <= 0f)
            return false;

        float pointDistance = Vector2.Distance(focusScreen, new Vector2(pointProjected.x, pointProjected.y));
        // A per-item pixel radius overrides the default marker radius. Mathf.Max(1, ...) below
        // avoids dividing by zero when both are 0.
        float maxPixels = radiusPixels > 0f ? radiusPixels : DeathViz3DStyle.HoverTooltipMarkerRadiusPx;
        if (pointDistance > maxPixels)
            return false;

        normalizedDistance = pointDistance / Mathf.Max(1f, maxPixels);
        depth = pointProjected.z;
        return true;
    }

    /// <summary>
    /// Projects the centre and two points offset by worldRadius along the camera's right and up
    /// axes. The larger of the two screen distances becomes the projected radius. For example, with
    /// the centre at (500,300), right at (530,300) and up at (500,325), the radius is 30. A focus
    /// at (520,310) is about 22.4px away, so it lies inside.
    /// </summary>
    bool TryGetScreenDistanceToWorldRadius(Camera camera, Vector3 center, float worldRadius, Vector2 focusScreen, out float distance, out float projectedRadius)
    {
        distance = float.MaxValue;
        projectedRadius = 0f;

        if (camera == null || worldRadius <= 0f)
            return false;

        Vector3 centerScreen = camera.WorldToScreenPoint(center);
        if (centerScreen.z <= 0f)
            return false;

        Vector3 rightScreen = camera.WorldToScreenPoint(center + (camera.transform.right * worldRadius));
        Vector3 upScreen = camera.WorldToScreenPoint(center + (camera.transform.up * worldRadius));
        // If any of the three points is behind the camera, the whole test fails.
        if (rightScreen.z <= 0f || upScreen.z <= 0f)
            return false;

        Vector2 centerPoint = new Vector2(centerScreen.x, centerScreen.y);
        projectedRadius = Mathf.Max(
            Vector2.Distance(centerPoint, new Vector2(rightScreen.x, rightScreen.y)),
            Vector2.Distance(centerPoint, new Vector2(upScreen.x, upScreen.y)));
        distance = Vector2.Distance(focusScreen, centerPoint);
        return projectedRadius > 0f;
    }

    bool TryGetScreenDistanceToPath(Camera camera, List<Vector3> points, Vector2 focusScreen, out float bestDistance, out Vector3 closestWorldPoint)
    {
        return DeathVizTooltipGeometry.TryGetScreenDistanceToWorldPath(camera, points, focusScreen, out bestDistance, out closestWorldPoint);
    }

    /// <summary>
    /// Visible only when all of these hold: the text is non-blank, the layer control is on, the
    /// layer's root object (if registered) is active, the source object is active, and the source
    /// line is enabled and active. For projectiles, the hit filter must also pass.
    /// </summary>
    bool IsHoverTooltipVisible(HoverTooltipItem item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.text))
            return false;

        if (!layerControls.IsVisible(item.layerKey))
            return false;

        GameObject root;
        if (layerRoots.TryGetValue(item.layerKey, out root) && root != null && !root.activeInHierarchy)
            return false;

        if (item.sourceObject != null && !item.sourceObject.activeInHierarchy)
            return false;

        if (item.sourceLine != null)
        {
            if (!item.sourceLine.enabled)
                return false;

            if (item.sourceLine.gameObject != null && !item.sourceLine.gameObject.activeInHierarchy)
                return false;
        }

        if (item.projectileTrack != null)
        {
            // Spawn markers use the spawn-specific filter rule. Every other projectile layer uses
            // the general rule.
            if (item.layerKey == "ProjectileSpawn")
                return DeathVizProjectileFilter.ShouldShowSpawn(
                    telemetry,
                    item.projectileId,
                    item.projectileTrack,
                    layerControls.HitFilter);

            return DeathVizProjectileFilter.ShouldShow(
                telemetry,
                item.projectileId,
                item.projectileTrack,
                layerControls.HitFilter);
        }

        return true;
    }

    /// <summary>
    /// Despite the name, callers pass the reticle point in GUI coordinates, so the screen centre
    /// over a blocked panel suppresses hover entirely.
    /// </summary>
    bool IsMouseOverBlockedTooltipArea(Vector2 mouseGui)
    {
        List<Rect> blocked = BuildLabelBlockedRects();
        for (int i = 0; i < blocked.Count; i++)
        {
            if (blocked[i].Contains(mouseGui))
                return true;
        }

        return false;
    }

    /// <summary>
    /// A label layer must pass the per-layer toggle, must not be a suppressed static attack-hit
    /// layer, and must not have an inactive root object.
    /// </summary>
    bool IsLayerVisibleForScreenLabel(string layerKey)
    {
        if (!IsLayerVisibleFor3DScreenLabel(layerKey))
            return false;

        if (ShouldSuppressStaticAttackHitLayer(layerKey))
            return false;

        GameObject root;
        if (layerRoots.TryGetValue(layerKey, out root) && root != null && !root.activeInHierarchy)
            return false;

        return true;
    }

    /// <summary>
    /// The three main path layers show when either full context paths or their own toggle is on.
    /// The attacker and saw-only layers defer to their dedicated properties. Any other key uses the
    /// generic layer visibility.
    /// </summary>
    bool IsLayerVisibleFor3DScreenLabel(string layerKey)
    {
        if (layerKey == "PlayerPath")
            return layerControls.ShowFullContextPaths || layerControls.ShowPlayerPath;

        if (layerKey == "KillerPath")
            return layerControls.ShowFullContextPaths || layerControls.ShowKillerPath;

        if (layerKey == "ProjectilePath")
            return layerControls.ShowFullContextPaths || layerControls.ShowProjectilePath;

        if (layerKey == "AttackerMovementPaths")
            return layerControls.ShouldShowAttackerContextPaths;

        if (layerKey == "attacker_replay_paths")
            return layerControls.ShouldShowAttackerReplayPaths;

        if (layerKey == "SawOnlyMovementPaths")
            return layerControls.ShouldShowSawOnlyContextPaths;

        if (layerKey == "saw_only_replay_paths")
            return layerControls.ShouldShowSawOnlyReplayPaths;

        return layerControls.IsVisible(layerKey);
    }

    bool ShouldDrawLabelForDensity(string layerKey, string text)
    {
        return DeathVizLabelPolicy.ShouldDrawForDensity(layerControls.LabelDensity, layerKey, text);
    }

    bool IsImportantLabel(string layerKey, string text)
    {
        return DeathVizLabelPolicy.IsImportant(layerKey, text);
    }

    string StripRichText(string text)
    {
        return DeathVizLabelPolicy.StripRichText(text);
    }

    /// <summary>
    /// Labels without a projectile track always pass. Spawn labels also need a ready replay
    /// timeline, and their spawn must be visible at the current cursor time before the spawn filter
    /// is applied.
    /// </summary>
    bool ShouldDrawLabelForHitFilter(LayeredLabel label)
    {
        if (label == null || label.projectileTrack == null)
            return true;

        if (label.layerKey == "ProjectileSpawn")
        {
            if (replayTimeline == null || !replayTimeline.IsReady)
                return false;

            float cursor = replayTimeline.CursorTime;
            bool visibleAtCursor = DeathVizProjectileReplayResolver.IsProjectileSpawnVisibleAtTime(label.projectileTrack, cursor);
            if (!visibleAtCursor)
                return false;

            return DeathVizProjectileFilter.ShouldShowSpawn(telemetry, label.projectileId, label.projectileTrack, layerControls.HitFilter);
        }

        return DeathVizProjectileFilter.ShouldShow(telemetry, label.projectileId, label.projectileTrack, layerControls.HitFilter);
    }

    /// <summary>
    /// Only active when the overlay depth test is on. It casts a ray from the camera toward the
    /// point, and any collider hit before the point means the point is occluded.
    /// </summary>
    bool IsWorldLabelOccluded(Camera camera, Vector3 worldPos)
    {
        if (!layerControls.OverlayDepthTest)
            return false;

        if (camera == null)
            return false;

        Vector3 cameraPosition = camera.transform.position;
        Vector3 direction = worldPos - cameraPosition;
        float distance = direction.magnitude;

        // Points within 0.05 units of the camera are never treated as occluded.
        if (distance <= 0.05f)
            return false;

        Vector3 normalizedDirection = direction / distance;
        int mask = ~0;
        // Masking with int.MaxValue clears bit 31, so layer 31 is excluded along with the UI layer
        // removed below.
        mask &= int.MaxValue;

        int uiLayer = LayerMask.NameToLayer("UI");
        if (uiLayer >= 0)
            mask &= ~(1 << uiLayer);

        RaycastHit hit;
        // The ray stops 0.2 units short of the target, so a collider at or just around the
        // labelled point itself does not hide it. Trigger colliders are ignored.
        return Physics.Raycast(
            cameraPosition,
            normalizedDirection,
            out hit,
            Mathf.Max(0f, distance - 0.2f),
            mask,
            QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Pads the measured text by 8px in width, clamped between 80 and maxWidth. The height is at
    /// least minHeight, or the text height plus 2.
    /// </summary>
    Rect CreateScreenLabelRect(float x, float y, string text, GUIStyle style, float maxWidth, float minHeight)
    {
        Vector2 size = style.CalcSize(new GUIContent(text));
        float width = Mathf.Clamp(size.x + 8f, 80f, maxWidth);
        float height = Mathf.Max(minHeight, size.y + 2f);
        return new Rect(x, y, width, height);
    }

    /// <summary>
    /// Draws a shadow copy at the style's offset first, then the coloured text on top. Rich text is
    /// stripped and then rewrapped in a single colour tag, so the layer colour decides the final
    /// colour.
    /// </summary>
    void DrawScreenLabelTmp(int index, ScreenLabelLayout.Item item, GUIStyle style)
    {
        if (item == null || !item.visible)
            return;

        int fontSize = style != null ? style.fontSize : DeathViz3DStyle.WorldLabelFontSize;

        string labelText = StripRichText(item.text);
        Color labelColor = DeathVizCombatColorPolicy.GetStaticLabelColor(item.layerKey, item.color);

        Rect shadowRect = new Rect(item.rect.x + DeathViz3DStyle.WorldLabelShadowOffsetX, item.rect.y + DeathViz3DStyle.WorldLabelShadowOffsetY, item.rect.width, item.rect.height);
        DeathVizScreenUI.GeometryLabel(shadowRect, labelText, fontSize, DeathViz3DStyle.WorldLabelShadowColor, TextAlignmentOptions.TopLeft);
        DeathVizScreenUI.GeometryLabel(item.rect, BuildTmpColoredLabel3D(labelText, labelColor), fontSize, Color.white, TextAlignmentOptions.TopLeft);
    }

    /// <summary>
    /// Colour channels are clamped to 0..1 and alpha is forced to 1 before converting to hex. For
    /// example, (1.5, 0, 1) becomes FF00FF. The text is escaped before it is wrapped in the colour
    /// tag.
    /// </summary>
    string BuildTmpColoredLabel3D(string text, Color color)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        Color c = new Color(
            Mathf.Clamp01(color.r),
            Mathf.Clamp01(color.g),
            Mathf.Clamp01(color.b),
            1f);

        string hex = ColorUtility.ToHtmlStringRGB(c);
        return "<color=#" + hex + ">" + EscapeTmpText3D(text) + "</color>";
    }

    /// <summary>
    /// Rewrites &amp;, &lt; and &gt; as entities before the text goes inside the TMP colour tag
    /// built by BuildTmpColoredLabel3D.
    /// </summary>
    string EscapeTmpText3D(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        // & is replaced first. Otherwise the ampersands introduced by the &lt; and &gt;
        // replacements would be escaped a second time.
        return text
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;");
    }
    /// <summary>
    /// Creates the canvas and the entry at this index if needed, then positions the entry with a
    /// top-left anchor and pivot. GUI y grows downward while anchored y grows upward, so y is
    /// negated. For example, a rect at y 100 sits at anchored y -100.
    /// </summary>
    void DrawTmpScreenLabel(int index, Rect rect, string text, Color color, int fontSize, bool wordWrap)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        EnsureTmpLabelCanvas();
        EnsureTmpScreenLabelEntry(index);

        TmpScreenLabelEntry entry = tmpScreenLabels[index];
        if (entry == null || entry.root == null || entry.text == null || entry.rect == null)
            return;

        entry.root.SetActive(true);

        entry.rect.anchorMin = new Vector2(0f, 1f);
        entry.rect.anchorMax = new Vector2(0f, 1f);
        entry.rect.pivot = new Vector2(0f, 1f);
        entry.rect.anchoredPosition = new Vector2(rect.x, -rect.y);
        // Width and height are kept at least 1, and the font size at least 8. The text is stripped
        // of rich text, so the color argument alone sets the colour.
        entry.rect.sizeDelta = new Vector2(Mathf.Max(1f, rect.width), Mathf.Max(1f, rect.height));

        entry.text.text = StripRichText(text);
        entry.text.color = color;
        entry.text.fontSize = Mathf.Max(8, fontSize);
        entry.text.enableWordWrapping = wordWrap;
        entry.text.overflowMode = TextOverflowModes.Overflow;
        entry.text.alignment = TextAlignmentOptions.TopLeft;
        entry.text.raycastTarget = false;

        TMP_FontAsset customFont = UIAssets.ResolveGameTmpFont();
        if (customFont != null)
            entry.text.font = customFont;
    }

    /// <summary>
    /// Requires the owning root object. Without it, nothing is created and later label draws do
    /// nothing.
    /// </summary>
    void EnsureTmpLabelCanvas()
    {
        if (root == null)
            return;

        if (tmpLabelRoot != null && tmpLabelCanvas != null)
            return;

        // Old entries belonged to the previous label root, so the list is emptied before a new
        // canvas is built. Entries are then recreated under it from index 0.
        tmpScreenLabels.Clear();

        tmpLabelRoot = new GameObject("DeathViz_3D_TMPLabels");
        tmpLabelRoot.transform.SetParent(root.transform, false);

        tmpLabelCanvas = tmpLabelRoot.AddComponent<Canvas>();
        // A screen-space overlay canvas with an overridden sorting order of 1500 draws above
        // overlay canvases with lower sorting orders.
        tmpLabelCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        tmpLabelCanvas.overrideSorting = true;
        tmpLabelCanvas.sortingOrder = 1500;
    }

    /// <summary>
    /// Only appends entries, one per missing index up to and including the requested one, named by
    /// position. Existing entries are reused, so index i always maps to the same TMP object while
    /// the canvas lives.
    /// </summary>
    void EnsureTmpScreenLabelEntry(int index)
    {
        EnsureTmpLabelCanvas();

        if (tmpLabelRoot == null)
            return;

        while (tmpScreenLabels.Count <= index)
        {
            GameObject labelObject = new GameObject("DeathViz_3D_TMPLabel_" + tmpScreenLabels.Count);
            labelObject.transform.SetParent(tmpLabelRoot.transform, false);

            RectTransform labelRect = labelObject.AddComponent<RectTransform>();
            TextMeshProUGUI labelText = labelObject.AddComponent<TextMeshProUGUI>();
            labelText.raycastTarget = false;
            labelText.margin = Vector4.zero;
            labelText.enableWordWrapping = false;
            labelText.overflowMode = TextOverflowModes.Overflow;
            labelText.alignment = TextAlignmentOptions.TopLeft;

            TMP_FontAsset customFont = UIAssets.ResolveGameTmpFont();
            if (customFont != null)
                labelText.font = customFont;

            tmpScreenLabels.Add(new TmpScreenLabelEntry
            {
                root = labelObject,
                rect = labelRect,
                text = labelText
            });
        }
    }
}
