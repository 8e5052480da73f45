/*
 * Builds a grayscale environment look for one base camera while keeping a dedicated overlay layer
 * out of that look. Initialize saves the base camera's culling mask and adds a child overlay
 * camera that draws only layer 31 after the base camera. It also builds a PostProcessing layer, a
 * global volume and a ColorGrading profile entirely through reflection, so nothing here references
 * those types at compile time. SetGrayscaleEnabled switches the volume object and the layer
 * together, and LateUpdate re-copies camera settings and reapplies the mask every frame. Dispose,
 * also run from OnDestroy, restores the mask and destroys the created objects, but keeps the
 * volume and profile when they cannot be unregistered.
 */
using System;
using System.Collections;
using System.Reflection;

using BepInEx.Logging;

using UnityEngine;

/// <summary>
/// Owns the separate DeathViz overlay camera and the grayscale environment filter.
///
/// Architecture:
/// - DeathViz_OverlayCamera is a child camera of the base camera, rendered after it.
/// - The overlay camera renders only the DeathViz overlay layer.
/// - The grayscale filter is a PostProcessLayer on the base camera driven by a private,
///   global PostProcessVolume on its own layer.
/// - The DeathViz overlay layer is always excluded from the base camera.
/// </summary>
public class DeathVizEnvironmentFilter : MonoBehaviour {
    /// <summary>
    /// Layer 31 is the sign bit of a 32-bit mask, so 1 &lt;&lt; 31 equals int.MinValue, which is
    /// the culling mask SyncOverlayCamera gives the overlay camera.
    /// </summary>
    public const int DeathVizOverlayLayer = 31;

    /// <summary>
    /// The volume object is placed on this layer, and the PostProcessLayer's volumeLayer is set to
    /// only this bit, so the layer picks up the volume created here.
    /// </summary>
    private const int DeathVizPostProcessLayer = 30;

    private bool grayscaleEnabled = false;
    private bool initialized = false;
    /// <summary>
    /// Set once the missing-PostProcessing warning has been logged so repeated toggles stay quiet;
    /// Dispose clears it.
    /// </summary>
    private bool warnedMissingPostProcessing = false;
    /// <summary>
    /// Marks that previousSceneFogEnabled holds a saved RenderSettings.fog value that is still
    /// waiting to be restored; without it, a restore would write the default false into the global
    /// fog setting.
    /// </summary>
    private bool sceneFogStateCaptured = false;
    private bool previousSceneFogEnabled = false;

    private Camera baseCamera;
    private Camera overlayCamera;
    private GameObject overlayCameraObject;
    /// <summary>
    /// Held as Component and ScriptableObject because the concrete types are found at run time;
    /// every member is reached through GetMemberValue and SetMemberValue.
    /// </summary>
    private Component postProcessLayer;
    private GameObject postProcessVolumeObject;
    private Component postProcessVolume;
    private ScriptableObject postProcessProfile;
    /// <summary>
    /// -1 serves as the not-captured marker; Dispose writes the mask back only when this differs
    /// from -1.
    /// </summary>
    private int originalBaseCameraMask = -1;

    /// <summary>
    /// Runs once, and a null camera or a repeat call returns with no effect. The mask must be
    /// captured before ApplyCameraMasks strips the overlay bit. Because initialized is set last,
    /// LateUpdate does not sync anything until the objects exist. A missing PostProcessing runtime
    /// only logs a warning, so setup still completes with just the overlay camera.
    /// </summary>
    public void Initialize(Camera camera, ManualLogSource logger) {
        if (camera == null || initialized) return;

        baseCamera = camera;
        originalBaseCameraMask = baseCamera.cullingMask;

        CreateOverlayCamera();
        CreatePostProcessingObjects(logger);
        ApplyCameraMasks();

        initialized = true;
    }

    public bool GrayscaleEnabled => grayscaleEnabled;

    public void ToggleGrayscale(ManualLogSource logger) {
        SetGrayscaleEnabled(!grayscaleEnabled, logger);
        if (logger != null) {
            logger.LogInfo($"DeathViz Environment Filter: grayscale {(grayscaleEnabled ? "ON" : "OFF")}");
        }
    }

