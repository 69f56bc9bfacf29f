// Stand-in for the Post Processing v2 package's types (UnityEngine.Rendering.PostProcessing): values are kept, no effect is drawn.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering.PostProcessing
{
    public abstract class ParameterOverride
    {
        public bool overrideState;
        internal ParameterOverride Copy() { return (ParameterOverride)MemberwiseClone(); }
    }

    public class ParameterOverride<T> : ParameterOverride
    {
        public T value;
    }

    [Serializable] public sealed class FloatParameter : ParameterOverride<float> { }
    [Serializable] public sealed class BoolParameter : ParameterOverride<bool> { }

    // Settings of one effect; each copy of a profile gets its own copies of the parameters.
    public class PostProcessEffectSettings
    {
        public BoolParameter enabled = new BoolParameter { overrideState = true, value = true };

        internal PostProcessEffectSettings Copy()
        {
            var c = (PostProcessEffectSettings)MemberwiseClone();
            foreach (FieldInfo f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (f.GetValue(this) is ParameterOverride p) f.SetValue(c, p.Copy());
            return c;
        }
    }

    public sealed class ColorGrading : PostProcessEffectSettings { public FloatParameter saturation = new FloatParameter(); }
    public sealed class Bloom : PostProcessEffectSettings { }
    public sealed class Vignette : PostProcessEffectSettings { }
    public sealed class AmbientOcclusion : PostProcessEffectSettings { }
    public sealed class ScreenSpaceReflections : PostProcessEffectSettings { }
    public sealed class LensDistortion : PostProcessEffectSettings { }
    public sealed class AutoExposure : PostProcessEffectSettings { }
    public sealed class MotionBlur : PostProcessEffectSettings { }
    public sealed class DepthOfField : PostProcessEffectSettings { }
    public sealed class ChromaticAberration : PostProcessEffectSettings { }
    public sealed class Grain : PostProcessEffectSettings { }

    public sealed class PostProcessProfile
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
        {
            outSetting = settings.Find(s => s is T) as T;
            return outSetting != null;
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        private PostProcessProfile _own;
        public PostProcessProfile sharedProfile;
        public float weight = 1f;

        public bool HasInstantiatedProfile() { return _own != null; }

        // The volume's own copy, made from the shared profile on first use, as the package does.
        public PostProcessProfile profile
        {
            get
            {
                if (_own == null)
                {
                    _own = new PostProcessProfile();
                    if (sharedProfile != null) foreach (var s in sharedProfile.settings) _own.settings.Add(s?.Copy());
                }
                return _own;
            }
            set { _own = value; }
        }
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None, FastApproximateAntialiasing, SubpixelMorphologicalAntialiasing, TemporalAntialiasing }

        public Antialiasing antialiasingMode = Antialiasing.None;

        // Unity's message before the camera culls: the layer gets the camera ready for its effects
        // (temporal anti-aliasing needs depth and motion vectors).
        private void OnPreCull()
        {
            Camera cam = GetComponent<Camera>();
            // In this stub, only temporal anti-aliasing adds camera flags; the package's layer
            // also adds flags for its other enabled effects and prepares its rendering, none of
            // which happens here.
            if (cam != null && antialiasingMode == Antialiasing.TemporalAntialiasing)
                cam.depthTextureMode |= DepthTextureMode.Depth | DepthTextureMode.MotionVectors;
        }
    }
}
