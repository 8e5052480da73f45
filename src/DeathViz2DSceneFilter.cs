/*
 * Hides selected scene renderers from the camera this component sits on, for the length of each
 * render. OnPreCull sets forceRenderingOff on a cached candidate list, and OnPostRender writes
 * back the saved flags. The candidate list comes from a scene-wide Renderer scan, repeated at most
 * every 0.5 s of unscaled time unless the list is empty or has been cleared. A renderer is chosen
 * by matching its normalized name and material text against fixed teleporter-zone tokens,
 * caller-supplied tokens, and ward or buff tokens. Ward matches also add names to a learned set
 * that callers can read back; overlay-layer renderers and body models under a CharacterBody are
 * kept.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RoR2;

/// <summary>
/// Self-contained scene cleanup for the fixed-angle 2D page renderer.
/// It attaches to the snapshot camera and temporarily hides broad gameplay renderer families,
/// including learned gameplay volumes like wards that would otherwise become huge white diffuse shapes.
/// </summary>
public sealed class DeathViz2DSceneFilter : MonoBehaviour
{
    /// <summary>
    /// Renderers hidden during the current render, paired by index with
    /// previousForceRenderingOffStates; both are appended together and cleared together by
    /// RestoreHiddenRenderers.
    /// </summary>
    private readonly List<Renderer> hiddenRenderers = new List<Renderer>(64);
    private readonly List<bool> previousForceRenderingOffStates = new List<bool>(64);

    /// <summary>
    /// Renderers chosen by the last scan. Entries become null once their objects are destroyed, and
    /// HideCandidatesForThisCameraRender skips those; clearing this list forces a rescan on the
    /// next render.
    /// </summary>
    private readonly List<Renderer> cachedCandidates = new List<Renderer>(128);
    /// <summary>
    /// Projectors and shadow-casting lights changed by SuppressShadowArtifactsForThisCameraRender,
    /// each paired by index with its prior enabled flag or shadow mode in the list that follows it.
    /// </summary>
    private readonly List<Projector> suppressedProjectors = new List<Projector>(32);
    private readonly List<bool> previousProjectorEnabledStates = new List<bool>(32);
    private readonly List<Light> suppressedShadowLights = new List<Light>(32);
    private readonly List<LightShadows> previousLightShadowModes = new List<LightShadows>(32);

    /// <summary>
    /// Stored already normalized (lowercase letters and digits, at least 3 characters) so they
    /// compare directly against the normalized search text.
    /// </summary>
    private readonly HashSet<string> dataDrivenSuppressionTokens = new HashSet<string>();
    /// <summary>
    /// Normalized ward or buff names gathered from matched renderers; GetLearnedSuppressionTokens
    /// returns a sorted copy.
    /// </summary>
    private readonly HashSet<string> learnedSuppressionTokens = new HashSet<string>();

    private float nextRefreshTime;

    /// <summary>
    /// With 0.5 s, a scan at unscaled time 10.2 holds the candidate list until 10.7, so renderers
    /// spawned in between are not hidden until the next scan.
    /// </summary>
    private const float RefreshIntervalSeconds = 0.5f;

    /// <summary>
    /// All token arrays are matched as substrings of normalized text, so entries must stay
    /// lowercase with no spaces or punctuation or they can never match.
    /// </summary>
    private static readonly string[] StrongNameTokens = new[]
    {
        "teleporterchargingpositionindicator",
        "chargingpositionindicator",
        "teleporterradiusindicator",
        "radiusindicator",
        "holdoutzone",
        "holdoutzonecontroller",
        "zoneindicator",
        "rangeindicator",
        "safezone",
        "chargingradius"
    };

    /// <summary>
    /// Used only together with the word teleporter: a name like TeleporterRing matches, while a
    /// bare ring or a bare teleporter does not.
    /// </summary>
    private static readonly string[] TeleporterNameQualifiers = new[]
    {
        "zone", "radius", "indicator", "charging", "range", "area", "ring", "sphere", "dome", "bubble", "field"
    };

    /// <summary>
    /// Because ward is a substring of every ward entry, the longer ward entries never change the
    /// result; the buff and debuff entries match on their own.
    /// </summary>
    private static readonly string[] LearnableGameplayVolumeTokens = new[]
    {
        "ward",
        "buffward",
        "debuffward",
        "wardindicator",
        "wardradius",
        "wardrange",
        "wardzone",
        "buffzone",
        "debuffzone",
        "buffradius",
        "debuffradius",
        "buffindicator",
        "debuffindicator"
    };

    private static readonly string[] UnstableRendererObjectTokens = new[]
    {
        "particle", "particlesystem", "trail", "tracer", "beam", "laser", "lightning", "muzzle", "impact", "explosion", "blast",
        "spark", "smoke", "dust", "cloud", "decal", "blood", "hitflash", "damageeffect", "visualeffect", "effect", "vfx"
    };

    private static readonly string[] UnstableMaterialTokens = new[]
    {
        "particle", "particles", "softparticle", "trail", "beam", "laser", "lightning", "muzzle", "impact", "explosion", "spark",
        "smoke", "dust", "cloud", "decal", "distortion", "additive", "transparent", "alpha", "hitflash", "visualeffect", "vfx"
    };

    private static readonly string[] NonUsefulLearnedTokenParts = new[]
    {
        "clone", "mesh", "renderer", "particle", "particlesystem", "material", "default", "instance"
    };

    /// <summary>
    /// Empties the cache so the next OnPreCull rescans the scene; hidden renderers and learned
    /// tokens are left as they are.
    /// </summary>
    public void Initialize()
    {
        cachedCandidates.Clear();
        nextRefreshTime = 0f;
    }

    /// <summary>
    /// Replaces the whole token set, and null gives an empty set. Each token is normalized first,
    /// e.g. Holdout Ring_01 becomes holdoutring01, and anything shorter than 3 characters
    /// afterwards is dropped.
    /// </summary>
    public void SetDataDrivenSuppressionTokens(IEnumerable<string> tokens)
    {
        dataDrivenSuppressionTokens.Clear();

        if (tokens != null)
        {
            foreach (string token in tokens)
            {
                string normalized = Normalize(token);
                if (normalized.Length >= 3)
                    dataDrivenSuppressionTokens.Add(normalized);
            }
        }

        // Dropping the cache makes the new tokens apply at the next render instead of after the
        // refresh interval.
        cachedCandidates.Clear();
        nextRefreshTime = 0f;
    }

    /// <summary>
    /// Returns a copy, so callers can change it without touching the learned set.
    /// </summary>
    public List<string> GetLearnedSuppressionTokens()
    {
        List<string> output = new List<string>(learnedSuppressionTokens);
        output.Sort(StringComparer.OrdinalIgnoreCase);
        return output;
    }

    /// <summary>
    /// Writing the flags back here keeps renderers from staying hidden when the component is turned
    /// off between OnPreCull and OnPostRender.
    /// </summary>
    private void OnDisable()
    {
        RestoreHiddenRenderers();
        cachedCandidates.Clear();
    }

    private void OnDestroy()
    {
        RestoreHiddenRenderers();
        cachedCandidates.Clear();
    }

    /// <summary>
    /// Hides the candidate renderers right before the snapshot camera this script is attached to draws.
    /// OnPostRender restores renderers immediately after the snapshot has been drawn.
    /// </summary>
    private void OnPreCull()
    {
        RefreshCandidatesIfNeeded();
        HideCandidatesForThisCameraRender();
    }

    private void OnPostRender()
    {
        RestoreHiddenRenderers();
    }

    /// <summary>
    /// Scans every active Renderer in the scene, which is costly, so the result is reused until
    /// nextRefreshTime.
    /// </summary>
    private void RefreshCandidatesIfNeeded()
    {
        float now = Time.unscaledTime;

        // An empty cache always rescans, so when nothing matches, the scan runs on every render of
        // this camera.
        if (cachedCandidates.Count > 0 && now < nextRefreshTime)
            return;

        nextRefreshTime = now + RefreshIntervalSeconds;
        cachedCandidates.Clear();

        Renderer[] allRenderers = FindObjectsOfType<Renderer>();

        for (int i = 0; i < allRenderers.Length; i++)
        {
            Renderer r = allRenderers[i];
            if (r == null || r.gameObject == null)
                continue;

            // Preserve the DeathViz overlay layer.
            if (r.gameObject.layer == DeathVizEnvironmentFilter.DeathVizOverlayLayer)
                continue;

            // ShouldHideRenderer can add learned tokens as a side effect, so learning happens only
            // during scans.
            if (ShouldHideRenderer(r))
                cachedCandidates.Add(r);
        }
    }

    /// <summary>
    /// Every renderer turned off here is listed with its earlier flag, so RestoreHiddenRenderers in
    /// OnPostRender undoes exactly this pass.
    /// </summary>
    private void HideCandidatesForThisCameraRender()
    {
        // Restoring first matters if an earlier OnPreCull was not followed by OnPostRender:
        // otherwise the recorded state would be the forced true and the renderer would stay hidden
        // after restore.
        RestoreHiddenRenderers();

        for (int i = 0; i < cachedCandidates.Count; i++)
        {
            Renderer r = cachedCandidates[i];
            if (r == null)
                continue;

            // A renderer that was already forced off is recorded as true, so it stays off after
            // restore.
            previousForceRenderingOffStates.Add(r.forceRenderingOff);
            hiddenRenderers.Add(r);
            r.forceRenderingOff = true;
        }
    }

    /// <summary>
    /// Disables each enabled projector and removes shadows from each enabled shadow-casting light
    /// outside the overlay layer, recording every change; a new call first undoes the previous
    /// pass.
    /// </summary>
    private void SuppressShadowArtifactsForThisCameraRender()
    {
        RestoreSuppressedShadowArtifacts();

        Projector[] projectors = FindObjectsOfType<Projector>();

        for (int i = 0; i < projectors.Length; i++)
        {
            Projector p = projectors[i];
            if (p == null || p.gameObject == null || !p.enabled)
                continue;

            if (p.gameObject.layer == DeathVizEnvironmentFilter.DeathVizOverlayLayer)
                continue;

            previousProjectorEnabledStates.Add(p.enabled);
            suppressedProjectors.Add(p);
            p.enabled = false;
        }

        Light[] lights = FindObjectsOfType<Light>();

        for (int i = 0; i < lights.Length; i++)
        {
            Light light = lights[i];
            if (light == null || light.gameObject == null || !light.enabled)
                continue;

            // Lights without shadows are skipped so that only changed lights are recorded.
            if (light.shadows == LightShadows.None)
                continue;

            if (light.gameObject.layer == DeathVizEnvironmentFilter.DeathVizOverlayLayer)
                continue;

            suppressedShadowLights.Add(light);
            previousLightShadowModes.Add(light.shadows);
            light.shadows = LightShadows.None;
        }
    }

    private void RestoreSuppressedShadowArtifacts()
    {
        // Taking the minimum keeps the paired indexing in range; both lists are cleared afterwards
        // either way.
        int projectorCount = Mathf.Min(suppressedProjectors.Count, previousProjectorEnabledStates.Count);

        for (int i = 0; i < projectorCount; i++)
        {
            Projector p = suppressedProjectors[i];
            if (p != null)
                p.enabled = previousProjectorEnabledStates[i];
        }

        suppressedProjectors.Clear();
        previousProjectorEnabledStates.Clear();

        int lightCount = Mathf.Min(suppressedShadowLights.Count, previousLightShadowModes.Count);

        for (int i = 0; i < lightCount; i++)
        {
            Light light = suppressedShadowLights[i];
            if (light != null)
                light.shadows = previousLightShadowModes[i];
        }

        suppressedShadowLights.Clear();
        previousLightShadowModes.Clear();
    }

    private void RestoreHiddenRenderers()
    {
        // Null entries are objects destroyed since they were hidden; they are skipped, but their
        // slots still keep the pairing aligned.
        int count = Mathf.Min(hiddenRenderers.Count, previousForceRenderingOffStates.Count);

        for (int i = 0; i < count; i++)
        {
            Renderer r = hiddenRenderers[i];
            if (r != null)
            {
                r.forceRenderingOff = previousForceRenderingOffStates[i];
            }
        }

        hiddenRenderers.Clear();
        previousForceRenderingOffStates.Clear();
    }

    /// <summary>
    /// Rules are checked in order and the first match wins. Only the last rule, for ward and buff
    /// volumes, records learned tokens, so a ward that also matches a strong token is hidden
    /// without learning.
    /// </summary>
    private bool ShouldHideRenderer(Renderer r)
    {
        if (r == null || r.gameObject == null)
            return false;

        // Character models are kept before any name check, so a body mesh whose name contains a
        // token such as ward is still drawn.
        if (IsCharacterBodyModelRenderer(r))
            return false;

        // The object text joins the renderer's own name and up to five ancestors; the material
        // text joins all material and shader names. Each is normalized into one string.
        string objectText = BuildObjectSearchText(r.transform);
        string materialText = BuildMaterialSearchText(r);

        // Strong fixed rules. These are effectively global offenders.
        if (ContainsStrongToken(objectText) || ContainsStrongToken(materialText))
            return true;

        // Example: a hierarchy Teleporter > ChargingRing gives the text chargingringteleporter,
        // which holds teleporter and ring and so is hidden.
        if (objectText.Contains("teleporter") && ContainsAny(objectText, TeleporterNameQualifiers))
            return true;

        if (materialText.Contains("teleporter") && ContainsAny(materialText, TeleporterNameQualifiers))
            return true;

        // Data-driven suppression, used to hide non-character gameplay volumes that RoR2 still draws.
        if (ContainsDataDrivenSuppressionToken(objectText) || ContainsDataDrivenSuppressionToken(materialText))
            return true;

        // Learned suppression. Ward/buff volume names found here are remembered as learned tokens.
        if (LooksLikeLearnableGameplayVolume(objectText) || LooksLikeLearnableGameplayVolume(materialText))
        {
            // Learning reads the raw names again rather than the joined text, so each name is
            // judged on its own.
            LearnSuppressionTokensFromRenderer(r);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only skinned and plain mesh renderers count, so particle, trail or line renderers under a
    /// CharacterBody are still judged by name.
    /// </summary>
    private static bool IsCharacterBodyModelRenderer(Renderer renderer)
    {
        if (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer))
            return false;

        // Preserve the actual RoR2 body model hierarchy for survivors, enemies, and bosses.
        return renderer.GetComponentInParent<CharacterBody>() != null;
    }

    /// <summary>
    /// Checks in this order: particle, trail and line renderer types, then object-name tokens, then
    /// joined material tokens, then each material and shader name alone.
    /// </summary>
    private bool IsUnstable2DRenderer(Renderer r, string objectText, string materialText)
    {
        if (r == null)
            return false;

        // Renderer types that are inherently unstable for static ortho captures.
        if (IsRendererType(r, "ParticleSystemRenderer"))
            return true;

        if (IsRendererType(r, "TrailRenderer"))
            return true;

        if (IsRendererType(r, "LineRenderer"))
            return true;

        // Name-based debug/effect cleanup.
        if (ContainsAny(objectText, UnstableRendererObjectTokens))
            return true;

        // Material/shader based cleanup. This catches beam, impact, spark, smoke, decal, etc. materials.
        if (ContainsAny(materialText, UnstableMaterialTokens))
            return true;

        // Shader-specific fallback: a visual effect using a particle/trail/decal shader with an unknown object name.
        if (UsesUnstable2DMaterial(r))
            return true;

        return false;
    }

    /// <summary>
    /// Compares type names only, walking up the base classes, so a subclass of the named type also
    /// matches; the namespace is not checked.
    /// </summary>
    private static bool IsRendererType(Renderer renderer, string typeName)
    {
        if (renderer == null || string.IsNullOrEmpty(typeName))
            return false;

        Type current = renderer.GetType();
        while (current != null)
        {
            if (current.Name == typeName)
                return true;

            current = current.BaseType;
        }

        return false;
    }

    /// <summary>
    /// Checks each material name and shader name separately; the name alone is enough, e.g.
    /// Smoke_Add normalizes to smokeadd, which holds smoke.
    /// </summary>
    private bool UsesUnstable2DMaterial(Renderer r)
    {
        if (r == null)
            return false;

        Material[] mats = r.sharedMaterials;
        if (mats == null)
            return false;

        for (int i = 0; i < mats.Length; i++)
        {
            Material m = mats[i];
            if (m == null)
                continue;

            string materialName = Normalize(m.name);
            string shaderName = m.shader != null ? Normalize(m.shader.name) : string.Empty;

            if (ContainsAny(materialName, UnstableMaterialTokens))
                return true;

            if (ContainsAny(shaderName, UnstableMaterialTokens))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Plain substring test of each token against the joined text, so a token can match across the
    /// boundary between two joined names.
    /// </summary>
    private bool ContainsDataDrivenSuppressionToken(string text)
    {
        if (string.IsNullOrEmpty(text) || dataDrivenSuppressionTokens.Count == 0)
            return false;

        foreach (string token in dataDrivenSuppressionTokens)
        {
            if (!string.IsNullOrEmpty(token) && text.Contains(token))
                return true;
        }

        return false;
    }

    private static bool LooksLikeLearnableGameplayVolume(string text)
    {
        if (string.IsNullOrEmpty(text))
            return false;

        return ContainsAny(text, LearnableGameplayVolumeTokens);
    }

    /// <summary>
    /// Collects the renderer's object name, up to four names up the transform chain starting with
    /// its own, and every material name. The object name is offered twice, but the HashSet keeps
    /// one copy.
    /// </summary>
    private void LearnSuppressionTokensFromRenderer(Renderer r)
    {
        if (r == null)
            return;

        AddLearnedToken(r.gameObject != null ? r.gameObject.name : "");

        Transform t = r.transform;
        int depth = 0;
        while (t != null && depth < 4)
        {
            AddLearnedToken(t.name);
            t = t.parent;
            depth++;
        }

        Material[] mats = r.sharedMaterials;
        if (mats == null)
            return;

        for (int i = 0; i < mats.Length; i++)
        {
            Material m = mats[i];
            if (m == null)
                continue;

            AddLearnedToken(m.name);
        }
    }

    /// <summary>
    /// Example: BuffWard(Clone) loses its clone suffix, normalizes to buffward, has at least 5
    /// characters and holds ward, so it is stored; names without a ward or buff token are never
    /// stored.
    /// </summary>
    private void AddLearnedToken(string raw)
    {
        string token = Normalize(RemoveCloneSuffix(raw));

        // Avoid saving noisy tokens.
        if (token.Length < 5)
            return;

        if (!LooksLikeLearnableGameplayVolume(token))
            return;

        for (int i = 0; i < NonUsefulLearnedTokenParts.Length; i++)
        {
            if (token == NonUsefulLearnedTokenParts[i])
                return;
        }

        learnedSuppressionTokens.Add(token);
    }

    /// <summary>
    /// The child name comes first, then parents, six levels in all. Normalize removes the spaces
    /// between names, so names can run together: a child Safe under a parent Zone yields safezone.
    /// </summary>
    private static string BuildObjectSearchText(Transform t)
    {
        if (t == null)
            return string.Empty;

        string output = string.Empty;
        Transform cur = t;
        int depth = 0;

        while (cur != null && depth < 6)
        {
            output += " " + cur.name;
            cur = cur.parent;
            depth++;
        }

        return Normalize(output);
    }

    /// <summary>
    /// Null materials are skipped; a renderer without materials gives an empty string, which
    /// ContainsAny treats as no match.
    /// </summary>
    private static string BuildMaterialSearchText(Renderer r)
    {
        if (r == null)
            return string.Empty;

        string output = string.Empty;
        Material[] mats = r.sharedMaterials;

        if (mats != null)
        {
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null)
                    continue;

                output += " " + mats[i].name;

                if (mats[i].shader != null)
                    output += " " + mats[i].shader.name;
            }
        }

        return Normalize(output);
    }

    private static bool ContainsStrongToken(string text)
    {
        return ContainsAny(text, StrongNameTokens);
    }

    /// <summary>
    /// Returns at the first token found; empty text or a null array gives false.
    /// </summary>
    private static bool ContainsAny(string text, string[] tokens)
    {
        if (string.IsNullOrEmpty(text) || tokens == null)
            return false;

        for (int i = 0; i < tokens.Length; i++)
        {
            string token = tokens[i];
            if (!string.IsNullOrEmpty(token) && text.Contains(token))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Replace is case-sensitive, so only the exact (Clone) text that Unity appends to instances is
    /// removed.
    /// </summary>
    private static string RemoveCloneSuffix(string value)
    {
        if (string.IsNullOrEmpty(value))
            return "";

        return value.Replace("(Clone)", "").Trim();
    }

    /// <summary>
    /// Lowercases with the invariant culture, then keeps only letters and digits: Teleporter
    /// Radius_Indicator(Clone) becomes teleporterradiusindicatorclone. The result can be shorter
    /// than the input, hence the count n.
    /// </summary>
    private static string Normalize(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        string lower = value.ToLowerInvariant();
        char[] chars = new char[lower.Length];
        int n = 0;

        for (int i = 0; i < lower.Length; i++)
        {
            char c = lower[i];
            if (char.IsLetterOrDigit(c))
                chars[n++] = c;
        }

        return new string(chars, 0, n);
    }
}
