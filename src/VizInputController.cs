/*
 * Maps each visualization action to a rebindable Unity KeyCode and polls Unity's legacy Input
 * class for it. Toggle and jump actions use GetKeyDown, which is true only on the frame the key
 * goes down. The two scrub actions use GetKey, which is true on every frame the key is held, so
 * scrubbing goes on while held. These checks read the current frame's input, so callers must poll
 * them from per-frame code.
 */
using UnityEngine;

public class VizInputController
{
    /// <summary>
    /// The query methods read these fields on every call, so a reassigned binding takes effect on
    /// the next check.
    /// </summary>
    public KeyCode ToggleDeathViz3DKey = KeyCode.F1;
    public KeyCode ToggleDeathViz2DKey = KeyCode.F5;
    public KeyCode ToggleReplayKey = KeyCode.F9;

    public KeyCode ScrubBackwardKey = KeyCode.LeftArrow;
    public KeyCode ScrubForwardKey = KeyCode.RightArrow;

    public KeyCode TimelineStartKey = KeyCode.Home;
    public KeyCode TimelineEndKey = KeyCode.End;

    // Environment grayscale toggle: defaults to G; rebindable via this surface.
    public KeyCode ToggleEnvironmentGrayscaleKey = KeyCode.G;

    // Visual Legends: defaults to L; rebindable via this surface.
    public KeyCode ToggleLegendsKey = KeyCode.L;

    // Death Analysis: defaults to X; rebindable via this surface.
    public KeyCode ToggleDeathAnalysisKey = KeyCode.X;

    // Reset View: defaults to R; rebindable via this surface.
    public KeyCode ResetViewKey = KeyCode.R;

    public bool ToggleDeathViz3DPressed()
    {
        return Input.GetKeyDown(ToggleDeathViz3DKey);
    }

    public bool ToggleDeathViz2DPressed()
    {
        return Input.GetKeyDown(ToggleDeathViz2DKey);
    }

    public bool ToggleReplayPressed()
    {
        return Input.GetKeyDown(ToggleReplayKey);
    }

    public bool ScrubBackwardHeld()
    {
        return Input.GetKey(ScrubBackwardKey);
    }

    public bool ScrubForwardHeld()
    {
        return Input.GetKey(ScrubForwardKey);
    }

    public bool TimelineStartPressed()
    {
        return Input.GetKeyDown(TimelineStartKey);
    }

    public bool TimelineEndPressed()
    {
        return Input.GetKeyDown(TimelineEndKey);
    }

    public bool ToggleEnvironmentGrayscalePressed()
    {
        return Input.GetKeyDown(ToggleEnvironmentGrayscaleKey);
    }

    public bool ToggleLegendsPressed()
    {
        return Input.GetKeyDown(ToggleLegendsKey);
    }

    public bool ToggleDeathAnalysisPressed()
    {
        return Input.GetKeyDown(ToggleDeathAnalysisKey);
    }

    public bool ResetViewPressed()
    {
        return Input.GetKeyDown(ResetViewKey);
    }
}
