/*
 * Draws the PRESETS screen panel with two rows of radio buttons, one choosing a layer preset and
 * one choosing label density, and writes clicks straight into the given settings object. The
 * shorter OnGUI overloads fill in defaults, and the five-argument one draws nothing unless quick
 * controls are requested. Buttons are disabled through GUI.enabled when the panel is not
 * interactive, and the previous enabled state is restored afterwards.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DeathVizLayerControlsPanel
{
    public void OnGUI(DeathVizLayerSettings settings, bool interactive)
    {
        OnGUI(settings, interactive, true, false, DeathViz3DStyle.LayerPanelY);
    }

    public void OnGUI(DeathVizLayerSettings settings, bool interactive, bool showQuickControls, bool showAdvancedLayers)
    {
        OnGUI(settings, interactive, showQuickControls, showAdvancedLayers, DeathViz3DStyle.LayerPanelY);
    }

    /// <summary>
    /// A null settings object draws nothing, and the panel height is fixed at 104 px.
    /// </summary>
    public void OnGUI(DeathVizLayerSettings settings, bool interactive, bool showQuickControls, bool showAdvancedLayers, float panelY)
    {
        if (settings == null) return;
        if (!showQuickControls)
        {
            return;
        }
        DrawPresetsPanel(settings, interactive, DeathViz3DStyle.LayerPanelX, panelY, DeathViz3DStyle.PresetsPanelWidth, 104f);
    }

    private void DrawPresetsPanel(DeathVizLayerSettings settings, bool interactive, float panelX, float panelY, float panelW, float panelH)
    {
        Rect rect = new Rect(panelX, panelY, panelW, panelH);
        DeathVizScreenUI.Panel(rect, "PRESETS", 15);

        string hint = interactive
            ? "Mouse active: click presets"
            : "Press L to edit presets";
        DeathVizScreenUI.Label(new Rect(panelX + 15f, panelY + 28f, panelW - 30f, 22f), hint, 13,
            null, TextAlignmentOptions.Left);

        // Saving and restoring GUI.enabled keeps the non-interactive state from carrying into GUI
        // drawn after this panel.
        bool oldEnabled = GUI.enabled;
        GUI.enabled = interactive;

        float x = panelX + 16f;
        float y = panelY + 55f;
        float rowW = panelW - 32f;
        float rowH = DeathViz3DStyle.LayerPanelRowHeight;

        DrawPresetControls(settings, x, y, rowW, rowH);
        y += rowH;
        DrawLabelDensityControls(settings, x, y, rowW, rowH);

        GUI.enabled = oldEnabled;
    }

    /// <summary>
    /// The row label takes 84 px and the buttons start right after it; the Full button sits at
    /// controlX + 66, which is the 60 px Min width plus the 6 px gap.
    /// </summary>
    private void DrawPresetControls(DeathVizLayerSettings settings, float x, float y, float width, float row)
    {
        float labelW = 84f;
        float controlX = x + labelW;
        float buttonY = y;
        float buttonH = Mathf.Max(20f, row - 2f);
        float gap = 6f;

        DrawRowLabel(new Rect(x, y, labelW, row), "Preset:");

        DrawPresetButton(settings, new Rect(controlX, buttonY, 60f, buttonH), "Min", DeathVizLayerPreset.Minimal);
        DrawPresetButton(settings, new Rect(controlX + 60f + gap, buttonY, 64f, buttonH), "Full", DeathVizLayerPreset.FullAnalysis);
    }

    /// <summary>
    /// Clicking the preset that is already selected calls ApplyPreset again, which resets every
    /// layer flag to that preset's values.
    /// </summary>
    private void DrawPresetButton(DeathVizLayerSettings settings, Rect rect, string label, DeathVizLayerPreset preset)
    {
        bool selected = settings.ActivePreset == preset;
        if (DrawRadioButton(rect, label, selected)) settings.ApplyPreset(preset);
    }

    /// <summary>
    /// Buttons go left to right: None at controlX, Min at controlX + 64 and Full at controlX + 118,
    /// each followed by a 6 px gap.
    /// </summary>
    private void DrawLabelDensityControls(DeathVizLayerSettings settings, float x, float y, float width, float row)
    {
        float labelW = 84f;
        float controlX = x + labelW;
        float buttonH = Mathf.Max(20f, row - 2f);
        float gap = 6f;

        DrawRowLabel(new Rect(x, y, labelW, row), "Show Labels:");

        DrawLabelDensityButton(settings, new Rect(controlX, y, 58f, buttonH), "None", DeathVizLabelDensityMode.None);
        DrawLabelDensityButton(settings, new Rect(controlX + 58f + gap, y, 48f, buttonH), "Min", DeathVizLabelDensityMode.Minimal);
        DrawLabelDensityButton(settings, new Rect(controlX + 58f + gap + 48f + gap, y, 48f, buttonH), "Full", DeathVizLabelDensityMode.All);
    }

    /// <summary>
    /// Unlike presets, clicking the current density again does nothing, and changing density leaves
    /// ActivePreset untouched.
    /// </summary>
    private void DrawLabelDensityButton(DeathVizLayerSettings settings, Rect rect, string label, DeathVizLabelDensityMode mode)
    {
        bool selected = settings.LabelDensity == mode;
        if (DrawRadioButton(rect, label, selected) && settings.LabelDensity != mode)
        {
            settings.LabelDensity = mode;
        }
    }

    private bool DrawRadioButton(Rect rect, string label, bool selected)
    {
        return DeathVizScreenUI.RadioButton(rect, label, selected, 14);
    }

    private void DrawRowLabel(Rect rect, string text)
    {
        DeathVizScreenUI.Label(rect, text, 13, null, TextAlignmentOptions.Left);
    }
}
