/*
 * Draws a small text tag above each nearby plate and lifts each speaker's chat bubble to sit on
 * its tag, once per frame, just before the canvases are rendered. Draw gates on the config
 * switches, sorts plates by distance and skips those behind the camera or blocked by walls. It
 * then creates or reuses a tag per ZDOID, stacks overlapping tags upward and records each tag's
 * screen X and text top. PlaceBubbles runs after Draw in the same frame and reads those values, so
 * that order is required. Explain and DumpBubbles build text reports from the same line-of-sight
 * and bubble-bounds logic.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimAnno
{
    // Small floating name tags over Twitch chatters, the same way you get around
    // other players. Each tag is a copy of vanilla's player hud bar stripped down
    // to its name text, parked under the EnemyHud canvas next to its hud root.
    // A tag is hidden when terrain or building pieces block both the head and
    // the chest of its body, unless the through-walls switch is on. Speech
    // bubbles of talking chatters are lifted to sit just above their own tag.
    public class TwitchHud : MonoBehaviour
    {
        /// <summary>
        /// Single live instance; Ensure creates it, and Occluded and DumpBubbles read it.
        /// </summary>
        static TwitchHud inst;

        /// <summary>
        /// Safe to call repeatedly: after the first call it returns at once. AddComponent runs
        /// OnEnable, which hooks Frame, and DontDestroyOnLoad keeps the object across scene loads.
        /// </summary>
        public static void Ensure()
        {
            if (inst != null) return;
            // The tag root is built lazily (see Ready), once EnemyHud exists.
            var go = new GameObject("VCB_TwitchHud");
            DontDestroyOnLoad(go);
            inst = go.AddComponent<TwitchHud>();
        }

        /// <summary>
        /// The hook is removed in OnDisable so the static event never calls Frame on a disabled or
        /// destroyed component.
        /// </summary>
        void OnEnable() { Canvas.willRenderCanvases += Frame; }
        void OnDisable() { Canvas.willRenderCanvases -= Frame; }

        // Canvas.willRenderCanvases fires immediately before the canvases are
        // batched, so positions written here are the ones that get rendered.
        public static int Shown;
        /// <summary>
        /// Each step has its own try, so a throw in Draw still lets bubbles be placed. Shown is
        /// reset first so a failed Draw reports zero rather than last frame's count.
        /// </summary>
        void Frame()
        {
            Shown = 0;
            try { Draw(); } catch (Exception e) { Plugin.Quiet(e, "TwitchHud"); }
            try { PlaceBubbles(); } catch (Exception e) { Plugin.Quiet(e, "TwitchHud.Bubbles"); }
        }

        /// <summary>
        /// root sits beside EnemyHud's hud root; template is the vanilla player bar that each tag
        /// is cloned from.
        /// </summary>
        RectTransform root;
        GameObject template;
        /// <summary>
        /// tags is keyed by the plate's ZDOID; near and placed are per-frame scratch lists; occ
        /// maps a body transform to (time checked, hidden).
        /// </summary>
        readonly Dictionary<ZDOID, Tag> tags = new Dictionary<ZDOID, Tag>();
        readonly List<KeyValuePair<float, TwitchTown.Plate>> near = new List<KeyValuePair<float, TwitchTown.Plate>>();
        readonly Dictionary<Transform, KeyValuePair<float, bool>> occ = new Dictionary<Transform, KeyValuePair<float, bool>>();
        readonly List<Rect> placed = new List<Rect>();

        /// <summary>
        /// Returns false until EnemyHud and both of its fields exist, and Draw then skips the
        /// frame. Once built, root and template are reused. The sibling index one past the hud root
        /// orders the tags after it in the hierarchy.
        /// </summary>
        bool Ready()
        {
            if (root != null && template != null) return true;
            var eh = EnemyHud.instance;
            if (eh == null || eh.m_hudRoot == null || eh.m_baseHudPlayer == null) return false;
            var go = new GameObject("VCB_TwitchTags", typeof(RectTransform));
            root = (RectTransform)go.transform;
            root.SetParent(eh.m_hudRoot.transform.parent, false);
            root.SetSiblingIndex(eh.m_hudRoot.transform.GetSiblingIndex() + 1);
            template = eh.m_baseHudPlayer;
            return true;
        }

        static readonly int OccMask = LayerMask.GetMask("piece", "piece_nonsolid", "terrain", "static_solid", "Default", "viewblock");
        /// <summary>
        /// Private field read by reflection; if it can't be found it stays null and HudHidden reads
        /// as not hidden.
        /// </summary>
        static readonly FieldInfo fHudHidden = AccessTools.Field(typeof(Hud), "m_userHidden");

        /// <summary>
        /// Any failure counts as "not hidden", so the plates stay up rather than vanish.
        /// </summary>
        static bool HudHidden()
        {
            try { return Hud.instance != null && fHudHidden != null && (bool)fHudHidden.GetValue(Hud.instance); }
            catch { return false; }
        }

        void Draw()
        {
            bool on = Plugin.CityMod && Plugin.TwPlates != null && Plugin.TwPlates.Value && TwitchTown.Plates.Count > 0 && !Plugin.UiHidden;
            // When the base game hides its HUD the plates follow it, except in
            // anno mode, where the plates stay up.
            if (on && !AnnoMode.Active && HudHidden()) on = false;
            if (!on)
            {
                HideAll();
                return;
            }
            if (!Ready()) return;
            Camera cam = Utils.GetMainCamera();
            if (cam == null)
            {
                HideAll();
                return;
            }
            // Config values are clamped, so a range of 500 becomes 300 and a size of 2 becomes
            // 1.6.
            float range = Mathf.Clamp(Plugin.TwRange.Value, 20f, 300f);
            float scale = Mathf.Clamp(Plugin.TwSize.Value, 0.6f, 1.6f);
            bool free = Plugin.TwThroughWalls != null && Plugin.TwThroughWalls.Value; // draw through walls
            Vector3 cp = cam.transform.position;

            // near is rebuilt from scratch each frame. Inactive and destroyed plates are left out
            // before the distance test.
            near.Clear();
            // Only the nearest plates ever fit on screen, so cut the work off
            // at range instead of evaluating all of them.
            foreach (TwitchTown.Plate p in TwitchTown.Plates)
            {
                if (p.T == null || !p.T.gameObject.activeInHierarchy) continue;
                float d = Vector3.Distance(cp, p.T.position);
                if (d <= range) near.Add(new KeyValuePair<float, TwitchTown.Plate>(d, p));
            }
            // Ascending distance, so the cap below keeps the nearest plates, and nearer tags claim
            // screen space first when stacking.
            near.Sort(delegate (KeyValuePair<float, TwitchTown.Plate> a, KeyValuePair<float, TwitchTown.Plate> b) { return a.Key.CompareTo(b.Key); });

            float now = Time.unscaledTime;
            // Frame step for easing the vertical stacking offset below.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            int cap = 80; // at most this many tags a frame, nearest first
            int n = 0;
            placed.Clear();
            foreach (var e in near)
            {
                if (n >= cap) break;
                TwitchTown.Plate p = e.Value;
                // Hidden only when both head and chest are blocked; the answer
                // is cached briefly per body (see Hidden).
                Vector3 top, mid;
                Points(p, out top, out mid);
                Vector3 sp = In.WorldToScreen(cam, top);
                // Points with a non-positive z are skipped, the same test Explain uses for
                // offscreen.
                if (sp.z <= 0f) continue;
                if (!free && Hidden(p.T, cp, top, mid, now)) continue;

                // Get returns null when the template has no text; such a plate simply gets no tag.
                Tag tag = Get(p.Z);
                if (tag == null) continue;
                // fresh marks a tag made visible this frame; its offset snaps instead of easing
                // from a stale value.
                bool fresh = !tag.Go.activeSelf;
                if (fresh) tag.Go.SetActive(true);
                tag.Go.transform.localScale = Vector3.one * scale;
                string title;
                string label = Label(p, now, out title);
                // Text is only reassigned when it changed, which avoids a relayout each frame. W =
                // -1 marks the cached width stale.
                if (label != tag.Last)
                {
                    tag.Text.text = label;
                    tag.Last = label;
                    tag.W = -1f;
                }
                if (title != tag.LastTitle)
                {
                    tag.LastTitle = title;
                    tag.Title.text = title ?? "";
                    tag.Title.gameObject.SetActive(!string.IsNullOrEmpty(title));
                    tag.W = -1f;
                }
                // W is the wider of name and title, e.g. name 90 and title 120 give 120.
                if (tag.W < 0f) tag.W = Mathf.Max(tag.Text.GetPreferredValues(tag.Last ?? "").x, string.IsNullOrEmpty(title) ? 0f : tag.Title.GetPreferredValues(title).x);

                // Stack after placement: two names standing close together
                // land on the same screen row and would render through each
                // other. The shift is in pixels, at the tag's scale.
                float s = tag.Go.transform.lossyScale.x;
                // Example at scale 1, W 100, fonts 20 and 13.6: wpx = 108 and hpx = 23 + 15.64 =
                // 38.64.
                float wpx = tag.W * s + 8f;
                float hpx = (tag.Text.fontSize * 1.15f + (string.IsNullOrEmpty(title) ? 0f : tag.Title.fontSize * 1.15f)) * s;
                // Look for a clear band upward a few times, but give up quickly:
                // a close stack is better shown overlapping than pushed off
                // toward the edge of the screen.
                float lift = 0f;
                // On the first overlap, lift moves to just above that rect (yMax 40 above sp.y
                // gives lift 42) and the test repeats. After four passes the last lift is kept
                // even if it still overlaps.
                for (int pass = 0; pass < 4; pass++)
                {
                    bool hit = false;
                    var cand = new Rect(sp.x - wpx * 0.5f, sp.y + lift, wpx, hpx);
                    foreach (var r in placed)
                        if (r.Overlaps(cand)) { lift = r.yMax - sp.y + 2f; hit = true; break; }
                    if (!hit) break;
                }
                // The rect is stored with its final lift, so farther tags stack above nearer ones.
                placed.Add(new Rect(sp.x - wpx * 0.5f, sp.y + lift, wpx, hpx));
                // Ease the vertical offset rather than jumping, so a stack that
                // reshuffles between frames reads as smooth motion.
                tag.Off = fresh ? lift : Mathf.MoveTowards(tag.Off, lift, Mathf.Max(60f, Mathf.Abs(lift - tag.Off) * 8f) * dt);
                tag.Go.transform.position = new Vector3(sp.x, sp.y + tag.Off, 0f);
                // Publish where the ink sits, measured from the laid-out text,
                // so the speech bubble can sit on top of the topmost row shown.
                TextMeshProUGUI ink = tag.Title.gameObject.activeSelf ? tag.Title : tag.Text;
                Bounds tb = ink.textBounds;
                tag.X = sp.x;
                // Freshly set text has no bounds yet; fall back to the estimate.
                tag.TopY = tb.size.y > 0.01f ? ink.transform.TransformPoint(new Vector3(0f, tb.max.y, 0f)).y : sp.y + tag.Off + hpx;
                // Seen equals now only for tags drawn this frame; the parking loop and
                // PlaceBubbles both test for that.
                tag.Seen = now;
                n++;
            }
            Shown = n;

            // Park the rest instead of destroying them every time the mix
            // changes; drop tags that have not been shown for a minute.
            List<ZDOID> drop = null;
            // Seen below now means the tag was not drawn this frame.
            foreach (var kv in tags)
            {
                if (kv.Value.Go == null) { (drop ?? (drop = new List<ZDOID>())).Add(kv.Key); continue; }
                if (kv.Value.Seen >= now) continue;
                if (kv.Value.Go.activeSelf) kv.Value.Go.SetActive(false);
                if (now - kv.Value.Seen > 60f) (drop ?? (drop = new List<ZDOID>())).Add(kv.Key);
            }
            // Removal happens after the loop because a Dictionary cannot be changed while it is
            // enumerated.
            if (drop != null)
                foreach (ZDOID z in drop)
                {
                    Destroy(tags[z].Go);
                    tags.Remove(z);
                }
        }

        /// <summary>
        /// Hides tags without destroying them; the null check skips tags whose objects were
        /// destroyed.
        /// </summary>
        void HideAll()
        {
            foreach (var kv in tags)
                if (kv.Value.Go != null && kv.Value.Go.activeSelf) kv.Value.Go.SetActive(false);
        }

        /// <summary>
        /// Builds a tag by cloning the template under root, cutting it down to one text, and adding
        /// a title copy.
        /// </summary>
        Tag Get(ZDOID z)
        {
            Tag t;
            // Rebuild when the cached tag's object has been destroyed.
            if (tags.TryGetValue(z, out t) && t.Go != null) return t;
            GameObject go = Instantiate(template, root);
            go.name = "twitch_tag";
            // Prefer the text object whose name says it is the name; fall back
            // to the first text in the bar.
            TextMeshProUGUI label = null;
            foreach (TextMeshProUGUI tx in go.GetComponentsInChildren<TextMeshProUGUI>(true))
                if (tx.name.ToLowerInvariant().Contains("name")) { label = tx; break; }
            if (label == null) label = go.GetComponentInChildren<TextMeshProUGUI>(true);
            // Without a label the tag is useless; give up on the instance.
            if (label == null) { Destroy(go); return null; }
            // Every direct child except the branch holding the label is deactivated, leaving only
            // the name text visible.
            foreach (Transform c in go.transform)
            {
                if (label.transform.IsChildOf(c) || ReferenceEquals(c, label.transform)) continue;
                c.gameObject.SetActive(false);
            }
            // The title row is a smaller copy of the name placed above it,
            // hidden until a title line arrives.
            label.gameObject.SetActive(true);
            label.richText = true;
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Overflow;
            label.alignment = TextAlignmentOptions.Bottom;
            label.maxVisibleLines = 1;
            GameObject titleGo = Instantiate(label.gameObject, label.transform.parent);
            titleGo.name = "twitch_title";
            TextMeshProUGUI title = titleGo.GetComponent<TextMeshProUGUI>();
            // With a label font size of 20, the title is 13.6.
            title.fontSize = label.fontSize * 0.68f;
            title.text = "";
            ((RectTransform)titleGo.transform).anchoredPosition += new Vector2(0f, label.fontSize * 1.05f);
            titleGo.SetActive(false);
            t = new Tag { Go = go, Text = label, Title = title };
            tags[z] = t;
            return t;
        }

        // Head and chest of a plate's body, with the head point raised a bit
        // so the tag clears the hair.
        static void Points(TwitchTown.Plate p, out Vector3 top, out Vector3 mid)
        {
            try
            {
                top = p.Body != null ? p.Body.GetTopPoint() : p.T.position + Vector3.up * 2f;
                mid = p.Body != null ? p.Body.GetCenterPoint() : p.T.position + Vector3.up * 1f;
            }
            catch
            {
                top = p.T.position + Vector3.up * 2f;
                mid = p.T.position + Vector3.up * 1f;
            }
            top = top + Vector3.up * 0.25f;
        }

        // Blocked only when both the head and the chest line are blocked.
        // Answers are cached per body for a quarter second.
        bool Hidden(Transform s, Vector3 cam, Vector3 top, Vector3 mid, float now)
        {
            KeyValuePair<float, bool> cached;
            if (occ.TryGetValue(s, out cached) && now - cached.Key < 0.25f) return cached.Value;
            bool hidden = false;
            try
            {
                hidden = Physics.Linecast(cam, top, OccMask, QueryTriggerInteraction.Ignore) && Physics.Linecast(cam, mid, OccMask, QueryTriggerInteraction.Ignore);
            }
            catch { }
            if (occ.Count > 500) occ.Clear();
            occ[s] = new KeyValuePair<float, bool>(now, hidden);
            return hidden;
        }

        /// <summary>
        /// Public entry for other code: returns false when there is no camera, instance or object.
        /// Without a Character it uses fixed offsets above the pivot.
        /// </summary>
        public static bool Occluded(GameObject go)
        {
            Camera cam = Utils.GetMainCamera();
            if (cam == null || inst == null || go == null) return false;
            Character c = go.GetComponent<Character>();
            Vector3 top = c != null ? c.GetTopPoint() + Vector3.up * 0.25f : go.transform.position + Vector3.up * 2.2f;
            Vector3 mid = c != null ? c.GetCenterPoint() : go.transform.position + Vector3.up * 1f;
            return inst.Hidden(go.transform, cam.transform.position, top, mid, Time.unscaledTime);
        }

        // Diagnostic: what the line-of-sight test sees for each nearby plate.
        public static string Explain(int max)
        {
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return "no camera";
            Vector3 cp = cam.transform.position;
            var sb = new StringBuilder();
            foreach (TwitchTown.Plate p in TwitchTown.Plates.Where(x => x.T != null).OrderBy(x => Vector3.Distance(cp, x.T.position)).Take(max))
            {
                Vector3 top, mid;
                Points(p, out top, out mid);
                Vector3 s = In.WorldToScreen(cam, top);
                RaycastHit a, b;
                bool head = Physics.Linecast(cp, top, out a, OccMask, QueryTriggerInteraction.Ignore);
                bool chest = Physics.Linecast(cp, mid, out b, OccMask, QueryTriggerInteraction.Ignore);
                bool onscreen = s.z > 0f && s.x >= 0f && s.x <= Screen.width && s.y >= 0f && s.y <= Screen.height;
                sb.Append("\n  ").Append(p.Name).Append(" d=").Append(Vector3.Distance(cp, p.T.position).ToString("F0"))
                  .Append(onscreen ? " screen=(" + s.x.ToString("F0") + "," + s.y.ToString("F0") + ")" : " offscreen")
                  .Append(" head=").Append(head ? a.collider.name + "/" + LayerMask.LayerToName(a.collider.gameObject.layer) : "clear")
                  .Append(" chest=").Append(chest ? b.collider.name + "/" + LayerMask.LayerToName(b.collider.gameObject.layer) : "clear")
                  .Append(head && chest ? " -> HIDDEN" : " -> visible");
            }
            return sb.ToString();
        }

        // The label is rich text: the name in the chatter's color, bold for
        // subscribers and flagged chatters; a year or more of months adds a
        // slow gold pulse. Badges and titles go on a separate line above.
        static string Label(TwitchTown.Plate p, float now, out string titleLine)
        {
            titleLine = null;
            bool titles = Plugin.TwTitles.Value;
            int months = p.Months, flags = p.Flags;
            Color c = TwitchTown.NameColor(p.Color, p.Login);
            if (titles && months >= 12)
            {
                // Gold pulse folded to coarse steps, stronger past two years.
                float rate = months >= 24 ? 0.45f : 0.3f;
                // At 12 months the pulse swings between 0.05 and 0.55, at 24 months between 0.05
                // and 0.85. The login length shifts the phase so chatters don't pulse in step.
                float pulse = rate + (months >= 24 ? 0.4f : 0.25f) * Mathf.Sin(now * 2.4f + (p.Login ?? "").Length);
                // The lerp factor is rounded to tenths, e.g. 0.37 becomes 0.4, so the colour
                // string changes only in coarse steps and the text is not rebuilt every frame.
                c = Color.Lerp(c, new Color(1f, 0.85f, 0.45f), Mathf.Round(pulse * 10f) / 10f);
            }
            string nm = TwitchTown.Safe(p.Name);
            string row = "<color=#" + ColorUtility.ToHtmlStringRGB(c) + ">" + ((months > 0 || (flags & TwitchTown.FCaster) != 0) && titles ? "<b>" + nm + "</b>" : nm) + "</color>";
            if (!titles) return row;
            var badges = new List<string>();
            if ((flags & TwitchTown.FMod) != 0) badges.Add("<color=#5fd35f>MOD</color>");
            if ((flags & TwitchTown.FVip) != 0) badges.Add("<color=#ff7ad9>VIP</color>");
            string title = TwitchTown.Title(months, flags);
            if (title != null) badges.Add("<color=" + TwitchTown.MetalHex(months, flags) + ">" + title.ToUpperInvariant() + (months > 0 ? " " + months : "") + "</color>");
            if (badges.Count > 0) titleLine = string.Join("  ", badges.ToArray());
            return row;
        }

        // Lift each talking chatter's speech bubble so it sits just above its
        // own tag. A bubble whose speaker is hidden behind walls is moved off
        // screen along with the tag.
        static FieldInfo fTexts;
        /// <summary>
        /// fGo and fGui are resolved once from the type of the first non-null list element and
        /// reused for every entry.
        /// </summary>
        static FieldInfo fGo;
        static FieldInfo fGui;

        /// <summary>
        /// Must run after Draw in the same frame: it reads X, TopY and Seen written there and skips
        /// any tag not drawn this frame.
        /// </summary>
        void PlaceBubbles()
        {
            Chat chat = Chat.instance;
            if (chat == null || TwitchTown.Plates.Count == 0) return;
            if (fTexts == null) fTexts = AccessTools.Field(typeof(Chat), "m_npcTexts");
            IList list = fTexts != null ? fTexts.GetValue(chat) as IList : null;
            if (list == null || list.Count == 0) return;
            bool free = Plugin.TwThroughWalls != null && Plugin.TwThroughWalls.Value;
            float now = Time.unscaledTime;
            // The gap scales with screen height: 2160 gives 10 px; 720 would give 3.33 but is
            // floored at 2.5.
            float gap = 5f * Mathf.Max(0.5f, Screen.height / 1080f);
            foreach (object o in list)
            {
                if (o == null) continue;
                if (fGo == null)
                {
                    fGo = AccessTools.Field(o.GetType(), "m_go");
                    fGui = AccessTools.Field(o.GetType(), "m_gui");
                }
                GameObject go = fGo != null ? fGo.GetValue(o) as GameObject : null;
                GameObject gui = fGui != null ? fGui.GetValue(o) as GameObject : null;
                if (go == null || gui == null || !gui.activeInHierarchy || !TwitchTown.Talks(go)) continue;
                if (!free && Occluded(go))
                {
                    // Moving the bubble far off screen hides it without changing its active state.
                    gui.transform.position = new Vector3(-10000f, -10000f, 0f);
                    continue;
                }
                ZNetView nv = go.GetComponent<ZNetView>();
                Tag tag;
                float minX, maxX, minY;
                if (nv == null || !nv.IsValid() || !tags.TryGetValue(nv.GetZDO().m_uid, out tag) || tag.Go == null || !tag.Go.activeSelf || tag.Seen < now) continue;
                if (!Bounds(gui, out minX, out maxX, out minY)) continue;
                // The bubble is centred on the tag and its lowest text is set gap above the tag's
                // top. Text spanning x 100..200 under a tag at X 300 is shifted right by 150.
                gui.transform.position += new Vector3(tag.X - (minX + maxX) * 0.5f, tag.TopY + gap - minY, 0f);
            }
        }

        // Diagnostic: every talking chatter's bubble, its graphics and the tag
        // it is anchored to.
        public static string DumpBubbles()
        {
            var sb = new StringBuilder();
            Chat chat = Chat.instance;
            IList list = chat != null && fTexts != null ? fTexts.GetValue(chat) as IList : null;
            if (list == null) return "no npc texts";
            foreach (object o in list)
            {
                GameObject go = fGo != null ? fGo.GetValue(o) as GameObject : null;
                GameObject gui = fGui != null ? fGui.GetValue(o) as GameObject : null;
                if (go == null || gui == null || !TwitchTown.Talks(go)) continue;
                ZNetView nv = go.GetComponent<ZNetView>();
                Tag tag = null;
                if (nv != null && nv.IsValid()) inst.tags.TryGetValue(nv.GetZDO().m_uid, out tag);
                sb.Append("\n bubble of ").Append(go.name).Append(" gui at ").Append(gui.transform.position.ToString("F0")).Append(" tag ")
                  .Append(tag == null ? "none" : "X=" + tag.X.ToString("F0") + " top=" + tag.TopY.ToString("F0") + " seen=" + (Time.unscaledTime - tag.Seen).ToString("F2") + " active=" + tag.Go.activeSelf);
                foreach (Graphic gr in gui.GetComponentsInChildren<Graphic>(true))
                {
                    // Unity gives world corners as bottom-left, top-left, top-right, bottom-right,
                    // so 0..1 is the vertical span and 0..2 the horizontal one.
                    gr.rectTransform.GetWorldCorners(corners);
                    sb.Append("\n   ").Append(gr.name).Append(" ").Append(gr.GetType().Name).Append(" act=").Append(gr.gameObject.activeInHierarchy).Append(" en=").Append(gr.enabled).Append(" a=")
                      .Append(gr.color.a.ToString("F2")).Append(" rect y ").Append(corners[0].y.ToString("F0")).Append("..").Append(corners[1].y.ToString("F0"))
                      .Append(" x ").Append(corners[0].x.ToString("F0")).Append("..").Append(corners[2].x.ToString("F0"));
                    TMP_Text tx = gr as TMP_Text;
                    if (tx != null)
                    {
                        Bounds tb = tx.textBounds;
                        Vector3 lo = tx.transform.TransformPoint(tb.min);
                        Vector3 hi = tx.transform.TransformPoint(tb.max);
                        sb.Append(" text y ").Append(lo.y.ToString("F0")).Append("..").Append(hi.y.ToString("F0")).Append(" '").Append(tx.text.Length > 20 ? tx.text.Substring(0, 20) : tx.text).Append("'");
                    }
                }
                CanvasGroup cg = gui.GetComponentInParent<CanvasGroup>();
                Canvas cv = gui.GetComponentInParent<Canvas>();
                sb.Append("\n   canvas ").Append(cv != null ? cv.renderMode + " scale " + cv.scaleFactor : "-").Append(" cg ").Append(cg != null ? cg.alpha.ToString("F2") : "-");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shared buffers reused on every call to avoid allocating each frame.
        /// </summary>
        static readonly List<Graphic> gfx = new List<Graphic>();
        static readonly Vector3[] corners = new Vector3[4];

        // World-space extent of the visible text inside a bubble.
        static bool Bounds(GameObject gui, out float minX, out float maxX, out float minY)
        {
            minX = minY = float.MaxValue;
            maxX = float.MinValue;
            gfx.Clear();
            gui.GetComponentsInChildren<Graphic>(false, gfx);
            foreach (Graphic gr in gfx)
            {
                TMP_Text tx = gr as TMP_Text;
                if (tx == null || !tx.enabled || string.IsNullOrEmpty(tx.text)) continue;
                Bounds tb = tx.textBounds;
                if (tb.size.y <= 0.01f) continue;
                Vector3 lo = tx.transform.TransformPoint(tb.min);
                Vector3 hi = tx.transform.TransformPoint(tb.max);
                minX = Mathf.Min(minX, lo.x);
                maxX = Mathf.Max(maxX, hi.x);
                minY = Mathf.Min(minY, lo.y);
            }
            gfx.Clear();
            return minY < float.MaxValue && maxX > minX;
        }

        /// <summary>
        /// Per-ZDOID state kept across frames. Seen is the last draw time, W the cached width (-1
        /// when stale), Off the eased lift, X and TopY the anchor for the bubble.
        /// </summary>
        class Tag
        {
            public GameObject Go;
            public TextMeshProUGUI Text;
            public TextMeshProUGUI Title;
            public string Last;
            public string LastTitle;
            public float Seen;
            public float W;
            public float Off;
            public float X;
            public float TopY;
        }
    }
}
