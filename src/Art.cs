/*
 * Looks up station logos and song cover art and keeps what it finds in a persisted cache, keyed by
 * station URL or by a normalized "artist|track" string. Each lookup answers at once from memory or
 * the cache. On a miss it returns an empty string and starts a background task that queries the
 * radio-browser mirrors or the iTunes Search API. When results arrive, Changed fires with "list"
 * or "cover" so the caller can ask again. Logos served by the device are loaded by LoadRadio and
 * take precedence over cached ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SolriLio {
    // Loga stacji (z radia albo z radio-browser.info) i okładki utworów (iTunes Search)
    internal class Art {
        /// <summary>
        /// Each entry in both sections is written as a two-element array: the image URL (empty when
        /// nothing was found) and the Unix time in seconds when it was stored. First and Second
        /// read these two slots.
        /// </summary>
        readonly Store cache = new Store("tray_cache.json", new Dictionary<string, object> { { "logo", new Dictionary<string, object>() }, { "cover", new Dictionary<string, object>() } });
        Dictionary<string, string> radioLogos = new Dictionary<string, string>();
        /// <summary>
        /// Station URLs and cover keys share this one set of fetches in flight. It is read and
        /// changed only under lock(cache), which is how a key is kept from being fetched twice at
        /// once.
        /// </summary>
        readonly HashSet<string> pending = new HashSet<string>();
        public event Action<string> Changed;

        static readonly string[] RB = { "https://all.api.radio-browser.info", "https://de1.api.radio-browser.info", "https://fi1.api.radio-browser.info" };

        /// <summary>
        /// The handler is copied to a local so an unsubscribe between the check and the call cannot
        /// cause a null call. Handlers run on whichever thread calls Fire, which is a background
        /// task in FetchLogos and FetchCover.
        /// </summary>
        void Fire(string w) { var h = Changed; if (h != null) h(w); }
        /// <summary>
        /// Every caller holds lock(cache). If the section is not a dictionary according to
        /// Json.Obj, an empty one is put in its place, so callers can always index the result.
        /// </summary>
        Dictionary<string, object> Part(string k) {
            var p = Json.Obj(cache.D[k]);
            if (p == null) cache.D[k] = p = new Dictionary<string, object>();
            return p;
        }
        /// <summary>
        /// A missing or malformed entry yields "".
        /// </summary>
        static string First(object v) { var a = v as object[]; return a == null || a.Length < 1 ? "" : Convert.ToString(a[0]); }
        /// <summary>
        /// A missing or unparsable timestamp yields 0. Such entries therefore count as expired in
        /// Cover and are trimmed first in FetchCover.
        /// </summary>
        static long Second(object v) { var a = v as object[]; long t; return a != null && a.Length > 1 && long.TryParse(Convert.ToString(a[1], CultureInfo.InvariantCulture), out t) ? t : 0L; }
        static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        public void LoadRadio(string host) {
            var m = new Dictionary<string, string>();
            try {
                foreach (var kv in Json.Obj(Json.Parse(Http.Text("http://" + host + "/logos.json", 6000))) ?? new Dictionary<string, object>()) {
                    var s = Convert.ToString(kv.Value);
                    if (s != "") m[kv.Key] = s.StartsWith("/") ? "http://" + host + s : s;
                }
            } catch { }
            // The map is replaced as a whole rather than mutated, so a reader sees either the old
            // map or the new one. Any failure leaves an empty map, which drops the previous logos.
            radioLogos = m;
        }

        // logo stacji: z radia, z cache, albo puste
        public string Logo(string url) {
            if (string.IsNullOrEmpty(url)) return "";
            string x;
            if (radioLogos.TryGetValue(url, out x)) return x;
            lock (cache) return Part("logo").TryGetValue(url, out var c) ? First(c) : "";
        }
        public void WantLogos(IEnumerable<Station> stations) {
            var ss = new List<Station>();
            lock (cache) foreach (var x in stations.Take(81)) {
                // Only the first 81 stations are considered. A cached empty result also counts as
                // known, so a station with no logo found is not queried again.
                if (x.Url == "" || radioLogos.ContainsKey(x.Url) || Part("logo").ContainsKey(x.Url) || !pending.Add(x.Url)) continue;
                ss.Add(x);
            }
            if (ss.Count > 0) Task.Run(delegate { FetchLogos(ss); });
        }

        /// <summary>
        /// Returns the first mirror reply that does not throw, cast to an array. That is null if
        /// the reply is not an array. It is also null when all mirrors fail.
        /// </summary>
        object[] Rb(string path) {
            foreach (var b in RB) {
                try { return Json.Parse(Http.Text(b + path, 6000)) as object[]; } catch { }
            }
            return null;
        }
        void FetchLogos(List<Station> todo) {
            bool fired = false;
            foreach (var s in todo) {
                var a = Rb("/json/stations/byurl?url=" + Uri.EscapeDataString(s.Url));
                // A network failure writes no cache entry, so a later WantLogos can try again.
                if (a == null) { lock (cache) pending.Remove(s.Url); continue; }
                var b = a.Select(Json.Obj).FirstOrDefault(x => Json.Str(x, "favicon") != "");
                if (b == null && s.Name != "") {
                    var name = s.Name.ToLowerInvariant();
                    a = Rb("/json/stations/search?limit=10&hidebroken=true&order=clickcount&reverse=true&name=" + Uri.EscapeDataString(s.Name)) ?? new object[0];
                    // Sorting false before true puts an exact case-insensitive name match first,
                    // then stations with country code PL.
                    b = a.Select(Json.Obj).Where(x => Json.Str(x, "favicon") != "").OrderBy(x => Json.Str(x, "name").ToLowerInvariant() != name).ThenBy(x => Json.Str(x, "countrycode") != "PL").FirstOrDefault();
                }
                var logo = b != null ? Json.Str(b, "favicon") : "";
                // An empty logo is stored as well, which stops the station being looked up again.
                lock (cache) { Part("logo")[s.Url] = new object[] { logo, Now() }; pending.Remove(s.Url); }
                fired = fired || logo != "";
            }
            lock (cache) cache.Save();
            if (fired) Fire("list");
        }

        static string Norm(string s) {
            // "ł" has no Unicode decomposition, so it is replaced by hand. Example: "Łódź Café!"
            // becomes "lodz cafe".
            s = (s ?? "").ToLowerInvariant().Replace("ł", "l").Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var ch in s) if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(ch);
            return Regex.Replace(sb.ToString(), "[^a-z0-9]+", " ").Trim();
        }
        static string Bare(string s) {
            // Example: "Song (Remix) feat. X" has the bracketed part removed and then the feat.
            // tail, leaving "Song".
            s = Regex.Replace(s ?? "", @"\s*[(\[][^)\]]*[)\]]", "");
            return Regex.Replace(s, @"\s+(feat\.?|ft\.?|featuring)\s.*$", "", RegexOptions.IgnoreCase).Trim();
        }

        // format ShoutCast: "artysta - utwór" — zwraca (artysta, utwór) albo Success=false
        public static Match Split(string title) { return Regex.Match(title ?? "", @"^(.+?)\s+[-–]\s+(.+)$"); }

        // okładka z iTunes Search: pusty wynik = brak okładki/brak neta; ponowienie po 3 dobach
        public string Cover(string title) {
            // The lazy first group splits at the first dash. "A - B - Live" gives artist "A" and
            // track "B - Live".
            var m = Split(title);
            if (!m.Success) return "";
            var artist = m.Groups[1].Value;
            var track = m.Groups[2].Value;
            var key = Norm(Bare(artist)) + "|" + Norm(Bare(track));
            lock (cache) {
                // A found URL is kept indefinitely. An empty result is retried once 259200 seconds
                // have passed since it was stored.
                if (Part("cover").TryGetValue(key, out var c) && (First(c) != "" || Now() - Second(c) < 259200L)) return First(c);
                if (!pending.Add(key)) return "";
            }
            Task.Run(delegate { FetchCover(key, artist, track); });
            return "";
        }
        void FetchCover(string k, string a, string s) {
            var wa = Norm(Bare(a));
            var wt = Norm(Bare(s));
            var url = "";
            try {
                // The query uses the bracket-stripped names. Matching below compares the fully
                // normalized forms.
                var d = Json.Obj(Json.Parse(Http.Text("https://itunes.apple.com/search?media=music&entity=song&limit=10&country=PL&term=" + Uri.EscapeDataString(Bare(a) + " " + Bare(s)), 7000)));
                if (d != null && d.TryGetValue("results", out object ro)) foreach (var item in ro as object[] ?? new object[0]) {
                    var r = Json.Obj(item);
                    var ra = Norm(Json.Str(r, "artistName"));
                    var rt = Norm(Json.Str(r, "trackName"));
                    var art = Json.Str(r, "artworkUrl100");
                    // A result is accepted when either normalized name contains the other, on both
                    // artist and track.
                    if (ra != "" && rt != "" && art != "" && (ra.Contains(wa) || wa.Contains(ra)) && (rt.Contains(wt) || wt.Contains(rt))) {
                        // The artwork size is rewritten, so ".../100x100bb.jpg" becomes
                        // ".../300x300bb.jpg".
                        url = Regex.Replace(art, @"/\d+x\d+bb\.", "/300x300bb.");
                        break;
                    }
                }
            } catch {
                // No entry is written on failure, so the next Cover call starts a new fetch.
                lock (cache) pending.Remove(k);
                return;
            }
            lock (cache) {
                var p = Part("cover");
                p[k] = new object[] { url, Now() };
                // Above 500 entries, the ones with the smallest timestamps are removed until 500
                // remain.
                if (p.Count > 500) foreach (var x in p.OrderBy(x => Second(x.Value)).Take(p.Count - 500).Select(x => x.Key).ToList()) p.Remove(x);
                pending.Remove(k);
                cache.Save();
            }
            // This fires even when no cover was found, letting the caller settle on the empty
            // result.
            Fire("cover");
        }
    }
}
