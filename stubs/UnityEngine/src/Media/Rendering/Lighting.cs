// Stand-in for UnityEngine's Light, lightmaps, RenderSettings, QualitySettings, LensFlare and Animator: values are kept.
namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Rectangle, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LightmapBakeType { Mixed = 1, Baked = 2, Realtime = 4 }
    public enum ShadowQuality { Disable, HardOnly, All }
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public struct LightBakingOutput
    {
        public bool isBaked;
        public LightmapBakeType lightmapBakeType;
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
        public LightBakingOutput bakingOutput { get; set; } = new LightBakingOutput { lightmapBakeType = LightmapBakeType.Realtime };
    }

    public class LightmapData
    {
        public Texture2D lightmapColor { get; set; }
        public Texture2D lightmapDir { get; set; }
    }

    public static class LightmapSettings
    {
        public static LightmapData[] lightmaps { get; set; } = new LightmapData[0];
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
    }

    public static class QualitySettings
    {
        private static int _level;
        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int vSyncCount { get; set; } = 1;
        public static ShadowQuality shadows { get; set; }
        public static bool realtimeReflectionProbes { get; set; }
        public static int masterTextureLimit { get; set; }
        public static int antiAliasing { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; }
        public static float lodBias { get; set; }

        static QualitySettings() { SetQualityLevel(names.Length - 1); }

        public static int GetQualityLevel() { return _level; }

        // Each level brings its own settings, as a project's quality levels do.
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            _level = Mathf.Clamp(index, 0, names.Length - 1);
            shadows = _level == 0 ? ShadowQuality.Disable : _level < 3 ? ShadowQuality.HardOnly : ShadowQuality.All;
            antiAliasing = _level < 3 ? 0 : _level < 5 ? 2 : 4;
            masterTextureLimit = _level < 2 ? 1 : 0;
            anisotropicFiltering = _level < 2 ? AnisotropicFiltering.Disable : _level < 5 ? AnisotropicFiltering.Enable : AnisotropicFiltering.ForceEnable;
            realtimeReflectionProbes = _level >= 3;
            lodBias = 0.3f + _level * 0.4f;
        }
    }

    public class LensFlare : Behaviour { }

    public class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode { get; set; }
    }
}
