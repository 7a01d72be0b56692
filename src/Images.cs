/*
 * Downloads images by URL in the background and keeps the decoded bitmaps per URL for the life of
 * the process. Get returns a bitmap once it is ready and null otherwise, and starts at most one
 * download per URL at a time. Decoding runs through the Ui dispatcher, which must be set before
 * the first call. Loaded is raised there after a successful decode so callers can call Get again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SolriLio {
    internal static class Images {
        public static Dispatcher Ui;
        public static event Action Loaded;
        private static readonly Dictionary<string, BitmapSource> done = new Dictionary<string, BitmapSource>();
        private static readonly HashSet<string> loading = new HashSet<string>();

        public static BitmapSource Get(string url, int px) {
            if (string.IsNullOrEmpty(url)) return null;
            lock (done) {
                BitmapSource b;
                // A failed download or decode is stored as null, so that URL keeps returning null
                // and is not retried.
                if (done.TryGetValue(url, out b)) return b;
                if (!loading.Add(url)) return null;
            }
            Task.Run(delegate {
                byte[] data = null;
                try { data = Http.Get(url, 8000); } catch { }
                Ui.BeginInvoke((Action)delegate {
                    BitmapSource img = null;
                    if (data != null) {
                        try {
                            var b = new BitmapImage();
                            b.BeginInit();
                            b.CacheOption = BitmapCacheOption.OnLoad;
                            // px applies only to the first request for a URL. Later calls with
                            // another width get the same bitmap.
                            b.DecodePixelWidth = px;
                            b.StreamSource = new MemoryStream(data);
                            b.EndInit();
                            // A frozen bitmap can be read from threads other than the one that
                            // created it.
                            b.Freeze();
                            img = b;
                        } catch { }
                    }
                    lock (done) { done[url] = img; loading.Remove(url); }
                    var l = Loaded;
                    if (l != null && img != null) l();
                });
            });
            return null;
        }
    }
}