    /// <summary>
    /// The flag is stored even without PostProcessing, so GrayscaleEnabled reports what was
    /// requested. Deferred fog on the layer is switched off again each time before the layer's
    /// enabled property is written.
    /// </summary>
    public void SetGrayscaleEnabled(bool enabled, ManualLogSource logger) {
        grayscaleEnabled = enabled;

        if (postProcessVolumeObject != null) {
            postProcessVolumeObject.SetActive(grayscaleEnabled);
        }

        if (postProcessLayer != null) {
            DisableDeferredFogOnPostProcessLayer();
            SetMemberValue(postProcessLayer, "enabled", grayscaleEnabled);
        }

        if (grayscaleEnabled && postProcessLayer == null && !warnedMissingPostProcessing) {
            warnedMissingPostProcessing = true;
            if (logger != null) {
                logger.LogWarning("DeathViz Environment Filter: Unity PostProcessing types not found. Grayscale toggle is active, but environment color cannot change.");
            }
        }
    }

    /// <summary>
    /// Everything is disabled first and destroyed afterwards. Fog is restored before anything else
    /// so that a value captured in OnPreCull is not lost. The volume is unregistered before its
    /// object is destroyed.
    /// </summary>
    public void Dispose() {
        initialized = false;
        grayscaleEnabled = false;
        RestoreSceneFogForThisCameraRender();

        if (postProcessLayer != null && postProcessLayer is Behaviour postProcessBehaviour) {
            postProcessBehaviour.enabled = false;
        }

        if (overlayCamera != null) {
            overlayCamera.enabled = false;
        }

        if (postProcessVolume != null && postProcessVolume is Behaviour volumeBehaviour) {
            volumeBehaviour.enabled = false;
        }

        if (postProcessVolumeObject != null) {
            postProcessVolumeObject.SetActive(false);
        }

        // If the volume cannot be unregistered from the PostProcessing runtime, keep the disabled
        // volume and profile alive instead of destroying objects it may still reference.
        bool postProcessingRuntimeUnregistered = postProcessVolume == null || TryUnregisterPostProcessVolume();

        // Writes back the exact mask captured in Initialize, which undoes the removal of the
        // overlay bit.
        if (baseCamera != null && originalBaseCameraMask != -1) {
            baseCamera.cullingMask = originalBaseCameraMask;
        }

        if (overlayCameraObject != null) {
            UnityEngine.Object.Destroy(overlayCameraObject);
        }

        // The profile reference is cleared from the volume before the volume object is destroyed.
        // Each ScriptableObject in the profile's settings list is destroyed on its own, and then
        // the profile itself is destroyed.
        if (postProcessingRuntimeUnregistered) {
            if (postProcessVolume != null) {
                SetMemberValue(postProcessVolume, "sharedProfile", null);
            }
            if (postProcessVolumeObject != null) {
                UnityEngine.Object.Destroy(postProcessVolumeObject);
            }
            if (postProcessProfile != null) {
                if (GetMemberValue(postProcessProfile, "settings") is IEnumerable settings) {
                    foreach (object setting in settings) {
                        if (setting is ScriptableObject scriptableSetting && scriptableSetting != null) {
                            UnityEngine.Object.Destroy(scriptableSetting);
                        }
                    }
                }
                UnityEngine.Object.Destroy(postProcessProfile);
            }
        }

        // The layer component is destroyed whatever the unregister result was.
        if (postProcessLayer != null) {
            UnityEngine.Object.Destroy(postProcessLayer);
        }

        // Clearing every reference returns the component to its state before Initialize, so
        // Initialize can run again.
        overlayCameraObject = null;
        overlayCamera = null;
        postProcessVolumeObject = null;
        postProcessVolume = null;
        postProcessProfile = null;
        postProcessLayer = null;
        baseCamera = null;
        originalBaseCameraMask = -1;
        warnedMissingPostProcessing = false;
    }

