/*
 * Converts telemetry arrays into vectors and turns raw registry and attack-kind strings into the
 * wording shown on the panel.
 */
using UnityEngine;

public static class VizUtil
{
    /// <summary>
    /// A null array or one shorter than three becomes the origin; elements beyond the third are
    /// ignored.
    /// </summary>
    public static Vector3 Vec3(float[] arr)
    {
        if (arr == null || arr.Length < 3)
            return Vector3.zero;

        return new Vector3(arr[0], arr[1], arr[2]);
    }

    /// <summary>
    /// Both names return the same text, taken from DeathVizHitPolicy.
    /// </summary>
    public static string HumanizeAttackKind(string attackKind)
    {
        return HumanizeAttackKindForPanel(attackKind);
    }

    public static string HumanizeAttackKindForPanel(string attackKind)
    {
        return DeathVizHitPolicy.GetImpactDisplayName(attackKind);
    }

    /// <summary>
    /// Matching is trimmed and case-insensitive, so " High " gives "high confidence"; unknown
    /// values are returned trimmed and otherwise unchanged.
    /// </summary>
    public static string HumanizeRegistryConfidence(string confidence)
    {
        if (string.IsNullOrWhiteSpace(confidence))
            return "unknown confidence";

        switch (confidence.Trim().ToLowerInvariant())
        {
            case "high":
                return "high confidence";

            case "medium":
                return "medium confidence";

            case "low":
                return "low confidence";

            case "exact":
                return "exact match";

            default:
                return confidence.Trim();
        }
    }

    /// <summary>
    /// Known phrases are found by substring in a fixed order, and the first match wins.
    /// Unrecognized reasons are returned trimmed.
    /// </summary>
    public static string HumanizeRegistryReason(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
            return "matched against available death evidence";

        string cleaned = reason.Trim();

        if (ContainsIgnoreCase(cleaned, "Exact registry id match"))
            return "exactly matched previously observed attack evidence";

        if (ContainsIgnoreCase(cleaned, "Best fuzzy registry match"))
            return "matched the closest previously observed attack evidence";

        if (ContainsIgnoreCase(cleaned, "No registry match"))
            return "no matching attack has been learned yet";

        if (ContainsIgnoreCase(cleaned, "No valid enemy type"))
            return "killer information was incomplete";

        return cleaned;
    }

    private static bool ContainsIgnoreCase(string source, string value)
    {
        // A blank source or search value never counts as a match.
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(value))
            return false;

        return source.IndexOf(value, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
