/*
 * Keeps a live view of one radio. It opens a websocket to the host's /ws, reconnects with backoff,
 * parses each text message into the status fields, and reloads the station list from
 * /data/playlist.csv over HTTP. A generation counter ties each receive loop and list download to
 * the Connect call that started it; a new Connect bumps the counter, so older work stops writing.
 * Send posts "cmd=value" text frames on the current socket, one at a time. Changed names the part
 * that changed and is raised mostly from background threads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SolriLio {
  // the radio's live connection: status snapshot + list, kept in sync over the websocket
  class Radio {
    /// <summary>
    /// Guards gen and ws together, so checking the generation and publishing a socket happen as one
    /// step.
    /// </summary>
    readonly object lk = new object();
    public event Action<string> Changed;   // fired for "conn", "state", "list" and "title"
    void Fire(string what) { var e = Changed; if (e != null) e(what); }

    public volatile bool Online;
    readonly SemaphoreSlim sendLock = new SemaphoreSlim(1);
    public string Host = "", Station = "", Title = "", Fmt = "";
    public int Volume, Current;
    public bool Playing;
    public List<Station> Stations = new List<Station>();
    /// <summary>
    /// Bumped by each Connect; a Loop or LoadList whose captured value no longer matches stops or
    /// discards its result.
    /// </summary>
    int gen;
    ClientWebSocket ws;

    public void Connect(string host) {
      int g;
      lock (lk) {
        gen++;
        g = gen;
        Host = host ?? "";
        // Aborting the old socket makes its pending receive throw, so the old loop reaches its
        // generation check and exits.
        if (ws != null) { try { ws.Abort(); } catch { } ws = null; }
      }
      Online = false;
      Station = Title = Fmt = "";
      Volume = Current = 0;
      Playing = false;
      Stations = new List<Station>();
      Fire("conn");
      // An empty host leaves the radio offline with its state cleared.
      if (Host != "") Task.Run(() => Loop(g));
    }

    public void Send(string cmd, object val) {
      var w = ws;
      // Commands sent while offline are dropped, not queued.
      if (w == null || w.State != WebSocketState.Open) return;
      // Uses the invariant culture, so Send("x", 1.5) sends "x=1.5" whatever the local number
      // format.
      var b = Encoding.UTF8.GetBytes(cmd + "=" + Convert.ToString(val, CultureInfo.InvariantCulture));
      Task.Run(async () => {
        // ClientWebSocket permits only one send in flight, so the semaphore serializes these
        // fire-and-forget sends.
        await sendLock.WaitAsync();
        try { await w.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch { }
        finally { sendLock.Release(); }
      });
    }

    async Task Loop(int g) {
      // Retry backoff runs 2, 4, 8, 16 s and is then capped at 30 s; it resets to 2 s after every
      // successful connect.
      int delay = 2000;
      while (g == gen) {
        var ws = new ClientWebSocket();
        try {
          using (var ct = new CancellationTokenSource(5000))
            await ws.ConnectAsync(new Uri("ws://" + Host + "/ws"), ct.Token);
          // Connect may have run while ConnectAsync was pending; this check under the lock keeps a
          // superseded socket from being published.
          lock (lk) { if (g != gen) { ws.Abort(); break; } this.ws = ws; }
          Online = true;
          delay = 2000;
          Send("getindex", 1);
          LoadList(g);
          Fire("conn");
          var buf = new byte[16384];
          var ms = new System.IO.MemoryStream();
          while (g == gen) {
            WebSocketReceiveResult r;
            // If nothing arrives for 12 s, the cancellation throws and the connection is treated
            // as dropped and retried.
            using (var rt = new CancellationTokenSource(12000))
              r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), rt.Token);
            if (r.MessageType == WebSocketMessageType.Close) break;
            // Frames build up until EndOfMessage, so messages larger than the 16 KB buffer are
            // reassembled; binary messages are assembled and then thrown away.
            ms.Write(buf, 0, r.Count);
            if (r.EndOfMessage) {
              if (r.MessageType == WebSocketMessageType.Text) Msg(Encoding.UTF8.GetString(ms.ToArray()));
              ms.SetLength(0);
            }
          }
        } catch { }
        // The field is cleared only while it still points at this loop's socket, so a newer
        // connection is not detached.
        lock (lk) if (ReferenceEquals(this.ws, ws)) this.ws = null;
        try { ws.Abort(); ws.Dispose(); } catch { }
        if (g != gen) break;
        // "conn" fires only on the change from online, so failed retries stay silent.
        if (Online) { Online = false; Fire("conn"); }
        await Task.Delay(delay);
        delay = Math.Min(delay * 2, 30000);
      }
    }

    // the device's broadcasts are JSON whose title value may hold bare, unescaped
    // quotes (e.g. a station actually named "Deep "80s"...") which Json.Parse cannot
    // digest -- split off the single-item payload wrapper first, then escape the
    // backslashes and quotes of the value inside it
    static readonly Regex badQuotes = new Regex("^(\\{\"payload\":\\[\\{\"id\":\"\\w+\", \"value\": \")([\\s\\S]*)(\"\\}\\]\\})$");
    /// <summary>
    /// Example: {"payload":[{"id":"meta", "value": "Deep "80s""}]} fails the strict parse; the
    /// value becomes Deep \"80s\" and the rebuilt text parses. The regex also needs this exact
    /// spacing.
    /// </summary>
    static Dictionary<string, object> ParseMsg(string t) {
      var m = Json.Obj(Json.Parse(t));
      if (m != null) return m;
      var g = badQuotes.Match(t);
      if (g.Success) m = Json.Obj(Json.Parse(g.Groups[1].Value + g.Groups[2].Value.Replace("\\", "\\\\").Replace("\"", "\\\"") + g.Groups[3].Value));
      return m;
    }

    void Msg(string t) {
      var m = ParseMsg(t);
      if (m == null) return;
      string what = null;
      // An unparsable value sets Current to 0.
      if (m.ContainsKey("current")) {
        int c; int.TryParse(Json.Str(m, "current"), out c); Current = c;
        what = "state";
      }
      if (m.ContainsKey("playermode")) LoadList(gen);   // playlist changed
      object p;
      if (m.TryGetValue("payload", out p) && p is object[]) {
        // Bitrate is included only if it comes before fmt in the same payload: "128" and then
        // "MP3" gives "MP3 128 kbit/s".
        var fmt = "";
        foreach (var it in (object[])p) {
          var o = Json.Obj(it);
          var id = Json.Str(o, "id");
          var v = Json.Str(o, "value");
          if (id == "nameset") { Station = v; what = "state"; }
          else if (id == "meta") {
            // One event fires per message: nameset and meta overwrite what, while the other ids
            // only fill it when it is unset, so the last nameset or meta wins.
            if (v != Title) { Title = v; what = "title"; }
          }
          else if (id == "volume") { int.TryParse(v, out Volume); what = what ?? "state"; }
          else if (id == "playerwrap") { Playing = v == "playing"; what = what ?? "state"; }
          else if (id == "bitrate") { fmt = v; }
          else if (id == "fmt") { Fmt = fmt != "" ? v + " " + fmt + " kbit/s" : v; what = what ?? "state"; }
        }
      }
      if (what != null) Fire(what);
    }

    void LoadList(int g) {
      var host = Host;
      Task.Run(() => {
        string csv;
        // A failed download leaves the previous list in place.
        try { csv = Http.Text("http://" + host + "/data/playlist.csv", 8000); } catch { return; }
        var nl = new List<Station>();
        foreach (var line in csv.Split('\n')) {
          var f = line.TrimEnd('\r').Split('\t');
          // Tab-separated rows hold the name in column 1, the URL in 2 and the group in 4; rows
          // with a blank name are skipped and get no number.
          if (f.Length == 0 || f[0].Trim() == "") continue;
          nl.Add(new Station { Nr = nl.Count + 1, Name = f[0].Trim(), Url = f.Length > 1 ? f[1].Trim() : "", Group = f.Length > 3 ? f[3].Trim() : "" });
        }
        if (g != gen) return;
        // The list is replaced whole rather than changed in place, so a reader holding the old
        // list never sees it half-updated.
        Stations = nl;
        Fire("list");
      });
    }
  }
}
