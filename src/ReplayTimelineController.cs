/*
 * Drives a replay cursor over a time window that ends at the player's death and draws the replay
 * panel for it. BuildDataOnly must run first: it stores the telemetry and input source, sets the
 * window and marks the controller ready, and until then Update and OnGUI return at once. Update
 * moves the cursor each frame from toggle, scrub and jump input plus autoplay, then clamps it into
 * the window. OnGUI draws the progress bar, damage markers and button row from that cursor, and
 * the cursor accessors forward the current time to DeathVizReplaySampleResolver.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class ReplayTimelineController
{
    private RunTelemetry telemetry;
    private VizInputController input;
    /// <summary>
    /// Id of the killer from the death record; it stays empty when there is none, which makes the
    /// killer position lookup return false.
    /// </summary>
    private string killerId = "";

    private float startT = 0f;
    private float endT = 0f;

    private float cursorT = 0f;

    private bool ready = false;
    private bool playing = false;

    /// <summary>
    /// Scrub rate in replay seconds per real second; holding Shift triples it to 6.
    /// </summary>
    private const float ScrubSpeedSecondsPerSecond = 2.0f;
    private const float PlaybackSpeed = 1.0f;
    private const float TimelineDamageMarkerWidth = 2f;
    private const float TimelineKillingMarkerWidth = 3f;
    private const float TimelineMarkerTimeTolerance = 0.001f;

    /// <summary>
    /// Maps a bar pixel column to whether a killing blow landed there. It is rebuilt on each draw,
    /// so several hits on one column draw a single marker.
    /// </summary>
    private readonly Dictionary<int, bool> timelineHitMarkerPixels =
        new Dictionary<int, bool>();

    public float CursorTime
    {
        get => cursorT;
    }

    public float WindowStartTime
    {
        get => startT;
    }

    public float DeathTime
    {
        get => endT;
    }

    public bool IsPlaying
    {
        get => playing;
    }

    public bool IsReady
    {
        get => ready;
    }

    /// <summary>
    /// Zero at death and negative before it. Example: a cursor at 8 with death at 10 gives -2.
    /// </summary>
    public float CursorSecondsBeforeDeath
    {
        get => cursorT - endT;
    }

    public void Pause()
    {
        playing = false;
    }

    /// <summary>
    /// Clears first, so a call with missing telemetry, death record or input leaves the controller
    /// not ready. Example: a death at t=10 with a 15 s window gives startT = max(0, -5) = 0. The
    /// cursor starts at death time and playback stays off.
    /// </summary>
    public void BuildDataOnly(RunTelemetry telemetry, VizInputController input)
    {
        Clear();

        if (telemetry == null || telemetry.death == null || input == null)
            return;

        this.telemetry = telemetry;
        this.input = input;
        this.killerId = telemetry.death.killer != null
            ? telemetry.death.killer.id
            : "";

        this.endT = telemetry.death.t;
        this.startT = Mathf.Max(0f, this.endT - TelemetryConstants.SlidingWindowSeconds);
        this.cursorT = this.endT;

        this.ready = true;
        this.playing = false;
    }

    public void Clear()
    {
        telemetry = null;
        input = null;
        killerId = "";
        startT = 0f;
        endT = 0f;
        cursorT = 0f;
        ready = false;
        playing = false;
        timelineHitMarkerPixels.Clear();
    }

    public void Update()
    {
        if (!ready)
            return;

        bool cursorChanged = false;

        // The toggle is read before scrubbing, so a scrub held in the same frame cancels the
        // playback just started.
        if (input.ToggleReplayPressed())
        {
            playing = !playing;
            cursorChanged = true;
        }

        float scrubSpeed = ScrubSpeedSecondsPerSecond;

        // Shift keys are polled directly from Unity input rather than through the input
        // controller.
        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
        {
            scrubSpeed *= 3.0f;
        }

        if (input.ScrubBackwardHeld())
        {
            // Unscaled delta time keeps scrubbing and playback moving even when Time.timeScale is
            // zero.
            cursorT -= scrubSpeed * Time.unscaledDeltaTime;
            playing = false;
            cursorChanged = true;
        }

        if (input.ScrubForwardHeld())
        {
            cursorT += scrubSpeed * Time.unscaledDeltaTime;
            playing = false;
            cursorChanged = true;
        }

        // Jumps are read after scrubbing, so a jump overrides any scrub movement made in the same
        // frame.
        if (input.TimelineStartPressed())
        {
            cursorT = startT;
            playing = false;
            cursorChanged = true;
        }

        if (input.TimelineEndPressed())
        {
            cursorT = endT;
            playing = false;
            cursorChanged = true;
        }

        if (playing)
        {
            cursorT += PlaybackSpeed * Time.unscaledDeltaTime;

            // Autoplay stops on reaching death time, so toggling play while already at the end
            // stops again within the same frame.
            if (cursorT >= endT)
            {
                cursorT = endT;
                playing = false;
            }

            cursorChanged = true;
        }

        if (!cursorChanged)
            return;

        // Scrubbing can push past either end; clamping whenever something changed keeps the cursor
        // inside [startT, endT].
        cursorT = Mathf.Clamp(cursorT, startT, endT);
    }

    public void OnGUI()
    {
        if (!ready)
            return;

        float width = DeathViz3DStyle.ReplayPanelWidth;
        float height = DeathViz3DStyle.ReplayPanelHeight;
        float gap = DeathViz3DStyle.ReplayButtonGap;
        float overallW = width;
        float overallH = height;
        float x = Mathf.Round((Screen.width - overallW) * 0.5f);
        float y = DeathViz3DStyle.ReplayPanelTopMargin;
        float secondsBeforeDeath = cursorT - endT;
        float cursorFraction = Mathf.Clamp01(Mathf.InverseLerp(startT, endT, cursorT));

        var panel = new Rect(x, y, overallW, overallH);
        DeathVizScreenUI.Panel(panel, "REPLAY TIMELINE",
            15);
        DeathVizScreenUI.Label(
            new Rect(x + 15f, y + 28f, overallW - 30f, 22f),
            string.Format("Cursor: {0:0.0}s Before Death", secondsBeforeDeath), 
            14, 
            null,
            TextAlignmentOptions.Left);

        float timelineX = x + 15f;
        float timelineY = y + 55f;
        float timelineW = width - 30f;
        float timelineH = 12f;
        DeathVizScreenUI.FilledRect(
            new Rect(timelineX, timelineY, timelineW, timelineH),
            DeathViz3DStyle.ReplayProgressBarBackground);

        // The fill is skipped below one pixel wide, so a cursor at the window start shows an empty
        // bar.
        float fillW = Mathf.Clamp(timelineW * cursorFraction, 0f, timelineW);
        if (fillW >= 1f)
        {
            DeathVizScreenUI.FilledRect(
                new Rect(timelineX, timelineY, fillW, timelineH),
                DeathViz3DStyle.ReplayProgressBarFill);
        }

        // Markers are drawn over the fill and the outline last, which keeps the border on top.
        DrawTimelineHitMarkers(timelineX, timelineY, timelineW, timelineH);
        DeathVizScreenUI.Outline(
            new Rect(timelineX, timelineY, timelineW, timelineH),
            DeathViz3DStyle.ReplayProgressBarBorder,
            1f);

        float buttonY = y + height + gap;
        float buttonX = x + 15f;
        float buttonW = width - 30f;
        float buttonH = DeathViz3DStyle.ReplayButtonRowHeight;
        // Five equal cells sit below the panel for reverse, forward, home, end and autoplay; only
        // autoplay shows a selected state, tied to playing.
        float buttonCellW = buttonW / 5f;

        DrawTimelineArrowButton(
            buttonX,
            buttonY,
            buttonCellW,
            "timeline.reverse",
            false,
            "Reverse",
            Input.GetKey(input.ScrubBackwardKey));
        DrawTimelineArrowButton(
            buttonX + buttonCellW * 1f,
            buttonY,
            buttonCellW,
            "timeline.forward",
            true,
            "Forward",
            Input.GetKey(input.ScrubForwardKey));
        DrawTimelineButton(
            buttonX + buttonCellW * 2f,
            buttonY,
            buttonCellW,
            "timeline.home",
            "Home",
            44f,
            "0.0 Secs",
            Input.GetKey(input.TimelineStartKey));
        DrawTimelineButton(
            buttonX + buttonCellW * 3f,
            buttonY,
            buttonCellW,
            "timeline.end",
            "End",
            44f,
            "15.0 Secs", 
            Input.GetKey(input.TimelineEndKey));
        DrawTimelineButton(
            buttonX + buttonCellW * 4f,
            buttonY,
            buttonCellW,
            "timeline.autoplay",
            "F9",
            32f,
            "Autoplay",
            Input.GetKey(input.ToggleReplayKey),
            playing);
    }

    private void DrawTimelineHitMarkers(
        float barX,
        float barY,
        float barW,
        float barH)
    {
        timelineHitMarkerPixels.Clear();

        if (telemetry == null ||
            telemetry.events == null ||
            barW <= 0f ||
            barH <= 0f)
        {
            return;
        }

        // Pixel columns run from 0 to maxPixel. Example: barW 300 gives maxPixel 299, and with a
        // window of 0 to 10 an event at t=2.5 lands at round(0.25 × 299) = 75.
        int maxPixel = Mathf.Max(0, Mathf.RoundToInt(barW) - 1);
        bool foundKillingBlow = false;

        for (int i = 0; i < telemetry.events.Count; i++)
        {
            TelemetryEvent evt = telemetry.events[i];

            if (evt == null)
                continue;

            if (evt.type != "damage_taken")
                continue;

            if (!DeathVizHitPolicy.ShouldRenderDamageEvent(telemetry, evt, i))
                continue;

            float eventT = evt.t;

            // Hits up to 0.001 s outside the window are still drawn, clamped to the bar ends.
            if (eventT < startT - TimelineMarkerTimeTolerance ||
                eventT > endT + TimelineMarkerTimeTolerance)
            {
                continue;
            }

            float xFraction = Mathf.Clamp01(
                Mathf.InverseLerp(startT, endT, eventT));
            int pixel = Mathf.Clamp(
                Mathf.RoundToInt(xFraction * maxPixel),
                0,
                maxPixel);

            AddTimelineHitMarkerPixel(pixel, evt.is_killing_blow);

            if (evt.is_killing_blow)
                foundKillingBlow = true;
        }

        // Always mark the moment of death, even when no hit was flagged as the killing blow.
        if (!foundKillingBlow)
        {
            // maxPixel is the column of the death time, at the bar's right end.
            AddTimelineHitMarkerPixel(maxPixel, true);
        }

        // Normal hits are drawn in the first pass and killing blows in the second, so killing
        // markers sit on top of any overlapping normal ones.
        for (int pass = 0; pass < 2; pass++)
        {
            bool drawingKillingBlowPass = pass == 1;

            foreach (KeyValuePair<int, bool> marker in timelineHitMarkerPixels)
            {
                if (marker.Value != drawingKillingBlowPass)
                    continue;

                float markerWidth = drawingKillingBlowPass
                    ? TimelineKillingMarkerWidth
                    : TimelineDamageMarkerWidth;
                float markerCenterX = barX + marker.Key;
                // Keeps the whole marker inside the bar. Example: a killing marker at pixel 299 on
                // a 300-wide bar centres at barX+299, and its left edge barX+297.5 is clamped to
                // barX+297.
                float markerX = Mathf.Clamp(
                    markerCenterX - markerWidth * 0.5f,
                    barX,
                    barX + barW - markerWidth);
                Color markerColor = drawingKillingBlowPass
                    ? DeathViz3DStyle.DeathColor
                    : DeathViz3DStyle.NormalAttackColor;

                DeathVizScreenUI.FilledRect(
                    new Rect(markerX, barY, markerWidth, barH),
                    markerColor);
            }
        }
    }

    /// <summary>
    /// Combines with OR so that a killing flag on a column survives later normal hits on the same
    /// column.
    /// </summary>
    private void AddTimelineHitMarkerPixel(int pixel, bool killing)
    {
        if (timelineHitMarkerPixels.TryGetValue(pixel, out bool existingKilling))
        {
            timelineHitMarkerPixels[pixel] = existingKilling || killing;
            return;
        }

        timelineHitMarkerPixels.Add(pixel, killing);
    }

    private static void DrawTimelineArrowButton(
        float x,
        float y,
        float width,
        string controlId,
        bool pointsRight,
        string label,
        bool inputActive)
    {
        DeathVizScreenUI.StackedArrowControl(
            new Rect(x, y, width, DeathViz3DStyle.ReplayButtonRowHeight),
            controlId,
            pointsRight,
            label,
            inputActive);
    }

    private static void DrawTimelineButton(
        float x,
        float y,
        float width,
        string controlId,
        string keyText,
        float keyWidth,
        string label,
        bool inputActive,
        bool selected = false)
    {
        DeathVizScreenUI.StackedKeyControl(
            new Rect(x, y, width, DeathViz3DStyle.ReplayButtonRowHeight),
            controlId,
            keyText,
            keyWidth,
            label,
            inputActive,
            selected);
    }

    /// <summary>
    /// Uses sample interpolation only, without the death-record position that the trail builders
    /// switch to at death time; it returns false after Clear because telemetry is null.
    /// </summary>
    public bool TryGetPlayerPositionAtCursor(out Vector3 pos)
    {
        return TryGetPlayerPositionAtTime(cursorT, out pos);
    }

    /// <summary>
    /// Health is stepped, not interpolated, and comes from the death record's hp once the cursor
    /// reaches death time.
    /// </summary>
    public bool TryGetPlayerHealthAtCursor(out float health)
    {
        return DeathVizReplaySampleResolver.TryGetPlayerHealthAtTime(
            telemetry,
            cursorT,
            out health);
    }

    public bool TryGetKillerPositionAtCursor(out Vector3 pos)
    {
        return TryGetEnemyPositionAtTime(killerId, cursorT, out pos);
    }

    private bool TryGetPlayerPositionAtTime(float t, out Vector3 pos)
    {
        return DeathVizReplaySampleResolver.TryGetPlayerPositionAtTime(
            telemetry,
            t,
            out pos);
    }

    private bool TryGetEnemyPositionAtTime(string enemyId, float t, out Vector3 pos)
    {
        return DeathVizReplaySampleResolver.TryGetEnemyPositionAtTime(
            telemetry,
            enemyId,
            t,
            out pos);
    }
}
