/*
 * Draws the immediate-mode GUI for a watchtower's archers, the alert strip with the current event
 * and the raids on their way, the travelling merchant window, the window for another player's
 * town, and name plates over peer towns. Every method runs on each GUI pass, reads game state from
 * static helpers, and lays rectangles out top-down by moving a y value passed by ref. Instance
 * fields carry state between frames: merchantOpen, playerOpen and playerOn for which windows are
 * open, giveIdx, wantIdx, giveN and wantN for the trade picker, and tip for the hover text. Game
 * actions return an error string or null, and a null is replaced with a success message before it
 * goes to Toast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
  public partial class AnnoMode : MonoBehaviour
  {
    /// <summary>
    /// Lays out four blocks from top to bottom (archer slots, watch status, recruit timer and
    /// nearest enemy), and moves y by 62, 40 and 28 plus whatever each Section call adds.
    /// </summary>
    void TowerInfo(AnnoBuilding b, float x, ref float y, float cw)
    {
      Section(x, ref y, cw, "Archers");

      // The live squad and the roster count can differ. Slots past the squad but inside the roster
      // get an ellipsis, and slots past both stay empty.
      var archers = Military.Squad(b.Bid);
      int staff = Roster.Soldiers(b.Bid);
      var bow = Icons.Item(Vikings.Tool(Job.Archer)) ?? Icons.Item("Bow");
      for (int i = 0; i < Towers.Archers; i++)
      {
        // Slots are 52 px wide on a 60 px pitch, which leaves an 8 px gap; slot 2 starts at x +
        // 120.
        var slot = new Rect(x + i * 60, y, 52, 52);
        bool filled = i < archers.Count;
        UI.Nine(slot, filled ? UI.SlotHi : UI.Slot, 9);
        if (filled)
        {
          UI.Icon(new Rect(slot.x + 10, slot.y + 7, 32, 32), bow);
          // Hp is used as a 0 to 1 fraction, since the tooltip multiplies it by 100. The bar is
          // green above 0.4 and red at 0.4 or below.
          UI.Bar(new Rect(slot.x + 4, slot.yMax - 9, slot.width - 8, 6), archers[i].Hp, archers[i].Hp > 0.4f ? UI.FillGreen : UI.FillRed);
          var t = archers[i].Target;
          // A target counts only while it is non-null and not dead; otherwise the archer reads as
          // on watch.
          if (UI.Hover(slot)) tip = "<b>Archer</b>\n" + Mathf.RoundToInt(archers[i].Hp * 100) + "% health  ·  " + ((t != null && !t.IsDead()) ? "shooting at " + Military.NameOf(t) : "on watch");
        }
        else if (i < staff)
        {
          UI.Text(slot, "<color=#f5d07a>…</color>", UI.TxtC);
        }
      }
      UI.Text(new Rect(x + 132, y, cw - 132, 52), "<color=#b3b0a3>They shoot raiders and monsters within " + Mathf.RoundToInt(Towers.Range) + " m. Each archer is a Viking and costs 1 coin per minute.</color>", WrapL);
      y += 62;

      Section(x, ref y, cw, "Watch");
      UI.Text(new Rect(x, y, cw, 22), string.IsNullOrEmpty(b.Status) ? "On watch" : b.Status, UI.Small);
      // The bar shows ProdTimer as a share of RecruitSeconds and appears only while the timer is
      // positive. With 15 s into a 30 s recruit it is half full.
      if (b.ProdTimer > 0) UI.Bar(new Rect(x, y + 24, cw - 10, 8), b.ProdTimer / Towers.RecruitSeconds, UI.FillGreen);
      y += 40;

      var enemy = Towers.Nearest(b.transform.position, Towers.Range);
      UI.Text(new Rect(x, y, cw, 22), enemy != null ? "<color=#ff7a62>Enemy in range: " + Military.NameOf(enemy) + "</color>" : "<color=#b3b0a3>No enemies in range</color>", UI.Small);
      y += 28;
    }

    // Shown under the advisor strip: the current event line, then up to three raids on their way.
    void DrawAlerts(bool compact)
    {
      // A raid counts only if it still has at least one enemy, so raids whose enemies are all gone
      // drop out of the strip.
      var live = Expeditions.All.Where(e => e.Kind == Expeditions.Raid && Raids.Count(e) > 0).ToList();

      float aw = compact ? 460 : 560;
      float ah = RowH;
      // The strip starts lower in portrait layouts and higher in compact mode, and the event line
      // takes the first row.
      float y = compact ? (UI.Portrait ? 96 : 48) : (UI.Portrait ? 150 : 78);

      // The event line is drawn before the empty check, so an event shows even when no raid is
      // coming. It also pushes y down past its own row.
      DrawEventLine(ref y, compact);

      if (live.Count == 0) return;

      var home = AnnoWorld.Home;
      // Soonest first, and at most three rows.
      foreach (var e in live.OrderBy(Raids.SecondsLeft).Take(3))
      {
        var site = Sites.Get(e.Site);
        string name = site != null ? site.Name : "the wilds";
        var where = new Vector3(e.X, 0, e.Z);
        float left = Raids.SecondsLeft(e);
        // A raid is treated as arrived once fewer than 6 s are left and it is no longer waiting.
        bool here = left < 6f && e.Wait <= 0f;

        string text;
        if (e.State == Expeditions.Leave) text = "Raiders from " + name + " are retreating";
        else if (here) text = "<b>Raiders from " + name + " are in the settlement!</b>";
        else
        {
          // With left = 125.4, min is 2 and sec is 5, which prints as 2:05.
          int min = Mathf.FloorToInt(left / 60f), sec = Mathf.FloorToInt(left % 60f);
          // Labels starting with "Blood moon" read as a horde with no origin; labels containing
          // "wave" read as the next wave; anything else is a raid. Raids marked SeaOut or SeaBoard
          // are prefixed "by sea".
          text = (e.Label.StartsWith("Blood moon") ? "Blood moon horde" : (e.Label.Contains("wave") ? "Next wave" : "Raid") + " from " + name)
            + "  ·  <b>" + min + ":" + sec.ToString("00") + "</b>  ·  "
            + (e.Sea == Expeditions.SeaOut || e.Sea == Expeditions.SeaBoard ? "by sea from the " : "from the ") + Raids.Compass(where, home);
        }
        text += "  ·  " + Raids.Count(e) + " enemies";

        var rect = Reg(new Rect((UI.W - aw) / 2f, y, aw, ah));
        // A row pulses when its raid has arrived or is under 30 s away. Alpha then swings between
        // 0.55 and 1.0, and the absolute value makes the period π/3 s. Otherwise alpha stays at
        // 0.85. Alpha only scales the red channel of the background.
        float alpha = here || left < 30 ? 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.time * 3f)) : 0.85f;
        UI.Tex(rect, UI.White, new Color(0.35f * alpha, 0.05f, 0.04f, 0.88f));
        UI.Tex(new Rect(rect.x, rect.y, 4, ah), UI.White, UI.Red);
        UI.Tex(new Rect(rect.x + 12, rect.y + ah / 2 - 8, 16, 16), UI.Diamond, UI.Red);

        // To arms: every soldier turns on the raiders already inside the settlement.
        bool defend = !compact && here && e.State != Expeditions.Leave && Soldier.All.Count > 0;
        var arm = new Rect(rect.xMax - 108, rect.y + 4, 100, ah - 8);
        // The text loses 110 px of width when the button is present, so it does not run under it.
        UI.Text(new Rect(rect.x + 36, rect.y, aw - 44 - (defend ? 110 : 0), ah), text, UI.Small);
        if (defend)
        {
          if (UI.Button(arm, "To arms!", true, true)) Toast(Defense.Alarm());
          if (UI.Hover(arm)) tip = "<b>To arms!</b>\nEvery soldier attacks the nearest raider in the settlement.";
        }

        // The row is not clickable while the pointer is over the button. A press on To arms is
        // therefore not also taken as a request to look at the raiders.
        if (!compact && (!defend || !UI.Hover(arm)))
        {
          if (UI.Hover(rect)) tip = "Click to look at the raiders.\nWatchtowers, palisades and soldiers protect your settlement.";
          if (UI.Click(rect)) LookAt(where);
        }
        y += ah + 6;
      }
    }

    /// <summary>
    /// Static entry point. It does nothing when no instance exists, and it clears the selection
    /// before flagging the merchant panel open.
    /// </summary>
    public static void OpenMerchant()
    {
      if (Instance == null) return;
      Instance.ClearSelection();
      Instance.merchantOpen = true;
    }

    // The travelling merchant: the offers that are on today, for hard cash.
    void MerchantPanel()
    {
      var d = AnnoWorld.Data;
      // The panel closes itself as soon as the active event is no longer the merchant, so it never
      // outlives the visit.
      if (d.EventId != "merchant") { merchantOpen = false; return; }

      float w = 600, h = 330;
      var rect = Reg(new Rect((UI.W - w) / 2f, (UI.H - h) / 2f, w, h));
      panelRect = rect;
      UI.Frame(rect);
      UI.TextShadow(new Rect(rect.x, rect.y + 12, w, 32), "Travelling Merchant", UI.Title);
      int left = Mathf.CeilToInt(Events.Left);
      // CeilToInt rounds any fraction up to a whole second, so 0.2 s shows as 0:01. 95 s prints as
      // 1:35.
      UI.Text(new Rect(rect.x, rect.y + 44, w, 18), "Leaves in " + (left / 60) + ":" + (left % 60).ToString("00") + "  ·  each deal only once", UI.TinyC);
      UI.Divider(rect.x + 40, rect.y + 70, w - 80);

      if (UI.CloseButton(new Rect(rect.xMax - 46, rect.y + 14, 30, 30))) { merchantOpen = false; return; }

      float ry = rect.y + 88;
      for (int i = 0; i < d.EventOffers.Count; i++)
      {
        var kv = d.EventOffers[i];
        // Offer keys take the form "buy:item:qty" or "sell:item:qty", prefixed with "done:" once
        // used; Substring(5) strips that prefix. The value is the coin price.
        bool done = kv.K.StartsWith("done:");
        var p = (done ? kv.K.Substring(5) : kv.K).Split(':');
        bool buy = p[0] == "buy";
        string item = p[1];
        // The quantity is parsed on every frame, so every key must carry a whole number in its
        // third field.
        int qty = int.Parse(p[2]);

        var band = new Rect(rect.x + 30, ry, w - 60, 54);
        UI.Nine(band, UI.Slot, 9);
        UI.GoodSlot(new Rect(band.x + 6, band.y + 5, 44, 44), Icons.Item(item), qty.ToString(), 0);
        UI.Text(new Rect(band.x + 60, band.y + 4, 300, 24), (buy ? "Buy " : "Sell ") + qty + " " + Defs.Nice(item), UI.Small);
        // Sell rows also show the current stock, so the player can tell whether they hold enough.
        UI.Text(new Rect(band.x + 60, band.y + 26, 300, 20), "<color=#b3b0a3>" + (buy ? "for " + kv.V + " coins" : "he pays " + kv.V + " coins  ·  you have " + Economy.Count(item)) + "</color>", UI.Tiny);

        if (done)
        {
          UI.Text(new Rect(band.xMax - 130, band.y, 120, band.height), "<color=#9ee377>done</color>", UI.SmallC);
        }
        else if (UI.Button(new Rect(band.xMax - 130, band.y + 12, 120, 30), buy ? "Buy" : "Sell", false, true))
        {
          // The deal is looked up by its list index i. A null result means it went through.
          var res = Events.Deal(i);
          Toast(res ?? "Deal!");
        }
        // Each row advances 62 px: a 54 px band plus an 8 px gap.
        ry += 58 + 4;
      }
    }

    // Fire / festival / blood moon / thief / treasure, the count or the answer inline.
    void DrawEventLine(ref float y, bool compact)
    {
      var d = AnnoWorld.Data;
      // When no event is active the method returns before touching y, so the raid rows move up
      // into its place.
      if (!Events.Active) return;

      string text = null, button = null;
      Action act = null;
      int left = Mathf.CeilToInt(Events.Left);
      string when = (left / 60) + ":" + (left % 60).ToString("00");
      switch (d.EventId)
      {
        case "fire":
          text = "<b>Fire!</b>  The building burns down in " + when;
          button = Events.FireCost <= 0 ? "Put out" : "Put out (" + Events.FireCost + ")";
          // The fire action shows every result except null and "no coins".
          act = () => { var r = Events.Extinguish(); if (r != null && r != "no coins") Toast(r); };
          break;
        case "festival":
          // Once the festival is accepted only the status line is shown, with no button.
          if (d.EventAccepted) { text = "Harvest festival  ·  taxes ×2  ·  " + when; break; }
          text = "Your people want a harvest festival  ·  " + when;
          button = "Celebrate (" + Events.FestivalCost.Amount + " " + Events.FestivalCost.Label + ")";
          act = Events.Celebrate;
          break;
        case "merchant":
          text = "A travelling merchant is in town  ·  " + when;
          button = "Trade";
          act = OpenMerchant;
          break;
        // A thief or a blood moon gets a text line but no action button.
        case "thief": text = "A thief is on the loose!"; break;
        case "bloodmoon": text = "<b>Blood moon</b>  ·  a horde is coming"; break;
        case "treasure":
          text = "Buried treasure  ·  walk your Viking there";
          button = "Show";
          act = () => LookAt(new Vector3(d.EventX, 0, d.EventZ));
          break;
      }
      // Any event id not listed leaves text null, so nothing is drawn and y is unchanged.
      if (text == null) return;

      float w = compact ? 460 : 560, h = RowH;
      var rect = Reg(new Rect((UI.W - w) / 2f, y, w, h));
      // Fire, blood moon and thief use orange warning colours; other events use gold.
      bool warning = d.EventId == "fire" || d.EventId == "bloodmoon" || d.EventId == "thief";
      UI.Tex(rect, UI.White, warning ? new Color(0.32f, 0.12f, 0.03f, 0.88f) : new Color(0.12f, 0.10f, 0.05f, 0.88f));
      UI.Tex(new Rect(rect.x, rect.y, 4, h), UI.White, warning ? new Color(1f, 0.55f, 0.15f) : UI.Gold);
      UI.Tex(new Rect(rect.x + 12, rect.y + h / 2 - 8, 16, 16), UI.Diamond, warning ? new Color(1f, 0.55f, 0.15f) : UI.Gold);
      UI.Text(new Rect(rect.x + 36, rect.y, w - 44 - (button != null && !compact ? 168 : 0), h), text, UI.Small);
      // Every case that sets button also sets act, so act is non-null here. Compact mode shows
      // text only.
      if (button != null && !compact && UI.Button(new Rect(rect.xMax - 166, rect.y + 4, 160, h - 8), button, false, true))
      {
        act();
      }
      y += h + 6;
    }

    /// <summary>
    /// Opening a player town closes the town windows, the site view, the map and research, so only
    /// this window is showing. It also records the feature use.
    /// </summary>
    public static void OpenPlayer(long colony)
    {
      if (Instance == null) return;
      Instance.playerOpen = colony;
      Instance.playerOn = true;
      Instance.CloseTownWindows();
      Instance.siteOpen = 0;
      Instance.mapOpen = false;
      Instance.researchOpen = false;
      Features.Use("mp.town_window");
    }

    static List<string> GiveGoods()
    {
      // Uses AllGoods followed by TradeExtras, with duplicates removed after the first, keeping
      // only goods the warehouse holds at least one of.
      return AllGoods().Concat(TradeExtras).Distinct().Where(g => Economy.Count(g) > 0).ToList();
    }

    // Anything at all - you can ask for whatever you are short of.
    static List<string> WantGoods()
    {
      // Unlike GiveGoods, stock is not checked, so a good you have none of can still be asked for.
      return AllGoods().Concat(TradeExtras).Distinct().ToList();
    }

    void DrawPlayerTown()
    {
      var pi = Peers.Of(playerOpen);
      // If the peer can no longer be found, the window closes on this frame.
      if (pi == null) { playerOn = false; return; }
      long cid = pi.Colony;

      float h = 316;
      float w = 760f;
      // Offer rows are capped at three in each direction, matching the Take(3) loops below, so the
      // height grows with what is shown.
      int lobbed = Mathf.Min(3, Diplo.Incoming.Count(o => o.From == cid)) + Mathf.Min(3, Diplo.Outgoing.Count(o => o.To == cid));
      // Height is 400 at war, to fit the two army buttons, or 330 otherwise, raised when offers
      // need more. With 2 incoming and 1 outgoing offer it is at least 316 + 34 + 3 × RowH;
      // MembershipH is then added for the bottom strip.
      h = Mathf.Max(Diplo.AtWar(Col.Me, cid) ? 400 : 330, h + (lobbed > 0 ? 34 + lobbed * RowH : 0)) + MembershipH;
      var rect = Reg(new Rect((UI.W - w) / 2f, (UI.H - h) / 2f - 20, w, h));
      UI.Frame(rect);

      // Straight-line distance between the two home points in world units, rounded.
      int km = Mathf.RoundToInt(Vector3.Distance(pi.Home, AnnoWorld.Home));
      UI.TextShadow(new Rect(rect.x, rect.y + 12, w, 32), "<color=#f2bfff>" + pi.Name + "</color>", UI.Title);
      UI.Text(new Rect(rect.x, rect.y + 44, w, 18), pi.Owner + "  ·  " + (pi.Online ? "online" : "offline, resting") + "  ·  " + pi.Pop + " residents  ·  " + pi.Buildings + " buildings  ·  " + km + " m away", UI.TinyC);
      UI.Divider(rect.x + 40, rect.y + 70, w - 80);

      if (UI.CloseButton(new Rect(rect.xMax - 46, rect.y + 14, 30, 30))) { playerOn = false; return; }
      if (UI.Button(new Rect(rect.x + 20, rect.y + 16, 92, 26), "Look", false, true))
      {
        LookAt(pi.Home);
        playerOn = false;
        return;
      }

      // LEFT - the relation and the actions that come with it
      float lx = rect.x + 24;
      float ly = rect.y + 88;
      float rw = 210;

      Section(lx, ref ly, rw, "Relation");
      var rel = new Rect(lx, ly, rw, 30);
      UI.PlateBox(rel);
      UI.Text(rel, "<size=14>" + Diplo.RelText(cid) + "</size>", UI.SmallC);
      ly += 42;

      string err = null;
      bool war = Diplo.AtWar(Col.Me, cid);
      bool coming = Diplo.WarComing(Col.Me, cid);
      bool allied = Diplo.Allied(Col.Me, cid);
      // StanceOf takes the colony that holds the stance first, so this is true when our own stance
      // toward them is already Ally. The button then shows the pending offer and stays disabled.
      bool theyAsk = Diplo.StanceOf(Col.Me, cid) == Diplo.Stance.Ally;

      var ally = new Rect(lx, ly, rw, 32);
      if (allied)
      {
        if (UI.Button(ally, "Leave alliance", false, true)) err = Diplo.LeaveAlliance(cid) ?? "You left the alliance";
        if (UI.Hover(ally)) tip = "<b>Leave alliance</b>\nThe 60 m distance to their town applies again.";
      }
      else
      {
        // An alliance offer needs no war, no war coming, no offer already pending, and the other
        // player online.
        if (UI.Button(ally, theyAsk ? "Alliance offered..." : "Offer alliance", false, !(war || coming || theyAsk) && pi.Online))
          err = Diplo.OfferAlliance(cid) ?? "Alliance offered – " + pi.Owner + " has to accept";
        if (UI.Hover(ally)) tip = "<b>Alliance</b>\nBoth have to agree. Allies may build right next to each other, and when one of you is at war, the other can join.";
      }
      ly += 40;

      var peace = new Rect(lx, ly, rw, 32);
      if (war || coming)
      {
        if (UI.Button(peace, "Offer peace", false, pi.Online))
          err = Diplo.MakePeace(cid) ?? (Diplo.StanceOf(cid, Col.Me) == Diplo.Stance.War ? "Peace offered – " + pi.Owner + " has to accept" : "You ended the war");
        if (UI.Hover(peace)) tip = "<b>Peace</b>\nIf they declared war too, they have to accept.";
      }
      else
      {
        // Declaring war needs the peer online, the peer's PvP switch on and our own PvP setting
        // on. The tooltip below names whichever condition blocks it.
        bool ready = pi.Online && pi.Pvp && Diplo.PvpOn;
        if (UI.Button(peace, "Declare war", true, ready))
          err = Diplo.DeclareWar(cid) ?? ("War declared – the fighting starts in " + Mathf.RoundToInt(Diplo.WarDelay) + " s");
        if (UI.Hover(peace)) tip = "<b>Declare war</b>\n" + (Diplo.PvpOn ? (pi.Pvp ? (pi.Online ? "After " + Mathf.RoundToInt(Diplo.WarDelay) + " s your towns are no longer protected from each other. Only while both of you are online – offline towns stay safe. Destroyed buildings become ruins." : "Only while they are online.") : pi.Owner + " has turned off war between players.") : "Turned off in your settings (War between players).");
      }
      ly += 40;

      if (war)
      {
        var armyBtn = new Rect(lx, ly, rw, 32);
        // The second argument picks the direction: false sends the squads to attack, true calls
        // them home.
        if (UI.Button(armyBtn, "Attack with all squads", true, true)) err = Diplo.SendArmy(cid, false) ?? "Your squads march on " + pi.Name;
        if (UI.Hover(armyBtn)) tip = "<b>Attack</b>\nAll your soldiers (not the tower archers) march to their town. They fight their soldiers and then hit their buildings. You can also lead single squads in the city view as usual.";
        ly += 40;

        if (UI.Button(new Rect(lx, ly, rw, 32), "Call squads home", false, true)) err = Diplo.SendArmy(cid, true) ?? "Your squads march home";
        ly += 40;
      }

      if (!pi.Online)
      {
        UI.Text(new Rect(lx, ly, rw, 40), "<color=#b3b0a3>Offline towns rest: no trade, no war.</color>", UI.Tiny);
      }

      // RIGHT - trade
      float rx = rect.x + 262;
      float ry = rect.y + 88;
      float rw2 = rect.xMax - rx - 26;
      Section(rx, ref ry, rw2, "Trade");

      var give = GiveGoods();
      var want = WantGoods();
      if (give.Count == 0)
      {
        // With nothing to give, the index resets so the picker starts at the first good once stock
        // appears.
        giveIdx = 0;
      }
      else giveIdx = ((giveIdx % give.Count) + give.Count) % give.Count;
      wantIdx = ((wantIdx % want.Count) + want.Count) % want.Count;

      string giveItem = give.Count > 0 ? give[giveIdx] : null;
      string wantItem = want[wantIdx];
      // giveN is clamped to between 1 and the stock, never below 1. Holding 7 with giveN at 20
      // gives 7. wantN is only capped inside GoodsRow.
      if (giveItem != null) giveN = Mathf.Clamp(giveN, 1, Mathf.Max(1, Economy.Count(giveItem)));

      // idx and n are passed by ref so picker presses persist in the fields. The item shown was
      // read earlier, so a change appears on the next frame.
      GoodsRow(rx, ref ry, rw2, "You give", giveItem, ref giveIdx, ref giveN, give.Count, giveItem == null ? "your warehouse is empty" : "you have " + Economy.Count(giveItem));
      GoodsRow(rx, ref ry, rw2, "You want", wantItem, ref wantIdx, ref wantN, want.Count, "you have " + Economy.Count(wantItem));

      float half = (rw2 - 10) / 2;
      var gift = new Rect(rx, ry, half, RowH);
      // Gifting and offering both need something to give and the other player online.
      if (UI.Button(gift, "Send as gift", false, giveItem != null && pi.Online))
      {
        err = Diplo.Gift(cid, giveItem, giveN) ?? (giveN + " " + Defs.Nice(giveItem) + " sent to " + pi.Name);
      }
      if (UI.Hover(gift)) tip = "<b>Gift</b>\nThe goods go straight into their warehouse. Nothing comes back.";

      var offer = new Rect(rx + half + 10, ry, half, RowH);
      if (UI.Button(offer, "Offer trade", false, giveItem != null && pi.Online))
      {
        err = Diplo.MakeOffer(cid, giveItem, giveN, wantItem, wantN) ?? ("Offer sent – " + pi.Owner + " has " + Mathf.RoundToInt(Diplo.OfferSecs) + " s to accept");
      }
      if (UI.Hover(offer)) tip = "<b>Trade offer</b>\n" + (giveItem != null ? giveN + " " + Defs.Nice(giveItem) : "?") + " for " + wantN + " " + Defs.Nice(wantItem) + ". Nothing leaves your warehouse until they accept.";
      ry += 46;

      // offers - theirs first
      double now = Diplo.Now;
      var theirs = Diplo.Incoming.Where(o => o.From == cid).ToList();
      var mine = Diplo.Outgoing.Where(o => o.To == cid).ToList();
      if (theirs.Count + mine.Count > 0) Section(rx, ref ry, rw2, "Offers");

      foreach (var o in theirs.Take(3))
      {
        var row = new Rect(rx, ry, rw2 - 200, 30);
        // Time left is Until minus now, floored at 0, so an expired offer shows 0 s until it is
        // removed.
        UI.Text(row, "<color=#f5d07a>They offer</color> " + o.GiveN + " " + Defs.Nice(o.Give) + " for " + o.WantN + " " + Defs.Nice(o.Want) + "  <color=#b3b0a3>" + Mathf.Max(0, Mathf.RoundToInt((float)(o.Until - now))) + " s</color>", UI.Small);
        if (UI.Button(new Rect(rx + rw2 - 194, ry - 2, 94, 28), "Accept", false, true))
          err = Diplo.Accept(o) ?? "Accepted – waiting for the delivery";
        // Declining calls Decline and then sets a fixed message, since Decline's result is not
        // used.
        if (UI.Button(new Rect(rx + rw2 - 94, ry - 2, 94, 28), "Decline", true, true))
        {
          Diplo.Decline(o);
          err = "Declined";
        }
        ry += RowH;
      }
      foreach (var o in mine.Take(3))
      {
        var row = new Rect(rx, ry, rw2 - 110, 30);
        UI.Text(row, "<color=#b3b0a3>Your offer</color> " + o.GiveN + " " + Defs.Nice(o.Give) + " for " + o.WantN + " " + Defs.Nice(o.Want) + "  <color=#b3b0a3>waiting " + Mathf.Max(0, Mathf.RoundToInt((float)(o.Until - now))) + " s</color>", UI.Small);
        if (UI.Button(new Rect(rx + rw2 - 94, ry - 2, 94, 28), "Cancel", false, true))
        {
          Diplo.Cancel(o);
          err = "Offer withdrawn";
        }
        ry += RowH;
      }

      // Only one toast is shown per frame, carrying the last action's message.
      if (err != null) Toast(err);

      // The membership strip sits in the MembershipH band added to the window height.
      DrawMembership(pi, rect.x + 24, rect.yMax - MembershipH + 4, w - 48);
    }

    // One line of the trade box: pick a good, count it out.
    void GoodsRow(float x, ref float y, float cw, string label, string item, ref int idx, ref int n, int count, string note)
    {
      var row = new Rect(x, y, cw, 44);
      UI.Nine(row, UI.Slot, 9);
      UI.Text(new Rect(row.x + 12, row.y, 80, 44), "<color=#f5d07a>" + label + "</color>", UI.Small);

      // the picker
      if (UI.Button(new Rect(row.x + 92, row.y + 8, 28, 28), "<", false, count > 1)) idx--;
      if (item != null) UI.Icon(new Rect(row.x + 128, row.y + 8, 28, 28), Icons.Item(item));
      float minus = row.xMax - 150;
      float next = minus - 34;
      float nameW = next - 4 - (row.x + 162);
      UI.Text(new Rect(row.x + 162, row.y + 3, nameW, 22), item != null ? Defs.Nice(item) : "-", UI.Small);
      UI.Text(new Rect(row.x + 162, row.y + 23, nameW, 18), "<color=#b3b0a3>" + note + "</color>", UI.Tiny);
      if (UI.Button(new Rect(next, row.y + 8, 28, 28), ">", false, count > 1)) idx++;

      // the count
      int step = In.Shift ? 50 : n >= 50 ? 10 : 5;
      // The count stays between 1 and 9999, and both buttons are disabled when there is no item.
      if (UI.Button(new Rect(minus, row.y + 8, 34, 28), "-", false, item != null)) n = Mathf.Max(1, n - step);
      UI.Text(new Rect(minus + 36, row.y, 74, 44), "<size=16>" + n + "</size>", UI.SmallC);
      if (UI.Button(new Rect(minus + 112, row.y + 8, 34, 28), "+", false, item != null)) n = Mathf.Min(9999, n + step);

      y += 52;
    }

    // Their name over their town on the map - the way in to diplomacy.
    void DrawPeerPlate(Camera cam, Peers.Info pi)
    {
      var o = pi.Home;
      Vector2 sp;
      // The plate is anchored 12 units above the terrain at their home and is skipped whenever
      // ToScreen returns false.
      if (!ToScreen(cam, new Vector3(o.x, AnnoWorld.Height(o) + 12, o.z), out sp)) return;

      string name = "<color=#f2bfff>" + pi.Name + "</color>";
      // The relation is added only for war, a war coming or an alliance, which keeps neutral
      // plates short.
      string rel = Diplo.AtWar(Col.Me, pi.Colony) || Diplo.WarComing(Col.Me, pi.Colony) || Diplo.Allied(Col.Me, pi.Colony) ? "  ·  " + Diplo.RelText(pi.Colony) : "";
      string by = pi.Owner + "  ·  " + (pi.Online ? "online" : "offline, resting") + "  ·  " + pi.Pop + " residents" + rel;

      var names = UI.Small.CalcSize(new GUIContent(name));
      // The owner line is measured with its tags stripped, so rich-text markup does not widen the
      // plate.
      var bys = UI.Tiny.CalcSize(new GUIContent(StripTags(by)));
      float pw = Mathf.Max(names.x, bys.x) + 28;
      float ph = 44;
      // The plate is centred on the projected point, with its bottom edge on it.
      var p = new Rect(sp.x - pw / 2, sp.y - ph, pw, ph);
      UI.PlateBox(p);
      UI.Text(new Rect(p.x, p.y + 3, pw, 22), name, UI.SmallC);
      UI.Text(new Rect(p.x, p.y + 23, pw, 17), by, UI.TinyC);

      // A peer town is a door into diplomacy, so it is a button.
      Reg(p);
      if (UI.Hover(p)) tip = "Click to open: trade, alliance, war";
      if (UI.Click(p)) OpenPlayer(pi.Colony);
    }
  }
}
