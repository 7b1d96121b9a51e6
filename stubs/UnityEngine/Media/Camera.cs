// Part of the Unity stand-in (stubs/UnityEngine): Camera. Nothing is rendered; a camera holds its settings and computes
// its projections (world to viewport/screen, screen point to ray) from its transform, its field of view or orthographic
// size, its aspect and its rect on the 1920x1080 screen or on its target texture.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public sealed class Camera : Behaviour
    {
        float fov = 60f, near = .3f, far = 1000f, orthoSize = 5f, fixedAspect = -1f, order;
        bool ortho, hdr = true;
        Rect viewport = new Rect(0f, 0f, 1f, 1f);
        CameraClearFlags clear = CameraClearFlags.Skybox;
        Color background = new Color(.19f, .3f, .47f, .02f);
        RenderTexture target;
        int mask = -1;

        public CameraClearFlags clearFlags { get => clear; set => clear = value; }
        public Color backgroundColor { get => background; set => background = value; }
        public RenderTexture targetTexture { get => target; set => target = value; }
        public bool allowHDR { get => hdr; set => hdr = value; }
        public bool orthographic { get => ortho; set => ortho = value; }
        public float depth { get => order; set => order = value; }
        public float farClipPlane { get => far; set => far = value; }
        public float fieldOfView { get => fov; set => fov = value; }
        public float nearClipPlane { get => near; set => near = value; }
        public float orthographicSize { get => orthoSize; set => orthoSize = value; }
        public int cullingMask { get => mask; set => mask = value; }

        // The normalised rect of the camera on its target (the screen, or its target texture).
        public Rect rect { get => viewport; set => viewport = value; }

        float TargetWidth => target != null ? target.width : Screen.width;
        float TargetHeight => target != null ? target.height : Screen.height;

        public Rect pixelRect
        {
            get => new Rect(viewport.x * TargetWidth, viewport.y * TargetHeight, viewport.width * TargetWidth, viewport.height * TargetHeight);
            set => viewport = new Rect(value.x / TargetWidth, value.y / TargetHeight, value.width / TargetWidth, value.height / TargetHeight);
        }

        // Width over height: the value set, else that of the camera's pixel rect.
        public float aspect
        {
            get { if (fixedAspect > 0f) return fixedAspect; var p = pixelRect; return p.height > 0f ? p.width / p.height : 1f; }
            set => fixedAspect = value;
        }

        // Copies every setting of the other camera, its transform's position and rotation and its layer.
        public void CopyFrom(Camera other)
        {
            fov = other.fov; near = other.near; far = other.far; orthoSize = other.orthoSize; fixedAspect = other.fixedAspect;
            order = other.order; ortho = other.ortho; hdr = other.hdr; viewport = other.viewport; clear = other.clear;
            background = other.background; target = other.target; mask = other.mask;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        // Nothing is drawn: a target texture is created and its (blank) image is what the clear leaves.
        public void Render()
        {
            if (target == null) return;
            target.Create();
            target.image = clear == CameraClearFlags.SolidColor ? background : new Color(0f, 0f, 0f, 1f);
        }

        float TanHalf => (float)Math.Tan(fov * Math.PI / 360.0);

        // Viewport x/y run 0..1 over the camera's rect; z is the distance in front of the camera along its forward axis.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float a = aspect;
            if (ortho) return new Vector3(.5f + local.x / (orthoSize * a) * .5f, .5f + local.y / orthoSize * .5f, local.z);
            float t = TanHalf;
            return new Vector3(.5f + local.x / (local.z * t * a) * .5f, .5f + local.y / (local.z * t) * .5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            var p = pixelRect;
            return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
        }

        // The ray from the near plane through a screen point (pixels, origin at the bottom left).
        public Ray ScreenPointToRay(Vector3 pos)
        {
            var p = pixelRect;
            float nx = (pos.x - p.x) / p.width * 2f - 1f, ny = (pos.y - p.y) / p.height * 2f - 1f, a = aspect;
            var rotation = transform.rotation;
            if (ortho) return new Ray(transform.position + rotation * new Vector3(nx * orthoSize * a, ny * orthoSize, near), rotation * Vector3.forward);
            float t = TanHalf;
            var direction = new Vector3(nx * t * a, ny * t, 1f);
            return new Ray(transform.position + rotation * (direction * near), rotation * direction);
        }
    }
}
