// Stand-in for the Scriptable Render Pipeline's volume framework and URP's post-processing overrides:
// a volume and its profile keep their components and parameters; nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class Volume : Component
    {
        public bool isGlobal { get; set; }
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile profile { get; set; }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components { get; } = new List<VolumeComponent>();

        /// <summary>
        /// Unlike Unity, overrides is ignored here, so no parameter's overrideState is set, and a
        /// type already in the profile is added again instead of throwing.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            var c = new T();
            components.Add(c);
            return c;
        }
    }

    public class VolumeComponent : ScriptableObject { }

    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> postExposure = new VolumeParameter<float>();
        public VolumeParameter<float> contrast = new VolumeParameter<float>();
        public VolumeParameter<float> saturation = new VolumeParameter<float>();
        public VolumeParameter<Color> colorFilter = new VolumeParameter<Color> { value = Color.white };
    }

    public class WhiteBalance : VolumeComponent
    {
        public VolumeParameter<float> temperature = new VolumeParameter<float>();
        public VolumeParameter<float> tint = new VolumeParameter<float>();
    }

    public class Vignette : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>();
        public VolumeParameter<float> smoothness = new VolumeParameter<float> { value = 0.2f };
        public VolumeParameter<Color> color = new VolumeParameter<Color> { value = Color.black };
    }
}
