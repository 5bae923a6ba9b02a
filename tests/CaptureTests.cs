/*
 * Tests the capture host service in two ways, both through the main form and by calling it
 * directly. The first test checks how a partial capture message merges with the saved settings.
 * The second runs a full cycle of finding, starting, reporting, toggling and stopping against a
 * window owned by a second process.
 */
using System.Diagnostics;
using DLSSFrameGenEnabler_WinUI3.Services;
using Xunit;

namespace Tests;

public class CaptureTests
{
    [Fact]
    public void Settings_keep_the_keys_a_partial_message_leaves_out()
    {
        LibraryTests.WithForm(f =>
        {
            TestUtil.Post(f, "ApplyCaptureConfigAsync", new { frameGenMode = 2, mfgCount = 3, boost = 2, vsync = true });
            // The partial message gives mfgCount and vsync as strings and boost as a fraction. The
            // strings "1" and "0" must read as 1 and false, frameGenMode must keep the saved 2,
            // and boost must come out as 2.
            var c = (CaptureHostService.CaptureConfig)TestUtil.Call(f, "ReadCaptureConfig", TestUtil.Json(new { mfgCount = "1", vsync = "0", boost = 2.5 }))!;
            Assert.Equal((2, 1, 2, false), (c.FrameGenMode, c.MfgCount, c.Boost, c.VSync));
            // Reading a message must not write it back, so the saved file still holds what
            // ApplyCaptureConfigAsync stored.
            var saved = CaptureHostService.ReadConfig();
            Assert.Equal((2, 3, 2, true), (saved.FrameGenMode, saved.MfgCount, saved.Boost, saved.VSync));
        });
    }

    [Fact]
    public void The_engine_captures_another_programs_window_reports_its_state_and_stops()
    {
        string feedback = Path.Combine(AppContext.BaseDirectory, "Feedback.exe");
        // Feedback.exe runs under mono here only to provide a window that belongs to another
        // process.
        using var other = Process.Start(new ProcessStartInfo("mono", "\"" + feedback + "\"") { UseShellExecute = false })!;
        try
        {
            var window = TestUtil.WaitFor(() => CaptureHostService.GetSnapshot(true).Windows.FirstOrDefault(w => w.Pid == other.Id), w => w != null);
            Assert.NotNull(window);
            Assert.True(window!.Width > 0 && window.Height > 0);
            // With no capture running, toggling the overlay must fail.
            Assert.False(CaptureHostService.ToggleOverlay().Ok);
            // The snapshot holds the window handle as a string, so it is parsed back into an
            // IntPtr.
            var started = CaptureHostService.Start(new IntPtr(long.Parse(window.Hwnd)), new CaptureHostService.CaptureConfig { FrameGenMode = 2, MfgCount = 3 });
            Assert.True(started.Ok, started.Message);
            var s = TestUtil.WaitFor(() => CaptureHostService.GetSnapshot(false), x => x.CaptureFps > 0);
            Assert.True(s.Running && s.StatusFresh && s.SourceOk && !s.LicenseOk);
            Assert.Equal(window.Title, s.WindowTitle);
            CaptureHostService.ToggleFocus();
            Assert.False(TestUtil.WaitFor(() => CaptureHostService.GetSnapshot(false), x => !x.Focus).Focus);
            Assert.Equal("覆盖层已隐藏", CaptureHostService.ToggleOverlay().Message);
            Assert.Equal("外置捕获已停止", CaptureHostService.Stop().Message);
            Assert.False(CaptureHostService.IsRunning);
        }
        finally { other.Kill(); }
    }
}
