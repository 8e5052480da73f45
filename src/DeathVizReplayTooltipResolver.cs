/*
 * Groups damage-over-time hits from a run's events so that repeated ticks of one effect can be
 * handled as a stack. The policy filters events through caller-supplied callbacks and keys each
 * dot event by its chain id, or else by attacker and skill. It returns a lookup from event index
 * to a shared group whose ticks are sorted by time. Groups then answer cursor-relative questions:
 * which tick is latest, how many ticks have landed and their summed damage.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class DeathVizReplayHoverTarget
{
    public string layerKey;
    public string text;

    public Vector3 worldPos;
    public Color color;

    public GameObject sourceObject;
    public LineRenderer sourceLine;
    public List<Vector3> pathPoints;
    public string projectileId;
    public ProjectileTrack projectileTrack;

    public float radiusPixels;
    public float worldRadius;
    public float pathRadiusPixels;
    public Texture2D icon;
}

/// <summary>
/// Keeps the event together with its index in telemetry.events; the index breaks ties in time order
/// and identifies the tick in GetStackIndex.
/// </summary>
public sealed class DeathVizDotReplayTick
{
    public int eventIndex;
    public TelemetryEvent evt;
}

public sealed class DeathVizDotReplayGroup
{
    public readonly List<DeathVizDotReplayTick> ticks = new List<DeathVizDotReplayTick>();

    public void SortTicks()
    {
        // Sorts by ascending event time, with null ticks or null events placed last, and falls
        // back to event index on equal times. Example: two ticks at t=3.0 with indices 7 and 4
        // sort as 4, then 7.
        ticks.Sort((a, b) =>
        {
            float aTime = a != null && a.evt != null ? a.evt.t : float.MaxValue;
            float bTime = b != null && b.evt != null ? b.evt.t : float.MaxValue;
            int timeOrder = aTime.CompareTo(bTime);
            if (timeOrder != 0) return timeOrder;
            int ai = a != null ? a.eventIndex : int.MaxValue;
            int bi = b != null ? b.eventIndex : int.MaxValue;
            return ai.CompareTo(bi);
        });
    }

    /// <summary>
    /// Position of the event in the tick list (its sorted order after SortTicks), or -1 when the
    /// event is not in this group.
    /// </summary>
    public int GetStackIndex(int eventIndex)
    {
        for (int i = 0; i < ticks.Count; i++)
        {
            DeathVizDotReplayTick tick = ticks[i];
            if (tick != null && tick.eventIndex == eventIndex)
                return i;
        }
        return -1;
    }

    public DeathVizDotReplayTick GetFirstTick()
    {
        return ticks.Count > 0 ? ticks[0] : null;
    }

    public DeathVizDotReplayTick GetLatestVisibleTick(float cursorTime)
    {
        DeathVizDotReplayTick latest = null;
        for (int i = 0; i < ticks.Count; i++)
        {
            DeathVizDotReplayTick tick = ticks[i];
            if (tick == null || tick.evt == null) continue;
            // The early break depends on SortTicks having run; the 0.001 s slack counts a tick
            // that lands at the cursor time as visible.
            if (tick.evt.t > cursorTime + 0.001f) break;
            latest = tick;
        }
        return latest;
    }

    public DeathVizDotReplayTick GetVisibleSummary(
        float cursorTime,
        out int tickCount,
        out float totalDamage)
    {
        DeathVizDotReplayTick latest = null;
        tickCount = 0;
        totalDamage = 0f;

        for (int i = 0; i < ticks.Count; i++)
        {
            DeathVizDotReplayTick tick = ticks[i];
            if (tick == null || tick.evt == null) continue;
            if (tick.evt.t > cursorTime + 0.001f) break;

            latest = tick;
            tickCount++;
            // Negative values still count as ticks but add nothing. Example: ticks t=1 (5), t=2
            // (-1) and t=3 (4) with cursor 2 give count 2, total 5 and the t=2 tick.
            totalDamage += Mathf.Max(0f, tick.evt.value);
        }

        return latest;
    }
}

public static class DeathVizDotReplayPolicy
{
    /// <summary>
    /// Each included dot event's index maps to its group, so several indices share one group
    /// object. Returns an empty lookup when telemetry, its events or either callback is null.
    /// </summary>
    public static Dictionary<int, DeathVizDotReplayGroup> BuildGroupLookup(
        RunTelemetry telemetry,
        RegistryService registryService,
        Func<TelemetryEvent, int, bool> shouldInclude,
        Func<TelemetryEvent, string> resolveHitKind)
    {
        var result = new Dictionary<int, DeathVizDotReplayGroup>();
        if (telemetry == null || telemetry.events == null || shouldInclude == null || resolveHitKind == null)
            return result;

        var groups = new Dictionary<string, DeathVizDotReplayGroup>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < telemetry.events.Count; i++)
        {
            TelemetryEvent evt = telemetry.events[i];
            if (!shouldInclude(evt, i))
                continue;

            if (DeathVizHitPolicy.NormalizeHitKind(resolveHitKind(evt)) != "dot")
                continue;

            string key = BuildGroupKey(evt, i, registryService);
            if (!groups.TryGetValue(key, out DeathVizDotReplayGroup group))
            {
                group = new DeathVizDotReplayGroup();
                groups.Add(key, group);
            }

            group.ticks.Add(new DeathVizDotReplayTick { eventIndex = i, evt = evt });
            result[i] = group;
        }

        // Sorting runs once after all ticks are collected, so tick order does not depend on the
        // order of events in the list.
        foreach (DeathVizDotReplayGroup group in groups.Values)
            group.SortTicks();

        return result;
    }

    /// <summary>
    /// A dot_chain_id groups ticks directly; otherwise attacker and skill are joined. Example:
    /// attacker_id " Wolf_1" with display name "Bleed" gives "wolf_1|bleed". The per-index fallback
    /// keeps an event with no usable attacker field in its own group.
    /// </summary>
    private static string BuildGroupKey(TelemetryEvent e, int eventIndex, RegistryService registryService)
    {
        if (e == null)
            return "dot-event:" + eventIndex;
        if (!string.IsNullOrWhiteSpace(e.dot_chain_id))
            return "dot-chain|" + NormalizeKeyPart(e.dot_chain_id);

        string attackerId = FirstNonEmpty(e.attacker_id, e.inflictor_id, e.attacker_type,
            "dot-event:" + eventIndex);
        string skillDescription = FirstNonEmpty(registryService != null ? registryService.ResolveAttackDisplayName(e) : "",
            e.inflictor_type, e.inflictor_name, e.attacker_weapon_state,
            e.unknown_signature, "dot");

        return NormalizeKeyPart(attackerId) + "|" + NormalizeKeyPart(skillDescription);
    }

    private static string FirstNonEmpty(params string[] values)
    {
        for (int i = 0; i < values.Length; i++)
        {
            if (!string.IsNullOrWhiteSpace(values[i]))
                return values[i];
        }

        return "";
    }

    private static string NormalizeKeyPart(string value)
    {
        // Trims and lowercases so that key parts match regardless of spacing and case; blank parts
        // become "unknown".
        return string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim().ToLowerInvariant();
    }
}
