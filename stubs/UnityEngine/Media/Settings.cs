// Part of the Unity stand-in (stubs/UnityEngine): quality, render and lighting settings, Light, LOD groups, GL and Graphics.
// Nothing is drawn here: each holds the values the game gives it.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum ShadowResolution { Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public sealed class QualitySettings : Object
    {
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        // The project's colour space: the stand-in takes Linear (nothing is rendered, so it only answers this question).
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.Medium;
        public static float lodBias { get; set; } = 1f;
        public static float shadowDistance { get; set; } = 150f;
        public static int antiAliasing { get; set; }
        public static int shadowCascades { get; set; } = 4;
        public static int vSyncCount { get; set; } = 1;
        public static int globalTextureMipmapLimit { get; set; }
    }

    public sealed class RenderSettings : Object
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
        public static bool fog { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        public static float reflectionIntensity { get; set; } = 1f;
    }

    public sealed class DynamicGI
    {
        public static void UpdateEnvironment() { }
    }

    public sealed class GL
    {
        public static bool sRGBWrite { get; set; }
    }

    public class Graphics
    {
        // Draws nothing: the destination becomes the active (so created) render target, as after Unity's Blit; its image stays blank.
        public static void Blit(Texture source, RenderTexture dest, Material mat) { RenderTexture.active = dest; }
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public LightShadows shadows { get; set; }
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public float shadowBias { get; set; } = .05f;
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }

    public struct LOD
    {
        internal float screenRelativeTransitionHeight;
        internal Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        internal Bounds bounds;
        public void SetLODs(LOD[] lods) { this.lods = (LOD[])lods.Clone(); }
        // The group's bounds: every renderer of its levels, in world space.
        public void RecalculateBounds()
        {
            bool any = false;
            foreach (var lod in lods)
                foreach (var r in lod.renderers ?? new Renderer[0])
                {
                    if (r == null) continue;
                    if (!any) { bounds = r.bounds; any = true; } else bounds.Encapsulate(r.bounds);
                }
        }
    }
}