    /// <summary>
    /// Returns true only when the manager instance, both volume collections and an Unregister
    /// overload matching the volume's runtime type are all found, and every cache entry is a list.
    /// Any other outcome is logged and returns false, and Dispose then keeps the objects. m_Volumes
    /// and m_SortedVolumes are private fields read by name.
    /// </summary>
    private bool TryUnregisterPostProcessVolume() {
        try {
            Type managerType = FindType("UnityEngine.Rendering.PostProcessing.PostProcessManager");

            object managerInstance = managerType?.GetProperty(
                "instance",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
            )?.GetValue(null, null);
            if (managerInstance == null) throw new InvalidOperationException("PostProcessManager is unavailable.");

            if (GetMemberValue(managerInstance, "m_Volumes") is not IList allVolumes ||
                GetMemberValue(managerInstance, "m_SortedVolumes") is not IDictionary sortedVolumes) {
                throw new MissingFieldException("Post-process volume lists were not found.");
            }

            // Look up Unregister by the volume's concrete runtime type.
            MethodInfo unregister = managerType.GetMethod(
                "Unregister",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null,
                new[] { postProcessVolume.GetType() },
                null
            );
            if (unregister == null) throw new MissingMethodException("PostProcessManager.Unregister(volume)");

            // First use PostProcessManager's own API.
            unregister.Invoke(managerInstance, new object[] { postProcessVolume });

            // Then remove any leftover references from the manager's volume lists.
            // If an unexpected cache format appears, leave the objects disabled instead of touching it.
            int extraReferencesRemoved = RemoveVolumeReferences(allVolumes, postProcessVolume);
            // A non-list cache value throws into the catch and yields false, even though
            // Unregister has already run by this point.
            foreach (object value in sortedVolumes.Values) {
                if (value is not IList sortedList) throw new InvalidOperationException("Unexpected volume-cache format.");
                extraReferencesRemoved += RemoveVolumeReferences(sortedList, postProcessVolume);
            }

            Debug.Log("DeathViz PostProcessing cleanup: volume unregistered; " +
                      $"extra_refs_removed={extraReferencesRemoved}.");
            return true;
        } catch (Exception error) {
            Debug.LogError("DeathViz PostProcessing cleanup failed; disabled volume and profile retained. " +
                           error.GetBaseException());
            return false;
        }
    }

    /// <summary>
    /// Walks backwards so that RemoveAt does not shift entries still to be checked; for example,
    /// the list [v, a, v] loses index 2 and then index 0, and the method returns 2. Matches by
    /// identity only.
    /// </summary>
    private static int RemoveVolumeReferences(IList list, object volume) {
        int removed = 0;
        for (int index = list.Count - 1; index >= 0; index--) {
            if (!ReferenceEquals(list[index], volume)) continue;
            list.RemoveAt(index);
            removed++;
        }
        return removed;
    }

    /// <summary>
    /// RenderSettings.fog is global. Suppress it during this camera's Unity render callbacks
    /// and restore the previous value afterwards.
    /// </summary>
    private void OnPreCull() {
        SuppressSceneFogForThisCameraRender();
    }

    private void OnPostRender() {
        RestoreSceneFogForThisCameraRender();
    }

    /// <summary>
    /// Restores fog if the component is disabled between OnPreCull and OnPostRender, so the global
    /// setting is not left switched off.
    /// </summary>
    private void OnDisable() {
        RestoreSceneFogForThisCameraRender();
    }

    private void OnDestroy() {
        Dispose();
    }

    /// <summary>
    /// Reapplies the saved mask minus the overlay bit every frame, so any later change other code
    /// makes to baseCamera.cullingMask is overwritten.
    /// </summary>
    private void LateUpdate() {
        if (!initialized || baseCamera == null || overlayCamera == null) return;

        SyncOverlayCamera();
        ApplyCameraMasks();

    }

    /// <summary>
    /// The child keeps its local transform when attached, and SyncOverlayCamera then zeroes it so
    /// the child sits exactly on the base camera.
    /// </summary>
    private void CreateOverlayCamera() {
        if (baseCamera == null) return;

        overlayCameraObject = new GameObject("DeathViz_OverlayCamera");
        overlayCameraObject.transform.SetParent(baseCamera.transform, false);
        overlayCamera = overlayCameraObject.AddComponent<Camera>();

        SyncOverlayCamera();
        overlayCamera.enabled = true;
    }

