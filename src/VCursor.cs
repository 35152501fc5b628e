using UnityEngine;

namespace ValheimAnno
{
    /// <summary>Visible synthetic cursor. Drives In's fake mouse position and button state, animates
    /// moves along an eased, slightly curved path, and draws an arrow with a click ripple while
    /// In.Fake is set.</summary>
    public class VCursor : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake, so the last instance to wake is the one the static helpers and DrawFor
        /// read.
        /// </summary>
        public static VCursor I;
        public static bool Visible = true;
        public static float Size = 1f;
        private static Texture2D arrow, ring;  // classic outlined arrow, and the click ripple

        private void Awake() { I = this; }

        /// <summary>
        /// Reuses the existing instance when there is one, so repeated calls never stack a second
        /// cursor on the host.
        /// </summary>
        public static VCursor Get(GameObject host) { return I != null ? I : host.AddComponent<VCursor>(); }

        // --- the motion ---------------------------------------------------------
        // A straight centre-to-centre line looks like a menu highlight, not a pointer. A real hand
        // moves along a slightly curved path that eases in and out, so the target is approached
        // along a curved detour and only settles on it.
        private Vector2 from, to;
        private float t0, dur;
        private bool moving;                 // Moving while a move is in flight
        public bool Moving { get { return moving; } }

        private bool worldTarget;            // current target is a world point, re-projected each frame
        private Vector3 world;
        private string uiTarget;             // current target is a named UI rect
        private Vector2 norm;                // current target as a normalised screen position

        /// <summary>
        /// Resets every target kind and seeds each rig's CursorPos from the same normalised point,
        /// so no rig animates in from a stale spot.
        /// </summary>
        public void On(Vector2 p)            // appear / jump instantly
        {
            In.Fake = true;
            In.FakePos = p; from = to = p; moving = false; worldTarget = false; uiTarget = null;
            norm = ToNorm(p);
            foreach (Rig r in Rigs.All) r.CursorPos = new Vector2(norm.x * r.W, norm.y * r.H);
        }
        public void Off()          { In.Fake = false; In.FakeHeld = false; moving = false; }

        /// <summary>
        /// Only a screen target stores norm; world and UI targets keep whatever norm was last set,
        /// and Resolve ignores it for them.
        /// </summary>
        public void MoveScreen(Vector2 p, float secs) { worldTarget = false; uiTarget = null; norm = ToNorm(p); Begin(p, secs); }
        public void MoveWorld(Vector3 w, float secs)  { worldTarget = true; world = w; uiTarget = null; Begin(Project(w), secs); }
        public void MoveUi(string name, float secs)   { worldTarget = false; uiTarget = name; Begin(UiPoint(name), secs); }

        // Physical pixels -> portrait-normalised.
        private static Vector2 ToNorm(Vector2 phys)
        {
            // In portrait mode the normalised position is taken against the swapped PW and PH, so
            // x runs along the physical y axis.
            if (Rot.On) { Vector2 v = Rot.ToPortrait(phys); return new Vector2(v.x / Rot.PW, v.y / Rot.PH); }
            return new Vector2(phys.x / Screen.width, 1f - phys.y / Screen.height);       // phys is y-up, portrait wants y-down
        }

