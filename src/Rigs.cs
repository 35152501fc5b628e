/*
 * Manages extra cameras that each render a view into their own render texture, for overlay tiles.
 * Add clones the main camera's settings into a new persistent camera and puts it in the static All
 * list. Sync then places every rig from the main camera's transform. A rig can copy the main pose,
 * look from a fixed offset, or trail a target. Project maps world points into a rig's tile pixels.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace ValheimAnno
{
    // Multi-camera: full sub-camera clones rendering into RTs for overlay
    // tiles. Main camera stays untouched (no flicker / FOV bounce).
    public static class Rigs
    {
        public static readonly List<Rig> All = new List<Rig>();
        /// <summary>
        /// Prefers the GameCamera's Camera and falls back to Camera.main; Add returns null when
        /// neither exists.
        /// </summary>
        static Camera Main()
        {
            var gc = GameCamera.instance;
            return gc != null ? gc.GetComponent<Camera>() : Camera.main;
        }
        public static Rig Get(string name) { return All.Find(r => r.Name == name); }
        public static Rig Add(string name, int w, int h)
        {
            // Removing first means a repeated name replaces the old rig and frees its texture,
            // rather than adding a duplicate.
            Remove(name);
            var main = Main();
            if (main == null) return null;
            var go = new GameObject("AnnoRig_" + name);
            Object.DontDestroyOnLoad(go);
            var cam = go.AddComponent<Camera>();
            cam.CopyFrom(main);
            var rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32)
            { antiAliasing = 1, name = "AnnoRig_" + name };
            rt.Create();
            cam.targetTexture = rt;
            // Rendering one depth below main keeps the main camera's output on top.
            cam.depth = main.depth - 1;
            var src = main.GetComponent<PostProcessingBehaviour>();
            if (src != null) go.AddComponent<PostProcessingBehaviour>().profile = src.profile;
            var r = new Rig { Name = name, W = w, H = h, Cam = cam, RT = rt };
            All.Add(r);
            // Places the new rig at once, so its first render doesn't use the copied pose
            // unadjusted.
            Sync(main.transform);
            return r;
        }
        public static void Remove(string name)
        {
            var r = Get(name);
            if (r == null) return;
            All.Remove(r);
            if (r.Cam != null) Object.Destroy(r.Cam.gameObject);
            if (r.RT != null) { r.RT.Release(); Object.Destroy(r.RT); }
        }
        public static void Clear()
        {
            // Iterates a copy because Remove edits All.
            foreach (var r in All.ToArray()) Remove(r.Name);
        }
        public static void Sync(Transform main)
        {
            if (All.Count == 0 || main == null) return;
            var mc = main.GetComponent<Camera>();
            foreach (var r in All)
            {
                if (r.Cam == null) continue;
                var t = r.Cam.transform;
                if (r.Pose == "same")
                {
                    t.SetPositionAndRotation(main.position, main.rotation);
                    if (mc != null)
                    {
                        // Example: main FOV 70 with FovMul 2 gives 140, clamped to 120.
                        r.Cam.fieldOfView = Mathf.Clamp(mc.fieldOfView * r.FovMul, 5f, 120f);
                        r.Cam.farClipPlane = mc.farClipPlane; r.Cam.nearClipPlane = mc.nearClipPlane;
                    }
                }
                else
                {
                    Vector3 cen = Vector3.zero;
                    if (r.Pose == "follow" && r.Target != null)
                    {
                        Vector3 tp = r.Target.position;
                        // Exponential smoothing gives a similar feel at any frame rate. At 60 fps
                        // the lerp factor is 1-exp(-0.1), about 0.095. The first frame snaps
                        // straight to the target.
                        r.Smooth = r.HasSmooth ? Vector3.Lerp(r.Smooth, tp, 1f - Mathf.Exp(-6f * Time.deltaTime)) : tp;
                        r.HasSmooth = true; cen = r.Smooth;
                    }
                    var pos = r.Pos + cen;
                    var dir = r.Look + cen - pos;
                    // LookRotation needs a nonzero direction, so a look point on the camera falls
                    // back to forward.
                    if (dir.sqrMagnitude < 1e-4f) dir = Vector3.forward;
                    t.SetPositionAndRotation(pos, Quaternion.LookRotation(dir, Vector3.up));
                    r.Cam.fieldOfView = r.Fov;
                    if (mc != null) r.Cam.farClipPlane = Mathf.Max(900f, mc.farClipPlane);
                }
                r.Cam.aspect = (float)r.W / (float)r.H;
            }
        }
        // World point -> overlay tile point (top-left origin). Behind camera => false.
        public static bool Project(Rig r, Vector3 w, out Vector2 p)
        {
            var s = r.Cam.WorldToScreenPoint(w);
            // Screen y grows upward, so it is flipped against the tile height.
            p = new Vector2(s.x, r.H - s.y);
            return s.z > 0f;
        }
    }
}
