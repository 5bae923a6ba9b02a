using System.Text.Json;

namespace DLSSFrameGenEnabler_WinUI3.Services
{
    /// <summary>
    /// The elevated child MainForm starts to write driver settings:
    /// --smooth-apply-elevated --exe E --name N --enabled 0|1 --apis M --result PATH, or
    /// --smooth-reset-elevated --exe E --name N --result PATH. The ApplyResult goes to PATH as JSON.
    /// </summary>
    public static class SmoothMotionElevated
    {
        public static bool TryHandle(string[] args)
        {
            if (args.Length == 0 || (args[0] != "--smooth-apply-elevated" && args[0] != "--smooth-reset-elevated")) return false;
            var values = new Dictionary<string, string>();
            for (int i = 1; i + 1 < args.Length; i += 2) values[args[i]] = args[i + 1];
            string Arg(string key) => values.TryGetValue(key, out var v) ? v : "";
            var result = args[0] == "--smooth-apply-elevated"
                ? SmoothMotionNvapi.Apply(Arg("--exe"), Arg("--name"), Arg("--enabled") == "1", int.TryParse(Arg("--apis"), out int mask) ? mask : 7)
                : SmoothMotionNvapi.Reset(Arg("--exe"), Arg("--name"));
            if (Arg("--result").Length > 0) File.WriteAllText(Arg("--result"), JsonSerializer.Serialize(result));
            return true;
        }
    }
}
