/*
 * RRDisplay.Apply copies the player's toggles onto Unity quality settings and the scene sun's
 * shadow mode. RRCarPortrait renders the car model in a given livery into a RenderTexture. The
 * first Get builds a hidden stage with the car, a directional light and a disabled orthographic
 * camera, all tied to layer 13. Later calls repaint and re-render only when the livery differs
 * from the last one. OnDestroy frees the texture and the stage.
 */
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public static class RRDisplay
    {
        public static void Apply(SettingsData s)
        {
            // Shadows off overrides the soft setting. Otherwise soft gives All and hard gives
            // HardOnly, and the sun at the end mirrors the same three-way choice.
            QualitySettings.shadows = !s.shadows ? ShadowQuality.Disable
                : s.softShadows ? ShadowQuality.All : ShadowQuality.HardOnly;
            // One toggle drives shadow distance, shadow resolution and lodBias together.
            QualitySettings.shadowDistance = s.distantDetail ? 100 : 40;
            QualitySettings.shadowResolution = s.distantDetail ? ShadowResolution.High : ShadowResolution.Medium;
            QualitySettings.shadowCascades = 2;
            QualitySettings.antiAliasing = s.smoothEdges ? 4 : 0;
            QualitySettings.anisotropicFiltering = s.sharpSurfaces ? AnisotropicFiltering.ForceEnable : AnisotropicFiltering.Disable;
            QualitySettings.globalTextureMipmapLimit = 0;
            QualitySettings.lodBias = s.distantDetail ? 1.7f : .6f;
            QualitySettings.vSyncCount = s.vsync ? 1 : 0;
            if (RenderSettings.sun != null)
                RenderSettings.sun.shadows = !s.shadows ? LightShadows.None
                    : s.softShadows ? LightShadows.Soft : LightShadows.Hard;
        }
    }

    public sealed class RRCarPortrait : MonoBehaviour
    {
        GameObject stage;
        Camera cameraPreview;
        RenderTexture image;
        GameObject car;
        string current = "";

        public Texture Get(Livery livery)
        {
            if (stage == null)
            {
                stage = new GameObject("Driver editor car preview");
                stage.transform.SetParent(transform, false);
                // The stage sits 3000 units below its parent, and the layer-13 masks below keep
                // this light and camera to the car alone.
                stage.transform.localPosition = Vector3.down * 3000;
                car = Instantiate(Resources.Load<GameObject>("Car/RogueFormula"), stage.transform);
                // Every child of the car is moved to layer 13 so that it matches the light and
                // camera culling masks.
                foreach (Transform t in car.GetComponentsInChildren<Transform>()) t.gameObject.layer = 13;
                var light = new GameObject("Editor softbox").AddComponent<Light>();
                light.transform.SetParent(stage.transform, false);
                light.type = LightType.Directional;
                light.transform.localRotation = Quaternion.Euler(35, -45, 0);
                light.intensity = 1.6f;
                light.cullingMask = 1 << 13;
                cameraPreview = new GameObject("Editor car camera").AddComponent<Camera>();
                cameraPreview.transform.SetParent(stage.transform, false);
                cameraPreview.transform.localPosition = new Vector3(-6, 3, 8);
                // LookAt takes a world point, here 0.7 units above the stage origin.
                cameraPreview.transform.LookAt(stage.transform.position + Vector3.up * .7f);
                cameraPreview.orthographic = true;
                cameraPreview.orthographicSize = 1.3f;
                // 2.93 matches the texture's shape: 1160 / 396 ≈ 2.93.
                cameraPreview.aspect = 2.93f;
                cameraPreview.cullingMask = 1 << 13;
                cameraPreview.clearFlags = CameraClearFlags.SolidColor;
                cameraPreview.backgroundColor = Color.clear;
                // Kept disabled so the camera renders only on the explicit Render call below, not
                // every frame.
                cameraPreview.enabled = false;
                image = new RenderTexture(1160, 396, 24, RenderTextureFormat.ARGB32) { antiAliasing = 2 };
                cameraPreview.targetTexture = image;
            }
            // The livery's JSON serves as a change key. An identical livery skips the repaint and
            // render and returns the image already drawn.
            string key = JsonUtility.ToJson(livery);
            if (current != key)
            {
                FormulaLivery f = car.GetComponent<FormulaLivery>();
                f.bodyColor = livery.body;
                f.wingColor = livery.wings;
                f.accentColor = livery.accent;
                f.trimColor = livery.trim;
                f.pattern = livery.pattern;
                f.Apply();
                cameraPreview.Render();
                current = key;
            }
            return image;
        }

        void OnDestroy()
        {
            // Releases the GPU memory and then destroys the texture object.
            if (image != null) { image.Release(); Destroy(image); }
            if (stage != null) Destroy(stage);
        }
    }
}