        /// <summary>Animate to a physical screen point over <paramref name="secs"/>, with a bow.
        /// A no-op move when already there completes on the next frame.</summary>
        private void Begin(Vector2 p, float secs)
        {
            if (!In.Fake)                                // first animated move: become visible first
            {
                // On() clears the target fields, so they are saved here and put back afterwards;
                // without this the first move's world or UI target would be lost.
                bool wt = worldTarget; string ut = uiTarget; Vector2 nm = norm;
                On(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
                worldTarget = wt; uiTarget = ut; norm = nm;
            }
            // The duration is floored at 0.01 s so the progress division in Update never divides
            // by zero; a zero-second move finishes on the next frame.
            from = In.FakePos; to = p; t0 = Time.time; dur = Mathf.Max(0.01f, secs); moving = true;
            // Each rig starts from where its own arrow is now, not from the physical pointer, so a
            // move begun mid-flight continues without a jump.
            foreach (Rig r in Rigs.All) r.CursorFrom = r.CursorPos;
        }

        /// <summary>Where the current target lives in a given rig's own pixels.</summary>
        private Vector2 Resolve(Rig r)
        {
            if (worldTarget) { Vector2 pt; Rigs.Project(r, world, out pt); return pt; }   // re-projected every frame
            if (uiTarget != null)
            {
                Rect rr;
                if (r.Named.TryGetValue(uiTarget, out rr)) { float s = UI.ScaleFor(r.W, r.H); return rr.center * s; }
                // When the name is missing from this rig, the arrow holds its current spot instead
                // of snapping anywhere.
                return r.CursorPos;
            }
            return new Vector2(norm.x * r.W, norm.y * r.H);
        }

        private static Vector2 Project(Vector3 w)
        {
            GameCamera gc = GameCamera.instance;
            Camera cam = gc != null ? gc.GetComponent<Camera>() : Camera.main;
            if (cam == null) return In.FakePos;
            Vector3 s = In.WorldToScreen(cam, w);
            // When the camera renders to a texture, its screen coordinates are in texture pixels
            // and are scaled up to the window, for example 960 wide on a 1920 window doubles x.
            if (cam.targetTexture != null)
            {
                s.x *= (float)Screen.width  / cam.targetTexture.width;
                s.y *= (float)Screen.height / cam.targetTexture.height;
            }
            return new Vector2(s.x, s.y);
        }

        private static Vector2 UiPoint(string name)
        {
            Rect r;
            if (!AnnoMode.Named.TryGetValue(name, out r)) return In.FakePos;
            float s = UI.S;                              // Anno space -> physical pixels
            if (Rot.On) return Rot.ToPhys(r.center * s);
            // Anno rects are y-down and physical pixels are y-up, hence the flip against
            // Screen.height.
            return new Vector2(r.center.x * s, Screen.height - r.center.y * s);
        }

        /// <summary>Normalised screen position -> physical pixels, rotation-aware.</summary>
        public static Vector2 FromNorm(float sx, float sy)
        {
            if (Rot.On) return Rot.ToPhys(new Vector2(sx * Rot.PW, sy * Rot.PH));
            return new Vector2(sx * Screen.width, (1f - sy) * Screen.height);
        }

        private float clickT = -10f;             // click ripple start, game time

        // Full press-and-release. The release lands a frame after the press, so the game sees
        // "just" on one Update and "up" on a later one - both read live via In.
        public void Click()
        {
            // The press is stamped for the next frame, and pendingUp waits until that frame is
            // reached before releasing, so press and release never fall on the same frame.
            In.FakeDownFrame = Time.frameCount + 1;
            // The GUI click is stamped for the current frame, unlike the press.
            In.GuiClickFrame = Time.frameCount;
            In.FakeHeld = true; pendingUp = true; clickT = Time.time;
        }
        public void Down()                              // for button-STATE reads (Player.UpdatePlacement)
        {
            In.FakeDownFrame = Time.frameCount + 1;
            In.FakeHeld = true; clickT = Time.time;
        }
        public void Up()
        {
            In.FakeUpFrame = Time.frameCount + 1;
            In.FakeHeld = false;
        }

        void Update()
        {
            if (!In.Fake) return;
            // Up() itself sets FakeUpFrame one frame ahead, so the release is seen after the
            // press.
            if (pendingUp && Time.frameCount >= In.FakeDownFrame) { pendingUp = false; Up(); }   // the release of a Click, once its press frame is reached

            float u = moving ? Mathf.Clamp01((Time.time - t0) / dur) : 1f;
            // Smoothstep: 0 and 1 at the ends with zero slope, 0.5 at the middle, so the move
            // starts and stops gently.
            float e = u * u * (3f - 2f * u);         // smoothstep - slow, deliberate, the way a person does it
            // Every rig's OWN pixels, so the GUI drawn by the overlay lands under the arrow.
            foreach (Rig r in Rigs.All)
            {
                Vector2 tgt = Resolve(r);
                if (moving) { Vector2 s = Vector2.Lerp(r.CursorFrom, tgt, e);
                              Vector2 dlt = tgt - r.CursorFrom, pp = new Vector2(-dlt.y, dlt.x).normalized;   // perpendicular
                              // The sideways bow peaks halfway through and is zero at both ends.
                              // It is capped at 60 px scaled to rig height, or at 8% of the
                              // distance; a 300 px move bows at most 24 px.
                              r.CursorPos = s + pp * Mathf.Sin(e * Mathf.PI) * Mathf.Min(60f * r.H / 1080f, dlt.magnitude * 0.08f); }
                else r.CursorPos = tgt;
            }
            if (moving)
            {
                // The physical pointer runs the same curve on its own from/to, separately from the
                // per-rig arrows, and is the only path that ends the move.
                float u2 = Mathf.Clamp01((Time.time - t0) / dur);
                float e2 = u2 * u2 * (3f - 2f * u2);
                Vector2 target = worldTarget ? Project(world) : uiTarget != null ? UiPoint(uiTarget) : to;
                Vector2 p2 = Vector2.Lerp(from, target, e2);
                Vector2 d = target - from, perp = new Vector2(-d.y, d.x).normalized;
                In.FakePos = p2 + perp * Mathf.Sin(e2 * Mathf.PI) * Mathf.Min(60f, d.magnitude * 0.08f);
                // The final value is snapped to the exact target so rounding in the curve leaves
                // no offset.
                if (u2 >= 1f) { moving = false; In.FakePos = target; }
            }
            else if (worldTarget) In.FakePos = Project(world);               // re-project each frame - the world rotates under us
        }

        void OnGUI()
        {
            // A more negative depth draws in front, so the arrow sits above other IMGUI layers.
            GUI.depth = -20000;                          // in front of the other GUI
            // Only the Repaint event draws; layout and input events would otherwise draw the
            // textures again.
            if (!In.Fake || !Visible || Event.current.type != EventType.Repaint) return;
            GUI.color = Color.white;
            if (arrow == null) Make();
            Matrix4x4 saved = GUI.matrix;
            Vector2 p; float k;
            if (Rot.On)
            {
                GUI.matrix = Rot.GuiMatrix(1f);
                p = Rot.ToPortrait(In.FakePos);
                // The portrait reference height is 1920, so a 1920-wide physical screen gives k
                // equal to Size.
                k = Rot.PH / 1920f * Size;
            }
            else
            {
                p = new Vector2(In.FakePos.x, Screen.height - In.FakePos.y);      // GUI space is y-down
                // On a tall non-rotated window the arrow is shrunk to three quarters so it is not
                // oversized against the narrow width.
                k = Screen.height / 1080f * Size * (Screen.height > Screen.width ? 0.75f : 1f);
            }
            float age = Time.time - clickT;
            if (age >= 0f && age < 0.45f)
            {
                float u = age / 0.45f;
                // The ring grows from 14 to 70 units, scaled by k, over 0.45 s while its alpha
                // falls from 0.9 to 0.
                float rs = Mathf.Lerp(14f, 70f, u) * k;
                GUI.color = new Color(1f, 0.92f, 0.6f, (1f - u) * 0.9f);
                GUI.DrawTexture(new Rect(p.x - rs, p.y - rs, rs * 2, rs * 2), ring);
                GUI.color = Color.white;
            }
            float breath = age >= 0f && age < 0.18f ? Mathf.Lerp(0.82f, 1f, age / 0.18f) : 1f;
            float sz = 64f * k * breath;
            // The 0.08 and 0.04 offsets match the body's tip at (0.10, 0.05) once sampled, so the
            // tip lands on p and not the texture's corner.
            GUI.DrawTexture(new Rect(p.x - sz * 0.08f, p.y - sz * 0.04f, sz, sz), arrow);   // tip pinned to the point
            GUI.matrix = saved;
        }

        /// <summary>Draw the arrow for one rig. Called from that rig's overlay OnGUI, using that
        /// rig's own CursorPos.</summary>
        public static void DrawFor(Rig r)
        {
            if (I == null || !In.Fake || !Visible) return;
            if (arrow == null) Make();
            Vector2 p = r.CursorPos;
            // At 1080×1920 portrait and at 1920×1080 landscape, k is 1 for the same Size.
            float k = (r.H > r.W ? r.H / 1920f : r.H / 1080f) * Size;        // portrait rigs are keyed on 1920, landscape on 1080
            float age = Time.time - I.clickT;
            GUI.color = Color.white;
            if (age >= 0f && age < 0.45f)
            {
                // thin gold ring that opens and fades - the classic "you just clicked here" tell
                float u = age / 0.45f;
                float rs = Mathf.Lerp(14f, 70f, u) * k;
                GUI.color = new Color(1f, 0.92f, 0.6f, (1f - u) * 0.9f);
                GUI.DrawTexture(new Rect(p.x - rs, p.y - rs, rs * 2, rs * 2), ring);
                GUI.color = Color.white;
            }
            // landing breath: the arrow grows back to full size over the first beat after a click
            float breath = age >= 0f && age < 0.18f ? Mathf.Lerp(0.82f, 1f, age / 0.18f) : 1f;
            float sz = 64f * k * breath;
            GUI.DrawTexture(new Rect(p.x - sz * 0.08f, p.y - sz * 0.04f, sz, sz), arrow);   // tip pinned to the point
        }
        // Closed polylines in the arrow's own normalised box, tip top-left.
        private static Vector2[] body = new Vector2[]
        {
            new Vector2(0.10f,0.05f), new Vector2(0.10f,0.80f), new Vector2(0.28f,0.64f),
            new Vector2(0.41f,0.93f), new Vector2(0.55f,0.87f), new Vector2(0.43f,0.58f), new Vector2(0.66f,0.58f)
        };

        /// <summary>The classic outlined arrow with a drop shadow, rasterised with 4x4 sub-sampling
        /// so the edges are antialiased; also builds the click ring texture.</summary>
        private static void Make()
        {
            Vector2[] b = body;
            Texture2D t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp; arrow = t;
            Color[] px = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float fill = 0f, sub = 0f, sh = 0f;
                    for (int sy = 0; sy < 4; sy++)
                        for (int sx = 0; sx < 4; sx++)
                        {
                            // sample points laid out inside the pixel
                            Vector2 u = new Vector2((x + (sx + 0.5f) / 4f) / 128f, 1f - (y + (sy + 0.5f) / 4f) / 128f);
                            float d = Dist(b, u); bool inside = Inside(b, u);
                            // A point at least 0.045 inside the edge is white body; the band
                            // between becomes the black outline.
                            if (inside && d > 0.045f) fill += 1f / 16;            // inside the black ring: white body
                            else if (inside || d < 0.02f) sub += 1f / 16;          // thin black ring hugging it
                            // The shadow reuses the same shape moved down and right by a small
                            // offset, and is painted at 35% alpha.
                            Vector2 su = u - new Vector2(0.035f, 0.045f);          // offset shadow
                            if (Inside(b, su) || Dist(b, su) < 0.02f) sh += 1f / 16;
                        }
                    // layers painted shadow, then black, then white covering the black
                    Color c = new Color(0, 0, 0, sh * 0.35f);
                    c = Over(c, new Color(0.12f, 0.08f, 0.06f, sub + fill));   // near-black, not pure #000
                    c = Over(c, new Color(1f, 0.98f, 0.94f, fill));             // near-white, not pure #FFF
                    px[y * 128 + x] = c;
                }
            arrow.SetPixels(px); arrow.Apply();
            ring = new Texture2D(128, 128, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(64, 64)) / 64f;
                    // Alpha is 1 at radius 0.85 of the half-size and falls to 0 at 0.1 either
                    // side, giving a soft band.
                    float a = Mathf.Clamp01(1f - Mathf.Abs(d - 0.85f) / 0.1f);   // soft band at r=.85
                    px[y * 128 + x] = new Color(1f, 1f, 1f, a);
                }
            ring.SetPixels(px); ring.Apply();
        }

        /// <summary>Porter-Duff "over" on straight (non-premultiplied) alpha.</summary>
        private static Color Over(Color under, Color over)
        {
            float a = over.a + under.a * (1f - over.a);
            // With almost no coverage the result is fully transparent, which avoids dividing by a
            // near-zero alpha.
            if (a < 1e-4f) return new Color(0, 0, 0, 0);
            Color c = (over * over.a + under * under.a * (1f - over.a)) / a;   // straight alpha, premultiplied math
            c.a = a; return c;
        }
        private static bool Inside(Vector2[] poly, Vector2 p)
        {
            bool s = false; int j = poly.Length - 1;
            for (int i = 0; i < poly.Length; j = i++)
            {
                // Even-odd ray cast: each edge that straddles p.y and crosses to the right of p
                // flips the inside flag.
                if ((poly[i].y > p.y) != (poly[j].y > p.y) &&
                    p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x) s = !s;
            }
            return s;
        }
        private static float Dist(Vector2[] poly, Vector2 p)
        {
            // 9 is larger than any distance inside the unit box, so the first edge always replaces
            // it.
            float m = 9f; int j = poly.Length - 1;
            for (int i = 0; i < poly.Length; j = i++)
            {
                Vector2 a = poly[j], e = poly[i] - a;
                // The segment length is floored at 1e-6 so a repeated vertex cannot divide by
                // zero.
                float t = Mathf.Clamp01(Vector2.Dot(p - a, e) / Mathf.Max(1e-6f, e.sqrMagnitude));
                m = Mathf.Min(m, Vector2.Distance(p, a + e * t));
            }
            return m;
        }

        private bool pendingUp;
    }
}
