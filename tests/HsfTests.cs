using System.IO.Compression;
using DLSSFrameGenEnabler_WinUI3.Models;
using DLSSFrameGenEnabler_WinUI3.Services;
using WebUI.Beta;
using Xunit;

namespace Tests;

public class HsfTests
{
    /// <summary>A minimal PE file: the machine field and the name of the graphics DLL it imports.</summary>
    internal static GameInfo PeGame(string name, ushort machine, string importDll)
    {
        string dir = TestUtil.NewDir(name);
        // The file has no real import table. Only the DLL name's bytes at 0x100 stand for the
        // import.
        var pe = new byte[512];
        pe[0] = (byte)'M'; pe[1] = (byte)'Z';
        // The offset field at 0x3C points to 0x80, where the "PE\0\0" signature is written as the
        // little-endian int 0x4550. The machine field follows directly at 0x84.
        BitConverter.GetBytes(0x80).CopyTo(pe, 0x3C);
        BitConverter.GetBytes(0x4550).CopyTo(pe, 0x80);
        BitConverter.GetBytes(machine).CopyTo(pe, 0x84);
        System.Text.Encoding.ASCII.GetBytes(importDll).CopyTo(pe, 0x100);
        File.WriteAllBytes(Path.Combine(dir, name + ".exe"), pe);
        return new GameInfo { Name = name, GamePath = dir, ExePath = Path.Combine(dir, name + ".exe") };
    }

    private static GameInfo First(MainForm f) => TestUtil.Field<List<GameInfo>>(f, "_games")[0];

    [Fact]
    public void Install_switch_language_and_restore_on_64_and_32_bit_games()
    {
        // 0x8664 is the x64 machine value and 0x14C the x86 one.
        var g64 = PeGame("hsf64", 0x8664, "d3d12.dll");
        // This original dxgi.dll must survive the install and come back on restore.
        File.WriteAllText(Path.Combine(g64.GamePath, "dxgi.dll"), "the game's own dxgi");
        var g32 = PeGame("hsf32", 0x14C, "d3d9.dll");
        // Menu language setting 1 corresponds to zh-CN in the status; after the switch to en-US
        // below, the setting must read 2.
        SettingsService.Instance.HsfMenuLanguage = 1;
        LibraryTests.WithForm(f =>
        {
            foreach (var g in TestUtil.Field<List<GameInfo>>(f, "_games"))
                TestUtil.Post(f, "InstallHsfAsync", new { exe = g.ExePath });
            var s64 = HsfService.GetStatus(g64.ExePath, g64);
            Assert.True(s64.Installed);
            Assert.Equal(("x64", "dx12", "dxgi.dll", "zh-CN"), (s64.Arch, s64.Api, s64.ReShadeProxy, s64.InstalledLanguage));
            // The dxgi.dll proxy is chosen for the d3d12 game. The installed file must be the
            // 64-bit variant, replacing the game's own copy.
            Assert.Contains("64-bit", File.ReadAllText(Path.Combine(g64.GamePath, "dxgi.dll")));
            Assert.True(File.Exists(Path.Combine(g64.GamePath, "HSF.addon64")));
            var s32 = HsfService.GetStatus(g32.ExePath, g32);
            // For the d3d9 game, the 32-bit proxy takes the name of the imported DLL.
            Assert.Equal(("x86", "d3d9.dll"), (s32.Arch, s32.ReShadeProxy));
            Assert.True(File.Exists(Path.Combine(g32.GamePath, "HSF.addon32")));

            TestUtil.Post(f, "SwitchHsfLanguageAsync", new { exe = g64.ExePath, lang = "en-US" });
            Assert.Equal("en-US", HsfService.GetStatus(g64.ExePath, g64).InstalledLanguage);
            Assert.Equal(2, SettingsService.Instance.HsfMenuLanguage);

            TestUtil.Post(f, "InstallHsfMfgAsync", new { exe = g64.ExePath });
            Assert.True(HsfService.GetStatus(g64.ExePath, g64).MfgUnlockerInstalled);
            TestUtil.Post(f, "RestoreHsfAsync", new { exe = g64.ExePath });
            Assert.Equal("the game's own dxgi", File.ReadAllText(Path.Combine(g64.GamePath, "dxgi.dll")));
            Assert.False(File.Exists(Path.Combine(g64.GamePath, "HSF.addon64")));
            Assert.False(Directory.Exists(Path.Combine(g64.GamePath, "HSF")));
        }, g64, g32);
        // Puts the shared setting back to 0. This does not run if an assertion above fails.
        SettingsService.Instance.HsfMenuLanguage = 0;
    }

