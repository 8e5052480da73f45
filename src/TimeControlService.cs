/*
 * Freezes the game by setting Time.timeScale to 0 and later puts the saved scale back. Pause
 * records the current scale only when not already paused. Restore applies the saved scale, or 1 if
 * none was saved. Reset clears the saved state without touching Time.timeScale.
 */
using BepInEx.Logging;
using RoR2;
using UnityEngine;

/// <summary>
/// DeathViz time-freeze control.
///
/// Freezes through Unity Time.timeScale and remembers the previous scale
/// so it can be restored when the freeze ends.
/// </summary>
public class TimeControlService
{
    public bool IsPaused { get; private set; } = false;

    private float previousTimeScale = 1f;
    private bool hasPreviousTimeScale = false;

    public void Pause(ManualLogSource logger)
    {
        // Without this guard, a second Pause would save 0 as the previous scale, and Restore would
        // then leave the game frozen.
        if (IsPaused)
            return;

        previousTimeScale = Time.timeScale;
        hasPreviousTimeScale = true;
        Time.timeScale = 0f;
        IsPaused = true;

        logger?.LogInfo($"DeathViz TimeControl: paused. previous_time_scale={previousTimeScale}");
    }

    public void Restore(ManualLogSource logger)
    {
        // Does nothing unless a pause is active or a scale is still saved, so calling Restore
        // repeatedly is harmless.
        if (!IsPaused && !hasPreviousTimeScale)
            return;

        Time.timeScale = hasPreviousTimeScale ? previousTimeScale : 1f;
        IsPaused = false;
        hasPreviousTimeScale = false;
        previousTimeScale = 1f;

        logger?.LogInfo($"DeathViz TimeControl: restored. time_scale={Time.timeScale}");
    }

    /// <summary>
    /// Only clears bookkeeping. If it is called while paused, Time.timeScale stays at 0.
    /// </summary>
    public void Reset()
    {
        IsPaused = false;
        hasPreviousTimeScale = false;
        previousTimeScale = 1f;
    }
}
