/*
 * Returns a game's Steam cover image as a base64 JPEG data URL, or an empty string. It remembers
 * each answer per game folder for the life of the process. Lookups run under a lock on the cache,
 * so concurrent callers for one folder read the files only once.
 */
using DLSSFrameGenEnabler_WinUI3.Models;

namespace DLSSFrameGenEnabler_WinUI3.Services
{
    /// <summary>
    /// A game's cover from the store's local artwork: Steam keeps it in appcache/librarycache under
    /// the game's app id, found through the app manifest of the library that holds the game.
    /// </summary>
    public static class GamePoster
    {
        private static readonly Dictionary<string, string> Cache = new(StringComparer.OrdinalIgnoreCase);

        public static string GetPoster(GameInfo game)
        {
            // Trailing slashes are dropped so one folder written two ways shares a cache entry;
            // keys also ignore case.
            string dir = (game.GamePath ?? "").TrimEnd('\\', '/');
            if (dir.Length == 0) return "";
            lock (Cache)
            {
                if (Cache.TryGetValue(dir, out var cached)) return cached;
                string url = "";
                // Any file or parse error yields an empty string, which is cached too, so a failed
                // folder is not retried.
                try { url = FindSteamPoster(dir); } catch { }
                return Cache[dir] = url;
            }
        }

        private static string FindSteamPoster(string gameDir)
        {
            string steam = GameScanner.SteamPath();
            var common = Directory.GetParent(gameDir);
            // Only folders directly under a library's common folder qualify. The manifests are
            // read from the steamapps folder above it.
            if (steam.Length == 0 || common == null || !common.Name.Equals("common", StringComparison.OrdinalIgnoreCase) || common.Parent == null) return "";
            string installDir = Path.GetFileName(gameDir);
            foreach (var acf in Directory.GetFiles(common.Parent.FullName, "appmanifest_*.acf"))
            {
                var m = GameScanner.ReadVdfValues(File.ReadAllText(acf));
                if (!m.TryGetValue("installdir", out var inst) || !inst.Equals(installDir, StringComparison.OrdinalIgnoreCase)) continue;
                string appId = m.TryGetValue("appid", out var id) ? id : "";
                string cache = Path.Combine(steam, "appcache", "librarycache");
                // Tries the tall library art before the header image, each in the flat layout and
                // then the per-app folder layout.
                foreach (var file in new[] { Path.Combine(cache, appId + "_library_600x900.jpg"), Path.Combine(cache, appId, "library_600x900.jpg"), Path.Combine(cache, appId + "_header.jpg"), Path.Combine(cache, appId, "header.jpg") })
                    if (appId.Length > 0 && File.Exists(file)) return "data:image/jpeg;base64," + Convert.ToBase64String(File.ReadAllBytes(file));
            }
            return "";
        }
    }
}
