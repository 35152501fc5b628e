/*
 * Supplies one thumbnail texture per imported blueprint. Get answers from memory or a disk image,
 * at most four disk loads per frame, and otherwise records the request time in wanted. Tick,
 * called repeatedly, renders the most recently requested blueprint with a private camera and light
 * on a spare layer, then caches the result or marks the file as failed. All state is static and
 * shared: the textures, failures and requests are keyed by blueprint file, and mesh lists are
 * keyed by prefab name. Forget drops the first three, while the mesh lists and the camera rig
 * stay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimAnno
{
    // Statt grauer Platzhalter-Kacheln: ein Bild pro Vorlage, das so aussieht wie das, was sie bauen laesst.
    //  1) neben der Datei liegt eins (gleicher Name, .png/.jpg/.jpeg)  -> wird einfach geladen
    //  2) sonst wird es einmal hier drin fotografiert: die Vorlage steht vor einer Mini-Kamera,
    //     die die echten Prefabs mitsamt Material rendert, und das Bild landet als .jpg im Cache,
    //     damit es beim naechsten Mal sofort da ist.
    // Beim Fotografieren stehen Fog und das Weltlicht aus, HDR und MSAA sind abgeschaltet.
    public static class BpThumbs
    {
        /// <summary>
        /// The final thumbnail size. Render draws at twice this size (640x400) and scales it down
        /// to these values.
        /// </summary>
        public const int W = 320, H = 200;

        // Hoechstens vier Bilder pro Frame werden von der Platte geladen.
        private static int loadsThisFrame;

        /// <summary>
        /// Keyed by ImportedBP.File; failed holds files that are not tried again until Forget, and
        /// wanted maps each requested blueprint to the last unscaled time Get asked for it.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();
        private static readonly HashSet<string> failed = new HashSet<string>();
        private static readonly Dictionary<ImportedBP, float> wanted = new Dictionary<ImportedBP, float>();
        /// <summary>
        /// Visible meshes per prefab name; Forget does not clear this.
        /// </summary>
        private static readonly Dictionary<string, List<Vis>> visCache = new Dictionary<string, List<Vis>>();

        /// <summary>
        /// The frame that loadsThisFrame counts for. Starting at -1 makes the first Get reset the
        /// counter.
        /// </summary>
        private static int loadFrame = -1;
        /// <summary>
        /// -1 until Layer() has picked one; after that it stays fixed.
        /// </summary>
        private static int layer = -1;
        private static Camera cam;
        private static Light light;

        public static string Dir
        {
            get { return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.DataFolder), "blueprint_thumbs"); }
        }

        /// <summary>
        /// Also counts requests that have gone stale but that Tick has not yet pruned.
        /// </summary>
        public static int Pending
        {
            get { return wanted.Count; }
        }

        // ---------- Zugriff ----------

        private static string SideImage(ImportedBP ib)
        {
            // ChangeExtension swaps the blueprint file's own extension. The first existing file
            // wins, so .png beats .jpg, which beats .jpeg.
            foreach (var ext in new[] { ".png", ".jpg", ".jpeg" })
            {
                string p = Path.ChangeExtension(ib.File, ext);
                if (File.Exists(p)) return p;
            }
            return null;
        }

        // Der Cache-Schluessel enthaelt Pfad, Zeit und Groesse: wer die Datei aendert, bekommt ein neues Bild.
        private static string CachePath(ImportedBP ib)
        {
            // If the file can't be read, size and time stay 0 and the key is formed from the path
            // alone.
            long sz = 0, tk = 0;
            try
            {
                var fi = new FileInfo(ib.File);
                sz = fi.Length;
                tk = fi.LastWriteTimeUtc.Ticks;
            }
            catch (Exception ex) { Plugin.Quiet(ex, "BpThumbs.CachePath"); }

            // 32-bit FNV-1a over the lowercased path, size and write ticks, so paths that differ
            // only in case share a key, and any resave changes the hash.
            uint h = 2166136261u;
            string s = ib.File.ToLowerInvariant() + "|" + sz + "|" + tk;
            for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619u; }

            // The stem has invalid file name characters replaced by '_' and is cut to 40
            // characters; the hash suffix carries the distinction between files. For example,
            // "Longhouse" becomes "Longhouse_" plus 8 hex digits plus ".jpg".
            string clean = ib.Stem;
            foreach (char c in Path.GetInvalidFileNameChars()) clean = clean.Replace(c, '_');
            if (clean.Length > 40) clean = clean.Substring(0, 40);

            return Path.Combine(Dir, clean + "_" + h.ToString("x8") + ".jpg");
        }

        public static Texture2D LoadFile(string p)
        {
            try
            {
                // LoadImage resizes the 2x2 texture to the image. When decoding fails, the texture
                // is destroyed. A read error is logged quietly, and both cases return null.
                var t = new Texture2D(2, 2, TextureFormat.RGB24, false);
                if (!t.LoadImage(File.ReadAllBytes(p)))
                {
                    UnityEngine.Object.Destroy(t);
                    return null;
                }
                t.wrapMode = TextureWrapMode.Clamp;
                return t;
            }
            catch (Exception ex) { Plugin.Quiet(ex, "BpThumbs.Load"); return null; }
        }

        // null, solange es noch nicht fertig ist (dann wird es vorgemerkt)
        public static Texture2D Get(ImportedBP ib)
        {
            // Without a blueprint or file nothing is queued.
            if (ib == null || ib.File == null) return null;

            Texture2D t;
            // Cache hits don't use up the per-frame budget. A failed file returns null without
            // being queued again, so Tick never retries it.
            if (cache.TryGetValue(ib.File, out t)) return t;
            if (failed.Contains(ib.File)) return null;

            // The counter resets on the first call of each new frame.
            if (Time.frameCount != loadFrame) { loadFrame = Time.frameCount; loadsThisFrame = 0; }

            if (loadsThisFrame < 4)
            {
                // An image beside the file is preferred over the cache jpg. If the budget is used
                // up, or the load returns null, the blueprint is queued for rendering instead,
                // although a later Get may still find it on disk.
                string path = SideImage(ib) ?? (File.Exists(CachePath(ib)) ? CachePath(ib) : null);
                if (path != null)
                {
                    loadsThisFrame++;
                    t = LoadFile(path);
                    if (t != null) { cache[ib.File] = t; Loaded++; return t; }
                }
            }
            // Each call refreshes the stamp, and Tick drops requests older than 1.5 s, so only
            // blueprints that callers keep asking for get rendered.
            wanted[ib] = Time.unscaledTime;
            return null;
        }

        public static bool Failed(ImportedBP ib)
        {
            // True only after Tick has failed to render the file; a failed disk load does not
            // count.
            return ib != null && failed.Contains(ib.File);
        }

        public static void Forget()
        {
            // The Unity null check skips textures that are already destroyed.
            foreach (var t in cache.Values) if (t != null) UnityEngine.Object.Destroy(t);
            cache.Clear();
            failed.Clear();
            wanted.Clear();
        }

        // ---------- Aufnehmen ----------

        public static int Rendered, Loaded;
        public static float LastMs;
        private static float next;

        // Eine Vorlage pro Aufruf. Was nicht klappt, landet in failed und wird nicht noch einmal versucht.
        public static void Tick()
        {
            // Render needs ZNetScene to look up prefabs, so nothing happens before it exists.
            if (wanted.Count == 0 || ZNetScene.instance == null) return;
            if (Time.unscaledTime < next) return;

            // die juengste zuerst; was laenger nicht mehr gefragt wurde, faellt raus
            ImportedBP pick = null;
            // bt starts at -1 so any fresh entry wins. At time 12.0 with stamps 10.0, 11.2 and
            // 11.9, the first is 2.0 s old and dropped, and 11.9 is picked. Stale keys are removed
            // after the loop because a Dictionary can't change while it is enumerated.
            float bt = -1;
            var old = new List<ImportedBP>();
            foreach (var kv in wanted)
            {
                if (Time.unscaledTime - kv.Value > 1.5f) old.Add(kv.Key);
                else if (kv.Value > bt) { bt = kv.Value; pick = kv.Key; }
            }
            foreach (var k in old) wanted.Remove(k);
            if (pick == null) return;
            // It is removed before rendering, so an exception does not leave it queued. It may
            // already have been loaded from disk by Get since it was queued.
            wanted.Remove(pick);
            if (cache.ContainsKey(pick.File)) return;

            var sw = Stopwatch.StartNew();
            try
            {
                // Render also writes the jpg to CachePath, so later sessions load it from disk. A
                // null result, as when nothing is visible, is treated like an exception.
                var t = Render(pick, CachePath(pick));
                if (t != null) { cache[pick.File] = t; Rendered++; }
                else failed.Add(pick.File);
            }
            catch (Exception ex)
            {
                failed.Add(pick.File);
                Plugin.Warn("Vorschaubild " + pick.Name + ": " + ex.Message);
            }
            LastMs = (float)sw.Elapsed.TotalMilliseconds;
            // nach einer schweren Aufnahme laenger warten
            next = Time.unscaledTime + Mathf.Clamp(LastMs / 1000f, 0.02f, 0.25f);
        }

        private static int Layer()
        {
            // Searched once and then cached. Only layers 31 down to 8 are checked, since 0–7 are
            // Unity's built-in layers. If all of them are named, it falls back to 31.
            if (layer >= 0) return layer;
            // freie Ebene: von oben her die erste ohne Namen
            layer = 31;
            for (int i = 31; i >= 8; i--)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) { layer = i; break; }
            return layer;
        }

        // Nur Teile, die im Prefab bis zur Wurzel aktiv sind, kommen ins Bild.
        private static bool ActiveInPrefab(Transform t, Transform root)
        {
            // Walks upward from the mesh, and any inactive object up to and including the root
            // excludes it. It stops at the root, so the prefab's own parents are ignored.
            for (Transform x = t; x != null; x = x.parent)
            {
                if (!x.gameObject.activeSelf) return false;
                if (x == root) break;
            }
            return true;
        }

        // Die sichtbaren Meshes eines Prefabs, relativ zu seiner Wurzel (je Name zwischengespeichert).
        private static List<Vis> Visuals(string name)
        {
            List<Vis> v;
            // The list is cached before filling, so an empty result for a missing prefab is also
            // reused and the name is not looked up again.
            if (visCache.TryGetValue(name, out v)) return v;
            v = new List<Vis>();
            visCache[name] = v;

            var prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null) return v;

            // LOD: nur LOD0
            var skip = new HashSet<Renderer>();
            // Renderers of LOD levels 1 and up are skipped. LOD0 renderers and renderers outside
            // any LODGroup are kept.
            foreach (var lod in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                var ls = lod.GetLODs();
                for (int i = 1; i < ls.Length; i++)
                    foreach (var r in ls[i].renderers) if (r != null) skip.Add(r);
            }

            // Multiplying by the root's worldToLocal gives each mesh's pose relative to the prefab
            // root, independent of where the prefab sits. Render later multiplies it by the part's
            // own matrix.
            var worldToLocal = prefab.transform.worldToLocalMatrix;
            foreach (var mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                // SkinnedMeshRenderer does not derive from MeshRenderer, so skinned meshes are
                // never part of the list.
                if (!mr.enabled || skip.Contains(mr) || !ActiveInPrefab(mr.transform, prefab.transform)) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var mats = mr.sharedMaterials;
                if (mats == null || mats.Length == 0) continue;
                v.Add(new Vis { Mesh = mf.sharedMesh, Mats = mats,
                    Local = worldToLocal * mr.transform.localToWorldMatrix });
            }
            return v;
        }

        private static void EnsureRig()
        {
            // Built once and kept across scene loads. Camera and light both use only the chosen
            // layer, so they see and light only the thumbnail model.
            if (cam != null) return;

            var go = new GameObject("AnnoThumbCam");
            UnityEngine.Object.DontDestroyOnLoad(go);
            cam = go.AddComponent<Camera>();
            cam.enabled = false;                       // nur von Hand renderen
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.13f, 0.12f, 0.11f, 1f);
            cam.fieldOfView = 28f;
            cam.renderingPath = RenderingPath.Forward;
            cam.allowHDR = false;
            cam.allowMSAA = false;
            cam.cullingMask = 1 << Layer();

            var lg = new GameObject("AnnoThumbLight");
            UnityEngine.Object.DontDestroyOnLoad(lg);
            light = lg.AddComponent<Light>();
            light.type = LightType.Directional;
            light.color = new Color(1f, 0.95f, 0.86f);
            light.intensity = 1.35f;
            light.shadows = LightShadows.Soft;
            light.cullingMask = 1 << Layer();
            light.enabled = false;
        }

        public static Texture2D Render(ImportedBP ib, string savePath)
        {
            // An empty blueprint returns null before the rig is even built.
            var bp = ib.BP;
            if (bp == null || bp.Parts.Count == 0) return null;
            EnsureRig();
            int lay = Layer();

            // Weit oben ueber der Kamera, wo sonst nichts steht.
            var center = new Vector3(0, 4200, 0);
            var gc = GameCamera.instance;
            if (gc != null) center = new Vector3(gc.transform.position.x, 4200f, gc.transform.position.z);

            var model = new GameObject("AnnoThumbModel");
            model.transform.position = center;

            // Bounds are taken from the first renderer and not from center, so the empty start
            // point never enlarges them; any tracks this.
            Bounds bounds = new Bounds(center, Vector3.zero);
            bool any = false;
            int spawned = 0;

            // Every setting is captured before the try, so finally can restore it whatever
            // happens.
            RenderTexture big = null, small = null;
            var deadLights = new List<Light>();
            var prevRT = RenderTexture.active;
            bool prevFog = RenderSettings.fog;
            AmbientMode prevAmbMode = RenderSettings.ambientMode;
            Color prevAmb = RenderSettings.ambientLight;
            float prevIntensity = RenderSettings.ambientIntensity;

            try
            {
                foreach (var part in bp.Parts)
                {
                    var vs = Visuals(part.Prefab);
                    if (vs.Count == 0) continue;
                    // Each part is placed at center plus its offset, with unit scale, and then
                    // combined with each mesh's pose relative to the root.
                    var wm = Matrix4x4.TRS(center + part.Pos, part.Rot, Vector3.one);
                    foreach (var v in vs)
                    {
                        // break leaves only the inner loop, but every later mesh increments
                        // spawned again and breaks too, so nothing past 9000 is added.
                        if (++spawned > 9000) break; // Obergrenze
                        var m = wm * v.Local;
                        var go = new GameObject("v") { layer = lay };
                        go.transform.SetParent(model.transform, false);
                        // Position, rotation and scale are taken back out of the combined matrix.
                        // The model has no rotation or scale, so world and local values agree.
                        go.transform.position = m.GetColumn(3);
                        go.transform.rotation = m.rotation;
                        go.transform.localScale = m.lossyScale;
                        go.AddComponent<MeshFilter>().sharedMesh = v.Mesh;
                        var mr = go.AddComponent<MeshRenderer>();
                        mr.sharedMaterials = v.Mats;
                        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                        mr.receiveShadows = true;
                        if (!any) { bounds = mr.bounds; any = true; }
                        else bounds.Encapsulate(mr.bounds);
                    }
                }
                // Nothing visible returns null, and Tick then marks the file as failed; finally
                // still destroys the model.
                if (!any) return null;

                // leicht von oben, 35 Grad zur Seite
                float rad = Mathf.Max(1.5f, bounds.extents.magnitude);
                const float pitch = 28f * Mathf.Deg2Rad, yaw = 35f;
                Vector3 dir = Quaternion.Euler(0f, yaw, 0f) *
                              new Vector3(0f, Mathf.Sin(pitch), -Mathf.Cos(pitch));
                float dist = rad / Mathf.Sin(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 0.78f;
                cam.transform.position = bounds.center + dir * dist;
                cam.transform.LookAt(bounds.center);
                cam.nearClipPlane = Mathf.Max(0.2f, dist - rad * 1.6f);
                cam.farClipPlane = dist + rad * 2f;
                light.transform.rotation = Quaternion.Euler(48, 140, 0);

                // It renders at 640x400 with a 24-bit depth buffer and blits down to 320x200,
                // which smooths edges while MSAA is off. An aspect of 1.6 matches 640/400.
                big = RenderTexture.GetTemporary(640, 400, 24, RenderTextureFormat.ARGB32);
                small = RenderTexture.GetTemporary(W, H, 0, RenderTextureFormat.ARGB32);
                cam.targetTexture = big;
                cam.aspect = 1.6f;

                // Weltbeleuchtung und Fog stehen waehrend des Renderns aus
                foreach (var l in UnityEngine.Object.FindObjectsOfType<Light>())
                    if (l != light && l.enabled && l.type == LightType.Directional) { deadLights.Add(l); l.enabled = false; }
                RenderSettings.fog = false;
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.62f, 0.61f, 0.64f);
                RenderSettings.ambientIntensity = 1f;

                // The rig light is on only for this single Render call.
                light.enabled = true;
                cam.Render();
                light.enabled = false;
                Graphics.Blit(big, small);
                // ReadPixels reads from the active render texture, so small must be active first.
                RenderTexture.active = small;

                var tex = new Texture2D(W, H, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, W, H), 0, 0);
                tex.Apply();
                tex.wrapMode = TextureWrapMode.Clamp;

                // A null savePath skips writing. A failed save is logged quietly and the texture
                // is still returned.
                if (savePath != null)
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(savePath));
                        File.WriteAllBytes(savePath, tex.EncodeToJPG(88));
                    }
                    catch (Exception ex) { Plugin.Quiet(ex, "BpThumbs.Save"); }
                }
                return tex;
            }
            finally
            {
                // finally runs on success, null return and exception alike. It switches the world
                // lights back on, restores the settings and releases both render textures.
                // DestroyImmediate removes the model objects at once instead of at the end of the
                // frame.
                light.enabled = false;
                foreach (var l in deadLights) if (l != null) l.enabled = true;
                RenderSettings.fog = prevFog;
                RenderSettings.ambientMode = prevAmbMode;
                RenderSettings.ambientLight = prevAmb;
                RenderSettings.ambientIntensity = prevIntensity;
                RenderTexture.active = prevRT;
                if (cam != null) cam.targetTexture = null;
                if (big != null) RenderTexture.ReleaseTemporary(big);
                if (small != null) RenderTexture.ReleaseTemporary(small);
                UnityEngine.Object.DestroyImmediate(model);
            }
        }

        /// <summary>
        /// One mesh with its materials and its pose relative to the prefab root.
        /// </summary>
        private struct Vis
        {
            public Mesh Mesh;
            public Material[] Mats;
            public Matrix4x4 Local;
        }
    }
}
