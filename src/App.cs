/*
 * Builds one window in code whose content is a StackPanel rebuilt from scratch on each Draw. The
 * window joins a Finder that lists devices, a Radio that follows one device, and an Art that
 * supplies image sources for logos and covers. Their events arrive on other threads, and Ui queues
 * each one onto the dispatcher, runs an optional action there, then redraws. A found device is
 * joined automatically only while radio.Host is empty. A typed address is probed off the UI thread
 * and joined if it answers.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolriLio {
    /// <summary>
    /// The start: one window, built in code, that joins Finder, Radio and Art and shows their
    /// state. It is drawn anew on every event.
    /// </summary>
    internal class App : Application {
        readonly Finder finder = new Finder();
        readonly Radio radio = new Radio();
        readonly Art art = new Art();
        /// <summary>
        /// Draw clears this panel, so no control lasts beyond one redraw except ipBox, which is
        /// re-added each time and so keeps its text.
        /// </summary>
        readonly StackPanel root = new StackPanel { Margin = new Thickness(8) };
        readonly TextBox ipBox = new TextBox();
        /// <summary>
        /// Set by the last typed-address probe, true when Finder.Info gave null. It stays set until
        /// the next probe, and Draw shows a message while it holds.
        /// </summary>
        bool badIp;

        [STAThread]
        static void Main() { new App().Run(); }

        protected override void OnStartup(StartupEventArgs e) {
            base.OnStartup(e);
            Images.Ui = Dispatcher;
            // A new station list asks Art for every station's logo. Art then raises its own
            // Changed event, which redraws again.
            radio.Changed += w => Ui(() => { if (w == "list") art.WantLogos(radio.Stations); });
            art.Changed += w => Ui(null);
            // The empty-Host check stops a device found later from taking over a radio that is
            // already joined.
            finder.Changed += (w, mac) => Ui(() => { if (w == "found" && radio.Host == "") Join(mac); });
            Images.Loaded += () => Ui(null);
            new Window { Title = "SolriLio", Width = 380, Height = 640, Content = new ScrollViewer { Content = root } }.Show();
            // Draw is not called here, so the panel stays empty until the first event comes
            // through Ui.
            finder.Scan();
        }

        // the events fire on other threads: act, then redraw, on the UI thread
        void Ui(Action act) {
            // BeginInvoke queues without waiting, so event threads never block on the UI. The
            // action runs before Draw so that the redraw shows its effect.
            Dispatcher.BeginInvoke((Action)delegate {
                if (act != null) act();
                Draw();
            });
        }

        // LoadRadio waits on the network, and the device's own logos should be known before the
        // list asks for others
        void Join(string mac) {
            // If the mac is no longer listed, d is null and nothing happens.
            var d = finder.List().FirstOrDefault(x => x.Mac == mac);
            // Both calls run in order on one pool thread, so Connect starts only after LoadRadio
            // returns.
            if (d != null) Task.Run(delegate { art.LoadRadio(d.Ip); radio.Connect(d.Ip); });
        }

        void Typed() {
            var ip = ipBox.Text.Trim();
            Task.Run(delegate {
                var info = Finder.Info(ip, 2500);
                // finder.Add returns the mac that Join then looks up. Unlike auto-join, a typed
                // device joins even when a radio is already joined.
                Ui(() => { badIp = info == null; if (info != null) Join(finder.Add(info, ip)); });
            });
        }

        void Draw() {
            root.Children.Clear();
            // This gives three states. With no Host it shows noradio, and with a Host not yet
            // Online it shows connecting. Otherwise it shows four lines: station, title, format,
            // and play state with volume.
            var now = radio.Host == "" ? Tx.t("noradio") : !radio.Online ? Tx.t("connecting")
                : string.Join("\n", radio.Station, radio.Title, radio.Fmt, Tx.t(radio.Playing ? "playing" : "stopped") + ", " + Tx.t("volume") + " " + radio.Volume);
            root.Children.Add(Row(Images.Get(art.Cover(radio.Title), 96), now, 96));
            // Read once, so every row is compared against the same value.
            var current = radio.Current;
            foreach (var s in radio.Stations) {
                var r = Row(Images.Get(art.Logo(s.Url), 32), s.Name, 32);
                if (s.Nr == current) r.Background = Brushes.LightSkyBlue;
                root.Children.Add(r);
            }
            if (radio.Stations.Count == 0) Add(Tx.t("nost"));
            Add(Tx.t("radios")).FontWeight = FontWeights.Bold;
            var found = finder.List();
            foreach (var d in found) {
                // This captures the mac string, not the Device, so each button's Join looks the
                // device up again in the list current at click time.
                var mac = d.Mac;
                Button(d.Name + "   " + d.Ip, () => Join(mac));
            }
            if (finder.Busy) Add(Tx.t("finding"));
            else if (found.Count == 0) Add(Tx.t("none"));
            Button(Tx.t("find"), finder.Scan);
            Add(Tx.t("ip"));
            root.Children.Add(ipBox);
            Button(Tx.t("ok"), Typed);
            if (badIp) Add(Tx.t("badip"));
            // Only en and pl alternate. Draw is called directly because no event follows a
            // language change.
            Button(Tx.t("lang"), () => { Tx.Lang = Tx.Lang == "en" ? "pl" : "en"; Draw(); });
        }

        static DockPanel Row(ImageSource img, string text, int px) {
            var p = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            p.Children.Add(new Image { Source = img, Width = px, Height = px, Margin = new Thickness(0, 0, 6, 0) });
            p.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            return p;
        }

        TextBlock Add(string text) {
            var t = new TextBlock { Text = text, Margin = new Thickness(0, 6, 0, 2), TextWrapping = TextWrapping.Wrap };
            root.Children.Add(t);
            return t;
        }

        void Button(string text, Action click) {
            var b = new Button { Content = text, Margin = new Thickness(0, 2, 0, 2), HorizontalContentAlignment = HorizontalAlignment.Left };
            b.Click += delegate { click(); };
            root.Children.Add(b);
        }
    }
}
