/*
 * Maps exe file names to Chinese and English game names, and picks an English-safe display name
 * when the stored name contains CJK characters. Lookup uses only the exe's file name, so any
 * folder matches.
 */
namespace DLSSFrameGenEnabler_WinUI3.Services
{
    /// <summary>Known games by exe file name, with their Chinese and English names.</summary>
    public static class GameNameDatabase
    {
        private static readonly Dictionary<string, (string Zh, string En)> Names = new(StringComparer.OrdinalIgnoreCase)
        {
            ["PBZ.exe"] = ("影之刃零", "Phantom Blade Zero"),
            ["PBZ-Win64-Shipping.exe"] = ("影之刃零", "Phantom Blade Zero"),
            ["Client-Win64-Shipping.exe"] = ("鸣潮", "Wuthering Waves"),
            ["Wuchang-Win64-Shipping.exe"] = ("明末：渊虚之羽", "Wuchang: Fallen Feathers"),
            ["b1-Win64-Shipping.exe"] = ("黑神话：悟空", "Black Myth: Wukong"),
            ["Cyberpunk2077.exe"] = ("赛博朋克 2077", "Cyberpunk 2077"),
            ["hl2.exe"] = ("半条命 2", "Half-Life 2"),
        };

        public static string? GetGameName(string exePath, bool english)
        {
            return Names.TryGetValue(Path.GetFileName(exePath ?? ""), out var n) ? (english ? n.En : n.Zh) : null;
        }

        /// <summary>
        /// A name without Chinese characters is kept; otherwise the exe name without its engine
        /// suffix, or the folder name, stands in for it.
        /// </summary>
        public static string EnglishFallback(string name, string exePath, string dir)
        {
            if (!string.IsNullOrWhiteSpace(name) && !HasCjk(name)) return name;
            string exe = Path.GetFileNameWithoutExtension(exePath ?? "");
            // Only the first matching suffix is cut, so the longer ones come first:
            // "b1-Win64-Shipping" loses "-Win64-Shipping" and becomes "b1", not "b1-Win64".
            // "Game64" becomes "Game".
            foreach (var suffix in new[] { "-Win64-Shipping", "-WinGDK-Shipping", "-Shipping", "_x64", "64" })
                if (exe.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) { exe = exe.Substring(0, exe.Length - suffix.Length); break; }
            if (exe.Length > 0 && !HasCjk(exe)) return exe;
            string folder = Path.GetFileName((dir ?? "").TrimEnd('\\', '/'));
            // When every candidate is empty or contains CJK, the original name comes back, even if
            // it is empty or Chinese.
            return folder.Length > 0 && !HasCjk(folder) ? folder : name;
        }

        /// <summary>
        /// Anything from U+3000 to U+9FFF or U+FF00 to U+FFEF counts, so kana and fullwidth Latin
        /// letters count too.
        /// </summary>
        private static bool HasCjk(string s) => s.Any(c => c >= 0x3000 && c <= 0x9FFF || c >= 0xFF00 && c <= 0xFFEF);
    }
}
