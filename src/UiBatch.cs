/*
 * Collects quads that share one texture between Begin and End, and draws them in one
 * immediate-mode GL pass at End. Begin makes the shared material on first use. It opens the batch
 * only during a repaint with no UI pass; otherwise Quad draws each rect at once through UI.Tex.
 * End maps every rect through GUI.matrix into pixel space and empties the batch.
 */
using System;
using UnityEngine;

namespace ValheimAnno
{
    /// Batches draws of one texture into a single GL pass, transformed by
    /// GUI.matrix. Falls back to UI.Tex when no batch is open.
    public static class UiBatch
    {
        private static Material mat;
        /// <summary>
        /// These parallel buffers start at 256 and double when full, so the batch has no size
        /// limit.
        /// </summary>
        private static Rect[] rs = new Rect[256];
        private static Color[] cs = new Color[256];
        private static Texture tex;
        private static int n;
        private static bool on;

        /// Open a batch for \p t. Outside a repaint or inside a UI pass returns false.
        public static bool Begin(Texture t)
        {
            on = false;
            tex = t;
            // With on left false, every Quad falls back to a direct draw.
            if (!UI.Repaint || UI.Pass != null || t == null) return false;
            if (mat == null)
            {
                var sh = Shader.Find("UI/Default");
                if (sh == null) return false;
                mat = new Material(sh) { name = "AnnoUiBatch" };
                mat.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.Always);
            }
            n = 0;
            on = true;
            return true;
        }

        public static void Quad(Rect r, Color c)
        {
            if (!on) { UI.Tex(r, tex, c); return; }
            if (n == rs.Length)
            {
                Array.Resize(ref rs, n * 2);
                Array.Resize(ref cs, n * 2);
            }
            rs[n] = r;
            // Same alpha scaling UI.Tex applies.
            cs[n] = UI.Alpha < 1f ? new Color(c.r, c.g, c.b, c.a * UI.Alpha) : c;
            n++;
        }

        public static void End()
        {
            if (!on) return;
            on = false;
            if (n == 0) return;
            // GUI.matrix is read once here, so the matrix current at End applies to every quad.
            var m = GUI.matrix;
            // GUI y runs down and the pixel matrix runs up, so each y is flipped against the
            // screen height, and the top edge takes v = 1.
            float h = Screen.height;
            mat.mainTexture = tex;
            mat.SetPass(0);
            GL.PushMatrix();
            GL.LoadPixelMatrix();
            GL.Begin(GL.QUADS);
            for (int i = 0; i < n; i++)
            {
                var r = rs[i];
                GL.Color(cs[i]);
                var a = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f));
                var b = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin, 0f));
                var cc = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
                var d = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax, 0f));
                GL.TexCoord2(0, 1); GL.Vertex3(a.x, h - a.y, 0);
                GL.TexCoord2(1, 1); GL.Vertex3(b.x, h - b.y, 0);
                GL.TexCoord2(1, 0); GL.Vertex3(cc.x, h - cc.y, 0);
                GL.TexCoord2(0, 0); GL.Vertex3(d.x, h - d.y, 0);
            }
            GL.End();
            GL.PopMatrix();
            n = 0;
        }
    }
}
