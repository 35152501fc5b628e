using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// Dungeon runs from an Expedition Hall. A party of ready soldiers (at home, at least half
    /// healthy, strongest first) is picked and its provisions are spent (Start); the soldiers
    /// gather in front of the hall (State 0, at most 90 s), then leave (State 1): they are hidden
    /// and away for the dungeon's Minutes - a fifth of the time walking there, three fifths inside
    /// (Reached is set on arrival), a fifth walking home. Back home each soldier dies with
    /// DeathChance(power / strength) (times the share of the dungeon searched), the loot -
    /// scaled by that share, the strength ratio and the survivors - goes into storage, and the
    /// hall rests a minute before "repeat" sends the next party. Recall calls a gathering party off
    /// (provisions back) or brings one home early with what it found so far (Recalled, LootFrac).
    /// Members carry the delve id in the ZDO key anno_delve; the runs live in WorldSave.Delves.
    /// </summary>
    public static class Delves
    {
        public class Dungeon
        {
            public string Name, Icon;
            public float Minutes, Strength;
            public int Age;
            public KeyValuePair<string, int>[] Loot;
        }

        static KeyValuePair<string, int> P(string item, int n) => new KeyValuePair<string, int>(item, n);

        /// <summary>The destinations, in the order of the hall's list (the index is saved).</summary>
        public static readonly Dungeon[] All =
        {
            new Dungeon { Name = "Burial Chambers", Icon = "BoneFragments", Minutes = 4, Strength = 3, Age = 0,
                          Loot = new[] { P("BoneFragments", 12), P("Coins", 30), P("SurtlingCore", 2), P("Amber", 2) } },
            new Dungeon { Name = "Troll Cave", Icon = "TrollHide", Minutes = 6, Strength = 5, Age = 1,
                          Loot = new[] { P("TrollHide", 6), P("Coins", 50), P("Amber", 3) } },
            new Dungeon { Name = "Sunken Crypt", Icon = "IronScrap", Minutes = 8, Strength = 7, Age = 2,
                          Loot = new[] { P("IronScrap", 16), P("Coins", 70), P("WitheredBone", 4), P("Chain", 1) } },
            new Dungeon { Name = "Frost Cave", Icon = "Crystal", Minutes = 10, Strength = 9, Age = 3,
                          Loot = new[] { P("Crystal", 6), P("Obsidian", 8), P("Coins", 90), P("FreezeGland", 4) } },
            new Dungeon { Name = "Infested Mine", Icon = "BlackCore", Minutes = 12, Strength = 12, Age = 5,
                          Loot = new[] { P("BlackMarble", 10), P("Softtissue", 6), P("Coins", 120), P("BlackCore", 1) } },
        };

        /// <summary>The ZDO key of a soldier holding the id of his delve; 0 = none.</summary>
        public const string Key = "anno_delve";
        const float GatherMax = 90f, Rest = 60f;
        /// <summary>Share of a run spent walking each way.</summary>
        const float Walk = 0.2f;

        static readonly Dictionary<int, float> restUntil = new Dictionary<int, float>();   // hall bid -> clock
        static readonly Dictionary<int, int> here = new Dictionary<int, int>();            // delve id -> members gathered
        static float repT;

        static List<DelveData> Runs => AnnoWorld.Data.Delves;
        static float Clock => AnnoWorld.Data.Clock;

        /// <summary>Forgets rests and gathering counts (a new world); the runs stay in the save.</summary>
        public static void Reset() { restUntil.Clear(); here.Clear(); repT = 0f; }

        public static bool Open(int dungeon) => dungeon >= 0 && dungeon < All.Length && Ages.Current >= All[dungeon].Age;

        public static DelveData OfHall(int bid) => bid == 0 ? null : Runs.FirstOrDefault(d => d != null && d.Hall == bid);

        static DelveData Of(ZDO z)
        {
            if (z == null || !z.IsValid()) return null;
            int id = z.GetInt(Key, 0);
            return id == 0 ? null : Runs.FirstOrDefault(d => d != null && d.Id == id);
        }

        static Dungeon Dun(DelveData d) => All[Mathf.Clamp(d.Dungeon, 0, All.Length - 1)];

        public static IEnumerable<ZDO> Members(DelveData d)
        {
            return Roster.SoldierZdos.Where(z => z != null && z.IsValid() && z.GetInt(Key, 0) == d.Id);
        }

        /// <summary>On a delve that still exists (gathering or away).</summary>
        public static bool Busy(ZDO z) => Of(z) != null;

        /// <summary>What the soldier does for his delve, or null when he is on none.</summary>
        public static string StateOf(ZDO z)
        {
            var d = Of(z);
            if (d == null) return null;
            return d.State == 0 ? L.T("gathering for the {0}", Dun(d).Name) : L.T("away in the {0}", Dun(d).Name);
        }

        /// <summary>The party's stage, for the hall's panel.</summary>
        public static string Phase(DelveData d)
        {
            if (d.State == 0)
            {
                here.TryGetValue(d.Id, out int h);
                return L.T("Gathering in front of the hall – {0} of {1} here", h, Members(d).Count());
            }
            if (d.Recalled) return L.T("Called back – on the way home");
            if (d.T < d.Dur * Walk) return L.T("On the way to the {0}", Dun(d).Name);
            if (d.T < d.Dur * (1f - Walk)) return L.T("Searching the {0}", Dun(d).Name);
            return L.T("On the way home");
        }

        /// <summary>
        /// Own soldiers at home who could go: loaded, alive, at least half healthy, not tower
        /// archers, not heroes, not on a campaign or delve; strongest kind first, then healthiest.
        /// </summary>
        public static List<Soldier> Ready()
        {
            return Soldier.All.Where(s => s != null && s.Valid && !s.Archer && !s.IsHero && s.Hp >= 0.5f
                                          && Col.Mine(s.ZdoRef) && !s.OnExpedition && !Busy(s.ZdoRef))
                .OrderByDescending(s => Military.KindPower(s.Kind)).ThenByDescending(s => s.Hp).ToList();
        }

        /// <summary>Party strength: the sum of the kinds' powers (spearman 1, swordsman 1.6, ...).</summary>
        public static float PowerOf(IEnumerable<Soldier> party)
        {
            return party == null ? 0f : party.Where(s => s != null).Sum(s => Military.KindPower(s.Kind));
        }

        /// <summary>Chance of each soldier not to come back, for party strength / dungeon strength.</summary>
        public static float DeathChance(float ratio) => Mathf.Clamp(0.12f / Mathf.Max(0.0001f, ratio * ratio), 0.02f, 0.9f);

        public static string Risk(float ratio)
        {
            float c = DeathChance(ratio);
            if (c < 0.06f) return "<color=#9be08f>" + L.T("low risk") + "</color>";
            if (c < 0.15f) return "<color=#f5d07a>" + L.T("some risk") + "</color>";
            if (c < 0.4f) return "<color=#ff9a52>" + L.T("high risk") + "</color>";
            return "<color=#ff7a62>" + L.T("deadly") + "</color>";
        }

        /// <summary>What a party of n takes along: 3 food each.</summary>
        public static List<Need> Provisions(int n)
        {
            return new List<Need> { new Need("Food", 3 * Mathf.Max(1, n), Defs.FoodT1) };
        }

        /// <summary>
        /// Sends up to n (1..10) ready soldiers from the hall to the dungeon; null on success,
        /// else why not. Provisions are spent (not with DevTools.FreeBuild).
        /// </summary>
        public static string Start(ZDO hall, int dungeon, int n)
        {
            if (hall == null || !hall.IsValid()) return L.T("The hall is gone");
            int bid = hall.GetInt("anno_bid", 0);
            if (bid == 0) return L.T("The hall is not ready yet");
            if (dungeon < 0 || dungeon >= All.Length) return L.T("Unknown destination");
            if (!Open(dungeon)) return L.T("The {0} is still locked", All[dungeon].Name);
            if (OfHall(bid) != null) return L.T("A party of this hall is already out");
            var party = Ready().Take(Mathf.Clamp(n, 1, 10)).ToList();
            if (party.Count == 0) return L.T("Nobody is ready – soldiers must be at home and at least half healthy");
            var packed = new List<KV>();
            if (!DevTools.FreeBuild)
            {
                var needs = Provisions(party.Count);
                if (!Economy.Has(needs, 1)) return L.T("Not enough provisions");
                packed = Spend(needs);
            }
            Vector3 at = MeetingPoint(hall, out float yaw);
            var d = new DelveData
            {
                Id = AnnoWorld.NewId(), Hall = bid, Dungeon = dungeon, State = 0,
                X = at.x, Y = at.y, Z = at.z, Yaw = yaw,
                Sent = party.Count, Power = PowerOf(party), Packed = packed,
            };
            // A soldier trained since the last census is listed now, else the first tick finds nobody.
            foreach (var s in party) { var z = s.ZdoRef; Own(z); z.Set(Key, d.Id); if (!Roster.SoldierZdos.Contains(z)) Roster.SoldierZdos.Add(z); }
            Runs.Add(d);
            Features.Use("delve.start");
            return null;
        }

        static List<KV> Spend(List<Need> needs)
        {
            var items = needs.SelectMany(x => x.Items).Distinct().ToList();
            var before = items.ToDictionary(i => i, i => Economy.Count(i));
            Economy.Spend(needs, 1);
            return items.Select(i => new KV(i, before[i] - Economy.Count(i))).Where(kv => kv.V > 0).ToList();
        }

        /// <summary>5 m in front of the hall's footprint (its +z side).</summary>
        static Vector3 MeetingPoint(ZDO hall, out float yaw)
        {
            Vector3 p = hall.GetPosition();
            yaw = hall.GetFloat("anno_cyaw", 0f);
            var c = new Vector3(hall.GetFloat("anno_cx", p.x), 0f, hall.GetFloat("anno_cz", p.z));
            Vector3 at = c + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, hall.GetFloat("anno_hd", 6f) + 5f);
            at.y = AnnoWorld.Height(at);
            return at;
        }

        /// <summary>Rows of up to four, 1.8 m apart, leading away from the hall.</summary>
        static Vector3 Slot(DelveData d, int i, int count)
        {
            var rot = Quaternion.Euler(0f, d.Yaw, 0f);
            int cols = Mathf.Min(4, Mathf.Max(1, count));
            int row = i / cols, col = i % cols;
            Vector3 p = new Vector3(d.X, d.Y, d.Z) + rot * new Vector3((col - (cols - 1) / 2f) * 1.8f, 0f, row * 1.8f);
            p.y = AnnoWorld.Height(p);
            return p;
        }

        /// <summary>Calls a gathering party off (provisions back) or an away party home early.</summary>
        public static void Recall(DelveData d)
        {
            if (d == null || d.Recalled) return;
            d.Recalled = true;
            if (d.State == 0)
            {
                Refund(d);
                var zs = Members(d).ToList();
                foreach (var z in zs) { Own(z); z.Set(Key, 0); }
                SendHome(zs);
                here.Remove(d.Id);
                Runs.Remove(d);
                Features.Use("delve.calloff");
                return;
            }
            float walk = d.Dur * Walk;
            // Not there yet: they turn round and found nothing. Inside: they keep what they found
            // and walk home. Already walking home: nothing changes.
            if (d.T < walk) { d.LootFrac = 0f; d.Dur = d.T * 2f; }
            else if (d.T < d.Dur - walk) { d.LootFrac = Mathf.Clamp01((d.T - walk) / Mathf.Max(1f, d.Dur - 2f * walk)); d.Dur = d.T + walk; }
            Features.Use("delve.recall");
        }

        static void Refund(DelveData d)
        {
            foreach (var kv in d.Packed) if (kv != null && kv.V > 0) Economy.Add(kv.K, kv.V);
            d.Packed.Clear();
        }

        public static void Tick(float dt)
        {
            foreach (var d in Runs.ToList())
            {
                if (d == null) { Runs.Remove(d); continue; }
                try { TickOne(d, dt); }
                catch (Exception e) { Plugin.Warn("[Delve] " + d.Id + ": " + e.Message); }
            }
            repT -= dt;
            if (repT <= 0f)
            {
                repT = 5f;
                try { Repeat(); } catch (Exception e) { Plugin.Warn("[Delve] repeat: " + e.Message); }
            }
        }

        static void TickOne(DelveData d, float dt)
        {
            var members = Members(d).OrderBy(Expeditions.Uid).ToList();
            if (members.Count == 0)
            {
                // The census is empty right after loading; only a real census drops the run.
                if (!Roster.Ready) return;
                if (d.State == 0) Refund(d);
                else Note(d, L.T("nobody came back"));
                here.Remove(d.Id);
                Runs.Remove(d);
                return;
            }
            d.T += dt;
            if (d.State == 0)
            {
                int h = 0;
                for (int i = 0; i < members.Count; i++)
                {
                    ZDO z = members[i];
                    Vector3 slot = Slot(d, i, members.Count);
                    ZNetView nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                    // Soldiers who are not loaded are simply counted as there.
                    if (nv == null || !nv.gameObject.activeSelf) { Own(z); z.SetPosition(slot); h++; }
                    else if (Flat(nv.transform.position - slot) < 3f) h++;
                }
                here[d.Id] = h;
                if (h >= members.Count || d.T >= GatherMax) SetOut(d, members);
                return;
            }
            if (!d.Reached && d.T >= d.Dur * Walk && !(d.Recalled && d.LootFrac <= 0f)) d.Reached = true;
            foreach (ZDO z in members) Hide(d, z);
            if (d.T >= d.Dur) Return(d, members);
        }

        static void SetOut(DelveData d, List<ZDO> members)
        {
            d.State = 1; d.T = 0f;
            d.Dur = Dun(d).Minutes * 60f;
            d.Sent = members.Count;
            d.Power = members.Sum(z => Military.KindPower(z.GetInt("anno_kind", 0)));
            d.Packed.Clear();                    // the provisions are eaten on the way
            here.Remove(d.Id);
            foreach (ZDO z in members) Hide(d, z);
            AnnoMode.Toast(L.T("The party sets out for the {0}", Dun(d).Name));
        }

        /// <summary>Keeps an away member out of sight, his ZDO at the meeting point.</summary>
        static void Hide(DelveData d, ZDO z)
        {
            var at = new Vector3(d.X, d.Y, d.Z);
            if ((z.GetPosition() - at).sqrMagnitude > 1f) { Own(z); z.SetPosition(at); }
            ZNetView nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
            if (nv != null && nv.gameObject.activeSelf) nv.gameObject.SetActive(false);
        }

        static void Return(DelveData d, List<ZDO> members)
        {
            var dn = Dun(d);
            float ratio = d.Power / Mathf.Max(0.5f, dn.Strength);
            float share = Mathf.Clamp01(d.LootFrac);
            float death = DeathChance(ratio) * share;
            int back = 0;
            var home = new List<ZDO>();
            for (int i = 0; i < members.Count; i++)
            {
                ZDO z = members[i];
                ZNetView nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                if (UnityEngine.Random.value < death)
                {
                    if (nv != null) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(nv.gameObject); }
                    else if (ZDOMan.instance != null) { Own(z); ZDOMan.instance.DestroyZDO(z); }
                    continue;
                }
                back++;
                Vector3 p = Slot(d, i, members.Count);
                Own(z); z.Set(Key, 0); z.SetPosition(p);
                if (nv != null) { nv.gameObject.SetActive(true); Expeditions.MoveBody(nv.gameObject, p + Vector3.up * 0.3f); }
                home.Add(z);
            }
            SendHome(home);
            d.Packed.Clear();
            if (back > 0 && share > 0f)
            {
                float mult = share * Mathf.Clamp(ratio, 0.5f, 1.5f) * Mathf.Lerp(0.5f, 1f, (float)back / Mathf.Max(1, d.Sent));
                foreach (var kv in dn.Loot)
                {
                    int n = Mathf.RoundToInt(kv.Value * mult * UnityEngine.Random.Range(0.8f, 1.2f));
                    if (n <= 0) continue;
                    int kept = n - Economy.Add(kv.Key, n);
                    if (kept > 0) d.Packed.Add(new KV(kv.Key, kept));
                }
            }
            string found = d.Packed.Count > 0 ? string.Join(", ", d.Packed.Select(kv => kv.V + " " + Defs.Nice(kv.K)).ToArray()) : L.T("nothing found");
            Note(d, L.T("{0} of {1} back from the {2}", back, d.Sent, dn.Name) + " · " + found);
            AnnoMode.Toast(L.T("The party is back from the {0}: {1}", dn.Name, found));
            restUntil[d.Hall] = Clock + Rest;
            Runs.Remove(d);
            Features.Use("delve.back");
        }

        /// <summary>Loaded soldiers walk back to the rally point of their barracks.</summary>
        static void SendHome(List<ZDO> zs)
        {
            if (ZNetScene.instance == null) return;
            var sols = zs.Select(z => ZNetScene.instance.FindInstance(z)).Where(nv => nv != null)
                         .Select(nv => nv.GetComponent<Soldier>()).Where(s => s != null && s.Valid).ToList();
            foreach (var g in sols.GroupBy(s => s.Barracks()))
                if (g.Key != null) Military.Order(g.ToList(), Military.Rally(g.Key), null);
        }

        /// <summary>Writes the outcome as the hall's "last run" line and into the log.</summary>
        static void Note(DelveData d, string text)
        {
            AnnoWorld.Note(text);
            var hall = Hall(d.Hall);
            if (hall != null) { Own(hall.Z); hall.Z.Set("anno_dv_last", text); }
        }

        static Ledger.Entry Hall(int bid) => bid == 0 ? null : Ledger.Buildings.FirstOrDefault(e => e != null && e.Type == BType.Expeditionshalle && e.Bid == bid);
        static int DungeonOf(ZDO hall) => Mathf.Clamp(hall.GetInt("anno_dv_dun", 0), 0, All.Length - 1);
        static int PartyOf(ZDO hall) => Mathf.Clamp(hall.GetInt("anno_dv_n", 4), 1, 10);

        /// <summary>Halls set to repeat send their next party once rested and nothing is missing.</summary>
        static void Repeat()
        {
            foreach (var e in Ledger.Of(BType.Expeditionshalle).ToList())
            {
                int bid = e.Bid;
                if (bid == 0 || !e.Z.GetBool("anno_dv_rep", false) || OfHall(bid) != null) continue;
                if (RestLeft(bid) > 0f || Waiting(bid) != null) continue;
                int dun = DungeonOf(e.Z);
                if (Start(e.Z, dun, PartyOf(e.Z)) == null)
                {
                    Features.Use("delve.repeat");
                    AnnoMode.Toast(L.T("The next party gathers for the {0}", All[dun].Name));
                }
            }
        }

        /// <summary>Why a repeating hall's next party cannot leave, or null when it can.</summary>
        public static string Waiting(int bid)
        {
            var e = Hall(bid);
            if (e == null) return L.T("the hall is not counted yet");
            int dun = DungeonOf(e.Z);
            if (!Open(dun)) return L.T("the {0} is locked", All[dun].Name);
            int ready = Ready().Count;
            if (ready == 0) return L.T("no soldier at home and at least half healthy");
            int take = Mathf.Min(PartyOf(e.Z), ready);
            if (!DevTools.FreeBuild && !Economy.Has(Provisions(take), 1)) return L.T("provisions for {0} soldiers", take);
            return null;
        }

        /// <summary>Seconds the hall's soldiers still rest after the last run (0 = none).</summary>
        public static float RestLeft(int bid) => restUntil.TryGetValue(bid, out float t) ? Mathf.Max(0f, t - Clock) : 0f;

        /// <summary>Soldiers of the barracks bid who are away (State 1) on a delve.</summary>
        public static int AwayFrom(int bid)
        {
            if (bid == 0) return 0;
            int n = 0;
            foreach (ZDO z in Roster.SoldierZdos)
            {
                if (z == null || !z.IsValid() || z.GetInt("anno_hbid", 0) != bid) continue;
                var d = Of(z);
                if (d != null && d.State == 1) n++;
            }
            return n;
        }

        /// <summary>
        /// Steers a soldier of a delve: away ones are hidden, gathering ones walk to their place in
        /// front of the hall unless fighting an enemy within 12 m. False for soldiers on no delve
        /// (a soldier whose delve is gone is freed).
        /// </summary>
        public static bool Control(Soldier so, float dt)
        {
            ZDO z = so != null ? so.ZdoRef : null;
            if (z == null) return false;
            int id = z.GetInt(Key, 0);
            if (id == 0) return false;
            var d = Runs.FirstOrDefault(x => x != null && x.Id == id);
            if (d == null) { Own(z); z.Set(Key, 0); return false; }
            if (d.State != 0) { so.gameObject.SetActive(false); return true; }
            var t = so.Target;
            if (t != null && !t.IsDead() && Flat(t.transform.position - so.transform.position) < 12f) return false;
            var members = Members(d).OrderBy(Expeditions.Uid).ToList();
            int i = members.IndexOf(z);
            if (i < 0) return false;
            Vector3 slot = Slot(d, i, members.Count);
            float dist = Flat(slot - so.transform.position);
            if (dist < 1.2f) { so.StopMove(); return true; }
            Soldier.MoveAI(so.AI, dt, slot, 1f, dist > 4f);
            return true;
        }

        static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        static void Own(ZDO z)
        {
            try { if (z != null && !z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID()); }
            catch (Exception e) { Plugin.Quiet(e, "Delves.Own"); }
        }
    }
}
