using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno {

  // Diplomacy between colonies of different players: wars, peace, alliances, gifts,
  // direct trades (the taker's goods are taken on accept, the offerer's are delivered
  // afterwards, and whatever doesn't go through comes back), and armies marching to the
  // other town or back home.
  // A declared war starts after 60 seconds of preparation.
  public static class Diplo {

    public const float MinGap = 60f;      // minimum distance between own buildings and another colony
    public const float WarDelay = 60f;    // between "war declared" and "war"
    public const float OfferSecs = 90f;   // an offer stays open that long
    const double AcceptSecs = 20.0;       // once accepted, the delivery has to arrive within this time
    public const string Rpc = "AnnoDiplo";

    public enum Stance { None = 0, Ally = 1, War = 2 }

    // --- own stances toward the other colonies -------------------------

    // The set lives on the loaded save (relations) and is rebuilt whenever another save is loaded.
    static WorldSave loadedFor; static readonly Dictionary<long, Rel> mineD = new Dictionary<long, Rel>();
    static Dictionary<long, Rel> mine {
      get {
        var w = AnnoWorld.Loaded ? AnnoWorld.Data : null;
        // The dictionary is a cache of the loaded save's Relations. Reference comparison rebuilds
        // it whenever a different save object is loaded or none is loaded. Entries with a stance
        // of 0 or less, or with keys that aren't numbers, are dropped.
        if (!ReferenceEquals(w, loadedFor)) {
          loadedFor = w; mineD.Clear();
          if (w != null && w.Relations != null)
            foreach (var r in w.Relations) {
              long c; if (r == null || !long.TryParse(r.K, out c) || r.V <= 0) continue;
              // WarAt isn't stored in the save, so it is 0 after a rebuild and a reloaded war
              // counts as already started.
              mineD[c] = new Rel { S = (Stance)r.V };
            }
        }
        return mineD;
      }
    }
    static void SetMine(long c, Rel r) {
      var m = mine;
      if (r == null) m.Remove(c); else m[c] = r;
      var w = AnnoWorld.Loaded ? AnnoWorld.Data : null;
      if (w == null) return;
      if (w.Relations == null) w.Relations = new List<KV>();
      // The save list is rewritten in full from the cache on every change, so it always matches
      // the cache; WarAt isn't saved.
      w.Relations.Clear();
      foreach (var kv in m) w.Relations.Add(new KV(kv.Key.ToString(), (int)kv.Value.S));
    }
    public class Rel { public Stance S; public double WarAt; } // WarAt: when a declared war starts

    public static readonly List<Offer> Incoming = new List<Offer>(); // for you
    public static readonly List<Offer> Outgoing = new List<Offer>(); // by you

    public class Offer {
      public int Id;
      public long From, To;
      public string Give = "", Want = "";   // what is offered / what is wanted
      public int GiveN, WantN;
      public double Until;                   // answer by then, or the offer falls away
      public string Note;                    // HUD card, cleared when the offer is gone
    }

    class Pending {                          // an accepted trade waiting for its delivery or confirmation
      public Offer O;
      public double Until;                   // deadline for the other side
    }
    static readonly List<Pending> accepting = new List<Pending>(), settled = new List<Pending>();
    static readonly HashSet<string> told = new HashSet<string>();
    static readonly Dictionary<long, bool> wasWar = new Dictionary<long, bool>();

    /// <summary>Whether this player allows war between players (setting).</summary>
    public static bool PvpOn { get { return Plugin.PlayerWar == null || Plugin.PlayerWar.Value; } }

    public static double Now { get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; } }

    public static void Reset() {
      mineD.Clear(); loadedFor = null;
      Incoming.Clear(); Outgoing.Clear(); told.Clear(); accepting.Clear(); settled.Clear();
    }

    /// <summary>One-sided calling off (switching sessions): goods tied to pending trades come back,
    /// whatever was already delivered is accepted where it is.</summary>
    public static void CallOff() {
      // Goods the taker paid for an accepted trade that hasn't arrived are refunded, and the
      // offerer is told to take its goods back.
      foreach (var p in accepting) Withdraw(p);
      accepting.Clear();
      // Trades already delivered are settled as they stand.
      foreach (var s in settled) Settle(s);
      settled.Clear();
    }
    static void Withdraw(Pending p) {
      Send(Peers.Of(p.O.From), "withdraw", null, 0, null, 0, p.O.Id);
      Refund(p.O.Want, p.O.WantN);
    }
    static void Settle(Pending s) {
      Economy.AddAll(s.O.Want, s.O.WantN);
      AnnoMode.Notify("Trade with " + Peers.NameOf(s.O.To) + ": " + s.O.GiveN + " " + Defs.Nice(s.O.Give) + " for "
                      + s.O.WantN + " " + Defs.Nice(s.O.Want), null, null);
    }

    // --- who shoots whom (from both stances) ----------------------------

    static Rel Get(long from, long to) {
      if (from == Col.Me) return mine.TryGetValue(to, out var m) ? m : null;
      var i = Peers.Of(from);
      return i != null && i.Stances != null && i.Stances.TryGetValue(to, out var r) ? r : null;
    }
    public static Stance StanceOf(long from, long to) {
      var r = Get(from, to);
      return r == null ? Stance.None : r.S;
    }
    public static bool Allied(long a, long b) {
      if (a == b) return false;
      return StanceOf(a, b) == Stance.Ally && StanceOf(b, a) == Stance.Ally;
    }
    static bool Active(Rel r)  { return r != null && r.S == Stance.War && Now >= r.WarAt; }
    static bool Pend(Rel r)    { return r != null && r.S == Stance.War && Now <  r.WarAt; }
    /// <summary>
    /// One side's active war is enough for both sides to be at war; the same colony is never at war
    /// with itself.
    /// </summary>
    public static bool AtWar(long a, long b)       { return a != b && (Active(Get(a, b)) || Active(Get(b, a))); }
    // War one or both sides declared but whose fighting hasn't started yet.
    public static bool WarComing(long a, long b)   { return a != b && !AtWar(a, b) && (Pend(Get(a, b)) || Pend(Get(b, a))); }
    public static float WarIn(long a, long b) {
      double t = double.MaxValue;
      // Takes the earlier of the two pending start times. The result is 0 when neither side has a
      // pending war.
      foreach (var r in new[] { Get(a, b), Get(b, a) }) if (Pend(r)) t = Math.Min(t, r.WarAt);
      return t == double.MaxValue ? 0f : (float)(t - Now);
    }

    /// <summary>Whether the attacker may hurt the target: always within the same colony, otherwise
    /// only at war and when both sides allow war between players.</summary>
    public static bool MayHurt(long attacker, long target) {
      if (attacker == target) return true;
      if (!AtWar(attacker, target)) return false;
      var a = attacker == Col.Me ? null : Peers.Of(attacker);
      var t = target == Col.Me ? null : Peers.Of(target);
      // A remote side only counts as willing when it is online and its hello reported PvP on; your
      // own side uses your setting.
      var pa = attacker == Col.Me ? PvpOn : a != null && a.Online && a.Pvp;
      var pt = target == Col.Me ? PvpOn : t != null && t.Online && t.Pvp;
      return pa && pt;
    }

    // Whether any other colony can be fought right now. Computed once a second.
    static float anyT; static bool any;
    public static bool AnyWar {
      get {
        // Time-throttled to once a second because it walks every known colony.
        if (Time.time < anyT) return any;
        anyT = Time.time + 1f;
        any = false;
        foreach (var i in Peers.All.Values)
          if (i != null && MayHurt(Col.Me, i.Colony)) { any = true; break; }
        return any;
      }
    }
    public static bool Foe(Character c) {
      if (c == null || c.IsDead()) return false;
      var fu = c.GetComponent<ForeignUnit>();
      return fu != null && !fu.Civilian && MayHurt(Col.Me, fu.Colony);
    }
    /// <summary>One pair in words for the settings page.</summary>
    public static string RelText(long c) {
      if (AtWar(Col.Me, c))     return "<color=#ff7a62>At war</color>";
      if (WarComing(Col.Me, c)) return "<color=#ff7a62>War in " + Mathf.CeilToInt(WarIn(Col.Me, c)) + " s</color>";
      if (Allied(Col.Me, c))    return "<color=#9ee377>Allied</color>";
      if (StanceOf(Col.Me, c) == Stance.Ally) return "Alliance offered";
      return "Neutral";
    }

    // --- building near other people's towns ----------------------------

    /// <summary>Position check for own building: name of a non-friendly colony that is closer
    /// than the required gap, or null.</summary>
    public static string TooClose(Vector3 p, float extra) {
      foreach (var b in AnnoBuilding.Others) {
        if (b == null || !b.Valid) continue;
        var c = b.Colony; if (Allied(Col.Me, c) || Town.Friendly(c)) continue;
        var d = new Vector2(b.transform.position.x - p.x, b.transform.position.z - p.z);
        if (d.magnitude < MinGap + extra) return Peers.NameOf(c);
      }
      foreach (var i in Peers.All.Values) {
        // Colonies without buildings don't block. The town's radius is added on top of the gap, so
        // the allowed distance is measured from its edge.
        if (i.Colony == Col.Me || i.Buildings == 0) continue;
        if (Allied(Col.Me, i.Colony) || Town.Friendly(i.Colony)) continue;
        var d = new Vector2(i.X - p.x, i.Z - p.z);
        if (d.magnitude < i.Radius + MinGap + extra) return i.Name;
      }
      return null;
    }

    // --- talking to the other session ------------------------------------

    /// <summary>The hello carries the PvP setting and the own stances, each with the time
    /// a declared war starts.</summary>
    public static void WriteHello(ZPackage p) {
      p.Write(PvpOn);
      p.Write(mine.Count);
      // A stance's war start time is sent in milliseconds and read back by ReadHello.
      foreach (var kv in mine) { p.Write(kv.Key); p.Write((int)kv.Value.S); p.Write((long)(kv.Value.WarAt * 1000)); }
    }
    public static void ReadHello(Peers.Info i, ZPackage p) {
      i.Pvp = p.ReadBool();
      int n = p.ReadInt(); i.Stances = new Dictionary<long, Rel>();
      for (int k = 0; k < n; k++) {
        long c = p.ReadLong(); int s = p.ReadInt(); long t = p.ReadLong();
        i.Stances[c] = new Rel { S = (Stance)s, WarAt = t / 1000.0 };
      }
    }
    public static void AfterHello(Peers.Info i) {
      if (i == null || i.Stances == null || !Allied(Col.Me, i.Colony)) return;
      // an ally is at war with someone you are not at war with: ask whether to join.
      foreach (var kv in i.Stances) {
        long them = kv.Key;
        if (kv.Value.S != Stance.War || them == Col.Me || StanceOf(Col.Me, them) == Stance.War) continue;
        // Only colonies this session already knows are offered; the key in told keeps each
        // ally/enemy pair to one prompt per session.
        if (Peers.Of(them) == null) continue;        // you haven't found them in this world yet
        string key = "join:" + i.Colony + ":" + them;
        if (!told.Add(key)) continue;
        AnnoMode.Notify("Your ally " + i.Owner + " declared war on " + Peers.NameOf(them) + ". Join the war?",
                        "Join", () => AnnoMode.Toast(DeclareWar(them) ?? "You join the war against " + Peers.NameOf(them)));
      }
    }

    static string NeedOnline(long c, out Peers.Info i) {
      i = Peers.Of(c);
      if (c == Col.Me) return "That's your own town";
      if (i == null || !i.Online) return "The player has to be online";
      return null;
    }

    // --- wars ----------------------------------------------------------

    public static string DeclareWar(long c) {
      Peers.Info i; var e = NeedOnline(c, out i); if (e != null) return e;
      if (!PvpOn) return "War between players is turned off in your settings";
      if (!i.Pvp) return i.Owner + " has turned off war between players";
      if (StanceOf(Col.Me, c) == Stance.War) return "You are already at war";
      if (Town.Friendly(c)) return "You can't declare war on a town you share members with";
      // The war begins WarDelay (60 s) from now on this clock, and the same start time is sent to
      // the other side.
      SetMine(c, new Rel { S = Stance.War, WarAt = Now + WarDelay });
      Send(i, "war", null, 0, null, 0, 0, mine[c].WarAt);
      Features.Use("mp.war");
      return null;
    }

    /// <summary>If the other side has declared war too, peace is offered; otherwise the own war ends at once.</summary>
    public static string MakePeace(long c) {
      Peers.Info i; var e = NeedOnline(c, out i); if (e != null) return e;
      bool mineWar = StanceOf(Col.Me, c) == Stance.War, theirs = StanceOf(c, Col.Me) == Stance.War;
      if (!mineWar && !theirs) return "You are not at war";
      // If only you declared war, ending it needs no consent: your stance is cleared and the other
      // side is told at once.
      if (!theirs) { SetMine(c, null); Send(i, "peace!", null, 0, null, 0); return null; }
      Send(i, "peace?", null, 0, null, 0);
      return null;
    }

    /// <summary>Alliance: yours now, theirs once they accept too; one question, not a dialogue.</summary>
    public static string OfferAlliance(long c) {
      Peers.Info i; var e = NeedOnline(c, out i); if (e != null) return e;
      if (AtWar(Col.Me, c) || WarComing(Col.Me, c)) return "Make peace first";
      if (Allied(Col.Me, c)) return "You are already allies";
      SetMine(c, new Rel { S = Stance.Ally });
      // If they already offered an alliance, "ally!" completes it; otherwise "ally?" asks them.
      Send(i, StanceOf(c, Col.Me) == Stance.Ally ? "ally!" : "ally?", null, 0, null, 0);
      return null;
    }
    public static string LeaveAlliance(long c) {
      if (StanceOf(Col.Me, c) != Stance.Ally) return "You are not allies";
      SetMine(c, null);
      var i = Peers.Of(c); if (i != null && i.Online) Send(i, "allyend", null, 0, null, 0);
      return null;
    }

    // --- gifts and trades -------------------------------------------------

    public static string Gift(long c, string item, int n) {
      Peers.Info i; var e = NeedOnline(c, out i); if (e != null) return e;
      if (n <= 0 || string.IsNullOrEmpty(item)) return "Pick something to send";
      if (Economy.Count(item) < n) return "You only have " + Economy.Count(item) + " " + Defs.Nice(item);
      // Gifts are spent before sending. Whatever doesn't fit at the receiver comes back through
      // "giftback".
      Economy.Spend(item, n);                                              // money sent is money gone
      Send(i, "gift", item, n, null, 0);
      Features.Use("mp.gift");
      return null;
    }

    public static string MakeOffer(long c, string give, int gn, string want, int wn) {
      Peers.Info i; var e = NeedOnline(c, out i); if (e != null) return e;
      if (gn <= 0 || wn <= 0 || string.IsNullOrEmpty(give) || string.IsNullOrEmpty(want))
        return "Pick what you give and what you want";
      if (give == want) return "Pick two different goods";
      if (Economy.Count(give) < gn) return "You only have " + Economy.Count(give) + " " + Defs.Nice(give);
      if (!Room(want, wn)) return "No room for " + wn + " " + Defs.Nice(want) + " in your warehouses";
      // At most three open offers to the same colony.
      if (Outgoing.Count(x => x.To == c) >= 3) return "Wait for an answer to your other offers first";
      // Ids are random and not checked for uniqueness; both sides match trades by this id.
      var o = new Offer { Id = UnityEngine.Random.Range(1, int.MaxValue), From = Col.Me, To = c,
                          Give = give, GiveN = gn, Want = want, WantN = wn, Until = Now + OfferSecs };
      Outgoing.Add(o);
      Send(i, "offer", o);
      Features.Use("mp.trade");
      return null;
    }

    /// <summary>Taker side: the wanted goods must be in stock and the offered goods must fit;
    /// the wanted goods are taken at once.</summary>
    public static string Accept(Offer o) {
      if (o == null || !Incoming.Contains(o)) return "This offer is gone";
      Peers.Info i; var e = NeedOnline(o.From, out i); if (e != null) return e;
      // The taker stops 5 s before the deadline so the accept still reaches the offerer while its
      // own check (until - 5) passes.
      if (Now > o.Until - 5) { Incoming.Remove(o); return "Too late – the offer ran out"; }
      if (Economy.Count(o.Want) < o.WantN) return "You only have " + Economy.Count(o.Want) + " " + Defs.Nice(o.Want);
      if (!Room(o.Give, o.GiveN)) return "No room for " + o.GiveN + " " + Defs.Nice(o.Give) + " in your warehouses";
      Incoming.Remove(o); AnnoMode.DropNote(o.Note);
      // Spent before "accept" is sent. From here the goods are only returned by "fail", by the
      // timeout in Tick, or by CallOff through Withdraw.
      Economy.Spend(o.Want, o.WantN);                                      // taken away - from here on your word is good
      // The delivery must arrive within AcceptSecs (20 s), or Tick withdraws and refunds.
      var p = new Pending { O = o, Until = Now + AcceptSecs };
      accepting.Add(p);
      Send(i, "accept", o.Give, o.GiveN, o.Want, o.WantN, o.Id, p.Until);
      return null;
    }
    public static void Decline(Offer o) {
      if (o == null) return;
      Incoming.Remove(o); AnnoMode.DropNote(o.Note);
      var i = Peers.Of(o.From); if (i != null && i.Online) Send(i, "decline", o);
    }
    public static void Cancel(Offer o) {
      if (o == null) return;
      Outgoing.Remove(o);
      var i = Peers.Of(o.To); if (i != null && i.Online) Send(i, "cancel", o);
    }

    static void Refund(string item, int n) { if (n > 0 && !string.IsNullOrEmpty(item)) Economy.AddAll(item, n); }
    static bool Room(string item, int n) { return Economy.Cap(item) - Economy.Count(item) >= n; }

    // --- armies ------------------------------------------------------------

    /// <summary>March all your available soldiers to another colony you are at war with,
    /// or call them home.</summary>
    public static string SendArmy(long c, bool home) {
      var i = Peers.Of(c);
      if (!home) {
        if (i == null || !MayHurt(Col.Me, c)) {
          if (WarComing(Col.Me, c)) return "The war hasn't started yet";
          if (!AtWar(Col.Me, c)) return "You are not at war with them";
          return PvpOn ? (i.Pvp ? "The player has to be online" : i.Owner + " has turned off war between players")
                       : "War between players is turned off in your settings";
        }
      }
      var s = Soldier.All.Where(z => z != null && z.Valid && !z.Archer && !z.OnExpedition
                              && Col.Mine(z.gameObject) && !Heroes.Away(z)).ToList();
      // Calling home also counts unloaded soldiers ordered to that colony, so the error only shows
      // when none were found at all.
      if (home) { if (Recall(s, i) <= 0) return "You have no soldiers – train some in the Barracks"; return null; }
      if (s.Count == 0) return "You have no soldiers – train some in the Barracks";
      // The march target is the enemy town's home at ground height.
      var p = i.Home; p.y = Util.Ground(p);
      Military.Order(s, p);
      Features.Use("mp.attack");
      return null;
    }

    // Orders the loaded soldiers home and marks them as returning. With a colony given,
    // unloaded soldiers whose orders point at that colony are taken over and sent home too.
    static int Recall(System.Collections.Generic.List<Soldier> loaded, Peers.Info from) {
      // Home is placed at terrain height before ordering.
      var home = AnnoWorld.Home; home.y = AnnoWorld.Height(home);
      if (loaded.Count > 0) Military.Order(loaded, home);
      foreach (var s in loaded) { var z = s.ZdoRef; if (z != null) z.Set(ReturnKey, true); }
      int n = loaded.Count;
      if (from == null) return n;
      var me = ZDOMan.GetSessionID();
      foreach (var z in Roster.SoldierZdos) {
        if (z == null || !z.IsValid() || !Col.Mine(z) || !z.GetBool("anno_hasord", false)) continue;
        // Loaded soldiers got their order above; only unloaded ZDOs are rewritten here and claimed
        // by this session.
        if (ZNetScene.instance.FindInstance(z) != null) continue;                          // loaded ones got their order above
        var p = z.GetVec3("anno_ord", Vector3.zero); p.y = 0;
        // A soldier counts as ordered to that colony when its order point lies within 90
        // metres of the colony's town on the ground plane; height is zeroed on both sides so
        // terrain doesn't push a target out of range.
        if ((p - new Vector3(from.X, 0, from.Z)).magnitude > 90f) continue;   // not ordered to that colony
        z.SetOwner(me); z.Set("anno_ord", home); z.Set("anno_patrol", false); z.Set(ReturnKey, true); n++;
      }
      if (n > 0) Features.Use("fix.war_recall");
      return n;
    }

    // --- the wire ----------------------------------------------------------

    static void Theirs(Peers.Info i, Rel r) {
      if (i.Stances == null) i.Stances = new Dictionary<long, Rel>();
      if (r == null) i.Stances.Remove(Col.Me); else i.Stances[Col.Me] = r;
    }

    static void Send(Peers.Info i, string kind, Offer o) {
      Send(i, kind, o.Give, o.GiveN, o.Want, o.WantN, o.Id, o.Until);
    }
    // Routed to the session of the given colony's player.
    static void Send(Peers.Info i, string kind, string a = "", int an = 0, string b = "", int bn = 0, int id = 0, double until = 0) {
      if (i == null || ZRoutedRpc.instance == null) return;
      try {
        var p = new ZPackage(); p.Write(1); p.Write(kind); p.Write(Col.Me);
        p.Write(a ?? ""); p.Write(an); p.Write(b ?? ""); p.Write(bn); p.Write(id); p.Write((long)(until * 1000));
        ZRoutedRpc.instance.InvokeRoutedRPC(i.Peer, Rpc, p);
      } catch (Exception e) { Plugin.Warn("[MP] Diplo senden: " + e.Message); }
    }

    public static void OnRpc(long sender, ZPackage p) {
      try {
        // Format version field, written as 1 by Send and only skipped here.
        p.ReadInt();
        string kind = p.ReadString(); long from = p.ReadLong();
        string a = p.ReadString(); int an = p.ReadInt(); string b = p.ReadString(); int bn = p.ReadInt();
        // Times travel as whole milliseconds in a long; the same scaling is used in Send and the
        // hello.
        int id = p.ReadInt(); double until = p.ReadLong() / 1000.0;
        var i = Peers.Of(from); if (i == null) return;
        // The message must come from the session recorded for the colony it names, so one session
        // can't speak for another colony.
        if (i.Peer != sender) { Plugin.Log("[MP] Diplo " + kind + " fuer " + i.Owner + " von fremder Sitzung " + sender + " verworfen"); return; }
        string nm = i.Owner; Plugin.Log("[MP] Diplo " + kind + " von " + nm);
        switch (kind) {
          case "war":
            Theirs(i, new Rel { S = Stance.War, WarAt = until });
            // Declaring war on you ends your alliance with that colony.
            if (StanceOf(Col.Me, from) == Stance.Ally) SetMine(from, null);   // you can't be at war with your own ally
            AnnoMode.Notify(nm + " declares war on you! The fighting starts in " + Mathf.RoundToInt(WarDelay) + " s", "Open",
                            () => AnnoMode.OpenPlayer(from));
            break;

          case "peace?":
            AnnoMode.Notify(nm + " offers peace", "Accept", () => {
              if (StanceOf(Col.Me, from) == Stance.War) SetMine(from, null);
              if (StanceOf(from, Col.Me) == Stance.War) Theirs(i, null);
              Send(i, "peace!", null, 0, null, 0);
              AnnoMode.Toast("Peace with " + i.Name);
            });
            break;
          case "peace!":
            if (StanceOf(Col.Me, from) == Stance.War) SetMine(from, null);
            if (StanceOf(from, Col.Me) == Stance.War) Theirs(i, null);
            // Theirs was already cleared above when they were at war, so the first text is shown
            // only if their stance is still war.
            AnnoMode.Toast(StanceOf(from, Col.Me) == Stance.War ? nm + " accepted peace" : "Peace with " + i.Name);
            break;

          case "ally?":
            AnnoMode.Notify(nm + " offers you an alliance", "Accept", () => {
              if (AtWar(Col.Me, from) || WarComing(Col.Me, from)) { AnnoMode.Toast("Make peace first"); return; }
              Theirs(i, new Rel { S = Stance.Ally });
              SetMine(from, new Rel { S = Stance.Ally });
              Send(i, "ally!", null, 0, null, 0);
              Features.Use("mp.alliance");
              AnnoMode.Toast("You are allies with " + i.Name + " now");
            });
            break;
          case "ally!":
            Theirs(i, new Rel { S = Stance.Ally });
            if (StanceOf(Col.Me, from) == Stance.Ally) Features.Use("mp.alliance");
            AnnoMode.Toast(StanceOf(Col.Me, from) == Stance.Ally ? nm + " accepted – you are allies now"
                                                                   : nm + " wants an alliance");
            break;
          case "allyend":
            if (StanceOf(Col.Me, from) == Stance.Ally) SetMine(from, null);
            Theirs(i, null);
            AnnoMode.Toast(nm + " left the alliance");
            break;

          case "gift": {
            if (an <= 0 || string.IsNullOrEmpty(a)) break;
            int rest = Economy.Add(a, an);
            AnnoMode.Notify(nm + " sent you " + (an - rest) + " " + Defs.Nice(a) + (rest > 0 ? " (" + rest + " didn't fit and went back)" : ""), null, null);
            // Only the part that didn't fit goes back; what fit is kept.
            if (rest > 0) Send(i, "giftback", a, rest);
            break;
          }

          case "offer": {
            if (an <= 0 || bn <= 0 || string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a == b) break;
            var o = new Offer { Id = id, From = from, To = Col.Me, Give = a, GiveN = an, Want = b, WantN = bn, Until = until };
            // A repeated offer with the same id replaces the old one instead of stacking.
            Incoming.RemoveAll(x => x.Id == id); Incoming.Add(o);
            o.Note = nm + " offers " + an + " " + Defs.Nice(a) + " for " + bn + " " + Defs.Nice(b);
            AnnoMode.Notify(o.Note, "Accept", () => AnnoMode.Toast(Accept(o) ?? "Accepted – waiting for the delivery"));
            break;
          }
          case "decline":
            Outgoing.RemoveAll(x => x.Id == id);
            AnnoMode.Toast(nm + " declined your offer");
            break;
          case "withdraw":
            // Only a trade this session already delivered to that same colony is reversed. The To
            // check keeps one colony's message from undoing another's trade.
            Pending u = settled.FirstOrDefault(x => x.O.Id == id && x.O.To == from);  // the other side called it off
            if (u != null) {
              settled.Remove(u);
              Economy.AddAll(u.O.Give, u.O.GiveN);
              Features.Use("fix.trade_safe");
              AnnoMode.Toast("The trade with " + i.Name + " was called off – your " + Defs.Nice(u.O.Give) + " came back");
            }
            break;
          case "cancel":
            foreach (var o in Incoming.Where(x => x.Id == id)) AnnoMode.DropNote(o.Note);
            Incoming.RemoveAll(x => x.Id == id);
            break;

          case "accept": {
            var o = Outgoing.FirstOrDefault(x => x.Id == id);
            // The checks run in order: a missing or expired offer gives "late", then missing goods
            // give "goods", then full warehouses give "room". The taker's deadline with 5 s of
            // margin is tested against this session's clock.
            string bad = o == null || Now > until - 5 ? "late" : Economy.Count(o.Give) < o.GiveN ? "goods" : !Room(o.Want, o.WantN) ? "room" : null;
            if (bad != null) {
              Send(i, "fail", bad, an, b, bn, id);
              if (o != null) Outgoing.Remove(o);
              if (bad != "goods") Features.Use("fix.trade_safe");
              break;
            }
            Outgoing.Remove(o);
            // The offerer's goods are only spent once the taker has already paid. If the taker
            // withdraws, "withdraw" puts them back from settled.
            Economy.Spend(o.Give, o.GiveN);
            Send(i, "deliver", o);
            // The offerer keeps its record until the taker's deadline (capped at AcceptSecs from
            // now) plus 10 s. If no "got" or "withdraw" arrives by then, Tick settles it as
            // delivered.
            settled.Add(new Pending { O = o, Until = Math.Min(until, Now + AcceptSecs) + 10 });
            break;
          }
          case "deliver": {
            var pend = accepting.FirstOrDefault(x => x.O.Id == id);
            if (pend == null) break;
            accepting.Remove(pend);
            Economy.AddAll(pend.O.Give, pend.O.GiveN);
            Send(i, "got", null, 0, null, 0, id);
            AnnoMode.Notify("Trade with " + i.Name + ": you got " + pend.O.GiveN + " " + Defs.Nice(pend.O.Give), null, null);
            break;
          }
          case "got": {                                        // settled: both sides' books close
            var pend = settled.FirstOrDefault(x => x.O.Id == id && x.O.To == from);
            if (pend == null) break;
            settled.Remove(pend); Settle(pend);
            break;
          }
          case "giftback":
            Refund(a, an);
            AnnoMode.Toast(an + " " + Defs.Nice(a) + " came back – no room at " + i.Name);
            break;
          case "fail":
            Pending t = accepting.FirstOrDefault(x => x.O.Id == id);       // the accepted trade fell through
            if (t == null) break;
            accepting.Remove(t);
            Refund(t.O.Want, t.O.WantN);
            AnnoMode.Toast("The trade with " + i.Name + " fell through – " + (a == "room" ? "no room for your " + Defs.Nice(t.O.Want)
                          + " in their warehouses" : a == "late" ? "your answer came too late" : "they don't have the goods anymore"));
            break;
        }
      } catch (Exception e) { Plugin.Warn("[MP] Diplo lesen: " + e.Message); }
    }

    public static void Tick() {
      try { TickMarch(); } catch (Exception e) { Plugin.Quiet(e, "Diplo.March"); }
      double now = Now;
      // Outgoing offers are kept 10 s past their deadline so a late "accept" can still find them
      // and be answered with "fail".
      Outgoing.RemoveAll(o => now > o.Until + 10);                       // nobody answered
      foreach (var o in Incoming.Where(x => now > x.Until)) AnnoMode.DropNote(o.Note);
      Incoming.RemoveAll(o => now > o.Until);                            // you didn't answer
      // Walked backwards because entries are removed while looping; each expired one is counted as
      // done.
      for (int i = settled.Count - 1; i >= 0; i--)
        if (now > settled[i].Until) { var s = settled[i]; settled.RemoveAt(i); Settle(s); }
      for (int i = accepting.Count - 1; i >= 0; i--)
        if (now > accepting[i].Until) {                                                       // no answer: the goods come back
          Withdraw(accepting[i]); accepting.RemoveAt(i);
          AnnoMode.Toast("No answer – the trade was called off");
        }
      // Announce wars that begin or end; when a war ends, the squads are called home.
      foreach (var i in Peers.All.Values) {
        if (i == null) continue;
        bool war = AtWar(Col.Me, i.Colony);
        if (war && i.Online && (!PvpOn || !i.Pvp)) Features.Use("fix.war_off");
        // A colony missing from wasWar reads as not at war, so a war already running when a colony
        // is first seen is still announced.
        bool was; wasWar.TryGetValue(i.Colony, out was);
        if (war != was) {
          wasWar[i.Colony] = war;
          if (war) AnnoMode.Notify("War with " + i.Name + " has begun! Send your squads or defend your town", "Open",
                                   () => AnnoMode.OpenPlayer(i.Colony));
          else { AnnoMode.Toast("The war with " + i.Name + " is over – your squads come home");
                 // Soldiers whose orders point within 90 m of that colony's home, plus the
                 // unloaded ones Recall finds, are sent home.
                 Recall(Soldier.All.Where(s => s != null && s.Valid && !s.Archer && Col.Mine(s.gameObject)
                                         && s.OrderedNear(i.Home, 90f)).ToList(), i); }
        }
      }
    }

    // --- armies marching ---------------------------------------------------
    // Twice a second: own soldiers that are returning home, or (during a war) ordered towards an
    // enemy colony, are moved step by step along the ground towards their order when they are not
    // simulated in a live area. Near the enemy town the soldier is handed over; at the destination
    // a returning soldier stops returning.
    public const string ReturnKey = "anno_warret";   // "come home from the war" on the ZDO, not only on the body
    static float marchT;
    static void TickMarch() {
      marchT -= Time.deltaTime; if (marchT > 0) return;
      // marchT has gone to zero or below, so step is the real time since the last run: for example
      // marchT = -0.1 after a slow frame gives step = 0.6 s, and the next run is due in 0.5 s.
      float step = 0.5f - marchT; marchT = 0.5f;             // seconds since the last run
      if (ZNetScene.instance == null || ZDOMan.instance == null || Roster.SoldierZdos.Count == 0) return;
      bool war = AnyWar;
      long me = ZDOMan.GetSessionID();
      foreach (var zdo in Roster.SoldierZdos) {
        if (zdo == null || !zdo.IsValid() || !Col.Mine(zdo)) continue;
        // Soldiers on expeditions and archers never march here.
        if (zdo.GetInt("anno_exp", 0) != 0 || zdo.GetBool("anno_archer", false)) continue;
        bool back = zdo.GetBool(ReturnKey, false);
        if (!back && !war) continue;                         // outside of war nobody marches to attack
        // Attackers need an order; returning soldiers march to theirs regardless.
        if (!back && !zdo.GetBool("anno_hasord", false)) continue;
        // Soldiers owned by another session are skipped so two sessions never move the same ZDO.
        long owner = zdo.GetOwner(); if (owner != 0 && owner != me) continue;
        var dest = zdo.GetVec3("anno_ord", Vector3.zero);
        Peers.Info target = null;
        if (!back) { target = WarTarget(dest); if (target == null) continue; }
        var o = ZNetScene.instance.FindInstance(zdo);          // a loaded body = the position he's standing in
        var p = o != null ? o.transform.position : zdo.GetPosition();
        if (target != null && (o == null || !AnnoWorld.Live(p)))
          if (new Vector2(target.X - p.x, target.Z - p.z).magnitude < 110) {   // arrived near their town
            if (owner != me) continue;
            // Owner 0 marks the soldier as handed over. The owner check above lets owner 0
            // through, so a returning soldier with no owner can still be picked up again by this
            // session.
            zdo.SetOwner(0); continue;                                         // hand the soldier over
          }
        var dir = dest - p; dir.y = 0;
        if (dir.magnitude < 3f) {                                // at the destination: a returning soldier stops returning
          // Only a returning soldier is cleared here; an attacking one that reached its order
          // point just stays. An ownerless returner is claimed first so the flag change belongs to
          // this session.
          if (back && (owner == me || owner == 0)) { if (owner == 0) zdo.SetOwner(me); zdo.Set(ReturnKey, false); }
          continue;
        }
        float boost = Tech.MarchMult;
        // Clamped to the remaining distance so the step never overshoots the order point. Example:
        // MarchMult 1.5 and step 0.5 s give 2.25 m per run.
        float seg = Mathf.Min(dir.magnitude, 3f * boost * step);                   // 3 m/s times the march bonus
        // Soldiers simulated in a live area are left to the game's own movement; only unloaded
        // ones, or bodies outside a live area, are moved here.
        if (o == null || !AnnoWorld.Live(p)) {
          // The new point is set 0.3 m above the terrain height so the soldier stays on the ground
          // and isn't placed inside it.
          var np = p + dir.normalized * seg; np.y = AnnoWorld.Height(np) + 0.3f;   // stays on the ground
          if (owner == 0) zdo.SetOwner(me);
          if (o != null) Expeditions.MoveBody(o.gameObject, np);
          zdo.SetPosition(np);
          Features.Use("mp.army_march");
        }
      }
    }
    // The first colony you can fight whose town lies near the given position.
    static Peers.Info WarTarget(Vector3 p) {
      foreach (var i in Peers.All.Values)
        if (i != null && MayHurt(Col.Me, i.Colony))
          if (new Vector2(i.X - p.x, i.Z - p.z).magnitude < 90f) return i;
      return null;
    }

    // --- enemy walls ---------------------------------------------------

    /// <summary>Nearest building piece within the radius that belongs to a colony the attacker may hurt.</summary>
    public static WearNTear EnemyPiece(Vector3 center, Vector3 me, float r, long attacker = long.MinValue) {
      if (attacker == long.MinValue) attacker = Col.Me;
      if (pieceMask == 0) pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
      // Triggers are included. At most 96 colliders are taken; any beyond the buffer are ignored.
      int n = Physics.OverlapSphereNonAlloc(center, r, buf, pieceMask, QueryTriggerInteraction.Collide);
      WearNTear best = null; float bd = float.MaxValue;
      var seen = new HashSet<WearNTear>();
      for (int i = 0; i < n; i++) {
        // Several colliders can belong to one piece, so each piece is checked only once.
        var w = buf[i] != null ? buf[i].GetComponentInParent<WearNTear>() : null;
        if (w == null || !seen.Add(w)) continue;
        var zn = w.GetComponent<ZNetView>(); if (zn == null || !zn.IsValid()) continue;
        var z = zn.GetZDO(); if (!Col.IsColonyObject(z)) continue;
        long col = Col.Of(z);
        // A piece counts only if its colony differs from the attacker and the attacker may hurt
        // it, which needs an active war and PvP on for both sides.
        if (col == attacker || !MayHurt(attacker, col)) continue;
        // Halving the height difference favours pieces at the fighter's level over ones stacked
        // above or below.
        var d = w.transform.position - me; d.y *= 0.5f;     // vertical distance counts half
        float q = d.sqrMagnitude;
        if (q < bd) { bd = q; best = w; }
      }
      return best;
    }
    /// <summary>Reused overlap buffer.</summary>
    static readonly Collider[] buf = new Collider[96];
    static int pieceMask;
    /// <summary>Deals a fighter's damage to a building piece.</summary>
    public static void HitPiece(WearNTear w, Character by) {
      if (w == null || by == null) return;
      var h = new HitData();
      float m = Military.DamageMult(by);
      // The same 22 is dealt as blunt, chop and pickaxe, each scaled by the fighter's damage
      // multiplier.
      h.m_damage.m_blunt = 22 * m; h.m_damage.m_chop = 22 * m; h.m_damage.m_pickaxe = 22 * m;
      // Tool tier 4 lets the hit count against pieces that need a higher tier.
      h.m_toolTier = 4;
      h.m_point = w.transform.position; h.m_dir = (w.transform.position - by.transform.position).normalized;
      h.SetAttacker(by);
      w.Damage(h);
    }
  }
}
