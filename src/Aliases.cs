using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CrazySound
{
    /* Names given in CrazySound: id, alias and original description, tab-separated, UTF-8. */
    static class Aliases
    {
        static string File = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CrazySound", "noms.txt");
        public static Dictionary<string, string[]> Map = new Dictionary<string, string[]>();

        public static void Load()
        {
            Map.Clear();
            if (!System.IO.File.Exists(File)) return;
            foreach (string ln in System.IO.File.ReadAllLines(File, Encoding.UTF8))
            {
                string[] a = ln.Split('\t');
                if (a.Length >= 3) Map[a[0]] = new[] { a[1], a[2] };
            }
        }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File));
            System.IO.File.WriteAllLines(File, Map.Select(kv => kv.Key + "\t" + kv.Value[0] + "\t" + kv.Value[1]).ToArray(), new UTF8Encoding(false));
        }

        public static void Apply(DeviceInfo d)
        {
            string[] a;
            bool has = Map.TryGetValue(d.Id, out a);
            d.Alias = has ? a[0] : null;
            d.OrigDesc = has ? a[1] : null;
            d.Display = !string.IsNullOrEmpty(d.Alias) ? d.Alias : !string.IsNullOrEmpty(d.Desc) ? d.Desc : d.Name;
        }
    }
}
