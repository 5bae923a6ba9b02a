/*
 * Acts as the process entry point and picks one of three modes from the command line. An elevated
 * helper request or an update-install request is handled and then returns before the main window
 * exists. Otherwise it logs the start, reads preview and demo switches (matched
 * case-insensitively) plus an optional page name, and runs MainForm until it closes.
 */
using DLSSFrameGenEnabler_WinUI3.Services;

namespace WebUI.Beta;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // When the helper handles the arguments, the process exits without initializing WinForms
        // or writing the startup log.
        if (SmoothMotionElevated.TryHandle(args))
        {
            return;
        }
        if (UpdateInstallerForm.IsInstallRequest(args))
        {
            // WinForms configuration must be initialized before the installer form is created.
            // This path skips the startup log.
            ApplicationConfiguration.Initialize();
            UpdateInstallerForm.Run(args);
            return;
        }

        MainForm.WriteStartupLog("=== WebUI 启动开始 ===");
        MainForm.WriteStartupLog("软件目录: " + AppContext.BaseDirectory);
        MainForm.WriteStartupLog("启动参数: " + (args.Length == 0 ? "(none)" : string.Join(" ", args)));
        // Initialization happens after the first log lines, so those lines are written even if
        // initialization fails.
        ApplicationConfiguration.Initialize();
        bool snap = Array.Exists(args, a => string.Equals(a, "--snap", StringComparison.OrdinalIgnoreCase));
        bool scan = Array.Exists(args, a => string.Equals(a, "--scan", StringComparison.OrdinalIgnoreCase));
        bool demoDialog = Array.Exists(args, a => string.Equals(a, "--demo-dialog", StringComparison.OrdinalIgnoreCase));
        bool demoSm86 = Array.Exists(args, a => string.Equals(a, "--demo-sm86", StringComparison.OrdinalIgnoreCase));
        bool demoDetect = Array.Exists(args, a => string.Equals(a, "--demo-detect", StringComparison.OrdinalIgnoreCase));
        bool demoDark = Array.Exists(args, a => string.Equals(a, "--dark", StringComparison.OrdinalIgnoreCase));
        bool demoEnglish = Array.Exists(args, a => string.Equals(a, "--english", StringComparison.OrdinalIgnoreCase));
        bool demoScrollEnd = Array.Exists(args, a => string.Equals(a, "--scrollend", StringComparison.OrdinalIgnoreCase));
        bool demoStartup = Array.Exists(args, a => string.Equals(a, "--demo-startup", StringComparison.OrdinalIgnoreCase));
        bool demoOn = Array.Exists(args, a => string.Equals(a, "--demo-on", StringComparison.OrdinalIgnoreCase));
        bool demoSelect = Array.Exists(args, a => string.Equals(a, "--demo-select", StringComparison.OrdinalIgnoreCase));
        bool demoBackup = Array.Exists(args, a => string.Equals(a, "--demo-backup", StringComparison.OrdinalIgnoreCase));
        bool demoCheck = Array.Exists(args, a => string.Equals(a, "--demo-check", StringComparison.OrdinalIgnoreCase));
        bool demoBeta = Array.Exists(args, a => string.Equals(a, "--demo-beta", StringComparison.OrdinalIgnoreCase));
        bool demoBig = Array.Exists(args, a => string.Equals(a, "--big", StringComparison.OrdinalIgnoreCase));
        string page = "";
        // The loop stops one short of the end, so a trailing "--page" with no value is ignored. If
        // the switch appears more than once, the last value wins. For example, "--page settings"
        // sets page to "settings".
        for (int i = 0; i < args.Length - 1; i++) if (string.Equals(args[i], "--page", StringComparison.OrdinalIgnoreCase)) page = args[i + 1];
        Application.Run(new MainForm(snap, scan, demoDialog, demoSm86, page, demoDetect, demoDark, demoEnglish, demoScrollEnd, demoStartup, demoOn, demoSelect, demoBackup, demoCheck, demoBeta, demoBig));
        // This runs only after the main form has closed and the message loop has ended.
        MainForm.WriteStartupLog("Application.Run 退出");
    }
}
