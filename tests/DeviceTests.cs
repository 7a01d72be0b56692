/*
 * Drives Radio and Finder against a device at the address held in SOLRI_DEVICE. Each test collects
 * Changed events in a BlockingCollection and waits with Until, which fails once 20 s pass with no
 * event. Say posts text to the device, after which the tests wait for Radio to reflect it.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace SolriLio {
    // through the device stand-in that stubs/netns starts at SOLRI_DEVICE
    public class DeviceTests {
        public static readonly string Device = Environment.GetEnvironmentVariable("SOLRI_DEVICE");

        // waits, event by event, until done holds; each event must come within 20 s
        internal static void Until(BlockingCollection<string> events, Func<bool> done) {
            while (!done()) Assert.True(events.TryTake(out _, 20000), "no event in time");
        }

        static void Say(string text) {
            // .Result blocks until the post ends, and a non-success status throws, failing the
            // test.
            using (var c = new HttpClient()) c.PostAsync("http://" + Device + "/say", new StringContent(text)).Result.EnsureSuccessStatusCode();
        }

        [Fact]
        public void RadioFollowsTheDevice() {
            var r = new Radio();
            var events = new BlockingCollection<string>();
            int lists = 0;
            r.Changed += w => { if (w == "list") Interlocked.Increment(ref lists); events.Add(w); };
            r.Connect(Device);
            // Waits until Radio is connected, has its first station list and knows a title.
            Until(events, () => r.Online && lists == 1 && r.Title != "");
            Assert.Equal(3, r.Stations.Count);
            var s = r.Stations[0];
            Assert.Equal((1, "Radio Łódź", "http://stream.example/lodz", "Polskie"), (s.Nr, s.Name, s.Url, s.Group));
            // Current holds a station number, 2 here, not a list index.
            Assert.Equal(("Jazz Nocą", "Miles Davis - So What", 12, true, "MP3 128 kbit/s", 2), (r.Station, r.Title, r.Volume, r.Playing, r.Fmt, r.Current));

            Say("{\"payload\":[{\"id\":\"meta\", \"value\": \"Nina Simone - Sinnerman\"}]}");
            Until(events, () => r.Title == "Nina Simone - Sinnerman");
            // The posted text is not valid JSON: the value holds bare quotes and a backslash
            // before H, which Json.Parse rejects. The title must still arrive exactly as written.
            Say("{\"payload\":[{\"id\":\"meta\", \"value\": \"Deep \"80s\" \\Hits\"}]}");
            Until(events, () => r.Title == "Deep \"80s\" \\Hits");
            // A player-mode message must make Radio send a second list event.
            Say("{\"playermode\":1}");
            Until(events, () => lists == 2);

            // An empty host disconnects. The 3 s sleep checks that Radio stays offline and that
            // Host, Title and Stations stay cleared.
            r.Connect("");
            Assert.False(r.Online);
            Thread.Sleep(3000);
            Assert.False(r.Online);
            Assert.Equal(("", "", 0), (r.Host, r.Title, r.Stations.Count));
        }

        static void Found(Device d) {
            Assert.Equal(("A0B1C2D3E4F5", "Salon", Device, "2.4.1"), (d.Mac, d.Name, d.Ip, d.Ver));
        }

        [Fact]
        public void ScanFindsTheDevice() {
            var f = new Finder();
            var events = new BlockingCollection<string>();
            int scans = 0;
            f.Changed += (w, mac) => { if (w == "scan") Interlocked.Increment(ref scans); events.Add(w); };
            f.Scan();
            // Busy is true as soon as Scan returns, and false once two scan events have come.
            Assert.True(f.Busy);
            Until(events, () => scans == 2);
            Assert.False(f.Busy);
            Found(Assert.Single(f.List()));
        }

        [Fact]
        public void MdnsFindsTheDevice() {
            var f = new Finder();
            var events = new BlockingCollection<string>();
            f.Changed += (w, mac) => events.Add(w);
            f.Mdns();
            Until(events, () => f.List().Count > 0);
            Found(Assert.Single(f.List()));
            // Gives null for an address where no device answers.
            Assert.Null(Finder.Info("127.0.0.1", 1000));
        }
    }
}
