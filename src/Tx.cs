/*
 * Returns interface strings in Polish or English for a short key. The language is a process-wide
 * static setting.
 */
using System.Collections.Generic;

namespace SolriLio {
    internal static class Tx {
        /// <summary>
        /// "en" selects English, and any other value selects Polish. A change takes effect on the
        /// next call to t, and strings already shown stay as they were.
        /// </summary>
        public static string Lang = "pl";
        /// <summary>
        /// Each array holds the Polish text at index 0 and the English text at index 1. Entries are
        /// fixed at startup and never changed. Keys are matched exactly and are case-sensitive. The
        /// "lang" entry holds the name of the other language: with Lang set to "pl", t("lang")
        /// returns "English", and with "en" it returns "Polski".
        /// </summary>
        static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]> {
            { "prev", new[] { "Poprzednia stacja", "Previous station" } },
            { "next", new[] { "Następna stacja", "Next station" } },
            { "play", new[] { "Odtwarzaj", "Play" } },
            { "stop", new[] { "Zatrzymaj", "Stop" } },
            { "mute", new[] { "Wycisz", "Mute" } },
            { "unmute", new[] { "Przywróć dźwięk", "Unmute" } },
            { "panel", new[] { "Otwórz panel radia", "Open radio panel" } },
            { "settings", new[] { "Ustawienia", "Settings" } },
            { "search", new[] { "Szukaj stacji", "Search stations" } },
            { "all", new[] { "Wszystkie", "All" } },
            { "other", new[] { "Inne", "Other" } },
            { "playing", new[] { "Gra", "Playing" } },
            { "stopped", new[] { "Zatrzymane", "Stopped" } },
            { "offline", new[] { "Brak połączenia z radiem", "Not connected to the radio" } },
            { "connecting", new[] { "Łączę…", "Connecting…" } },
            { "noradio", new[] { "Wybierz urządzenie na dole okna", "Choose a device below" } },
            { "nost", new[] { "Brak stacji", "No stations" } },
            { "nofound", new[] { "Nic nie znaleziono", "Nothing found" } },
            { "radios", new[] { "Urządzenia Cyviro w sieci", "Cyviro devices on the network" } },
            { "find", new[] { "Szukaj urządzeń Cyviro w sieci", "Search for Cyviro devices" } },
            { "finding", new[] { "Szukam urządzeń Cyviro…", "Searching…" } },
            { "none", new[] { "Nie znaleziono urządzeń Cyviro", "No Cyviro devices found" } },
            { "ip", new[] { "Adres IP urządzenia", "Device IP address" } },
            { "ok", new[] { "Połącz", "Connect" } },
            { "badip", new[] { "Pod tym adresem nie odpowiada urządzenie Cyviro", "No Cyviro device answers at this address" } },
            { "notify", new[] { "Powiadomienia o utworach", "Song notifications" } },
            { "auto", new[] { "Uruchamiaj z Windows", "Start with Windows" } },
            { "lang", new[] { "English", "Polski" } },
            { "about", new[] { "O programie", "About" } },
            { "quit", new[] { "Zakończ SolriLio", "Quit SolriLio" } },
            { "show", new[] { "Pokaż Cyviro", "Show Cyviro" } },
            { "volume", new[] { "Głośność", "Volume" } },
            { "abouttxt", new[] {
                "Widżet do sterowania radiem Cyviro. Bezpłatny. Zbudowany wyłącznie na bibliotekach wbudowanych w Windows (.NET Framework 4.8), bez kodu firm trzecich. Loga stacji: radio-browser.info i panel radia, okładki: katalog iTunes. Znaki towarowe należą do ich właścicieli.",
                "Widget for controlling Cyviro radios. Free. Built only on libraries included in Windows (.NET Framework 4.8), no third-party code. Station logos: radio-browser.info and the radio panel, covers: iTunes catalogue. Trademarks belong to their owners." } },
        };
        /// <summary>
        /// An unknown key is returned unchanged, so t("xyz") gives "xyz" instead of throwing. A
        /// missing translation then shows up as the raw key. A null key would throw from the
        /// dictionary lookup.
        /// </summary>
        public static string t(string k) { string[] v; return T.TryGetValue(k, out v) ? v[Lang == "en" ? 1 : 0] : k; }
    }
}
