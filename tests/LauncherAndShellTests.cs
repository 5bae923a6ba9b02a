using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace Tests;

public class LauncherAndShellTests
{
    [Fact]
    public void The_launcher_starts_the_main_program_in_the_inner_folder()
    {
        string root = TestUtil.NewDir("launcher");
        string inner = Path.Combine(root, "DLSS5+MFG Enable");
        Directory.CreateDirectory(inner);
        // Copies the built launcher and its companion files from the out folder two levels up from
        // the test binaries.
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "..", "..", "out"), "DFGE.exe*"))
            File.Copy(file, Path.Combine(root, Path.GetFileName(file)));
        // The main program here only records the folder it was started in.
        string app = Path.Combine(inner, "WebUI_Beta.exe");
        // The script writes its working directory to "<script>.ran", so the test can see which
        // folder the launcher started it in.
        File.WriteAllText(app, "#!/bin/sh\npwd > \"$0.ran\"\n");
        Process.Start("chmod", "+x \"" + app + "\"")!.WaitForExit();
        using (var launcher = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(root, "DFGE.exe") + "\"") { UseShellExecute = false })!)
            Assert.True(launcher.WaitForExit(30000));
        string ran = TestUtil.WaitFor(() => File.Exists(app + ".ran") ? File.ReadAllText(app + ".ran") : "", r => r.Length > 0);
        Assert.Equal(inner, ran.Trim());
    }

    [Fact]
    public void An_open_path_message_opens_the_folder_in_explorer()
    {
        string log = Environment.GetEnvironmentVariable("DFGE_SHELL_LOG") ?? "/tmp/dfge-shell.log";
        string installRoot = "";
        LibraryTests.WithForm(f =>
        {
            installRoot = TestUtil.Field<string>(f, "_installRoot");
            TestUtil.Call(f, "OnWebMessage", null, new CoreWebView2WebMessageReceivedEventArgs("{\"type\":\"openPath\",\"target\":\"install\"}"));
        });
        string line = "explorer.exe " + installRoot + "\n";
        Assert.Contains(line, TestUtil.WaitFor(() => File.Exists(log) ? File.ReadAllText(log) : "", t => t.Contains(line)));
    }
}
