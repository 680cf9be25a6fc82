using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CrazySound
{
    /* Key=value settings in the user's application data folder, UTF-8. */
    static class Settings
    {
        static string File = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CrazySound", "reglages.txt");
        static Dictionary<string, string> map = new Dictionary<string, string>();

        /// <summary>
        /// Any read error leaves the map empty or partly filled, defaults then apply, and the
        /// result is false.
        /// </summary>
        public static bool Load()
        {
            map.Clear();
            try
            {
                if (!System.IO.File.Exists(File)) return true;
                foreach (string ln in System.IO.File.ReadAllLines(File, Encoding.UTF8))
                {
                    int i = ln.IndexOf('=');
                    // Lines without '=' or starting with '=' are skipped; a repeated key keeps its
                    // last value and the value may contain '='.
                    if (i > 0) map[ln.Substring(0, i).Trim()] = ln.Substring(i + 1).Trim();
                }
            }
            catch { return false; }
            return true;
        }
        public static string Get(string k, string def) { string v; return map.TryGetValue(k, out v) ? v : def; }
        public static void Set(string k, string v)
        {
            // Reloads first so keys written elsewhere since the last load are not lost when the
            // whole file is rewritten; a file that can't be read is not rewritten.
            bool read = Load();
            map[k] = v;
            if (!read) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File));
                // Written without a byte order mark; write failures are ignored, so a value may
                // only last for this session.
                System.IO.File.WriteAllLines(File, map.Select(kv => kv.Key + "=" + kv.Value).ToArray(), new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
