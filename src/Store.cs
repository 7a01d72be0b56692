using System;
using System.Collections.Generic;
using System.IO;

namespace SolriLio {
    /// <summary>
    /// A JSON object kept in a file of the folder SolriLio in the user's application data folder.
    /// </summary>
    internal class Store {
        readonly string path;
        public Dictionary<string, object> D;

        /// <summary>
        /// A missing or unreadable file gives the defaults, and each key of the defaults that the
        /// file lacks is taken from them.
        /// </summary>
        public Store(string file, Dictionary<string, object> defaults) {
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolriLio", file);
            try { D = Json.Obj(Json.Parse(File.ReadAllText(path))); } catch { }
            D = D ?? new Dictionary<string, object>();
            foreach (var kv in defaults) if (!D.ContainsKey(kv.Key)) D[kv.Key] = kv.Value;
        }

        public void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, Json.Write(D));
        }
    }
}