    private void SyncOverlayCamera() {
        if (baseCamera == null || overlayCamera == null) return;

        // CopyFrom overwrites the clear flags, culling mask, depth and transform, so every
        // overlay-specific value after this line has to be reapplied on each sync.
        overlayCamera.CopyFrom(baseCamera);
        // Clearing only depth keeps the base camera's image and draws the overlay objects on top
        // of it.
        overlayCamera.clearFlags = CameraClearFlags.Depth;
        overlayCamera.cullingMask = int.MinValue;
        // A higher depth makes this camera render after the base camera.
        overlayCamera.depth = baseCamera.depth + 1f;
        overlayCamera.enabled = true;
        overlayCameraObject.transform.localPosition = Vector3.zero;
        overlayCameraObject.transform.localRotation = Quaternion.identity;
        overlayCameraObject.transform.localScale = Vector3.one;
    }

    /// <summary>
    /// Always derived from the saved original rather than the current mask, so repeated calls give
    /// the same result; for example, an original of -1 (all layers) becomes int.MaxValue.
    /// </summary>
    private void ApplyCameraMasks() {
        if (baseCamera == null) return;

        baseCamera.cullingMask = originalBaseCameraMask & ~(1 << DeathVizOverlayLayer);
    }

    /// <summary>
    /// All four types must be found; if any is missing, the method returns before touching the
    /// camera, which leaves postProcessLayer null and makes SetGrayscaleEnabled warn. An existing
    /// PostProcessLayer on the base camera is reused, otherwise one is added. Both the volume
    /// object and the layer finish disabled, so grayscale stays off until
    /// SetGrayscaleEnabled(true).
    /// </summary>
    private void CreatePostProcessingObjects(ManualLogSource logger) {
        Type layerType = FindType("UnityEngine.Rendering.PostProcessing.PostProcessLayer");
        Type volumeType = FindType("UnityEngine.Rendering.PostProcessing.PostProcessVolume");
        Type profileType = FindType("UnityEngine.Rendering.PostProcessing.PostProcessProfile");
        Type gradingType = FindType("UnityEngine.Rendering.PostProcessing.ColorGrading");

        if (layerType == null || volumeType == null || profileType == null || gradingType == null) {
            if (logger != null) {
                logger.LogWarning("DeathViz Environment Filter: PostProcessing runtime types not found. Cannot create grayscale environment filter.");
            }
            return;
        }

        postProcessLayer = baseCamera.gameObject.GetComponent(layerType);
        if (postProcessLayer == null) {
            postProcessLayer = baseCamera.gameObject.AddComponent(layerType);
        }

        // Resources come from another layer already in the scene, and the layer is configured only
        // after they are copied.
        TryCopyPostProcessResources(layerType, logger);
        DisableDeferredFogOnPostProcessLayer();

        LayerMask postProcessLayerMask = 1 << DeathVizPostProcessLayer;

        // Blit to the camera target only when the base camera renders into a render texture.
        bool finalBlitToCameraTarget = (baseCamera != null && baseCamera.targetTexture != null);
        SetMemberValue(postProcessLayer, "volumeLayer", postProcessLayerMask);
        SetMemberValue(postProcessLayer, "volumeTrigger", baseCamera.transform);
        SetMemberValue(postProcessLayer, "stopNaNPropagation", true);
        SetMemberValue(postProcessLayer, "finalBlitToCameraTarget", finalBlitToCameraTarget);

        // The volume object is made inactive before its component is added, and it survives scene
        // loads through DontDestroyOnLoad.
        postProcessVolumeObject = new GameObject("DeathViz_GrayscalePostProcessVolume");
        postProcessVolumeObject.SetActive(false);
        postProcessVolumeObject.layer = DeathVizPostProcessLayer;
        UnityEngine.Object.DontDestroyOnLoad(postProcessVolumeObject);
        postProcessVolume = postProcessVolumeObject.AddComponent(volumeType);

        postProcessProfile = ScriptableObject.CreateInstance(profileType);

        object colorGradingSetting = AddPostProcessSetting(postProcessProfile, profileType, gradingType);
        // HDR cameras get HighDefinitionRange plus Neutral tonemapping. For LDR cameras
        // tonemapping counts as configured because it is never set.
        string gradingModeValue = (baseCamera != null && baseCamera.allowHDR)
            ? "HighDefinitionRange"
            : "LowDefinitionRange";
        bool gradingModeConfigured = false;
        bool tonemappingConfigured = gradingModeValue != "HighDefinitionRange";

        // The grading mode follows the base camera's HDR setting.
        if (colorGradingSetting != null) {
            SetMemberValue(colorGradingSetting, "active", true);

            gradingModeConfigured = SetEnumParameterValue(colorGradingSetting, "gradingMode", gradingModeValue);

            // -100 saturation renders the image in grayscale.
            SetParameterValue(colorGradingSetting, "saturation", -100f);

            // The tonemapper is set only after the HDR grading mode is confirmed; if gradingMode
            // fails, tonemappingConfigured stays false and both warnings are logged.
            if (gradingModeConfigured && gradingModeValue == "HighDefinitionRange") {
                tonemappingConfigured = SetEnumParameterValue(colorGradingSetting, "tonemapper", "Neutral");
            }
        } else if (logger != null) {
            logger.LogWarning("DeathViz Environment Filter: ColorGrading setting could not be created.");
        }

        if (!gradingModeConfigured) {
            logger?.LogWarning("DeathViz Environment Filter: failed to configure grading mode " +
                $"{gradingModeValue}.");
        }
        if (!tonemappingConfigured) {
            logger?.LogWarning("DeathViz Environment Filter: failed to configure Neutral HDR tonemapping.");
        }

        // isGlobal lets the volume apply without bounds, so only its layer and the layer's enabled
        // flag decide whether grayscale shows.
        SetMemberValue(postProcessVolume, "isGlobal", true);
        SetMemberValue(postProcessVolume, "priority", 9999f);
        SetMemberValue(postProcessVolume, "sharedProfile", postProcessProfile);

        postProcessVolumeObject.SetActive(false);
        SetMemberValue(postProcessLayer, "enabled", false);
    }

