/*
 * turns chat lines into settler names, speech bubbles and emotes. Tick runs every frame. It starts
 * or stops the chat connection and reloads the viewer file when the world key changes. It then
 * handles up to 40 queued lines through Handle, and on timers it ends looping emotes, rebuilds
 * Plates, hands settlers to waiting viewers and saves. A viewer and a settler point at each other:
 * the Viewer keeps the settler's ZDOID, and the settler's ZDO carries the login and name under the
 * vcb_ keys. SettlerOf and RefreshPlates keep the two sides in step. Bubbles are kept per settler
 * ZDOID until they expire or a moderator action clears them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // twitch chat => viewers as settlers. the moment someone speaks, the nearest idle
    // settler takes their name, hovers it and says what they wrote.
    // who holds which settler is saved next to the world so a restart keeps the room.
    public static class TwitchTown
    {
        // our fields, NOT game fields
        public static readonly int KName = StringExtensionMethods.GetStableHashCode("vcb_twn");
        /// <summary>
        /// KLogin is what ties a settler to a viewer: SettlerOf, Free and RefreshPlates all compare
        /// it to Viewer.Login. KName only drives the shown name, Talks and the plates.
        /// </summary>
        public static readonly int KLogin = StringExtensionMethods.GetStableHashCode("vcb_twl");
        public static readonly int KColor = StringExtensionMethods.GetStableHashCode("vcb_twc");
        public static readonly int KMonths = StringExtensionMethods.GetStableHashCode("vcb_twm");
        public static readonly int KFlags = StringExtensionMethods.GetStableHashCode("vcb_twf");
        /// <summary>
        /// unix seconds, written only when a settler is freshly handed to a viewer. A value below
        /// clearedAt marks the settler as named before the last ClearAll.
        /// </summary>
        public static readonly int KStamp = StringExtensionMethods.GetStableHashCode("vcb_tws");

        /// <summary>
        /// Hover finds and strips the prefix by this exact string, and RefreshPlates checks
        /// StartsWith(name + Sep), so both depend on it staying the same.
        /// </summary>
        const string Sep = " – ";

        public static bool On
        {
            // true only when the city mod is on and the twitch setting exists and is enabled. Tick
            // reads TwOn itself and does not go through this.
            get { return Plugin.CityMod && Plugin.TwOn != null && Plugin.TwOn.Value; }
        }

        // who holds which settler. saved next to the world file so a restart keeps the room
        public class Viewer
        {
            /// <summary>
            /// the key in viewers, always lowercased by Touch.
            /// </summary>
            public string Login;
            public string Display;
            public string Color;
            public int Months;
            /// <summary>
            /// F bits taken from the last Msg or Sub line this viewer sent.
            /// </summary>
            public int Flags;
            /// <summary>
            /// None while the viewer holds no settler. Load also turns a saved 0/0 pair into None.
            /// </summary>
            public ZDOID Z = ZDOID.None;
            /// <summary>
            /// unix seconds of the viewer's last line. Free recycles by it, and Save forgets
            /// settler-less viewers quiet for over a week.
            /// </summary>
            public double LastUnix;
            public float Joined;
            /// <summary>
            /// per-viewer flag telling Stamp to rewrite the ZDO even when the name is unchanged.
            /// The static dirty further down is the save flag.
            /// </summary>
            public bool Dirty;
        }
        static readonly Dictionary<string, Viewer> viewers = new Dictionary<string, Viewer>();

        public class Bubble
        {
            public string Text;
            public string Name;
            public string Color;
            public string MsgId;
            public string Tag;
            /// <summary>
            /// 0 plain, 1 sub or gift, 2 bits, 3 first message, 4 raid. Say keeps styles 1 and 4 up
            /// for at least 7 s and tints their text.
            /// </summary>
            public int Style;
            public bool Italic;
            public GameObject Go;
            /// <summary>
            /// Start and End are realtimeSinceStartup seconds, not Time.time.
            /// </summary>
            public float Start;
            public float End;
        }
        /// <summary>
        /// one bubble per settler ZDOID, so a new line from the same settler replaces the old one.
        /// </summary>
        static readonly Dictionary<ZDOID, Bubble> bubbles = new Dictionary<ZDOID, Bubble>();
        /// <summary>
        /// rebuilt from scratch every half second by RefreshPlates. It holds only named settlers
        /// and named civilian ForeignUnits.
        /// </summary>
        public static readonly List<Plate> Plates = new List<Plate>();
        /// <summary>
        /// filled only when SettlerOf assigns, so settlers picked up from a save show Joined as 0.
        /// </summary>
        static readonly Dictionary<ZDOID, float> joinedAt = new Dictionary<ZDOID, float>();
        public class Plate
        {
            public Settler S;
            public Transform T;
            public Humanoid Body;
            public ZDOID Z;
            public string Name;
            public string Login;
            public string Color;
            public int Months;
            public int Flags;
            public float Joined;
        }

        /// <summary>
        /// typed as !name in chat. Each one becomes the animation trigger "emote_" + name.
        /// </summary>
        public static readonly HashSet<string> EmoteNames = new HashSet<string>
        {
            "wave", "cheer", "dance", "flex", "bow", "laugh", "roar", "thumbsup",
            "sit", "headbang", "point", "challenge", "blowkiss", "shrug", "nonono",
            "kneel", "comehere"
        };
        /// <summary>
        /// these keep playing, so Emote puts them in emoteStop and Tick sends emote_stop after 6 s.
        /// </summary>
        static readonly HashSet<string> Looping = new HashSet<string>
            { "dance", "sit", "headbang", "kneel" };

        /// <summary>
        /// scratch list reused by Free. It holds the up to 12 nearest free settlers, sorted by
        /// squared distance.
        /// </summary>
        static readonly List<KeyValuePair<float, Settler>> freeNear = new List<KeyValuePair<float, Settler>>();

        static readonly Dictionary<Settler, float> emoteStop = new Dictionary<Settler, float>();
        /// <summary>
        /// starts far in the past so the first move-in announcement always clears the 3 s gap.
        /// </summary>
        static float annT = -99f;
        /// <summary>
        /// logins in arrival order, capped at 300 by Handle.
        /// </summary>
        static readonly List<string> waiting = new List<string>();
        public static string LastName = "";

        /// <summary>
        /// one bit each, so a set of badges packs into one int. A mod who is a tier 2 sub is 2|8|32
        /// = 42.
        /// </summary>
        public const int FCaster = 1, FMod = 2, FVip = 4, FSub = 8, FFounder = 16, FTier2 = 32, FTier3 = 64;

        /// <summary>
        /// NameColor picks one of these by a hash of the login when a viewer has no colour of their
        /// own.
        /// </summary>
        static readonly string[] TwDefault = new string[]
        {
            "#FF0000", "#0000FF", "#008000", "#B22222", "#FF7F50", "#9ACD32", "#FF4500", "#2E8B57",
            "#DAA520", "#D2691E", "#5F9EA0", "#1E90FF", "#FF69B4", "#8A2BE2", "#00FF7F"
        };

        /// <summary>
        /// a static field read by reflection. It is null if the field is not found, and Burst then
        /// spawns without toggling it.
        /// </summary>
        static readonly FieldInfo fForce = AccessTools.Field(typeof(ZNetView), "m_forceDisableInit");

        /// <summary>
        /// floored unix seconds of the last ClearAll, and 0 while there has been none. Save writes
        /// it as the #cleared line.
        /// </summary>
        static double clearedAt;
        /// <summary>
        /// the world key the viewers belong to. A mismatch makes Tick reload, and Save refuses to
        /// write.
        /// </summary>
        static string loadedKey;
        /// <summary>
        /// set by nearly every change. Tick saves at most every 10 s while it is set.
        /// </summary>
        static bool dirty;
        static float saveT;
        static float plateT;
        static float waitT;
        // viewers all go at the same second, so the announce says so once with
        // a count instead of a dozen times running
        static int annMore;
        public static int Assigned;  // this session only
        public static int Messages;

        // --- debug hooks --------------------------------------------------
        public static void Reset()
        {
            // nulling loadedKey makes the next Tick call Load and read the file again.
            viewers.Clear(); bubbles.Clear(); Plates.Clear(); waiting.Clear(); joinedAt.Clear(); emoteStop.Clear();
            loadedKey = null; dirty = false; Assigned = 0; Messages = 0;
        }

        // --- the engine ----------------------------------------------------
        public static void Tick(float dt)
        {
            if (Plugin.TwOn == null) { return; }
            TwitchHud.Ensure();

            // the cleaned channel name must have at least 3 characters. Start is called on every
            // tick while this holds.
            bool shouldRun = Plugin.TwOn.Value && AnnoWorld.Loaded && TwitchChat.Clean(Plugin.TwChannel.Value).Length >= 3;
            if (shouldRun)
            {
                TwitchChat.Start(Plugin.TwChannel.Value);
            }
            else if (TwitchChat.Running)
            {
                TwitchChat.Stop();
            }

            if (!AnnoWorld.Loaded || AnnoWorld.Key == null) { return; }
            // a different world, so the viewers of the old one are dropped and this world's file
            // is read.
            if (loadedKey != AnnoWorld.Key) { Load(); }

            int limit = 0;
            TwitchChat.Line l;
            // at most 40 lines a frame, and the rest stay queued for the next frames. Each line
            // has its own try, so one failing line does not lose the others.
            while (limit++ < 40 && TwitchChat.TryTake(out l))
            {
                try { Handle(l); }
                catch (Exception e) { Plugin.Quiet(e, "Twitch.Handle"); }
            }

            // stop a looping anim we started
            if (emoteStop.Count > 0)
            {
                // a copy of the list, because entries are removed while it is walked. kv.Key ==
                // null also catches settlers Unity has destroyed.
                foreach (KeyValuePair<Settler, float> kv in emoteStop.ToList())
                {
                    if (kv.Key == null || Time.time > kv.Value)
                    {
                        emoteStop.Remove(kv.Key);
                        try { ZSyncAnimation za = kv.Key != null ? kv.Key.GetComponent<ZSyncAnimation>() : null; if (za != null) { za.SetTrigger("emote_stop"); } }
                        catch { }
                    }
                }
            }

            plateT -= dt;
            // plates every 0.5 s. plateT starts at 0, so the first tick builds them at once.
            if (plateT <= 0f) { plateT = 0.5f; RefreshPlates(); }

            // a viewer who found no free settler when they spoke. they take one
            // the moment one is free
            waitT -= dt;
            if (waitT <= 0f && waiting.Count > 0)
            {
                // waiting is in arrival order, so the first viewer who again finds no free settler
                // stops the loop and everyone keeps their place for the next try in 3 s.
                waitT = 3f;
                foreach (string who in waiting.ToList())
                {
                    TwitchTown.Viewer v;
                    // the login was forgotten or already holds a settler, so it has nothing left
                    // to wait for.
                    if (!viewers.TryGetValue(who, out v) || v.Z != ZDOID.None) { waiting.Remove(who); continue; }
                    if (SettlerOf(v, true) == null) { break; }
                    waiting.Remove(who);
                }
            }

            saveT -= dt;
            // saveT starts at 0, so the first pending save goes out at once. After that there is
            // one save per 10 s at most.
            if (dirty && saveT <= 0f) { saveT = 10f; Save(); }

            // expired bubbles are dropped so nothing sits past its time
            if (bubbles.Count > 0 && Time.frameCount % 30 == 0)
            {
                // every 30th frame, dropping bubbles 1 s past their End. BubbleOf already hides
                // them from End on.
                foreach (ZDOID z in bubbles.Where(kv => Time.realtimeSinceStartup > kv.Value.End + 1f).Select(kv => kv.Key).ToList())
                {
                    bubbles.Remove(z);
                }
            }
        }

        /// <summary>
        /// moderation kinds come first (Clear, Delete, ClearUser), then Info, Raid and Gift. Info,
        /// Raid and Gift never pass through Ignored. Only Msg and Sub lines reach the ignore list,
        /// the join check and the bubble code below.
        /// </summary>
        static void Handle(TwitchChat.Line l)
        {
            if (l.Kind == TwitchChat.Kind.Clear)
            {
                // every bubble goes at once. no name attached, so the viewers and
                // their settlers both stay, it is only quiet
                foreach (Bubble b in bubbles.Values) { Unsay(b); }
                bubbles.Clear();
                return;
            }
            if (l.Kind == TwitchChat.Kind.Delete)
            {
                // a moderator deleted one message. that line alone goes quiet
                foreach (ZDOID z in bubbles.Where(kv => kv.Value.MsgId == l.Id).Select(kv => kv.Key).ToList())
                {
                    Unsay(bubbles[z]); bubbles.Remove(z);
                }
                return;
            }
            if (l.Kind == TwitchChat.Kind.ClearUser)
            {
                // a timeout or a ban. the settler who said it goes quiet on the
                // spot. only a ban gives the settler back to the pool
                Viewer v;
                // a login never seen has no settler and no bubble, so there is nothing to silence.
                if (!viewers.TryGetValue(l.Login, out v)) { return; }
                Bubble b;
                if (v.Z != ZDOID.None && bubbles.TryGetValue(v.Z, out b)) { Unsay(b); bubbles.Remove(v.Z); }
                // a timeout only silences. A ban also clears the settler's ZDO and unlinks it, but
                // the Viewer record stays.
                if (l.Ban) { Free(v); }
                return;
            }
            if (l.Kind == TwitchChat.Kind.Info)
            {
                if (Plugin.TwCelebrate.Value && l.Count > 0)
                {
                    // only an Info line with a positive Count is announced, as a gift count.
                    Toast(L.T("{0} gifts {1} subs!", Safe(l.Display), l.Count));
                }
                return;
            }
            if (l.Kind == TwitchChat.Kind.Raid)
            {
                if (Plugin.TwCelebrate.Value)
                {
                    Toast(L.T("RAID! {0} arrives with {1} viewers", Safe(l.Display), l.Count));
                    // one rocket per 5 raiders, kept between 4 and 20. 12 raiders give 2, raised
                    // to 4; 50 give 10; 500 give 100, capped at 20.
                    Advent.Fireworks(Mathf.Clamp(l.Count / 5, 4, 20), true);
                }
                // the raider is recorded either way. They get a settler only if they pass Eligible
                // for this line.
                Viewer v = Touch(l);
                Settler s = Eligible(v, l) ? SettlerOf(v, true) : null;
                if (s != null && Plugin.TwCelebrate.Value)
                {
                    Say(v, s, L.T("raids with {0} viewers!", l.Count), null, 4);
                    Emote(s, "cheer");
                }
                return;
            }
            if (l.Kind == TwitchChat.Kind.Gift)
            {
                // the gift is turned into a Sub line for the recipient, so Touch records them as a
                // sub with at least 1 month. The name comes from Text, or from Target when Text is
                // empty.
                TwitchChat.Line sub = new TwitchChat.Line { Kind = TwitchChat.Kind.Sub, Login = (l.Target ?? "").ToLowerInvariant(),
                    Display = string.IsNullOrEmpty(l.Text) ? l.Target : l.Text, Sub = true, Months = Mathf.Max(1, l.Count), Tier = 1 };
                if (sub.Login.Length == 0) { return; }
                Viewer v = Touch(sub);
                // the recipient is handed a settler without any Eligible check.
                Settler s = SettlerOf(v, true);
                if (s != null && Plugin.TwCelebrate.Value)
                {
                    Say(v, s, L.T("got a sub gifted by {0}!", Safe(l.Display)), null, 1);
                    Emote(s, "cheer");
                    Burst(s);
                }
                return;
            }

            // an empty login counts as ignored, so lines without a sender end here.
            if (Ignored(l.Login)) { return; }
            Viewer me = Touch(l);
            Messages++;
            string text = (l.Text ?? "").Trim();
            string cmd = (Plugin.TwJoinCmd.Value ?? "").Trim().ToLowerInvariant();
            // the whole message must equal the join command, ignoring case. With the command set
            // to blank, nothing is a join.
            bool isJoin = cmd.Length > 0 && text.ToLowerInvariant() == cmd;
            // in mode 1 the join command gets through even though the viewer holds no settler yet.
            if (!Eligible(me, l) && !(Plugin.TwWho.Value == 1 && isJoin))
            {
                return;
            }
            // a plain message that is empty after Clip, such as one made only of emoji, does not
            // claim a settler for someone who has none.
            if (!isJoin && l.Kind == TwitchChat.Kind.Msg && Clip(text).Trim().Length == 0 && me.Z == ZDOID.None) { return; }
            // in mode 1 only the join command, a demo line or a viewer who already holds a settler
            // may take one. Every other mode always may.
            bool wantsMe = (isJoin || l.Demo || Plugin.TwWho.Value != 1 || me.Z != ZDOID.None);
            Settler s = SettlerOf(me, wantsMe);
            if (s == null)
            {
                // there is no one to put it on. they are owed a settler and it
                // arrives a moment later
                if (me.Z == ZDOID.None && !waiting.Contains(me.Login) && waiting.Count < 300) { waiting.Add(me.Login); }
                return;
            }
            if (isJoin)
            {
                // the join command itself is not said out loud
                return;
            }

            if (l.Kind == TwitchChat.Kind.Sub)
            {
                if (Plugin.TwCelebrate.Value)
                {
                    // months above 1 use the count, so 4 gives "subscribed for 4 months!". A sub
                    // message that survives Clip goes on a second line.
                    string what = l.Months > 1 ? L.T("subscribed for {0} months!", l.Months) : L.T("just subscribed!");
                    if (text.Length > 0 && Clip(text).Trim().Length > 0)
                    {
                        what = what + "\n" + Clip(text);
                    }
                    Say(me, s, what, null, 1);
                    Emote(s, "cheer");
                    Burst(s);
                }
                return;
            }

            // a chat emote typed as !name does it on screen
            if (text.StartsWith("!") && Plugin.TwEmotes.Value)
            {
                // the first word after the bang, lowercased, so "!Dance now" becomes "dance".
                string w = text.Substring(1).Split(' ')[0].ToLowerInvariant();
                if (EmoteNames.Contains(w)) { Emote(s, w); return; }
            }
            // any other bang command stays silent, as does an emote name while emotes are off.
            if (text.StartsWith("!")) { return; }
            if (!Plugin.TwBubbles.Value) { return; }

            // bits win over first message: a first message with bits gets style 2 and the bits
            // tag.
            int style = l.Bits > 0 ? 2 : (l.First ? 3 : 0);
            string tag = l.Bits > 0 ? L.T("{0} bits", l.Bits) : (l.First ? L.T("first message!") : null);
            string clip = Clip(text);
            if (clip.Trim().Length == 0) { return; }
            // the message id goes with the bubble so a later Delete can find it.
            Say(me, s, clip, l.Id, style, tag, l.Action);
            if (l.Bits > 0 && Plugin.TwCelebrate.Value)
            {
                Emote(s, "cheer");
                if (l.Bits >= 100) { Burst(s); }
            }
            else if (Plugin.TwEmotes.Value && UnityEngine.Random.value < 0.25f)
            {
                Emote(s, "wave");
            }
        }

        /// <summary>
        /// demo lines always pass. Mode 1 allows only viewers who hold a settler. Mode 2 allows
        /// subs, mods, VIPs, the broadcaster or a Sub event. Any other value lets everyone in.
        /// </summary>
        static bool Eligible(Viewer v, TwitchChat.Line l)
        {
            if (l.Demo) { return true; }
            switch (Plugin.TwWho.Value)
            {
                case 1: return v.Z != ZDOID.None; // only the named few who were told !join
                case 2: return l.Sub || l.Mod || l.Vip || l.Broadcaster || l.Kind == TwitchChat.Kind.Sub;
                default: return true;
            }
        }

        static bool Ignored(string login)
        {
            if (string.IsNullOrEmpty(login)) { return true; }
            // names may be split by commas, semicolons or spaces. Each is trimmed and lowercased,
            // then compared with the login as it arrived.
            foreach (string n in (Plugin.TwIgnore.Value ?? "").Split(',', ';', ' '))
            {
                if (n.Trim().Length > 0 && n.Trim().ToLowerInvariant() == login) { return true; }
            }
            return false;
        }

        /// <summary>
        /// finds or creates the viewer by lowercased login and refreshes name and colour. An empty
        /// colour keeps the old one. Badges and months change only on Msg and Sub lines, and any
        /// change there sets Dirty so Stamp rewrites the ZDO. The save flag is always set, because
        /// LastUnix moves.
        /// </summary>
        static Viewer Touch(TwitchChat.Line l)
        {
            string login = (l.Login ?? "").ToLowerInvariant();
            Viewer v;
            if (!viewers.TryGetValue(login, out v)) { v = new Viewer { Login = login }; viewers[login] = v; dirty = true; }
            v.Display = Readable(l.Display, login);
            if (!string.IsNullOrEmpty(l.Color)) { v.Color = l.Color; }
            if (l.Kind == TwitchChat.Kind.Msg || l.Kind == TwitchChat.Kind.Sub)
            {
                int fl = (l.Broadcaster ? FCaster : 0) | (l.Mod ? FMod : 0) | (l.Vip ? FVip : 0) | (l.Sub ? FSub : 0) | (l.Founder ? FFounder : 0) | (l.Tier == 2 ? FTier2 : 0) | (l.Tier == 3 ? FTier3 : 0);
                int mo = l.Sub ? l.Months : 0;
                if (fl != v.Flags || mo != v.Months) { v.Flags = fl; v.Months = mo; v.Dirty = true; }
            }
            v.LastUnix = Now();
            dirty = true;
            return v;
        }

        static string Readable(string display, string login)
        {
            if (string.IsNullOrEmpty(display)) { return login; }
            // one character above 0x24F makes the whole display name fall back to the login.
            foreach (char c in display) { if (c > 0x24F) { return login; } }
            return display;
        }

        // the settler this viewer holds, or a free one handed to them when create is set
        static Settler SettlerOf(Viewer v, bool create)
        {
            if (v.Z != ZDOID.None)
            {
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(v.Z) : null;
                if (z != null && z.GetString(KLogin, "") == v.Login)
                {
                    ZNetView nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                    Settler held = nv != null ? nv.GetComponent<Settler>() : null;
                    if (held != null) { Stamp(held, v, false); }
                    return held;
                }
                // a client may simply not have the settler yet; only the host lets go of it
                if (z == null && !Col.Host) { return null; }
                v.Z = ZDOID.None;
                dirty = true;
            }
            if (!create) { return null; }
            // may be a recycled settler. Free has already unlinked its previous viewer.
            Settler s = Free();
            if (s == null) { return null; }
            Stamp(s, v, true);
            v.Z = s.Net.GetZDO().m_uid;
            v.Joined = Time.realtimeSinceStartup;
            joinedAt[v.Z] = v.Joined;
            Assigned++;
            LastName = v.Display;
            dirty = true;
            if (Plugin.TwAnnounce.Value)
            {
                // three viewers in one second: the first is announced, the next two raise annMore
                // to 2. The first assignment at least 3 s later shows "+2 more" and resets the
                // count.
                if (Time.realtimeSinceStartup - annT > 3f)
                {
                    Toast(annMore > 0
                        ? L.T("{0} moves into your town (+{1} more)", Safe(v.Display), annMore)
                        : L.T("{0} moves into your town", Safe(v.Display)));
                    annT = Time.realtimeSinceStartup;
                    annMore = 0;
                }
                else
                {
                    annMore++;
                }
            }
            if (Plugin.TwEmotes.Value) { Emote(s, "wave"); }
            return s;
        }

        // the nearest unnamed settler, preferring one in sight and on screen. failing
        // that, the settler of whoever has been quiet longest past the recycle time
        static Settler Free()
        {
            Vector3 from;
            if (AnnoMode.Active)
            {
                from = AnnoMode.Focus;
            }
            else if (Player.m_localPlayer != null)
            {
                from = Player.m_localPlayer.transform.position;
            }
            else
            {
                Camera main = Camera.main;
                from = main != null ? main.transform.position : Vector3.zero;
            }
            Settler best = null;
            Settler oldest = null;
            double oldestUnix = double.MaxValue;
            // with TwRecycle at 30, anyone silent for over 1800 s can lose their settler. At 0
            // nobody is recycled.
            double cutoff = Now() - Mathf.Max(0, Plugin.TwRecycle.Value) * 60d;
            freeNear.Clear();
            foreach (Settler s in Settler.All)
            {
                if (s == null || s.Net == null || !s.Net.IsValid() || !s.Net.IsOwner() || !Col.Mine(s.Net) || s.Body == null || s.Body.IsDead()) { continue; }
                ZDO z = s.Net.GetZDO();
                string login = z.GetString(KLogin, "");
                if (login.Length == 0 || (clearedAt > 0d && z.GetLong(KStamp, 0L) < (long)clearedAt))
                {
                    float d = (s.transform.position - from).sqrMagnitude;
                    int at = freeNear.Count;
                    // insertion into a list already sorted by squared distance. Anything that
                    // would land at place 12 or later is not kept.
                    while (at > 0 && freeNear[at - 1].Key > d) { at--; }
                    if (at < 12)
                    {
                        freeNear.Insert(at, new KeyValuePair<float, Settler>(d, s));
                        if (freeNear.Count > 12) { freeNear.RemoveAt(12); }
                    }
                }
                else if (Plugin.TwRecycle.Value > 0)
                {
                    Viewer o;
                    double last = viewers.TryGetValue(login, out o) ? o.LastUnix : 0d;
                    if (last < cutoff && last < oldestUnix) { oldestUnix = last; oldest = s; }
                }
            }
            if (freeNear.Count > 0)
            {
                best = freeNear[0].Value;
                bool throughWalls = Plugin.TwThroughWalls != null && Plugin.TwThroughWalls.Value;
                Camera cam = Utils.GetMainCamera();
                Settler visible = null;
                Settler onScreen = null;
                foreach (KeyValuePair<float, Settler> kv in freeNear)
                {
                    // only settlers near the closest one are weighed. Closest at 10 m gives 100 *
                    // 6 + 900 = 1500, about 38.7 m, and the rest are beyond that.
                    if (kv.Key > freeNear[0].Key * 6f + 900f) { break; }
                    if (!throughWalls && TwitchHud.Occluded(kv.Value.gameObject)) { continue; }
                    if (visible == null) { visible = kv.Value; }
                    if (cam != null)
                    {
                        Vector3 vp = cam.WorldToViewportPoint(kv.Value.transform.position + Vector3.up * 1.5f);
                        // the point 1.5 m above the feet must be in front of the camera and away
                        // from the screen edges: 6% at the sides, 12% top and bottom.
                        if (vp.z > 0f && vp.x > 0.06f && vp.x < 0.94f && vp.y > 0.12f && vp.y < 0.88f) { onScreen = kv.Value; break; }
                    }
                }
                // on screen beats merely unoccluded, which beats plain nearest.
                best = onScreen ?? visible ?? best;
                freeNear.Clear();
            }
            if (best != null) { return best; }
            if (oldest != null)
            {
                Viewer prev;
                string login = oldest.Net.GetZDO().GetString(KLogin, "");
                // the recycled settler's old viewer loses the link. The caller then stamps the
                // settler with force, which overwrites its login.
                if (viewers.TryGetValue(login, out prev)) { prev.Z = ZDOID.None; }
                return oldest;
            }
            return null;
        }

        // writes the viewer onto the settler's ZDO. only when something about them
        // changed, unless forced for a fresh assignment
        static void Stamp(Settler s, Viewer v, bool force)
        {
            // only the ZDO owner writes, so on a non-owner this does nothing.
            if (s == null || s.Net == null || !s.Net.IsValid() || !s.Net.IsOwner()) { return; }
            ZDO z = s.Net.GetZDO();
            // with nothing changed and the name already on the ZDO, the writes are skipped. Only a
            // fresh assignment sets force.
            if (!force && !v.Dirty && z.GetString(KName, "") == v.Display) { return; }
            z.Set(KLogin, v.Login);
            z.Set(KName, v.Display ?? v.Login);
            z.Set(KColor, v.Color ?? "");
            z.Set(KMonths, v.Months, false);
            z.Set(KFlags, v.Flags, false);
            if (force) { z.Set(KStamp, (long)Now()); }
            v.Dirty = false;
            // the body's name gets the "name – " prefix at once, not waiting for RefreshPlates.
            Hover(s.Body, v.Display);
        }

        static void Free(Viewer v)
        {
            // the ZDO is cleared only when owned here. Otherwise only the local link and bubble
            // go.
            if (v.Z == ZDOID.None) { return; }
            ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(v.Z) : null;
            if (z != null && z.IsOwner()) { Clear(z); }
            Bubble b;
            if (bubbles.TryGetValue(v.Z, out b)) { Unsay(b); bubbles.Remove(v.Z); }
            v.Z = ZDOID.None;
            dirty = true;
        }

        static void Clear(ZDO z)
        {
            z.Set(KLogin, "");
            z.Set(KName, "");
            z.Set(KColor, "");
            z.Set(KMonths, 0, false);
            z.Set(KFlags, 0, false);
        }

        /// <summary>
        /// clears every owned settler that carries a login, and every viewer link. It returns how
        /// many ZDOs were cleared, then saves and rebuilds the plates at once.
        /// </summary>
        public static int ClearAll()
        {
            int n = 0;
            foreach (Settler s in Settler.All)
            {
                if (s == null || s.Net == null || !s.Net.IsValid() || !s.Net.IsOwner() || !Col.Mine(s.Net)) { continue; }
                ZDO z = s.Net.GetZDO();
                if (z.GetString(KLogin, "").Length != 0) { Clear(z); n++; }
            }
            foreach (Viewer v in viewers.Values)
            {
                ZDO z = v.Z != ZDOID.None && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(v.Z) : null;
                if (z != null && z.IsOwner() && z.GetString(KLogin, "") == v.Login) { Clear(z); n++; }
                v.Z = ZDOID.None;
            }
            // settlers we do not own right now are cleared by their stamp being older than this
            clearedAt = Math.Floor(Now());
            foreach (Bubble b in bubbles.Values) { Unsay(b); }
            bubbles.Clear();
            waiting.Clear();
            dirty = true;
            Save();
            RefreshPlates();
            return n;
        }

        // puts "name – " in front of the body's own name, or takes it off again
        static void Hover(Humanoid h, string name)
        {
            if (h == null) { return; }
            string own = h.m_name ?? "";
            int at = own.IndexOf(Sep, StringComparison.Ordinal);
            if (at >= 0) { own = own.Substring(at + Sep.Length); }
            h.m_name = string.IsNullOrEmpty(name) ? own : name + Sep + own;
        }

        // --- the speech itself, at the settler's head -----------------------
        static void Say(Viewer v, Settler s, string text, string id, int style, string tag = null, bool italic = false)
        {
            if (s == null || s.Net == null || !s.Net.IsValid()) { return; }
            // 3.5 s plus 0.06 s per character, at least 3, at most the setting held between 3 and
            // 15. 50 characters give 6.5 s; 157 characters give 12.92 s, capped at 8 if the
            // setting is 8.
            float dur = Mathf.Clamp(3.5f + text.Length * 0.06f, 3f, Mathf.Clamp(Plugin.TwBubbleSec.Value, 3f, 15f));
            if (style == 1 || style == 4) { dur = Mathf.Max(dur, 7f); }
            Bubble bb = new Bubble
            {
                Text = text, Name = v.Display, Color = v.Color, MsgId = id, Style = style,
                Tag = tag, Italic = italic, Start = Time.realtimeSinceStartup, End = Time.realtimeSinceStartup + dur, Go = s.gameObject,
            };
            ZDOID uid = s.Net.GetZDO().m_uid;
            bubbles[uid] = bb;

            // the bubble is stored even without a chat instance, so BubbleOf still reports it.
            if (Chat.instance == null) { return; }
            // with name plates on, the name is already above the head
            string header = "";
            if (!Plugin.TwPlates.Value)
            {
                header = "<color=#" + ColorUtility.ToHtmlStringRGB(NameColor(v.Color, v.Login)) + ">" + Safe(v.Display) + "</color>";
            }
            if (!string.IsNullOrEmpty(tag))
            {
                string tagColor;
                // green-ish for first message (style 3), violet-ish for bits (style 2), gold for
                // anything else.
                switch (style) { case 3: tagColor = "#a6f07c"; break; case 2: tagColor = "#c9a2ff"; break; default: tagColor = "#ffd77a"; break; }
                header = (header.Length > 0 ? header + "  " : "") + "<color=" + tagColor + ">" + tag.ToUpperInvariant() + "</color>";
            }
            string body = (style == 1 || style == 4) ? "<color=#ffd77a>" + text + "</color>" : text;
            if (italic) { body = "<i>" + body + "</i>"; }

            // the bubble sits higher when a plate is shown and higher still with titles, so it
            // clears them.
            float yOff = Plugin.TwPlates.Value ? (Plugin.TwTitles.Value ? 2.95f : 2.7f) : 2.35f;
            try
            {
                // hearing range is held between 20 and 300. The last argument is true only for
                // text longer than 70 characters.
                Chat.instance.SetNpcText(s.gameObject, Vector3.up * yOff, Mathf.Clamp(Plugin.TwRange.Value, 20f, 300f), dur, header, body, text.Length > 70);
            }
            catch (Exception e) { Plugin.Quiet(e, "Twitch.SetNpcText"); }
        }

        static void Unsay(Bubble b)
        {
            try { if (b != null && b.Go != null && Chat.instance != null) { Chat.instance.ClearNpcText(b.Go); } }
            catch (Exception e) { Plugin.Quiet(e, "Twitch.ClearNpcText"); }
        }

        public static bool Talks(GameObject go)
        {
            ZNetView z = go != null ? go.GetComponent<ZNetView>() : null;
            // true for any networked object whose ZDO carries a name, settler or not.
            return z != null && z.IsValid() && z.GetZDO().GetString(KName, "").Length > 0;
        }

        static readonly Dictionary<string, Color> colorCache = new Dictionary<string, Color>();

        public static void ColorCacheClear() { colorCache.Clear(); }

        /// <summary>
        /// results are cached per colour and login pair. With the colour setting off, every name is
        /// white.
        /// </summary>
        public static Color NameColor(string hex, string login)
        {
            string key = hex + "|" + login;
            Color hit;
            if (colorCache.TryGetValue(key, out hit)) { return hit; }

            if (Plugin.TwColors == null || !Plugin.TwColors.Value)
            {
                hit = Color.white;
            }
            else
            {
                if (string.IsNullOrEmpty(hex))
                {
                    // no colour picked: one of twitch's defaults, always the same for a login
                    int h = 0;
                    // an int that simply wraps on overflow. The same login always lands on the
                    // same default colour.
                    foreach (char c in login ?? "") { h = h * 31 + c; }
                    hex = TwDefault[Mathf.Abs(h) % TwDefault.Length];
                }
                if (!ColorUtility.TryParseHtmlString(hex, out hit)) { hit = Color.white; }
                // dark name colours are lifted so they stay readable
                float luma = 0.299f * hit.r + 0.587f * hit.g + 0.114f * hit.b;
                // pure blue has luma 0.114, so it moves (0.55 - 0.114) / 0.6 + 0.15 ≈ 0.88 of the
                // way to white.
                if (luma < 0.55f) { hit = Color.Lerp(hit, Color.white, Mathf.Clamp01((0.55f - luma) / 0.6f) + 0.15f); }
            }
            hit.a = 1f;
            // the cache is emptied whole once it passes 2000 entries and then refills.
            if (colorCache.Count > 2000) { colorCache.Clear(); }
            colorCache[key] = hit;
            return hit;
        }

        /// <summary>
        /// the broadcaster comes first whatever the months. The month steps match Title: 24, 12, 6,
        /// 3, and below that the default.
        /// </summary>
        public static string MetalHex(int months, int flags)
        {
            if ((flags & FCaster) != 0) { return "#ff7a5c"; }
            if (months >= 24) { return "#ff9a4a"; }
            if (months >= 12) { return "#9aa0b4"; }
            if (months >= 6) { return "#e6ecf2"; }
            if (months >= 3) { return "#b9c0c7"; }
            return "#d8955a";
        }

        /// <summary>
        /// starts the emote and sets the settler's EmoteUntil, 6 s for looping ones and 2.5 s
        /// otherwise. The settler turns toward the camera only when it is more than 1 m away flat
        /// on the ground.
        /// </summary>
        public static void Emote(Settler s, string e)
        {
            if (s == null || !Plugin.TwEmotes.Value) { return; }
            try
            {
                ZSyncAnimation z = s.GetComponent<ZSyncAnimation>();
                if (z == null) { return; }
                z.SetTrigger("emote_" + e);
                bool loop = Looping.Contains(e);
                s.EmoteUntil = Time.time + (loop ? 6f : 2.5f);
                if (loop) { emoteStop[s] = Time.time + 6f; }
                // turn to face the camera
                if (s.Body != null)
                {
                    Camera cam = Camera.main;
                    if (cam != null)
                    {
                        Vector3 dir = cam.transform.position - s.transform.position; dir.y = 0f;
                        if (dir.sqrMagnitude > 1f) { s.transform.rotation = Quaternion.LookRotation(dir.normalized); }
                    }
                }
            }
            catch (Exception ex) { Plugin.Quiet(ex, "Twitch.Emote"); }
        }

        /// <summary>
        /// spawns only the first of the three prefabs that exists. fForce is set for the spawn and
        /// put back in finally, even if the spawn throws. The effect is destroyed after 8 s.
        /// </summary>
        static void Burst(Settler s)
        {
            if (s == null || !Plugin.TwCelebrate.Value) { return; }
            foreach (string pix in new string[] { "vfx_Firework_Rocket_Yellow", "vfx_Firework_Rocket", "fx_GP_Activation" })
            {
                GameObject px = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(pix) : null;
                if (px == null) { continue; }
                if (fForce != null) { fForce.SetValue(null, true); }
                try { UnityEngine.Object.Destroy(Advent.SpawnDim(px, s.transform.position + Vector3.up * 2f, 0.2f), 8f); }
                finally { if (fForce != null) { fForce.SetValue(null, false); } }
                return;
            }
        }

        static void Toast(string s)
        {
            try
            {
                // in the town view toasts go through AnnoMode, and otherwise to the HUD's top-left
                // message area.
                if (AnnoMode.Active) { AnnoMode.Toast(s); }
                else if (MessageHud.instance != null) { MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, s); }
            }
            catch (Exception e) { Plugin.Quiet(e, "Twitch.Toast"); }
        }

        // --- text hygiene - a display name and a chat line reach TMP ---------
        public static string Safe(string s)
        {
            if (string.IsNullOrEmpty(s)) { return ""; }
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // emoji and other astral characters are dropped with their pair
                if (char.IsHighSurrogate(c)) { i++; continue; }
                if (char.IsLowSurrogate(c)) { continue; }
                // combining marks
                if (c >= 0x300 && c <= 0x36F) { continue; }
                // latin, greek, cyrillic, general punctuation, euro and trademark only
                if (c > 0x52F && !(c >= 0x2010 && c <= 0x2027) && c != 0x20AC && c != 0x2122) { continue; }
                // no rich text tags from chat
                if (c == '<') { sb.Append('‹'); }
                else if (c == '>') { sb.Append('›'); }
                else if (c < ' ') { sb.Append(' '); }
                else { sb.Append(c); }
            }
            return sb.ToString();
        }

        static string Clip(string s)
        {
            s = Safe(s).Trim();
            // over 160 characters the text keeps 157 and adds an ellipsis, 158 in all.
            return s.Length <= 160 ? s : s.Substring(0, 157) + "…";
        }

        public static Bubble BubbleOf(ZDOID z)
        {
            Bubble b;
            // null once End has passed, even though Tick keeps the entry for another second.
            return bubbles.TryGetValue(z, out b) && Time.realtimeSinceStartup < b.End ? b : null;
        }

        static void RefreshPlates()
        {
            Plates.Clear();
            foreach (Settler s in Settler.All)
            {
                if (s == null || s.Net == null || !s.Net.IsValid() || s.Body == null || s.Body.IsDead()) { continue; }
                ZDO z = s.Net.GetZDO();
                string name = z.GetString(KName, "");
                if (name.Length == 0)
                {
                    // someone who left - put the settler back to who they were
                    if ((s.Body.m_name ?? "").Contains(Sep)) { Hover(s.Body, null); }
                    continue;
                }
                string login = z.GetString(KLogin, "");
                // named before the town was cleared
                if (clearedAt > 0d && Col.Mine(s.Net) && z.GetLong(KStamp, 0L) < (long)clearedAt)
                {
                    if (s.Net.IsOwner()) { Clear(z); Hover(s.Body, null); }
                    continue;
                }
                TwitchTown.Viewer owner;
                viewers.TryGetValue(login, out owner);
                // the viewer already holds another settler, so this one lets go
                if (s.Net.IsOwner() && Col.Mine(s.Net) && owner != null && owner.Z != ZDOID.None && owner.Z != z.m_uid && ZDOMan.instance.GetZDO(owner.Z) != null)
                {
                    Clear(z); continue;
                }
                // a settler with a login that no viewer points to, for example one a previous
                // session stamped or one Save forgot, is relinked. A viewer record is rebuilt from
                // its ZDO values.
                if (s.Net.IsOwner() && Col.Mine(s.Net) && (owner == null || owner.Z == ZDOID.None) && login.Length > 0)
                {
                    if (owner == null) { owner = new Viewer { Login = login, Display = name, Color = z.GetString(KColor, ""), Months = z.GetInt(KMonths, 0), Flags = z.GetInt(KFlags, 0), LastUnix = Now() }; viewers[login] = owner; }
                    owner.Z = z.m_uid; dirty = true;
                }
                // the prefix is put back if something renamed the body.
                if (!(s.Body.m_name ?? "").StartsWith(name + Sep, StringComparison.Ordinal)) { Hover(s.Body, name); }

                float j;
                joinedAt.TryGetValue(z.m_uid, out j);
                Plates.Add(new Plate { S = s, T = s.transform, Body = s.Body, Z = z.m_uid, Name = name, Login = login,
                    Color = z.GetString(KColor, ""), Months = z.GetInt(KMonths, 0), Flags = z.GetInt(KFlags, 0), Joined = j });
            }
            // named civilian ForeignUnits are only shown. Nothing here clears or relinks them, and
            // their plates have no Settler and a Joined of 0.
            foreach (ForeignUnit u in ForeignUnit.All)
            {
                if (u == null || !u.Civilian) { continue; }
                ZNetView zn = u.GetComponent<ZNetView>();
                if (zn == null || !zn.IsValid()) { continue; }
                ZDO z = zn.GetZDO();
                string name = z.GetString(KName, "");
                if (name.Length == 0) { continue; }
                Humanoid b = u.GetComponent<Humanoid>();
                if (b == null || b.IsDead()) { continue; }
                if (!(b.m_name ?? "").StartsWith(name + Sep, StringComparison.Ordinal)) { Hover(b, name); }
                Plates.Add(new Plate { S = null, T = u.transform, Body = b, Z = z.m_uid, Name = name,
                    Login = z.GetString(KLogin, ""), Color = z.GetString(KColor, ""), Months = z.GetInt(KMonths, 0), Flags = z.GetInt(KFlags, 0) });
            }
        }

        public static string Title(int months, int flags)
        {
            if ((flags & FCaster) != 0) { return L.T("Jarl"); }
            if (months >= 24) { return L.T("Einherjar"); }
            if (months >= 12) { return L.T("Berserker"); }
            if (months >= 6) { return L.T("Hersir"); }
            if (months >= 3) { return L.T("Drengr"); }
            // below 1 month there is no title, and the caller gets null.
            return months >= 1 ? L.T("Huskarl") : null;
        }

        // a handful of made-up viewers, to see the town talk without going live
        public static void Preview()
        {
            TwitchChat.Line[] demo = new TwitchChat.Line[]
            {
                new TwitchChat.Line { Login = "odins_raven", Display = "Odins_Raven", Color = "#9146FF", Text = "this town looks sick" },
                new TwitchChat.Line { Login = "lagertha99", Display = "Lagertha99", Color = "#FF4500", Sub = true, Months = 3, Tier = 1, Text = "!dance" },
                new TwitchChat.Line { Login = "bjornironside", Display = "BjornIronside", Color = "#1E90FF", Sub = true, Months = 7, Tier = 1, Text = "build more mead halls pls" },
                new TwitchChat.Line { Login = "floki_builds", Display = "Floki_Builds", Color = "#00FF7F", Mod = true, Sub = true, Months = 14, Tier = 1, Text = "chat be nice to the settlers" },
                new TwitchChat.Line { Login = "ragnarr", Display = "Ragnarr", Color = "#DAA520", Sub = true, Months = 27, Tier = 3, Text = "27 months and still mining copper" },
                new TwitchChat.Line { Login = "shieldmaiden", Display = "ShieldMaiden", Color = "#FF69B4", Vip = true, Bits = 500, Text = "Cheer500 for the lumberjacks" },
                new TwitchChat.Line { Login = "new_viking", Display = "new_viking", Color = "", First = true, Text = "hi! first time here" },
            };
            foreach (TwitchChat.Line l in demo)
            {
                l.Demo = true;
                l.Kind = TwitchChat.Kind.Msg;
                l.Id = "demo" + UnityEngine.Random.Range(0, 99999).ToString();
                TwitchChat.Inject(l);
            }
            TwitchChat.Inject(new TwitchChat.Line { Demo = true, Kind = TwitchChat.Kind.Sub, Login = "lagertha99", Display = "Lagertha99",
                Color = "#FF4500", Sub = true, Months = 4, Tier = 1, Text = "love the stream" });
        }

        public static string Info()
        {
            // a one-line status built from the connection and this class's counters.
            return "twitch " + (TwitchChat.Running ? TwitchChat.Status : "off") + " #" + TwitchChat.Channel
                + " got=" + TwitchChat.Received + " msgs=" + Messages + " viewers=" + viewers.Count
                + " named=" + Plates.Count + " assigned=" + Assigned + " waiting=" + waiting.Count + " bubbles=" + bubbles.Count;
        }

        static double Now()
        {
            // unix seconds in UTC, with fractions.
            return (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        // --- persistence - one line per viewer next to the world file --------
        static void Load()
        {
            // clears everything of the previous world and resets clearedAt, so a world without a
            // #cleared line keeps none from another.
            viewers.Clear(); bubbles.Clear(); Plates.Clear(); waiting.Clear(); joinedAt.Clear();
            loadedKey = AnnoWorld.Key;
            dirty = false;
            clearedAt = 0d;
            try
            {
                string path = AnnoWorld.BasePath + ".twitch";
                if (!File.Exists(path)) { return; }
                foreach (string line in File.ReadAllLines(path))
                {
                    // each line is login, user, id, last seen, name and colour, separated by tabs.
                    // Lines with fewer than 4 fields or numbers that do not parse are skipped.
                    string[] p = line.Split('\t');
                    if (p[0] == "#cleared")
                    {
                        if (p.Length > 1) { double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out clearedAt); }
                        continue;
                    }
                    long user;
                    uint id;
                    if (p.Length >= 4 && long.TryParse(p[1], out user) && uint.TryParse(p[2], out id))
                    {
                        double last;
                        double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out last);
                        viewers[p[0]] = new Viewer
                        {
                            Login = p[0], Z = user == 0L && id == 0u ? ZDOID.None : new ZDOID(user, id), LastUnix = last,
                            Display = p.Length > 4 ? p[4] : p[0], Color = p.Length > 5 ? p[5] : ""
                        };
                    }
                }
            }
            catch (Exception e) { Plugin.Quiet(e, "Twitch.Load"); }
        }

        public static void Save()
        {
            // writes only for the world that was loaded, so one world's viewers never land next to
            // another world's file.
            if (loadedKey == null || loadedKey != AnnoWorld.Key || AnnoWorld.BasePath == null) { return; }
            dirty = false;
            try
            {
                StringBuilder sb = new StringBuilder();
                if (clearedAt > 0d)
                {
                    sb.Append("#cleared\t").Append(clearedAt.ToString("0", CultureInfo.InvariantCulture)).Append('\n');
                }
                foreach (Viewer v in viewers.Values)
                {
                    // a viewer without a settler who has been quiet for a week is forgotten
                    if (v.Z == ZDOID.None && Now() - v.LastUnix > 604800d) { continue; }
                    // tabs in the name become spaces, so the columns split the same way on Load.
                    sb.Append(v.Login).Append('\t').Append(v.Z.UserID).Append('\t').Append(v.Z.ID).Append('\t')
                      .Append(v.LastUnix.ToString("0", CultureInfo.InvariantCulture)).Append('\t')
                      .Append((v.Display ?? "").Replace('\t', ' ')).Append('\t').Append(v.Color ?? "").Append('\n');
                }
                // the whole file is rewritten on every save.
                File.WriteAllText(AnnoWorld.BasePath + ".twitch", sb.ToString());
            }
            catch (Exception e) { Plugin.Quiet(e, "Twitch.Save"); }
        }
    }
}
