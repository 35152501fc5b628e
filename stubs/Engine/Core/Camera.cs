// Stand-in for the Unity engine (not the engine): Camera with real projection math for the screen
// size (or the target texture's size). It renders nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }

    public class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();
        float? aspectOverride;

        internal override void Registered() => cameras.Add(this);
        internal override void Unregistered() => cameras.Remove(this);

        /// <summary>The first enabled camera tagged "MainCamera", else the first enabled camera.</summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (var c in cameras)
                {
                    if (!c.isActiveAndEnabled) continue;
                    if (c.go.CompareTag("MainCamera")) return c;
                    first ??= c;
                }
                // Unlike Unity, whose Camera.main gives null when no enabled camera is tagged
                // "MainCamera", this stub falls back to the first enabled camera it registered.
                return first;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>Width / height; follows the pixel size unless set.</summary>
        public float aspect
        {
            get => aspectOverride ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => aspectOverride = value;
        }

        /// <summary>
        /// Empty in this stub, so nothing is drawn and no target texture is written, unlike Unity,
        /// where Render draws the camera's view at once.
        /// </summary>
        public void Render() { }

        /// <summary>
        /// Copies the settings and the transform's position and rotation, but not the game object's
        /// layer or scene, which Unity's CopyFrom also sets.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; depth = other.depth;
            cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            renderingPath = other.renderingPath; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA;
            targetTexture = other.targetTexture; aspectOverride = other.aspectOverride;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        // half extents of the view at distance 1 (perspective) or absolute (orthographic)
        void HalfExtents(out float hx, out float hy)
        {
            hy = orthographic ? orthographicSize : (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            hx = hy * aspect;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            HalfExtents(out float hx, out float hy);
            float z = l.z;
            float sx = orthographic ? l.x / hx : l.x / (z * hx);
            float sy = orthographic ? l.y / hy : l.y / (z * hy);
            if (!orthographic && Math.Abs(z) < 1e-7f) { sx = l.x >= 0 ? float.PositiveInfinity : float.NegativeInfinity; sy = l.y >= 0 ? float.PositiveInfinity : float.NegativeInfinity; }
            return new Vector3(sx * 0.5f + 0.5f, sy * 0.5f + 0.5f, z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
            => new Vector3(position.x / Math.Max(1, pixelWidth), position.y / Math.Max(1, pixelHeight), position.z);

        public Ray ViewportPointToRay(Vector3 position)
        {
            HalfExtents(out float hx, out float hy);
            float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f;
            Quaternion r = transform.rotation;
            if (orthographic)
                return new Ray(transform.position + r * new Vector3(nx * hx, ny * hy, nearClipPlane), r * Vector3.forward);
            Vector3 dir = r * new Vector3(nx * hx, ny * hy, 1f);
            return new Ray(transform.position + dir * nearClipPlane, dir);
        }

        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
    }
}
