/*
 * Runs town membership across players: an owner invites other players into their town with a rank,
 * and members with enough rank can then view, stock, drain, build in and command that town by
 * sending requests to the owner's client. Every message goes through Send and arrives in OnRpc,
 * which checks the sender, rate-limits and drops repeats, then routes requests to OnRequest (owner
 * side) and answers to OnReply (member side). Goods moving between clients are tracked in two
 * lists until the other side answers: deposits on the member side, escrow on the owner side. Tick
 * must run regularly, because it expires invitations and gives goods back when no answer arrives
 * within ReplySecs.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimAnno {
    public static class Town {
        /// <summary>
        /// Name of the routed RPC that Send invokes for every town package.
        /// </summary>
        public const string Rpc = "AnnoTown";

        /// <summary>Time for an invitation to be accepted.</summary>
        public const float InviteSecs = 120f;

        /// <summary>Time to wait for the other side's answer to a transfer.</summary>
        public const float ReplySecs = 20f;

        public const float InfoSecs = 3f;

        /// <summary>
        /// Checked both when inviting and when a player joins; it counts entries in Members, and
        /// the owner is recognized by player id rather than by an entry there.
        /// </summary>
        public const int MaxMembers = 8;
        public const int MaxTransfer = 500;      // maximum amount per transaction

        /// <summary>Maximum requests per member and second. Protects against scripted spam, where a member sends a
        ///     request package in a loop and thereby bogs down a town.
        ///     Legitimate use: one drag&drop action per frame at most, well below that.</summary>
        private const int MaxRequestsPerSecond = 10;

        /// <summary>
        /// Format number written first into every package. OnRpc drops packages with a higher
        /// number and reads lower or equal ones with the current layout.
        /// </summary>
        private const int Version = 1;

        /// <summary>
        /// Clamping makes any out-of-range rank show as the nearest end: -3 gives "None", 9 gives
        /// "Owner".
        /// </summary>
        public static string RankName(int r) => RankNames[Mathf.Clamp(r, 0, RankNames.Length - 1)];

        /// <summary>
        /// Indexed by the numeric rank value, so the order must match the Rank enum from None up to
        /// Owner.
        /// </summary>
        public static readonly string[] RankNames = { "None", "Guest", "Citizen", "Builder", "Co-owner", "Owner" };

        /// <summary>
        /// Same indexing as RankNames; the "+" entries add to the rights of the rank below.
        /// </summary>
        public static readonly string[] RankRights = {
            "",
            "Your town counts as friendly. They see your storage and your building windows (read only).",
            "+ put goods into your storage and mark trees and rocks for your settlers to clear.",
            "+ change production, command your squads and demolish buildings.",
            "+ take goods from your storage, research, invite and manage Guests, Citizens and Builders.",
            "Everything."
        };

        /// <summary>
        /// Invitations this player has received and not yet answered, at most one per inviting
        /// town.
        /// </summary>
        public static readonly List<Invite> Incoming = new List<Invite>();
        /// <summary>
        /// Invitations this town has sent and is waiting on; an entry is needed for a "join" to be
        /// accepted.
        /// </summary>
        static readonly List<Invite> outgoing = new List<Invite>();
        /// <summary>
        /// Last storage snapshot per town id, filled by "store!" replies and dropped after goods
        /// move, so the next view asks again.
        /// </summary>
        public static readonly Dictionary<long, Stock> Stocks = new Dictionary<long, Stock>();
        /// <summary>
        /// Last building info per building id, filled by "binfo!" replies.
        /// </summary>
        public static readonly Dictionary<ZDOID, BInfo> Infos = new Dictionary<ZDOID, BInfo>();
        /// <summary>
        /// Last research state per town id, filled by "techs!" replies.
        /// </summary>
        public static readonly Dictionary<long, Techs> TechsOf = new Dictionary<long, Techs>();
        /// <summary>
        /// Member side: goods already taken from this player's inventory that wait for the owner's
        /// "deposit!" answer.
        /// </summary>
        static readonly List<Transfer> deposits = new List<Transfer>();
        /// <summary>
        /// Owner side: goods already spent from storage for a "take" that wait for the taker's
        /// "got" confirmation.
        /// </summary>
        static readonly List<Transfer> escrow = new List<Transfer>();
        /// <summary>
        /// Per sender: receive times within the last second, used by RateOk.
        /// </summary>
        static readonly Dictionary<long, Queue<float>> rate = new Dictionary<long, Queue<float>>();
        /// <summary>
        /// Per sender: "kind:id" keys of requests already handled, used by FirstTime.
        /// </summary>
        static readonly Dictionary<long, HashSet<string>> doneIds = new Dictionary<long, HashSet<string>>();

        /// <summary>
        /// An invitation in either direction; Until is on the Diplo.Now clock, Note is the
        /// notification text shown to the invited player.
        /// </summary>
        public class Invite {
            public int Id;
            public long Colony;
            public long Player;
            public Rank Rank;
            public double Until;
            public string Note;
            public string Name;
        }

        /// <summary>
        /// A received storage snapshot; T is Time.time when it arrived.
        /// </summary>
        public class Stock {
            public int Cap;
            public float T;
            public Dictionary<string, int> Goods = new Dictionary<string, int>();
        }

        /// <summary>
        /// A received building view; Gone marks a building the owner could not find, Choice is the
        /// current recipe index.
        /// </summary>
        public class BInfo {
            public int Choice;
            public float T;
            public bool Gone;
            public string Name = "";
            public string Status = "";
            public string Detail = "";
            public List<string> Recipes = new List<string>();
        }

        /// <summary>
        /// A received research view: knowledge points and the ids of finished techs.
        /// </summary>
        public class Techs {
            public int Knowledge;
            public float T;
            public HashSet<string> Done = new HashSet<string>();
        }

        /// <summary>
        /// Goods in transit: Player is the other side's player, N the amount, Until the Diplo.Now
        /// deadline for the answer.
        /// </summary>
        class Transfer {
            public int Id;
            public long Colony;
            public long Player;
            public string Item;
            public int N;
            public double Until;
        }

        /// <summary>Rights a member can hold in a town.</summary>
        public enum Right {
            /// <summary>
            /// Rights are checked through Needs, not by their order here.
            /// </summary>
            See,          // look, see stock
            Deposit,      // transfer goods to the stock (and request production)
            Clear,        // mark trees/rocks to be cleared
            Production,   // change recipes, set storage levels
            Orders,       // command squads
            Demolish,     // demolish buildings
            Take,         // transfer goods from the stock
            Research,     // conduct research (no production!)
            Manage        // invite, assign roles
        }

        /// <summary>Minimum rank for each right.</summary>
        public static Rank Needs(Right r) {
            // Ranks are compared by order, so each right also belongs to every rank above its
            // minimum.
            switch (r) {
                case Right.See:                                return Rank.Guest;
                case Right.Deposit: case Right.Clear:          return Rank.Citizen;
                case Right.Production:
                case Right.Orders: case Right.Demolish:        return Rank.Builder;
                // Every right not listed above falls here, so a newly added right needs Co-owner
                // until given a case.
                default /* Take, Research, Manage */:          return Rank.CoOwner;
            }
        }

        /// <summary>
        /// For example a Builder may Demolish (needs Builder) but not Take (needs Co-owner).
        /// </summary>
        public static bool May(Rank have, Right r) => have >= Needs(r);

        /// <summary>Ranks can only be given and changed below one's own.</summary>
        public static bool MaySetRank(Rank actor, Rank target, Rank to) {
            // Owner can move anyone below Owner to any rank below Owner, so a second owner can
            // never be made.
            if (actor == Rank.Owner)   return target < Rank.Owner && to < Rank.Owner;   // owner stays alone
            // A Co-owner can only touch Guests, Citizens and Builders and give at most Builder;
            // example: Builder to Co-owner is refused, Citizen to Builder is allowed.
            if (actor == Rank.CoOwner) return target < Rank.CoOwner && to < Rank.CoOwner;
            // Builders and below can't change ranks at all.
            return false;
        }

        /// <summary>Members are stored with the world data.</summary>
        static List<MemberData> Saved =>
            AnnoWorld.Loaded
                ? (AnnoWorld.Data.Members ?? (AnnoWorld.Data.Members = new List<MemberData>()))
                : null;

        /// <summary>
        /// Without a loaded world this is a fresh empty list, so changes made to it are not kept.
        /// </summary>
        public static List<MemberData> Members => Saved ?? new List<MemberData>();

        /// <summary>Rank of a player in the own town.</summary>
        public static Rank RankOf(long player) {
            // 0 never matches a player, so it is always None.
            if (player == 0) return Rank.None;
            // The local player is the owner of the own town and has no entry in Members.
            if (player == Col.PlayerId()) return Rank.Owner;
            var m = Members.FirstOrDefault(x => x.Id == player);
            return m == null ? Rank.None : (Rank)m.Rank;
        }

        /// <summary>
        /// Adds, updates or removes (on None) the saved entry and writes the world; does nothing
        /// without a loaded world.
        /// </summary>
        static void SetMember(long player, string name, Rank r) {
            var list = Saved; if (list == null) return;
            var m = list.FirstOrDefault(x => x.Id == player);
            if (r == Rank.None) { if (m != null) list.Remove(m); }
            else if (m == null) list.Add(new MemberData {
                Player = player.ToString(), Name = name ?? "", Rank = (int)r, Since = Diplo.Now
            });
            else { m.Rank = (int)r; if (!string.IsNullOrEmpty(name)) m.Name = name; }
            AnnoWorld.Save();
        }

        // === Own rank in other towns =============================================

        public static Rank MyRankIn(long colony) {
            // Other towns' rank tables come from their hello packages, read by ReadHello into
            // Peers.Info.Members.
            if (colony == Col.Me) return Rank.Owner;
            var i = Peers.Of(colony);
            return i != null && i.Members != null && i.Members.TryGetValue(Col.PlayerId(), out var r)
                ? (Rank)r : Rank.None;
        }

        /// <summary>Other towns in which I am a member.</summary>
        public static List<Peers.Info> MemberTowns() =>
            Peers.All.Values.Where(i => i != null && i.Colony != Col.Me && MyRankIn(i.Colony) > Rank.None).ToList();

        /// <summary>A town is friendly when I am a member there or its owner is a member of mine.</summary>
        public static bool Friendly(long colony) {
            // Returning false here keeps own objects out of the friendly treatment.
            if (colony == Col.Me) return false;          // own town is handled elsewhere
            if (MyRankIn(colony) > Rank.None) return true;
            var i = Peers.Of(colony);                    // is its owner a member of my town?
            return i != null && RankOf(i.Player) > Rank.None;
        }

        /// <summary>My rank for an object of another town; none for own objects and objects outside any town.</summary>
        public static Rank RankFor(ZNetView nv, out long colony) {
            // The out value is set before the checks, so callers get the town id even when the
            // result is None.
            colony = Col.Of(nv);
            if (nv == null || !nv.IsValid() || !Col.IsColonyObject(nv.GetZDO())) return Rank.None;
            // Own objects give None here, the caller handles them separately.
            if (colony != Col.Me) return MyRankIn(colony);
            return Rank.None;
        }

        // === Member list in the hello package ==============================================

        public static void WriteHello(ZPackage p) {
            // Layout per member is long id, int rank, string name after a count; ReadHello reads
            // the same order.
            var list = Members;
            p.Write(list.Count);
            foreach (var m in list) { p.Write(m.Id); p.Write(m.Rank); p.Write(m.Name ?? ""); }
        }

        public static void ReadHello(Peers.Info i, ZPackage p) {
            // The tables are replaced, not merged, so a member missing from the package drops out
            // of the local view.
            int n = p.ReadInt();
            i.Members = new Dictionary<long, int>();
            i.MemberNames = new Dictionary<long, string>();
            for (int k = 0; k < n; k++) {
                long player = p.ReadLong(); int r = p.ReadInt(); string name = p.ReadString();
                i.Members[player] = r; i.MemberNames[player] = name;
            }
        }

        /// <summary>
        /// Clears all state without handing goods back; call CallOff first if goods in transit must
        /// return.
        /// </summary>
        public static void Reset() {
            Incoming.Clear(); outgoing.Clear(); Stocks.Clear(); Infos.Clear();
            TechsOf.Clear();
            deposits.Clear(); escrow.Clear(); rate.Clear(); doneIds.Clear();
        }

        /// <summary>On leaving: transfers that are still running give their goods back.</summary>
        public static void CallOff() {
            foreach (var t in deposits) GiveToPlayer(t.Item, t.N);                 // still in transit
            deposits.Clear();
            foreach (var t in escrow) Economy.AddAll(t.Item, t.N);                 // already taken from storage – put back
            escrow.Clear();
        }

        /// <summary>
        /// Unity's integer Range excludes the upper bound, so ids run from 1 to int.MaxValue - 1
        /// and never 0; 0 would switch off the repeat check in OnRpc.
        /// </summary>
        static int NewId() => UnityEngine.Random.Range(1, int.MaxValue);

        // === Ranking, inviting, rejecting ===================================================

        /// <summary>Invitation for non-members, rank change for members.</summary>
        public static string InviteOrRank(long colony, Rank r) {
            // Callers pass the other town's id; the player to invite is that town's owner.
            var i = Peers.Of(colony);
            if (i == null || !i.Online) return "The player has to be online";
            if (i.Player == 0 || i.Player == Col.PlayerId()) return "That's you";
            // The local player acts as owner of the own town for the MaySetRank check.
            Rank have = Rank.Owner;
            // Existing members get a direct rank change, no invitation.
            if (RankOf(i.Player) > Rank.None) return SetRank(i.Player, r);
            // Inviting needs a real rank from Guest to Co-owner.
            if (r <= Rank.None || r >= Rank.Owner) return "Pick a rank";
            if (Diplo.AtWar(Col.Me, colony) || Diplo.WarComing(Col.Me, colony)) return "Make peace first";
            if (Members.Count >= MaxMembers)   return "Your town already has " + MaxMembers + " members";
            // Only a still-running invite blocks a new one; expired entries are ignored even
            // before Tick removes them.
            if (outgoing.Any(o => o.Player == i.Player && Diplo.Now < o.Until))
                return "Already invited – wait for an answer";
            if (!MaySetRank(have, Rank.None, r)) return "You can't give that rank";
            SendInvite(i, r);
            return null;
        }

        static void SendInvite(Peers.Info i, Rank r) {
            var inv = new Invite { Id = NewId(), Colony = Col.Me, Player = i.Player,
                                   Rank = r, Until = Diplo.Now + InviteSecs, Name = i.Owner };
            // Replaces any older invite to the same player, so only the newest id can be used to
            // join.
            outgoing.RemoveAll(o => o.Player == i.Player);
            outgoing.Add(inv);
            // The rank travels in n; the receiver clamps it to Guest through Co-owner.
            Send(i, "invite", id: inv.Id, n: (int)r);
            Features.Use("mp.member_invite");
        }

        public static string SetRank(long player, Rank r) {
            // Non-members are refused, so this only changes existing members.
            Rank have = RankOf(player);
            if (have == Rank.None) return "Not a member of your town";
            // Checked as owner: any target below Owner may be set to any rank below Owner.
            if (!MaySetRank(Rank.Owner, have, r)) return "You can't give that rank";
            ApplyRank(player, r);
            return null;
        }

        /// <summary>Applies a new rank (None removes the member) and tells the player.</summary>
        static void ApplyRank(long player, Rank r, string by = null) {
            // The name is read before SetMember, because removing the member would drop it.
            var m = Members.FirstOrDefault(x => x.Id == player);
            string name = m != null ? m.Name : "A member";
            SetMember(player, null, r);
            Peers.Info i = PeerOfPlayer(player);
            // The player learns the new rank only when online.
            if (i != null && i.Online) Send(i, "rank", n: (int)r);
            // "by" is the acting Co-owner's name when the change came in as a request, and is left
            // off when the owner acted.
            AnnoWorld.Note((by != null ? by + ": " : "") + name +
                (r == Rank.None ? " was removed from the town" : " is now " + RankName((int)r)));
            AnnoMode.Toast(r == Rank.None ? name + " was removed from your town" : name + " is now " + RankName((int)r));
        }

        /// <summary>
        /// First known peer whose owner is this player, or null.
        /// </summary>
        static Peers.Info PeerOfPlayer(long player) =>
            Peers.All.Values.FirstOrDefault(i => i != null && i.Player == player);

        // === Requests to another town =============================================

        /// <summary>Can the town be asked? Returns an error text or null.</summary>
        static string Ask(long colony, Right need, out Peers.Info i) {
            i = Peers.Of(colony);
            if (i == null) return "Unknown town";
            if (!i.Online) return i.Name + " is resting – the owner has to be online";
            Rank have = MyRankIn(colony);
            if (have == Rank.None) return "You are not a member of " + i.Name;
            // Example: a Citizen asking to Take gets "Needs the rank Co-owner (you are Citizen)".
            if (!May(have, need)) return "Needs the rank " + RankName((int)Needs(need)) + " (you are " + RankName((int)have) + ")";
            return null;
        }

        // === Incoming invitations ========================================================

        /// <summary>Accept an incoming invitation.</summary>
        public static string Accept(Invite inv) {
            // The invite leaves the list and its note is removed before the online and time
            // checks, so a failed accept can't be retried.
            if (inv == null || !Incoming.Contains(inv)) return "This invitation is gone";
            Incoming.Remove(inv);
            AnnoMode.DropNote(inv.Note);
            Peers.Info i = Peers.Of(inv.Colony);
            if (i == null || !i.Online) return "The owner has to be online";
            // Compared with the local Until, which OnReply set five seconds short of the inviting
            // side's deadline.
            if (Diplo.Now > inv.Until) return "Too late – the invitation ran out";
            // Membership starts only when the owner answers this "join" with "rank".
            Send(i, "join", id: inv.Id);
            return null;
        }

        public static void Decline(Invite inv) {
            // Decline works offline too; the owner is told only if online, otherwise its outgoing
            // entry simply expires.
            if (inv == null) return;
            Incoming.Remove(inv);
            AnnoMode.DropNote(inv.Note);
            Peers.Info i = Peers.Of(inv.Colony);
            if (i != null && i.Online) Send(i, "decline", id: inv.Id);
        }

        /// <summary>Leave a town.</summary>
        public static string Leave(long colony) {
            Peers.Info i = Peers.Of(colony);
            // Leaving needs the owner online, because the owner's saved list is where membership
            // is stored.
            if (i == null || !i.Online) return "The owner has to be online";
            if (MyRankIn(colony) == Rank.None) return "You are not a member";
            Send(i, "leave");
            // Drops the local rank and cached views without waiting for an answer.
            ForgetMine(i);
            return null;
        }

        static void ForgetMine(Peers.Info i) {
            // Removes only this player's entry from the other town's table, plus the cached
            // storage and research of that town.
            if (i.Members != null) i.Members.Remove(Col.PlayerId());
            Stocks.Remove(i.Colony); TechsOf.Remove(i.Colony);
        }

        // === Managing members =====================================================

        /// <summary>Change a member's rank in another town; the owner applies it.</summary>
        public static string ManageIn(long colony, long player, Rank r) {
            // The pattern match turns a non-null error from Ask into an early return; the check
            // also needs Right.Manage, that is Co-owner.
            if (Ask(colony, Right.Manage, out var i) is string err) return err;
            // Ranks come from the last hello table; a player not in it counts as 0, None.
            int hrank = i.Members != null && i.Members.TryGetValue(player, out int rr) ? rr : 0;
            Rank have = (Rank)hrank;
            if (player == i.Player) return "That's the owner";
            // Only a local check; the owner repeats it on its own data when the "setrank" arrives.
            if (!MaySetRank(MyRankIn(colony), have, r)) return "You can't give that rank";
            // Target player id rides in l; a None target with a real rank makes the owner send an
            // invitation instead.
            Send(i, "setrank", n: (int)r, a: "", l: player);
            return null;
        }

        // === Actions =================================================================

        /// <summary>Ask for the town's storage.</summary>
        public static string RequestStock(long colony) {
            // See needs Guest; the answer "store!" fills Stocks.
            if (Ask(colony, Right.See, out var i) is string err) return err;
            Send(i, "store?");
            return null;
        }

        /// <summary>Ask for a building's info.</summary>
        public static string RequestInfo(long colony, ZDOID building) {
            if (Ask(colony, Right.See, out var i) is string err) return err;
            // Answer "binfo!" fills Infos for this building id.
            Send(i, "binfo?", ids: new[] { building });
            return null;
        }

        public static string RequestTechs(long colony) {
            if (Ask(colony, Right.See, out var i) is string err) return err;
            // Answer "techs!" fills TechsOf.
            Send(i, "techs?");
            return null;
        }

        /// <summary>Goods from the inventory into the town's storage. They leave the inventory right away and
        ///     come back on timeout or when they don't fit.</summary>
        public static string Deposit(long colony, string item, int n) {
            if (Ask(colony, Right.Deposit, out var i) is string err) return err;
            // Clamped to 0..MaxTransfer and then to what the inventory holds; example: asking 800
            // with 300 in hand sends 300.
            n = Mathf.Clamp(n, 0, MaxTransfer);
            int have = InInventory(item);
            if (n <= 0 || have <= 0) return "You have no " + Defs.Nice(item);
            n = Mathf.Min(n, have);
            // Goods leave the inventory before sending, so they exist only in this Transfer until
            // the owner answers or Tick gives them back.
            if (!TakeFromPlayer(item, n)) return "Couldn't take the goods from your inventory";
            var t = new Transfer { Id = NewId(), Colony = colony, Player = i.Player, Item = item, N = n,
                                   Until = Diplo.Now + ReplySecs };
            deposits.Add(t);
            Send(i, "deposit", id: t.Id, a: item, n: n);
            Features.Use("mp.member_deposit");
            return null;
        }

        /// <summary>Goods from the town's storage into the inventory.</summary>
        public static string Take(long colony, string item, int n) {
            if (Ask(colony, Right.Take, out var i) is string err) return err;
            // The amount is only clamped here; the owner caps it at what its storage holds.
            n = Mathf.Clamp(n, 0, MaxTransfer);
            if (n <= 0) return "Pick an amount";
            // The fresh id lets the owner drop repeats and pairs its "give" and the later "got".
            Send(i, "take", id: NewId(), a: item, n: n);
            return null;
        }

        /// <summary>Mark objects for clearing.</summary>
        public static string Clear(long colony, List<GameObject> things) {
            if (Ask(colony, Right.Clear, out var i) is string err) return err;
            var ids = new List<ZDOID>();
            foreach (var t in things) {
                if (t == null) continue;
                // Marks locally as well with the owner's player id; the owner adds the same
                // objects to its pending list from the ids.
                ClearOrders.Mark(t, false, true, i.Player);
                var nv = t.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) ids.Add(nv.GetZDO().m_uid);
            }
            if (ids.Count == 0) return "Nothing to clear";
            // Sends ids in packages of 100; example: 250 ids go out as 100, 100 and 50.
            for (int k = 0; k < ids.Count; k += 100)
                Send(i, "clear", ids: ids.Skip(k).Take(100).ToArray());
            return null;
        }

        /// <summary>Set a building's recipe.</summary>
        public static string SetRecipe(long colony, ZDOID building, int choice) {
            if (Ask(colony, Right.Production, out var i) is string err) return err;
            // The owner clamps the choice to 0 through the building's recipe count.
            Send(i, "recipe", n: choice, ids: new[] { building });
            return null;
        }

        /// <summary>Demolish building (50% of construction materials in colony storage).</summary>
        public static string Demolish(long colony, ZDOID building) {
            if (Ask(colony, Right.Demolish, out var i) is string err) return err;
            // The owner can only demolish a building it has loaded.
            Send(i, "demolish", ids: new[] { building });
            return null;
        }

        /// <summary>Send a squad home or to a position.</summary>
        public static string Order(long colony, int bid, Vector3 to, bool home) {
            if (Ask(colony, Right.Orders, out var i) is string err) return err;
            // The squad's building id rides in l and the target point in pos; pos is ignored for
            // "home".
            Send(i, "order", a: home ? "home" : "move", l: bid, pos: to);
            Features.Use("mp.member_orders");
            return null;
        }

        public static string Research(long colony, string tech) {
            // The tech id travels as a string; the owner looks it up and answers with "ok" and a
            // fresh "techs!".
            if (Ask(colony, Right.Research, out var i) is string err) return err;
            Send(i, "research", a: tech);
            return null;
        }

        // === Own inventory ============================================

        /// <summary>Number of a good in one's inventory</summary>
        public static int InInventory(string item) {
            // Economy.SharedName maps the good to the inventory item name; 0 without a local
            // player or a known name.
            var p = Player.m_localPlayer; string pf = Economy.SharedName(item);
            return p != null && pf != null ? p.GetInventory().CountItems(pf) : 0;
        }

        /// <summary>Goods in one's own inventory, most first.</summary>
        public static List<KeyValuePair<string, int>> InventoryGoods() {
            var p = Player.m_localPlayer;
            if (p == null) return new List<KeyValuePair<string, int>>();
            // Only items ItemRules treats as goods count; stacks are summed per prefab and items
            // with no prefab are dropped.
            return p.GetInventory().GetAllItems()
                .Where(ItemRules.IsGoods)
                .GroupBy(ItemRules.PrefabOf).Where(g => g.Key != null)
                .Select(g => new KeyValuePair<string, int>(g.Key, g.Sum(x => x.m_stack)))
                .OrderByDescending(kv => kv.Value).ToList();
        }

        static bool TakeFromPlayer(string item, int n) {
            var p = Player.m_localPlayer; string pf = Economy.SharedName(item);
            // Removes nothing unless the full amount is present.
            if (p == null || pf == null || p.GetInventory().CountItems(pf) < n) return false;
            p.GetInventory().RemoveItem(pf, n);
            return true;
        }

        static void GiveToPlayer(string item, int n) {
            var p = Player.m_localPlayer;
            // Gives nothing when the prefab can't be found or n is 0 or less.
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (p == null || drop == null || n <= 0) return;
            var inv = p.GetInventory();
            // Splits into stacks no larger than the item's max stack; example: 120 with a max of
            // 50 goes in as 50, 50 and 20.
            int stackMax = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            while (n > 0) {
                int take = Mathf.Min(n, stackMax);
                var data = drop.m_itemData.Clone();
                data.m_dropPrefab = prefab; data.m_stack = take;
                bool added = false;
                try { added = inv.AddItem(data); } catch (Exception e) { Plugin.Quiet(e, "Town.GiveToPlayer"); }
                // A stack that doesn't fit, or fails, is dropped into the world in front of the
                // player so it is not lost.
                if (!added) {
                    try { ItemDrop.DropItem(data, take,
                        p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity); }
                    catch (Exception e) { Plugin.Warn("[Town] Ware fallen lassen: " + e.Message); }
                }
                n -= take;
            }
        }

        // === Timeouts ========================================================

        public static void Tick() {
            // Diplo.Now is the same clock used for every Until value.
            double now = Diplo.Now;
            outgoing.RemoveAll(o => now > o.Until);                 // expired
            // Notes of expired incoming invites are dropped before the invites are removed.
            foreach (var x in Incoming.Where(x => now > x.Until).ToList()) AnnoMode.DropNote(x.Note);
            Incoming.RemoveAll(x => now > x.Until);
            // Walks backwards so RemoveAt doesn't skip the following entry.
            for (int k = deposits.Count - 1; k >= 0; k--)           // Deposit too late: goods back to hand
                if (now > deposits[k].Until) { var t = deposits[k]; deposits.RemoveAt(k);
                    GiveToPlayer(t.Item, t.N); AnnoMode.Toast("No answer from the owner – your " + Defs.Nice(t.Item) + " came back"); }
            // Owner side: a "take" not confirmed with "got" within ReplySecs puts its goods back
            // into storage.
            for (int k = escrow.Count - 1; k >= 0; k--)             // taken goods not confirmed: back to storage
                if (now > escrow[k].Until) {
                    var t = escrow[k]; escrow.RemoveAt(k);
                    Economy.AddAll(t.Item, t.N);
                    Peers.Info i = PeerOfPlayer(t.Player);          // tell the taker if online
                    // The "back" only informs; the taker's copy was given on "give", so this case
                    // follows a lost or late confirmation.
                    if (i != null && i.Online) Send(i, "back", id: t.Id, a: t.Item, n: t.N);
                }
        }

        // === Package transport ==========================================================

        static void Send(Peers.Info i, string kind, int id = 0, string a = "", int n = 0,
                         long l = 0, string data = "", Vector3 pos = default, ZDOID[] ids = null) {
            // Nothing is sent without a target or without the routed RPC system.
            if (i == null || ZRoutedRpc.instance == null) return;
            try {
                var p = new ZPackage();
                // Field order here must match the read order in OnRpc exactly; every field is
                // always written, defaults included.
                p.Write(Version);            // Version
                p.Write(kind);
                // Sender town and player id let the receiver check the sender against its peer
                // table.
                p.Write(Col.Me);             // sending town
                p.Write(Col.PlayerId());
                p.Write(id); p.Write(a ?? ""); p.Write(n); p.Write(l); p.Write(data ?? "");
                p.Write(pos);
                // The id count goes first so the reader knows how many ZDOIDs follow.
                int c = ids == null ? 0 : ids.Length; p.Write(c);
                for (int k = 0; k < c; k++) p.Write(ids[k]);
                ZRoutedRpc.instance.InvokeRoutedRPC(i.Peer, Rpc, p);
            } catch (Exception e) { Plugin.Warn("[Town] senden: " + e.Message); }
        }

        /// <summary>Receives all town packages.</summary>
        public static void OnRpc(long sender, ZPackage p) {
            try {
                // Older and equal versions are read with the current layout.
                if (p.ReadInt() > Version) return;    // newer version: ignore
                string kind = p.ReadString();
                long col = p.ReadLong();
                long who = p.ReadLong();
                int id = p.ReadInt(); string a = p.ReadString(); int n = p.ReadInt();
                long l = p.ReadLong(); string data = p.ReadString();
                Vector3 pos = p.ReadVector3();
                int c = p.ReadInt();
                var ids = new List<ZDOID>();
                // Reads at most 200 ids; Clear sends at most 100 per package.
                for (int k = 0; k < c && k < 200; k++) ids.Add(p.ReadZDOID());

                var i = Peers.Of(col);
                // Sender identity: the connection and the stated town must match –
                // This way, no player can speak on behalf of another town.
                if (i == null || i.Peer != sender || i.Player != who) {
                    Plugin.Log("[Town] " + kind + " von unbekannter Sitzung " + sender + " verworfen");
                    return;
                }
                // Runs for every package from a verified sender, answers included.
                if (!RateOk(who)) { Plugin.Log("[Town] zu viele Anfragen von " + i.Owner); return; }
                // Only requests with a non-zero id are checked for repeats; requests sent with id
                // 0 are never deduplicated.
                if (id != 0 && IsRequest(kind) && !FirstTime(who, kind, id)) return;   // repeated request

                Plugin.Log("[Town] " + kind + " von " + i.Owner);
                if (IsRequest(kind)) OnRequest(i, kind, id, a, n, l, pos, ids);
                else OnReply(i, kind, id, a, n, l, data, ids);
            } catch (Exception e) { Plugin.Warn("[Town] lesen: " + e.Message); }
        }

        /// <summary>
        /// The kind alone decides the direction: listed kinds are requests to the owner, all others
        /// are answers.
        /// </summary>
        static bool IsRequest(string kind) => requests.Contains(kind);

        /// <summary>Sliding limit for requests per member (whole second).</summary>
        static bool RateOk(long player) {
            // Keeps the receive times of the last second in a queue per player.
            if (!rate.TryGetValue(player, out var q)) rate[player] = q = new Queue<float>();
            float now = Time.unscaledTime;
            while (q.Count > 0 && now - q.Peek() > 1f) q.Dequeue();
            // Refused packages are not counted, so a flood doesn't extend its own block.
            if (q.Count >= MaxRequestsPerSecond) return false;
            q.Enqueue(now);
            return true;
        }

        /// <summary>Remembers request ids so that repeats are dropped. The set is cleared once it grows large.</summary>
        static bool FirstTime(long player, string kind, int id) {
            if (!doneIds.TryGetValue(player, out var set)) doneIds[player] = set = new HashSet<string>();
            // Key is kind plus id, so the same id in different kinds counts separately.
            if (!set.Add(kind + ":" + id)) return false;
            // After the clear, earlier ids are forgotten and would be accepted again.
            if (set.Count > 256) set.Clear();
            return true;
        }

        // === Requests to my town (owner) ====================================================

        static void OnRequest(Peers.Info i, string kind, int id, string a, int n, long l,
                              Vector3 pos, List<ZDOID> ids) {
            // Ranks come from the owner's own saved list, not from anything the sender stated.
            long who = i.Player; Rank r = RankOf(who);
            switch (kind) {
                // --- Membership -------------------------------------------------
                case "join":
                    // The invite must carry the id sent and belong to this player; a late or
                    // unknown join gets "fail".
                    var inv = outgoing.FirstOrDefault(o => o.Id == id && o.Player == who);
                    if (inv == null || Diplo.Now > inv.Until) {
                        Send(i, "fail", a: "The invitation ran out"); return; }
                    outgoing.Remove(inv);
                    // The outgoing invite is already removed, so a full town means a new
                    // invitation is needed.
                    if (Members.Count >= MaxMembers) { Send(i, "fail", a: "The town is full"); return; }
                    SetMember(who, i.Owner, inv.Rank);
                    Send(i, "rank", n: (int)inv.Rank);
                    AnnoWorld.Note(i.Owner + " joined the town as " + RankName((int)inv.Rank));
                    AnnoMode.Notify(i.Owner + " joined your town as " + RankName((int)inv.Rank));
                    break;
                case "decline":
                    outgoing.RemoveAll(o => o.Id == id && o.Player == who);
                    AnnoMode.Toast(i.Owner + " declined your invitation");
                    break;
                case "leave":
                    // Non-members leaving change nothing.
                    if (r == Rank.None) break;
                    SetMember(who, null, Rank.None);
                    AnnoWorld.Note(i.Owner + " left the town");
                    AnnoMode.Toast(i.Owner + " left your town");
                    break;
                case "got":                                  // taker confirms receipt
                    Confirm(i, id);
                    break;
                default:
                    // The owner's own client can't send requests into its own town this way.
                    if (r == Rank.None || r == Rank.Owner) break;            // non-members and the owner itself are ignored
                    Right need = NeedFor(kind);
                    if (!May(r, need)) {
                        Send(i, "fail", a: "Needs the rank " + RankName((int)Needs(need))); break; }
                    // Each kind is checked against NeedFor before reaching these cases.
                    switch (kind) {
                        case "setrank":
                            var target = l;
                            Rank hrank = RankOf(target);
                            // The new rank is clamped to None through Co-owner, so Owner can never
                            // be asked for.
                            Rank nrank = (Rank)Mathf.Clamp(n, 0, (int)Rank.CoOwner);   // never owner
                            if (target == Col.PlayerId()) { Send(i, "fail", a: "The owner can't be changed"); break; }
                            if (!MaySetRank(r, hrank, nrank)) { Send(i, "fail", a: "You can't give that rank"); break; }
                            // A non-member target leads to an invitation from the owner rather
                            // than a direct rank.
                            if (hrank == Rank.None) {
                                var person = PeerOfPlayer(target);
                                if (nrank == Rank.None) break;                // already out
                                if (person == null || !person.Online) { Send(i, "fail", a: "The player has to be online"); break; }
                                if (Diplo.AtWar(Col.Me, person.Colony) || Diplo.WarComing(Col.Me, person.Colony)) { Send(i, "fail", a: "Make peace first"); break; }
                                if (Members.Count >= MaxMembers) { Send(i, "fail", a: "The town is full"); break; }
                                SendInvite(person, nrank);
                                Send(i, "ok", a: "Invitation sent to " + person.Owner);
                                break;
                            }
                            // The acting member's name is recorded with the change.
                            ApplyRank(target, nrank, i.Owner);
                            Send(i, "ok", a: "Done");
                            break;

                        case "store?":
                            var sb = new StringBuilder();
                            // Sends "K=V;" pairs of storage entries with a positive amount; the
                            // reader splits them back apart.
                            foreach (var kv in AnnoWorld.Data.Store)
                                if (kv != null && kv.V > 0) sb.Append(kv.K).Append('=').Append(kv.V).Append(';');
                            // The storage cap is sent in n, taken from the owner's cap for "Wood".
                            Send(i, "store!", n: Economy.Cap("Wood"), data: sb.ToString());
                            Features.Use("mp.member_info");
                            break;

                        case "binfo?": {
                            if (ids.Count == 0) break;
                            var e = Ledger.Buildings.FirstOrDefault(x => x.Uid == ids[0]);
                            // n = -1 tells the reader that the building is gone.
                            if (e == null) { Send(i, "binfo!", a: "", n: -1, ids: new[] { ids[0] }); break; }
                            Colony.Statuses.TryGetValue(e.Uid, out var st);
                            var obj = e.Live;
                            // A live object's status overrides the stored one.
                            if (obj != null && !string.IsNullOrEmpty(obj.Status)) st = obj.Status;
                            // Houses show residents, capacity and tier; other buildings show their
                            // level and, when they have a job, whether a worker is present.
                            string detail = e.Def.IsHouse
                                ? e.Residents + " / " + e.Def.Capacity + " " + Defs.TierNames[e.Def.HouseTier]
                                : "Level " + Levels.Of(e.Z) + (e.Def.Job != Job.None
                                    ? "  ·  " + (e.HasWorker ? "worker on duty" : "no worker") : "");
                            var recipes = e.Def.Recipes == null ? ""
                                : string.Join("|", e.Def.Recipes.Select(rc => rc.Name).ToArray());
                            // data holds three lines: status, detail and recipe names joined by
                            // "|"; n is the current recipe choice.
                            Send(i, "binfo!", a: e.Def.Name, n: Recipes.Choice(e.Z, e.Def),
                                 data: st + "\n" + detail + "\n" + recipes, ids: new[] { e.Uid });
                            break;
                        }

                        case "techs?":
                            Send(i, "techs!", n: Mathf.FloorToInt(Tech.Knowledge),
                                 data: string.Join(",", AnnoWorld.Data.Techs.ToArray()));
                            break;

                        case "deposit": {
                            // Both sides treat the result of Economy.Add as the part that didn't
                            // fit: the owner notes add minus that as stored, the member gets it
                            // back.
                            int add = Mathf.Clamp(n, 0, MaxTransfer);
                            int got = Economy.Add(a, add);
                            Send(i, "deposit!", id: id, a: a, n: got);
                            if (add - got > 0)
                                AnnoWorld.Note(i.Owner + " put " + (add - got) + " " + Defs.Nice(a) + " into storage");
                            break;
                        }

                        case "take": {
                            int want = Mathf.Clamp(n, 0, MaxTransfer);
                            // Caps at the storage amount; example: asking 300 with 120 stored
                            // gives 120.
                            int have = Mathf.Min(want, Economy.Count(a));
                            if (have <= 0) { Send(i, "fail", a: "No " + Defs.Nice(a) + " in storage"); break; }
                            // Goods leave storage now and wait in escrow until the taker answers
                            // with "got" or Tick puts them back.
                            Economy.Spend(a, have);
                            // Keeps the taker's request id so Confirm can pair the later "got".
                            escrow.Add(new Transfer { Id = id, Colony = Col.Me, Player = who, Item = a, N = have,
                                                      Until = Diplo.Now + ReplySecs });
                            Send(i, "give", id: id, a: a, n: have);
                            break; }

                        case "clear": {
                            foreach (var objId in ids) {
                                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(objId) : null;
                                ZNetView nv = z != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                                // Only objects loaded on the owner's client and not already marked
                                // join the pending list; others are skipped.
                                if (nv != null && !ClearOrders.Contains(nv.gameObject)) ClearOrders.Pending.Add(nv.gameObject);
                            }
                            if (ids.Count > 0) AnnoMode.Toast(i.Owner + " marked " + ids.Count + " objects for your settlers to clear");
                            break;
                        }

                        case "recipe": {
                            var e = ids.Count > 0 ? Ledger.Buildings.FirstOrDefault(x => x.Uid == ids[0]) : null;
                            if (e == null || e.Def.Recipes == null) { Send(i, "fail", a: "That building has no recipes"); break; }
                            // Clamped to 0 through the recipe count, both ends included.
                            int choice = Mathf.Clamp(n, 0, e.Def.Recipes.Count);
                            Recipes.SetChoice(e.Uid, e.Z, choice);
                            // The reply reads the choice back from Recipes rather than repeating
                            // the asked value.
                            Send(i, "ok", a: e.Def.Name + " makes: " + Recipes.ChoiceName(e.Def, Recipes.Choice(e.Z, e.Def)));
                            AnnoWorld.Note(i.Owner + " set " + e.Def.Name + " to " + Recipes.ChoiceName(e.Def, choice));
                            break;
                        }

                        case "demolish": {
                            var e = ids.Count > 0 ? Ledger.Buildings.FirstOrDefault(x => x.Uid == ids[0]) : null;
                            // The building needs a loaded instance on the owner's client,
                            // otherwise demolishing fails with a message.
                            var nv = e != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(e.Z) : null;
                            if (e == null) { Send(i, "fail", a: "That building is gone"); break; }
                            if (nv == null) { Send(i, "fail", a: "The owner has to be near that building to demolish it"); break; }
                            string nice = e.Def.Name;
                            // Per the summary of Demolish, half the cost goes to storage; the
                            // reply text states the same.
                            HouseGen.Demolish(nv.gameObject, true, false);
                            AnnoWorld.Note(i.Owner + " demolished " + nice);
                            AnnoMode.Toast(i.Owner + " demolished your " + nice);
                            Send(i, "ok", a: nice + " demolished – half the cost went to the storage");
                            break;
                        }

                        case "order": {
                            int bid = (int)l;
                            bool home = a == "home";
                            // Only loaded melee soldiers not on expedition get the direct order.
                            var members = Military.Squad(bid).Where(s => !s.Archer && !s.OnExpedition).ToList();
                            var hb = AnnoBuilding.All.FirstOrDefault(b => b != null && b.Valid && b.Bid == bid);
                            var e = Ledger.Buildings.FirstOrDefault(x => x.Bid == bid);
                            if (e == null) { Send(i, "fail", a: "That squad has no barracks"); break; }
                            // Home goes to the barracks' rally point when loaded, otherwise to the
                            // stored building position; "move" uses the sent point.
                            var dest = home ? (hb != null ? Military.Rally(hb) : e.Pos) : pos;
                            if (members.Count > 0) Military.Order(members, dest);
                            // Soldiers not loaded get the order stored on their data and follow it
                            // once they load.
                            int sent = OrderUnloaded(bid, dest);
                            // "fail" only when neither loaded nor stored soldiers received the
                            // order.
                            Send(i, members.Count + sent > 0 ? "ok" : "fail",
                                 a: members.Count + sent > 0
                                     ? (home ? "The squad marches home" : "The squad marches")
                                       + (sent > 0 && members.Count == 0 ? " (it moves once the owner is near it)" : "")
                                     : "That squad has no soldiers");
                            break; }

                        case "research": {
                            var t = Tech.Get(a);
                            // Tech.Research returns an error text or null, the same convention as
                            // this class.
                            string err = t == null ? "Unknown research" : Tech.Research(t);
                            if (err != null) { Send(i, "fail", a: err); break; }
                            AnnoMode.Toast(i.Owner + " researched " + t.Name);
                            Send(i, "ok", a: t.Name + " researched");
                            // A fresh "techs!" follows so the member's cached research view is
                            // updated without asking.
                            Send(i, "techs!", n: Mathf.FloorToInt(Tech.Knowledge),
                                 data: string.Join(",", AnnoWorld.Data.Techs.ToArray()));
                            break;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Right each request kind needs; membership kinds never reach this.
        /// </summary>
        static Right NeedFor(string kind) {
            switch (kind) {
                case "setrank": return Right.Manage;
                case "deposit": return Right.Deposit;
                case "take": return Right.Take;
                case "clear": return Right.Clear;
                case "recipe": return Right.Production;
                case "demolish": return Right.Demolish;
                case "order": return Right.Orders;
                case "research": return Right.Research;
                default: return Right.See;           // store?, binfo?, techs?
            }
        }

        /// <summary>
        /// Kinds the owner receives; "got" is here too because the taker sends it to the owner.
        /// </summary>
        static readonly HashSet<string> requests = new HashSet<string>
            { "join", "decline", "leave", "setrank",
              "store?", "binfo?", "techs?", "deposit", "take", "got",
              "clear", "recipe", "demolish", "order", "research" };

        /// <summary>The taker confirmed that the goods arrived.</summary>
        static void Confirm(Peers.Info i, int id) {
            // Must match both the id and the taker, so one member can't confirm another's take.
            var t = escrow.FirstOrDefault(x => x.Id == id && x.Player == i.Player);
            // A late "got" after Tick already put the goods back does nothing.
            if (t == null) return;                            // already handled
            escrow.Remove(t);
            AnnoWorld.Note(i.Owner + " took " + t.N + " " + Defs.Nice(t.Item) + " from storage");
            AnnoMode.Toast(i.Owner + " took " + t.N + " " + Defs.Nice(t.Item) + " from your storage");
            Features.Use("mp.member_take");
        }

        /// <summary>Gives the move order to garrison soldiers that are not loaded, so they follow it
        ///     once they are loaded. Returns their number.</summary>
        static int OrderUnloaded(int bid, Vector3 to) {
            if (ZNetScene.instance == null) return 0;
            // The session id is used to take ownership so the ZDO changes below are made as owner.
            long mine = ZDOMan.GetSessionID();
            int n = 0;
            foreach (var z in Roster.SoldierZdos) {
                // Only own soldiers of this barracks that are melee, not loaded and not on
                // expedition are counted.
                if (z == null || !z.IsValid() || !Col.Mine(z)) continue;
                if (z.GetInt("anno_hbid", 0) != bid) continue;
                if (z.GetBool("anno_archer", false)) continue;
                // Loaded soldiers were ordered directly by the caller, so this skips them.
                if (ZNetScene.instance.FindInstance(z) != null) continue;        // loaded ones got the order already
                if (z.GetInt("anno_exp", 0) != 0) continue;                      // on expedition
                z.SetOwner(mine);                                        // take ownership
                z.Set("anno_hasord", true);
                z.Set("anno_ord", to);
                z.Set("anno_patrol", false);
                n++;
            }
            return n;
        }

        static void OnReply(Peers.Info i, string kind, int id, string a, int n, long l,
                            string data, List<ZDOID> ids) {
            long col = i.Colony;
            switch (kind) {
                // Invites from towns at war are dropped silently.
                case "invite":                                    // Colony invites me
                    if (Diplo.AtWar(Col.Me, col)) break;          // Enemy cities are not relevant
                    // A new invite from the same town replaces the old one and its id.
                    Incoming.RemoveAll(x => x.Colony == col);     // only one open invitation per colony
                    var inv = new Invite { Id = id, Colony = col, Player = i.Player,
                                           Rank = (Rank)Mathf.Clamp(n, 1, (int)Rank.CoOwner),
                                           Until = Diplo.Now + InviteSecs - 5 };
                    inv.Note = i.Owner + " invites you into " + i.Name + " as " + RankName((int)inv.Rank);
                    Incoming.Add(inv);
                    // The notification's "Accept" runs Accept and shows its error text, or a
                    // welcome when it returns null.
                    AnnoMode.Notify(inv.Note, "Accept", () =>     // stays until answered
                        AnnoMode.Toast(Accept(inv) ?? "Accepted – welcome to " + i.Name));
                    break;
                case "rank":                                      // Notification: new rank (0 = removed)
                    if (i.Members == null) i.Members = new Dictionary<long, int>();
                    // A rank of 0 or less means removed: the local rank and cached views are
                    // dropped.
                    if (n <= 0) {
                        ForgetMine(i);
                        AnnoMode.Notify("You are no longer a member of " + i.Name);
                    } else {
                        // Updates the local copy of the other town's table so MyRankIn sees the
                        // new rank right away.
                        i.Members[Col.PlayerId()] = n;
                        AnnoMode.Notify("You are now " + RankName(n) + " in " + i.Name + " – "
                            + RankRights[Mathf.Clamp(n, 0, RankRights.Length - 1)], "Open",
                            () => AnnoMode.OpenTown(col));
                    }
                    break;
                case "store!":
                    var st = new Stock { Cap = n, T = Time.time };
                    foreach (var pair in (data ?? "").Split(';')) {
                        // LastIndexOf('=') splits each pair at its last "="; pieces with no "=",
                        // an empty name or a non-number amount, such as the empty piece after the
                        // last ";", are skipped.
                        int sep = pair.LastIndexOf('=');
                        if (sep > 0 && int.TryParse(pair.Substring(sep + 1), out int v)) st.Goods[pair.Substring(0, sep)] = v;
                    }
                    Stocks[col] = st;
                    break;
                case "binfo!":
                    if (ids.Count == 0) break;
                    // n below 0 marks the building as gone; Choice is then 0.
                    var bi = new BInfo { T = Time.time, Gone = n < 0, Name = a ?? "", Choice = Mathf.Max(0, n) };
                    var parts = (data ?? "").Split('\n');
                    // Fields missing from the three-line data keep their empty defaults.
                    if (parts.Length > 0) bi.Status = parts[0];
                    if (parts.Length > 1) bi.Detail = parts[1];
                    if (parts.Length > 2 && parts[2].Length > 0) bi.Recipes = parts[2].Split('|').ToList();
                    Infos[ids[0]] = bi;
                    break;
                case "techs!":
                    TechsOf[col] = new Techs { Knowledge = n, T = Time.time,
                        Done = new HashSet<string>((data ?? "").Split(',').Where(x => x.Length > 0)) };
                    break;
                case "deposit!":
                    // A late answer after Tick already gave the goods back is ignored.
                    var dep = deposits.FirstOrDefault(x => x.Id == id);
                    if (dep == null) break;                        // already handled
                    deposits.Remove(dep);
                    // n is the part that didn't fit; at most the sent amount comes back; example:
                    // sent 100, n = 30 gives back 30 and reports 70 put in.
                    if (n > 0) GiveToPlayer(dep.Item, Mathf.Min(n, dep.N));
                    AnnoMode.Toast((dep.N - Mathf.Min(n, dep.N)) + " " + Defs.Nice(dep.Item) + " put into " + i.Name
                        + (n > 0 ? " (" + n + " didn't fit and came back)" : ""));
                    // The storage changed, so the cached snapshot is dropped.
                    Stocks.Remove(col);
                    break;
                case "give":
                    // Clamped to 0..MaxTransfer before giving; then "got" tells the owner to
                    // release the escrow.
                    GiveToPlayer(a, Mathf.Clamp(n, 0, MaxTransfer));
                    Send(i, "got", id: id);
                    AnnoMode.Toast("You took " + n + " " + Defs.Nice(a) + " from " + i.Name);
                    Stocks.Remove(col);
                    break;
                case "back":
                    // The owner has put the goods back into its storage.
                    AnnoMode.Toast("Taking " + Defs.Nice(a) + " from " + i.Name + " timed out");
                    break;
                case "ok":
                    if (!string.IsNullOrEmpty(a)) AnnoMode.Toast(a);
                    break;
                case "fail":
                    // Errors are prefixed with the town's name.
                    if (!string.IsNullOrEmpty(a)) AnnoMode.Toast(i.Name + ": " + a);
                    break;
            }
        }
    }
}
