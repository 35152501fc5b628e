/*
 * Draws a faint square grid of lines centred on a point, each line following the terrain and
 * fading out toward its ends. The lines come from one pool of LineRenderers that Init builds on
 * first use and keeps across scene loads. Show activates the pool and redraws every line only when
 * the centre has moved. Draw samples each line along its length onto the ground and sets an alpha
 * gradient that is weaker on the outer lines. Hide deactivates the pool and forgets the last
 * centre, so the next Show always redraws.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAnno
{
    // Dezentes Raster um einen Mittelpunkt: je 15 Linien pro Richtung, die dem Grund
    // folgen und zum Rand ausblenden.
    public static class GridOverlay
    {
        /// <summary>
        /// Lines is both the number of lines per direction and the grid width in cells, so half of
        /// it, 7, is the number of cells on each side of the middle line.
        /// </summary>
        const int Lines = 15;
        static GameObject root;
        static readonly List<LineRenderer> lines = new List<LineRenderer>();
        static Material mat;
        /// <summary>
        /// Starting at positive infinity means the first Show never counts as unchanged and always
        /// draws.
        /// </summary>
        static Vector3 lastCenter = Vector3.positiveInfinity;
        /// <summary>
        /// Set once no shader is found, so later Init calls return false at once instead of
        /// searching again.
        /// </summary>
        static bool failed;

        static bool Init()
        {
            if (root != null) return true;
            if (failed) return false;
            // The three shaders are tried in order, and the first one found becomes the material
            // shared by every line.
            var shader = Shader.Find("Sprites/Default")
                ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                ?? Shader.Find("Unlit/Color");
            if (shader == null)
            {
                failed = true;
                Plugin.Warn("Kein Shader fuer das Raster gefunden");
                return false;
            }
            mat = new Material(shader);
            root = new GameObject("AnnoGrid");
            // The pool survives scene changes, so Init builds it only once per session.
            Object.DontDestroyOnLoad(root);
            // Lines * 2 renderers: the first Lines run along z, one per x offset, and the second
            // Lines run along x; Show addresses them as lines[i] and lines[Lines + i].
            for (int i = 0; i < Lines * 2; i++)
            {
                var go = new GameObject("l" + i);
                go.transform.SetParent(root.transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = mat;
                lr.useWorldSpace = true;
                lr.widthMultiplier = 0.06f;
                lr.numCapVertices = 0;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lines.Add(lr);
            }
            return true;
        }

        public static void Show(Vector3 center, float size)
        {
            if (!Init()) return;
            root.SetActive(true);
            // Below a squared distance of 0.0001, that is under 1 cm of movement, the existing
            // positions are kept and no ground samples are taken.
            if ((center - lastCenter).sqrMagnitude < 0.0001f) return;
            lastCenter = center;

            int half = Lines / 2;             // 7 Felder je Seite
            float extent = half * size;       // halbe Kantenlaenge
            int seg = 30;
            for (int i = 0; i < Lines; i++)
            {
                // off runs from -7 to +7 cells, so with size 2 it spans -14..14 m and the end
                // points at ±extent (14 m) meet the outermost lines. fade is 1 on the middle line
                // (i = 7) and 1 - 7/8 = 0.125 on the outermost lines (i = 0 and 14).
                float off = (i - half) * size;
                // am Mittelfeld kräftig, zum Rand mehr Luft
                float fade = 1f - (float)Mathf.Abs(i - half) / (half + 1);
                Draw(lines[i], center + new Vector3(off, 0f, -extent), center + new Vector3(off, 0f, extent), seg, fade);
                Draw(lines[Lines + i], center + new Vector3(-extent, 0f, off), center + new Vector3(extent, 0f, off), seg, fade);
            }
        }

        static void Draw(LineRenderer lr, Vector3 a, Vector3 b, int seg, float fade)
        {
            lr.positionCount = seg + 1;
            for (int j = 0; j <= seg; j++)
            {
                Vector3 p = Vector3.Lerp(a, b, (float)j / seg);
                // With seg 30 each line gets 31 points, each lifted 0.08 m above the ground
                // height, so it bends over hills instead of cutting through them.
                p.y = Util.Ground(p) + 0.08f; // direkt über dem Grund
                lr.SetPosition(j, p);
            }
            // Alphafade zu den Enden: die Linien schweben, statt eine Box zu bilden
            var col = new Color(1f, 0.92f, 0.7f, 0.45f * fade);
            lr.startColor = new Color(1f, 0.92f, 0.7f, 0f);
            lr.endColor = new Color(1f, 0.92f, 0.7f, 0f);
            var g = new Gradient();
            // The colour stays fixed while alpha is 0 at both ends, reaches 0.45 × fade at a
            // quarter of the length and holds until three quarters; the middle line peaks at 0.45,
            // the outermost at about 0.056.
            g.SetKeys(
                new[] { new GradientColorKey(col, 0f), new GradientColorKey(col, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(col.a, 0.25f), new GradientAlphaKey(col.a, 0.75f), new GradientAlphaKey(0f, 1f) });
            lr.colorGradient = g;
        }

        public static void Hide()
        {
            if (root != null) root.SetActive(false);
            // Resetting the remembered centre makes the next Show redraw even if the centre is
            // unchanged.
            lastCenter = Vector3.positiveInfinity;
        }
    }
}
