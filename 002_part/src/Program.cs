/*
 * Starts the first of three fixed executable paths, relative to the application's base directory,
 * that exists on disk, then exits; if none exists, it shows an error dialog instead.
 */
using System;
using System.Diagnostics;
using System.IO;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        string baseDir = AppContext.BaseDirectory;
        // Array order sets priority: the executable beside the launcher is tried before the two
        // copies in the subfolder.
        string[] candidates =
        {
            Path.Combine(baseDir, "WebUI_Beta.exe"),
            Path.Combine(baseDir, "DLSS5+MFG Enable", "WebUI_Beta.exe"),
            Path.Combine(baseDir, "DLSS5+MFG Enable", "DLSSFrameGenEnabler_WinUI3.exe")
        };

        foreach (string candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                // The working directory is the target's own folder, falling back to baseDir if
                // GetDirectoryName returns null.
                Process.Start(new ProcessStartInfo
                {
                    FileName = candidate,
                    WorkingDirectory = Path.GetDirectoryName(candidate) ?? baseDir,
                    UseShellExecute = true
                });
                // Returning after the first launch means at most one program is started.
                return;
            }
        }

        // Reached only when none of the candidates exists.
        MessageBox.Show(
            "未找到主程序。请确认 DFGE.exe 与 WebUI_Beta.exe 位于同一目录，或保持 WinUI 版的 DLSS5+MFG Enable 子目录结构。",
            "DFGE 启动器",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }
}
