// Stand-in for Unity's render pipeline core (UnityEngine.Rendering) and URP (UnityEngine.Rendering.Universal):
// volumes, profiles and the effect components hold their settings; nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class Volume : Behaviour
    {
        public bool isGlobal;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components { get; } = new List<VolumeComponent>();

        /// <summary>
        /// The overrides flag is ignored in this stub. URP's Add sets every parameter's
        /// overrideState to it and throws when the profile already holds that type.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            var c = new T();
            components.Add(c);
            return c;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public class VolumeParameter<T>
    {
        public T value { get; set; }
        public bool overrideState { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum DepthOfFieldMode { Off, Gaussian, Bokeh }

    public class DepthOfField : VolumeComponent
    {
        public VolumeParameter<DepthOfFieldMode> mode { get; } = new VolumeParameter<DepthOfFieldMode>();
        public VolumeParameter<float> gaussianStart { get; } = new VolumeParameter<float>();
        public VolumeParameter<float> gaussianEnd { get; } = new VolumeParameter<float>();
        public VolumeParameter<float> gaussianMaxRadius { get; } = new VolumeParameter<float>();
        public VolumeParameter<bool> highQualitySampling { get; } = new VolumeParameter<bool>();
    }

    public class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> contrast { get; } = new VolumeParameter<float>();
        public VolumeParameter<float> saturation { get; } = new VolumeParameter<float>();
    }

    public class ChromaticAberration : VolumeComponent
    {
        public VolumeParameter<float> intensity { get; } = new VolumeParameter<float>();
    }

    public class LensDistortion : VolumeComponent
    {
        public VolumeParameter<float> intensity { get; } = new VolumeParameter<float>();
    }

    public class UniversalAdditionalCameraData : Behaviour
    {
        public LayerMask volumeLayerMask = new LayerMask { value = 1 };
        public bool renderPostProcessing;
    }
}
