/*
 * Tests game discovery, the GPU list and icon extraction against fake files, a fake registry and
 * real processes. WithForm is the shared harness: it seeds the saved game list, builds a MainForm
 * on the UI thread, runs the test's action and returns the form's game list afterwards. The
 * capture and HSF tests use it as well.
 */
using System.Diagnostics;
using DLSSFrameGenEnabler_WinUI3.Models;
using DLSSFrameGenEnabler_WinUI3.Services;
using Microsoft.Win32;
using WebUI.Beta;
using Xunit;

namespace Tests;

public class LibraryTests
{
    /// <summary>
    /// The display adapter device class key. Each numbered subkey is one adapter, with its name in
    /// DriverDesc.
    /// </summary>
    private const string GpuKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    private static string MakeGame(string dir, string exe, params string[] extra)
    {
        // exe may contain subfolders, so its own parent folder is created first. Every file gets
        // dummy content, and the full path to exe is returned.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, exe))!);
        File.WriteAllText(Path.Combine(dir, exe), "MZ game");
        foreach (var f in extra) File.WriteAllText(Path.Combine(dir, f), "x");
        return Path.Combine(dir, exe);
    }

    /// <summary>Runs an async private MainForm method to its end on the UI thread.</summary>
    internal static List<GameInfo> WithForm(Action<MainForm> act, params GameInfo[] initial)
    {
        var games = new List<GameInfo>();
        Directory.CreateDirectory(TestUtil.DataDir);
        // Seeds the saved game list with the given games, or an empty list when none are given,
        // before the form loads it.
        File.WriteAllText(Path.Combine(TestUtil.DataDir, "games_webui_beta.json"), System.Text.Json.JsonSerializer.Serialize(initial));
        TestUtil.Ui(() =>
        {
            using var form = new MainForm();
            // With no synchronization context, awaits inside the form's methods resume on the
            // thread pool. Without this, blocking on their tasks on the UI thread would deadlock.
            SynchronizationContext.SetSynchronizationContext(null);
            act(form);
            // Copies the list while the form is still alive, because the form is disposed when
            // this lambda ends.
            games = TestUtil.Field<List<GameInfo>>(form, "_games").ToList();
        });
        return games;
    }

