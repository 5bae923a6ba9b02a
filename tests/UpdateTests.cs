/*
 * Covers self-update from end to end: version comparison, release-note cleaning, the install plan
 * drawn from an update zip and the installer's argument checks. It also runs a download that is
 * paused and resumed against a local releases folder. A full run then has the built program
 * download and install a newer package and come back with the new page. The last two need the
 * release server and the build output, and the separately started program's page is driven through
 * its browser's DevTools port.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using WebUI.Beta;
using Xunit;

namespace Tests;

public class UpdateTests
{
    [Fact]
    public void Versions_compare_by_number_parts_and_release_notes_are_cleaned()
    {
        // Parts compare as numbers, with a leading v ignored and missing parts counting as zero:
        // v1.10 is above 1.9, and 1.76 equals 1.76.0.
        int Cmp(string a, string b) => (int)TestUtil.Call(typeof(MainForm), "CompareVersion", a, b)!;
        Assert.Equal(1, Cmp("v1.10", "1.9"));
        Assert.Equal(0, Cmp("1.76", "1.76.0"));
        Assert.Equal(-1, Cmp("1.76.0", "v1.80.0-beta"));
        // Cleaning drops images and HTML tags, keeps link text, turns CRLF into LF and squeezes
        // runs of blank lines down to one.
        string clean = (string)TestUtil.Call(typeof(MainForm), "CleanReleaseNotes", "![shot](a.png) See [the notes](u).\r\n\r\n\r\n\r\n<b>Fixed</b> <img src=x>crash")!;
        Assert.Equal("See the notes.\n\nFixed crash", clean);
        Assert.True((bool)TestUtil.Call(typeof(MainForm), "IsIncrementalAssetName", "DLSS5_增量包.zip")!);
        Assert.False((bool)TestUtil.Call(typeof(MainForm), "IsIncrementalAssetName", "Full_1.80.zip")!);
    }

    /// <summary>
    /// Each entry holds "new " plus its own name, so an extracted file shows which entry it came
    /// from.
    /// </summary>
    private static string Zip(string dir, params string[] entries)
    {
        string path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var e in entries)
            using (var w = new StreamWriter(zip.CreateEntry(e).Open())) w.Write("new " + e);
        return path;
    }

    [Fact]
    public void Install_plan_takes_the_inner_folder_or_the_flat_allowlist_and_refuses_unsafe_paths()
    {
        string dir = TestUtil.NewDir("plan");
        List<string> Plan(string zip)
        {
            using var a = ZipFile.OpenRead(zip);
            // Paths use forward slashes so the comparison holds on any platform.
            return UpdateInstallService.BuildInstallPlan(a).Select(e => e.RelativePath.Replace('\\', '/')).ToList();
        }
        Assert.Equal(["WebUI_Beta.exe", "wwwroot/index.html"], Plan(Zip(dir, "pkg/DLSS5+MFG Enable/WebUI_Beta.exe", "pkg/DLSS5+MFG Enable/wwwroot/index.html", "pkg/readme.txt")));
        Assert.Equal(["WebUI_Beta.exe", "Patches/x.ini"], Plan(Zip(dir, "WebUI_Beta.exe", "Patches/x.ini", "other.dll", "wwwroot/../../evil.txt")));
        // Zips with neither the program folder nor installable files are rejected, each with its
        // own reason.
        Assert.False(UpdateInstallService.IsSupportedPackage(Zip(dir, "readme.txt", "tool.exe"), out string reason));
        Assert.Equal("压缩包中没有找到 DLSS5+MFG Enable 文件。", reason);
        Assert.False(UpdateInstallService.IsSupportedPackage(Zip(dir, "DLSS5+MFG Enable/notes.txt"), out reason));
        Assert.Equal("压缩包里没有可覆盖的程序文件。", reason);

        string root = TestUtil.NewDir("install");
        Directory.CreateDirectory(Path.Combine(root, "DLSS5+MFG Enable"));
        File.WriteAllText(Path.Combine(root, "DLSS5+MFG Enable", "WebUI_Beta.exe"), "old");
        string zip = Zip(dir, "DLSS5+MFG Enable/WebUI_Beta.exe", "DLSS5+MFG Enable/wwwroot/index.html");
        Assert.True(UpdateInstallService.IsSupportedPackage(zip, out _));
        // Extracting into a root that holds the program folder overwrites the old exe and adds the
        // new files.
        UpdateInstallService.ExtractPackage(zip, root, null, CancellationToken.None);
        Assert.Equal("new DLSS5+MFG Enable/WebUI_Beta.exe", File.ReadAllText(Path.Combine(root, "DLSS5+MFG Enable", "WebUI_Beta.exe")));
        Assert.True(File.Exists(Path.Combine(root, "DLSS5+MFG Enable", "wwwroot", "index.html")));
    }

    [Fact]
    public void Installer_arguments_are_checked()
    {
        string dir = TestUtil.NewDir("args");
        string zip = Zip(dir, "WebUI_Beta.exe");
        object?[] Parse(params string[] args)
        {
            // The reflected call fills the last two slots as out values. Only the success flag and
            // the third slot, the message, are returned.
            var call = new object?[] { args, null, null };
            var ok = typeof(UpdateInstallerForm).GetMethod("TryParse", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, call);
            return [ok, call[2]];
        }
        // At least five arguments are needed, and the zip and the install folder must exist. A
        // non-numeric fourth value and an extra sixth are accepted.
        Assert.Equal([false, "安装参数不完整，请回到软件内重新下载更新。"], Parse("--update-install", zip, dir, "1"));
        Assert.Equal([false, "找不到下载好的增量包：/nope.zip"], Parse("--update-install", "/nope.zip", dir, "1", "app.exe"));
        Assert.Equal([false, "找不到软件安装位置：/nope"], Parse("--update-install", zip, "/nope", "1", "app.exe"));
        Assert.Equal([true, ""], Parse("--update-install", zip, dir, "x", "app.exe", "1.80.0"));
        // The switch matches regardless of case.
        Assert.True(UpdateInstallerForm.IsInstallRequest(["--UPDATE-INSTALL"]));
    }

    [Fact]
    public void Download_through_the_stand_in_pauses_resumes_and_completes()
    {
        string releases = Environment.GetEnvironmentVariable("DFGE_GITHUB_RELEASES") ?? "";
        Assert.True(Directory.Exists(releases), "the GitHub stand-in is not running (test.sh starts it)");
        // Assets go under owner, repository and tag folders inside the releases folder.
        string rel = Path.Combine(releases, "ALNOREX", "DLSS-FrameGen-Enabler-and-DLSS5", "v9.0.0");
        Directory.CreateDirectory(rel);
        File.WriteAllText(Path.Combine(rel, "prerelease"), "");
        File.WriteAllText(Path.Combine(rel, "Full_9.0.0.zip"), "full");
        // Setting the length gives a 150 MiB asset, 150 << 20 = 157,286,400 bytes, so the download
        // lasts long enough to pause midway.
        using (var fs = File.Create(Path.Combine(rel, "DLSS5_update_9.0.0.zip"))) fs.SetLength(150L << 20);
        // This is the finished file; the bytes received so far sit in a .part file beside it.
        string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DLSSFrameGenEnabler", "Updates", "v9.0.0", "DLSS5_update_9.0.0.zip");
        try
        {
            LibraryTests.WithForm(f =>
            {
                var start = (Task)TestUtil.Call(f, "DownloadFromGitHubAsync", "https://github.com/ALNOREX/DLSS-FrameGen-Enabler-and-DLSS5", null)!;
                var dialogs = TestUtil.Field<Dictionary<string, TaskCompletionSource<string?>>>(f, "_dialogs");
                while (!start.Wait(10))
                    foreach (var id in dialogs.Keys.ToList()) TestUtil.Call(f, "CompleteDialog", id, "download");
                start.GetAwaiter().GetResult();
                object job = TestUtil.Field<object>(f, "_downloadJob");
                T Job<T>(string name) => (T)job.GetType().GetProperty(name)!.GetValue(job)!;
                Assert.Equal(150L << 20, Job<long>("TotalBytes"));
                while (Job<long>("DownloadedBytes") == 0) Thread.Sleep(2);
                TestUtil.Call(f, "PauseDownload");
                // Any exception from the paused task is ignored.
                try { Job<Task>("Task").Wait(); } catch { }
                long paused = new FileInfo(target + ".part").Length;
                Assert.True(paused > 0 && paused < (150L << 20), "paused at " + paused);
                TestUtil.Call(f, "ResumeDownload");
                // Waits up to 600 × 50 ms, about 30 seconds.
                for (int i = 0; i < 600 && !Job<bool>("Completed"); i++) Thread.Sleep(50);
                Assert.True(Job<bool>("Completed"));
            });
            Assert.Equal(150L << 20, new FileInfo(target).Length);
            // The server log must show a Range header, so the resume asked for the rest of the
            // file instead of starting over.
            Assert.Contains("Range: bytes=", File.ReadAllText(Path.Combine(releases, "..", "github.log")));
        }
        finally
        {
            Directory.Delete(rel, true);
            if (File.Exists(target)) File.Delete(target);
        }
    }

    /// <summary>
    /// The program's browser writes its DevTools port on this file's first line. Deleting the file
    /// before launch keeps a stale port from being read.
    /// </summary>
    private static readonly string PortFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DLSSFrameGenEnabler", "WebView2", "DevToolsActivePort");

    /// <summary>
    /// Runs a script in the page of a program started apart, through the DevTools port its
    /// browser writes (any port but skipPort), and gives that port.
    /// </summary>
    private static int Evaluate(int skipPort, string script)
    {
        using var http = new HttpClient();
        for (int i = 0; ; i++)
        {
            try
            {
                // Any failure here, from a missing file to a script exception, hits the filter
                // below and retries after 100 ms. That repeats up to 900 times, about 90 seconds,
                // after which the error escapes.
                int port = int.Parse(File.ReadAllLines(PortFile)[0]);
                // The closed program's port counts as not ready, so the loop waits for the
                // restarted program to write its own.
                if (port == skipPort) throw new InvalidOperationException("the browser of the program that closed");
                using var list = JsonDocument.Parse(http.GetStringAsync($"http://127.0.0.1:{port}/json/list").Result);
                var page = list.RootElement.EnumerateArray().First(t => t.GetProperty("url").GetString()!.StartsWith("https://app.local/"));
                using var socket = new ClientWebSocket();
                socket.ConnectAsync(new Uri(page.GetProperty("webSocketDebuggerUrl").GetString()!), CancellationToken.None).Wait();
                byte[] call = JsonSerializer.SerializeToUtf8Bytes(new { id = 1, method = "Runtime.evaluate", @params = new { expression = script } });
                socket.SendAsync(new ArraySegment<byte>(call), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                // One 64 KiB receive is taken as the whole reply. If the reply contains
                // exceptionDetails the script threw, so the call is retried.
                var reply = new byte[1 << 16];
                var received = socket.ReceiveAsync(new ArraySegment<byte>(reply), CancellationToken.None).Result;
                if (Encoding.UTF8.GetString(reply, 0, received.Count).Contains("exceptionDetails")) throw new InvalidOperationException("the page is not ready");
                return port;
            }
            catch when (i < 900) { Thread.Sleep(100); }
        }
    }

    [Fact]
    public void Install_now_closes_the_program_and_its_installer_copy_replaces_the_files_and_starts_it_again()
    {
        // The build output is copied to a fresh folder so the update overwrites the copy, never
        // the build.
        string built = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "out", "DLSS5+MFG Enable"));
        string inner = Path.Combine(TestUtil.NewDir("update"), "DLSS5+MFG Enable");
        foreach (var file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(inner, file.Substring(built.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to);
        }
        string rel = Path.Combine(Environment.GetEnvironmentVariable("DFGE_GITHUB_RELEASES") ?? "", "ALNOREX", "DLSS-FrameGen-Enabler-and-DLSS5", "v9.1.0");
        Directory.CreateDirectory(rel);
        File.WriteAllText(Path.Combine(rel, "prerelease"), "");
        // The update carries the same exe and an index.html with a trailing version marker that
        // can be recognized after install.
        using (var zip = ZipFile.Open(Path.Combine(rel, "DLSS5_update_9.1.0.zip"), ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(Path.Combine(built, "WebUI_Beta.exe"), "DLSS5+MFG Enable/WebUI_Beta.exe");
            using var w = new StreamWriter(zip.CreateEntry("DLSS5+MFG Enable/wwwroot/index.html").Open());
            w.Write(File.ReadAllText(Path.Combine(built, "wwwroot", "index.html")) + "<!-- 9.1.0 -->");
        }
        File.Delete(PortFile);
        using var app = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(inner, "WebUI_Beta.exe") + "\"") { UseShellExecute = false, WorkingDirectory = inner })!;
        try
        {
            // Every dialog takes its first choice: the download, then "Install now".
            int port = Evaluate(0, "chrome.webview.addEventListener('message', function (e) { if (e.data.type === 'dialog') chrome.webview.postMessage({ type: 'dialogResult', id: e.data.id, value: e.data.options[0].value }); });" +
                "chrome.webview.postMessage({ type: 'downloadLatest' });");
            // Installing closes the program, so its exit within 60 seconds shows that the
            // installer took over.
            Assert.True(app.WaitForExit(60000), "the program did not close for the installer");
            // The updated program comes up with its own page; closing it ends the test.
            Evaluate(port, "chrome.webview.postMessage({ type: 'close' })");
            Assert.EndsWith("<!-- 9.1.0 -->", File.ReadAllText(Path.Combine(inner, "wwwroot", "index.html")));
        }
        finally
        {
            // A program that never closed is killed, and the tag folder is removed for later runs.
            if (!app.HasExited) app.Kill();
            Directory.Delete(rel, true);
        }
    }
}
