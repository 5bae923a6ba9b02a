/*
 * Drives the main form's card actions against fresh game folders and checks the files they leave
 * behind. The tests cover both frame generation schemes, the sm86 config, DLSS5 gated on the GPU
 * name in the registry, troubleshooting and backup deletion. Actions go through Act, which answers
 * the form's dialogs in the order given. Results are read from the form's game list, after a
 * refresh, or from file text.
 */
using DLSSFrameGenEnabler_WinUI3.Models;
using DLSSFrameGenEnabler_WinUI3.Services;
using Microsoft.Win32;
using WebUI.Beta;
using Xunit;

namespace Tests;

public class PatchingTests
{
    /// <summary>
    /// The DLSS5 test writes DriverDesc under this key's 0000 subkey to set the GPU name the form
    /// reads, and deletes the whole key in its finally block.
    /// </summary>
    private const string GpuKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>
    /// Each DLL starts with text marking it as the game's own, so asserts can tell an original from
    /// a patch copy. A random six-character suffix keeps game names distinct across tests.
    /// </summary>
    private static GameInfo NewGame(string name)
    {
        string dir = TestUtil.NewDir(name);
        File.WriteAllText(Path.Combine(dir, "game.exe"), "MZ");
        File.WriteAllText(Path.Combine(dir, "nvngx_dlssg.dll"), "original dlssg");
        File.WriteAllText(Path.Combine(dir, "nvngx_dlss.dll"), "original dlss");
        File.WriteAllText(Path.Combine(dir, "version.dll"), "original version");
        return new GameInfo { Name = name + Guid.NewGuid().ToString("N").Substring(0, 6), GamePath = dir, ExePath = Path.Combine(dir, "game.exe"), SupportsFrameGen = true };
    }

