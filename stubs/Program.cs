// A stand-in for a Cyviro internet radio, for the tests on the private network of stubs/netns.
// It serves, from the files beside it, what SolriLio asks of a device: /api/info (info.json),
// /data/playlist.csv, /logos.json, the websocket /ws with its state (state.json), and the mDNS
// answer for _cyviro._tcp.local. POST /say sends its body to every open /ws connection.
// HTTPS on port 443 answers for radio-browser.info (stations.json) and the iTunes Search API
// (songs.json), with a certificate for their names made at each start. Run it from this folder.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
// self-signed; its PEM goes to cert.pem beside the program, which stubs/netns hands on as
// SSL_CERT_FILE
var req = new CertificateRequest("CN=SolriLio stand-in", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var san = new SubjectAlternativeNameBuilder();
foreach (var n in new[] { "all.api.radio-browser.info", "de1.api.radio-browser.info", "fi1.api.radio-browser.info", "itunes.apple.com" }) san.AddDnsName(n);
req.CertificateExtensions.Add(san.Build());
var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "cert.pem"), cert.ExportCertificatePem());
builder.WebHost.ConfigureKestrel(k => { k.ListenAnyIP(80); k.ListenAnyIP(443, l => l.UseHttps(cert)); });
var app = builder.Build();
var sockets = new ConcurrentDictionary<WebSocket, SemaphoreSlim>();

async Task Send(WebSocket ws, string text) {
    var lk = sockets[ws];
    await lk.WaitAsync();
    try { await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default); }
    catch { }
    finally { lk.Release(); }
}

// the state as the device answers getindex: "current" is the Nr of its station, whose name is
// read from the playlist
string State() {
    var st = JsonNode.Parse(File.ReadAllText("state.json"));
    var current = (int)st["current"];
    var items = new[] { "nameset", "meta", "volume", "playerwrap", "bitrate", "fmt" }
        .Select(id => new { id, value = id == "nameset" ? File.ReadAllLines("playlist.csv")[current - 1].Split('\t')[0] : (string)st[id] });
    return JsonSerializer.Serialize(new { current, payload = items });
}

app.MapGet("/api/info", () => Results.Text(File.ReadAllText("info.json"), "application/json"));
app.MapGet("/data/playlist.csv", () => Results.Text(File.ReadAllText("playlist.csv"), "text/csv"));
app.MapGet("/logos.json", () => Results.Text(File.ReadAllText("logos.json"), "application/json"));
app.UseWebSockets();
app.Map("/ws", async (HttpContext c) => {
    if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
    using var ws = await c.WebSockets.AcceptWebSocketAsync();
    sockets[ws] = new SemaphoreSlim(1);
    var buf = new byte[4096];
    try {
        while (true) {
            var r = await ws.ReceiveAsync(buf, default);
            if (r.MessageType == WebSocketMessageType.Close) break;
            if (Encoding.UTF8.GetString(buf, 0, r.Count) == "getindex=1") await Send(ws, State());
        }
    } catch { }
    sockets.TryRemove(ws, out _);
});
app.MapPost("/say", async (HttpContext c) => {
    var text = await new StreamReader(c.Request.Body).ReadToEndAsync();
    foreach (var ws in sockets.Keys) await Send(ws, text);
});

// radio-browser.info: its stations by url, or a search by name
IEnumerable<JsonNode> Stations() => JsonNode.Parse(File.ReadAllText("stations.json")).AsArray();
app.MapGet("/json/stations/byurl", (string url) => Stations().Where(s => (string)s["url"] == url));
app.MapGet("/json/stations/search", (string name, int limit, string order, bool reverse, bool hidebroken) => {
    var found = Stations().Where(s => ((string)s["name"]).Contains(name, StringComparison.OrdinalIgnoreCase) && !(hidebroken && (int)s["lastcheckok"] == 0));
    return (reverse ? found.OrderByDescending(s => (double)s[order]) : found.OrderBy(s => (double)s[order])).Take(limit);
});

// the iTunes Search API: the songs in whose artist and track name every word of the term stands
app.MapGet("/search", (string term, int limit) => {
    var words = term.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var results = JsonNode.Parse(File.ReadAllText("songs.json")).AsArray()
        .Where(s => words.All(w => ((string)s["artistName"] + " " + (string)s["trackName"]).Contains(w, StringComparison.OrdinalIgnoreCase))).Take(limit).ToList();
    return new { resultCount = results.Count, results };
});

// mDNS: a PTR question for _cyviro._tcp.local gets a PTR answer sent to the asker's own address
// and port
byte[] Name(string name) => name.Split('.').SelectMany(l => new[] { (byte)l.Length }.Concat(Encoding.ASCII.GetBytes(l))).Append((byte)0).ToArray();
var service = Name("_cyviro._tcp.local");
var instance = Name("stand-in._cyviro._tcp.local");
var mdns = new UdpClient();
mdns.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
mdns.Client.Bind(new IPEndPoint(IPAddress.Any, 5353));
mdns.JoinMulticastGroup(IPAddress.Parse("224.0.0.251"));
_ = Task.Run(async () => {
    while (true) {
        var q = await mdns.ReceiveAsync();
        var b = q.Buffer;
        // one question: the name after the 12-byte header, then type 12
        if (b.Length < 16 + service.Length || !b.AsSpan(12, service.Length).SequenceEqual(service) || b[13 + service.Length] != 12) continue;
        var answer = new byte[] { 0, 0, 0x84, 0, 0, 0, 0, 1, 0, 0, 0, 0 }.Concat(service)
            .Concat(new byte[] { 0, 12, 0, 1, 0, 0, 0, 120, 0, (byte)instance.Length }).Concat(instance).ToArray();
        await mdns.SendAsync(answer, answer.Length, q.RemoteEndPoint);
    }
});

app.Run();
