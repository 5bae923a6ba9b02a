/*
 * Reads and edits an INI file in place, with values keyed as "Section.Key". Read flattens every
 * key under the latest header, and a key before any header is stored as ".Key". Apply takes the
 * same flattened keys and writes each one back into its section, appending sections that are
 * absent. ReadKeys ignores sections, so equal keys in different sections collapse to the last one
 * read.
 */
using System.Text;

namespace DLSSFrameGenEnabler_WinUI3.Services
{
    /// <summary>Reads and writes dlssg_sm86.ini, the SM86 scheme's settings, keyed "Section.Key".</summary>
    public static class SM86IniConfig
    {
        public const string FileName = "dlssg_sm86.ini";

        public static string GetPath(string gameDir) => Path.Combine(gameDir, FileName);

        public static Dictionary<string, string> Read(string iniPath)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string section = "";
            foreach (var raw in File.ReadAllLines(iniPath))
            {
                string line = raw.Trim();
                // Headers are tested first; a header sets the prefix for every key until the next
                // header.
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                int eq = line.IndexOf('=');
                // eq > 0 rejects lines that start with '='. Anything after ';' is dropped, so
                // "Mode=2 ; fast" under [Frame] becomes Frame.Mode = 2. A later duplicate
                // overwrites an earlier one.
                if (eq > 0) values[section + "." + line.Substring(0, eq).Trim()] = StripComment(line.Substring(eq + 1));
            }
            return values;
        }

        /// <summary>Every key=value line of an ini file whatever its section; empty when the file is missing.</summary>
        internal static Dictionary<string, string> ReadKeys(string iniPath)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.Exists(iniPath) ? File.ReadAllLines(iniPath) : [])
                if (line.IndexOf('=') > 0) d[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            return d;
        }

        /// <summary>Writes each key into its section; every other line is kept as it was.</summary>
        public static void Apply(string iniPath, Dictionary<string, string> values)
        {
            var lines = File.ReadAllLines(iniPath).ToList();
            foreach (var pair in values)
            {
                int dot = pair.Key.IndexOf('.');
                // Keys without a section prefix, including the ".Key" entries Read makes, are
                // skipped.
                if (dot <= 0) continue;
                string section = pair.Key.Substring(0, dot), key = pair.Key.Substring(dot + 1);
                int start = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
                if (start < 0)
                {
                    lines.Add("[" + section + "]");
                    lines.Add(key + "=" + pair.Value);
                    continue;
                }
                int end = lines.FindIndex(start + 1, l => l.Trim().StartsWith("["));
                if (end < 0) end = lines.Count;
                // The search stays inside the section and ignores lines commented out with ';'.
                // The first matching key is replaced.
                int at = lines.FindIndex(start + 1, end - start - 1, l => l.Contains('=') && l.Substring(0, l.IndexOf('=')).Trim().Equals(key, StringComparison.OrdinalIgnoreCase) && !l.TrimStart().StartsWith(";"));
                if (at >= 0) lines[at] = key + "=" + pair.Value;
                else
                {
                    while (end > start + 1 && lines[end - 1].Trim().Length == 0) end--;
                    lines.Insert(end, key + "=" + pair.Value);
                }
            }
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllLines(iniPath, lines, new UTF8Encoding(false));
        }

        /// <summary>Copies the factory ini from freshDir; false when it is missing there.</summary>
        public static bool RestoreDefault(string iniPath, string freshDir)
        {
            string fresh = Path.Combine(freshDir, FileName);
            if (!File.Exists(fresh)) return false;
            File.Copy(fresh, iniPath, true);
            return true;
        }

        private static string StripComment(string value)
        {
            int c = value.IndexOf(';');
            return (c >= 0 ? value.Substring(0, c) : value).Trim();
        }
    }
}
