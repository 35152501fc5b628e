using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// The clouds over unexplored land in the city view: one flat, unlit, see-through square of
    /// 2048 m around home, 40 m above the home ground, textured one pixel per fog cell (white
    /// cloud where Fog says unexplored, clear where explored). Shown only in the city view with
    /// the fog on, outside the Creator. The texture is repainted when Fog.Version changes or home
    /// moves to another 256 m step, at most once a second.
    /// </summary>
    public static class FogLayer
    {
        const int N = 256;                               // pixels per side, one per 8 m fog cell
        const float Span = N * Fog.Cell;                 // 2048 m
        const float Above = 40f;

        static GameObject go;
        static Texture2D tex;
        static Color32[] px;
        static bool failed;
        static int ver = -1;
        static Vector2 center = new Vector2(float.NaN, float.NaN);
        static float nextT;

        public static void Ensure()
        {
            bool show = Fog.On && AnnoMode.Active && !AnnoMode.Creator && AnnoWorld.Loaded && AnnoWorld.Data.HomeSet;
            if (!show)
            {
                if (go != null && go.activeSelf) go.SetActive(false);
                return;
            }
            if (!Init()) return;
            if (!go.activeSelf) go.SetActive(true);
            var c = new Vector2(Mathf.Round(AnnoWorld.Data.HomeX / 256f) * 256f, Mathf.Round(AnnoWorld.Data.HomeZ / 256f) * 256f);
            if (Fog.Version == ver && c == center) return;
            if (Time.unscaledTime < nextT) return;
            nextT = Time.unscaledTime + 1f;
            ver = Fog.Version;
            center = c;
            Paint();
        }

        static bool Init()
        {
            if (go != null) return true;
            if (failed) return false;
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent");
            if (shader == null) { failed = true; Plugin.Warn("[Nebel] kein Shader fuer die Wolkenschicht"); return false; }
            tex = new Texture2D(N, N, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            px = new Color32[N * N];
            float h = Span / 2f;
            var mesh = new Mesh
            {
                vertices = new[] { new Vector3(-h, 0f, -h), new Vector3(h, 0f, -h), new Vector3(h, 0f, h), new Vector3(-h, 0f, h) },
                uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) },
                triangles = new[] { 0, 3, 2, 0, 2, 1 },
            };
            mesh.RecalculateBounds();
            go = new GameObject("AnnoFogLayer");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(shader) { mainTexture = tex };
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return true;
        }

        static void Paint()
        {
            float x0 = center.x - Span / 2f, z0 = center.y - Span / 2f;
            var cloud = new Color32(226, 230, 236, 215);
            var clear = new Color32(226, 230, 236, 0);
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                    px[y * N + x] = Fog.Explored(x0 + (x + 0.5f) * Fog.Cell, z0 + (y + 0.5f) * Fog.Cell) ? clear : cloud;
            tex.SetPixels32(px);
            tex.Apply(false);
            float ground = Mathf.Max(AnnoWorld.Height(new Vector3(AnnoWorld.Data.HomeX, 0f, AnnoWorld.Data.HomeZ)), AnnoWorld.Water);
            go.transform.position = new Vector3(center.x, ground + Above, center.y);
        }
    }
}
