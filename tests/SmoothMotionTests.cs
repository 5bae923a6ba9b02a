/*
 * Checks smooth motion three ways: the form's handlers writing driver profiles through
 * SmoothMotionNvapi, the command line that SmoothMotionElevated handles and answers with a JSON
 * result file, and the per-engine mod that SmoothMotionModService deploys into a game folder.
 * ReadGames reports, for each game, whether a profile exists, its switch and its API mask.
 */
using System.Text.Json;
using DLSSFrameGenEnabler_WinUI3.Models;
using DLSSFrameGenEnabler_WinUI3.Services;
using Xunit;

namespace Tests;

public class SmoothMotionTests
{
    [Fact]
    public void Apply_reads_back_and_resets_through_the_driver_stand_in()
    {
        // Both probe flags must hold before anything else runs, and the probe's error text becomes
        // the failure message.
        var probe = SmoothMotionNvapi.Probe();
        Assert.True(probe.Available, probe.Error);
        Assert.True(probe.SmoothMotionSupported);

        var g = new GameInfo { Name = "Smooth Game", GamePath = "/games/smooth", ExePath = "/games/smooth/Smooth.exe" };
        var other = new SmoothMotionNvapi.GameRef("/games/other/Other.exe", "Other");
        LibraryTests.WithForm(f =>
        {
            TestUtil.Post(f, "ApplySmoothMotionAsync", new { exe = g.ExePath, enabled = true, apis = 7 });
            var states = SmoothMotionNvapi.ReadGames([new SmoothMotionNvapi.GameRef(g.ExePath, g.Name), other]);
            Assert.Equal(("Smooth Game", true, true, 7), (states[0].ProfileName, states[0].ProfileFound, states[0].Enabled, states[0].ApiMask));
            // The second game was never applied, so no profile exists for it.
            Assert.False(states[1].ProfileFound);

            // Switching off writes the switch alone: the driver refuses the APIs value from a
            // process that is not elevated.
            Assert.True(SmoothMotionNvapi.Apply(g.ExePath, g.Name, true, 2).Success);
            TestUtil.Post(f, "ApplySmoothMotionAsync", new { exe = g.ExePath, enabled = false, apis = 7 });
            var state = SmoothMotionNvapi.ReadGames([new SmoothMotionNvapi.GameRef(g.ExePath, g.Name)])[0];
            Assert.Equal((false, 2), (state.Enabled, state.ApiMask));

            // Reset keeps the profile but turns the switch off and sets the mask back to 7.
            TestUtil.Post(f, "ResetSmoothMotionAsync", new { exe = g.ExePath });
            state = SmoothMotionNvapi.ReadGames([new SmoothMotionNvapi.GameRef(g.ExePath, g.Name)])[0];
            Assert.Equal((true, false, 7), (state.ProfileFound, state.Enabled, state.ApiMask));
        }, g);
    }

    [Fact]
    public void The_elevated_command_line_writes_its_result_file()
    {
        string result = Path.Combine(TestUtil.NewDir("elevated"), "r.json");
        // An argument list without an elevated command is not handled.
        Assert.False(SmoothMotionElevated.TryHandle(["--snap"]));
        // A name with embedded quotes reaches the result file unchanged.
        Assert.True(SmoothMotionElevated.TryHandle(["--smooth-apply-elevated", "--exe", @"D:\Games\Elev\Elev.exe", "--name", "Elev \"Game\"", "--enabled", "1", "--apis", "5", "--result", result]));
        var r = JsonSerializer.Deserialize<SmoothMotionNvapi.ApplyResult>(File.ReadAllText(result), new JsonSerializerOptions { IncludeFields = true })!;
        Assert.Equal((true, true, 5, "Elev \"Game\""), (r.Success, r.Enabled, r.ApiMask, r.ProfileName));
        Assert.True(SmoothMotionElevated.TryHandle(["--smooth-reset-elevated", "--exe", @"D:\Games\Elev\Elev.exe", "--name", "Elev", "--result", result]));
        Assert.True(JsonSerializer.Deserialize<SmoothMotionNvapi.ApplyResult>(File.ReadAllText(result))!.Success);
        Assert.False(SmoothMotionNvapi.ReadGames([new SmoothMotionNvapi.GameRef(@"D:\Games\Elev\Elev.exe", "")])[0].Enabled);
    }

    [Fact]
    public void The_mod_deploys_and_restores_for_each_engine_and_flags_the_wrong_one()
    {
        string dir = TestUtil.NewDir("mod");
        string exe = Path.Combine(dir, "game.exe");
        File.WriteAllText(Path.Combine(dir, "winmm.dll"), "the game's winmm");
        // A winmm.dll already in the folder counts as a conflict before anything is deployed. The
        // RTX40 engine is refused with a message instead of being deployed.
        Assert.True(SmoothMotionModService.GetStatus(exe, "RTX20").Conflict);
        Assert.Equal("当前显卡不需要 RTX20/RTX30 Mod", SmoothMotionModService.Deploy(exe, "RTX40"));

        SmoothMotionModService.Deploy(exe, "RTX20");
        var s = SmoothMotionModService.GetStatus(exe, "RTX20");
        Assert.Equal((true, "RTX20", false), (s.Installed, s.Engine, s.WrongEngine));
        // Checking status against the other engine flags the mismatch, and deploying RTX30 then
        // replaces RTX20.
        Assert.True(SmoothMotionModService.GetStatus(exe, "RTX30").WrongEngine);
        SmoothMotionModService.Deploy(exe, "RTX30");
        Assert.Equal("RTX30", SmoothMotionModService.GetStatus(exe, "RTX30").Engine);
        // Restore brings the game's own winmm.dll back, and a second restore reports there is
        // nothing to undo.
        SmoothMotionModService.Restore(exe);
        Assert.Equal("the game's winmm", File.ReadAllText(Path.Combine(dir, "winmm.dll")));
        Assert.Equal("没有部署 Mod，无需还原", SmoothMotionModService.Restore(exe));
        Assert.True(SmoothMotionModService.GetPackageInfo().Ready);
    }
}
