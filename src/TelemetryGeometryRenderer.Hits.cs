/*
 * Turns one run's telemetry into 3D hit geometry, a player path and a death-point marker, and
 * drives a screen-space hover tooltip built from a TextMeshPro label over a UI Image.
 * DrawHitCategories walks the damage_taken events and filters them through DeathVizHitPolicy. It
 * picks the LineGeometryRenderer for each event's layer and passes the event to
 * DrawHitMarkerAndGeometry, which chooses a shape by normalized hit kind. Tooltips and floating
 * labels are registered at the same positions as that geometry. The tooltip label and background
 * are built lazily under tmpLabelRoot, kept between calls and only switched active or inactive.
 * The player path and the death marker share the PlayerPathVerticalOffset lift, so the path's end
 * lines up with the marker.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public partial class TelemetryGeometryRenderer
{
    /// <summary>
    /// Deactivates every pooled screen label without destroying it. Null entries, and entries whose
    /// root was destroyed, are skipped, so the list can hold dead slots without throwing.
    /// </summary>
    private void HideTmpScreenLabels()
    {
        for (int i = 0; i < tmpScreenLabels.Count; i++)
        {
            TmpScreenLabelEntry entry = tmpScreenLabels[i];
            if (entry != null && entry.root != null)
                entry.root.SetActive(false);
        }
    }

    /// <summary>
    /// Places the one shared tooltip label at a GUI-style rect, whose origin is top-left with y
    /// pointing down, and fills in its text. Blank or whitespace-only text returns before anything
    /// is created or shown.
    /// </summary>
    private void DrawTmpHoverTooltipLabel(
        Rect rect,
        string text,
        Color color,
        int fontSize,
        bool wordWrap)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        EnsureTmpLabelCanvas();
        EnsureTmpHoverTooltipLabelEntry();

        // If the canvas root could not be built, the entry stays incomplete and the tooltip is
        // skipped for this call.
        if (tmpHoverTooltipLabel == null ||
            tmpHoverTooltipLabel.root == null ||
            tmpHoverTooltipLabel.rect == null ||
            tmpHoverTooltipLabel.text == null)
        {
            return;
        }

        tmpHoverTooltipLabel.root.SetActive(true);

        // With both anchors and the pivot at the parent's top-left corner, anchoredPosition is an
        // offset from that corner in which y grows upward, hence -rect.y. A rect at (100, 40)
        // lands at (100, -40), which is 40 units below the top edge.
        tmpHoverTooltipLabel.rect.anchorMin = new Vector2(0f, 1f);
        tmpHoverTooltipLabel.rect.anchorMax = new Vector2(0f, 1f);
        tmpHoverTooltipLabel.rect.pivot = new Vector2(0f, 1f);
        tmpHoverTooltipLabel.rect.anchoredPosition = new Vector2(rect.x, -rect.y);
        // Because both anchors are equal, sizeDelta is the label's real size. The 1-unit floor
        // keeps a zero or negative rect from collapsing it.
        tmpHoverTooltipLabel.rect.sizeDelta = new Vector2(
            Mathf.Max(1f, rect.width),
            Mathf.Max(1f, rect.height));

        // Rich-text tags are stripped before display. Font size has a floor of 8, so a requested
        // size of 6 renders at 8.
        tmpHoverTooltipLabel.text.text = StripRichText(text);
        tmpHoverTooltipLabel.text.fontSize = Mathf.Max(8, fontSize);
        tmpHoverTooltipLabel.text.enableWordWrapping = wordWrap;
        // With Overflow mode, text longer than the rect draws past its edge instead of being cut
        // off.
        tmpHoverTooltipLabel.text.overflowMode = TextOverflowModes.Overflow;

        // Keep this simple. Multiline tooltip text will anchor from top-left downward.
        tmpHoverTooltipLabel.text.alignment = TextAlignmentOptions.TopLeft;

        // These repeat the settings made at creation on every draw, so the label's look depends
        // only on this call.
        tmpHoverTooltipLabel.text.raycastTarget = false;
        tmpHoverTooltipLabel.text.margin = Vector4.zero;
        tmpHoverTooltipLabel.text.enableVertexGradient = false;

        // The game font is assigned only when it resolves. Otherwise the font already on the
        // component stays.
        TMP_FontAsset gameFont = UIAssets.ResolveGameTmpFont();
        if (gameFont != null)
            tmpHoverTooltipLabel.text.font = gameFont;

        // Colour is forced after the font is assigned, so the white applies to the material that
        // goes with that font.
        ApplyTmpHoverTooltipWhite(tmpHoverTooltipLabel.text);
    }

    /// <summary>
    /// Builds the tooltip label under tmpLabelRoot the first time it is needed. It returns early if
    /// there is no canvas root or if all three parts of the existing entry are still alive. Unity's
    /// overloaded null check counts a destroyed root or component as missing, which triggers a
    /// rebuild.
    /// </summary>
    private void EnsureTmpHoverTooltipLabelEntry()
    {
        EnsureTmpLabelCanvas();

        if (tmpLabelRoot == null)
            return;

        if (tmpHoverTooltipLabel != null &&
            tmpHoverTooltipLabel.root != null &&
            tmpHoverTooltipLabel.rect != null &&
            tmpHoverTooltipLabel.text != null)
        {
            return;
        }

        // SetParent with worldPositionStays false keeps the local transform, so the object sits in
        // canvas space instead of keeping a world position.
        GameObject labelObj = new GameObject("DeathViz_3D_TMPHoverTooltip");
        labelObj.transform.SetParent(tmpLabelRoot.transform, false);

        RectTransform labelRect = labelObj.AddComponent<RectTransform>();
        // Adding RectTransform replaces the plain Transform, which the TextMeshProUGUI needs for
        // canvas layout.
        TextMeshProUGUI labelText = labelObj.AddComponent<TextMeshProUGUI>();

        labelText.raycastTarget = false;
        labelText.margin = Vector4.zero;
        labelText.enableWordWrapping = true;
        labelText.overflowMode = TextOverflowModes.Overflow;
        labelText.alignment = TextAlignmentOptions.TopLeft;

        TMP_FontAsset gameFont = UIAssets.ResolveGameTmpFont();
        if (gameFont != null)
            labelText.font = gameFont;

        tmpHoverTooltipLabel = new TmpScreenLabelEntry
        {
            root = labelObj,
            rect = labelRect,
            text = labelText
        };
    }

    /// <summary>
    /// Only deactivates the label. The object and its settings persist for the next
    /// DrawTmpHoverTooltipLabel.
    /// </summary>
    private void HideTmpHoverTooltipLabel()
    {
        if (tmpHoverTooltipLabel != null &&
            tmpHoverTooltipLabel.root != null)
        {
            tmpHoverTooltipLabel.root.SetActive(false);
        }
    }

    /// <summary>
    /// Forces opaque white with no outline, underlay or dilation at every level that can tint the
    /// text: vertex colour, face colour, canvas renderer and the font material's shader properties.
    /// </summary>
    private void ApplyTmpHoverTooltipWhite(TextMeshProUGUI text)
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

        // In TextMeshPro, fontMaterial returns this text's own material instance, so these writes
        // do not affect other text using the same font. Each property is written only if the
        // shader exposes it, so shaders without, say, _UnderlayColor are left alone.
        Material mat = text.fontMaterial;
        if (mat != null)
        {
            if (mat.HasProperty("_FaceColor"))
                mat.SetColor("_FaceColor", white);

            if (mat.HasProperty("_OutlineColor"))
                mat.SetColor("_OutlineColor", Color.clear);

            if (mat.HasProperty("_UnderlayColor"))
                mat.SetColor("_UnderlayColor", Color.clear);

            if (mat.HasProperty("_OutlineWidth"))
                mat.SetFloat("_OutlineWidth", 0f);

            if (mat.HasProperty("_FaceDilate"))
                mat.SetFloat("_FaceDilate", 0f);
        }

        // Marks the graphic dirty and rebuilds the mesh immediately, so the new colours show now
        // instead of after the next canvas rebuild.
        text.SetAllDirty();
        text.ForceMeshUpdate(false, false);
    }

    /// <summary>
    /// Uses the same top-left placement as the label: anchoredPosition (rect.x, -rect.y) with a
    /// 1-unit size floor. Passing the same rect to both draws keeps text and background aligned.
    /// The colour is reset from DeathViz3DStyle on every draw.
    /// </summary>
    private void DrawTmpHoverTooltipBackground(Rect rect)
    {
        EnsureTmpLabelCanvas();
        EnsureTmpHoverTooltipBackground();

        if (tmpHoverTooltipBackgroundRoot == null ||
            tmpHoverTooltipBackgroundRect == null ||
            tmpHoverTooltipBackgroundImage == null)
        {
            return;
        }

        tmpHoverTooltipBackgroundRoot.SetActive(true);

        tmpHoverTooltipBackgroundRect.anchorMin = new Vector2(0f, 1f);
        tmpHoverTooltipBackgroundRect.anchorMax = new Vector2(0f, 1f);
        tmpHoverTooltipBackgroundRect.pivot = new Vector2(0f, 1f);
        tmpHoverTooltipBackgroundRect.anchoredPosition = new Vector2(rect.x, -rect.y);
        tmpHoverTooltipBackgroundRect.sizeDelta = new Vector2(
            Mathf.Max(1f, rect.width),
            Mathf.Max(1f, rect.height));

        tmpHoverTooltipBackgroundImage.color = DeathViz3DStyle.HoverTooltipBackgroundColor;
    }

    /// <summary>
    /// Lazily builds the background Image. All three fields are replaced together whenever any one
    /// of them is missing.
    /// </summary>
    private void EnsureTmpHoverTooltipBackground()
    {
        EnsureTmpLabelCanvas();

        if (tmpLabelRoot == null)
            return;

        if (tmpHoverTooltipBackgroundRoot != null &&
            tmpHoverTooltipBackgroundRect != null &&
            tmpHoverTooltipBackgroundImage != null)
        {
            return;
        }

        tmpHoverTooltipBackgroundRoot = new GameObject("DeathViz_3D_TMPHoverTooltipBackground");
        tmpHoverTooltipBackgroundRoot.transform.SetParent(tmpLabelRoot.transform, false);

        tmpHoverTooltipBackgroundRect = tmpHoverTooltipBackgroundRoot.AddComponent<RectTransform>();

        tmpHoverTooltipBackgroundImage = tmpHoverTooltipBackgroundRoot.AddComponent<UnityEngine.UI.Image>();
        // With raycastTarget off, the background does not catch pointer events meant for whatever
        // lies beneath it.
        tmpHoverTooltipBackgroundImage.raycastTarget = false;
        tmpHoverTooltipBackgroundImage.color = DeathViz3DStyle.HoverTooltipBackgroundColor;
    }

    private void HideTmpHoverTooltipBackground()
    {
        if (tmpHoverTooltipBackgroundRoot != null)
            tmpHoverTooltipBackgroundRoot.SetActive(false);
    }

    /// <summary>
    /// The blocked rects come entirely from DeathVizLabelPolicy. This method only tells it whether
    /// a non-empty death summary exists.
    /// </summary>
    private List<Rect> BuildLabelBlockedRects()
    {
        return DeathVizLabelPolicy.BuildBlockedRects(
            deathSummary != null && !deathSummary.IsEmpty);
    }

    private int GetLabelPriority(string layerKey, string text)
    {
        return DeathVizLabelPolicy.GetPriority(layerKey, text);
    }

    private List<Vector3> BuildHorizontalRingTooltipPoints(
        Vector3 center,
        float radius)
    {
        return DeathVizTooltipGeometry.BuildHorizontalCirclePoints(center, radius);
    }

    private string GetRenderedHitKind3D(string hitKind)
    {
        return NormalizeHitKind(hitKind);
    }

    /// <summary>
    /// Returns the number of damage events that passed every filter and reached labelling, not the
    /// number of objects created. Events whose marker came back null still count.
    /// </summary>
    private int DrawHitCategories(RunTelemetry telemetry)
    {
        if (telemetry == null || telemetry.events == null)
            return 0;

        int count = 0;

        for (int i = 0; i < telemetry.events.Count; i++)
        {
            TelemetryEvent e = telemetry.events[i];
            // Only damage_taken events are considered. The index i is passed to policy checks and
            // object names, so it is the event's position in telemetry.events, not a count of
            // drawn hits.
            if (e == null || e.type != "damage_taken")
                continue;

            if (!DeathVizHitPolicy.ShouldRenderDamageEvent(telemetry, e, i))
            {
                continue;
            }

            // The hit filter currently selected in layerControls can hide events the render policy
            // would otherwise allow.
            if (!DeathVizHitPolicy.ShouldShowDamageEventForHitFilter(
                    telemetry,
                    e,
                    layerControls.HitFilter))
            {
                continue;
            }

            string hitKind = ResolveHitKindForEvent(telemetry, e);

            string normalizedHitKind = NormalizeHitKind(hitKind);

            // The policy sees the normalized kind here and can drop an event before any geometry
            // or label is made for it.
            if (DeathVizHitPolicy.ShouldSuppressStandaloneImpactGeometry(
                e,
                normalizedHitKind))
            {
                continue;
            }

            // The layer comes from the raw hitKind, while the shape is chosen later from the
            // normalized kind. An event whose layer has no geometry renderer is dropped entirely,
            // label included.
            string layerKey = GetLayerForHitKind(hitKind);
            LineGeometryRenderer g = GetGeometry(layerKey);
            if (g == null)
                continue;

            // A missing or invalid victim position falls back to the world origin instead of
            // skipping the event.
            Vector3 victimPos = HasValidVec3(e.victim_pos)
                ? VizUtil.Vec3(e.victim_pos)
                : Vector3.zero;

            // The marker is raised above the victim by AttackReplay3DPulsePostSeconds, used here
            // as a vertical distance.
            Vector3 pos = victimPos + Vector3.up * AttackReplay3DPulsePostSeconds;

            Color markerColor = GetHitColor(telemetry, e, hitKind);
            float scale = GetHitMarkerScale(hitKind, e.is_killing_blow);
            string hitLabel = GetHitLabel(hitKind, e.is_killing_blow);
            // One formatted label feeds the object names, the tooltips and the floating label, so
            // all three show the same text.
            string detailedLabelText = DeathVizLabelFormatter.FormatHitLabel(
                e,
                hitKind,
                registryService,
                registryMatch);

            GameObject hitMarkerObject = DrawHitMarkerAndGeometry(
                telemetry,
                e,
                hitKind,
                g,
                victimPos,
                pos,
                scale,
                markerColor,
                i,
                detailedLabelText);

            // Only the projectile, melee, environment and default branches return a marker object.
            // The beam, ground-area, persistent-area, blast and dot branches register their own
            // tooltips and return null, so no event gets a second tooltip here.
            if (hitMarkerObject != null)
            {
                Texture2D hoverIcon = DeathVizRuntimeEnemyIconResolver.ResolveFromEvent(e);

                RegisterHoverTooltip(
                    layerKey,
                    detailedLabelText,
                    pos,
                    markerColor,
                    hitMarkerObject,
                    null,
                    null,
                    0f,
                    null,
                    null,
                    0f,
                    hoverIcon,
                    0f);
            }

            // The label anchor follows the drawn shape. aoe_blast uses the blast origin when it is
            // known, persistent_area uses the area centre raised like the marker, and every other
            // kind uses the marker point. All are then raised a further 0.42.
            Vector3 labelPos = normalizedHitKind == "aoe_blast"
                ? GetAoeBlastCenter3D(e, pos)
                : normalizedHitKind == "persistent_area"
                    ? GetPersistentAreaCenter3D(e, victimPos) + Vector3.up * AttackReplay3DPulsePostSeconds
                    : pos;

            AddLabel(
                layerKey,
                detailedLabelText,
                labelPos + Vector3.up * 0.42f,
                markerColor);

            count++;
        }

        return count;
    }

    private string ResolveHitKindForEvent(RunTelemetry telemetry, TelemetryEvent e)
    {
        return DeathVizHitPolicy.ResolveHitKindForEvent(
            e,
            registryMatch,
            true);
    }

    private string NormalizeHitKind(string hitKind)
    {
        return DeathVizHitPolicy.NormalizeHitKind(hitKind);
    }

    private string GetLayerForHitKind(string hitKind)
    {
        return DeathVizHitPolicy.GetLayerForHitKind(hitKind);
    }

    private Color GetHitColor(RunTelemetry telemetry, TelemetryEvent e, string hitKind)
    {
        return DeathVizHitPolicy.GetHitColor(
            e,
            hitKind,
            telemetry,
            DeathViz3DStyle.LethalAttackColor,
            DeathViz3DStyle.NormalAttackColor,
            DeathViz3DStyle.EnvironmentHitColor);
    }

    /// <summary>
    /// A killing blow overrides the per-kind scale. Otherwise kinds share scales in groups, and any
    /// other kind, projectile included, gets GenericHitSphereScale. The melee cube does not use
    /// this value.
    /// </summary>
    private float GetHitMarkerScale(string hitKind, bool killingBlow)
    {
        if (killingBlow)
            return DeathViz3DStyle.KillingHitMarkerScale;

        switch (NormalizeHitKind(hitKind))
        {
            case "beam_or_cone":
            case "hitscan":
                return DeathViz3DStyle.BeamConeHitMarkerScale;
            case "aoe_ground":
            case "persistent_area":
            case "aoe_blast":
                return DeathViz3DStyle.AoeHitMarkerScale;
            case "dot":
                return DeathViz3DStyle.DotHitMarkerScale;
            case "environment":
                return DeathViz3DStyle.EnvironmentHitMarkerScale;
            default:
                return DeathViz3DStyle.GenericHitSphereScale;
        }
    }

    private string GetHitLabel(string hitKind, bool killingBlow)
    {
        return DeathVizHitPolicy.GetHitLabel(hitKind, killingBlow);
    }

    private string GetAttackDisplayNameForEvent(TelemetryEvent e)
    {
        return DeathVizHitPolicy.GetAttackDisplayNameForEvent(e, registryMatch);
    }

    /// <summary>
    /// The recorded blast origin is used only when the event flags it and the vector is valid.
    /// Otherwise the method returns the caller's marker point.
    /// </summary>
    private Vector3 GetAoeBlastCenter3D(TelemetryEvent e, Vector3 fallbackMarkerPos)
    {
        if (e != null && e.has_blast_origin && HasValidVec3(e.blast_origin))
        {
            return VizUtil.Vec3(e.blast_origin);
        }

        return fallbackMarkerPos;
    }

    /// <summary>
    /// A radius at or below 0.01 counts as missing, so a recorded 0 falls back to the style
    /// default, which is larger for killing blows.
    /// </summary>
    private float GetAoeBlastRadius3D(TelemetryEvent e)
    {
        if (e != null &&
            e.has_blast_radius &&
            e.blast_radius > 0.01f)
        {
            return e.blast_radius;
        }

        return e != null && e.is_killing_blow ? DeathViz3DStyle.KillingBlastAoeRadius : DeathViz3DStyle.BlastAoeRadius;
    }

    private Vector3 GetPersistentAreaCenter3D(TelemetryEvent e, Vector3 fallbackCenter)
    {
        if (e != null &&
            e.has_persistent_area_center &&
            HasValidVec3(e.persistent_area_center))
        {
            return VizUtil.Vec3(e.persistent_area_center);
        }

        return fallbackCenter;
    }

    /// <summary>
    /// Uses the same 0.01 threshold as the blast radius. The fallbacks 1.9998 and 1.6665 are the
    /// same values the aoe_ground branch uses for its ring.
    /// </summary>
    private float GetPersistentAreaRadius3D(TelemetryEvent e)
    {
        if (e != null &&
            e.has_persistent_area_radius &&
            e.persistent_area_radius > 0.01f)
        {
            return e.persistent_area_radius;
        }

        return e != null && e.is_killing_blow ? 1.9998f : 1.6665f;
    }

    /// <summary>
    /// Draws one event's geometry in the branch for its normalized kind. It returns the hoverable
    /// object for simple marker kinds, or null when the branch registered its own tooltip or drew
    /// nothing to hover.
    /// </summary>
    private GameObject DrawHitMarkerAndGeometry(
        RunTelemetry telemetry,
        TelemetryEvent e,
        string hitKind,
        LineGeometryRenderer g,
        Vector3 victimPos,
        Vector3 markerPos,
        float scale,
        Color color,
        int index,
        string labelText)
    {
        if (g == null)
            return null;

        string rendered = GetRenderedHitKind3D(hitKind);
        string layerKey = GetLayerForHitKind(hitKind);

        // Builds a name tag from the label. After StripRichText, spaces and slashes become
        // underscores and colons, bullets and asterisks are removed, so "Fire Bolt: 12" becomes
        // "Fire_Bolt_12". Appending the event index separates events that share a label.
        string detailTag = string.IsNullOrEmpty(labelText)
            ? "Hit"
            : StripRichText(labelText).Replace(" ", "_").Replace("/", "_").Replace(":", "").Replace("•", "").Replace("*", "");

        switch (rendered)
        {
            case "projectile":
                return g.CreateMarker(
                    string.Format("{0}_{1}", detailTag, index),
                    markerPos,
                    scale,
                    color);

            case "melee":
                // Melee ignores the scale argument and uses the cube scale from the style,
                // choosing the killing variant on a killing blow.
                return g.CreateCubeMarker(
                    string.Format("{0}_{1}", detailTag, index),
                    markerPos,
                    e != null && e.is_killing_blow ? DeathViz3DStyle.KillingMeleeHitCubeScale : DeathViz3DStyle.MeleeHitCubeScale,
                    color);

            case "beam_or_cone":
            case "hitscan":
                DrawBeamOrConeHitGeometry(
                    telemetry,
                    e,
                    rendered,
                    g,
                    victimPos,
                    markerPos,
                    color,
                    index);

                return null;

            case "aoe_ground":
                // The same radius sizes the ring, the cone layout and the tooltip's ring points,
                // so all three stay in step.
                float aoeRadius = e != null && e.is_killing_blow ? 1.9998f : 1.6665f;

                DrawAoeRing(
                    g,
                    string.Format("GroundAoeRadius_{0}", index),
                    victimPos,
                    aoeRadius,
                    color);

                DrawGroundAoeCones(
                    g,
                    string.Format("GroundAoeCones_{0}", index),
                    victimPos,
                    aoeRadius,
                    color,
                    index);

                // Raised by the same AttackReplay3DPulsePreSeconds that DrawAoeRing adds, so the
                // hover ring points trace the drawn ring.
                Vector3 aoeTooltipCenter = victimPos;
                aoeTooltipCenter.y += AttackReplay3DPulsePreSeconds;

                Texture2D aoeHoverIcon = DeathVizRuntimeEnemyIconResolver.ResolveFromEvent(e);

                RegisterHoverTooltip(
                    layerKey,
                    labelText,
                    aoeTooltipCenter,
                    color,
                    null,
                    null,
                    null,
                    0f,
                    null,
                    BuildHorizontalRingTooltipPoints(aoeTooltipCenter, aoeRadius),
                    DeathViz3DStyle.HoverTooltipPathRadiusPx,
                    aoeHoverIcon,
                    0f);

                return null;

            case "persistent_area":
                DrawPersistentAreaHitGeometry3D(
                    e,
                    g,
                    layerKey,
                    victimPos,
                    color,
                    index,
                    labelText);

                return null;

            case "aoe_blast":
                // The sphere is centred on the blast origin, not on the victim, and is registered
                // as static context. The tooltip is bound to the sphere object.
                float blastRadius = GetAoeBlastRadius3D(e);
                Vector3 blastCenter = GetAoeBlastCenter3D(e, markerPos);

                GameObject blastSphere = g.CreateTranslucentSphereMarker(
                    string.Format("AoeBlastSphere_{0}", index),
                    blastCenter,
                    blastRadius,
                    color,
                    DeathViz3DStyle.AoeBlastSphereStaticAlpha);

                if (blastSphere != null)
                {
                    g.RegisterStaticContextObject(blastSphere);
                }

                Texture2D blastHoverIcon = DeathVizRuntimeEnemyIconResolver.ResolveFromEvent(e);

                RegisterHoverTooltip(
                    layerKey,
                    labelText,
                    blastCenter,
                    color,
                    blastSphere,
                    null,
                    null,
                    32.399998f,
                    null,
                    null,
                    0f,
                    blastHoverIcon,
                    0f);

                return null;

            case "dot":
                // Stack count and sphere scale grow on a killing blow. A tooltip is registered
                // only if at least one sphere was actually created.
                int stackedCount = g.CreateStackedSphereMarker(
                    string.Format("{0}_{1}", detailTag, index),
                    markerPos,
                    e != null && e.is_killing_blow ? DeathViz3DStyle.KillingDotStackCount : DeathViz3DStyle.DotStackCount,
                    e != null && e.is_killing_blow ? DeathViz3DStyle.KillingDotStackSphereScale : DeathViz3DStyle.DotStackSphereScale,
                    DeathViz3DStyle.DotStackVerticalSpacing,
                    color);

                if (stackedCount > 0)
                {
                    Texture2D dotHoverIcon = DeathVizRuntimeEnemyIconResolver.ResolveFromEvent(e);

                    RegisterHoverTooltip(
                        layerKey,
                        labelText,
                        markerPos,
                        color,
                        null,
                        null,
                        null,
                        24.300001f,
                        null,
                        null,
                        0f,
                        dotHoverIcon,
                        0f);
                }
                return null;

            case "environment":
                return g.CreateOctahedronMarker(
                    string.Format("{0}_{1}", detailTag, index),
                    markerPos,
                    scale,
                    color);

            default:
                return g.CreateTetrahedronMarker(
                    string.Format("{0}_{1}", detailTag, index),
                    markerPos,
                    scale,
                    color);
        }
    }

    private void DrawBeamOrConeHitGeometry(
        RunTelemetry telemetry,
        TelemetryEvent e,
        string hitKind,
        LineGeometryRenderer g,
        Vector3 victimPos,
        Vector3 markerPos,
        Color color,
        int index)
    {
        // Without an attacker position nothing is drawn for this hit: no line, no crosshair and no
        // tooltips.
        Vector3 attackerPos;
        if (!TryGetEventAttackerPosition(telemetry, e, out attackerPos))
            return;

        attackerPos.y += 0.65f;

        List<Vector3> beamPoints = new List<Vector3>
        {
            attackerPos,
            markerPos
        };

        // Killing blows get a wider line with alpha 0.85 instead of 0.55. The incoming colour's
        // alpha is discarded.
        g.CreateLine(
            string.Format("BeamConeHitLine_{0}", index),
            beamPoints,
            e.is_killing_blow ? DeathViz3DStyle.KillingBeamConeHitLineWidth : DeathViz3DStyle.BeamConeHitLineWidth,
            new Color(color.r, color.g, color.b, e.is_killing_blow ? 0.85f : 0.55f));

        string beamHoverAttackName = DeathVizLabelFormatter.FormatHitLabel(
            e,
            hitKind,
            registryService,
            registryMatch);

        Texture2D beamHoverIcon = DeathVizRuntimeEnemyIconResolver.ResolveFromEvent(e);

        // Both tooltips here go on the fixed BeamConeHits layer instead of the kind's layer. This
        // one follows the beam points. The second, below, sits at the crosshair and passes 22.5
        // where this call passes 0.
        RegisterHoverTooltip(
            "BeamConeHits",
            beamHoverAttackName,
            markerPos,
            color,
            null,
            null,
            null,
            0f,
            null,
            beamPoints,
            DeathViz3DStyle.HoverTooltipPathRadiusPx,
            beamHoverIcon,
            0f);

        Color crosshairColor = new Color(
            color.r,
            color.g,
            color.b,
            0.75f);

        DrawBeamConeCrosshair(
            g,
            string.Format("BeamConeCrosshair_{0}", index),
            markerPos,
            crosshairColor);

        RegisterHoverTooltip(
            "BeamConeHits",
            beamHoverAttackName,
            markerPos,
            color,
            null,
            null,
            null,
            22.5f,
            null,
            null,
            0f,
            beamHoverIcon,
            0f);
    }

    /// <summary>
    /// Draws three axis-aligned static segments through the centre. Each is twice
    /// BeamConeCrosshairRadius long and drawn at the non-killing beam width.
    /// </summary>
    private void DrawBeamConeCrosshair(
        LineGeometryRenderer g,
        string name,
        Vector3 center,
        Color color)
    {
        if (g == null)
            return;

        float extent = DeathViz3DStyle.BeamConeCrosshairRadius;
        float width = DeathViz3DStyle.BeamConeHitLineWidth;

        CreateStaticSegment(
            g,
            name + "_X",
            center + Vector3.left * extent,
            center + Vector3.right * extent,
            width,
            color);

        CreateStaticSegment(
            g,
            name + "_Y",
            center + Vector3.down * extent,
            center + Vector3.up * extent,
            width,
            color);

        CreateStaticSegment(
            g,
            name + "_Z",
            center + Vector3.back * extent,
            center + Vector3.forward * extent,
            width,
            color);
    }

    private void DrawGroundAoeCones(
        LineGeometryRenderer g,
        string name,
        Vector3 center,
        float radius,
        Color color,
        int eventIndex)
    {
        if (g == null)
            return;

        // Raised by the same amount as the ring, so each cone base sits at ring height before the
        // cone's own lift.
        Vector3 placementCenter = center;
        placementCenter.y += AttackReplay3DPulsePreSeconds;

        // At least one cone is drawn even if the style's cone count is zero or negative.
        int cones = Mathf.Max(
            1,
            DeathViz3DStyle.GroundAoeConeCount);

        float placementRadius = radius * DeathViz3DStyle.GroundAoeConePlacementRadiusMultiplier;

        for (int c = 0; c < cones; c++)
        {
            Vector3 worldSpot = placementCenter +
                                GetGroundAoeConeOffset(
                                    c,
                                    cones,
                                    placementRadius);

            // worldSpot remains the range/spot location; the cone center is lifted upward.
            Vector3 coneCenter = worldSpot + Vector3.up * DeathViz3DStyle.GroundAoeConeLength;

            // Each cone points straight up and is registered as static context when it is created.
            GameObject coneObj = g.CreateConeMarker(
                string.Format("{0}_{1}", name, c),
                coneCenter,
                Vector3.up,
                DeathViz3DStyle.GroundAoeConeLength,
                DeathViz3DStyle.GroundAoeConeRadius,
                color);

            if (coneObj != null)
            {
                g.RegisterStaticContextObject(coneObj);
            }
        }
    }

    /// <summary>
    /// Draws a translucent cylinder wall and an outer ring for a lingering area, then registers one
    /// tooltip bound to the cylinder.
    /// </summary>
    private void DrawPersistentAreaHitGeometry3D(
        TelemetryEvent e,
        LineGeometryRenderer g,
        string layerKey,
        Vector3 victimPos,
        Color color,
        int index,
        string labelText)
    {
        if (g == null)
            return;

        float areaRadius = GetPersistentAreaRadius3D(e);
        Vector3 areaCenter = GetPersistentAreaCenter3D(e, victimPos);
        // The cylinder centre is raised by AttackReplay3DPulsePreSeconds. DrawAoeRing raises the
        // unraised areaCenter by the same amount, so the ring and the cylinder centre share one
        // height.
        Vector3 cylinderCenter = areaCenter + Vector3.up * AttackReplay3DPulsePreSeconds;

        GameObject cylinder = g.CreatePersistentAreaCylinderMarker(
            string.Format("PersistentAreaCylinder_{0}", index),
            cylinderCenter,
            areaRadius,
            DeathViz3DStyle.PersistentAreaWallHeight,
            color,
            DeathViz3DStyle.PersistentAreaStaticAlpha);

        if (cylinder != null)
        {
            g.RegisterStaticContextObject(cylinder);
        }

        DrawAoeRing(
            g,
            string.Format("PersistentAreaOuterRing_{0}", index),
            areaCenter,
            areaRadius,
            color);

        Texture2D areaHoverIcon = DeathVizRuntimeEnemyIconResolver.ResolveFromEvent(e);

        // Hover binds both to the cylinder object and to ring points at the cylinder's height.
        // areaRadius goes in the last argument.
        RegisterHoverTooltip(
            layerKey,
            labelText,
            cylinderCenter,
            color,
            cylinder,
            null,
            null,
            0f,
            null,
            BuildHorizontalRingTooltipPoints(cylinderCenter, areaRadius),
            DeathViz3DStyle.HoverTooltipPathRadiusPx,
            areaHoverIcon,
            areaRadius);
    }

    /// <summary>
    /// Cone 0 sits at the centre, and cones 1 to coneCount-1 are spread evenly on a circle. With
    /// coneCount 5 and radius 2, cones 1 to 4 land at 0°, 90°, 180° and 270°, giving (2,0,0),
    /// (0,0,2), (-2,0,0) and (0,0,-2). A single cone, or any index at or below 0, gets a zero
    /// offset, and the radius has a floor of 0.05.
    /// </summary>
    private Vector3 GetGroundAoeConeOffset(
        int coneIndex,
        int coneCount,
        float placementRadius)
    {
        coneCount = Mathf.Max(1, coneCount);
        placementRadius = Mathf.Max(0.05f, placementRadius);

        if (coneIndex <= 0 || coneCount == 1)
            return Vector3.zero;

        int ringCount = Mathf.Max(1, coneCount - 1);
        int ringIndex = coneIndex - 1;

        float angle = (Mathf.PI * 2f) * ((float)ringIndex / (float)ringCount);

        return new Vector3(
            Mathf.Cos(angle) * placementRadius,
            0f,
            Mathf.Sin(angle) * placementRadius);
    }

    /// <summary>
    /// Wraps two points into the list CreateStaticContextLine expects, so each call draws one
    /// straight segment.
    /// </summary>
    private void CreateStaticSegment(
        LineGeometryRenderer g,
        string name,
        Vector3 a,
        Vector3 b,
        float width,
        Color color)
    {
        if (g == null)
            return;

        g.CreateStaticContextLine(
            name,
            new List<Vector3>
            {
                a,
                b
            },
            width,
            color);
    }

    /// <summary>
    /// Every AoE ring is raised by AttackReplay3DPulsePreSeconds. Callers that place tooltips or
    /// cylinders beside a ring add the same offset to match it.
    /// </summary>
    private void DrawAoeRing(
        LineGeometryRenderer g,
        string name,
        Vector3 center,
        float radius,
        Color color)
    {
        if (g == null)
            return;

        Vector3 ringCenter = center;
        ringCenter.y += AttackReplay3DPulsePreSeconds;
        
        g.CreateHorizontalRing(
            name,
            ringCenter,
            radius,
            DeathViz3DStyle.AoeRingWidth,
            color);
    }

    /// <summary>
    /// First asks for the attacker's tracked position at or before the event time, using
    /// attacker_id. Failing that, it uses the event's attacker_pos, and a position exactly at the
    /// origin counts as missing.
    /// </summary>
    private bool TryGetEventAttackerPosition(RunTelemetry telemetry, TelemetryEvent e, out Vector3 pos)
    {
        pos = Vector3.zero;
        if (e == null)
            return false;

        if (!string.IsNullOrEmpty(e.attacker_id) &&
            TryGetEnemyPositionAtOrBefore(telemetry, e.attacker_id, e.t, out pos))
        {
            return true;
        }

        if (HasValidVec3(e.attacker_pos))
        {
            pos = VizUtil.Vec3(e.attacker_pos);
            if (pos != Vector3.zero)
                return true;
        }

        return false;
    }

    private int DrawPlayerStart(RunTelemetry telemetry)
    {
        return 0;
    }

    private int DrawKillerStart(RunTelemetry telemetry)
    {
        return 0;
    }

    /// <summary>
    /// Samples the player trail over a zero-length window at WindowStartTime and takes its first
    /// point. Returns false when the timeline is not ready or the sample is empty.
    /// </summary>
    private bool TryGetReplayWindowPlayerStartPosition(
        RunTelemetry telemetry,
        out Vector3 pos)
    {
        pos = Vector3.zero;

        if (telemetry == null || replayTimeline == null || !replayTimeline.IsReady)
        {
            return false;
        }

        List<Vector3> trail = DeathVizReplaySampleResolver.BuildPlayerWorldTrailUpToTime(
            telemetry,
            replayTimeline.WindowStartTime,
            replayTimeline.WindowStartTime,
            DeathVizProjectilePathResolver.PlayerPathVerticalOffset);

        if (trail == null || trail.Count == 0)
            return false;

        pos = trail[0];
        return true;
    }

    /// <summary>
    /// Same sampling as the player version but for one enemy id, with the caller choosing the
    /// vertical offset.
    /// </summary>
    private bool TryGetReplayWindowEnemyStartPosition(
        RunTelemetry telemetry,
        string enemyId,
        float yOffset,
        out Vector3 pos)
    {
        pos = Vector3.zero;

        if (telemetry == null ||
            string.IsNullOrEmpty(enemyId) ||
            replayTimeline == null ||
            !replayTimeline.IsReady)
        {
            return false;
        }

        List<Vector3> trail = DeathVizReplaySampleResolver.BuildEnemyWorldTrailUpToTime(
            telemetry,
            enemyId,
            replayTimeline.WindowStartTime,
            replayTimeline.WindowStartTime,
            yOffset);

        if (trail == null || trail.Count == 0)
            return false;

        pos = trail[0];
        return true;
    }

    /// <summary>
    /// Draws the player's trail from the replay window start to the death time as one gradient
    /// line, then registers its tooltip and end label. Returns 1 when drawn, 0 otherwise.
    /// </summary>
    private int DrawPlayerPath(RunTelemetry telemetry)
    {
        if (telemetry == null || telemetry.death == null)
            return 0;

        if (replayTimeline == null || !replayTimeline.IsReady)
        {
            return 0;
        }

        LineGeometryRenderer g = GetGeometry("PlayerPath");
        if (g == null)
            return 0;

        List<Vector3> path = DeathVizReplaySampleResolver.BuildPlayerWorldTrailUpToTime(
            telemetry,
            replayTimeline.WindowStartTime,
            telemetry.death.t,
            DeathVizProjectilePathResolver.PlayerPathVerticalOffset);

        // A line needs at least two points. With fewer, nothing is drawn and the method returns 0.
        if (path == null || path.Count < 2)
            return 0;

        Vector3 replayStart;
        if (!TryGetReplayWindowPlayerStartPosition(telemetry, out replayStart))
            return 0;

        // deathPos gets the same PlayerPathVerticalOffset as the trail, so both endpoint positions
        // handed to SnapContextPathEndpoints3D are at trail height.
        Vector3 deathPos = VizUtil.Vec3(telemetry.death.player_pos);
        deathPos.y += DeathVizProjectilePathResolver.PlayerPathVerticalOffset;

        SnapContextPathEndpoints3D(
            path,
            replayStart,
            deathPos);

        LineRenderer pathLineRenderer = g.CreateStaticContextLineGradient(
            "PlayerPath",
            path,
            DeathViz3DStyle.GetPlayerContextPathWidth(),
            DeathViz3DStyle.CreatePlayerPathTimeGradient(),
            DeathViz3DStyle.PlayerPathColor);

        // Both fields are set even when the line renderer is null. The stored list is a new copy,
        // so later changes to path do not reach it.
        playerContextPath3D = pathLineRenderer;
        playerContextFullPath3D = new List<Vector3>(path);

        if (pathLineRenderer != null)
        {
            Texture2D hoverIcon = DeathVizRuntimeEnemyIconResolver.ResolvePlayer(telemetry);

            string playerSummaryLabel = DeathVizLabelFormatter.FormatPlayerLabel(telemetry);

            // The tooltip is anchored at the path's last point and bound to the line object, the
            // renderer and the full point list, so hovering anywhere along the path can trigger
            // it.
            RegisterHoverTooltip(
                "PlayerPath",
                "PLAYER PATH\n" + playerSummaryLabel,
                path[path.Count - 1],
                DeathViz3DStyle.PlayerColor,
                pathLineRenderer.gameObject,
                null,
                null,
                0f,
                pathLineRenderer,
                path,
                DeathViz3DStyle.HoverTooltipPathRadiusPx,
                hoverIcon,
                0f);

            AddLabel(
                "PlayerPath",
                playerSummaryLabel,
                path[path.Count - 1] + Vector3.up * 0.6f,
                DeathViz3DStyle.PlayerColor);
        }

        // Returns 1 once the path passed its checks, whether or not a line renderer was created.
        return 1;
    }

    /// <summary>
    /// Places the death marker at the recorded player position, raised like the path so the path's
    /// end meets it. Registers a tooltip combining the player summary with the death-point text.
    /// </summary>
    private int DrawPlayerDeathLocation(RunTelemetry telemetry, string attackKind)
    {
        if (telemetry == null || telemetry.death == null)
            return 0;

        LineGeometryRenderer g = GetGeometry("PlayerDeathLocation");
        if (g == null)
            return 0;

        Vector3 pos = VizUtil.Vec3(telemetry.death.player_pos);
        pos.y += DeathVizProjectilePathResolver.PlayerPathVerticalOffset;

        GameObject deathMarker = g.CreateMarker(
            "DeathPoint_TetherDeathEndpoint",
            pos,
            DeathViz3DStyle.PlayerDeathMarkerScale,
            DeathViz3DStyle.ActivePlayerTimeEndColor);

        string deathPointLabel = DeathVizLabelFormatter.FormatDeathPointLabel();

        Texture2D hoverIcon = DeathVizRuntimeEnemyIconResolver.ResolvePlayer(telemetry);

        string playerSummaryLabel = DeathVizLabelFormatter.FormatPlayerLabel(telemetry);

        RegisterHoverTooltip(
            "PlayerDeathLocation",
            playerSummaryLabel + "\n" + deathPointLabel,
            pos,
            DeathViz3DStyle.DeathColor,
            deathMarker,
            null,
            null,
            0f,
            null,
            null,
            0f,
            hoverIcon,
            0f);

        // The floating label sits 0.355 above the marker and shows only the death-point text. The
        // player summary appears only in the tooltip.
        AddLabel(
            "PlayerDeathLocation",
            deathPointLabel,
            pos + Vector3.up * 0.355f,
            DeathViz3DStyle.DeathColor);

        return 1;
    }
}
