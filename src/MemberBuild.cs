/*
 * Lets a player build or pave inside another player's town, with the cost paid from that town's
 * storage. When the owner is online, the builder's Request or RequestRoad queues an Ask and
 * messages the owner. The owner's Serve checks the request, spends its own goods and records a
 * Paid entry. The builder's OnReply then starts the site, or sends a refund if the build fails.
 * When the owner is offline, BuildOffline, RoadOffline and PaintBill check the request against the
 * town's saved book and attach a bill instead. Tick expires pending asks and refreshes Here and
 * Current, which the name plate, the hover hints, Count and Unlocked all read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ValheimAnno
{
    // Building and paving in another player's town. The BUILDER asks, the OWNER pays from
    // its own storage and answers. While the owner is offline, the site is billed against
    // the town's saved book instead.
    public static class MemberBuild
    {
        /// <summary>
        /// Seconds an ask waits for the owner's answer, measured on Diplo.Now; after that Tick
        /// drops the ask and reports that nothing was built.
        /// </summary>
        const float TTL = 20;

        /// <summary>
        /// One outstanding request to an online owner. A building ask fills Def, Plan, Pos, Rot and
        /// Coast; a road ask fills Road and Pts, with Pos set to the first point. OnReply picks
        /// GoRoad or Go depending on whether Road is set.
        /// </summary>
        class Ask
        {
            /// <summary>
            /// Random value in 1..int.MaxValue-1; a reply matches only when both Id and Colony
            /// agree.
            /// </summary>
            public int Id;
            public long Colony;
            public string Town = "";
            public BDef Def;
            public Blueprint Plan;
            public Vector3 Pos;
            public Quaternion Rot;
            public float Coast;
            public Roads.RDef Road;
            /// <summary>
            /// Copied from the caller's list, so later changes to the painted list do not reach the
            /// ask.
            /// </summary>
            public List<Vector3> Pts;
            /// <summary>
            /// Diplo.Now + TTL when the ask is made.
            /// </summary>
            public double Until;
            /// <summary>
            /// Preview placed at the site. It is destroyed whenever the ask leaves the list: on
            /// reply, on timeout and in Reset.
            /// </summary>
            public GameObject Ghost;
        }

        // a paid ask is kept for RefundSecs, so the builder can still send the cost back
        class Paid
        {
            /// <summary>
            /// Id and Player together identify the payment; a refund only matches a payment made
            /// for the same player.
            /// </summary>
            public int Id;
            public long Player;
            /// <summary>
            /// Exactly what Economy.Spend took; Serve hands every entry back through Economy.AddAll
            /// on refund.
            /// </summary>
            public Dictionary<string, int> Cost;
            public double Until;
            /// <summary>
            /// Definition name, used in the refund note and toast.
            /// </summary>
            public string What = "";
        }

        /// <summary>
        /// asks is filled on the builder side and paid on the owner side. Both are static and live
        /// until Reset or expiry.
        /// </summary>
        static readonly List<Ask> asks = new List<Ask>();
        static readonly List<Paid> paid = new List<Paid>();
        // rich text tags are stripped before measuring
        static readonly Regex tags = new Regex("<[^>]+>");

        /// <summary>
        /// Lifetime of a Paid entry in seconds of Diplo.Now; a refund that arrives later finds
        /// nothing and changes nothing.
        /// </summary>
        public const float RefundSecs = 120;

        /// <summary>
        /// Destroys the ghosts before clearing the list so no preview is left in the scene. Zeroing
        /// curT and reqT makes the next Tick refresh Here and Current, and request stock, at once.
        /// </summary>
        public static void Reset()
        {
            foreach (var a in asks) if (a.Ghost != null) UnityEngine.Object.Destroy(a.Ghost);
            asks.Clear(); paid.Clear();
            Current = null; Here = null; curT = 0; reqT = 0;
            TownBook.Reset();
        }

        // town without online member and we know its vault from the save
        public static bool OfflineOk(Peers.Info i)
        {
            // True only if all of these hold: the info is not null, the owner is offline, a saved
            // book exists for the colony, and our rank there grants Build.
            return i != null && !i.Online && TownBook.Has(i.Colony)
                && Town.May(Town.MyRankIn(i.Colony), Town.Right.Build);
        }

        /// <summary>
        /// Horizontal distance that ignores height: (0,5,0) to (3,100,4) gives 5.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        // WHOSE town a point lies in:
        //   1. the nearest building within 60 m - our own or another known town's.
        //   2. our own territory.
        //   3. another town's land, or its radius when it sent no land.
        public static bool TownAt(Vector3 p, out long colony)
        {
            // colony stays 0 whenever the method returns false.
            colony = 0;

            // 1: the nearest building settles it
            float best = 60f;
            bool hit = false;
            // Every live ledger entry counts as ours.
            foreach (var e in Ledger.Buildings)
                if (e != null && e.Alive) { float d = Flat(e.Pos, p); if (d < best) { best = d; colony = Col.Me; hit = true; } }
            foreach (var b in AnnoBuilding.Others)
            {
                if (b == null || !b.Valid) continue;
                long c = Col.Of(b.NV.GetZDO());
                // Buildings stamped with our colony are already covered by the ledger. Colonies
                // with no Peers entry are skipped, so an unknown town never wins.
                if (c == Col.Me || Peers.Of(c) == null) continue;
                float d = Flat(b.transform.position, p);
                if (d < best) { best = d; colony = c; hit = true; }
            }
            if (hit) return true;

            // 2: our own territory, before other towns
            var own = Territory.Own();
            // Checked before other towns' shapes, so where they overlap our territory the point is
            // ours.
            if (own != null && !own.Empty && own.Contains(p)) { colony = Col.Me; return true; }

            // 3: a known town's shape
            foreach (var i in Peers.All.Values)
            {
                // Towns reporting zero buildings are never matched by shape.
                if (i == null || i.Colony == Col.Me || i.Buildings == 0) continue;
                // Uses the sent land shape when it is non-empty, otherwise a circle of Radius + 30
                // around X,Z. A radius of 50 claims points closer than 80 m.
                bool inside = (i.Land != null && !i.Land.Empty)
                    ? i.Land.Contains(p)
                    : new Vector2(i.X - p.x, i.Z - p.z).magnitude < i.Radius + 30f;
                if (!inside) continue;
                // When shapes overlap, the first match in Peers.All order wins.
                colony = i.Colony; return true;
            }
            return false;
        }

        // the other player's town a point lies in (false for our own town too)
        public static Peers.Info OtherTownAt(Vector3 p)
        {
            long c;
            // Null in single-player, outside any town, or inside our own town.
            if (!Col.Multi || !TownAt(p, out c) || c == Col.Me) return null;
            return Peers.Of(c);
        }

        // the other player's town at a point that we may build for: its owner is online,
        // or offline with the town known from the save
        public static Peers.Info TownFor(Vector3 p)
        {
            string no;
            // Same result with the reason thrown away.
            return TownFor(p, out no);
        }

        // same, with the reason why not
        public static Peers.Info TownFor(Vector3 p, out string why)
        {
            why = null;
            var i = OtherTownAt(p);
            // Returns null with why still null when there is no other town here or our rank lacks
            // Build. why is set only in the resting case.
            if (i == null || !Town.May(Town.MyRankIn(i.Colony), Town.Right.Build)) return null;
            if (!i.Online && !TownBook.Has(i.Colony))
            { why = L.T("{0} is resting – the owner has to be online", i.Name); return null; }
            return i;
        }

        // the town we are standing in right now (for the label)
        public static Peers.Info Here { get; private set; }
        // the town we can build for right now
        public static Peers.Info Current { get; private set; }
        /// <summary>
        /// Time.time at which the next label refresh (every 0.5 s) and the next stock and tech
        /// request (every 5 s) fall due.
        /// </summary>
        static float curT, reqT;

        /// <summary>
        /// Expires pending asks, prunes old payments, and refreshes Here and Current every half
        /// second. While standing in an online town we may build for, it also re-requests that
        /// town's stock and techs every 5 seconds.
        /// </summary>
        public static void Tick()
        {
            TownBook.Tick();
            double now = Diplo.Now;
            // Walks backwards so RemoveAt does not skip the entry after a removed one.
            for (int i = asks.Count - 1; i >= 0; i--)
            {
                var a = asks[i];
                if (now <= a.Until) continue;
                asks.RemoveAt(i);
                if (a.Ghost != null) UnityEngine.Object.Destroy(a.Ghost);
                var inf = Peers.Of(a.Colony);
                // Sends a refund for the expired ask in case the owner had already paid. Serve
                // ignores a refund that has no matching Paid entry.
                if (inf != null && inf.Online) Town.Send(inf, "refund", a.Id, "");
                AnnoMode.Toast(L.T("No answer from {0} – nothing was built", a.Town));
            }
            // Payments older than RefundSecs can no longer be refunded.
            paid.RemoveAll(p => now > p.Until);

            if (Time.time >= curT)
            {
                curT = Time.time + 0.5f;
                var pl = Player.m_localPlayer;
                // the map reads the builder's own VIEW focus - free-looking aims elsewhere
                // than the player is standing, and the plot would belong to the wrong town
                Here = AnnoMode.Active ? OtherTownAt(AnnoMode.Focus) : pl != null ? OtherTownAt(pl.transform.position) : null;
                // Current is Here narrowed to the same test as TownFor: the owner is online or has
                // a saved book, and our rank grants Build.
                Current = Here != null && (Here.Online || TownBook.Has(Here.Colony))
                    && Town.May(Town.MyRankIn(Here.Colony), Town.Right.Build) ? Here : null;
            }
            // keep the books fresh while standing on a property we may build on
            if (Current != null && Current.Online && Time.time >= reqT)
            {
                reqT = Time.time + 5;
                Town.RequestStock(Current.Colony);
                Town.RequestTechs(Current.Colony);
            }
        }

        // name plate: whose town this is and who owns it
        static GUIStyle headStyle;
        /// <summary>
        /// Returns null outside another player's town; DrawBanner uses that null to hide the plate.
        /// </summary>
        public static string HereHead()
        {
            var i = Here;
            return i == null ? null : L.T("You are in {0}", "<b>" + i.Name + "</b>")
                + "  <color=#b3b0a3>" + L.T("owner {0}", i.Owner) + (i.Online ? "" : ", " + L.T("offline", new object[0])) + "</color>";
        }
        /// <summary>
        /// Chooses one of five lines: no rank (allied or foreign), a rank without Build, offline
        /// with a saved book, offline without one, or online. The saved-book case is tested before
        /// the plain offline case, so it takes priority.
        /// </summary>
        public static string HereLine()
        {
            var i = Here;
            if (i == null) return null;
            var role = Town.MyRankIn(i.Colony);
            if (role == Rank.None)
                return "<color=#b3b0a3>" + (Alliance.In(i.Colony) || Town.Friendly(i.Colony)
                    ? L.T("Allied town – what you build here is yours", new object[0])
                    : L.T("Another player's town – you can't build here", new object[0])) + "</color>";
            string who = L.T("You are {0}", Town.RankName((int)role));
            if (!Town.May(role, Town.Right.Build))
                return who + "  ·  <color=#b3b0a3>" + L.T("what you build here is yours – only Builders and Co-owners build for this town", new object[0]) + "</color>";
            if (!i.Online && TownBook.Has(i.Colony))
                return who + "  ·  <color=#f5d07a>" + L.T("you build for this town – {0} pays from its storage when they're back", i.Owner) + "</color>";
            if (!i.Online)
                return who + "  ·  <color=#ff7a62>" + L.T("{0} is offline – you can build here again when they're back", i.Owner) + "</color>";
            return who + "  ·  <color=#f5d07a>" + L.T("you build for this town, paid from its storage", new object[0]) + "</color>";
        }

        /// <summary>
        /// Text last shown on the centred plate and the Time.time when it first appeared; a changed
        /// key restarts the 9-second timer.
        /// </summary>
        static string footKey;
        static float footAt;

        // center: the plate shows for 9 s per new text and fades out in its last second;
        // elsewhere it stays as long as it is drawn
        public static void DrawBanner(float x, float y, bool center)
        {
            string head = HereHead();
            if (head == null)
            {
                // Forgetting the key when outside any town makes re-entering the same town show
                // the plate again.
                if (center) footKey = null;
                return;
            }
            Features.Use("mp.town_plate");
            string line = HereLine();
            float dim = 1;
            // A non-centred draw also forgets the key, so the next centred draw starts a fresh 9
            // seconds.
            if (!center) footKey = null;
            if (center)
            {
                string key = head + "|" + line;
                if (key != footKey) { footKey = key; footAt = Time.time; }
                float shown = Time.time - footAt;
                if (shown > 9f) return;
                // Linear fade in the ninth second: at 8.25 s the multiplier is 0.75; after 9 s the
                // method returns without drawing.
                dim = shown > 8f ? 9f - shown : 1f;
            }
            var wide = headStyle ?? (headStyle = new GUIStyle(UI.Txt) { richText = true, fontStyle = FontStyle.Normal });
            // Width is the larger of the two texts measured without tags, plus 40. It is then
            // clamped between 300 and 40 less than UI.W.
            float w = Mathf.Max(wide.CalcSize(new GUIContent(tags.Replace(head, ""))).x,
                                UI.Small.CalcSize(new GUIContent(tags.Replace(line, ""))).x) + 40f;
            w = Mathf.Clamp(w, 300f, UI.W - 40f);
            var rect = new Rect(center ? (UI.W - w) / 2f : x, y, w, 56f);
            // The previous colour and alpha are restored at the end, so the fade does not carry
            // over to later drawing.
            var c0 = GUI.color; float a0 = UI.Alpha;
            if (dim < 1f)
            {
                UI.Alpha = a0 * dim;
                GUI.color = new Color(c0.r, c0.g, c0.b, c0.a * dim);
            }
            UI.Frame(rect);
            // The bar is gold exactly when Current would hold this town; otherwise it is a faint
            // white.
            UI.Tex(new Rect(rect.x + 6, rect.y + 8, 4, rect.height - 16), UI.Dot,
                Town.May(Town.MyRankIn(Here.Colony), Town.Right.Build) && (Here.Online || TownBook.Has(Here.Colony))
                    ? UI.Gold : new Color(1, 1, 1, 0.35f));
            UI.Text(new Rect(rect.x + 18, rect.y + 4, rect.width - 26, 26), "<color=#f5d07a>" + head + "</color>", wide);
            UI.Text(new Rect(rect.x + 18, rect.y + 30, rect.width - 26, 20), line, UI.Small);
            GUI.color = c0; UI.Alpha = a0;
        }

        // hover hint on the map
        public static string PlaceLine(Vector3 p)
        {
            // Same cases as HereLine for an arbitrary map point. Returns null outside other towns
            // and where we hold no rank.
            var i = OtherTownAt(p);
            if (i == null) return null;
            var role = Town.MyRankIn(i.Colony);
            if (role == Rank.None) return null;
            if (!Town.May(role, Town.Right.Build))
                return "<color=#b3b0a3>" + L.T("Yours, inside {0} (you are {1} there)", i.Name, Town.RankName((int)role)) + "</color>";
            if (!i.Online && TownBook.Has(i.Colony))
                return "<color=#f5d07a>" + L.T("For {0} – {1} pays from its storage when they're back", i.Name, i.Owner) + "</color>";
            if (!i.Online)
                return "<color=#ff7a62>" + L.T("{0} is resting – the owner has to be online", i.Name) + "</color>";
            return "<color=#f5d07a>" + L.T("For {0} – {1} pays from its storage", i.Name, i.Owner) + "</color>";
        }

        // is the plan unlocked in the OWNER'S town?
        public static bool Unlocked(BDef d)
        {
            // With Current null, UnlockedIn falls back to Defs.Unlocked(d).
            return UnlockedIn(Current, d);
        }

        // unlocked in a given town: its open books while the owner is online,
        // its saved book while the owner is offline
        static bool UnlockedIn(Peers.Info i, BDef d)
        {
            // A null town or null definition falls back to the local check.
            if (i == null || d == null) return Defs.Unlocked(d);
            if (DevTools.AllTiers) return true;
            // Techs matter only for definitions that need one. An offline town is read from its
            // saved book. An online town is read from TechsOf, and falls back to the local check
            // until techs have arrived.
            if (d.Tech != null)
            {
                if (!i.Online)
                {
                    var book = TownBook.Get(i.Colony);
                    if (book == null || !book.Techs.Contains(d.Tech)) return false;
                }
                else
                {
                    Town.Techs t;
                    if (!Town.TechsOf.TryGetValue(i.Colony, out t)) return Defs.Unlocked(d);
                    if (!t.Done.Contains(d.Tech)) return false;
                }
            }
            return Defs.Unlocked(d, true);
        }

        // cost shown while building for another town: a plain warehouse shows its base cost
        public static Dictionary<string, int> ShownCost(BDef d)
        {
            // A plain warehouse (Lager with no Import) shows d.Cost while building for another
            // town, unless FreeBuild is on. Everything else shows Economy.CostOf.
            return Current != null && d != null && d.Type == BType.Lager && d.Import == null && !DevTools.FreeBuild
                ? d.Cost : Economy.CostOf(d);
        }

        // the other town's goods - what its OWNER has stored, not our own count
        public static int Count(string item)
        {
            var i = Current;
            // Outside another town, or with a null item, this is our own count.
            if (i == null || item == null) return Economy.Count(item);
            return CountIn(i, item);
        }

        // the stock of a PEER town: the open books, else the save file of its offline owner
        public static int CountIn(Peers.Info i, string item)
        {
            if (i == null || item == null) return Economy.Count(item);
            if (!i.Online) return TownBook.Count(i.Colony, item);
            Town.Stock s;
            // Before any stock message has arrived, the town counts as having nothing.
            if (!Town.Stocks.TryGetValue(i.Colony, out s)) return 0;
            int n;
            s.Goods.TryGetValue(item, out n);
            // Subtracts what TownBook.OpenOf reports as open for that item and never goes below 0.
            // Reported 30 with 12 open gives 18; reported 10 with 12 open gives 0.
            return Mathf.Max(0, n - TownBook.OpenOf(i.Colony, item));
        }

        // ---- BUILDER requests ----

        // bill a painted path to a town: staked on one of its buildings near the start
        public static void PaintBill(Peers.Info i, Roads.RDef road, List<Vector3> pts, int cost)
        {
            // Null or empty input bills nothing.
            if (i == null || road == null || pts == null || pts.Count == 0) return;
            var plan = new Dictionary<string, int>();
            // The plan stays empty when the cost is 0 or the road has no cost item, but the path
            // is still billed with its points.
            if (cost > 0 && road.CostItem != null) plan[road.CostItem] = cost;
            // Looks for one of the town's buildings within 250 m of the path's first point.
            AnnoBuilding anchor = TownBook.AnchorNear(i.Colony, pts[0], 250f);
            // The bill kind depends on whether the owner is online. The road is stored as its
            // index in Roads.All.
            string id = TownBook.Bill(i.Colony, i.Online ? "W" : "R", Array.IndexOf(Roads.All, road).ToString(CultureInfo.InvariantCulture), plan, pts);
            if (anchor == null || !TownBook.Attach(anchor, id))
            {
                TownBook.Attached(id); // unstake, keep the cost
                Plugin.Warn("[Mitglied] " + "gemalter Weg fuer " + i.Name + ": kein Gebaeude der Stadt geladen - nicht abgerechnet (" + pts.Count + " Felder)");
                return;
            }
            // Only an offline owner gets the pay-later toast.
            if (!i.Online)
                AnnoMode.Toast(L.T("Path for {0} – {1} pays from its storage when they're back", i.Name, i.Owner));
            Plugin.Log("[Mitglied] " + "gemalt: " + road.Name + " " + pts.Count + " Felder fuer " + i.Name + (cost > 0 ? ", " + cost + " " + road.CostItem : "")
                + (i.Online ? "" : " (Besitzer offline)"));
            Features.Use("mp.member_road");
        }

        /// <summary>
        /// Returns true once the request is sent, not once anything is built. An offline owner is
        /// handled entirely by BuildOffline.
        /// </summary>
        public static bool Request(Peers.Info i, BDef def, Blueprint plan, Vector3 pos, Quaternion rot, float coast)
        {
            if (!i.Online) return BuildOffline(i, def, plan, pos, rot, coast);
            Peers.Info target;
            string no = Town.Ask(i.Colony, Town.Right.Build, out target);
            if (no != null) { AnnoMode.Toast(no); return false; }
            // Until starts the TTL countdown that Tick enforces.
            var a = new Ask { Id = UnityEngine.Random.Range(1, int.MaxValue), Colony = i.Colony, Town = i.Name,
                Def = def, Plan = plan, Pos = pos, Rot = rot, Coast = coast, Until = Diplo.Now + TTL };
            // A failed ghost is only logged quietly; the request goes on without a preview.
            try
            {
                a.Ghost = HouseGen.MakeGhost(plan, false);
                if (a.Ghost != null) a.Ghost.transform.SetPositionAndRotation(pos, rot);
            }
            catch (Exception e) { Plugin.Quiet(e, "MemberBuild.Ghost"); }
            asks.Add(a);
            // Sends the rotation's yaw in tenths of a degree (90.34° becomes 903) and the larger
            // half-extent in hundredths of a metre. Serve divides that long by 100 to get metres
            // again.
            Town.Send(i, "build", a.Id, def.Type.ToString(), Mathf.RoundToInt(rot.eulerAngles.y * 10f), (long)(Mathf.Max(plan.HalfW, plan.HalfD) * 100f), "", pos);
            AnnoMode.Toast(L.T("{0}: asking {1} to pay from the storage of {2}", L.T(def.Name, new object[0]), i.Owner, i.Name));
            Plugin.Log("[Mitglied] " + "Bauanfrage " + def.Name + " an " + i.Owner + " bei " + pos.ToString("F1"));
            return true;
        }

        public static bool RequestRoad(Peers.Info i, Roads.RDef road, List<Vector3> pts)
        {
            // Area and level roads are refused before the online check, so this holds for offline
            // owners too.
            if (road.Area || road.Level) { AnnoMode.Toast(L.T("Only the owner of {0} can do that here", i.Name)); return false; }
            if (!i.Online) return RoadOffline(i, road, pts);
            Peers.Info target;
            string no = Town.Ask(i.Colony, Town.Right.Build, out target);
            if (no != null) { AnnoMode.Toast(no); return false; }
            if (pts == null || pts.Count == 0) return false;
            // Same 400-point cap as the owner's parser in Serve.
            if (pts.Count > 400) { AnnoMode.Toast(L.T("Too long – draw the path in shorter pieces", new object[0])); return false; }
            var sb = new StringBuilder();
            // Encodes each point as "x,z;" with one decimal in invariant culture, so a comma is
            // never a decimal mark. Height is dropped, and Serve rebuilds every point with y = 0.
            foreach (var p in pts) sb.Append(p.x.ToString("F1", CultureInfo.InvariantCulture)).Append(',').Append(p.z.ToString("F1", CultureInfo.InvariantCulture)).Append(';');
            var a = new Ask { Id = UnityEngine.Random.Range(1, int.MaxValue), Colony = i.Colony, Town = i.Name,
                Road = road, Pts = new List<Vector3>(pts), Pos = pts[0], Until = Diplo.Now + TTL };
            asks.Add(a);
            // Roads carry no rotation or size, so both numbers are 0.
            Town.Send(i, "road", a.Id, Array.IndexOf(Roads.All, road).ToString(CultureInfo.InvariantCulture), 0, 0, sb.ToString(), pts[0]);
            Plugin.Log("[Mitglied] " + "Weganfrage " + road.Name + " (" + pts.Count + " Felder) an " + i.Owner);
            return true;
        }

        // ---- OWNER side ----

        public static void Serve(Peers.Info i, string kind, int id, string a, int n, long l, string data, Vector3 pos)
        {
            string who = i.Owner;
            if (kind == "refund") // nothing was built on the owner's ground
            {
                var p = paid.FirstOrDefault(x => x.Id == id && x.Player == i.Player);
                if (p == null) return;
                paid.Remove(p);
                // Returns every item of the stored cost to our storage.
                foreach (var kv in p.Cost) Economy.AddAll(kv.Key, kv.Value);
                AnnoWorld.Note(who + " couldn't build " + p.What + " – cost back in storage");
                AnnoMode.Toast(L.T("{0} couldn't build {1} – the cost is back in your storage", who, L.T(p.What, new object[0])));
                return;
            }
            if (kind == "build")
            {
                BType type;
                // An unknown type name is refused as an unknown building.
                BDef d = Enum.TryParse(a, out type) ? Defs.Get(type) : null;
                if (d == null) { Town.Send(i, "build!", id, L.N("Unknown building")); return; }
                // Checks the owner's own unlocks, not the builder's.
                if (!Defs.Unlocked(d)) { Town.Send(i, "build!", id, L.N("That building isn't unlocked in this town yet")); return; }
                // l / 100 turns the sent half-extent back into metres.
                if (Diplo.TooClose(pos, l / 100f) != null) { Town.Send(i, "build!", id, L.N("Too close to another player's town")); return; }

                var cost = Economy.CostAt(d, pos);
                // With FreeBuild the cost is empty, so the Has check below passes.
                if (DevTools.FreeBuild) cost = new Dictionary<string, int>();
                if (!Economy.Has(cost))
                {
                    // Lists the shortfall per item: needing 20 of an item and holding 8 reports 12
                    // of it.
                    Town.Send(i, "build!", id, "Missing: " + string.Join(", ",
                        cost.Where(kv => Economy.Count(kv.Key) < kv.Value).Select(kv => (kv.Value - Economy.Count(kv.Key)) + " " + Defs.Nice(kv.Key)).ToArray()));
                    return;
                }
                // the first warehouse lays out the village zones, also when a member builds it
                if (d.Type == BType.Lager && !Economy.HasWarehouse)
                    VillageZones.AroundFirstWarehouse(pos, l / 100f + 9f);
                Economy.Spend(cost);
                // The payment is kept so a failed build can be refunded within RefundSecs.
                paid.Add(new Paid { Id = id, Player = i.Player, Cost = cost, What = d.Name, Until = Diplo.Now + RefundSecs });
                // n = 1 marks acceptance; OnReply treats any n > 0 as paid.
                Town.Send(i, "build!", id, d.Type.ToString(), 1);
                AnnoWorld.Note(who + " builds " + d.Name);
                AnnoMode.Toast(L.T("{0} builds {1} in your town", who, L.T(d.Name, new object[0])));
                Features.Use("mp.member_build");
                return;
            }
            if (kind == "road")
            {
                int idx;
                // Anything that does not parse as an index inside Roads.All becomes null.
                Roads.RDef d = int.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out idx) && idx >= 0 && idx < Roads.All.Length ? Roads.All[idx] : null;
                // The owner repeats the area and level refusal.
                if (d == null || d.Area || d.Level) { Town.Send(i, "road!", id, L.N("Only the owner can do that here")); return; }
                var pts = new List<Vector3>();
                foreach (var s in (data ?? "").Split(';'))
                {
                    int c = s.IndexOf(',');
                    float x, z;
                    // Malformed pieces are skipped, including the empty piece after the final ';'
                    // and pieces that start with a comma.
                    if (c <= 0 || !float.TryParse(s.Substring(0, c), NumberStyles.Float, CultureInfo.InvariantCulture, out x) || !float.TryParse(s.Substring(c + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out z)) continue;
                    pts.Add(new Vector3(x, 0, z));
                    if (pts.Count >= 400) break;
                }
                // When no point parses, no reply is sent; the builder's ask then times out in
                // Tick.
                if (pts.Count == 0) return;
                // The cost is recomputed from the parsed points rather than taken from the
                // builder.
                int cost = Roads.Cost(d, pts);
                var plan = new Dictionary<string, int>();
                if (cost > 0 && d.CostItem != null) plan[d.CostItem] = cost;
                if (!Economy.Has(plan))
                {
                    // The message reports only the road's single cost item.
                    Town.Send(i, "road!", id, "Missing: " + (cost - Economy.Count(d.CostItem)) + " " + Defs.Nice(d.CostItem));
                    return;
                }
                Economy.Spend(plan);
                Roads.Adopt(d, pts);
                paid.Add(new Paid { Id = id, Player = i.Player, Cost = plan, What = d.Name, Until = Diplo.Now + RefundSecs });
                Town.Send(i, "road!", id, a, 1);
                // Length is reported as two metres per point: 50 points gives 100 m.
                AnnoWorld.Note(who + " built " + (pts.Count * 2) + " m of " + d.Name);
                Features.Use("mp.member_road");
            }
        }

        // ---- BUILDER side ----

        public static void OnReply(Peers.Info i, string kind, int id, string a, int n)
        {
            var ask = asks.FirstOrDefault(q => q.Id == id && q.Colony == i.Colony);
            // If the ask has expired or is unknown but the owner says it paid, a refund goes back
            // at once.
            if (ask == null) { if (n > 0) Town.Send(i, "refund", id, ""); return; }
            asks.Remove(ask);
            if (ask.Ghost != null) UnityEngine.Object.Destroy(ask.Ghost);
            // n <= 0 is a refusal, and a carries the reason text.
            if (n <= 0) { AnnoMode.Toast(i.Name + ": " + L.T(a ?? "", new object[0])); return; }

            bool ok = false;
            // An exception counts as a failed build and triggers the refund below.
            try { ok = ask.Road != null ? GoRoad(ask) : Go(ask, i); }
            catch (Exception e) { Plugin.Warn("[Mitglied] " + "bauen: " + e); }
            if (!ok) { Town.Send(i, "refund", id, ""); AnnoMode.Toast(L.T("Couldn't build here – {0} got the cost back", i.Owner)); }
        }

        static bool Go(Ask a, Peers.Info i)
        {
            // Passes the owner's peer and no bill, because the owner has already paid.
            if (!Construct(a.Def, a.Plan, a.Pos, a.Rot, a.Coast, a.Colony, i.Peer, null)) return false;
            AnnoMode.Toast(L.T("{0}: construction site set up for {1}", L.T(a.Def.Name, new object[0]), a.Town));
            return true;
        }

        // a construction site built here, stamped for the owner's colony; an offline
        // owner's site carries its bill
        static bool Construct(BDef def, Blueprint bp, Vector3 pos, Quaternion rot, float coast, long colony, long ownerPeer, string bill)
        {
            // Returns false when the area around pos is not ready, letting the caller refund or
            // drop the bill. A true result means the site coroutine was started, not that it
            // finished.
            var am = AnnoMode.Instance;
            if (am == null || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(pos)) return false;
            // Non-coastal sites on wet ground get a plinth added to the plan.
            if (!def.Coastal && Economy.Wet(pos)) bp = Economy.WithPlinth(bp);
            // Only the height changes: coastal plans use Coast.Height, all others
            // HouseGen.TargetHeight.
            var target = new Vector3(pos.x, def.Coastal
                ? Coast.Height(pos, rot, bp)
                : HouseGen.TargetHeight(pos, rot, bp), pos.z);
            var bpUse = def.Coastal ? Coast.WithDock(bp, def, coast) : bp;

            // The site is stamped with the owner's colony and peer, and carries the bill when one
            // is given.
            am.StartCoroutine(HouseGen.Build(bpUse, target, rot, def.Name, def, 0, null, def.Import != null,
                stampAs: colony, asPeer: ownerPeer, bill: bill));
            Plugin.Log("[Mitglied] " + def.Name + " fuer Kolonie " + colony + (bill != null ? " (Besitzer offline, Rechnung am Gebaeude)" : "") + " bei " + target.ToString("F1"));
            return true;
        }

        // owner offline: pay from the town's saved book and bill the site
        static bool BuildOffline(Peers.Info i, BDef def, Blueprint plan, Vector3 pos, Quaternion rot, float coast)
        {
            if (!OfflineOk(i))
            {
                AnnoMode.Toast(L.T("{0} is resting – the owner has to be online", i.Name));
                return false;
            }
            if (!UnlockedIn(i, def))
            {
                AnnoMode.Toast(L.T("That building isn't unlocked in this town yet", new object[0]));
                return false;
            }
            // The cost comes from the saved book, not from our own Economy.
            var cost = TownBook.CostOf(def, pos);
            string missing = TownBook.Missing(i.Colony, cost);
            if (missing != null)
            {
                AnnoMode.Toast(L.T("Missing in the storage of {0}: {1}", i.Name, missing));
                return false;
            }
            // The bill is made before Construct so its id can travel with the site.
            string id = TownBook.Bill(i.Colony, "B", def.Type.ToString(), cost, null);
            if (!Construct(def, plan, pos, rot, coast, i.Colony, 0, id))
            {
                TownBook.Attached(id);
                AnnoMode.Toast(L.T("Couldn't build here", new object[0]));
                return false;
            }
            AnnoMode.Toast(L.T("{0}: construction site set up for {1} – {2} pays from its storage when they're back", L.T(def.Name, new object[0]), i.Name, i.Owner));
            AnnoWorld.Note("Built " + def.Name + " for " + i.Name + " while " + i.Owner + " was away");
            Features.Use("mp.member_build_offline");
            return true;
        }

        /// <summary>
        /// Unlike PaintBill, this needs a town building within 80 m of the start and refuses
        /// without one; the bill is created only after the anchor is found.
        /// </summary>
        static bool RoadOffline(Peers.Info i, Roads.RDef road, List<Vector3> pts)
        {
            if (!OfflineOk(i))
            {
                AnnoMode.Toast(L.T("{0} is resting – the owner has to be online", i.Name));
                return false;
            }
            if (pts == null || pts.Count == 0) return false;
            if (pts.Count > 400)
            {
                AnnoMode.Toast(L.T("Too long – draw the path in shorter pieces", new object[0]));
                return false;
            }
            if (ZNetScene.instance == null) return false;

            // the bill is staked on a building of the town near the path's start
            int steps = Roads.Cost(road, pts);
            var plan = new Dictionary<string, int>();
            // With FreeBuild the plan stays empty and the stock check passes.
            if (steps > 0 && road.CostItem != null && !DevTools.FreeBuild) plan[road.CostItem] = steps;
            string missing = TownBook.Missing(i.Colony, plan);
            if (missing != null)
            {
                AnnoMode.Toast(L.T("Missing in the storage of {0}: {1}", i.Name, missing));
                return false;
            }
            AnnoBuilding anchor = TownBook.AnchorNear(i.Colony, pts[0], 80f);
            if (anchor == null)
            {
                AnnoMode.Toast(L.T("Start the path closer to a building of {0}", i.Name));
                return false;
            }
            string id = TownBook.Bill(i.Colony, "R", Array.IndexOf(Roads.All, road).ToString(CultureInfo.InvariantCulture), plan, pts);
            // StampAs is cleared in finally even if Build throws, so later builds are not stamped
            // for this colony.
            Col.StampAs = i.Colony;
            try { Roads.Build(road, pts, false); }
            finally { Col.StampAs = null; }
            // The bill is attached after paving; the result of Attach is not checked here.
            TownBook.Attach(anchor, id);
            AnnoMode.Toast(L.T("Path for {0} – {1} pays from its storage when they're back", i.Name, i.Owner));
            Plugin.Log("[Mitglied] " + "Weg " + road.Name + " (" + pts.Count + " Felder) fuer " + i.Name + ", Besitzer offline - Rechnung an " + anchor.Def.Name);
            Features.Use("mp.member_build_offline");
            return true;
        }

        static bool GoRoad(Ask a)
        {
            if (ZNetScene.instance == null) return false;
            // No bill is attached here; this path is only taken after the owner answered that it
            // paid.
            Col.StampAs = a.Colony; // paved in the owner's colony, stakes on the owner
            try { Roads.Build(a.Road, a.Pts, false); }
            finally { Col.StampAs = null; }
            Plugin.Log("[Mitglied] " + "Weg " + a.Road.Name + " (" + a.Pts.Count + " Felder) fuer " + a.Town);
            return true;
        }

        // hand the spawned parts of a site over to the town's owner
        public static void HandOver(List<GameObject> spawned, long ownerPeer)
        {
            int n = 0;
            foreach (var o in spawned)
            {
                if (o == null) continue;
                var v = o.GetComponent<ZNetView>();
                if (v == null || !v.IsValid() || !v.IsOwner()) continue;
                v.GetZDO().SetOwner(ownerPeer); n++;
            }
            Plugin.Log("[Mitglied] " + n + " Teile an den Besitzer uebergeben");
        }

        // ---- diagnostics ----

        public static string Debug()
        {
            var cur = Current;
            Town.Stock s = null; Town.Techs t = null;
            if (cur != null) { Town.Stocks.TryGetValue(cur.Colony, out s); Town.TechsOf.TryGetValue(cur.Colony, out t); }
            string here = HereHead();
            return "here " + (here != null ? tags.Replace(here + " | " + HereLine(), "") : "-")
                + " | memberbuild current " + (cur != null ? cur.Name + " (" + cur.Colony + ", rank " + Town.MyRankIn(cur.Colony) + ")" : "-")
                + " stock " + (s != null ? s.Goods.Count + " goods" : "-") + " techs " + (t != null ? t.Done.Count.ToString() : "-")
                + " asks " + asks.Count + " paid " + paid.Count;
        }
    }
}