    [Fact]
    public void A_foreign_reshade_is_a_conflict_and_the_install_folder_follows_the_mode_rules()
    {
        var g = PeGame("hsfmode", 0x8664, "d3d11.dll");
        // A d3d11.dll whose text names another ReShade build must be reported as an external
        // ReShade 5.9.0, and it blocks installation.
        File.WriteAllText(Path.Combine(g.GamePath, "d3d11.dll"), "ReShade 5.9.0 by crosire");
        LibraryTests.WithForm(f =>
        {
            var s = HsfService.GetStatus(g.ExePath, g);
            Assert.True(s.Conflict && !s.CanInstall);
            Assert.Equal(("d3d11.dll", "5.9.0", "external"), (s.ReShadeProxy, s.ReShadeVersion, s.ReShadeKind));
            Assert.False(HsfService.Install(First(f)).Success);
            File.Delete(Path.Combine(g.GamePath, "d3d11.dll"));

            // Choosing "bin" is refused while the game has no bin folder, so the mode stays
            // "auto". Once the folder exists, the same request is accepted.
            TestUtil.Call(f, "SetHsfInstallMode", TestUtil.Json(new { exe = g.ExePath, mode = "bin" }));
            Assert.Equal("auto", First(f).HsfInstallMode);
            Directory.CreateDirectory(Path.Combine(g.GamePath, "bin"));
            TestUtil.Call(f, "SetHsfInstallMode", TestUtil.Json(new { exe = g.ExePath, mode = "bin" }));
            Assert.Equal("bin", First(f).HsfInstallMode);
            TestUtil.Post(f, "InstallHsfAsync", new { exe = g.ExePath });
            Assert.True(File.Exists(Path.Combine(g.GamePath, "bin", "HSF.addon64")));
            // After HSF has been installed into bin, switching to "root" is refused.
            TestUtil.Call(f, "SetHsfInstallMode", TestUtil.Json(new { exe = g.ExePath, mode = "root" }));
            Assert.Equal("bin", First(f).HsfInstallMode);
        }, g);
    }

    [Fact]
    public void LaunchPad_downloads_from_the_releases_api_and_stops_on_cancel()
    {
        string releases = Environment.GetEnvironmentVariable("DFGE_GITHUB_RELEASES") ?? "";
        // The environment variable points at a folder served as the releases API. Assets sit under
        // owner, repository and tag folders.
        string rel = Path.Combine(releases, "martymcmodding", "iMMERSE", "v6.4.0");
        Directory.CreateDirectory(rel);
        using (var zip = ZipFile.Open(Path.Combine(rel, "iMMERSE_LaunchPad.zip"), ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("Shaders/MartysMods_LAUNCHPAD.fx").Open())) w.Write("// LaunchPad");
        var g = PeGame("hsflp", 0x8664, "d3d12.dll");
        try
        {
            Assert.True(HsfService.Install(g).Success);
            using var cts = new CancellationTokenSource();
            // The token is cancelled before the call, so the download must fail without leaving
            // LaunchPad installed.
            cts.Cancel();
            var cancelled = HsfService.InstallLaunchPadAsync(g, new Progress<HsfService.LaunchPadProgress>(), cts.Token).GetAwaiter().GetResult();
            Assert.False(cancelled.Success);
            Assert.False(HsfService.GetStatus(g.ExePath, g).LaunchPadInstalled);
            long reported = 0;
            // SyncProgress is used because Progress<T> posts its callbacks elsewhere, so reported
            // could still be 0 when it is read right after the call.
            var done = HsfService.InstallLaunchPadAsync(g, new SyncProgress(p => reported = p.DownloadedBytes), CancellationToken.None).GetAwaiter().GetResult();
            Assert.True(done.Success, done.Error);
            Assert.True(reported > 0);
            var s = HsfService.GetStatus(g.ExePath, g);
            Assert.True(s.LaunchPadInstalled);
            Assert.Equal("iMMERSE LaunchPad", s.FlowSourceName);
        }
        finally { Directory.Delete(rel, true); }
    }

    private sealed class SyncProgress(Action<HsfService.LaunchPadProgress> report) : IProgress<HsfService.LaunchPadProgress>
    {
        public void Report(HsfService.LaunchPadProgress value) => report(value);
    }
}
