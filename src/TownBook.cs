using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimAnno
{
    // The town's own book, kept inside the buildings. Each Lager carries a few lines of the facts every member needs when their colony is not loaded: members and ranks, the town's stock, its techs. Written by the holder, read by everyone, and kept as a local copy the moment anyone sees a newer one. Nothing here is sent: the Lager replicates the ZDO, which is how it already reaches everyone nearby.
    //
    // The other half is bills of sale. A build or road that is paid from another colony's stock goes out as a "bill" (text on a building's ZDO, so all members see it). Until it is attached to a building or runs out, its cost is held in this game's view of that colony's book (a claim, not moved goods), so several bills do not spend the same wood. When the holder's game sees the bill, the cost is paid there and then, the building goes up, and the player is told something was built while they were away, with one button to look. Only the holder pays, and each bill id is settled once.
    public static class TownBook
    {
        public const string BookKey = "anno_tbook";
        public const string BillKey = "anno_tbill";
        static readonly int HBook = BookKey.GetStableHashCode();
        static readonly int HBill = BillKey.GetStableHashCode();
        // how often, in seconds, the own book is written, the others' books are read and bills are settled
        const float WriteEvery = 20f, ReadEvery = 3f, SettleEvery = 5f;
        // a new identical book is not written again until this much longer, so an unchanged town does not re-send its book every few seconds to everyone near
        const float RewriteAfter = 300f;
        const int Version = 1;

        // a colony's own view of it: parsed from the books found in its buildings and from the ownership messages, is kept on disk so it is readable while the colony is away
        public class Book
        {
            public long Colony, Owner;                 // Owner is whose game was holding it the last time
            public double T;                           // level time of that moment, so a newer book wins wherever it came from
            public string OwnerName = "", Town = "";
            public HashSet<string> Techs = new HashSet<string>();
            public Dictionary<long, int> Ranks = new Dictionary<long, int>();
            public Dictionary<string, int> Stock = new Dictionary<string, int>();
        }
        static readonly Dictionary<long, Book> books = new Dictionary<long, Book>();
        static bool restored; static float writeT = 5f, readT, settleT = 3f, saveAt;

        // paying for something with holds taken and not yet built: the item counts are kept per colony so the next bill does not spend the same wood again. Keyed by the bill id, dropped once the bill is attached to a building or runs out.
        class Hold { public string Id; public long Colony; public Dictionary<string, int> Cost; public float Until; }
        static readonly List<Hold> holds = new List<Hold>();
        static readonly Dictionary<string, int> open = new Dictionary<string, int>();
        static long openC; static float openT = -99f;
        public static int Written, Settled, Read;

        // what was settled for one bill writer in one round
        class Sum
        {
            public int Road;
            public Vector3? At;
            public List<string> What = new List<string>();
            public Dictionary<string, int> Paid = new Dictionary<string, int>();
            public Dictionary<string, int> Short = new Dictionary<string, int>();
        }

        public static void Reset()
        {
            books.Clear(); restored = false; holds.Clear(); open.Clear();
            writeT = 5f; readT = 0f; settleT = 3f; openT = -99f; Written = Settled = Read = 0;
        }

        public static void Tick()
        {
            if (!AnnoWorld.Loaded || ZNet.instance == null) return;
            float dt = Time.deltaTime; writeT -= dt; readT -= dt; settleT -= dt;
            if (writeT <= 0f) { writeT = WriteEvery; try { WriteOwn(false); } catch (Exception ex) { Plugin.Quiet(ex, "TownBook.Write"); } }
            if (readT <= 0f) { readT = ReadEvery; try { ReadLoaded(); SyncOnline(); } catch (Exception ex) { Plugin.Quiet(ex, "TownBook.Read"); } }
            if (settleT <= 0f) { settleT = SettleEvery; try { Settle(); } catch (Exception ex) { Plugin.Quiet(ex, "TownBook.Settle"); } }
            holds.RemoveAll(h => Time.time > h.Until);
        }

        static string Clean(string s) => (s ?? "").Replace('\n', ' ').Replace('|', '/').Replace(';', ',').Replace('=', '-');
        static string I(long v) => v.ToString(CultureInfo.InvariantCulture);

        // What a Lager carries, in the order Parse reads it. Plain text so any client can read it back.
        static string Body()
        {
            var w = AnnoWorld.Data; var sb = new StringBuilder();
            var me = Player.m_localPlayer;
            sb.Append(Clean(me != null ? me.GetPlayerName() : ""));
            sb.Append('\n').Append(Clean(Peers.ColonyName()));
            sb.Append('\n').Append(string.Join(",", w.Techs ?? new List<string>()));
            sb.Append('\n').Append(string.Join(",", (Town.Members).Where(m => m != null && m.Id != 0 && m.Rank > 0).Select(m => I(m.Id) + ":" + m.Rank)));
            sb.Append('\n');
            foreach (var kv in w.Store)
                if (kv != null && kv.V > 0 && !string.IsNullOrEmpty(kv.K)) sb.Append(kv.K).Append('=').Append(kv.V).Append(';');
            return sb.ToString();
        }

        static string Head(double t) => Version + "\n" + I(Col.Me) + "\n" + I(Col.PlayerId()) + "\n" + t.ToString("F1", CultureInfo.InvariantCulture) + "\n";

        // Put the own book into every Lager this game holds. Written to every warehouse, not just one: if the player removes buildings the book deserves to survive, and one copy per building costs nothing measurable over a handful of warehouses.
        public static int WriteOwn(bool force)
        {
            if (!Col.Multi || !Ledger.Scanned) return 0;
            bool have = Town.Members.Count > 0;
            string body = null, raw = null, meta = null;
            double now = Diplo.Now;
            int n = 0;
            foreach (var b in Ledger.Of(BType.Lager))
            {
                var z = b?.Z; if (z == null || !b.Alive || !z.IsOwner()) continue;
                string old = z.GetString(HBook);
                if (!have && old.Length == 0) continue;                 // own nothing and hold no copy: nothing to write under a different name
                body ??= Body(); raw = Head(now) + body; meta = MetaOf(body);
                var oldBook = old.Length > 0 ? Parse(old) : null;
                if (!force && oldBook != null && oldBook.Colony == Col.Me)
                {
                    string oldBody = BodyOf(old);
                    double age = now - oldBook.T;
                    bool same = oldBody == body;
                    bool sameMeta = MetaOf(oldBody) == meta;
                    if ((same && age < RewriteAfter) || (sameMeta && age < 60 && age >= 0)) continue;
                }
                z.Set(HBook, raw); n++;
            }
            if (n > 0) Written++;
            return n;
        }

        // The body without its last line, the stock: bank totals move with everything the town does, the name and people do not. A book whose rest is unchanged is not rewritten for a minute, so a town working away does not look changed every few seconds.
        static string MetaOf(string body) { int i = body.LastIndexOf('\n'); return i < 0 ? body : body.Substring(0, i); }

        // What is left of a stored note once its head (four lines) is cut off, counted from the front.
        static string BodyOf(string raw)
        {
            int a = 0;
            for (int k = 0; k < 4 && a >= 0; k++) a = raw.IndexOf('\n', a) is int i && i >= 0 ? i + 1 : -1;
            return a <= 0 || a > raw.Length ? "" : raw.Substring(a);
        }

        static Book Parse(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            string[] lines = raw.Split('\n');
            if (lines.Length < 9) return null;
            int v; if (!int.TryParse(lines[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out v) || v > Version) return null;
            long c, o; if (!long.TryParse(lines[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out c) ||
                          !long.TryParse(lines[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out o)) return null;
            double t; if (!double.TryParse(lines[3], NumberStyles.Float, CultureInfo.InvariantCulture, out t)) return null;
            var b = new Book { Colony = c, Owner = o, T = t, OwnerName = lines[4], Town = lines[5] };
            foreach (var id in lines[6].Split(',')) if (id.Length > 0) b.Techs.Add(id);
            foreach (var m in lines[7].Split(','))
            {
                int k = m.IndexOf(':'); long per; int r;
                if (k > 0 && long.TryParse(m.Substring(0, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out per) && int.TryParse(m.Substring(k + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out r)) b.Ranks[per] = r;
            }
            b.Stock = ParseCost(lines[8], ';');
            return b;
        }

        static string Compose(Book bk)
        {
            var sb = new StringBuilder();
            sb.Append(Version).Append('\n').Append(I(bk.Colony)).Append('\n').Append(I(bk.Owner)).Append('\n').Append(bk.T.ToString("F1", CultureInfo.InvariantCulture)).Append('\n');
            sb.Append(Clean(bk.OwnerName)).Append('\n').Append(Clean(bk.Town)).Append('\n');
            sb.Append(string.Join(",", bk.Techs.ToArray())).Append('\n');
            sb.Append(string.Join(",", bk.Ranks.Select(kv => I(kv.Key) + ":" + kv.Value).ToArray())).Append('\n');
            sb.Append(CostText(bk.Stock, ';'));
            return sb.ToString();
        }

        static Dictionary<string, int> ParseCost(string s, char sep)
        {
            var d = new Dictionary<string, int>();
            foreach (var part in (s ?? "").Split(sep))
            {
                int k = part.LastIndexOf('='); if (k <= 0) continue;
                int v; if (!int.TryParse(part.Substring(k + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) || v <= 0) continue;
                d[part.Substring(0, k)] = v;
            }
            return d;
        }

        static string CostText(Dictionary<string, int> c, char sep)
        {
            var sb = new StringBuilder();
            foreach (var kv in c) if (kv.Value > 0) sb.Append(kv.Key).Append('=').Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append(sep);
            return sb.ToString();
        }

        // Once, when a world is being played: the books kept last time, so the other towns are known before anyone has seen them in the world again. The own colony's book is skipped.
        static void Restore()
        {
            if (restored || !AnnoWorld.Loaded) return; restored = true;
            var raw = AnnoWorld.Data.TownBooks; if (raw == null) return;
            foreach (var r in raw)
            {
                var b = Parse(r); if (b == null || b.Colony == Col.Me) continue;
                Keep(b, false);
            }
        }

        // The newest book known of a colony, loaded or not; null if none has been seen
        public static Book Get(long colony)
        {
            Restore();
            return books.TryGetValue(colony, out var b) ? b : null;
        }

        // Whether a book is known of a colony other than the own one
        public static bool Has(long colony) => colony != Col.Me && Get(colony) != null;

        // The player's own rank in another colony, by its last book; false for the own colony or when no rank above zero is listed.
        public static bool RankIn(long colony, out int r)
        {
            r = 0;
            var b = colony == Col.Me ? null : Get(colony);
            return b != null && b.Ranks.TryGetValue(Col.PlayerId(), out r) && r > 0;
        }

        // The player has left a town's company: drop the player's rank from its book.
        public static void Forget(long colony)
        {
            Restore(); var b = Get(colony); if (b == null) return;
            b.Ranks.Remove(Col.PlayerId());
            Keep(b, true);
        }

        static void Keep(Book bk, bool save)
        {
            books[bk.Colony] = bk;
            if (!save || !AnnoWorld.Loaded) return;
            var raw = AnnoWorld.Data.TownBooks; if (raw == null) AnnoWorld.Data.TownBooks = raw = new List<string>();
            raw.RemoveAll(r => { var o = Parse(r); return o == null || o.Colony == bk.Colony; });
            raw.Add(Compose(bk));
            if (Time.time < saveAt) return; saveAt = Time.time + 60f;
            AnnoWorld.Save();
        }

        // A book heard of or read: kept (locally) only when newer than the one already known, so an older copy can never overwrite one the game had already seen
        static void Take(string raw)
        {
            var b = Parse(raw); if (b == null || b.Colony == Col.Me) return;
            var old = Get(b.Colony);
            if (old != null && old.T >= b.T) return;
            Read++;
            Keep(b, true);
        }

        // The books in the Lagern of other colonies this game has loaded
        static void ReadLoaded()
        {
            foreach (var b in AnnoBuilding.Others)
            {
                if (b == null || !b.Valid || b.Type != BType.Lager) continue;
                string raw = b.NV.GetZDO().GetString(HBook);
                if (raw.Length > 0) Take(raw);
            }
        }

        // Peers that are online: the ownership messages carry name, ranks and techs, so they are used directly rather than waiting for a Lager of that colony to be streamed. Only colonies the player is a member of are kept this way; the stock comes from the colony's latest stocktake.
        static void SyncOnline()
        {
            foreach (var p in Peers.All.Values)
            {
                if (p == null || !p.Online || p.Colony == Col.Me) continue;
                int r; bool mine = p.Members != null && p.Members.TryGetValue(Col.PlayerId(), out r) && r > 0;
                var cur = Get(p.Colony);
                // not (or no longer) a member: drop the rank the book still holds
                if (!mine) { if (cur != null && cur.Ranks.ContainsKey(Col.PlayerId())) Forget(p.Colony); continue; }
                Town.Stock st; var hasStock = Town.Stocks.TryGetValue(p.Colony, out st) && Time.time - st.T < 10f;
                if (cur == null && !hasStock) continue;
                var bk = cur ?? new Book { Colony = p.Colony };
                bool changed = cur == null;
                bk.Owner = p.Player; bk.OwnerName = p.Owner; bk.Town = p.Name;
                foreach (var kv in p.Members)
                    if (!bk.Ranks.TryGetValue(kv.Key, out var rr) || rr != kv.Value) { bk.Ranks[kv.Key] = kv.Value; changed = true; }
                foreach (var k in bk.Ranks.Keys.Where(k => !p.Members.ContainsKey(k)).ToList()) { bk.Ranks.Remove(k); changed = true; }  // members no longer listed
                if (hasStock && (bk.T < Diplo.Now - 30 || !SameStock(bk.Stock, st.Goods)))
                {
                    // the stocktake is only taken over when it differs or the book has not been stamped recently
                    bk.Stock = new Dictionary<string, int>(st.Goods); bk.T = Diplo.Now; changed = true;
                }
                if (Town.TechsOf.TryGetValue(p.Colony, out var tv) && !tv.Done.SetEquals(bk.Techs)) { bk.Techs = new HashSet<string>(tv.Done); changed = true; }
                if (changed) Keep(bk, true);
            }
        }

        static bool SameStock(Dictionary<string, int> a, Dictionary<string, int> b)
        {
            if (a.Count != b.Count) return false;
            foreach (var kv in a) if (!b.TryGetValue(kv.Key, out var v) || v != kv.Value) return false;
            return true;
        }

        // ----------------------------------------------------------------- bills -----

        // What a build costs when the colony pays for it by hold; a dev-menu Import costs its import price in wood. A site that is wet pays the weather surcharge.
        public static Dictionary<string, int> CostOf(BDef d, Vector3 p)
        {
            if (DevTools.FreeBuild || d == null) return new Dictionary<string, int>();   // free building costs nothing
            var c = d.Import == null ? new Dictionary<string, int>(d.Cost) : new Dictionary<string, int> { ["Wood"] = d.Import.Cost };
            if (c.Count == 0 || !Economy.Wet(p)) return c;
            return c.ToDictionary(kv => kv.Key, kv => Mathf.CeilToInt(kv.Value * 1.2f));
        }

        // How much of an item a colony has not yet committed to a bill: its book's stock less what open bills claim
        public static int Count(long colony, string item)
        {
            var b = Get(colony); if (b == null || item == null) return 0;
            b.Stock.TryGetValue(item, out int have);
            Open(colony).TryGetValue(item, out int o);
            return Mathf.Max(0, have - o);
        }

        // What a bill still needs, as "amount Item, ..." naming the shortfall: null when it could be paid now
        public static string Missing(long colony, Dictionary<string, int> cost)
        {
            var m = cost.Where(kv => Count(colony, kv.Key) < kv.Value).Select(kv => (kv.Value - Count(colony, kv.Key)) + " " + Defs.Nice(kv.Key)).ToArray();
            return m.Length > 0 ? string.Join(", ", m) : null;
        }

        // How much of an item open bills of a colony already hold spoken for
        public static int OpenOf(long colony, string item)
        {
            return item != null && Open(colony).TryGetValue(item, out int v) ? v : 0;
        }

        // What a colony has committed to bills not yet settled: bills in its buildings plus bills this game has just agreed to and not yet attached to a building.
        static Dictionary<string, int> Open(long colony)
        {
            if (openC == colony && Time.time - openT < 1f) return open;
            openC = colony; openT = Time.time; open.Clear();
            var counted = new HashSet<string>();
            foreach (var b in AnnoBuilding.Others)
            {
                if (b == null || !b.Valid || b.Colony != colony) continue;
                string raw = b.NV.GetZDO().GetString(HBill);
                if (raw.Length == 0) continue;
                foreach (var part in raw.Split('\n'))
                {
                    var f = part.Split('|');
                    if (f.Length < 6 || !counted.Add(f[0])) continue;    // already counted from another building of the same colony's
                    foreach (var kv in ParseCost(f[5], ',')) { open.TryGetValue(kv.Key, out int o); open[kv.Key] = o + kv.Value; }
                }
            }
            foreach (var h in holds) if (h.Colony == colony && !counted.Contains(h.Id))
                    foreach (var kv in h.Cost) { open.TryGetValue(kv.Key, out int o); open[kv.Key] = o + kv.Value; }
            return open;
        }

        // Write out a bill for another colony: its id, the writer, what is to be built and its cost, and a hold on that cost for fifteen minutes in case the bill is never attached.
        public static string Bill(long colony, string kind, string what, Dictionary<string, int> cost, List<Vector3> pts)
        {
            string id = UnityEngine.Random.Range(1, int.MaxValue).ToString(CultureInfo.InvariantCulture) + UnityEngine.Random.Range(0, 1000).ToString("000", CultureInfo.InvariantCulture);
            var me = Player.m_localPlayer;
            var sb = new StringBuilder();
            sb.Append(id).Append('|').Append(I(Col.PlayerId())).Append('|').Append(Clean(me != null ? me.GetPlayerName() : "?")).Append('|').Append(kind).Append('|').Append(what).Append('|').Append(CostText(cost, ','));
            if (pts != null) { sb.Append('|'); foreach (var p in pts) sb.Append(p.x.ToString("F1", CultureInfo.InvariantCulture)).Append(':').Append(p.z.ToString("F1", CultureInfo.InvariantCulture)).Append(';'); }
            holds.Add(new Hold { Id = id, Colony = colony, Cost = new Dictionary<string, int>(cost), Until = Time.time + 900f });
            openT = -99f;     // counted from the next ask, not the next second
            return sb.ToString();
        }

        // A bill has been written into a building: its hold is released, since the building now carries its cost.
        public static void Attached(string bill)
        {
            if (string.IsNullOrEmpty(bill)) return;
            string id = bill.Split('|')[0];
            holds.RemoveAll(h => h.Id == id);
            openT = -99f;
        }

        // The nearest building of a colony within range of a point, to carry a bill; a Lager counts as farther away than it is.
        public static AnnoBuilding AnchorNear(long colony, Vector3 p, float range = 80f)
        {
            AnnoBuilding best = null; float bd = range;
            foreach (var b in AnnoBuilding.Others)
            {
                if (b == null || !b.Valid || b.Colony != colony) continue;
                float d = new Vector2(b.transform.position.x - p.x, b.transform.position.z - p.z).magnitude;
                if (b.Type == BType.Lager) d += 20f;
                if (d < bd) { bd = d; best = b; }
            }
            return best;
        }

        // Write a bill of sale into a building's record, claiming it so the whole colony can read it. Returns false when the building is no longer there.
        public static bool Attach(AnnoBuilding b, string bill)
        {
            if (b == null || !b.Valid) return false;
            if (!b.NV.IsOwner()) b.NV.ClaimOwnership();
            var z = b.NV.GetZDO();
            string cur = z.GetString(HBill);
            z.Set(HBill, cur.Length > 0 ? cur + "\n" + bill : bill);
            Attached(bill);
            return true;
        }

        // ----------------------------------------------------------------- settling ---

        // Pay and build the bills written into the own colony's buildings, then clear them. Each bill id is remembered, so a bill re-read before its record has been cleared is settled only once. The player is told, per writer, what was built and what it cost.
        static void Settle()
        {
            if (!Col.Multi || !Ledger.Scanned) return;
            var done = AnnoWorld.Data.BillsDone; if (done == null) AnnoWorld.Data.BillsDone = done = new List<string>();
            Dictionary<string, Sum> D = null;
            bool any = false;
            foreach (var b in Ledger.Buildings.ToList())
            {
                if (b == null || b.Z == null || !b.Alive) continue;
                string raw = b.Z.GetString(HBill);
                if (raw.Length == 0) continue;
                D ??= new Dictionary<string, Sum>();
                foreach (var item in raw.Split('\n'))
                {
                    var f = item.Split('|');
                    if (f.Length < 6 || done.Contains(f[0])) continue;
                    done.Add(f[0]);
                    if (done.Count > 400) done.RemoveRange(0, done.Count - 400);
                    string colony = f[2].Length > 0 ? f[2] : "?";
                    if (!D.TryGetValue(colony, out var sum)) D[colony] = sum = new Sum();
                    string kind = f[3];
                    var cost = ParseCost(f[5], ',');
                    Dictionary<string, int> made;
                    if (kind == "B")
                    {
                        var type = Enum.TryParse(f[4], out BType t) ? Defs.Get(t) : b.Def;
                        made = CostOf(type ?? b.Def, b.Pos);
                        sum.What.Add(L.T((type ?? b.Def).Name));
                        sum.At ??= b.Pos;
                        AnnoWorld.Note(colony + " built " + (type ?? b.Def).Name + " while you were away", b.Pos);
                    }
                    else if (kind == "R" || kind == "W")
                    {
                        if (f.Length < 7 || !int.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int ri) || ri < 0 || ri >= Roads.All.Length) continue;
                        var road = Roads.All[ri];
                        if (road == null || road.Area || road.Level) continue;
                        var pl = new List<Vector3>();
                        foreach (var pt in f[6].Split(';'))
                        {
                            int k = pt.IndexOf(':');
                            if (k > 0 && float.TryParse(pt.Substring(0, k), NumberStyles.Float, CultureInfo.InvariantCulture, out float px) && float.TryParse(pt.Substring(k + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float pz)) { pl.Add(new Vector3(px, 0f, pz)); if (pl.Count >= 400) break; }
                        }
                        if (pl.Count == 0) continue;
                        made = new Dictionary<string, int>();
                        if (road.CostItem != null && !DevTools.FreeBuild) made[road.CostItem] = (road.Piece != null ? pl.Count : Roads.NewTiles(road, pl)) * road.CostPerTile;
                        Roads.Adopt(road, pl);
                        if (kind == "R") { sum.Road += pl.Count * 2; sum.At ??= pl[0]; AnnoWorld.Note(colony + " built " + pl.Count * 2 + " m of " + road.Name + " while you were away", pl[0]); }
                        else AnnoWorld.Note(colony + " built " + pl.Count * 2 + " m of " + road.Name, pl[0]);
                    }
                    else continue;
                    // Pay what is in the colony's own stock, without going below zero; what falls short is reported with the note.
                    foreach (var kv in cost)
                        if (made.TryGetValue(kv.Key, out int want))
                        {
                            int take = Mathf.Min(kv.Value, want);
                            int spend = Mathf.Min(take, Economy.Count(kv.Key));
                            if (spend > 0) Economy.Spend(kv.Key, spend);
                            Add(sum.Paid, kv.Key, spend);
                            if (take > spend) Add(sum.Short, kv.Key, take - spend);
                        }
                    Settled++;
                }
                // claim the building and clear its bills
                var ob = ZNetScene.instance ? ZNetScene.instance.FindInstance(b.Z) : null;
                if (ob != null) { if (!ob.IsOwner()) ob.ClaimOwnership(); }
                else b.Z.SetOwner(ZDOMan.GetSessionID());
                b.Z.Set(HBill, "");
            }
            if (D == null || D.Count == 0) return;
            foreach (var kv in D)
            {
                var s = kv.Value;
                var parts = new List<string>();
                if (s.What.Count > 0) parts.Add(string.Join(", ", s.What.GroupBy(w => w).Select(g => g.Count() > 1 ? g.Count() + "× " + g.Key : g.Key).ToArray()));
                if (s.Road > 0) parts.Add(L.T("{0} m of path", s.Road));
                if (parts.Count == 0) { if (s.Paid.Count > 0 || s.Short.Count > 0) Plugin.Log("[Stadtbuch] " + kv.Key + " hat Weg gemalt | bezahlt " + CostText(s.Paid, ',') + " | fehlt " + CostText(s.Short, ',')); continue; }
                any = true;
                string paid = s.Paid.Count > 0 ? Defs.CostText(s.Paid.Where(x => x.Value > 0).ToDictionary(x => x.Key, x => x.Value)) : L.T("nothing");
                string text = L.T("While you were away, {0} built {1} in your town. Paid from your storage: {2}", kv.Key, string.Join(" + ", parts.ToArray()), paid);
                if (s.Short.Count > 0) text += "  " + L.T("(not in storage: {0})", Defs.CostText(s.Short));
                var at = s.At ?? Vector3.zero;
                AnnoMode.Notify(text, L.T("Show"), () => AnnoMode.LookAt(at));
                Plugin.Log("[Stadtbuch] " + kv.Key + ": " + string.Join(" + ", parts.ToArray()) + " | bezahlt " + CostText(s.Paid, ',') + " | fehlt " + CostText(s.Short, ','));
            }
            if (any) { Features.Use("mp.member_build_offline"); AnnoWorld.Save(); WriteOwn(true); }  // put the stock that just changed into the book at once
        }

        static void Add(Dictionary<string, int> d, string k, int v) { if (v <= 0) return; d.TryGetValue(k, out int x); d[k] = x + v; }

        public static string Debug(string[] a)
        {
            if (a.Length > 1 && a[1] == "write") return "written to " + WriteOwn(true) + " warehouses";
            if (a.Length > 1 && a[1] == "settle") { int was = Settled; Settle(); return "settled " + (Settled - was) + " bills"; }
            if (a.Length > 1 && a[1] == "forget") { if (a.Length > 2 && long.TryParse(a[2], out long fc)) { books.Remove(fc); if (AnnoWorld.Data.TownBooks != null) AnnoWorld.Data.TownBooks.RemoveAll(r => { var bk = Parse(r); return bk == null || bk.Colony == fc; }); return "forgot " + fc; } return "forget <colony>"; }
            Restore();
            var sb = new StringBuilder();
            int have = Ledger.Of(BType.Lager).Count(e => e.Z != null && e.Z.GetString(HBook).Length > 0);
            sb.Append("own warehouses with book ").Append(have).Append(" | written ").Append(Written).Append(" read ").Append(Read).Append(" settled ").Append(Settled).Append(" holds ").Append(holds.Count);
            int held = Ledger.Buildings.Count(e => e != null && e.Z != null && e.Z.GetString(HBill).Length > 0);
            sb.Append(" | own buildings with open bills ").Append(held);
            foreach (var bk in books.Values)
            {
                bk.Ranks.TryGetValue(Col.PlayerId(), out int mine);
                var o = Open(bk.Colony);
                sb.Append(" | book ").Append(bk.Town).Append(" (").Append(bk.Colony).Append(") age ").Append(Mathf.RoundToInt((float)(Diplo.Now - bk.T))).Append("s my rank ").Append(mine).Append(" wood ").Append(Count(bk.Colony, "Wood")).Append(" stone ").Append(Count(bk.Colony, "Stone")).Append(" techs ").Append(bk.Techs.Count).Append(" open ").Append(CostText(o, ','));
            }
            return sb.ToString();
        }
    }
}
