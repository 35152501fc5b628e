/*
 * Shares each player's editing state with the others and draws theirs. It also draws the paste
 * tooltip and refits nearby paths after a ground edit. CoTick runs each frame: it registers the
 * RPC, then CoBuild packs the local state. The package is sent only when its coarse signature
 * changes or a heartbeat is due. CoOnRpc reads the fields back in the same order into a CoPeer
 * record. CoDraw, CoLabels and CoChips then show those records. CrAdaptAfterTerrain finds path
 * lines near the changed heights and reruns each through CrAdaptPath, whose crAdapting flag stops
 * the rebuild from triggering itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimAnno;

/// Editing together: while the Creator is open in multiplayer, every player sends their cursor, brush,
/// selection and ghost to the others, who draw them in that player's colour.
/// Another player's position NEVER feeds anything back.
public partial class AnnoMode
{
    /// <summary>
    /// Draws the paste tooltip beside the mouse. An infinite pastePivot.x means there is no pivot
    /// yet, so the cost is left empty and the tip reads free. The box grows by 44 when placements
    /// are blocked, which fits the two extra lines of 24 and 20.
    /// </summary>
    private void DrawPasteTip(Vector2 m)
    {
        var cost = float.IsInfinity(pastePivot.x) ? new Dictionary<string, int>() : PasteCost(out _);
        float w = 400f;
        float h = 82f + (pasteBlocked > 0 ? 44f : 0f);
        var r = new Rect(m.x + 24f, m.y + 22f, w, h);
        // Flips the box to the other side of the cursor when it would leave the screen. For
        // example, with m.x at UI.W-100, xMax would be UI.W+324, so the box moves to m.x-416.
        if (r.xMax > UI.W - 8f) r.x = m.x - w - 16f;
        if (r.yMax > UI.H - 8f) r.y = m.y - h - 16f;
        UI.Frame(r);
        // A move clip always shows as free, whatever PasteCost would report.
        if (clip.Move) UI.Text(new Rect(r.x + 16f, r.y + 10f, w - 30f, 22f), "<color=#9ee377>Moving is free</color>  ·  residents and goods move along", UI.Small);
        else if (cost.Count > 0) UI.CostRow(r.x + 16f, r.y + 10f, cost, 20f, UI.Small);
        else UI.Text(new Rect(r.x + 16f, r.y + 10f, w, 20f), "<color=#9ee377>free</color>", UI.Small);
        float y = r.y + 40f;
        if (pasteBlocked > 0)
        {
            UI.Text(new Rect(r.x + 16f, y, w, 20f), $"<color=#ff7a62>{pasteBlocked} blocked – space occupied</color>", UI.Small);
            y += 24f;
            UI.Text(new Rect(r.x + 16f, y, w, 18f), "<color=#f5d07a>Shift+LMB place anyway</color>", UI.Tiny);
            y += 20f;
        }
        // The hover line sits below the blocked lines when they are shown, because y has already
        // been advanced past them.
        if (hoverText != null) UI.Text(new Rect(r.x + 16f, y, w, 18f), hoverText, UI.Tiny);
        UI.Text(new Rect(r.x + 16f, r.yMax - 24f, w - 20f, 20f), "LMB place  ·  R rotate 90°  ·  RMB cancel", UI.Tiny);
    }

    // ---------------------------------------------------------------- replication

    private static void CoDid(string what)
    {
        // Records a finished action for the others to see. Raising the counter changes the
        // signature, so the same text repeated still goes out. Zeroing coSendT lets the next
        // CoTick build a package at once.
        if (string.IsNullOrEmpty(what)) return;
        coAct = what; coActN++;
        coSendT = 0;                       // tell others right away
    }

    /// <summary>
    /// Registers the handler once per ZRoutedRpc instance. A new instance means a new session, so
    /// the old peers are cleared. coRegOn is set before the try, so a failed Register is not
    /// retried on the same instance.
    /// </summary>
    private static void CoRegister()
    {
        var z = ZRoutedRpc.instance;
        if (z == null) return;
        if (z == coRegOn) return;
        coRegOn = z;
        CoClear();
        try
        {
            z.Register<ZPackage>(CoRpc, CoOnRpc);
            Plugin.Log("[CoEdit] Zusammen-Editieren angemeldet");
        }
        catch (Exception ex) { Plugin.Warn("[CoEdit] Anmelden: " + ex.Message); }
    }

    /// <summary>
    /// Destroys every peer's lines before emptying the dictionary, so no orphaned line objects stay
    /// in the scene.
    /// </summary>
    private static void CoClear()
    {
        foreach (var p in CoPeers.Values) CoKill(p);
        CoPeers.Clear();
    }

    /// <summary>
    /// Destroys only the peer's line objects and leaves the record in CoPeers, so callers remove it
    /// themselves.
    /// </summary>
    private static void CoKill(CoPeer p)
    {
        if (p.Ring != null) Destroy(p.Ring.gameObject);
        if (p.GhostLR != null) Destroy(p.GhostLR.gameObject);
        foreach (var l in p.BoxLR) if (l != null) Destroy(l.gameObject);
        p.Ring = null; p.GhostLR = null; p.BoxLR.Clear();
    }

    /// <summary>
    /// Runs every frame and does nothing until the RPC is registered.
    /// </summary>
    private void CoTick()
    {
        CoRegister();
        if (coRegOn == null) return;
        // There is nobody to tell in single player.
        if (!CrMultiplayer)
        {
            if (CoPeers.Count > 0) CoClear();
            coSentOn = false;
            return;
        }
        // Builds are throttled to one per 0.12 s. A built package is sent only if its signature
        // differs or the 1.5 s heartbeat has run out. That heartbeat keeps an idle player well
        // inside the others' 6 s timeout.
        bool on = Active && Creator && Player.m_localPlayer != null;
        float dt = Time.unscaledDeltaTime;
        coSendT -= dt; coBeatT -= dt;
        // keep sending after switching off until the off state has gone out, so that you disappear again
        if (on || coSentOn)
        {
            if (coSendT <= 0f)
            {
                coSendT = 0.12f;
                var pkg = CoBuild(on, out string sig);
                if (sig != coLastSig || coBeatT <= 0f)
                {
                    coLastSig = sig; coBeatT = 1.5f;
                    try { ZRoutedRpc.instance.InvokeRoutedRPC(0L, CoRpc, pkg); }
                    catch (Exception ex) { Plugin.Quiet(ex, "CoEdit.Send"); }
                    // coSentOn follows the last state actually sent. Once an off package has gone
                    // out it becomes false, and sending stops.
                    coSentOn = on;
                }
            }
        }
        // peers who have gone quiet
        foreach (var p in CoPeers.Values.Where(q => Time.unscaledTime - q.Seen > 6f).ToList())
        {
            CoKill(p);
            CoPeers.Remove(p.Id);
        }
        // Still called when off, so that other players' lines are hidden.
        CoDraw(on);
    }

    /// <summary>
    /// Builds the tool label shown to others. Lines take the palette entry of the current line
    /// group. Terrain brushes other than Clear, Forest and Rocks get a ground-shaping prefix.
    /// Anything else takes the palette entry listing ed, falling back to the raw tool name.
    /// </summary>
    private string CoToolName()
    {
        if (ed == Ed.Fence)
        {
            var ff = CrPalette.FirstOrDefault(q => q.E == Ed.Fence && q.Group == crLineGroup);
            return ff != null ? ff.Name : "Lines";
        }
        if (EdTerrainBrush(ed) && ed != Ed.Clear && ed != Ed.Forest && ed != Ed.Rocks)
            return "Shape ground: " + EdNames[(int)ed];
        var t = CrPalette.FirstOrDefault(q => q.E == ed || (q.Eds != null && q.Eds.Contains(ed)));
        return t != null ? t.Name : EdNames[(int)ed];
    }

    /// <summary>
    /// Returns the union of the enabled renderers' bounds, or null when the object is missing,
    /// inactive or has nothing enabled.
    /// </summary>
    private static Bounds? CoGhost(GameObject g)
    {
        if (g == null || !g.activeInHierarchy) return null;
        Bounds b = default; bool any = false;
        foreach (var r in g.GetComponentsInChildren<Renderer>())
        {
            if (r == null || !r.enabled) continue;
            if (!any) { b = r.bounds; any = true; }
            else b.Encapsulate(r.bounds);
        }
        return any ? b : (Bounds?)null;
    }

    /// <summary>
    /// The write order here must match the read order in CoOnRpc field for field. Inserting or
    /// reordering one field misreads everything after it.
    /// </summary>
    private ZPackage CoBuild(bool on, out string sig)
    {
        var p = new ZPackage();
        p.Write(CoVer);                               // version
        p.Write(on);
        var pl = Player.m_localPlayer;
        p.Write(pl != null ? pl.GetPlayerName() : "Viking");
        string tool = on ? CoToolName() : "";
        p.Write(tool);
        p.Write(Focus.x); p.Write(Focus.z);
        Vector3 cur = Vector3.zero; bool curOk = on && !MouseOverUI() && MouseGround(out cur);
        p.Write(curOk);
        p.Write(cur);
        // Tools numbered 0 to 10 and Veg send the brush size. Others send 0, which receivers draw
        // as a ring of 2.5.
        bool round = (int)ed <= 10 || ed == Ed.Veg;
        float r = on && round ? Plugin.BrushSize.Value : 0f;
        bool sq = on && EdSquare && EdTerrainBrush(ed);
        float ang = sq ? EdAngle : 0f;
        bool busy = on && In.LeftHeld && !MouseOverUI();
        p.Write(r); p.Write(ang); p.Write(sq); p.Write(busy);

        var boxes = new List<Bounds>();
        if (on && Creator)
        {
            // More than 24 selected units go out as one enclosing box, which keeps the package and
            // the receiver's line count small.
            if (crSelU.Count > 24)
            {
                Bounds whole = crSelU[0].B;
                foreach (var u in crSelU) whole.Encapsulate(u.B);
                boxes.Add(whole);
            }
            else foreach (var u in crSelU) boxes.Add(u.B);
        }
        p.Write(boxes.Count);
        foreach (var b in boxes) { p.Write(b.center); p.Write(b.size); }
        // A ghost is sent only for the House and Piece tools.
        Bounds? ghost = on && ed == Ed.House ? CoGhost(crBpGhost) : (on && ed == Ed.Piece ? CoGhost(crPieceGhost) : null);
        p.Write(ghost.HasValue);
        if (ghost.HasValue) { p.Write(ghost.Value.center); p.Write(ghost.Value.size); }
        p.Write(coAct);
        p.Write(coActN);

        // The signature is deliberately coarse. Focus is rounded to 2-unit steps and positions to
        // quarter units. A cursor moving from x 10.1 to 10.12 stays 40 and sends nothing, while
        // 10.2 gives 41 and sends. Box sizes are not part of it, and only the ghost's x size is.
        var sb = new StringBuilder();
        sb.Append(on).Append('|').Append(tool).Append('|').Append(Mathf.RoundToInt(Focus.x / 2f)).Append(',').Append(Mathf.RoundToInt(Focus.z / 2f));
        sb.Append('|').Append(curOk).Append(Mathf.RoundToInt(cur.x * 4f)).Append(',').Append(Mathf.RoundToInt(cur.z * 4f));
        sb.Append('|').Append(r).Append(ang).Append(sq).Append(busy).Append('|').Append(boxes.Count);
        foreach (var b in boxes) sb.Append(Mathf.RoundToInt(b.center.x * 4f)).Append(',').Append(Mathf.RoundToInt(b.center.z * 4f)).Append(',').Append(Mathf.RoundToInt(b.center.y * 4f));
        if (ghost.HasValue) sb.Append('g').Append(Mathf.RoundToInt(ghost.Value.center.x * 4f)).Append(',').Append(Mathf.RoundToInt(ghost.Value.center.z * 4f)).Append(',').Append(Mathf.RoundToInt(ghost.Value.size.x * 4f));
        sb.Append('|').Append(coActN);
        sig = sb.ToString();
        return p;
    }

    /// <summary>
    /// Ignores its own echo and drops packages whose version is lower than CoVer.
    /// </summary>
    private static void CoOnRpc(long sender, ZPackage p)
    {
        try
        {
            if (sender == ZDOMan.GetSessionID()) return;
            if (p.ReadInt() < CoVer) return;
            bool on = p.ReadBool();
            // A record is created only for a player who is on, so an off package from an unknown
            // sender is dropped. The colour comes from the current peer count modulo the palette,
            // so colours can repeat.
            if (!CoPeers.TryGetValue(sender, out var q))
            {
                if (!on) return;
                q = new CoPeer { Id = sender, Col = CoPal[CoPeers.Count % CoPal.Length] };
                CoPeers[sender] = q;
            }
            bool was = q.On;
            q.Seen = Time.unscaledTime;
            q.On = on;
            q.Name = p.ReadString();
            q.Tool = p.ReadString();
            q.Focus = new Vector3(p.ReadSingle(), 0f, p.ReadSingle());
            // Only x and z travel, so the height is resampled from the local ground.
            q.Focus.y = Util.Ground(q.Focus);
            bool hadCur = q.HasCur;
            q.HasCur = p.ReadBool();
            q.Cur = p.ReadVector3();
            // When a cursor reappears, the smoothed position jumps straight to it.
            if (q.HasCur && !hadCur) q.Show = q.Cur;               // don't fly in from the old spot
            q.R = p.ReadSingle(); q.Ang = p.ReadSingle(); q.Square = p.ReadBool(); q.Busy = p.ReadBool();
            // The box count is clamped to 0..64 before it bounds the loop.
            int n = Mathf.Clamp(p.ReadInt(), 0, 64);
            q.Boxes.Clear();
            for (int i = 0; i < n; i++)
            {
                var c = p.ReadVector3(); var s = p.ReadVector3();
                q.Boxes.Add(new Bounds(c, s));
            }
            q.HasGhost = p.ReadBool();
            if (q.HasGhost) { var gc = p.ReadVector3(); var gs = p.ReadVector3(); q.Ghost = new Bounds(gc, gs); }
            string act = p.ReadString();
            int n2 = p.ReadInt();
            // The action text is taken only when the counter differs from the previous package and
            // the text is non-empty. ActT then times its four-second display in CoLabels.
            if (q.ActN >= 0 && n2 != q.ActN && act.Length > 0) { q.Act = act; q.ActT = Time.unscaledTime; }
            q.ActN = n2;

            // An off package removes the peer. It toasts only if the peer had been on and this
            // player is in the Creator.
            if (!on)
            {
                CoKill(q);
                CoPeers.Remove(sender);
                if (was && Active && Creator) Toast(q.Name + " left World Edit");
                return;
            }
            // A fresh record starts with On false, so a player's first on package toasts the
            // arrival.
            if (!was && Active && Creator) Toast(q.Name + " is editing with you");
        }
        catch (Exception ex) { Plugin.Quiet(ex, "CoEdit.Rpc"); }
    }

    // ---------------------------------------------------------------- drawing (world space)

    private static LineRenderer CoLR(string name)
    {
        // The object survives scene loads. All peer lines share one lazily created material in
        // crLRMat and get their colour from vertex colours. If the shader is not found, no
        // material is set.
        var sh = Shader.Find("Sprites/Default");
        var g = new GameObject(name);
        DontDestroyOnLoad(g);
        var lr = g.AddComponent<LineRenderer>();
        // The lines share the selection outlines' material, so killing a peer's lines leaves no
        // material behind; their colours are vertex colours.
        if (sh != null) lr.sharedMaterial = crLRMat != null ? crLRMat : (crLRMat = new Material(sh));
        lr.useWorldSpace = true;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        return lr;
    }

    /// A ring (or square outline) in the peer colour, hugging the ground.
    private static void CoRing(LineRenderer lr, Vector3 p, float r, bool sq, float ang, Color c, bool busy)
    {
        lr.gameObject.SetActive(true);
        lr.loop = true;
        // 48 points make the loop. The width grows with the radius: r=10 gives max(0.2, 0.12)=0.2,
        // or max(0.32, 0.2)=0.32 while busy.
        const int n = 48;
        lr.positionCount = n;
        lr.startColor = lr.endColor = new Color(c.r, c.g, c.b, busy ? 1f : 0.85f);
        lr.widthMultiplier = Mathf.Max(busy ? 0.32f : 0.2f, r * (busy ? 0.02f : 0.012f));
        float ar = ang * Mathf.Deg2Rad;
        float ca = Mathf.Cos(ar), sa = Mathf.Sin(ar);
        for (int i = 0; i < n; i++)
        {
            float fx, fz;
            if (sq)
            {
                // The square uses four sides of 12 points, with t running from -1 toward 1. For
                // i=13 this gives side 1 and t≈-0.833, the point (1, -0.833) before rotation by
                // ang.
                int side = i / 12;
                float t = i % 12 / 12f * 2f - 1f;
                fx = side == 0 ? t : side == 1 ? 1f : side == 2 ? -t : -1f;
                fz = side == 0 ? -1f : (side == 1 ? t : (side == 2 ? 1f : -t));
                float rx = fx * ca - fz * sa, rzz = fx * sa + fz * ca;
                fx = rx; fz = rzz;
            }
            else
            {
                float f = i / (float)n * Mathf.PI * 2f;
                fx = Mathf.Cos(f); fz = Mathf.Sin(f);
            }
            var v = new Vector3(p.x + fx * r, 0f, p.z + fz * r);
            // Each point is lifted 0.25 above the ground under it, so the outline follows slopes.
            v.y = Util.Ground(v) + 0.25f;
            lr.SetPosition(i, v);
        }
    }

    /// A wireframe box in the peer colour.
    private static void CoBox(LineRenderer lr, Bounds b, Color c)
    {
        lr.gameObject.SetActive(true);
        lr.loop = false;
        lr.startColor = lr.endColor = c;
        // The width scales with the box size, clamped to 0.06..0.35. Extents of magnitude 10 give
        // 0.12.
        lr.widthMultiplier = Mathf.Clamp(b.extents.magnitude * 0.012f, 0.06f, 0.35f);
        var mn = b.min - Vector3.one * 0.2f; var mx = b.max + Vector3.one * 0.2f;
        Vector3 a0 = new(mn.x, mn.y, mn.z), b0 = new(mx.x, mn.y, mn.z), c0 = new(mx.x, mn.y, mx.z), d0 = new(mn.x, mn.y, mx.z);
        Vector3 a1 = new(mn.x, mx.y, mn.z), b1 = new(mx.x, mx.y, mn.z), c1 = new(mx.x, mx.y, mx.z), d1 = new(mn.x, mx.y, mx.z);
        // One open strip of 16 points covers all 12 edges of the box, padded by 0.2 on every side.
        // Some edges are traced twice so the strip can continue unbroken.
        Vector3[] pts = { a0, b0, c0, d0, a0, a1, b1, b0, b1, c1, c0, c1, d1, d0, d1, a1 };
        lr.positionCount = pts.Length;
        lr.SetPositions(pts);
    }

    private void CoDraw(bool on)
    {
        // The smoothing factor is frame-rate independent: at 60 fps f is about 0.21 of the
        // remaining distance per frame.
        float f = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 14f);
        foreach (var p in CoPeers.Values)
        {
            bool show = on && p.On;
            if (p.HasCur) p.Show = Vector3.Lerp(p.Show, p.Cur, f);
            // Line objects are created lazily and kept for the peer's lifetime. BoxLR only grows,
            // and surplus entries are hidden.
            if (p.Ring == null) p.Ring = CoLR("WorldEditPeerRing");
            if (show && p.HasCur) CoRing(p.Ring, p.Show, p.R > 0.5f ? p.R : 2.5f, p.Square, p.Ang, p.Col, p.Busy);
            else if (p.Ring.gameObject.activeSelf) p.Ring.gameObject.SetActive(false);

            while (p.BoxLR.Count < p.Boxes.Count) p.BoxLR.Add(CoLR("WorldEditPeerBox"));
            for (int i = 0; i < p.BoxLR.Count; i++)
            {
                var l = p.BoxLR[i];
                if (show && i < p.Boxes.Count) CoBox(l, p.Boxes[i], p.Col);
                else if (l.gameObject.activeSelf) l.gameObject.SetActive(false);
            }
            if (p.GhostLR == null) p.GhostLR = CoLR("WorldEditPeerGhost");
            if (show && p.HasGhost) CoBox(p.GhostLR, p.Ghost, new Color(p.Col.r, p.Col.g, p.Col.b, 0.55f));
            else if (p.GhostLR.gameObject.activeSelf) p.GhostLR.gameObject.SetActive(false);
        }
    }

    /// A name plate above their last position.
    private void CoLabels()
    {
        // Draws only on Repaint, because IMGUI calls OnGUI for several events per frame.
        if (CoPeers.Count == 0 || Event.current.type != EventType.Repaint) return;
        var cam = Cam();
        if (cam == null) return;
        foreach (var p in CoPeers.Values)
        {
            if (!p.On) continue;
            // Uses the smoothed cursor when there is one, otherwise the focus point.
            Vector3 wp = p.HasCur ? p.Show : p.Focus;
            if (!ToScreen(cam, wp + Vector3.up * 1.5f, out Vector2 s)) continue;
            string col = "#" + ColorUtility.ToHtmlStringRGB(p.Col);
            string text = $"<color={col}><b>{p.Name}</b></color>  {p.Tool}";
            bool showAct = Time.unscaledTime - p.ActT < 4f && p.Act.Length > 0;
            // The width is measured on the plain text without colour tags and clamped to 90..320.
            // The plate is taller while the last action is under 4 s old.
            float w = Mathf.Max(UI.Tiny.CalcSize(new GUIContent(p.Name + "  " + p.Tool)).x, showAct ? UI.Tiny.CalcSize(new GUIContent(p.Act)).x : 0) + 22f;
            float h = showAct ? 38f : 22f;
            w = Mathf.Clamp(w, 90f, 320f);
            var r = new Rect(s.x + 14f, s.y - h - 6f, w, h);
            UI.PlateBox(r);
            UI.Text(new Rect(r.x + 8f, r.y + 2f, r.width - 12f, 18f), text, UI.Tiny);
            if (showAct) UI.Text(new Rect(r.x + 8f, r.y + 18f, r.width - 12f, 18f), "<color=#b3b0a3>" + p.Act + "</color>", UI.Tiny);
        }
    }

    /// Small chips along the top: who else is in.
    private void CoChips()
    {
        // Lists the active peers sorted by name. Each chip is the name length times 9 plus 40,
        // clamped to 90..190, so a six-letter name gives 94.
        var list = CoPeers.Values.Where(v => v.On).OrderBy(v => v.Name).ToList();
        if (list.Count == 0) return;
        float x = CrLW + 12f, y = 64f, h = 28f;
        float maxW = UI.W - CrRW - 12f;
        float need = 128f;
        foreach (var v in list) need += Mathf.Clamp(v.Name.Length * 9f + 40f, 90f, 190f) + 6f;
        // The background is sized for every chip but capped at the space to the right panel. Chips
        // that would pass maxW are not drawn.
        UI.PlateBox(Reg(new Rect(x, y, Mathf.Min(need + 10f, maxW - x), h + 8f)));
        UI.Text(new Rect(x + 10f, y + 4f, 128f, h), "<color=#b3b0a3>Editing with you</color>", UI.Tiny);
        x += 128f;
        foreach (var v in list)
        {
            float w = Mathf.Clamp(v.Name.Length * 9f + 40f, 90f, 190f);
            if (x + w > maxW) break;
            var r = new Rect(x, y + 4f, w, h);
            string col = "#" + ColorUtility.ToHtmlStringRGB(v.Col);
            // Clicking a chip flies the camera to that peer's cursor, or to their focus when no
            // cursor is known.
            if (EdChip(r, $"<color={col}>●</color>  {v.Name}", false, "co:" + v.Id, $"{v.Name} is editing too: {v.Tool}. Click to fly there."))
                LookAt(v.HasCur ? v.Cur : v.Focus);
            x = r.xMax + 6f;
        }
    }

    /// Diagnostics: who is registered and what we last received.
    public static string CoInfo()
    {
        // With no peers it reports whether the RPC is registered at all.
        if (CoPeers.Count == 0) return "coed: none" + (coRegOn == null ? " (not registered)" : "");
        return "coed: " + string.Join(" ; ", CoPeers.Values.Select(q =>
            $"{q.Name} on={q.On} tool={q.Tool} cur={(q.HasCur ? Mathf.RoundToInt(q.Cur.x) + "," + Mathf.RoundToInt(q.Cur.z) : "-")} r={q.R:0} busy={q.Busy} sel={q.Boxes.Count} ghost={q.HasGhost} act={q.Act} age={Time.unscaledTime - q.Seen:0.0}"));
    }

    /// Ground height from the heightmap, falling back to Util.Ground.
    private static float AdGround(Vector3 p)
    {
        return Heightmap.GetHeight(p, out float h) ? h : Util.Ground(p);
    }

    /// Smoothstep on 0..1.
    private static float AdSmooth01(float t)
    {
        // Smoothstep example: t=0.25 gives 0.0625×2.5=0.15625, and 0.5 stays 0.5.
        t = Mathf.Clamp01(t);
        return t * t * (3f - 2f * t);
    }

    /// An adaptive path beneath changed ground gets redone – once per edit.
    private void CrAdaptAfterTerrain(EdStep s)
    {
        // Returns at once while CrAdaptPath is running, so terrain changes made by the path
        // rebuild do not start another pass.
        if (crAdapting) return;                       // our own rebuild
        if (s == null || s.H.Count == 0) return;

        // which zones the edit touched, with a margin
        int x0 = int.MaxValue, x1 = int.MinValue, z0 = int.MaxValue, z1 = int.MinValue;
        foreach (long key in s.H.Keys)
        {
            // Each height key holds x in its high 32 bits and z in its low 32 bits. The
            // uint-then-int cast restores a negative z, so 0xFFFFFFFD reads as -3.
            int qx = (int)(key >> 32), qz = (int)(uint)(key & 0xffffffff);
            if (qx < x0) x0 = qx;
            if (qx > x1) x1 = qx;
            if (qz < z0) z0 = qz;
            if (qz > z1) z1 = qz;
        }
        if (x1 < x0) return;
        var zones = new HashSet<Vector2s>();
        // Samples the edited box, widened by 64 each way, every 32 units and collects the zones
        // those points fall in.
        for (int x = x0 - 64; x <= x1 + 64; x += 32)
            for (int z = z0 - 64; z <= z1 + 64; z += 32)
                zones.Add(ZoneSystem.GetZone(new Vector3(x, 0, z)));

        // only lines right here – the whole world does not need refollowing on one shovel stroke
        var seen = new HashSet<string>();
        var lines = new List<CrLineDef>();
        foreach (var z in zones)
        {
            string csv = Rivers.Get(z, LinesKey);
            if (string.IsNullOrEmpty(csv)) continue;
            // Records are separated by '#', with the id before the first '~'. Records with no id
            // are skipped.
            foreach (string rec in csv.Split('#'))
            {
                int a = rec.IndexOf('~');
                if (a <= 0) continue;
                string id = rec.Substring(0, a);
                if (!seen.Add(id)) continue;              // the same line may be recorded in two zones
                if (s.Adapted.Contains(id)) continue;     // already redone for this one edit
                var d = CrLineDef.Parse(id, rec.Substring(a + 1));
                if (d == null || !IsPath(d)) continue;
                // near, not across
                float m = d.Width * 0.5f + 5f;
                float wdx0 = x0 - m, wdx1 = x1 + m, wdz0 = z0 - m, wdz1 = z1 + m;
                var pts = d.Curve ? CrCurve(d.Pts) : d.Pts;
                var walk = CrResample(pts, 2f);
                if (!walk.Any(q => q.x >= wdx0 && q.x <= wdx1 && q.z >= wdz0 && q.z <= wdz1)) continue;
                lines.Add(d);
            }
        }

        // Counts the paths whose report does not start with "ok 0".
        int done = 0;
        foreach (var d in lines)
        {
            string rep = CrAdaptPath(d);
            if (rep != null && !rep.StartsWith("ok 0")) done++;
        }
        if (done > 0) Plugin.Log($"[Creator] {done} Weg(e) an das Gelaende angepasst");
    }

    /// Run one adaptive path. Returns the report.
    public string CrAdaptPath(CrLineDef d)
    {
        // Paths with fewer than two points are refused, as is a call made while another adaptation
        // runs.
        if (d == null || !IsPath(d) || d.Pts.Count < 2) return "no path";
        if (crAdapting) return "busy";
        crAdapting = true;
        if (edCur != null)
        {
            // Marking the id on the current edit step lets CrAdaptAfterTerrain skip this line for
            // the rest of that edit.
            edCur.Adapted.Add(d.Id);
        }
        try
        {
            return AdaptInner(d);
        }
        catch (Exception ex)
        {
            Plugin.Warn("Creator path adapt: " + ex);
            return "error " + ex.Message;
        }
        finally
        {
            // The finally block clears the guard and the build state even when AdaptInner throws,
            // so later edits can adapt again.
            crAdapting = false;
            crAutoSig = null;
            crTunFlag = false;
            crBuildTag = null; crBuildDef = null;
        }
    }
}
