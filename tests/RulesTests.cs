/*
 * Setup runs once, when the test assembly loads, and points the application data folder at a fresh
 * temporary directory so that Store files start empty. RulesTests checks Json parsing of nesting,
 * escapes and numbers, null for malformed input, Store round trips with their default handling,
 * and Tx language switching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

namespace SolriLio {
    static class Setup {
        // the application data folder follows XDG_CONFIG_HOME on Linux, and only one that exists
        // counts: a new temporary one
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "solrilio-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// This runs before any test, so the variable is set before the first Store opens a file.
        /// </summary>
        [ModuleInitializer]
        internal static void Init() {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
            // on .NET 10 a synchronous HttpWebRequest waits on async work, which starves a thread
            // pool that grows slowly: Finder.Scan's 64 probes at once get their threads at once
            ThreadPool.SetMinThreads(160, 160);
        }
    }

    public class RulesTests {
        [Fact]
        public void JsonReadsNestingEscapesAndNumbers() {
            var m = Json.Obj(Json.Parse(" {\"a\": [0, -2.5e1, true, false, null, {\"b\": \"q\\\"\\\\\\/\\n\\u0141x\"}], \"current\" : 3 } "));
            var a = (object[])m["a"];
            // a[..5] copies the first five elements. 0 reads as 0.0 because every number is a
            // double.
            Assert.Equal(new object[] { 0.0, -25.0, true, false, null }, a[..5]);
            Assert.Equal("q\"\\/\nŁx", Json.Str(Json.Obj(a[5]), "b"));
            Assert.Equal("3", Json.Str(m, "current"));
            Assert.Equal("", Json.Str(m, "none"));
            Assert.Equal("", Json.Str(null, "a"));
            Assert.Equal("", Json.Str(Json.Obj(a[5]), "b2"));
            Assert.Empty(Json.Obj(Json.Parse("{}")));
            Assert.Empty((object[])Json.Parse("[ ]"));
        }

        [Fact]
        public void JsonMalformedGivesNull() {
            foreach (var s in new[] { "", "{", "[1,]", "{\"a\":1} x", "{\"a\" 1}", "{'a':1}", "\"\\q\"", "\"\\u12\"", "\"open", "01", "1.", "tru", "[1 2]", null })
                Assert.Null(Json.Parse(s));
        }

        [Fact]
        public void StoreSavesAndReadsBack() {
            var s = new Store("rules.json", new Dictionary<string, object> { { "a", "x" } });
            Assert.Equal("x", s.D["a"]);
            // The key holds a quote, a backslash and a newline, so saving must escape them.
            s.D["b"] = new Dictionary<string, object> { { "u\"\\\n", new object[] { "Łódź", 1765843200L, 0.5, true, null } } };
            s.Save();
            // Defaults fill only missing keys: the saved a stays x, while c comes from the
            // defaults.
            var r = new Store("rules.json", new Dictionary<string, object> { { "a", "y" }, { "c", 1.0 } });
            Assert.Equal("x", r.D["a"]);
            Assert.Equal(1.0, r.D["c"]);
            // The long comes back as a double, since Json gives every number as a double.
            Assert.Equal(new object[] { "Łódź", 1765843200.0, 0.5, true, null }, Json.Obj(r.D["b"])["u\"\\\n"]);

            // A truncated file parses to null, and Store then uses the defaults in full.
            File.WriteAllText(Path.Combine(Setup.Dir, "SolriLio", "rules.json"), "{\"a\": ");
            Assert.Equal("z", new Store("rules.json", new Dictionary<string, object> { { "a", "z" } }).D["a"]);
        }

        [Fact]
        public void TxFollowsTheLanguage() {
            // Polish is the language before any switch.
            Assert.Equal("Połącz", Tx.t("ok"));
            Tx.Lang = "en";
            Assert.Equal("Connect", Tx.t("ok"));
            // The lang key names the other language, so in English it reads Polski.
            Assert.Equal("Polski", Tx.t("lang"));
            // An unknown key comes back unchanged.
            Assert.Equal("nokey", Tx.t("nokey"));
            // Tx.Lang is shared static state, so it is set back to pl for the tests that follow.
            Tx.Lang = "pl";
        }
    }
}
