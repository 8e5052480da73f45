/*
 * Decides which death-visualisation labels are drawn and ranks overlapping markers for hover
 * picking, working from a layer key and the label text with its bold and size tags stripped. Layer
 * keys are checked before text throughout, so a known key fixes the answer whatever the text says.
 * BuildHoverScore packs tier, priority, clamped distance and depth into a score that
 * IsBetterHoverCandidate compares with the current best. BuildBlockedRects lists the screen areas
 * covered by HUD panels, using visibility flags pushed in earlier through the static setters.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public static class DeathVizLabelPolicy
{
    /// <summary>
    /// Shared static state: both flags start false and keep the last value set until they are
    /// changed.
    /// </summary>
    private static bool legendsPanelVisible;
    private static bool deathAnalysisPanelVisible;

    public static void SetLegendsPanelVisible(bool visible)
    {
        legendsPanelVisible = visible;
    }

    public static void SetDeathAnalysisPanelVisible(bool visible)
    {
        deathAnalysisPanelVisible = visible;
    }

    /// <summary>
    /// Any enum value outside the three listed draws nothing.
    /// </summary>
    public static bool ShouldDrawForDensity(DeathVizLabelDensityMode density, string layerKey, string text)
    {
        switch (density)
        {
            case DeathVizLabelDensityMode.None:
                return false;
            case DeathVizLabelDensityMode.Minimal:
                return IsMinimalStaticLabel(layerKey, text);
            case DeathVizLabelDensityMode.All:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Minimal density keeps the death point, killer, projectile spawn and path, attack replay and
    /// the eight hit-evidence layers, judged by layer key alone.
    /// </summary>
    private static bool IsMinimalStaticLabel(string layerKey, string text)
    {
        if (layerKey == DeathVizLayerControls.PlayerDeathLocation) return true;
        if (layerKey == DeathVizLayerControls.Killer) return true;
        if (layerKey == DeathVizLayerControls.ProjectileSpawn) return true;
        if (layerKey == DeathVizLayerControls.ProjectilePath) return true;
        if (layerKey == DeathVizLayerControls.AttackEventReplay) return true;
        if (IsHitEvidenceLayer(layerKey)) return true;
        return false;
    }

    /// <summary>
    /// All of these path layers count as important in IsImportant and land in hover tier 1.
    /// </summary>
    private static bool IsPathEndpointLayer(string layerKey)
    {
        return layerKey == DeathVizLayerControls.PlayerPath
            || layerKey == DeathVizLayerControls.KillerPath
            || layerKey == DeathVizLayerControls.ProjectilePath
            || layerKey == DeathVizLayerControls.AttackerMovementPaths
            || layerKey == DeathVizLayerControls.AttackerReplayPaths
            || layerKey == DeathVizLayerControls.SawOnlyMovementPaths
            || layerKey == DeathVizLayerControls.SawOnlyReplayPaths;
    }

    private static bool IsHitEvidenceLayer(string layerKey)
    {
        return layerKey == DeathVizLayerControls.ProjectileHits
            || layerKey == DeathVizLayerControls.MeleeHits
            || layerKey == DeathVizLayerControls.BeamConeHits
            || layerKey == DeathVizLayerControls.AoeGroundHits
            || layerKey == DeathVizLayerControls.AoeBlastHits
            || layerKey == DeathVizLayerControls.DotHits
            || layerKey == DeathVizLayerControls.EnvironmentalHits
            || layerKey == DeathVizLayerControls.UnknownHits;
    }

    /// <summary>
    /// Text is matched against fixed uppercase prefixes after stripping, so "&lt;b&gt;KILLING
    /// SHOT&lt;/b&gt;" counts but "killing shot" does not. The " HIT" test needs its leading space,
    /// so "MELEE HIT" matches while text starting with "HIT" does not.
    /// </summary>
    public static bool IsImportant(string layerKey, string text)
    {
        if (layerKey == DeathVizLayerControls.PlayerDeathLocation) return true;
        if (layerKey == DeathVizLayerControls.Killer) return true;
        if (layerKey == DeathVizLayerControls.KillerStart) return true;
        if (layerKey == DeathVizLayerControls.Attackers) return true;
        if (layerKey == DeathVizLayerControls.SawButDidNotAttack) return true;
        if (layerKey == DeathVizLayerControls.AttackEventReplay) return true;
        if (IsPathEndpointLayer(layerKey)) return true;

        // Hit-evidence layers only count when their text is non-empty, because the
        // IsHitEvidenceLayer check below comes after this return.
        if (string.IsNullOrEmpty(text)) return false;

        string plainText = StripRichText(text);
        return plainText.StartsWith("DEATH POINT")
            || plainText.StartsWith("KILLER")
            || plainText.StartsWith("KILLING ")
            || plainText.StartsWith("KILLING SHOT")
            || plainText.StartsWith("KILLING HIT")
            || plainText.StartsWith("KILLING PROJECTILE")
            || plainText.StartsWith("ATTACK:")
            || plainText.StartsWith("PROJECTILE HIT")
            || plainText.StartsWith("PROJECTILE SPAWN")
            || plainText.Contains(" HIT")
            || plainText.Contains("BURN / DOT")
            || IsHitEvidenceLayer(layerKey);
    }

    /// <summary>
    /// Known keys return fixed ranks from 1000 down to 600 before any text is read, and only other
    /// keys fall through to the text rules. For example, "&lt;b&gt;KILLER&lt;/b&gt; X" strips to
    /// "KILLER X" and gets 950. Text checks run in order, so text holding both KILLER and SAW ranks
    /// 950.
    /// </summary>
    public static int GetPriority(string layerKey, string text)
    {
        if (layerKey == DeathVizLayerControls.PlayerDeathLocation) return 1000;
        if (layerKey == DeathVizLayerControls.Killer) return 950;
        if (layerKey == DeathVizLayerControls.KillerPath) return 930;
        if (layerKey == DeathVizLayerControls.AttackEventReplay) return 925;
        if (layerKey == DeathVizLayerControls.PlayerPath) return 900;
        if (layerKey == DeathVizLayerControls.AttackerReplayPaths || layerKey == DeathVizLayerControls.AttackerMovementPaths || layerKey == DeathVizLayerControls.Attackers) return 850;
        if (IsHitEvidenceLayer(layerKey)) return 800;
        if (layerKey == DeathVizLayerControls.ProjectilePath) return 775;
        if (layerKey == DeathVizLayerControls.KillerStart) return 725;
        if (layerKey == DeathVizLayerControls.PlayerStart) return 700;
        if (layerKey == DeathVizLayerControls.SawOnlyReplayPaths || layerKey == DeathVizLayerControls.SawOnlyMovementPaths || layerKey == DeathVizLayerControls.SawButDidNotAttack) return 675;
        if (layerKey == DeathVizLayerControls.ProjectileSpawn) return 650;
        if (layerKey == DeathVizLayerControls.DeathCandidates) return 600;

        if (!string.IsNullOrEmpty(text))
        {
            string plainText = StripRichText(text);
            if (plainText.StartsWith("DEATH POINT")) return 1000;
            if (plainText.StartsWith("KILLER")) return 950;
            if (plainText.StartsWith("ATTACK:") || plainText.StartsWith("KILLING")) return 925;
            if (plainText.StartsWith("PLAYER")) return 900;
            if (plainText.StartsWith("ATTACKER") || plainText.Contains("ATTACKER")) return 850;
            if (plainText.StartsWith("SAW") || plainText.Contains("SAW")) return 675;
        }

        // PassiveEnemies is tested after the text rules, so a passive-enemy label containing
        // "ATTACKER" still ranks 850; anything unmatched gets 500.
        if (layerKey == DeathVizLayerControls.PassiveEnemies) return 250;
        return 500;
    }

    /// <summary>
    /// A candidate more than 1 unit nearer wins outright, e.g. 8.9 against 10. Within the 1-unit
    /// band, e.g. 9.5 against 10, it wins only with a strictly higher priority.
    /// </summary>
    public static bool IsBetterHoverCandidate(
        float candidateDistance,
        int candidatePriority,
        float bestDistance,
        int bestPriority)
    {
        if (candidateDistance < bestDistance - 1f) return true;
        return Mathf.Abs(candidateDistance - bestDistance) <= 1f &&
               candidatePriority > bestPriority;
    }

    /// <summary>
    /// At most one +100 applies, since the three tests share one branch, and player replay trails
    /// add 25. A Killer-layer label "KILLER: X" scores 950 + 100 = 1050.
    /// </summary>
    public static DeathVizHoverScore BuildHoverScore(string layerKey, string text, float normalizedDistance, float depth)
    {
        string plainText = StripRichText(text);
        int priority = GetPriority(layerKey, plainText);
        if (plainText.Contains("KILLING ") || plainText.Contains("KILLING SHOT") || plainText.Contains("KILLER:"))
        {
            priority += 100;
        }
        if (plainText.StartsWith("PLAYER REPLAY TRAIL"))
        {
            priority += 25;
        }

        // A depth of zero or less becomes float.MaxValue, which makes that candidate lose any
        // depth tie-break.
        return new DeathVizHoverScore
        {
            tier = GetHoverTier(layerKey, plainText),
            priority = priority,
            normalizedDistance = Mathf.Clamp01(normalizedDistance),
            depth = depth > 0f ? depth : float.MaxValue
        };
    }

    /// <summary>
    /// The order is tier, then distance, then priority, then depth. A higher tier always wins.
    /// Otherwise the candidate must be nearer by more than 0.05 to win on distance, so 0.30 against
    /// 0.33 falls in the band and goes to priority. Equal priorities go to the one nearer by more
    /// than 0.01 in depth.
    /// </summary>
    public static bool IsBetterHoverCandidate(DeathVizHoverScore candidate, DeathVizHoverScore best, bool hasBest)
    {
        if (!hasBest) return true;
        if (candidate.tier != best.tier) return candidate.tier > best.tier;
        if (candidate.normalizedDistance < best.normalizedDistance - 0.05f)
        {
            return true;
        }
        if (Mathf.Abs(candidate.normalizedDistance - best.normalizedDistance) <= 0.05f)
        {
            if (candidate.priority != best.priority) return candidate.priority > best.priority;
            return candidate.depth < best.depth - 0.01f;
        }
        return false;
    }

    /// <summary>
    /// Tiers run from 0 to 4. The killer-to-death tether drops to 0, so any other marker beats it.
    /// Projectile spawns and end positions rise to 4, replay, projectile path and hit layers take
    /// 3, key actor markers take 2, and the rest take 1.
    /// </summary>
    private static int GetHoverTier(string layerKey, string plainText)
    {
        if (!string.IsNullOrEmpty(plainText) && plainText.Contains("KILLER TO DEATH TETHER"))
        {
            return 0;
        }

        if (layerKey == DeathVizLayerControls.ProjectileSpawn ||
            (!string.IsNullOrEmpty(plainText) &&
             (plainText.StartsWith("PROJECTILE END POSITION") ||
              plainText.StartsWith("PROJECTILE REPLAY END POSITION"))))
        {
            return 4;
        }

        if (layerKey == DeathVizLayerControls.AttackEventReplay ||
            layerKey == DeathVizLayerControls.ProjectilePath ||
            IsHitEvidenceLayer(layerKey))
        {
            return 3;
        }

        if (layerKey == DeathVizLayerControls.PlayerDeathLocation ||
            layerKey == DeathVizLayerControls.Killer ||
            layerKey == DeathVizLayerControls.Attackers ||
            layerKey == DeathVizLayerControls.SawButDidNotAttack ||
            layerKey == DeathVizLayerControls.ProjectileSpawn ||
            layerKey == DeathVizLayerControls.DeathCandidates)
        {
            return 2;
        }

        if (IsPathEndpointLayer(layerKey))
        {
            return 1;
        }

        return 1;
    }

    /// <summary>
    /// Returns a new list on each call. The death-analysis panel is included only when the caller
    /// asks for it and its flag is set, and the legends panel whenever its flag is set. The replay
    /// HUD and control strip rectangles are always added.
    /// </summary>
    public static List<Rect> BuildBlockedRects(bool includeDeathAnalysisPanel)
    {
        List<Rect> blocked = new List<Rect>();

        if (includeDeathAnalysisPanel && deathAnalysisPanelVisible)
        {
            float width = DeathViz3DStyle.DeathAnalysisPanelWidth;
            float height = DeathViz3DStyle.DeathAnalysisPanelHeight;
            float x = 20f;
            // Places the panel 20 px in from the Screen.height edge, clamped so y is at least 20;
            // a 1080 px screen and a 400 px panel give y = 1080 - 400 - 20 = 660.
            float y = Mathf.Max(20f, Screen.height - height - 20f);
            blocked.Add(new Rect(x, y, width, height));
        }

        if (legendsPanelVisible)
        {
            blocked.Add(DeathViz3DStyle.GetLegendsPanelRect());
        }

        float topHudHeight = 140f;
        blocked.Add(new Rect((Screen.width - DeathViz3DStyle.ReplayPanelWidth) * 0.5f, DeathViz3DStyle.ReplayPanelTopMargin, DeathViz3DStyle.ReplayPanelWidth, topHudHeight));

        // The strip keeps 20 px side margins on screens narrower than its width plus 40, and it
        // stays centred.
        float bottomWidth = Mathf.Min(DeathViz3DStyle.ControlStripWidth, Screen.width - 40f);
        blocked.Add(new Rect((Screen.width - bottomWidth) * 0.5f, Screen.height - DeathViz3DStyle.ControlStripHeight - DeathViz3DStyle.ControlStripBottomMargin, bottomWidth, DeathViz3DStyle.ControlStripHeight));

        return blocked;
    }

    /// <summary>
    /// Removes only these four literal tags and trims whitespace; other tags stay. Null or empty
    /// input gives an empty string, so callers can match prefixes without null checks.
    /// </summary>
    public static string StripRichText(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return text.Replace("<b>", "")
            .Replace("</b>", "")
            .Replace("<size=11>", "")
            .Replace("</size>", "")
            .Trim();
    }
}