    /// <summary>Runs a card action and answers its dialogs in order.</summary>
    private static void Act(MainForm form, string op, GameInfo game, params string[] answers)
    {
        var task = (Task)TestUtil.Call(form, "HandleActionAsync", op, game.ExePath)!;
        var dialogs = TestUtil.Field<Dictionary<string, TaskCompletionSource<string?>>>(form, "_dialogs");
        int next = 0;
        // Each 20 ms wait that times out answers every open dialog with the next answer, or null
        // once they run out, so answers must follow the form's dialog order. The keys are copied
        // first because completing a dialog may change the dictionary.
        while (!task.Wait(20))
            foreach (var id in dialogs.Keys.ToList())
                TestUtil.Call(form, "CompleteDialog", id, next < answers.Length ? answers[next++] : null);
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Each test hands one game to the form, so that game is the first entry.
    /// </summary>
    private static GameInfo Game(MainForm form) => TestUtil.Field<List<GameInfo>>(form, "_games")[0];

    private static string Text(GameInfo g, string file) => File.ReadAllText(Path.Combine(g.GamePath, file));

    private static void Refresh(MainForm form) => ((Task)TestUtil.Call(form, "RefreshStatusAsync")!).GetAwaiter().GetResult();

    [Fact]
    public void Frame_generation_schemes_install_back_up_and_restore()
    {
        var g = NewGame("fg");
        LibraryTests.WithForm(f =>
        {
            Act(f, "frame", g, "classic");
            Assert.StartsWith("Placeholder for nvngx_dlssg.dll", Text(g, "nvngx_dlssg.dll"));
            Assert.Equal("经典模式", Game(f).FrameGenMode);
            Assert.True(GameScanner.CheckFrameGenEnabled(g.GamePath, g.GamePath));
            // Answering yes to the frame action on an installed game restores the original DLL,
            // after which RestoreFrameGen finds nothing left to undo and returns false.
            Act(f, "frame", g, "yes");
            Assert.Equal("original dlssg", Text(g, "nvngx_dlssg.dll"));
            Assert.False(Game(f).FrameGenEnabled);
            Assert.False(FilePatcher.RestoreFrameGen(Game(f)));

            Act(f, "frame", g, "advanced", "mfg");
            Assert.StartsWith("Placeholder for version.dll", Text(g, "version.dll"));
            Assert.Equal("高级模式", Game(f).FrameGenMode);
            // The patch's version.dll had replaced the game's own: the rename puts that one back.
            TestUtil.Call(f, "ApplyConfigName", TestUtil.Json(new { exe = g.ExePath, name = "winmm" }));
            Assert.StartsWith("Placeholder for version.dll", Text(g, "winmm.dll"));
            Assert.Equal("original version", Text(g, "version.dll"));
            // The refresh still finds frame generation on after the rename, and the later restore
            // removes winmm.dll while keeping the game's own version.dll.
            Refresh(f);
            Assert.True(Game(f).FrameGenEnabled);
            Act(f, "frame", g, "yes");
            Assert.False(File.Exists(Path.Combine(g.GamePath, "winmm.dll")));
            Assert.Equal("original version", Text(g, "version.dll"));
            Assert.Equal("original dlssg", Text(g, "nvngx_dlssg.dll"));
        }, g);
    }

    [Fact]
    public void Sm86_config_saves_with_a_proxy_switch_and_resets_to_the_factory_ini()
    {
        var g = NewGame("sm86");
        string ini = Path.Combine(g.GamePath, "dlssg_sm86.ini");
        LibraryTests.WithForm(f =>
        {
            // The sm86 scheme installs its proxy as version.dll. Saving with dxgi.dll moves the
            // proxy there and puts the game's version.dll back.
            Act(f, "frame", g, "advanced", "sm86");
            Assert.Equal("version.dll", FilePatcher.DetectSm86Proxy(g.GamePath));
            TestUtil.Call(f, "SaveSm86", TestUtil.Json(new { exe = g.ExePath, proxy = "dxgi.dll", values = new Dictionary<string, string> { ["FrameGeneration.MaxGeneratedFrames"] = "2", ["XeSSFG.UseHudless"] = "On" } }));
            Assert.Equal("dxgi.dll", FilePatcher.DetectSm86Proxy(g.GamePath));
            Assert.Equal("original version", Text(g, "version.dll"));
            Refresh(f);
            Assert.True(Game(f).FrameGenEnabled);
            // The save keeps keys it wasn't given, such as the engine, along with the ini's
            // comments.
            var cfg = SM86IniConfig.Read(ini);
            Assert.Equal("2", cfg["FrameGeneration.MaxGeneratedFrames"]);
            Assert.Equal("On", cfg["XeSSFG.UseHudless"]);
            Assert.Equal("DLSS", cfg["FrameGeneration.Engine"]);
            Assert.Contains("; DLSS or XeSS", File.ReadAllText(ini));
            // A proxy name outside the accepted set is refused.
            Assert.False(FilePatcher.SwitchSm86Proxy(g.GamePath, "evil.dll", out _));
            // Reset writes the factory ini again, where the generated frames maximum is 3, and the
            // restore then removes both the proxy and the ini.
            TestUtil.Call(f, "ResetSm86", TestUtil.Json(new { exe = g.ExePath }));
            Assert.Equal("3", SM86IniConfig.Read(ini)["FrameGeneration.MaxGeneratedFrames"]);
            Act(f, "frame", g, "yes");
            Assert.False(File.Exists(Path.Combine(g.GamePath, "dxgi.dll")));
            Assert.False(File.Exists(ini));
        }, g);
    }

    [Fact]
    public void Dlss5_installs_on_an_nvidia_gpu_is_refused_on_another_and_restore_all_undoes_everything()
    {
        var g = NewGame("dlss5");
        Directory.CreateDirectory(Path.Combine(g.GamePath, "bin"));
        // The first GPU name is one the DLSS5 action refuses, so once its notice is acknowledged
        // nothing is installed.
        using (var k = Registry.LocalMachine.CreateSubKey(GpuKey + @"\0000")) k.SetValue("DriverDesc", "AMD Radeon RX 7900 XTX");
        try
        {
            LibraryTests.WithForm(f =>
            {
                Act(f, "dlss5", g, "ok");
                Assert.False(Game(f).Dlss5Enabled);
                Assert.False(File.Exists(Path.Combine(g.GamePath, "GITC.dll")));

                using (var k = Registry.LocalMachine.CreateSubKey(GpuKey + @"\0000")) k.SetValue("DriverDesc", "NVIDIA GeForce RTX 5080");
                // With an accepted name, answering dx9, src, 32 and 50 puts a 32-bit d3d9.dll and
                // the model file for the chosen card series into the bin folder.
                Act(f, "dlss5", g, "dx9", "src", "32", "50");
                Assert.True(Game(f).Dlss5Enabled);
                Assert.Contains("x86 build", Text(g, "bin/d3d9.dll"));
                Assert.Contains("RTX 50", Text(g, "bin/GITC_NR.onnx"));
                Refresh(f);
                Assert.True(Game(f).Dlss5Enabled && Game(f).Dx9Dlss5Enabled);

                Act(f, "frame", g, "classic");
                // One restore undoes frame generation and both DLSS5 installs.
                Act(f, "restore", g, "yes");
                Assert.False(Game(f).FrameGenEnabled || Game(f).Dlss5Enabled || Game(f).Dx9Dlss5Enabled);
                Assert.False(File.Exists(Path.Combine(g.GamePath, "bin", "d3d9.dll")));
                Assert.Equal("original dlssg", Text(g, "nvngx_dlssg.dll"));

                Act(f, "dlss5", g, "dx12", "40");
                Assert.True(File.Exists(Path.Combine(g.GamePath, "dxgi.dll")));
                // Deleting dxgi.dll by hand and refreshing shows that DLSS5 status is read from
                // the folder's files.
                File.Delete(Path.Combine(g.GamePath, "dxgi.dll"));
                Refresh(f);
                Assert.False(Game(f).Dlss5Enabled);
            }, g);
        }
        finally { Registry.LocalMachine.DeleteSubKeyTree(GpuKey, false); }
    }

    [Fact]
    public void Troubleshoot_replaces_the_chosen_files_and_backup_delete_stays_inside_backup()
    {
        var g = NewGame("ts");
        LibraryTests.WithForm(f =>
        {
            Act(f, "frame", g, "classic");
            // Each troubleshoot entry pairs a file name with a flag: here it is true for
            // sl.interposer.dll and false for nvngx_dlss.dll.
            var files = FilePatcher.GetTroubleshootFiles(Game(f));
            Assert.Contains(("sl.interposer.dll", true), files);
            Assert.Contains(("nvngx_dlss.dll", false), files);
            // The request mixes listed names with a path leading out of the game folder.
            // nvngx_dlss.dll gets the replacement, and the frame restore brings back its original.
            TestUtil.Call(f, "RunTroubleshoot", TestUtil.Json(new { exe = g.ExePath, files = new[] { "nvngx_dlss.dll", "../evil.dll", "sl.common.dll" } }));
            Assert.Contains("troubleshooting", Text(g, "nvngx_dlss.dll"));
            Act(f, "frame", g, "yes");
            Assert.Equal("original dlss", Text(g, "nvngx_dlss.dll"));

            string backup = Path.Combine(AppContext.BaseDirectory, "backup");
            string outside = Path.Combine(AppContext.BaseDirectory, "backupOld");
            Directory.CreateDirectory(Path.Combine(backup, "Old Game"));
            Directory.CreateDirectory(outside);
            // Only folders inside the backup directory are deleted. The sibling reached through ..
            // and the backup directory itself, named by '.', both survive.
            TestUtil.Call(f, "DeleteBackups", TestUtil.Json(new { dirs = new[] { "Old Game", "../backupOld", "." } }));
            Assert.False(Directory.Exists(Path.Combine(backup, "Old Game")));
            Assert.True(Directory.Exists(outside));
            Assert.True(Directory.Exists(backup));
        }, g);
    }
}
