// Stand-in for Unity's post-processing package (namespace UnityEngine.Rendering.PostProcessing).
// A plain stand-in written for this project's plug-in: the plug-in finds these types by name and reaches their
// members by reflection. Nothing is rendered; settings keep what is set on them, volumes register with the
// manager while enabled.
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessLayer : MonoBehaviour
    {
        public LayerMask volumeLayer;
        public Transform volumeTrigger;
        public bool stopNaNPropagation;
        public bool finalBlitToCameraTarget;
        public Fog fog = new Fog();
        public PostProcessResources resources;
    }

    // The layer's deferred fog switch.
    public sealed class Fog
    {
        public bool enabled = true;
    }

    public sealed class PostProcessResources : ScriptableObject
    {
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority;
        public PostProcessProfile sharedProfile;

        private void OnEnable()
        {
            PostProcessManager.instance.Register(this);
        }

        private void OnDisable()
        {
            PostProcessManager.instance.Unregister(this);
        }
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public T AddSettings<T>() where T : PostProcessEffectSettings
        {
            T setting = CreateInstance<T>();
            settings.Add(setting);
            return setting;
        }
    }

    public abstract class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;
    }

    // One overridable setting value.
    public sealed class PostProcessParameter<T>
    {
        /// <summary>
        /// In the package these fields are of ParameterOverride types such as FloatParameter; this
        /// one generic class stands in for all of them.
        /// </summary>
        public bool overrideState;
        public T value;
    }

    public enum GradingMode { LowDefinitionRange, HighDefinitionRange, External }
    public enum Tonemapper { None, Neutral }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public PostProcessParameter<GradingMode> gradingMode = new PostProcessParameter<GradingMode>();
        public PostProcessParameter<Tonemapper> tonemapper = new PostProcessParameter<Tonemapper>();
        public PostProcessParameter<float> saturation = new PostProcessParameter<float>();
    }

    // Keeps the enabled volumes, all of them and per layer.
    public sealed class PostProcessManager
    {
        private static PostProcessManager s_Instance;

        private readonly List<PostProcessVolume> m_Volumes = new List<PostProcessVolume>();
        /// <summary>
        /// Keyed here by the volume's layer number; in the package the sorted lists are keyed by
        /// the layer masks that are queried.
        /// </summary>
        private readonly Dictionary<int, List<PostProcessVolume>> m_SortedVolumes = new Dictionary<int, List<PostProcessVolume>>();

        public static PostProcessManager instance => s_Instance ??= new PostProcessManager();

        public void Register(PostProcessVolume volume)
        {
            if (m_Volumes.Contains(volume)) return;
            m_Volumes.Add(volume);
            int layer = volume.gameObject.layer;
            if (!m_SortedVolumes.TryGetValue(layer, out List<PostProcessVolume> list)) m_SortedVolumes[layer] = list = new List<PostProcessVolume>();
            list.Add(volume);
        }

        public void Unregister(PostProcessVolume volume)
        {
            m_Volumes.Remove(volume);
            foreach (List<PostProcessVolume> list in m_SortedVolumes.Values) list.Remove(volume);
        }
    }
}
