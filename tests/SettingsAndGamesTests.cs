/*
 * Checks that settings survive a save and reload, and that the game list drops duplicate and
 * unwanted entries on load. It also checks that status lines are mapped to English while unknown
 * ones pass through unchanged.
 */
using System.Text.Json;
using DLSSFrameGenEnabler_WinUI3.Models;
using DLSSFrameGenEnabler_WinUI3.Services;
using WebUI.Beta;
using Xunit;

namespace Tests;

public class SettingsAndGamesTests
{
    [Fact]
    public void Settings_round_trip_through_the_settings_file()
    {
        var s = SettingsService.Instance;
        s.DarkMode = true;
        s.FontSize = 2;
        s.SelectedGpuName = "NVIDIA GeForce RTX 4070";
        s.SkipUpdateVersion = "9.9.9";
        s.Save();

        // Load is private and static, so a fresh instance is read from the file just saved.
        // RememberGames is not set here, yet it loads as true.
        var loaded = (SettingsService)TestUtil.Call(typeof(SettingsService), "Load")!;
        Assert.True(loaded.DarkMode);
        Assert.Equal(2, loaded.FontSize);
        Assert.Equal("NVIDIA GeForce RTX 4070", loaded.SelectedGpuName);
        Assert.Equal("9.9.9", loaded.SkipUpdateVersion);
        Assert.True(loaded.RememberGames);
        // The file is written indented, so the key and value appear with a space after the colon.
        Assert.Contains("\"DarkMode\": true", File.ReadAllText(Path.Combine(TestUtil.DataDir, "settings.json")));
        // Dark mode is saved off again so the shared settings file is left in light mode.
        s.DarkMode = false;
        s.Save();
    }

    [Fact]
    public void Game_list_drops_obsolete_and_duplicates_and_reads_the_official_list_only_until_the_first_save()
    {
        Directory.CreateDirectory(TestUtil.DataDir);
        string beta = Path.Combine(TestUtil.DataDir, "games_webui_beta.json");
        string official = Path.Combine(TestUtil.DataDir, "games.json");
        File.Delete(beta);
        // The paths differ in case, trailing slash and doubled separators. A again shares A's
        // folder and B again shares B's, and both are dropped along with 8-Zip.
        var games = new[]
        {
            new GameInfo { Name = "A", GamePath = @"D:\Games\A\", ExePath = @"D:\Games\A\a.exe" },
            new GameInfo { Name = "A again", GamePath = @"d:\games\a", ExePath = @"D:\Other\a2.exe" },
            new GameInfo { Name = "8-Zip", GamePath = @"C:\Tools\8zip", ExePath = @"C:\Tools\8zip\8za.exe" },
            new GameInfo { Name = "B", GamePath = @"\\srv\\games\B", ExePath = @"\\srv\games\B\b.exe" },
            new GameInfo { Name = "B again", GamePath = @"\\srv\games\B\", ExePath = "" },
        };
        File.WriteAllText(official, JsonSerializer.Serialize(games));

        List<string> Names()
        {
            var names = new List<string>();
            // Each call builds a new form, which has its list loaded as soon as it is constructed.
            TestUtil.Ui(() => { using var form = new MainForm(); names = TestUtil.Field<List<GameInfo>>(form, "_games").Select(g => g.Name).ToList(); });
            return names;
        }
        Assert.Equal(["A", "B"], Names());
        // Entries were dropped, so the cleaned list went to the beta file.
        Assert.True(File.Exists(beta));
        // Once the beta file exists, a changed games.json is no longer read.
        File.WriteAllText(official, JsonSerializer.Serialize(new[] { new GameInfo { Name = "C", GamePath = "/c", ExePath = "/c/c.exe" } }));
        Assert.Equal(["A", "B"], Names());
        File.Delete(beta);
        File.Delete(official);
    }

    [Fact]
    public void Status_lines_are_translated_to_English()
    {
        // Known lines are matched with their counts and trailing detail carried into the English
        // text, and an unmatched line comes back unchanged.
        string T(string s) => (string)TestUtil.Call(typeof(MainForm), "TranslateStatus", s)!;
        Assert.Equal("List cleared.", T("列表已清空"));
        Assert.Equal("Scan complete: 3 new, 12 games in total.", T("扫描完成：新增 3 个，列表共 12 个游戏"));
        Assert.Equal("Failed to switch proxy DLL: busy", T("切换代理 DLL 失败：busy"));
        Assert.Equal("Status refreshed (4 games).", T("状态已刷新（共 4 个游戏）"));
        Assert.Equal("GITC DLSS5 installed. Press Home in game and enable NR manually (off by default).", T("GITC DLSS5 2.1.0 安装成功，进游戏按 Home"));
        Assert.Equal("未知的状态", T("未知的状态"));
    }
}
