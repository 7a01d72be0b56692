/*
 * Discovers devices on the local IPv4 network and keeps them in a table keyed by a normalized MAC.
 * Two paths feed the table: an mDNS query that collects the addresses of responders, and a sweep
 * of every host in each local /24. Both paths confirm a candidate by fetching /api/info and
 * requiring app "cyviro", then pass it to Add. Add raises "found" only when a device is new or
 * changed, and its events arrive on worker threads. Scan raises "scan" when it starts and again
 * when its sweep ends, with Busy set in between.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SolriLio {
  class Device {
    public string Mac, Name, Ip, Ver;
  }

  class Finder {
    /// <summary>
    /// Written by the mDNS task and by the parallel sweep, so Add and List lock on it.
    /// </summary>
    public readonly Dictionary<string, Device> Found = new Dictionary<string, Device>();
    public event Action<string, string> Changed;   // (what, mac)  what: "found" | "scan"
    void Fire(string w, string mac) { var e = Changed; if (e != null) e(w, mac); }
    /// <summary>
    /// True from the start of Scan until its sweep finishes; Mdns alone does not set it.
    /// </summary>
    public volatile bool Busy;

    // a device answers its identity at /api/info
    public static Dictionary<string, object> Info(string ip, int timeoutMs) {
      // Network, parse and app-name failures all yield null, so callers read null as "no device
      // here".
      try {
        var m = Json.Obj(Json.Parse(Http.Text("http://" + ip + "/api/info", timeoutMs)));
        return m != null && Json.Str(m, "app") == "cyviro" ? m : null;
      } catch { return null; }
    }

    public string Add(Dictionary<string, object> info, string ip) {
      // Strips separators and uppercases, so "a1:b2:c3:d4:e5:f6" becomes "A1B2C3D4E5F6" and
      // formats agree; an empty result makes the IP the key.
      var mac = Regex.Replace(Json.Str(info, "mac"), "[^0-9A-Fa-f]", "").ToUpperInvariant();
      if (mac == "") mac = ip;
      var d = new Device {
        Mac = mac,
        Name = Json.Str(info, "name") != "" ? Json.Str(info, "name") : "Cyviro",
        Ip = ip, Ver = Json.Str(info, "ver"),
      };
      bool news;
      lock (Found) {
        Device old;
        // The entry is always replaced, but only a new key or a changed IP, name or version counts
        // as news, so repeated scans of an unchanged device stay quiet.
        news = !Found.TryGetValue(mac, out old) || old.Ip != d.Ip || old.Name != d.Name || old.Ver != d.Ver;
        Found[mac] = d;
      }
      // Raised after the lock is released, so a handler never runs while holding Found.
      if (news) Fire("found", mac);
      return mac;
    }

    public List<Device> List() {
      // Returns a sorted copy, so callers can iterate while discovery keeps writing to Found.
      lock (Found) return Found.Values.OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // the device is an mDNS responder: _cyviro._tcp
    public void Mdns() {
      Task.Run(() => {
        var ips = new HashSet<string>();
        try {
          // Builds a one-question DNS query in wire format: a 12-byte header, then length-prefixed
          // labels, then a zero terminator and the type and class fields.
          var q = new List<byte> { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
          foreach (var lab in "_cyviro._tcp.local".Split('.')) { q.Add((byte)lab.Length); q.AddRange(Encoding.ASCII.GetBytes(lab)); }
          q.AddRange(new byte[] { 0, 0, 12, 128, 1 });
          using (var u = new UdpClient(new IPEndPoint(IPAddress.Any, 0))) {
            // Each Receive gives up after 600 ms so the loop can recheck its 2.5 s deadline.
            u.Client.ReceiveTimeout = 600;
            var mc = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);
            foreach (var ip in LocalIps()) {
              // Sends the query out of every local IPv4 interface; a failure on one interface is
              // skipped.
              try { u.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, ip.GetAddressBytes()); u.Send(q.ToArray(), q.Count, mc); }
              catch { }
            }
            var en = DateTime.UtcNow.AddSeconds(2.5);
            while (DateTime.UtcNow < en) {
              // Reply contents are not parsed: any datagram longer than a bare header adds its
              // sender's address, and the set drops repeats.
              try { var ep = new IPEndPoint(IPAddress.Any, 0); var r = u.Receive(ref ep); if (r.Length > 12) ips.Add(ep.Address.ToString()); }
              catch (SocketException) { }
            }
          }
        } catch { }
        // Candidates are confirmed one at a time, only after listening has ended.
        foreach (var ip in ips) {
          var info = Info(ip, 2500);
          if (info != null) Add(info, ip);
        }
      });
    }

    static List<IPAddress> LocalIps() {
      var o = new List<IPAddress>();
      foreach (var n in NetworkInterface.GetAllNetworkInterfaces()) {
        if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
        foreach (var a in n.GetIPProperties().UnicastAddresses)
          if (a.Address.AddressFamily == AddressFamily.InterNetwork && !a.Address.ToString().StartsWith("169.254.")) o.Add(a.Address);
      }
      return o;
    }

    // sweep every local /24 for a device that did not answer mDNS
    public void Scan() {
      // A call made while a sweep runs returns at once without raising any event.
      if (Busy) return;
      Busy = true;
      Fire("scan", null);
      // mDNS runs alongside the sweep; its results arrive through Add on their own, and Busy does
      // not wait for them.
      Mdns();
      Task.Run(() => {
        try {
          var ips = new List<string>();
          foreach (var ip in LocalIps()) {
            var a = ip.GetAddressBytes();
            for (int i = 1; i < 255; i++) if (i != a[3]) ips.Add(a[0] + "." + a[1] + "." + a[2] + "." + i);
          }
          // At most 64 probes run at once, each with a 1.2 s timeout.
          Parallel.ForEach(ips, new ParallelOptions { MaxDegreeOfParallelism = 64 }, ip => {
            var info = Info(ip, 1200);
            if (info != null) Add(info, ip);
          });
        } catch { }
        // Reached even if listing interfaces threw, because the catch swallows it; the second
        // "scan" event tells listeners to read Busy again.
        Busy = false;
        Fire("scan", null);
      });
    }
  }
}
