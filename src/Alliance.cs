/*
 * Alliance membership is worked out from diplomacy stances: starting from our own colony, it adds
 * every known colony that both sides list as Ally, and it caches the member list and the shared
 * clan set for one second. Peer hello packages carry each side's alliance name, its name timestamp
 * and its clans. WriteHello and ReadHello must keep the same field order, and ReadHello fills the
 * Peers.Info fields that Others, ClanBy and Clans read. ShowBorders draws our own territory and
 * other colonies in their relationship colour. Watch, Call and OnRpc send and answer help calls
 * between online members over one routed RPC.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine.UI;

namespace ValheimAnno
{
    // Allianz — mehrere Völker (Colonies) bilden ein Bündnis, wenn beide einander
    // gegenseitig als verbündet führen. Grenzen, Zugriff und Hilfe gelten
    // alliancewide.
    public static class Alliance
    {
        /// <summary>
        /// Call sends under this RPC name, and OnRpc reads the fields in the same order that Call
        /// writes them.
        /// </summary>
        public const string Rpc = "AnnoAlly";

        // Clans (Festungen/Städte) einer Allianz gemeinsam nutzbar?
        public static bool ClanAllied(int siteId)
        {
            // Site id 0 is never treated as allied.
            if (siteId == 0) return false;
            return Clans().Contains(siteId);
        }
        public static string ClanBy(int siteId)
        {
            // Our own clans are checked first, so a site that we and an ally both list reads as
            // "you".
            if (MyClans().Contains(siteId)) return L.T("you");
            foreach (var i in Others())
                if (i.Clans != null && i.Clans.Contains(siteId)) return i.Owner;
            return L.T("an ally");
        }

        /// <summary>
        /// This is a cache that is rebuilt at most once per second, and clansT holds the time of
        /// the next rebuild.
        /// </summary>
        static readonly HashSet<int> clans = new HashSet<int>();
        static float clansT;

        // Welche Völkereien (Sites) Mitglied der Allianz sind.
        public static HashSet<int> Clans()
        {
            // Inside the one-second window the same set instance is returned, so callers share it
            // and should not change it.
            if (Time.time < clansT) return clans;
            clansT = Time.time + 1f;
            clans.Clear();
            foreach (int id in MyClans()) clans.Add(id);
            foreach (var i in Others())
                if (i.Clans != null) foreach (int id in i.Clans) clans.Add(id);
            return clans;
        }

        // Eigene Clans: Sites mit Status 2.
        public static List<int> MyClans()
        {
            if (AnnoWorld.Data == null) return new List<int>();
            return AnnoWorld.Data.Sites.Where(s => s != null && s.Status == Sites.StAlliance).Select(s => s.Id).ToList();
        }

        // Zwei Völker sind verbunden, wenn beide einander als Verbündete führen.
        static bool Linked(long a, long b)
        {
            // A colony never counts as linked to itself.
            if (a == b) return false;
            return Diplo.StanceOf(a, b) == Diplo.Stance.Ally && Diplo.StanceOf(b, a) == Diplo.Stance.Ally;
        }

        // Mitglieder der Allianz, inkl. uns selbst.
        static readonly List<long> members = new List<long>();
        static float membersT;

        public static List<long> Members()
        {
            // Members is cached like Clans. The returned list is the shared static instance.
            if (Time.time < membersT) return members;
            membersT = Time.time + 1f;
            members.Clear();
            members.Add(Col.Me);
            // The list grows while it is walked by index, so allies of allies are added as well.
            // For example, if we are linked with A and A with B, the result is Me, A, B even
            // though we and B are not directly linked. The loop ends when a pass adds no one new.
            for (int k = 0; k < members.Count; k++)
            {
                long c = members[k];
                foreach (var i in Peers.All.Values)
                {
                    if (i == null || i.Colony == c || members.Contains(i.Colony)) continue;
                    if (Linked(c, i.Colony)) members.Add(i.Colony);
                }
            }
            return members;
        }
        public static bool In(long c) { return Members().Contains(c); }
        public static bool Any { get { return Members().Count > 1; } }

        // Die anderen Mitglieder (ohne uns), soweit bekannt.
        public static List<Peers.Info> Others()
        {
            // Members that have no Peers.Of entry are dropped, so Others can be shorter than
            // Members minus one.
            return Members().Where(c => c != Col.Me).Select(c => Peers.Of(c)).Where(i => i != null).ToList();
        }

        public static readonly Color OwnBorder = new Color(1f, 0.82f, 0.35f, 0.85f);
        public static readonly Color AllyBorder = new Color(0.45f, 0.95f, 0.5f, 0.85f);
        public static readonly Color WarBorder = new Color(1f, 0.35f, 0.3f, 0.85f);
        public static readonly Color OtherBorder = new Color(0.8f, 0.8f, 0.78f, 0.6f);

        // Name der Allianz — ohne eigenen Namen ein Standardtext.
        public static string Name
        {
            get
            {
                string n = AnnoWorld.Data != null ? AnnoWorld.Data.AllianceName : null;
                return !string.IsNullOrEmpty(n) ? n : L.T("Your alliance");
            }
        }
        public static bool HasName
        {
            get { return AnnoWorld.Data != null && !string.IsNullOrEmpty(AnnoWorld.Data.AllianceName); }
        }
        public static void Rename(string name)
        {
            if (AnnoWorld.Data == null) return;
            // A null name is stored as empty, and Name and HasName treat that as unnamed.
            AnnoWorld.Data.AllianceName = (name ?? "").Trim();
            // The timestamp lets Adopt on other members pick the newest name.
            AnnoWorld.Data.AllianceNameAt = Diplo.Now;
            AnnoWorld.Save();
        }
        // Ein verbündetes Volk kennt einen neueren Namen der Allianz — jeder
        // nimmt den neuesten.
        public static void Adopt(Peers.Info i)
        {
            if (i == null || AnnoWorld.Data == null || string.IsNullOrEmpty(i.Alliance)) return;
            if (!In(i.Colony)) return;       // nur aus unserer eigenen Allianz lernen
            // Only a strictly newer timestamp replaces ours, so on a tie the local name stays.
            if (i.AllianceAt <= AnnoWorld.Data.AllianceNameAt) return;
            AnnoWorld.Data.AllianceName = i.Alliance;
            AnnoWorld.Data.AllianceNameAt = i.AllianceAt;
            AnnoMode.Toast(L.T("Your alliance is now called {0}", i.Alliance));
            AnnoWorld.Save();
        }
        public static void WriteHello(ZPackage p)
        {
            p.Write(AnnoWorld.Data != null ? (AnnoWorld.Data.AllianceName ?? "") : "");
            // Seconds are sent as whole milliseconds, and ReadHello divides by 1000 again. For
            // example, 12.3456 becomes 12345 and is read back as 12.345.
            p.Write(AnnoWorld.Data != null ? (long)(AnnoWorld.Data.AllianceNameAt * 1000.0) : 0L);
            List<int> my = MyClans();
            p.Write(my.Count);
            foreach (int c in my) p.Write(c);
        }
        public static void ReadHello(Peers.Info i, ZPackage p)
        {
            // The read order must match WriteHello exactly: name, timestamp, clan count, then the
            // clans.
            i.Alliance = p.ReadString();
            i.AllianceAt = p.ReadLong() / 1000.0;
            int n = p.ReadInt();
            i.Clans = new List<int>();
            for (int k = 0; k < n; k++) i.Clans.Add(p.ReadInt());
        }
        // Grenzfarbe je Volk — eine Allianz hat mit zwei Gesichtern trotzdem
        // die gleiche Farbe (grün), Krieg bleibt knallrot auch nebeneinander.
        public static Color BorderColor(long c)
        {
            if (c == Col.Me) return Alliance.OwnBorder;
            // War, or war coming, is checked before alliance or friendship, so it keeps the red
            // colour even for an ally.
            if (Diplo.AtWar(Col.Me, c) || Diplo.WarComing(Col.Me, c)) return Alliance.WarBorder;
            if (In(c) || Town.Friendly(c)) return Alliance.AllyBorder;
            return Alliance.OtherBorder;
        }
        // Fremde Reichweite ist zusammengestückelt (bis 150m/Clan) — einheitlicher
        // Ring wirkt klarer und enger. 50–400m.
        public static float RadiusOf(float r) { return Mathf.Clamp(r + 30f, 50f, 400f); }

        // Sichtbare Grenzen: eigene Grenze immer, andere Völker in der Farbe
        // ihrer Beziehung zu uns.
        public static void ShowBorders()
        {
            // Borders are drawn only in multiplayer with at least one known peer, and only if the
            // Borders setting is on.
            if (!Col.Multi || Peers.All.Count == 0) return;
            if (Plugin.Borders == null || !Plugin.Borders.Value) return;
            var home = AnnoWorld.Home;
            var focus = AnnoMode.Focus;
            // Eigenes Gebiet vollständig bekannt → dessen Landfelder als Grenze.
            // Sonst: Reichweiten-Ring.
            var mine = Territory.Own();
            // The exact land outline is used only when our territory is known and complete.
            // Otherwise a ring sized from Peers.OwnSize is drawn, and only if its radius is above
            // zero.
            if (mine != null && !mine.Empty && !mine.Partial) Edges(mine, Alliance.OwnBorder, focus);
            else
            {
                float rr; int bb;
                Peers.OwnSize(out rr, out bb);
                if (rr > 0) RangeRings.Show(new Vector3(home.x, 0f, home.z), Alliance.RadiusOf(rr), Alliance.OwnBorder);
            }
            foreach (var i in Peers.All.Values)
            {
                // Colonies reporting zero buildings get no border at all.
                if (i == null || i.Colony == Col.Me || i.Buildings == 0) continue;
                // A peer without land data falls back to a ring, but only if its home is within
                // 1200 m of ours.
                if (i.Land != null && !i.Land.Empty) Edges(i.Land, BorderColor(i.Colony), focus);
                else if ((i.Home - home).magnitude <= 1200f) RangeRings.Show(i.Home, Alliance.RadiusOf(i.Radius), BorderColor(i.Colony));
            }
            Features.Use("mp.borders");
        }
        // Ganze Grenze in der Völkerfarbe — ohne Füllung, sonst deckt sie über
        // seinen eigenen Bodenkarten.
        static void Edges(Territory.Shape s, Color col, Vector3 focus)
        {
            foreach (var path in s.Loops)
            {
                if (path.Count < 3) continue;
                Vector2 q = path[0];
                // Only the first point of each loop is checked against the 1500 m distance from
                // the focus, so a long loop whose start is far away is skipped whole.
                if (new Vector2(q.x - focus.x, q.y - focus.z).magnitude > 1500f) continue;
                RangeRings.ShowPath(path, col);
            }
        }

        // Hilferuf: beobachten (jede 10s) — bei ernsthaftem Überfall im
        // eigenen Gebiet alle verbündeten Online-Völker rufen (höchstens alle 120 s).
        static float watchT, askedT, sentT;
        public static string LastCall = "";
        public static void Watch()
        {
            if (!Any || ZRoutedRpc.instance == null) return;
            // Raiders are counted at most every 10 s. After a call, sentT blocks further calls for
            // HelpEvery seconds.
            if (Time.time < watchT) return;
            watchT = Time.time + 10f;
            if (Time.time < sentT) return;
            int n = Defense.RaidersInTown().Count;
            // Fewer than HelpFrom raiders, for example a single one, trigger no call.
            if (n < HelpFrom) return;
            sentT = Time.time + HelpEvery;
            Call(n);
        }
        public static void Call(int enemies)
        {
            if (ZRoutedRpc.instance == null) return;
            var home = AnnoWorld.Home;
            int sent = 0;
            foreach (var i in Others())
            {
                // Offline members are skipped. Each send has its own try, so one failure does not
                // stop the others.
                if (!i.Online) continue;
                try
                {
                    ZPackage p = new ZPackage();
                    // This leading int is read and discarded by OnRpc.
                    p.Write(1);
                    p.Write(Col.Me); p.Write(Peers.ColonyName());
                    p.Write(enemies);
                    p.Write(home.x); p.Write(home.z);
                    ZRoutedRpc.instance.InvokeRoutedRPC(i.Peer, Rpc, new object[] { p });
                    sent++;
                }
                catch (Exception e) { Plugin.Warn("[MP] Hilferuf senden: " + e.Message); }
            }
            // A toast appears even when nobody was reached.
            AnnoMode.Toast(sent > 0 ? L.T("Your alliance has been called for help ({0})", sent) : L.T("Nobody in your alliance is online"));
            if (sent > 0) Features.Use("mp.ally_help");
        }
        public static void OnRpc(long sender, ZPackage p)
        {
            try
            {
                p.ReadInt();
                long col = p.ReadLong();
                string name = p.ReadString();
                int enemies = p.ReadInt();
                Vector3 at = new Vector3(p.ReadSingle(), 0f, p.ReadSingle());
                // Calls from ourselves or from colonies outside the alliance are ignored. This
                // check comes after all the fields have been read.
                if (col == Col.Me || !In(col)) return;
                if ((at - AnnoWorld.Home).magnitude > HelpRange) return;
                // After an accepted call, any further call within 30 s is dropped, not queued.
                if (Time.time < askedT) return;
                askedT = Time.time + 30f;
                LastCall = name + " (" + enemies + ")";
                AnnoMode.Notify(L.T("{0} is under attack by {1} enemies and calls {2} for help!", name, enemies, Alliance.Name),
                    L.T("Send squads"),
                    () => AnnoMode.Toast(Diplo.MarchToTown(col) ?? L.T("Your squads march to help {0}", name)));
                Features.Use("mp.ally_help");
            }
            catch (Exception e) { Plugin.Warn("[MP] Hilferuf: " + e.Message); }
        }
        public const float HelpEvery = 120f;
        /// <summary>
        /// This is compared with the distance between the caller's home and ours.
        /// </summary>
        public const float HelpRange = 2600f;   // Reichweite eines Hilferufs
        public const int HelpFrom = 2;
    }
}