    /// <summary>
    /// Returns true only if fog.enabled reads back as false; both callers ignore the result.
    /// </summary>
    private bool DisableDeferredFogOnPostProcessLayer() {
        if (postProcessLayer == null) return false;

        object fog = GetMemberValue(postProcessLayer, "fog");
        if (fog == null) return false;

        SetMemberValue(fog, "enabled", false);
        return GetMemberValue(fog, "enabled") is bool fogEnabled && !fogEnabled;
    }

    /// <summary>
    /// Restores any pending capture first, so that a missed OnPostRender cannot make the next
    /// OnPreCull save the suppressed false as the value to restore. Fog is written only when it was
    /// on.
    /// </summary>
    private void SuppressSceneFogForThisCameraRender() {
        RestoreSceneFogForThisCameraRender();

        previousSceneFogEnabled = RenderSettings.fog;
        sceneFogStateCaptured = true;

        if (previousSceneFogEnabled) {
            RenderSettings.fog = false;
        }
    }

    /// <summary>
    /// Does nothing unless a value was captured, so OnDisable and Dispose can call it at any time.
    /// </summary>
    private void RestoreSceneFogForThisCameraRender() {
        if (!sceneFogStateCaptured) return;

        RenderSettings.fog = previousSceneFogEnabled;
        sceneFogStateCaptured = false;
        previousSceneFogEnabled = false;
    }

    /// <summary>
    /// Takes the resources from the first other PostProcessLayer in the scene that exposes
    /// m_Resources or resources, then stops. It prefers any one-parameter Init on the layer type,
    /// matched by name and parameter count only, and otherwise writes both member names directly.
    /// Any exception, including one thrown from Init, is logged as a warning.
    /// </summary>
    private void TryCopyPostProcessResources(Type layerType, ManualLogSource logger) {
        try {
            UnityEngine.Object[] allLayers = UnityEngine.Object.FindObjectsOfType(layerType);
            for (int i = 0; i < allLayers.Length; i++) {
                object other = allLayers[i];
                if (other == null || other == postProcessLayer) continue;

                object resources = GetMemberValue(other, "m_Resources") ?? GetMemberValue(other, "resources");
                if (resources == null) continue;

                MethodInfo initMethod = null;
                MethodInfo[] methods = layerType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int m = 0; m < methods.Length; m++) {
                    MethodInfo method = methods[m];
                    if (method.Name != "Init") continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 1) {
                        initMethod = method;
                        break;
                    }
                }

                if (initMethod != null) {
                    initMethod.Invoke(postProcessLayer, new object[] { resources });
                } else {
                    SetMemberValue(postProcessLayer, "m_Resources", resources);
                    SetMemberValue(postProcessLayer, "resources", resources);
                }
                return;
            }

