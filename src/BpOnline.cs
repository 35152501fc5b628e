/*
 * Downloads blueprints from the web and stores them as files under Imports.Dir. All HTTP traffic
 * goes through Get, which allows four requests at once and queues the rest. Tick must be called
 * regularly: it runs finished callbacks, starts queued requests and polls the Downloads folder.
 * Thunderstore package data is pulled from JSON with regular expressions, and the chosen zip is
 * extracted by ImportZip. For valheimians.com, build lists are scraped from HTML, and the file
 * itself is downloaded in the browser and picked up by WatchTick. A small texture cache serves
 * preview images through the same queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace ValheimAnno
{
    /// <summary>
    /// Online blueprint imports (Thunderstore + valheimians.com).
    ///
    /// Thunderstore: GET thunderstore.io/api/experimental/package/{ns}/{name}/ and
    /// download latest.download_url. Any package that bundles .blueprint files imports.
    ///
    /// valheimians.com: the build list is read from the site's HTML; a build is
    /// downloaded in the browser and picked up from the Downloads folder.
    /// Every request sets the plugin's own User-Agent.
    ///
    /// Every import ends up in a folder under Imports.Dir, which Imports.Reload
    /// scans, so downloads are indistinct from hand-made blueprints.
    /// </summary>
    public static class BpOnline
    {
        /// <summary>
        /// A started request paired with the callback that Tick runs once the request is done.
        /// </summary>
        private class Req
        {
            public UnityWebRequest W;
            public Action<UnityWebRequest> Done;
        }

        /// <summary>
        /// Max simultaneous web requests. Anything over the cap queues.
        /// </summary>
        private const int MaxParallel = 4;
        /// <summary>
        /// Requests in flight, polled by Tick. Only Get adds to it and only Tick removes from it.
        /// </summary>
        private static readonly List<Req> reqs = new List<Req>();
        /// <summary>
        /// URL and callback pairs waiting for a free slot. They are started in FIFO order by Tick.
        /// </summary>
        private static readonly List<KeyValuePair<string, Action<UnityWebRequest>>> waiting
            = new List<KeyValuePair<string, Action<UnityWebRequest>>>();

        /// <summary>
        /// Starts or queues a GET. The callback never runs inside this call, only later from Tick,
        /// and the request object is disposed right after the callback returns. Passing now = true
        /// skips the cap, so reqs can hold more than four entries.
        /// </summary>
        public static void Get(string url, Action<UnityWebRequest> done, bool now = false)
        {
            if (!now && reqs.Count >= MaxParallel)
            {
                waiting.Add(new KeyValuePair<string, Action<UnityWebRequest>>(url, done));
                return;
            }
            var w = UnityWebRequest.Get(url);
            try { w.SetRequestHeader("User-Agent", UserAgent); } catch (Exception ex) { Plugin.Quiet(ex, "BpOnline.UA"); }
            // Seconds. A timed-out request finishes with a non-success result, so Ok returns false
            // in its callback.
            w.timeout = 60;
            w.SendWebRequest();
            reqs.Add(new Req { W = w, Done = done });
        }

        /// <summary>
        /// True only for a completed, successful transfer that has a download handler. Every
        /// callback checks this before reading data.
        /// </summary>
        private static bool Ok(UnityWebRequest w)
        {
            return w.result == UnityWebRequest.Result.Success && w.downloadHandler != null;
        }

        /// <summary>DownloadProgress 0..1 of a started request, or -1 if unknown.</summary>
        public static float Progress(string url)
        {
            // Matches the exact URL string. Requests still in the waiting queue are not in reqs,
            // so they also report −1.
            foreach (var r in reqs) if (r.W.url == url) return r.W.downloadProgress;
            return -1f;
        }

        /// <summary>
        /// Runs completions, then fills free slots from the queue, then polls the watch folder.
        /// </summary>
        public static void Tick()
        {
            // Walks backward so that RemoveAt does not skip entries. Requests that a callback
            // starts are appended at the end and are not visited again in this pass.
            for (int i = reqs.Count - 1; i >= 0; i--)
            {
                var r = reqs[i];
                if (!r.W.isDone) continue;
                reqs.RemoveAt(i);
                // A throwing callback is logged as a warning, and the request is still disposed.
                try { r.Done(r.W); } catch (Exception ex) { Plugin.Warn("Online: " + ex.Message); }
                r.W.Dispose();
            }
            // Refills only up to four running requests. Now is passed as true because the slot
            // check has already been made here.
            while (waiting.Count > 0 && reqs.Count < MaxParallel)
            {
                var item = waiting[0];
                waiting.RemoveAt(0);
                Get(item.Key, item.Value, true);
            }
            // Errors from the folder watch are caught here so they never stop the request
            // processing above.
            try { WatchTick(); } catch (Exception ex) { Plugin.Quiet(ex, "BpOnline.Watch"); }
        }

        // ---------------- picture cache ------------------------------------

        private static readonly Dictionary<string, Texture2D> images = new Dictionary<string, Texture2D>();
        /// <summary>
        /// URLs with a fetch in flight, so that repeated calls for the same image, for example from
        /// UI code, start only one download.
        /// </summary>
        private static readonly HashSet<string> imgLoading = new HashSet<string>();

        public static string UserAgent => "ValheimCityBuilder/1.8.0";

        /// <summary>Returns the image, or null while it loads or if it failed.</summary>
        public static Texture2D Image(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            Texture2D tex;
            // A cached null also returns here, so a failed image is never fetched again for the
            // rest of the session.
            if (images.TryGetValue(url, out tex)) return tex;
            if (imgLoading.Add(url))
                Get(url, w =>
                {
                    Texture2D t = null;
                    if (Ok(w))
                    {
                        // 2×2 is only a starting size. LoadImage resizes the texture to the
                        // decoded picture, and an undecodable payload destroys it.
                        t = new Texture2D(2, 2, TextureFormat.RGB24, false);
                        if (!t.LoadImage(w.downloadHandler.data)) { UnityEngine.Object.Destroy(t); t = null; }
                        else t.wrapMode = TextureWrapMode.Clamp;
                    }
                    images[url] = t; // null remembered too, so we don't retry every frame
                    imgLoading.Remove(url);
                });
            return null;
        }

        // ---------------- Thunderstore packages ----------------------------

        // Thunderstore ids (namespace/name) fetched by default; more come from
        // the OnlinePacks setting.
        private static readonly string[] DefaultPacks = { "PackAuthor/BiomeBlueprints" };

        [Serializable] public class TsVer
        {
            public string version_number, description, icon, download_url, website_url;
            public int downloads;
        }
        [Serializable] public class TsPkg
        {
            public string @namespace, name, full_name;
            public TsVer latest;
        }

        public class Pack
        {
            public string Ns, Name;
            public TsPkg Info;
            public string State = ""; // "loading", "error" or "" when ready
            public string Error;
            public bool Downloading;
            public string Folder => Path.Combine(Imports.Dir, Ns + "-" + Name);
            /// <summary>
            /// Counts blueprint files anywhere under the pack folder, using IsBp. A missing folder
            /// or any IO error gives 0.
            /// </summary>
            public int Installed
            {
                get
                {
                    try { return Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.*", SearchOption.AllDirectories).Count(IsBp) : 0; }
                    catch { return 0; }
                }
            }
            /// <summary>Version number of the zip we last imported here (.version marker).</summary>
            public string InstalledVersion
            {
                get
                {
                    try { var v = Path.Combine(Folder, ".version"); return File.Exists(v) ? File.ReadAllText(v).Trim() : null; }
                    catch { return null; }
                }
            }
        }

        public static readonly List<Pack> Packs = new List<Pack>();
        public static string Status = "";

        /// <summary>
        /// The first call or a forced call rebuilds the list from the default ids plus the setting
        /// and fetches every pack. Otherwise it only retries packs whose last fetch failed.
        /// </summary>
        public static void LoadPacks(bool force = false)
        {
            if (Packs.Count > 0 && !force)
            {
                foreach (var p in Packs) if (p.State == "error") Fetch(p);
                return;
            }
            Packs.Clear();
            var ids = new List<string>(DefaultPacks);
            try
            {
                if (Plugin.OnlinePacks != null && !string.IsNullOrEmpty(Plugin.OnlinePacks.Value))
                    foreach (var raw in Plugin.OnlinePacks.Value.Split(new[] { ',', ';' }))
                    {
                        // Entries are separated by ',' or ';' and may use '-' instead of '/'. For
                        // example, "Foo-Bar" becomes "Foo/Bar". "Foo-Bar-Baz" becomes three parts,
                        // and an empty entry becomes one part, so both are dropped by the two-part
                        // test.
                        var id = raw.Trim().Replace('-', '/');
                        // Duplicates are dropped with a case-sensitive comparison, so ids that
                        // differ only in case both stay.
                        if (id.Split('/').Length == 2 && !ids.Contains(id)) ids.Add(id);
                    }
            }
            catch (Exception ex) { Plugin.Quiet(ex, "BpOnline.Packs"); }
            foreach (var id in ids)
            {
                var parts = id.Split('/');
                var p = new Pack { Ns = parts[0], Name = parts[1] };
                Packs.Add(p);
                Fetch(p);
            }
        }

        /// <summary>
        /// Sets the pack to loading and queues the package request. The callback leaves State as ""
        /// (ready) only when parsing produced a latest release, and otherwise sets "error" with a
        /// message.
        /// </summary>
        private static void Fetch(Pack p)
        {
            p.State = "loading";
            p.Error = null;
            Get("https://thunderstore.io/api/experimental/package/" + p.Ns + "/" + p.Name + "/", w =>
            {
                if (!Ok(w))
                {
                    p.State = "error";
                    // The HTTP status code plus Unity's error text. For a network failure the code
                    // is typically 0.
                    p.Error = w.responseCode + " " + w.error;
                    Plugin.Warn("Thunderstore " + p.Name + ": " + p.Error);
                    return;
                }
                var txt = w.downloadHandler.text;
                try { p.Info = ParseTs(txt); }
                catch (Exception ex) { p.Error = "json " + ex.Message; }
                // Covers both a parse exception and a reply that has no usable latest block.
                p.State = p.Info != null && p.Info.latest != null ? "" : "error";
                if (p.State == "error")
                {
                    // A parse exception message takes priority. Otherwise up to the first 120
                    // characters of the reply are kept to show what came back.
                    if (p.Error == null) p.Error = "no data: " + (txt.Length > 120 ? txt.Substring(0, 120) : txt);
                    Plugin.Warn("Thunderstore " + p.Name + ": " + p.Error);
                }
            });
        }

        // ---- tolerant JSON scraping instead of a full parser ----

        private static string JStr(string t, string key, int from)
        {
            // Finds the first occurrence of "key": at or after the given position whose value is a
            // quoted string (with backslash escapes) or a number. Group 1 holds the raw value, and
            // group 2 holds the string without its quotes. If a key's value is of another type,
            // such as null or an object, that occurrence does not match and a later occurrence of
            // the same key is used.
            var m = new Regex("\"" + key + "\"\\s*:\\s*(\"((?:[^\"\\\\]|\\\\.)*)\"|-?[0-9.]+)").Match(t, Mathf.Max(0, from));
            if (!m.Success) return null;
            // Numbers are returned as text, for example "downloads": 1234 gives "1234".
            if (!m.Groups[2].Success || !m.Groups[1].Value.StartsWith("\""))
                return m.Groups[1].Value; // number
            try { return Regex.Unescape(m.Groups[2].Value); } catch { return m.Groups[2].Value; }
        }

        /// <summary>Pulls the "latest" release block out of the big package JSON (avoids a real parser).</summary>
        public static TsPkg ParseTs(string t)
        {
            // Without a "latest" key nothing is parsed. The package fields come from the first
            // matches in the whole text, and the version fields from the first matches after
            // "latest".
            var l = t.IndexOf("\"latest\"");
            if (l < 0) return null;
            var pg = new TsPkg { @namespace = JStr(t, "namespace", 0), name = JStr(t, "name", 0), full_name = JStr(t, "full_name", 0) };
            var v = new TsVer
            {
                version_number = JStr(t, "version_number", l), description = JStr(t, "description", l),
                icon = JStr(t, "icon", l), download_url = JStr(t, "download_url", l), website_url = JStr(t, "website_url", l)
            };
            // A missing or non-integer downloads value leaves 0.
            int.TryParse(JStr(t, "downloads", l) ?? "0", out int d);
            v.downloads = d;
            // A release with no download URL counts as absent, and Fetch then reports the pack as
            // an error.
            pg.latest = v.download_url != null ? v : null;
            return pg;
        }

        /// <summary>
        /// Downloads the latest zip of a fetched pack into its folder, records the version and
        /// rescans imports. It does nothing while a download of the same pack is running or before
        /// package data exists.
        /// </summary>
        public static void Download(Pack p)
        {
            // The Downloading flag blocks repeat clicks. It is cleared at the start of the
            // callback, whatever the outcome.
            if (p.Info == null || p.Info.latest == null || p.Downloading) return;
            p.Downloading = true;
            Status = "Downloading " + p.Name + "...";
            Features.Use("bp.online_thunderstore");
            Get(p.Info.latest.download_url, w =>
            {
                p.Downloading = false;
                if (!Ok(w))
                {
                    Status = "Download failed: " + w.error;
                    AnnoMode.Toast(Status);
                    return;
                }
                // Files already in the folder are overwritten, but files absent from the new zip
                // stay. An exception here ends the callback before the version marker and the
                // rescan, and Tick logs it.
                var n = ImportZip(w.downloadHandler.data, p.Folder);
                try { File.WriteAllText(Path.Combine(p.Folder, ".version"), p.Info.latest.version_number); }
                catch (Exception ex) { Plugin.Quiet(ex, "BpOnline.Version"); }
                // Rescans after the files and the marker are written, so the new blueprints appear
                // right away.
                Imports.Reload();
                Status = n > 0 ? n + " blueprints from " + p.Name + " are ready" : "No blueprint files in " + p.Name;
                AnnoMode.Toast(Status);
            }, now: true);
        }

        // ---------------- general zip import --------------------------------

        public static bool IsBp(string f)
        {
            // Compares lowercased extensions, so "House.BLUEPRINT" counts.
            var e = Path.GetExtension(f).ToLowerInvariant();
            return e == ".blueprint" || e == ".vbuild";
        }

        /// <summary>
        /// Replaces characters that are invalid in file names with '_', then trims spaces and
        /// leading dots. For example, ".." becomes "", which ImportZip treats as no subfolder.
        /// </summary>
        private static string SafeName(string s)
        {
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Trim().TrimStart('.');
        }

        /// <summary>
        /// Extract blueprint files from a zip. Preview pictures only count when their
        /// base name matches a blueprint in the same archive (so you get
        /// "wagon.png" next to "wagon.blueprint" in the tile grid).
        /// </summary>
        public static int ImportZip(byte[] data, string folder)
        {
            // Makes two passes. The first collects the base names of all blueprint entries,
            // compared case-insensitively. The second writes each blueprint, plus each .png or
            // .jpg whose base name is in that set, anywhere in the archive. It returns only the
            // number of blueprint files written.
            int n = 0;
            using (var ms = new MemoryStream(data))
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in zip.Entries)
                    if (IsBp(e.Name)) names.Add(Path.GetFileNameWithoutExtension(e.Name));
                foreach (var e in zip.Entries)
                {
                    // Directory entries have an empty Name. Entries larger than 50 MiB
                    // uncompressed are skipped.
                    if (string.IsNullOrEmpty(e.Name) || e.Length > 50 * 1024 * 1024) continue;
                    var ext = Path.GetExtension(e.Name).ToLowerInvariant();
                    bool isBp = IsBp(e.Name);
                    bool isPic = (ext == ".png" || ext == ".jpg") && names.Contains(Path.GetFileNameWithoutExtension(e.Name));
                    if (!isBp && !isPic) continue;
                    // keep the archive's own subfolder if there is one
                    var dirParts = e.FullName.Replace('\\', '/').Split('/');
                    // Only the entry's immediate parent folder is kept. For example,
                    // "x/blueprints/houses/wagon.blueprint" goes to folder/houses, while
                    // "x/blueprints/wagon.blueprint" goes to the pack folder because its parent is
                    // "blueprints".
                    var sub = dirParts.Length >= 2 ? SafeName(dirParts[dirParts.Length - 2]) : "";
                    if (sub.Equals("blueprints", StringComparison.OrdinalIgnoreCase) || sub.Equals("config", StringComparison.OrdinalIgnoreCase))
                        sub = ""; // keep them in the pack folder itself, nesting just clutters
                    var dir = sub.Length > 0 ? Path.Combine(folder, sub) : folder;
                    Directory.CreateDirectory(dir);
                    // File.Create overwrites, so two entries with the same name and the same
                    // parent folder name end as one file, the last written.
                    var dest = Path.Combine(dir, SafeName(e.Name));
                    using (var s = e.Open())
                    using (var fs = File.Create(dest)) s.CopyTo(fs);
                    if (isBp) n++;
                }
            }
            return n;
        }

        // ---------------- valheimians.com -----------------------------------
        // The build list is read from the site's list page; a build is downloaded
        // in the browser and picked up from the Downloads folder (see WatchTick).

        public static int Imported;
        public static int VhTotal;
        public static readonly List<VhBuild> VhList = new List<VhBuild>();
        public static string VhState = "";
        public static int VhPage = 1;
        public static string VhOrder = "order_downloads";
        public static string VhQuery = "";

        public class VhBuild
        {
            public string Slug, Title;
            public string Image;
            public string Author, Subject; // Subject = the site's tag line
            public string Downloads;
            public string Url => "https://www.valheimians.com/build/" + Slug + "/";
        }

        /// <summary>
        /// For example, page 2, order "order_downloads" and query "long house" add
        /// "&amp;p=2&amp;keywords=long%20house". Page 1 adds no page parameter, and an empty query
        /// adds no keywords.
        /// </summary>
        public static string VhListUrl(int page, string order, string q)
        {
            var u = "https://www.valheimians.com/builds/?share=downloadable&order=" + order;
            if (page > 1) u += "&p=" + page;
            if (!string.IsNullOrEmpty(q)) u += "&keywords=" + Uri.EscapeDataString(q.Trim());
            return u;
        }

        /// <summary>Fetches one list page with the current order and search words.</summary>
        public static void VhLoad(int page)
        {
            // Only one list load at a time. Calls made while loading are ignored rather than
            // queued.
            if (VhState == "loading") return;
            VhState = "loading";
            VhPage = Mathf.Max(1, page);
            Features.Use("bp.online_valheimians");
            Get(VhListUrl(VhPage, VhOrder, VhQuery), w =>
            {
                // On failure the previous list and total stay as they were, and only the state
                // changes.
                if (!Ok(w)) { VhState = "error"; return; }
                VhList.Clear();
                VhList.AddRange(ParseVh(w.downloadHandler.text, out VhTotal));
                VhState = "";
            }, now: true);
        }

        /// <summary>
        /// Null becomes empty. Otherwise it trims, then decodes HTML entities such as "&amp;amp;".
        /// </summary>
        private static string Dec(string s)
        {
            return WebUtility.HtmlDecode((s ?? "").Trim());
        }

        /// <summary>Reads the build cards and the total count out of a list page.</summary>
        public static List<VhBuild> ParseVh(string html, out int total)
        {
            var list = new List<VhBuild>();
            total = 0;
            // Total count from text such as "of 1,234</p>", with commas removed to give 1234. If
            // it is missing, total stays 0.
            var tm = Regex.Match(html, "of\\s+([\\d,]+)\\s*</p>");
            if (tm.Success) int.TryParse(tm.Groups[1].Value.Replace(",", ""), out total);
            // Chunk 0 is the page before the first card and is skipped. Each later chunk is cut at
            // its first "</li>" so patterns do not match into the next card.
            var cards = Regex.Split(html, "class=\"resource r-data");
            for (int i = 1; i < cards.Length; i++)
            {
                var c = cards[i];
                int end = c.IndexOf("</li>");
                if (end > 0) c = c.Substring(0, end);
                var slug = Regex.Match(c, "href=\"/build/([^/\"]+)/\"");
                if (!slug.Success) continue;
                var b = new VhBuild { Slug = slug.Groups[1].Value };
                var m = Regex.Match(c, "class=\"r-title\"[^>]*>([^<]+)<");
                // A missing title falls back to the slug with hyphens as spaces, for example
                // "viking-longhouse" becomes "viking longhouse".
                b.Title = m.Success ? Dec(m.Groups[1].Value) : b.Slug.Replace('-', ' ');
                // Only https images ending in .jpg or .jpeg are taken. Other cards keep a null
                // Image.
                m = Regex.Match(c, "<img\\s+src=\"(https://[^\"]+\\.jpe?g)\"");
                if (m.Success) b.Image = m.Groups[1].Value;
                m = Regex.Match(c, "class=\"r-subject\">\\s*([^<]+?)\\s*</div>");
                if (m.Success) b.Subject = Dec(m.Groups[1].Value);
                m = Regex.Match(c, "class=\"activity_name[^\"]*\"[^>]*>(?:\\s*<img[^>]*>)?\\s*([^<]+)</a>");
                if (m.Success) b.Author = Dec(m.Groups[1].Value);
                m = Regex.Match(c, "title=\"downloads\"></i>\\s*<span>([^<]+)</span>");
                if (m.Success) b.Downloads = Dec(m.Groups[1].Value);
                list.Add(b);
            }
            return list;
        }

        // ---------------- valheimians.com download --------------------------

        public static float WatchUntil;
        private static DateTime watchStart;
        private static float watchNext;
        public static string WatchDirOverride;
        private static readonly HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, long> sizes = new Dictionary<string, long>();

        /// <summary>
        /// The override wins. Otherwise it is the Downloads folder under the user profile, or null
        /// if that path cannot be built.
        /// </summary>
        public static string DownloadsDir
        {
            get
            {
                if (!string.IsNullOrEmpty(WatchDirOverride)) return WatchDirOverride;
                try { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"); }
                catch { return null; }
            }
        }

        /// <summary>
        /// Uses unscaled time, so the watch runs out even while game time is paused or slowed.
        /// </summary>
        public static bool Watching => Time.unscaledTime < WatchUntil;

        /// <summary>Opens the build page in the browser and watches the Downloads folder for the file.</summary>
        public static void Open(VhBuild b)
        {
            Application.OpenURL(b.Url);
            StartWatch();
            Status = "Opened " + b.Title + " in your browser. Press Download there, it shows up here by itself.";
        }

        public static void StartWatch()
        {
            if (!Watching)
            {
                // The baseline is reset only when no watch is running. Calling again during a
                // watch just extends it. The 5-second margin accepts files written just before the
                // call.
                watchStart = DateTime.UtcNow.AddSeconds(-5);
                seen.Clear();
                sizes.Clear();
            }
            // The watch lasts 300 seconds from the latest call and is extended again by each
            // successful import.
            WatchUntil = Time.unscaledTime + 300f;
        }

        private static void WatchTick()
        {
            // Polls at most once per second of unscaled time.
            if (!Watching || Time.unscaledTime < watchNext) return;
            watchNext = Time.unscaledTime + 1f;
            var dir = DownloadsDir;
            if (dir == null || !Directory.Exists(dir)) return;
            bool any = false;
            // Only top-level files are checked, and subfolders are ignored.
            foreach (var f in Directory.GetFiles(dir))
            {
                var ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext != ".blueprint" && ext != ".vbuild" && ext != ".zip") continue;
                if (seen.Contains(f)) continue;
                var fi = new FileInfo(f);
                // Files older than the watch start are marked seen once so they are not checked
                // again.
                if (fi.LastWriteTimeUtc < watchStart) { seen.Add(f); continue; }
                long last;
                // A file is imported only after two polls see the same length. For example,
                // lengths 0, 5000 and 5000 on three ticks import on the third.
                if (!sizes.TryGetValue(f, out last) || last != fi.Length) { sizes[f] = fi.Length; continue; } // still being written
                // Marked seen before importing, so a file whose import throws is not retried
                // during this watch.
                seen.Add(f);
                try
                {
                    int n = ImportFile(f);
                    if (n > 0)
                    {
                        any = true;
                        Imported += n;
                        Status = "Imported " + Path.GetFileNameWithoutExtension(f);
                        AnnoMode.Toast(Status);
                        WatchUntil = Time.unscaledTime + 300f;
                    }
                }
                catch (Exception ex) { Plugin.Warn("Import " + Path.GetFileName(f) + ": " + ex.Message); }
            }
            // One rescan covers every file imported in this poll.
            if (any) Imports.Reload();
        }

        /// <summary>
        /// Zips are extracted into Imports.Dir/valheimians and return their blueprint count, which
        /// may be 0. Other files are copied there, replacing any file of the same cleaned name, and
        /// count as 1.
        /// </summary>
        public static int ImportFile(string f)
        {
            var dir = Path.Combine(Imports.Dir, "valheimians");
            Directory.CreateDirectory(dir);
            if (Path.GetExtension(f).ToLowerInvariant() == ".zip") return ImportZip(File.ReadAllBytes(f), dir);
            File.Copy(f, Path.Combine(dir, SafeName(Path.GetFileName(f))), true);
            return 1;
        }
    }
}
