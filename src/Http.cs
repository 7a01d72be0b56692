using System.IO;
using System.Net;
using System.Text;

namespace SolriLio {
    /// <summary>
    /// GET requests. Both throw on a network error, a timeout or a status other than success.
    /// </summary>
    internal static class Http {
        public static string Text(string url, int timeoutMs) { return Encoding.UTF8.GetString(Get(url, timeoutMs)); }

        public static byte[] Get(string url, int timeoutMs) {
            var q = (HttpWebRequest)WebRequest.Create(url);
            q.Timeout = q.ReadWriteTimeout = timeoutMs;
            using (var r = q.GetResponse())
            using (var s = r.GetResponseStream())
            using (var m = new MemoryStream()) {
                s.CopyTo(m);
                return m.ToArray();
            }
        }
    }
}
