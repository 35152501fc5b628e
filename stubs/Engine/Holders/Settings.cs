// Stand-in for the Unity engine (not the engine): render/quality settings and system facts as plain
// values, GL immediate mode (quads drawn during an OnGUI repaint are recorded by GUIRecorder; nothing
// is drawn), Graphics, ColorUtility, Resources and ScriptableObject.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static float fogDensity { get; set; } = 0.01f;
        public static Color fogColor { get; set; } = Color.gray;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static float ambientIntensity { get; set; } = 1f;
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static float shadowDistance { get; set; } = 150f;
        public static int vSyncCount { get; set; } = 1;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// The device name and graphics memory are fixed values here, not read from a GPU as in
        /// Unity.
        /// </summary>
        public static string graphicsDeviceName => "Stand-in (no GPU)";
        public static int graphicsMemorySize => 0;
        public static int processorCount => Environment.ProcessorCount;
        /// <summary>
        /// This figure comes from the memory the .NET garbage collector reports as available, in
        /// megabytes, not from the system as in Unity.
        /// </summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    }

    /// <summary>Immediate mode. With the pixel matrix loaded, each quad drawn during an OnGUI
    /// repaint is recorded (kind "GL", GUI coordinates, the current material's main texture).</summary>
    public static class GL
    {
        public const int TRIANGLES = 4, TRIANGLE_STRIP = 5, QUADS = 7, LINES = 1, LINE_STRIP = 2;

        internal static Material current;
        static int mode = -1;
        static bool pixels;
        static float left, right, bottom, top;
        static readonly List<Vector3> verts = new List<Vector3>();
        static readonly Stack<bool> saved = new Stack<bool>();

        public static void PushMatrix() => saved.Push(pixels);
        /// <summary>
        /// Only whether the pixel matrix was loaded is saved and restored; the left, right, bottom
        /// and top bounds are not, unlike Unity's matrix stack.
        /// </summary>
        public static void PopMatrix() => pixels = saved.Count > 0 && saved.Pop();
        public static void LoadPixelMatrix() => LoadPixelMatrix(0f, Screen.width, 0f, Screen.height);
        public static void LoadPixelMatrix(float left, float right, float bottom, float top)
        {
            pixels = true;
            GL.left = left; GL.right = right; GL.bottom = bottom; GL.top = top;
        }

        public static void Begin(int mode)
        {
            GL.mode = mode;
            verts.Clear();
        }

        /// <summary>
        /// Color and TexCoord2 do nothing here; in Unity they set the colour and texture coordinate
        /// of the next vertex.
        /// </summary>
        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex3(float x, float y, float z) => Vertex(new Vector3(x, y, z));

        public static void Vertex(Vector3 v)
        {
            // Only quad mode keeps vertices; vertices in line and triangle modes are dropped,
            // whereas Unity draws every mode.
            if (mode != QUADS) return;
            verts.Add(v);
            if (verts.Count < 4) return;
            // recorded when drawn on the screen (no render texture active) in pixel coordinates
            if (pixels && GUIRecorder.Recording && RenderTexture.active == null && right != left && top != bottom)
            {
                float sx = Screen.width / (right - left), sy = Screen.height / (top - bottom);
                float x0 = verts.Min(p => (p.x - left) * sx), x1 = verts.Max(p => (p.x - left) * sx);
                float y0 = verts.Min(p => (top - p.y) * sy), y1 = verts.Max(p => (top - p.y) * sy);
                var tex = current != null ? current.mainTexture : null;
                GUIRecorder.Add("GL", Rect.MinMaxRect(x0, y0, x1, y1), tex != null ? tex.name : "", true);
            }
            verts.Clear();
        }

        public static void End() { mode = -1; verts.Clear(); }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source != null && dest != null) dest.CopyFrom(source);
        }
    }

    public static class ColorUtility
    {
        static readonly Dictionary<string, Color> named = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            ["red"] = new Color(1f, 0f, 0f), ["cyan"] = new Color(0f, 1f, 1f), ["blue"] = new Color(0f, 0f, 1f),
            ["darkblue"] = new Color(0f, 0f, 160 / 255f), ["lightblue"] = new Color(173 / 255f, 216 / 255f, 230 / 255f),
            ["purple"] = new Color(128 / 255f, 0f, 128 / 255f), ["yellow"] = new Color(1f, 1f, 0f), ["lime"] = new Color(0f, 1f, 0f),
            ["fuchsia"] = new Color(1f, 0f, 1f), ["magenta"] = new Color(1f, 0f, 1f), ["white"] = new Color(1f, 1f, 1f),
            ["silver"] = new Color(192 / 255f, 192 / 255f, 192 / 255f), ["grey"] = new Color(128 / 255f, 128 / 255f, 128 / 255f),
            ["gray"] = new Color(128 / 255f, 128 / 255f, 128 / 255f), ["black"] = new Color(0f, 0f, 0f),
            ["orange"] = new Color(1f, 165 / 255f, 0f), ["brown"] = new Color(165 / 255f, 42 / 255f, 42 / 255f),
            ["maroon"] = new Color(128 / 255f, 0f, 0f), ["green"] = new Color(0f, 128 / 255f, 0f), ["olive"] = new Color(128 / 255f, 128 / 255f, 0f),
            ["navy"] = new Color(0f, 0f, 128 / 255f), ["teal"] = new Color(0f, 128 / 255f, 128 / 255f), ["aqua"] = new Color(0f, 1f, 1f),
        };

        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = new Color(Mathf.Clamp01(color.r), Mathf.Clamp01(color.g), Mathf.Clamp01(color.b), 1f);
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }
    }

    /// <summary>
    /// Resources has no members here; in Unity it loads assets by path.
    /// </summary>
    public static class Resources
    {
    }

    public class ScriptableObject : Object
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}

namespace UnityEngine.Rendering.PostProcessing
{
    // src imports this namespace without using a type from it
    internal static class NamespacePlaceholder { }
}
