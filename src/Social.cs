/*
 * Runs an optional online layer: a per-frame Tick uses a few timers to decide when to register,
 * fetch the player's page, report presence, refresh friends, collect boosts and look up Steam
 * friends. Every call goes through Start, which queues a UnityWebRequest in reqs. Poll must then
 * be called regularly on the main thread; it completes finished requests, disposes them and runs
 * their callbacks, and those callbacks are where Mine, Status and the shared static lists change.
 * The login in ident is read from and saved to a small JSON file and signs every authenticated
 * request; losing it through Forget empties the account's lists. SocialBoost keeps received boosts
 * in the world save and counts them down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;

namespace ValheimAnno {
    // Everything online lives here, and it lives behind one switch.
    // While it is off - the default - not a single line of this runs and not a
    // single request leaves the game. The day you switch it on, who you are,
    // what world you are in and how many you are online leave your game, and a
    // snapshot of your town only when you share it.
    public static class Social {
        // Where the friends server lives until one is chosen.
        public const string DefaultServer = "https://friends.valheimanno.example";

        /// <summary>
        /// A player as the server describes them, filled by MiniJson.Read inside FriendsAnswer and
        /// PlayersAnswer; worlds lists the towns they have shared.
        /// </summary>
        public class Card {
            public string id = "";
            public string name = "";
            public string avatar = "";
            public string world = "";   // the world they are in, while online
            public bool online;
            public long lastSeen;
            public List<WorldCard> worlds = new List<WorldCard>();
        }

        /// <summary>
        /// One shared town of a player; wid is the key every per-world request path is built from,
        /// and likes and liked are also changed locally by Like before the server answers.
        /// </summary>
        public class WorldCard {
            public string wid = "";
            public string town = "";    // their town's name, once known
            public string world = "";
            public int age;
            public string ageName = "";
            public int residents;
            public int buildings;
            public int likes;
            public int visits;
            public bool @public;
            public bool hasSnapshot;
            public int snapshotSize;
            public long updated;
            public string modVersion = "";
            public string snapshotSha = "";
            public bool liked;          // by me
        }

        /// <summary>
        /// The signed-in player's own page, replaced as a whole by every 200 answer to GET or PATCH
        /// /v1/me; boostsLeft is also set after a successful Boost.
        /// </summary>
        public class Me : Card {
            public string friendCode = "";
            // Boosts given today, and how many you get a day.
            public int boostsLeft;
            public int boostsMax = 5;
            public bool steamLinked;
            public bool @public;        // only what the server said
        }

        // The login the server gave us. Kept in its own small file.
        private class Ident {
            /// <summary>
            /// Written by SaveIdent and read by LoadIdent; secret is the bearer token, and a login
            /// with an empty secret is never kept by either Register or LoadIdent.
            /// </summary>
            public string id = "";
            public string secret = "";
            public string friendCode = "";
            public string server = "";  // without this, switching server keeps the old login
        }

        /// <summary>
        /// Answer of GET /v1/friends; either list may come back null, which RefreshFriends turns
        /// into an empty list.
        /// </summary>
        private class FriendsAnswer {
            public List<Card> friends = new List<Card>();
            public List<Card> incoming = new List<Card>();
        }

        /// <summary>
        /// Answer shared by the player search and the Steam friends lookup.
        /// </summary>
        private class PlayersAnswer {
            public List<Card> players = new List<Card>();
        }

        /// <summary>
        /// Error body the server may send; Err returns one with empty strings when the body is
        /// missing or unreadable, so callers test error against the empty string.
        /// </summary>
        private class ErrorAnswer {
            public string error = "";
            public string field = "";
        }

        /// <summary>
        /// Body of both the register and the presence posts; Register sends it with world left
        /// empty.
        /// </summary>
        private class Presence {
            public string world = "";
            public string modVersion = "";
        }

        // One request on its way. These only ever finish between frames.
        private class Req {
            public UnityWebRequest W;
            public Action<long, string, byte[]> Done;
            public bool Binary;
            public bool Auth;       // signed with the login it was built from
            /// <summary>
            /// The bearer secret this request was signed with, copied so Poll can tell whether a
            /// 401 refuses the login still in ident or an older one.
            /// </summary>
            public string Secret;
        }

        /// <summary>
        /// Null until GET /v1/me answers, and again after Forget; Tick takes null as the cue to ask
        /// again.
        /// </summary>
        public static Me Mine;
        /// <summary>
        /// RefreshFriends swaps in new list objects rather than filling these, so code holding an
        /// older reference keeps the old contents.
        /// </summary>
        public static List<Card> Friends = new List<Card>();
        public static List<Card> Incoming = new List<Card>();
        public static List<Card> SteamFound = new List<Card>();
        public static List<Card> Listed = new List<Card>();
        public static string Status = "";
        /// <summary>
        /// Unscaled time of the last successful friends refresh; it starts far in the past to mean
        /// never.
        /// </summary>
        public static float FriendsAt = -999;
        public static bool Searching;

        /// <summary>
        /// Requests sent and not yet finished, in order of sending; only Poll removes them.
        /// </summary>
        private static readonly List<Req> reqs = new List<Req>();
        private static Ident ident;
        /// <summary>
        /// Count of entries in reqs, raised in Start and lowered in Poll; Tick waits for it to
        /// reach zero before registering or loading the page.
        /// </summary>
        private static int pending;
        /// <summary>
        /// Unscaled times before which each periodic job waits; zero makes the next Tick run it.
        /// presenceT is shared by registering, page loading and presence, so whichever of these
        /// runs pushes the others back.
        /// </summary>
        private static float presenceT, friendsT, steamT, boostT;
        /// <summary>
        /// Counts friend refreshes so that every fifth one also reloads the page.
        /// </summary>
        private static int friendsN;

        public static bool Busy { get { return pending > 0; } }
        /// <summary>
        /// Online work needs both the player's setting and Plugin.CityMod; either one false stops
        /// Tick before anything is sent.
        /// </summary>
        public static bool On { get { return Plugin.SocialOn != null && Plugin.SocialOn.Value && Plugin.CityMod; } }
        /// <summary>
        /// Signed in means a login with a non-empty secret is held; the page in Mine may still be
        /// missing.
        /// </summary>
        public static bool Ready { get { return On && ident != null && !string.IsNullOrEmpty(ident.secret); } }
        /// <summary>
        /// Trailing slashes are cut so paths that start with a slash join cleanly; a blank or
        /// whitespace-only setting falls back to DefaultServer.
        /// </summary>
        public static string Server {
            get {
                string s = Plugin.SocialServer != null ? Plugin.SocialServer.Value : "";
                s = (s ?? "").Trim().TrimEnd('/');
                return s.Length > 0 ? s : DefaultServer;
            }
        }
        /// <summary>
        /// The login file sits in the plugin's data folder under the BepInEx config path.
        /// </summary>
        private static string IdentPath { get { return Path.Combine(Paths.ConfigPath, Plugin.DataFolder, "social.json"); } }

        // ---------------------------------------------------------------
        // Driven by Plugin's MonoBehaviour, on the main thread
        // ---------------------------------------------------------------

        public static void Tick() {
            // Nothing runs while switched off; the login is read from disk whenever ident is null,
            // which includes the frames after Forget.
            if (!On || string.IsNullOrEmpty(Server)) return;
            if (ident == null) LoadIdent();
            // A different server is a different account, so never show or keep
            // the previous one's friends and worlds.
            if (ident != null && !string.IsNullOrEmpty(ident.server) && ident.server != Server) {
                ident = null;
                Mine = null;
                Friends.Clear();
                Incoming.Clear();
                SteamFound.Clear();
                Listed.Clear();
                presenceT = 0;
            }

            // Nothing signed in yet: try to make a login now and then. Offline,
            // the request fails quietly and is simply tried again later.
            if (ident == null) {
                // Registering waits until no request is outstanding, so a slow register is never
                // sent twice; after a failure it is retried every 30 seconds.
                if (pending == 0 && Time.unscaledTime > presenceT) {
                    presenceT = Time.unscaledTime + 30f;
                    Register();
                }
                return;
            }
            // With a login but no page, the page is fetched every 20 seconds until it arrives;
            // setting presenceT here also holds back the presence post below in the same frame.
            if (Mine == null && pending == 0 && Time.unscaledTime > presenceT) {
                presenceT = Time.unscaledTime + 20f;
                LoadMe();
            }

            // What world the player is in, for when a friend looks at their page.
            // Only while a local player exists.
            if (Time.unscaledTime > presenceT && Player.m_localPlayer != null) {
                presenceT = Time.unscaledTime + 60f;
                // Sent without a callback; a refused login is handled by Poll's 401 check.
                Send("POST", "/v1/presence", MiniJson.Write(new Presence {
                    world = Flat.WorldName ?? "",
                    modVersion = "1.9.21"
                }), null, true);
            }
            if (Time.unscaledTime > friendsT) {
                friendsT = Time.unscaledTime + 120f;
                RefreshFriends();
                // The pre-increment makes the 5th, 10th and later multiples reload the page, which
                // with 120 seconds between refreshes is every ten minutes.
                if (++friendsN % 5 == 0) LoadMe();
            }
            // Boosts arrive from a friend's page. Checked once a minute, and
            // never while the world is not settled.
            if (Time.unscaledTime > boostT && AnnoWorld.Loaded && Ledger.Scanned) {
                // AnnoWorld.Loaded and Ledger.Scanned are required because Receive looks buildings
                // up in the Ledger and FetchBoosts saves the world.
                boostT = Time.unscaledTime + 60f;
                FetchBoosts();
            }

            // Finds Steam friends running this mod. Slower.
            if (Time.unscaledTime > steamT) {
                steamT = Time.unscaledTime + 600f;
                LookForSteamFriends();
            }
        }

        public static void TurnOn() {
            // Zeroing the presence and friends timers makes the next Tick register or report at
            // once, while Steam waits three seconds; the boost timer is left as it was.
            Plugin.SocialOn.Value = true;
            presenceT = friendsT = 0;
            steamT = Time.unscaledTime + 3f;
            Features.Use("social.on");
        }

        // Says goodbye, and forgets nothing of the account.
        public static void TurnOff() {
            // Only the setting changes; ident, Mine and the lists stay in memory, and Tick's first
            // check keeps everything idle until the switch is on again.
            Plugin.SocialOn.Value = false;
            SocialVisit.Leave(true);
        }

        // ---------------------------------------------------------------
        // The login
        // ---------------------------------------------------------------

        private static void LoadIdent() {
            try {
                // A missing file means not signed in, and Tick then registers.
                if (!File.Exists(IdentPath)) return;
                // Any read or parse error is swallowed by the catch and leaves ident null, so a
                // fresh login is made; a login saved without a server is accepted for whichever
                // server is set.
                Ident i = MiniJson.Read<Ident>(File.ReadAllText(IdentPath));
                // A login for another server simply waits until that one is
                // picked again.
                if (i != null && !string.IsNullOrEmpty(i.secret) &&
                    (string.IsNullOrEmpty(i.server) || i.server == Server)) ident = i;
            } catch (Exception e) { Plugin.Quiet(e, "Social.LoadIdent"); }
        }

        private static void SaveIdent() {
            try {
                string dir = Path.GetDirectoryName(IdentPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The login is written to a side file first and then moved into place, so an
                // interrupted write leaves a stray .tmp rather than a half-written login.
                string tmp = IdentPath + ".tmp";
                File.WriteAllText(tmp, MiniJson.Write(ident));
                // File.Move on .NET Framework throws when the target exists, so the old file is
                // removed first.
                if (File.Exists(IdentPath)) File.Delete(IdentPath);
                File.Move(tmp, IdentPath);
            } catch (Exception e) { Plugin.Warn("Social: could not save the login: " + e.Message); }
        }

        // No account to create: the server hands out a login on the first request.
        private static void Register() {
            // Sent unsigned because no secret exists yet; a non-200 answer only sets Status, and
            // Tick tries again after its 30-second wait.
            Send("POST", "/v1/register", MiniJson.Write(new Presence { modVersion = "1.9.21" }), delegate(long code, string text, byte[] data) {
                if (code != 200) { Status = L.T("The friends server can't be reached right now"); return; }
                Ident i = MiniJson.Read<Ident>(text);
                if (i == null || string.IsNullOrEmpty(i.secret)) return;
                // Recording the server lets Tick and LoadIdent tell later that the setting has
                // moved to another server.
                i.server = Server;
                ident = i;
                SaveIdent();
                presenceT = 0;              // say hello on the next frame
                friendsT = 0;
                // Called only after ident is set, because LinkSteam does nothing unless Ready.
                LinkSteam();
            }, false);
        }

        public static void LoadMe(Action done = null) {
            Send("GET", "/v1/me", null, delegate(long code, string text, byte[] data) {
                if (code == 401) { Forget(); return; }   // the server no longer knows this login, make a new one
                if (code == 200) {
                    Mine = MiniJson.Read<Me>(text);
                    // The server may have gained Steam lookup since this client
                    // last linked, which needs nothing from the player, so try
                    // again.
                    if (Mine != null && !Mine.steamLinked) LinkSteam();
                }
                // done runs for every answer except 401, including a connection failure with code
                // 0, so callers cannot assume Mine is set.
                if (done != null) done();
            });
        }

        // The login, the page and the lists are all copies of one account. A
        // test run calls this so one run can never sign itself in with another
        // account's files.
        public static void ForgetForTest() {
            Forget();
            Friends.Clear();
            Incoming.Clear();
        }

        // Signed in, then refused: let the next frame log in fresh.
        private static void Forget() {
            // Status, Listed and the timers are left alone; after a refused request Poll resets
            // presenceT itself, so the next Tick registers at once.
            ident = null;
            Mine = null;
            Friends.Clear();
            Incoming.Clear();
            SteamFound.Clear();
            // Delete the file, not just the memory, or the next start uses it again.
            try { if (File.Exists(IdentPath)) File.Delete(IdentPath); }
            catch (Exception e) { Plugin.Quiet(e, "Social.Forget"); }
        }

        // The server checks every field and answers with what was kept, so
        // what is shown is what other players see.
        public static void Patch(Dictionary<string, object> fields, Action<string, string> done) {
            // fields go through Json, so values must be strings, numbers, booleans or lists of
            // strings.
            Send("PATCH", "/v1/me", Json(fields), delegate(long code, string text, byte[] data) {
                // On success done gets two nulls; otherwise it gets the server's message, or a
                // generic one, and the name of the refused field, which may be empty.
                if (code == 200) { Mine = MiniJson.Read<Me>(text); if (done != null) done(null, null); return; }
                ErrorAnswer e = Err(text);
                if (done != null) done(e.error != "" ? e.error : L.T("That didn't work"), e.field);
            });
        }

        public static void DeleteEverything(Action done) {
            // The callback ignores the code, so even an unreachable server ends with the login
            // file deleted and the switch off.
            Send("DELETE", "/v1/me", null, delegate(long code, string text, byte[] data) {
                Forget();
                Friends.Clear();
                Incoming.Clear();
                Plugin.SocialOn.Value = false;
                if (done != null) done();
            });
        }

        // ---------------------------------------------------------------
        // Friends
        // ---------------------------------------------------------------

        public static void RefreshFriends() {
            if (!Ready) return;
            Send("GET", "/v1/friends", null, delegate(long code, string text, byte[] data) {
                // Any failure leaves the previous lists in place.
                if (code != 200) return;
                FriendsAnswer a = MiniJson.Read<FriendsAnswer>(text);
                if (a == null) return;
                Friends = a.friends ?? new List<Card>();
                Incoming = a.incoming ?? new List<Card>();
                FriendsAt = Time.unscaledTime;
            });
        }

        public static void AddFriend(string codeOrNull, string idOrNull, Action<string> done) {
            Dictionary<string, object> d = new Dictionary<string, object>();
            // A friend code wins over an id when both are given; with neither, the id entry is
            // sent as given.
            if (!string.IsNullOrEmpty(codeOrNull)) d["code"] = codeOrNull; else d["id"] = idOrNull;
            Send("POST", "/v1/friends", Json(d), delegate(long code, string text, byte[] data) {
                if (code == 200) { RefreshFriends(); Features.Use("social.friend_added"); if (done != null) done(null); return; }
                ErrorAnswer e = Err(text);
                if (done != null) done(e.error != "" ? e.error : L.T("That didn't work"));
            });
        }

        public static void RemoveFriend(string id) {
            // Removed locally first so the list changes at once; the refresh that follows any
            // answer, success or not, brings the list back in line with the server.
            Friends.RemoveAll(f => f.id == id);
            Send("DELETE", "/v1/friends/" + id, null, delegate(long code, string text, byte[] data) { RefreshFriends(); });
        }

        // ---------------------------------------------------------------
        // The list behind the friends menu's Find
        // ---------------------------------------------------------------

        public static void Search(string text, string sort) {
            // Searching lets the menu show a wait state; it is cleared on every answer, but Listed
            // is replaced only on a 200.
            if (ident == null || string.IsNullOrEmpty(ident.secret)) { Searching = false; return; }
            Searching = true;
            // Both values are URL-escaped, with sort defaulting to active and search to empty, and
            // at most 40 players are requested.
            Send("GET", "/v1/players?limit=40&sort=" + UnityWebRequest.EscapeURL(sort ?? "active") +
                 "&search=" + UnityWebRequest.EscapeURL(text ?? ""), null,
                delegate(long code, string t, byte[] data) {
                    Searching = false;
                    if (code == 200) { PlayersAnswer a = MiniJson.Read<PlayersAnswer>(t); Listed = a != null && a.players != null ? a.players : new List<Card>(); }
                });
        }

        // Liking is not pinging: no popup, nothing delivered.
        public static void Like(Card owner, WorldCard w, bool like) {
            // The card is changed at once and never corrected from the answer, since no callback
            // is given; Mathf.Max keeps the count at zero or above, so unliking at 0 stays 0.
            w.liked = like;
            w.likes = Mathf.Max(0, w.likes + (like ? 1 : -1));
            Send(like ? "POST" : "DELETE", "/v1/players/" + owner.id + "/worlds/" + w.wid + "/like", null, null);
            if (like) Features.Use("social.like");
        }

        // Kept down where the fetching is, so every page opens the town the
        // same way.
        public static void Snapshot(Card owner, WorldCard w, Action<byte[], string> done) {
            // Sent signed and as binary, so the callback gets the raw bytes and empty text; fewer
            // than three bytes counts as a failure, and a 404 gets its own message.
            Send("GET", "/v1/players/" + owner.id + "/worlds/" + w.wid + "/snapshot", null,
                delegate(long code, string text, byte[] data) {
                    if (code == 200 && data != null && data.Length > 2) done(data, null);
                    else done(null, code == 404 ? L.T("This town isn't shared any more") : L.T("The town couldn't be loaded"));
                }, true, true);
        }

        // Boosts for this world are applied, the world is saved, and only then
        // are they claimed on the server.
        private static void FetchBoosts() {
            if (!Ready) return;
            Send("GET", "/v1/boosts", null, delegate(long code, string text, byte[] data) {
                if (code != 200) return;
                BoostsAnswer a = MiniJson.Read<BoostsAnswer>(text);
                if (a == null || a.boosts == null || a.boosts.Count == 0) return;
                // WorldId is read once, so every boost is compared with the same key.
                string w = WorldId;
                List<string> mine = new List<string>();
                foreach (BoostIn b in a.boosts) {
                    if (b.wid != w) continue;       // their town is for another world file
                    // Each boost is applied inside its own try, so one that throws does not stop
                    // the rest.
                    try { SocialBoost.Receive(b.bid, b.type, b.from); }
                    catch (Exception e) { Plugin.Quiet(e, "Social.Boost"); }
                    // The id is added whether Receive applied the boost or returned false, so a
                    // boost for a building that is gone is still claimed.
                    mine.Add(b.id.ToString());
                }
                if (mine.Count == 0) return;
                AnnoWorld.Save();                   // while the world is loaded, or it waits for the next save
                // Ids are ints, so the body is built by hand; boosts 3 and 7 give {"ids":[3,7]}.
                // No answer is awaited.
                Send("POST", "/v1/boosts/claim", "{\"ids\":[" + string.Join(",", mine.ToArray()) + "]}", null);
            });
        }

        // Which buildings of this town were boosted by me today, and how many
        // boosts I have left.
        public static void BoostInfo(Card owner, WorldCard w, Action<List<int>, int> done) {
            Send("GET", "/v1/players/" + owner.id + "/worlds/" + w.wid + "/boosts", null,
                delegate(long code, string text, byte[] data) {
                    // done is called only for a readable 200 answer; for any other outcome it
                    // never runs.
                    BoostInfoAnswer a = code == 200 ? MiniJson.Read<BoostInfoAnswer>(text) : null;
                    if (a != null) done(a.mine ?? new List<int>(), a.left);
                });
        }

        public static void Boost(Card owner, WorldCard w, int bid, int type, Action<string, int> done) {
            Send("POST", "/v1/players/" + owner.id + "/worlds/" + w.wid + "/boost",
                "{\"bid\":" + bid + ",\"type\":" + type + "}", delegate(long code, string text, byte[] data) {
                    // The answer is read for both outcomes; an empty body becomes {}, and an
                    // unreadable one becomes a blank answer with left 0.
                    BoostInfoAnswer a = MiniJson.Read<BoostInfoAnswer>(string.IsNullOrEmpty(text) ? "{}" : text) ?? new BoostInfoAnswer();
                    if (code == 200) {
                        if (Mine != null) Mine.boostsLeft = a.left;
                        Features.Use("social.boost_given");
                        done(null, a.left);
                        return;
                    }
                    // The server's error word is put through the translation.
                    done(L.T(string.IsNullOrEmpty(a.error) ? "That didn't work" : a.error), a.left);
                });
        }

        // One world per save, named by its unique key, so a fresh world with
        // the same seed is a stranger, not your old world back.
        public static string WorldId {
            get {
                // Only letters, digits, underscores and hyphens are kept so the key fits in a URL
                // path; for example "My World #1" becomes MyWorld1, and a key made only of other
                // characters becomes world.
                string key = AnnoWorld.Key ?? "world";
                StringBuilder sb = new StringBuilder();
                foreach (char c in key)
                    if (char.IsLetterOrDigit(c) || c == '_' || c == '-') sb.Append(c);
                string s = sb.ToString();
                // The tail is the unique part, so cut there, not at the front.
                return s.Length > 60 ? s.Substring(s.Length - 60) : (s.Length > 0 ? s : "world");
            }
        }

        public static WorldCard MyWorld {
            get {
                // Null when the page is not loaded or the current world has not been shared.
                return Mine != null ? Mine.worlds.FirstOrDefault(w => w.wid == WorldId) : null;
            }
        }

        // Sends the active world: its own name, its current age, whatever
        // residents are live, and one compressed snapshot of the buildings.
        // Builds it fresh every time. Never the player, their items or
        // their credit.
        public static void ShareTown(Action<string> done) {
            // done receives null on success and a message otherwise, and each step also writes
            // Status for the menu.
            if (!Ready) { if (done != null) done(L.T("Not connected yet")); return; }
            Status = L.T("Packing your town …");
            // Capture hands back compressed bytes, or on failure null and a message that becomes
            // both the status and the result.
            SocialSnap.Capture(delegate(byte[] gz, string info) {
                if (gz == null) { Status = info; if (done != null) done(info); return; }
                Dictionary<string, object> meta = new Dictionary<string, object>();
                meta["town"] = Peers.ColonyName();
                meta["world"] = Flat.WorldName ?? "";
                meta["age"] = Ages.Current;
                meta["ageName"] = Ages.Name(Ages.Current);
                meta["residents"] = SocialSnap.LastResidents;
                meta["buildings"] = SocialSnap.LastBuildings;
                meta["public"] = true;
                meta["modVersion"] = "1.9.21";
                // Size is shown in whole KB by integer division, so 153600 bytes shows 150 and
                // anything under 1024 shows 0.
                Status = L.T("Uploading your town ({0} KB) …", (gz.Length / 1024).ToString());
                // Metadata goes first and the snapshot bytes follow only once it is accepted, so a
                // refused metadata upload sends no snapshot.
                Send("PUT", "/v1/worlds/" + WorldId, Json(meta), delegate(long c1, string t1, byte[] d1) {
                    if (c1 != 200) { string e1 = Err(t1).error; Status = e1 != "" ? e1 : (c1 == 0 ? L.T("The friends server can't be reached right now") : L.T("Sharing didn't work")); if (done != null) done(Status); return; }
                    SendBytes("PUT", "/v1/worlds/" + WorldId + "/snapshot", gz, delegate(long c2, string t2, byte[] d2) {
                        // The page is reloaded whatever the upload's result, so MyWorld reflects
                        // what the server now holds.
                        Status = c2 == 200 ? L.T("Your town is shared. Friends can visit it now") : (Err(t2).error != "" ? Err(t2).error : L.T("Sharing didn't work"));
                        LoadMe();
                        if (c2 == 200) Features.Use("social.share");
                        if (done != null) done(c2 == 200 ? null : Status);
                    });
                });
            });
        }

        public static void Unshare(Action done) {
            // The answer's code is ignored: Status says unshared and the page is reloaded either
            // way.
            Send("DELETE", "/v1/worlds/" + WorldId, null, delegate(long c, string t, byte[] d) {
                Status = L.T("Your town isn't shared any more");
                LoadMe();
                if (done != null) done();
            });
        }

        // ---------------------------------------------------------------
        // Steam, if there is one
        // ---------------------------------------------------------------

        // Sha256("vcb-social:" + steamId), and only this.
        private static string SteamHash(ulong id) { return Sha("vcb-social:" + id.ToString()); }

        private static void LinkSteam() {
            ulong id = SteamId();
            // Zero means Steam gave no id; linking also needs a signed-in login.
            if (id == 0 || !Ready) return;
            // Only the prefixed hash is sent, never the raw Steam id; on 200 the returned page
            // replaces Mine, so LoadMe stops retrying once steamLinked comes back true.
            Send("PATCH", "/v1/me", Json(new Dictionary<string, object> { { "steamHash", SteamHash(id) } }),
                delegate(long c, string t, byte[] d) { if (c == 200) Mine = MiniJson.Read<Me>(t); });
        }

        private static ulong SteamId() {
            // Any exception from Steamworks is logged quietly and returned as 0, which callers
            // treat as no Steam.
            try { return Steamworks.SteamUser.GetSteamID().m_SteamID; }
            catch (Exception e) { Plugin.Quiet(e, "Social.SteamId"); return 0; }
        }

        public static void LookForSteamFriends() {
            if (!Ready) return;
            List<string> hashes = new List<string>();
            try {
                // Only immediate friends are read, at most 500, and each is hashed the same way as
                // in LinkSteam so the server can match them without raw ids.
                int n = Steamworks.SteamFriends.GetFriendCount(Steamworks.EFriendFlags.k_EFriendFlagImmediate);
                for (int i = 0; i < n && i < 500; i++)
                    hashes.Add(SteamHash(Steamworks.SteamFriends.GetFriendByIndex(i, Steamworks.EFriendFlags.k_EFriendFlagImmediate).m_SteamID));
            } catch (Exception e) { Plugin.Quiet(e, "Social.SteamFriends"); }
            // If Steamworks throws partway, the hashes gathered so far are still sent; with none
            // gathered, nothing is sent.
            if (hashes.Count == 0) return;
            Send("POST", "/v1/steam-friends", Json(new Dictionary<string, object> { { "hashes", hashes } }),
                delegate(long c, string t, byte[] d) {
                    if (c != 200) return;
                    PlayersAnswer a = MiniJson.Read<PlayersAnswer>(t);
                    // SteamFound is replaced as a whole; a non-200 answer keeps the earlier list.
                    SteamFound = a != null && a.players != null ? a.players : new List<Card>();
                });
        }

        // ---------------------------------------------------------------
        // The wire
        // ---------------------------------------------------------------

        private static void Send(string method, string path, string json, Action<long, string, byte[]> done, bool auth = true, bool binary = false) {
            // A null json sends no body and no Content-Type.
            byte[] body = json != null ? Encoding.UTF8.GetBytes(json) : null;
            Start(method, path, body, "application/json", done, auth, binary);
        }

        private static void SendBytes(string method, string path, byte[] body, Action<long, string, byte[]> done) {
            // Always signed and always read back as text; ShareTown uses it for the snapshot
            // upload.
            Start(method, path, body, "application/octet-stream", done, true, false);
        }

        private static void Start(string method, string path, byte[] body, string ctype, Action<long, string, byte[]> done, bool auth, bool binary) {
            if (string.IsNullOrEmpty(Server)) return;
            // An authenticated request without a secret is dropped without calling done, so a
            // caller's callback may never run.
            if (auth && (ident == null || string.IsNullOrEmpty(ident.secret))) return;
            UnityWebRequest w = new UnityWebRequest(Server + path, method);
            w.downloadHandler = new DownloadHandlerBuffer();
            if (body != null) { w.uploadHandler = new UploadHandlerRaw(body); w.SetRequestHeader("Content-Type", ctype); }
            // A failing User-Agent lookup is only logged; the request still goes out.
            try { w.SetRequestHeader("User-Agent", BpOnline.UserAgent); } catch (Exception e) { Plugin.Quiet(e, "Social.UA"); }
            if (auth) w.SetRequestHeader("Authorization", "Bearer " + ident.secret);
            // Bodies over 100000 bytes get 120 seconds and others 30, so a 150 KB snapshot has two
            // minutes.
            w.timeout = (body != null && body.Length > 100000) ? 120 : 30;
            w.SendWebRequest();
            pending++;
            // The secret is copied now, so a later change of ident does not alter what Poll
            // compares against.
            reqs.Add(new Req { W = w, Done = done, Binary = binary, Auth = auth, Secret = auth ? ident.secret : null });
        }

        public static void Poll() {
            // Walking backwards lets finished entries be removed without skipping the next one.
            for (int i = reqs.Count - 1; i >= 0; i--) {
                Req r = reqs[i];
                if (!r.W.isDone) continue;
                reqs.RemoveAt(i);
                pending--;
                // A connection error becomes code 0, so callbacks can tell it apart from any HTTP
                // status.
                long code = r.W.result == UnityWebRequest.Result.ConnectionError ? 0 : r.W.responseCode;
                // A 401 only means starting again when it answers the login
                // that is still in use.
                if (code == 0) Status = L.T("The friends server can't be reached right now");
                // Setting presenceT to zero makes the next Tick register a new login straight
                // away.
                if (code == 401 && r.Auth && ident != null && ident.secret == r.Secret) { Forget(); presenceT = 0; }
                try {
                    if (r.Done != null) {
                        byte[] data = r.W.downloadHandler != null ? r.W.downloadHandler.data : null;
                        // Binary requests get empty text and only the bytes.
                        string text = (!r.Binary && data != null) ? Encoding.UTF8.GetString(data) : "";
                        r.Done(code, text, data);
                    }
                } catch (Exception e) { Plugin.Warn("Social: " + e.Message); }
                // Each request is disposed once its callback has run or thrown, since the catch
                // above keeps a failing callback from skipping this step.
                r.W.Dispose();
            }
        }

        private static ErrorAnswer Err(string text) {
            // Never returns null and never throws, so callers can read error and field directly.
            try { return MiniJson.Read<ErrorAnswer>(text ?? "{}") ?? new ErrorAnswer(); }
            catch (Exception) { return new ErrorAnswer(); }
        }

        private class BoostsAnswer { public List<BoostIn> boosts = new List<BoostIn>(); }
        /// <summary>
        /// One boost waiting for this player: id is the server's claim key, bid the building, wid
        /// the world it is meant for.
        /// </summary>
        public class BoostIn {
            public int id; public int bid; public int type;
            public long at; public string wid = ""; public string from = "";
        }

        // Which buildings I boosted today, and how many boosts I have left.
        private class BoostInfoAnswer { public int left; public List<int> mine = new List<int>(); public string error = ""; }

        // Flat objects with string, number, boolean and string-array values only.
        private static string Json(Dictionary<string, object> d) {
            // Keys and scalar values go through MiniJson.Write, and a List<string> becomes a JSON
            // array, for example {"hashes":["a","b"]}; any other value is handed to MiniJson.Write
            // as it is.
            StringBuilder sb = new StringBuilder("{");
            bool first = true;
            foreach (KeyValuePair<string, object> kv in d) {
                // The separator comes before every entry but the first, so an empty dictionary
                // gives {}.
                if (!first) sb.Append(',');
                first = false;
                sb.Append(MiniJson.Write(kv.Key)).Append(':');
                List<string> list = kv.Value as List<string>;
                if (list != null) { sb.Append("[" + string.Join(",", list.Select(x => MiniJson.Write(x)).ToArray()) + "]"); continue; }
                sb.Append(MiniJson.Write(kv.Value));
            }
            return sb.Append('}').ToString();
        }

        public static string Sha(string s) {
            using (SHA256 h = SHA256.Create()) {
                // The UTF-8 bytes are hashed and written as 64 lowercase hex characters.
                byte[] b = h.ComputeHash(Encoding.UTF8.GetBytes(s));
                StringBuilder sb = new StringBuilder(64);
                foreach (byte x in b) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        public static string Ago(long unix) {
            // Zero or a negative value means unknown and shows nothing.
            if (unix <= 0) return "";
            // Under 150 seconds reads just now, under an hour in minutes, under two days in hours,
            // then in days; 600 seconds gives 10 min ago and 7200 gives 2 h ago. A future time
            // gives a negative difference and so shows just now.
            double d = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - unix;
            if (d < 150) return L.T("just now");
            if (d < 3600) return L.T("{0} min ago", Mathf.RoundToInt((float)(d / 60)).ToString());
            if (d < 172800) return L.T("{0} h ago", Mathf.RoundToInt((float)(d / 3600)).ToString());
            return L.T("{0} days ago", Mathf.RoundToInt((float)(d / 86400)).ToString());
        }
    }

    // ---------------------------------------------------------------
    // Colony Boost: half an hour at double speed
    // ---------------------------------------------------------------

    [Serializable]
    public class BoostData { public int Bid; public int Type; public float Left; public string From = ""; }

    /// <summary>
    /// Keeps friends' boosts in the loaded world's save, so they persist with it, and answers
    /// whether a building currently runs at double speed.
    /// </summary>
    public static class SocialBoost {
        public const float Seconds = 1800;      // half an hour
        public const float Factor = 2f;

        private static List<BoostData> All {
            get {
                WorldSave w = AnnoWorld.Data;
                // Null while no world data is loaded; otherwise the list is created on first use
                // so callers can add to it.
                if (w == null) return null;
                if (w.Boosts == null) w.Boosts = new List<BoostData>();
                return w.Boosts;
            }
        }

        public static BoostData Of(int bid) {
            List<BoostData> all = All;
            // Building ids of zero or below never have a boost.
            if (all == null || all.Count == 0 || bid <= 0) return null;
            // Only an entry with time left counts, so one at zero that is still waiting for Tick's
            // removal already gives no speed-up.
            foreach (BoostData b in all) if (b.Bid == bid && b.Left > 0) return b;
            return null;
        }

        // What a calling worker's speed is multiplied by right now.
        public static float Mult(int bid) { return Of(bid) != null ? Factor : 1f; }

        // Counted down by the step it is given; a finished boost is dropped.
        public static void Tick(float step) {
            List<BoostData> all = All;
            if (all == null || all.Count == 0) return;
            for (int i = all.Count - 1; i >= 0; i--) {
                // Walking from the end lets expired entries be removed in place, and an entry is
                // dropped as soon as its time reaches zero.
                all[i].Left -= step;
                if (all[i].Left <= 0f) all.RemoveAt(i);
            }
        }

        // A boost from a friend's Town page this client claimed. Only for a
        // building the player still has that has work in it, and never more
        // than three hours in total.
        public static bool Receive(int bid, int type, string from) {
            List<BoostData> all = All;
            if (all == null) return false;
            Ledger.Entry mine = null;
            // The building must be in the Ledger, have a Z, and belong to the player according to
            // Col.Mine.
            foreach (Ledger.Entry e in Ledger.Buildings) if (e.Z != null && e.Bid == bid && Col.Mine(e.Z)) { mine = e; break; }
            // Buildings without a positive work time are refused with false, which FetchBoosts
            // still claims.
            if (mine == null || mine.Def == null || mine.Def.Seconds <= 0) return false;   // nothing with work in it to boost
            BoostData b = all.FirstOrDefault(x => x.Bid == bid);
            // Repeated boosts on one building add up in a single entry, which keeps the Type it
            // was created with.
            if (b == null) { b = new BoostData { Bid = bid, Type = (int)mine.Type }; all.Add(b); }
            // Each boost adds 1800 seconds up to 10800; for example 9900 left plus 1800 is 11700,
            // cut to 10800, and the toast shows 180 min.
            b.Left = Mathf.Min(b.Left + SocialBoost.Seconds, 10800f);
            // The latest sender's name replaces any earlier one.
            b.From = string.IsNullOrEmpty(from) ? L.T("A friend") : from;
            AnnoMode.Toast(L.T("{0} boosted your {1}: twice as fast for {2} min", b.From, L.T(mine.Def.Name), Mathf.CeilToInt(b.Left / 60f)));
            Features.Use("social.boost_received");
            return true;
        }

        public static string Line(int bid) {
            BoostData b = Of(bid);
            // Minutes are rounded up, so 61 seconds left shows 2 min; the result is null when no
            // boost is running.
            return b == null ? null : L.T("Boosted ×2 by {0} · {1} min left", b.From, Mathf.CeilToInt(b.Left / 60f));
        }
    }
}