            if (logger != null) {
                logger.LogWarning("DeathViz Environment Filter: no existing PostProcessResources found to copy.");
            }
        } catch (Exception e) {
            if (logger != null) {
                logger.LogWarning("DeathViz Environment Filter: failed to copy PostProcessResources: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Uses the first public generic AddSettings with no parameters, closes it over settingType and
    /// returns the new setting object, or null when no such overload exists.
    /// </summary>
    private object AddPostProcessSetting(ScriptableObject profile, Type profileType, Type settingType) {
        MethodInfo[] methods = profileType.GetMethods(BindingFlags.Instance | BindingFlags.Public);
        for (int i = 0; i < methods.Length; i++) {
            MethodInfo method = methods[i];
            if (method.Name != "AddSettings") continue;
            if (!method.IsGenericMethodDefinition) continue;

            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != 0) continue;

            return method.MakeGenericMethod(settingType).Invoke(profile, null);
        }

        return null;
    }

    /// <summary>
    /// The parameter's overrideState is set together with its value so that the volume applies the
    /// value; a parameter that cannot be found is skipped without a warning.
    /// </summary>
    private void SetParameterValue(object setting, string parameterName, object value) {
        object param = GetMemberValue(setting, parameterName);
        if (param == null) return;

        SetMemberValue(param, "overrideState", true);
        SetMemberValue(param, "value", value);
    }

    /// <summary>
    /// Parses the name case-sensitively against the enum type of the parameter's current value,
    /// then confirms success by reading the value back and comparing its name. A non-enum value, a
    /// null value or an unknown name such as a misspelling returns false.
    /// </summary>
    private bool SetEnumParameterValue(object setting, string parameterName, string enumValueName) {
        object param = GetMemberValue(setting, parameterName);
        if (param == null) return false;

        object currentValue = GetMemberValue(param, "value");
        if (currentValue == null) return false;

        Type valueType = currentValue.GetType();
        if (!valueType.IsEnum) return false;

        try {
            object enumValue = Enum.Parse(valueType, enumValueName, false);
            SetMemberValue(param, "overrideState", true);
            SetMemberValue(param, "value", enumValue);

            object assignedValue = GetMemberValue(param, "value");
            return assignedValue != null &&
                string.Equals(assignedValue.ToString(), enumValueName, StringComparison.Ordinal);
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Fields take precedence over properties of the same name. The lookup uses the runtime type,
    /// and private fields declared on a base class are not found. Returns null when no member
    /// exists or the property cannot be read.
    /// </summary>
    private object GetMemberValue(object obj, string name) {
        if (obj == null) return null;

        Type type = obj.GetType();
        FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (field != null) return field.GetValue(obj);

        PropertyInfo prop = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (prop != null && prop.CanRead) return prop.GetValue(obj, null);

        return null;
    }

    /// <summary>
    /// A missing or read-only member is ignored without error, while a value of the wrong type
    /// makes SetValue throw.
    /// </summary>
    private void SetMemberValue(object obj, string name, object value) {
        if (obj == null) return;

        Type type = obj.GetType();
        FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (field != null) {
            field.SetValue(obj, value);
            return;
        }

        PropertyInfo prop = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (prop != null && prop.CanWrite) {
            prop.SetValue(obj, value, null);
        }
    }

    /// <summary>
    /// Type.GetType with a bare full name searches only the calling assembly and the core library,
    /// so the fallback scans every loaded assembly and returns the first match.
    /// </summary>
    private Type FindType(string fullName) {
        Type type = Type.GetType(fullName);
        if (type != null) return type;

        Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
        for (int i = 0; i < assemblies.Length; i++) {
            type = assemblies[i].GetType(fullName);
            if (type != null) return type;
        }

        return null;
    }
}