    [Fact]
    public void Scan_finds_the_games_of_all_four_stores()
    {
        string root = TestUtil.NewDir("scan");
        string steam = Path.Combine(root, "Steam"), lib = Path.Combine(root, "Lib2");
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        // Steam is found through the SteamPath registry value. Its libraryfolders.vdf points to a
        // second library, where the app manifest names the game and its install folder.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + lib + "\"\n\t}\n}\n");
        Directory.CreateDirectory(Path.Combine(lib, "steamapps"));
        File.WriteAllText(Path.Combine(lib, "steamapps", "appmanifest_4242.acf"), "\"AppState\"\n{\n\t\"appid\"\t\t\"4242\"\n\t\"name\"\t\t\"Steam Game\"\n\t\"installdir\"\t\t\"SteamGame\"\n}\n");
        // The nvngx_dlss.dll next to the exe is what makes SupportsFrameGen true below.
        MakeGame(Path.Combine(lib, "steamapps", "common", "SteamGame"), "SteamGame.exe", "nvngx_dlss.dll");
        Directory.CreateDirectory(Path.Combine(steam, "appcache", "librarycache"));
        // The four bytes FF D8 FF D9 encode to "/9j/2Q==" in Base64, which is the poster data URL
        // expected at the end.
        File.WriteAllBytes(Path.Combine(steam, "appcache", "librarycache", "4242_library_600x900.jpg"), [0xFF, 0xD8, 0xFF, 0xD9]);
        string epic = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");
        Directory.CreateDirectory(epic);
        string epicGame = Path.Combine(root, "EpicGame");
        MakeGame(epicGame, "Binaries/Win64/Epic-Win64-Shipping.exe");
        File.WriteAllText(Path.Combine(epic, "test.item"), "{\"DisplayName\":\"Epic Game\",\"InstallLocation\":\"" + epicGame + "\",\"LaunchExecutable\":\"Binaries/Win64/Epic-Win64-Shipping.exe\"}");
        string gog = Path.Combine(root, "GogGame"), ubi = Path.Combine(root, "UbiGame");
        MakeGame(gog, "gog.exe");
        // The Ubisoft entry gives only a folder, so the game is named after the folder. ubi.exe
        // must be picked over the uninstaller.
        MakeGame(ubi, "ubi.exe", "unins000.exe");
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) k.SetValue("SteamPath", steam);
        using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\GOG.com\Games\1")) { k.SetValue("gameName", "GOG Game"); k.SetValue("path", gog); k.SetValue("exe", Path.Combine(gog, "gog.exe")); }
        using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\Ubisoft\Launcher\Installs\7")) k.SetValue("InstallDir", ubi + "/");
        try
        {
            var games = WithForm(f => ((Task)TestUtil.Call(f, "RunScanAsync")!).GetAwaiter().GetResult());
            // The order is fixed: Steam, Epic, GOG, Ubisoft.
            Assert.Equal(["Steam Game", "Epic Game", "GOG Game", "UbiGame"], games.Select(g => g.Name));
            var steamGame = games[0];
            Assert.True(steamGame.SupportsFrameGen);
            Assert.EndsWith("SteamGame.exe", steamGame.ExePath);
            Assert.EndsWith("Epic-Win64-Shipping.exe", games[1].ExePath);
            Assert.EndsWith("ubi.exe", games[3].ExePath);
            Assert.Equal("data:image/jpeg;base64,/9j/2Q==", GamePoster.GetPoster(steamGame));
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Valve\Steam", false);
            // Deletes the whole WOW6432Node tree, which removes the GOG and Ubisoft keys together.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\WOW6432Node", false);
            File.Delete(Path.Combine(epic, "test.item"));
        }
    }

    [Fact]
    public void Detect_offers_a_running_game_and_adds_the_one_picked()
    {
        string dir = TestUtil.NewDir("detect");
        string exe = Path.Combine(dir, "Det", "DetGame", "Binaries", "Win64", "Det-Win64-Shipping.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        // A copy of /bin/sleep with an Unreal-style path gives a real running process with that
        // exe path. The game name "Det" comes from that path.
        File.Copy("/bin/sleep", exe);
        using var game = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false })!;
        try
        {
            // Gives the process time to start before the process list is read.
            Thread.Sleep(300);
            Assert.Equal("Det", ProcessDetector.GetRunningGames().Single(p => p.ExePath == exe).GameName);
            var games = WithForm(f =>
            {
                var task = (Task)TestUtil.Call(f, "DetectRunningAsync")!;
                var dialogs = TestUtil.Field<Dictionary<string, TaskCompletionSource<string?>>>(f, "_dialogs");
                // Polls every 50 ms and answers each pending dialog. The first answer, "i0", picks
                // the offered game; the second answers "ok".
                for (int answered = 0; answered < 2; Thread.Sleep(50))
                    foreach (var id in dialogs.Keys.ToList()) { TestUtil.Call(f, "CompleteDialog", id, answered == 0 ? "i0" : "ok"); answered++; }
                task.GetAwaiter().GetResult();
            });
            var added = Assert.Single(games);
            Assert.Equal(exe, added.ExePath);
            // GamePath is the top folder "Det", not the Binaries folder that holds the exe.
            Assert.Equal(Path.Combine(dir, "Det"), added.GamePath);
        }
        finally { game.Kill(); }
    }

    [Fact]
    public void Adding_a_folder_picks_the_game_exe_and_refuses_a_folder_without_one()
    {
        string dir = TestUtil.NewDir("add");
        MakeGame(dir, "Launcher.exe");
        MakeGame(dir, "CrashReporter.exe");
        // The deep Unreal shipping exe must win over the launcher and crash reporter in the root.
        // The nvngx_dlssg.dll beside it marks frame generation support.
        MakeGame(dir, "Game/Binaries/Win64/Game-Win64-Shipping.exe", "Game/Binaries/Win64/nvngx_dlssg.dll");
        var game = GameScanner.AddGameByDirectory(dir)!;
        Assert.EndsWith("Game-Win64-Shipping.exe", game.ExePath);
        Assert.True(game.SupportsFrameGen);
        Assert.Equal(dir, game.GamePath);

        string tools = TestUtil.NewDir("tools");
        // A folder that holds only a setup program and an uninstaller has no game exe.
        MakeGame(tools, "setup.exe");
        MakeGame(tools, "unins000.exe");
        Assert.Null(GameScanner.AddGameByDirectory(tools));
        Assert.Null(GameScanner.AddGameByExe(Path.Combine(tools, "missing.exe"), false));
    }

    [Fact]
    public void Gpus_come_from_the_display_class_key_and_the_primary_follows_the_setting()
    {
        using (var k = Registry.LocalMachine.CreateSubKey(GpuKey + @"\0000")) k.SetValue("DriverDesc", "Intel(R) UHD Graphics 770");
        using (var k = Registry.LocalMachine.CreateSubKey(GpuKey + @"\0001")) k.SetValue("DriverDesc", "NVIDIA GeForce RTX 3080");
        try
        {
            var all = GpuDetector.GetAllGpus();
            // The Intel GPU has no series, and the RTX 3080 maps to "RTX30".
            Assert.Equal(["", "RTX30"], all.Select(g => g.Series));
            Assert.True(all[0].IsIntegrated);
            Assert.True(all[1].IsNvidia && !all[1].IsIntegrated);
            SettingsService.Instance.SelectedGpuName = "";
            // With no GPU chosen in settings, the NVIDIA card is the primary. A chosen name
            // overrides that, even for the integrated GPU.
            Assert.Equal("NVIDIA GeForce RTX 3080", GpuDetector.DetectPrimaryGpu().Name);
            SettingsService.Instance.SelectedGpuName = "Intel(R) UHD Graphics 770";
            Assert.Equal("Intel(R) UHD Graphics 770", GpuDetector.DetectPrimaryGpu().Name);
        }
        finally
        {
            SettingsService.Instance.SelectedGpuName = "";
            Registry.LocalMachine.DeleteSubKeyTree(GpuKey, false);
        }
    }

    [Fact]
    public void Icons_come_from_the_exe_resources_only()
    {
        string exe = typeof(MainForm).Assembly.Location;
        string url = IconExtractor.GetDataUrl(exe, 0);
        Assert.StartsWith("data:image/png;base64,", url);
        // 22 is the length of the "data:image/png;base64," prefix, so the rest is the Base64 PNG.
        using var bmp = new System.Drawing.Bitmap(new MemoryStream(Convert.FromBase64String(url.Substring(22))));
        Assert.Equal(32, bmp.Width);
        // The test assembly has no icon resource, and index 3 is past the main exe's icons, so
        // both give an empty string.
        Assert.Equal("", IconExtractor.GetDataUrl(typeof(LibraryTests).Assembly.Location, 0));
        Assert.Equal("", IconExtractor.GetDataUrl(exe, 3));
    }
}
