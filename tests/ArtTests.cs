/*
 * Checks that Art reads logos from the device at DeviceTests.Device and finds the rest through
 * outside lookups. It also checks that covers are looked up from song titles and that both kinds
 * of result persist in tray_cache.json. Events go into a BlockingCollection so the tests can wait
 * for them.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace SolriLio {
    // through the device stand-in and its radio-browser.info and iTunes replacements; one class,
    // so that no two Art objects write tray_cache.json at once
    public class ArtTests {
        static readonly string Device = DeviceTests.Device;

        static Dictionary<string, object> Cached(string part) {
            // Reads the cache file again with an empty default and returns one section, such as
            // logo or cover. If the section is missing, the indexer throws.
            return Json.Obj(new Store("tray_cache.json", new Dictionary<string, object>()).D[part]);
        }

        [Fact]
        public void LogosFromTheDeviceThenRadioBrowser() {
            var art = new Art();
            var events = new BlockingCollection<string>();
            art.Changed += events.Add;
            art.LoadRadio(Device);
            // Known as soon as LoadRadio returns, with no event awaited.
            Assert.Equal("http://" + Device + "/logos/lodz.png", art.Logo("http://stream.example/lodz"));
            Assert.Equal("https://img.example/jazz.png", art.Logo("http://stream.example/jazz"));

            art.WantLogos(new[] {
                new Station { Nr = 3, Name = "Deep House", Url = "http://stream.example/deep" },
                new Station { Nr = 4, Name = "Rock FM", Url = "http://mine.example/rock" },
                new Station { Nr = 5, Name = "Nowhere", Url = "http://mine.example/nowhere" },
            });
            // Waits up to 20 s for one event, and it must be list.
            Assert.True(events.TryTake(out var what, 20000));
            Assert.Equal("list", what);
            // A new Art has loaded nothing, so its answers must come from the saved cache.
            var again = new Art();
            Assert.Equal("https://img.example/deep.png", again.Logo("http://stream.example/deep"));
            // an exact name before a more-clicked partial match, then PL; a broken one is hidden
            Assert.Equal("https://img.example/rock-pl.png", again.Logo("http://mine.example/rock"));
            // A station with no logo is cached with "" as the first element of its entry.
            Assert.Equal("", ((object[])Cached("logo")["http://mine.example/nowhere"])[0]);
        }

        [Fact]
        public void CoversFromITunes() {
            var art = new Art();
            var events = new BlockingCollection<string>();
            int covers = 0;
            art.Changed += w => { if (w == "cover") Interlocked.Increment(ref covers); events.Add(w); };
            // The first request for each title returns "" and does not wait. Three titles are
            // asked for, but only two cover events are awaited.
            Assert.Equal("", art.Cover("Nina Simone - Sinnerman (Live)"));
            Assert.Equal("", art.Cover("Radio Jingle"));
            Assert.Equal("", art.Cover("Nobody - Nothing"));
            DeviceTests.Until(events, () => covers == 2);
            Assert.Equal("https://img.example/sinnerman/300x300bb.jpg", art.Cover("Nina Simone - Sinnerman (Live)"));
            var cached = Cached("cover");
            // Keys are lower-cased artist|title with the "(Live)" suffix gone, and "Radio Jingle"
            // gets no entry at all.
            Assert.Equal(new[] { "nina simone|sinnerman", "nobody|nothing" }, cached.Keys.OrderBy(k => k));
            Assert.Equal("", ((object[])cached["nobody|nothing"])[0]);
        }
    }
}
