/*
 * Runs a background reader for one channel's chat. Start cleans the channel name and launches Run
 * on a background thread; Run connects, sends the handshake, answers PINGs, and after each drop
 * retries with a growing delay. Every raw line passes through Parse into Line objects, which reach
 * the game through a lock-guarded, bounded queue that the game thread empties with TryTake.
 * Status, channel and the connected flag are volatile, because the reader thread writes them while
 * the game thread reads them. A new channel ends the current read loop at its next line, because
 * Run compares its own copy of the channel with the field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ValheimAnno
{
    // A minimal ANONYMOUS IRC client for Twitch. There is no Twitch API and no login: Twitch's chat server
    // accepts a justinfan nick with any password. This class only reads chat; it sends nothing but the
    // handshake and PONG replies.
    //
    // The connection lives on its own thread so the game never waits on the network. Lines come back through
    // a queue the game thread drains.
    public static class TwitchChat
    {
        public enum Kind { Msg, Sub, Gift, Raid, Clear, ClearUser, Delete, Info }
        /// <summary>
        /// Which fields are filled depends on Kind. Count holds gift months, a mystery batch size
        /// or raid viewers. Id holds a message id, or the removed message's id for Delete.
        /// </summary>
        public class Line
        {
            public Kind Kind;
            public string Login = "", Display = "", Text = "", Color = "";
            public int Months, Tier;
            public int Bits, Count;
            public bool Broadcaster, Mod, Vip, Sub, Founder, First, Action, Ban;
            public string Id = "", Target = "";
            public bool Demo;
        }

        /// <summary>
        /// Guards only the inbox queue; the other static fields rely on volatile or single-writer
        /// use.
        /// </summary>
        static readonly object lk = new object();
        static readonly Queue<Line> inbox = new Queue<Line>();
        static Thread thread;
        static volatile bool stop;
        static volatile string channel = "";
        static volatile string status = "";
        static volatile bool connected;
        /// <summary>
        /// Set by the reader thread; Stop closes it so that a blocked read returns right away
        /// instead of waiting for the receive timeout.
        /// </summary>
        static TcpClient client;

        /// <summary>
        /// Incremented by the reader thread outside the lock.
        /// </summary>
        public static int Received;
        public static bool Connected { get { return connected; } }
        public static string Channel { get { return channel; } }
        public static string Status { get { return status; } }
        public static bool Running { get { return thread != null && thread.IsAlive; } }

        // "https://twitch.tv/SomeUser" -> "someuser"
        public static string Clean(string s)
        {
            // Example: "#Some_User!" becomes "#some_user!", then the trim gives "some_user!", and
            // the character filter drops the "!" to leave "some_user".
            s = (s ?? "").Trim().ToLowerInvariant();
            int u = s.LastIndexOf("twitch.tv/", StringComparison.Ordinal);
            // 10 is the length of "twitch.tv/", so only the text after the last occurrence is
            // kept.
            if (u >= 0) s = s.Substring(u + 10);
            s = s.Trim('/', '#', '@', ' ');
            int cut = s.IndexOfAny(new[] { '/', '?' });
            if (cut >= 0) s = s.Substring(0, cut);
            var sb = new StringBuilder();
            foreach (char c in s) if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_') sb.Append(c);
            return sb.Length > 25 ? sb.ToString(0, 25) : sb.ToString();  // twitch caps channel names at 25
        }

        public static void Start(string ch)
        {
            ch = Clean(ch);
            // A name shorter than 3 characters after cleaning stops any running reader and sets
            // the status to "no channel".
            if (ch.Length < 3) { Stop(); status = "no channel"; return; }
            // The same channel while running is a no-op, so repeated calls do not drop the
            // connection.
            if (Running && ch == channel) return;
            Stop();
            channel = ch;
            // The stop flag is cleared only after Stop has set it, waited and returned; clearing
            // it earlier would let the old loop keep running.
            stop = false;
            status = "connecting";
            thread = new Thread(Run) { IsBackground = true, Name = "VCB Twitch" };
            thread.Start();
        }

        public static void Stop()
        {
            stop = true;
            connected = false;
            // Closing the client makes a blocking read on the reader thread fail, so the Join
            // below does not wait on the network.
            try { if (client != null) client.Close(); } catch { }
            client = null;
            var t = thread;
            thread = null;
            // Waits at most 1.5 seconds; a thread still alive after that is simply dropped, since
            // it runs in the background.
            try { if (t != null && t.IsAlive) t.Join(1500); } catch { }
            status = "off";
        }

        public static bool TryTake(out Line l)
        {
            lock (lk) { if (inbox.Count > 0) { l = inbox.Dequeue(); return true; } }
            l = null;
            return false;
        }

        // Demo use: put a line straight onto the inbox from the game thread.
        public static void Inject(Line l)
        {
            // When the queue is full, the injected line is discarded, whereas Put discards the
            // oldest line instead.
            lock (lk) { if (inbox.Count < 2000) inbox.Enqueue(l); }
        }

        static void Put(Line l)
        {
            lock (lk)
            {
                // Caps the queue at 2000 lines by dropping the oldest, so a game thread that stops
                // draining cannot grow memory.
                if (inbox.Count >= 2000) inbox.Dequeue();
                inbox.Enqueue(l);
            }
            Received++;
        }

        // ---------------------------------------------------------------- connection

        static void Run()
        {
            // The retry delay in seconds: 2, 4, 8, 16, 32, then capped at 60. It resets to 2 once
            // a join is confirmed.
            int backoff = 2;
            var rnd = new Random();
            while (!stop && thread == Thread.CurrentThread)
            {
                // A snapshot of the channel; the read loop ends as soon as the channel field
                // differs from it.
                string ch = channel;
                try
                {
                    status = "connecting";
                    using (var tc = new TcpClient())
                    {
                        client = tc;
                        tc.ReceiveTimeout = 360000;  // Twitch PINGs every ~5 min; 6 is a dead link
                        tc.SendTimeout = 10000;
                        var iar = tc.BeginConnect("irc.chat.twitch.tv", 6667, null, null);
                        // Connecting is bounded to 10 seconds; the timeout goes through the catch
                        // and the usual retry delay.
                        if (!iar.AsyncWaitHandle.WaitOne(10000)) throw new IOException("timeout");
                        tc.EndConnect(iar);
                        using (var stream = tc.GetStream())
                        using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
                        using (var wtr = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true })
                        {
                            // Requests the tags and commands capabilities, without which the @-tag
                            // prefixes and the USERNOTICE, CLEARCHAT and CLEARMSG lines that Parse
                            // reads would not arrive.
                            wtr.WriteLine("CAP REQ :twitch.tv/tags twitch.tv/commands");
                            wtr.WriteLine("PASS SCHMOOPIIE");                         // any password, Twitch ignores it
                            // A random five-digit suffix gives each connection its own anonymous
                            // nick.
                            wtr.WriteLine("NICK justinfan" + rnd.Next(10000, 99999)); // anonymous, read-only
                            wtr.WriteLine("JOIN #" + ch);

                            string l;
                            while (!stop && ch == channel && thread == Thread.CurrentThread && (l = reader.ReadLine()) != null)
                            {
                                // The reply echoes everything after "PING", so "PING :x" is
                                // answered with "PONG :x".
                                if (l.StartsWith("PING", StringComparison.Ordinal)) { wtr.WriteLine("PONG" + l.Substring(4)); continue; }
                                if (IsReconnect(l)) break;  // Twitch asks for a restart
                                // Numeric 366, the end of the names list, or the echo of our own
                                // JOIN confirms membership; this is the only place the delay
                                // resets.
                                if (!connected && (l.Contains(" 366 ") || l.Contains(" JOIN #")))
                                {
                                    connected = true;
                                    status = "connected";
                                    backoff = 2;
                                }
                                // A parse failure is swallowed, so one malformed line cannot drop
                                // the connection.
                                try { Parse(l); } catch { }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors caused by Stop closing the client are not reported as an error
                    // status.
                    if (!stop && thread == Thread.CurrentThread) status = "error: " + e.Message;
                }
                if (thread != Thread.CurrentThread) return;
                connected = false;
                client = null;
                if (stop) break;
                // A status still reading "connected" means the read loop ended without an
                // exception, such as on RECONNECT or end of stream.
                if (status == "connected") status = "reconnecting";
                // Sleeps in 100 ms slices, so Stop never waits more than about 100 ms for the
                // delay to finish.
                for (int i = 0; i < backoff * 10 && !stop; i++) Thread.Sleep(100);  // backoff, but stoppable
                backoff = Math.Min(60, backoff * 2);
            }
            if (thread == Thread.CurrentThread) connected = false;
        }

        static bool IsReconnect(string l)
        {
            string[] parts = l.Split(' ');
            int i = 0;
            if (i < parts.Length && parts[i].StartsWith("@", StringComparison.Ordinal)) i++;
            if (i < parts.Length && parts[i].StartsWith(":", StringComparison.Ordinal)) i++;
            return i < parts.Length && parts[i] == "RECONNECT";
        }

        // ---------------------------------------------------------------- parsing

        // @badges=subscriber/12;color=#00FF7F;display-name=Name;first-msg=0;user-id=42;
        //  :login!login@login.tmi.twitch.net PRIVMSG #chan :hello world
        static void Parse(string raw)
        {
            // IRCv3 message tags, taken from the @ prefix and split on ";" into key=value pairs.
            var tags = new Dictionary<string, string>();
            string rest = raw;
            if (rest.StartsWith("@", StringComparison.Ordinal))
            {
                int sp = rest.IndexOf(' ');
                // A tag block with nothing after it carries no command and is ignored.
                if (sp < 0) return;
                foreach (var kv in rest.Substring(1, sp - 1).Split(';'))
                {
                    int eq = kv.IndexOf('=');
                    // Entries without "=" or with an empty key are skipped; values are unescaped.
                    if (eq > 0) tags[kv.Substring(0, eq)] = Unescape(kv.Substring(eq + 1));
                }
                rest = rest.Substring(sp + 1);
            }

            string prefix = "";
            if (rest.StartsWith(":", StringComparison.Ordinal))
            {
                int sp = rest.IndexOf(' ');
                if (sp < 0) return;
                prefix = rest.Substring(1, sp - 1);
                rest = rest.Substring(sp + 1);
            }
            string body = "";
            int colon = rest.IndexOf(" :", StringComparison.Ordinal);
            // Everything after the first " :" is the trailing parameter, such as message text or a
            // NOTICE body; the head before it holds the command.
            if (colon >= 0) { body = rest.Substring(colon + 2); rest = rest.Substring(0, colon); }
            string[] head = rest.Split(' ');
            string cmd = head.Length > 0 ? head[0] : "";
            // The login comes from the prefix before "!", or from the login tag when the prefix
            // has no "!".
            string login = prefix.Contains("!") ? prefix.Substring(0, prefix.IndexOf('!')) : T(tags, "login");

            switch (cmd)
            {
                case "PRIVMSG":
                {
                    var m = Who(tags, login);
                    m.Kind = Kind.Msg;
                    m.Id = T(tags, "id");
                    if (body.StartsWith("\u0001ACTION ", StringComparison.Ordinal))  // /me
                    {
                        m.Action = true;
                        body = body.Substring(8).TrimEnd('\u0001');
                    }
                    m.Text = body;
                    int bits; if (int.TryParse(T(tags, "bits"), out bits)) m.Bits = bits;
                    m.First = T(tags, "first-msg") == "1";
                    Put(m);
                    break;
                }
                case "USERNOTICE":
                {
                    string mid = T(tags, "msg-id");
                    var m = Who(tags, login);
                    m.Text = body;  // an attached chat message, if any
                    if (mid == "sub" || mid == "resub")
                    {
                        m.Kind = Kind.Sub;
                        // "sub" carries cumulative-months=1; "resub" carries the running total
                        int total; if (int.TryParse(T(tags, "msg-param-cumulative-months"), out total)) m.Months = Math.Max(m.Months, total);
                        m.Sub = true;
                        // Guarantees at least one month when neither the tags nor the badges gave
                        // a count.
                        if (m.Months < 1) m.Months = 1;
                    }
                    else if (mid == "subgift" || mid == "anonsubgift")
                    {
                        m.Kind = Kind.Gift;   // ONE gift. Twitch sends a mystery gift as a command with the whole count, then this per recipient
                        // msg-param-recipient-user-name is the LOGIN; the display name rides separately
                        m.Target = T(tags, "msg-param-recipient-user-name");
                        m.Text = T(tags, "msg-param-recipient-display-name");
                        // For a gift, Count holds the gifted months, not a number of gifts.
                        int months; if (int.TryParse(T(tags, "msg-param-months"), out months)) m.Count = months;
                    }
                    else if (mid == "submysterygift")
                    {
                        m.Kind = Kind.Info;   // a whole batch up front; each gift's own event follows with the recipient named
                        int n; if (int.TryParse(T(tags, "msg-param-mass-gift-count"), out n)) m.Count = n;
                        m.Text = T(tags, "system-msg");
                    }
                    else if (mid == "raid")
                    {
                        m.Kind = Kind.Raid;
                        int viewers; if (int.TryParse(T(tags, "msg-param-viewerCount"), out viewers)) m.Count = viewers;
                        // A raid names the raiding channel, falling back to the sender's display
                        // name and login when the tags are empty.
                        m.Display = T(tags, "msg-param-displayName", m.Display);
                        m.Login = T(tags, "msg-param-login", m.Login);
                    }
                    else break;
                    Put(m);
                    break;
                }
                case "CLEARCHAT":
                {
                    string who = (body ?? "").Trim();
                    // an empty body is the whole chat being wiped; otherwise it names the person
                    var c = new Line { Kind = string.IsNullOrEmpty(body) ? Kind.Clear : Kind.ClearUser, Login = who.ToLowerInvariant() };
                    // A user clear carrying ban-duration is a timeout; one without it is recorded
                    // as a ban.
                    c.Ban = c.Kind == Kind.ClearUser && !tags.ContainsKey("ban-duration");  // a timeout carries a duration
                    Put(c);
                    break;
                }
                case "CLEARMSG":
                    // Deletion targets a single message by id, which matches the Id stored on
                    // earlier Msg lines.
                    Put(new Line { Kind = Kind.Delete, Id = T(tags, "target-msg-id"), Login = T(tags, "login") });
                    break;
                case "NOTICE":
                    // NOTICE lines only update the status text; nothing is queued.
                    if (!string.IsNullOrEmpty(body)) status = "twitch: " + body;
                    break;
            }
        }

        static Line Who(Dictionary<string, string> tags, string login)
        {
            var l = new Line();
            l.Login = (login ?? "").ToLowerInvariant();
            // The display name falls back to the lowercased login when the tag is missing or
            // empty.
            l.Display = T(tags, "display-name", l.Login);
            l.Color = T(tags, "color");
            string badges = T(tags, "badges"), info = T(tags, "badge-info");
            foreach (string b in badges.Split(','))
            {
                int slash = b.IndexOf('/');
                string name = slash > 0 ? b.Substring(0, slash) : b;
                int ver = 0; if (slash > 0) int.TryParse(b.Substring(slash + 1), out ver);
                switch (name)
                {
                    case "broadcaster": l.Broadcaster = true; break;
                    case "moderator": l.Mod = true; break;
                    case "vip": l.Vip = true; break;
                    case "founder": l.Founder = true; l.Sub = true; break;
                    // The tier comes from the badge version: 3000 or more gives 3, 2000 or more
                    // gives 2, else 1. Months use version mod 1000 only if still 0;
                    // "subscriber/2012" gives tier 2 and 12 months, "subscriber/3000" gives tier 3
                    // and 1 month.
                    case "subscriber": l.Sub = true; l.Tier = ver >= 3000 ? 3 : ver >= 2000 ? 2 : 1; if (l.Months == 0) l.Months = Math.Max(1, ver % 1000); break;
                }
            }
            // badge-info carries the exact month count and overrides the estimate from the badge,
            // so "subscriber/27" sets 27.
            foreach (string bi in info.Split(','))
            {
                int slash = bi.IndexOf('/');
                if (slash <= 0) continue;
                string name = bi.Substring(0, slash);
                if (name == "subscriber" || name == "founder")
                {
                    int months;
                    if (int.TryParse(bi.Substring(slash + 1), out months)) l.Months = Math.Max(1, months);
                }
            }
            if (T(tags, "mod") == "1") l.Mod = true;
            return l;
        }

        static string T(Dictionary<string, string> tags, string k, string def = "")
        {
            string v;
            // Missing and empty tags both yield the default, so callers never receive an empty
            // value unless the default is empty.
            return tags.TryGetValue(k, out v) && !string.IsNullOrEmpty(v) ? v : def;
        }

        /// <summary>
        /// Reverses IRCv3 tag escaping: "a\sb\:c" becomes "a b;c". Other escaped characters are
        /// kept as they are, and a lone trailing backslash stays.
        /// </summary>
        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    switch (n)
                    {
                        case 's': sb.Append(' '); break;
                        case ':': sb.Append(';'); break;
                        case '\\': sb.Append('\\'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'n': sb.Append('\n'); break;
                        default: sb.Append(n); break;
                    }
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
