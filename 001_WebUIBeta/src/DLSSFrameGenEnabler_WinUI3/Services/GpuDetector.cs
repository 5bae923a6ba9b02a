/*
 * Lists the machine's display adapters by reading the driver description under each subkey of the
 * display class key, then turns each name into a GpuInfo by text matching. DetectPrimaryGpu builds
 * on that list and on the saved selection, so its result changes when either one changes.
 */
using Microsoft.Win32;

namespace DLSSFrameGenEnabler_WinUI3.Services
{
    public class GpuInfo
    {
        public string Name { get; set; } = "";
        /// <summary>"RTX20" … "RTX50" for GeForce RTX cards, "" otherwise.</summary>
        public string Series { get; set; } = "";
        public bool IsIntegrated { get; set; }
        public bool IsNvidia { get; set; }
        public bool IsAmd { get; set; }
    }

    /// <summary>
    /// Display adapters from the registry's display adapter class key (each numbered subkey's
    /// DriverDesc), which works where WMI does not.
    /// </summary>
    public static class GpuDetector
    {
        internal const string DisplayClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

        public static GpuInfo[] GetAllGpus()
        {
            var list = new List<GpuInfo>();
            using var cls = Registry.LocalMachine.OpenSubKey(DisplayClassKey);
            if (cls == null) return [];
            // Ordinal sorting keeps the adapter order the same between calls. Subkeys without a
            // DriverDesc are skipped, and a name already in the list is dropped, so two identical
            // cards show as one entry.
            foreach (var sub in cls.GetSubKeyNames().OrderBy(s => s, StringComparer.Ordinal))
            {
                using var key = cls.OpenSubKey(sub);
                string name = key?.GetValue("DriverDesc") as string ?? "";
                if (name.Length > 0 && !list.Any(g => g.Name == name)) list.Add(Describe(name));
            }
            return list.ToArray();
        }

        /// <summary>The adapter chosen in settings, else the first discrete one, else the first.</summary>
        public static GpuInfo DetectPrimaryGpu()
        {
            var all = GetAllGpus();
            string selected = SettingsService.Instance.SelectedGpuName;
            // An empty saved name never matches. With no adapters at all, an empty GpuInfo is
            // returned instead of null.
            return all.FirstOrDefault(g => selected.Length > 0 && g.Name == selected)
                ?? all.FirstOrDefault(g => !g.IsIntegrated)
                ?? all.FirstOrDefault()
                ?? new GpuInfo();
        }

        internal static GpuInfo Describe(string name)
        {
            string n = name.ToUpperInvariant();
            bool nvidia = n.Contains("NVIDIA") || n.Contains("GEFORCE") || n.Contains("RTX") || n.Contains("GTX");
            bool amd = n.Contains("AMD") || n.Contains("RADEON");
            // Example: "NVIDIA GeForce RTX 4090" matches with group 1 = "4", which gives Series
            // "RTX40". The digit range 2–5 leaves other model numbers with no series.
            var m = System.Text.RegularExpressions.Regex.Match(n, @"RTX\s*(?:PRO\s*)?([2-5])0\d\d");
            // && binds tighter than ||, so this means Intel without ARC, or AMD without a
            // standalone RX or PRO word. "AMD Radeon(TM) Graphics" counts as integrated and "AMD
            // Radeon RX 7900 XTX" does not.
            bool integrated = n.Contains("INTEL") && !n.Contains("ARC")
                || amd && !System.Text.RegularExpressions.Regex.IsMatch(n, @"\bRX\b|\bPRO\b");
            return new GpuInfo
            {
                Name = name,
                Series = nvidia && m.Success ? "RTX" + m.Groups[1].Value + "0" : "",
                IsNvidia = nvidia,
                IsAmd = amd,
                IsIntegrated = integrated
            };
        }
    }
}
