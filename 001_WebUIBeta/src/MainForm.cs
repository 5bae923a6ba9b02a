/*
 * Hosts a borderless WinForms window whose whole client area is a WebView2 browser showing a local
 * web UI, and keeps a deduplicated game list on disk. The constructor reads settings, sizes the
 * window to the screen, loads the saved games and defers browser setup to the Load event.
 * OnFormLoad creates the WebView2 environment, maps a virtual host to the wwwroot folder and
 * navigates; each successful navigation pushes the games to the page and then starts either a
 * demo, snapshot or normal startup sequence. WndProc and OnResize provide the edge resizing and
 * minimum-size clamping that the missing native border would otherwise supply, and a global
 * Ctrl+Shift+F9 hotkey toggles the capture overlay.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Imaging;
using System.Data;
using System.Linq;
using System.Management;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using DLSSFrameGenEnabler_WinUI3.Models;
using DLSSFrameGenEnabler_WinUI3.Services;

namespace WebUI.Beta;

public partial class MainForm : Form
{
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 _web = new();
    /// <summary>
    /// Cache of icon data keyed by string; filled and read elsewhere in the class.
    /// </summary>
    private readonly Dictionary<string, string> _iconCache = new();
    /// <summary>
    /// In-memory game list; SaveGames serializes it as a whole, so changes only reach disk through
    /// that call.
    /// </summary>
    private readonly List<GameInfo> _games = [];
    /// <summary>
    /// Pending dialog results keyed by string, each completed with the chosen value or null.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<string?>> _dialogs = new();
    private readonly bool _snapMode;
    private readonly bool _scanMode;
    private readonly bool _demoDialogMode;
    private readonly bool _demoSm86Mode;
    private readonly string _demoPage;
    private readonly bool _demoDetectMode;
    private readonly bool _demoDarkMode;
    private readonly bool _demoEnglishMode;
    private readonly bool _demoScrollEnd;
    private readonly bool _demoStartupMode;
    private readonly bool _demoOnMode;
    private readonly bool _demoSelectMode;
    private readonly bool _demoBackupMode;
    private readonly bool _demoCheckMode;
    private readonly bool _demoBetaMode;
    private readonly bool _demoBigMode;
    private bool _busy;
    private bool _hsfBusy;
    private bool _hsfRefreshPending;
    private int _dialogSeq;
    private DownloadJob? _downloadJob;
    private readonly string? _installRoot;
    /// <summary>
    /// Keys compare case-insensitively, so ids differing only in letter case share one job entry.
    /// </summary>
    private readonly Dictionary<string, LaunchPadDownloadJob> _hsfLaunchPadJobs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Drives the window move/maximize animation; the _windowAnim fields hold its start time,
    /// source and target bounds.
    /// </summary>
    private readonly System.Windows.Forms.Timer _windowAnimTimer = new();
    /// <summary>
    /// Fires once per second for CaptureLifecycleTimer_Tick.
    /// </summary>
    private readonly System.Windows.Forms.Timer _captureLifecycleTimer = new();
    private DateTime _windowAnimStart;
    private Rectangle _windowAnimFrom;
    private Rectangle _windowAnimTo;
    private bool _windowAnimToMax;
    private bool _windowAnimating;
    /// <summary>
    /// Tracked separately from WindowState, since WndProc and OnResize skip resize handling while
    /// this or _windowAnimating is set.
    /// </summary>
    private bool _windowMaximized;
    private Rectangle _windowRestoreBounds;
    private bool _captureWindowMinimized;
    private bool _captureOverlayHotkeyRegistered;
    private readonly SettingsService _settings = SettingsService.Instance;

    private const int WM_NCHITTEST = 0x0084;
    private const int WM_SIZING = 0x0214;
    private const int WM_HOTKEY = 0x0312;
    private const int CaptureOverlayHotkeyId = 0x4F39;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    private const uint VK_F9 = 0x78;
    private const int WMSZ_LEFT = 1;
    private const int WMSZ_RIGHT = 2;
    private const int WMSZ_TOP = 3;
    private const int WMSZ_TOPLEFT = 4;
    private const int WMSZ_TOPRIGHT = 5;
    private const int WMSZ_BOTTOM = 6;
    private const int WMSZ_BOTTOMLEFT = 7;
    private const int WMSZ_BOTTOMRIGHT = 8;
    private const int HTLEFT = 10;
    private const int HTRIGHT = 11;
    private const int HTTOP = 12;
    private const int HTTOPLEFT = 13;
    private const int HTTOPRIGHT = 14;
    private const int HTBOTTOM = 15;
    private const int HTBOTTOMLEFT = 16;
    private const int HTBOTTOMRIGHT = 17;
    private const string GithubReleasesApi = "https://api.github.com/repos/ALNOREX/DLSS-FrameGen-Enabler-and-DLSS5/releases";
    private bool _smoothBusy;
    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    private const int SW_RESTORE = 9;
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    public MainForm(bool snapMode = false, bool scanMode = false, bool demoDialog = false, bool demoSm86 = false, string demoPage = "", bool demoDetect = false, bool demoDark = false, bool demoEnglish = false, bool demoScrollEnd = false, bool demoStartup = false, bool demoOn = false, bool demoSelect = false, bool demoBackup = false, bool demoCheck = false, bool demoBeta = false, bool demoBig = false)
    {
        // Startup log entries here and at the end bracket the constructor, so a crash in between
        // can be located.
        WriteStartupLog("MainForm 构造函数开始");
        _snapMode = snapMode;
        _scanMode = scanMode;
        _demoDialogMode = demoDialog;
        _demoSm86Mode = demoSm86;
        _demoPage = demoPage;
        _demoDetectMode = demoDetect;
        _demoDarkMode = demoDark;
        _demoEnglishMode = demoEnglish;
        _demoScrollEnd = demoScrollEnd;
        _demoStartupMode = demoStartup;
        _demoOnMode = demoOn;
        _demoSelectMode = demoSelect;
        _demoBackupMode = demoBackup;
        _demoCheckMode = demoCheck;
        _demoBetaMode = demoBeta;
        _demoBigMode = demoBig;
        _installRoot = UpdateInstallService.DetectInstallRoot();
        // The detected install root is written back only when it differs, ignoring case, so normal
        // starts do not rewrite the settings file.
        if (!string.Equals(_settings.InstallRoot, _installRoot, StringComparison.OrdinalIgnoreCase))
        {
            _settings.InstallRoot = _installRoot;
            _settings.Save();
        }
        Translator.CurrentLanguage = (AppLanguage)_settings.Language;
        // The demo English flag overrides the saved language for this session only; it is not
        // saved.
        if (_demoEnglishMode) Translator.CurrentLanguage = AppLanguage.English;
        CaptureHostService.SyncMenuLanguage();
        Text = Translator.IsEnglish ? "Frame Gen + DLSS5 Enabler" : "多帧生成+DLSS5开启工具";
        // With no native border, resizing comes from the WM_NCHITTEST handling in WndProc.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        var screen = Screen.PrimaryScreen?.WorkingArea ?? SystemInformation.WorkingArea;
        // Clamps size to the working area minus a margin, within fixed limits. For a 1920x1040
        // area: width min(1285, max(820, 1880)) = 1285, height min(844, max(560, 980)) = 844. For
        // 1024x728: 984x668.
        var width = Math.Min(1285, Math.Max(820, screen.Width - 40));
        var height = Math.Min(844, Math.Max(560, screen.Height - 60));
        ClientSize = new Size(width, height);
        MinimumSize = new Size(820, 560);
        // Icon loading is best effort: app.ico beside the executable, else the executable's own
        // icon, and any failure leaves the default icon.
        try
        {
            var appIcon = Path.Combine(AppContext.BaseDirectory, "app.ico");
            Icon = File.Exists(appIcon)
                ? new Icon(appIcon)
                : Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch { }
        BackColor = _settings.DarkMode
            ? Color.FromArgb(19, 24, 20)
            : Color.FromArgb(243, 248, 242);
        Padding = new Padding(6);
        // Keeps a maximized borderless window inside the working area instead of covering the
        // taskbar.
        MaximizedBounds = Screen.FromControl(this).WorkingArea;
        _web.Dock = DockStyle.Fill;
        // Matching the browser background to the form color avoids a contrasting flash before the
        // page paints.
        _web.DefaultBackgroundColor = BackColor;
        Controls.Add(_web);
        _windowAnimTimer.Interval = 15;
        _windowAnimTimer.Tick += WindowAnimTimer_Tick;
        _captureLifecycleTimer.Interval = 1000;
        _captureLifecycleTimer.Tick += CaptureLifecycleTimer_Tick;
        // Games load before the browser exists; PushGames sends them once navigation completes.
        LoadGames();
        try
        {
            CaptureHostService.ReadConfig();
        }
        catch { }
        // Browser setup is async and needs a window, so it waits for the Load event rather than
        // running here.
        Load += OnFormLoad;
        WriteStartupLog("MainForm 构造函数完成");
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            // Rescales the 820x560 logical minimum to the device DPI, e.g. at 144 DPI it becomes
            // 1230x840. Doing this after handle creation means DeviceDpi reflects the actual
            // monitor.
            var dpi = DeviceDpi;
            MinimumSize = new Size(
                (int)Math.Round(820 * dpi / 96.0),
                (int)Math.Round(560 * dpi / 96.0));
            int pref = 2; // DWMWA_WINDOW_CORNER_PREFERENCE = ROUND
            DwmSetWindowAttribute(Handle, 33, ref pref, sizeof(int));
            int dark = _settings.DarkMode ? 1 : 0;
            DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int));
            // Registration can fail if another program owns the same combination; the flag records
            // the result so OnHandleDestroyed only unregisters what was registered.
            _captureOverlayHotkeyRegistered = RegisterHotKey(Handle, CaptureOverlayHotkeyId, MOD_CONTROL | MOD_SHIFT, VK_F9);
        }
        catch { _captureOverlayHotkeyRegistered = false; }
    }

    protected override void WndProc(ref Message m)
    {
        // The hotkey handler starts the toggle without awaiting it, so the message loop is not
        // blocked.
        if (m.Msg == WM_HOTKEY && m.WParam.ToInt32() == CaptureOverlayHotkeyId)
        {
            _ = ToggleCaptureOverlayAsync();
            return;
        }
        // After the default handling, the proposed drag rectangle is clamped to MinimumSize. The
        // edge being dragged moves, not the opposite one: dragging the left edge with Right = 1500
        // and minW = 820 sets Left = 680.
        if (m.Msg == WM_SIZING && !_windowAnimating && !_windowMaximized && WindowState == FormWindowState.Normal)
        {
            base.WndProc(ref m);
            if (m.LParam != IntPtr.Zero)
            {
                var rc = Marshal.PtrToStructure<RECT>(m.LParam);
                var w = rc.Right - rc.Left;
                var h = rc.Bottom - rc.Top;
                var minW = MinimumSize.Width;
                var minH = MinimumSize.Height;
                var edge = m.WParam.ToInt32();

                if (w < minW && minW > 0)
                {
                    if (edge is WMSZ_LEFT or WMSZ_TOPLEFT or WMSZ_BOTTOMLEFT)
                        rc.Left = rc.Right - minW;
                    else
                        rc.Right = rc.Left + minW;
                }
                if (h < minH && minH > 0)
                {
                    if (edge is WMSZ_TOP or WMSZ_TOPLEFT or WMSZ_TOPRIGHT)
                        rc.Top = rc.Bottom - minH;
                    else
                        rc.Bottom = rc.Top + minH;
                }

                // Writing the rectangle back into lParam is how the system learns the adjusted
                // size.
                Marshal.StructureToPtr(rc, m.LParam, false);
            }
            return;
        }
        // The base handler reports the entire client area as HTCLIENT, so this replaces that with
        // resize codes near the edges, letting the borderless window be resized by mouse.
        if (m.Msg == WM_NCHITTEST && !_windowAnimating && !_windowMaximized && WindowState == FormWindowState.Normal)
        {
            base.WndProc(ref m);
            if ((int)m.Result == 1) // HTCLIENT - check for window edge resize
            {
                var lParam = m.LParam.ToInt64();
                // Screen coordinates are packed as signed 16-bit values; the short cast keeps
                // negative values on monitors left of or above the primary one.
                int screenX = unchecked((short)(lParam & 0xFFFF));
                int screenY = unchecked((short)((lParam >> 16) & 0xFFFF));
                var pt = PointToClient(new Point(screenX, screenY));

                int clientW = ClientSize.Width;
                int clientH = ClientSize.Height;

                // Detect near any edge including corners (6px tolerance)
                bool nearL = pt.X >= 0 && pt.X < 6;
                bool nearR = pt.X <= clientW - 1 && pt.X >= clientW - 6;
                bool nearT = pt.Y >= 0 && pt.Y < 6;
                bool nearB = pt.Y <= clientH - 1 && pt.Y >= clientH - 6;

                // A corner needs to be near BOTH edges. Check proper corners first.
                bool nearTL = pt.X >= 0 && pt.X < 10 && pt.Y >= 0 && pt.Y < 10;
                bool nearTR = pt.X <= clientW - 1 && pt.X >= clientW - 10 && pt.Y >= 0 && pt.Y < 10;
                bool nearBL = pt.X >= 0 && pt.X < 10 && pt.Y <= clientH - 1 && pt.Y >= clientH - 10;
                bool nearBR = pt.X <= clientW - 1 && pt.X >= clientW - 10 && pt.Y <= clientH - 1 && pt.Y >= clientH - 10;

                if (nearTL)
                {
                    m.Result = new IntPtr(HTTOPLEFT);
                    return;
                }
                if (nearTR)
                {
                    m.Result = new IntPtr(HTTOPRIGHT);
                    return;
                }
                if (nearBL)
                {
                    m.Result = new IntPtr(HTBOTTOMLEFT);
                    return;
                }
                if (nearBR)
                {
                    m.Result = new IntPtr(HTBOTTOMRIGHT);
                    return;
                }

                // Edges: each is 6px from its respective edge
                if (nearL) { m.Result = new IntPtr(HTLEFT); return; }
                if (nearR) { m.Result = new IntPtr(HTRIGHT); return; }
                if (nearT) { m.Result = new IntPtr(HTTOP); return; }
                if (nearB) { m.Result = new IntPtr(HTBOTTOM); return; }
            }
            // Points away from the edges keep the base result, normally HTCLIENT, so the web
            // content still receives the mouse.
            return;
        }
        base.WndProc(ref m);
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // Unregistering happens before base.OnHandleDestroyed, while Handle still refers to the
        // window the hotkey was bound to.
        if (_captureOverlayHotkeyRegistered)
        {
            try { UnregisterHotKey(Handle, CaptureOverlayHotkeyId); }
            catch { }
            _captureOverlayHotkeyRegistered = false;
        }
        base.OnHandleDestroyed(e);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Backup for the WM_SIZING clamp: any size change in normal state that ends below
        // MinimumSize is grown back, while animation and maximized states are left alone.
        if (_windowAnimating || _windowMaximized || WindowState != FormWindowState.Normal)
            return;
        var minW = MinimumSize.Width;
        var minH = MinimumSize.Height;
        if ((minW > 0 && Width < minW) || (minH > 0 && Height < minH))
        {
            Size = new Size(Math.Max(Width, minW), Math.Max(Height, minH));
        }
    }

    /// <summary>
    /// async void because it is an event handler; every failure is caught below and shown in a
    /// dialog, since an exception escaping here could not be awaited.
    /// </summary>
    private async void OnFormLoad(object? sender, EventArgs e)
    {
        try
        {
            WriteStartupLog("OnFormLoad 开始");
            ApplyNativeWindowTransitions();
            // The WebView2 user data folder lives under LocalApplicationData so cache and profile
            // data do not need write access to the install folder.
            var dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DLSSFrameGenEnabler", "WebView2");
            Directory.CreateDirectory(dataDir);

            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, dataDir);
            await _web.EnsureCoreWebView2Async(env);
            var core = _web.CoreWebView2;
            // Browser context menus, status bar, accelerator keys and zoom are switched off so the
            // page behaves like an application UI rather than a browser.
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsZoomControlEnabled = false;

            var wwwroot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
            core.SetVirtualHostNameToFolderMapping("app.local", wwwroot,
                Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
            core.WebMessageReceived += OnWebMessage;
            // This handler runs after every successful navigation, not only the first, so games
            // are pushed and the chosen startup path runs again on each reload; failed navigations
            // do nothing.
            core.NavigationCompleted += (_, args) =>
            {
                if (!args.IsSuccess) return;
                PushGames();
                if (_demoDialogMode)
                    _ = DemoDialogAsync();
                if (_demoSm86Mode)
                    _ = DemoSm86Async();
                if (_demoPage.Length > 0)
                    _ = SwitchDemoPageAsync(_demoPage);
                if (_demoDetectMode)
                    _ = DemoDetectAsync();
                if (_demoDarkMode)
                    _ = core.ExecuteScriptAsync("window.__beta && window.__beta.theme(true, 2)");
                if (_demoEnglishMode)
                    _ = core.ExecuteScriptAsync("window.__beta && window.__beta.lang(true)");
                if (_demoStartupMode)
                    _ = ShowStartupNoticeAsync();
                if (_demoBetaMode)
                    _ = ShowBetaFeedbackAsync();
                if (_demoBigMode)
                    _ = core.ExecuteScriptAsync("window.__beta && window.__beta.big(true)");
                if (_demoOnMode)
                    _ = core.ExecuteScriptAsync("window.__beta && window.__beta.demoOn()");
                if (_demoSelectMode)
                    _ = core.ExecuteScriptAsync("window.__beta && window.__beta.demoSelect()");
                if (_demoBackupMode)
                    _ = core.ExecuteScriptAsync("window.__beta && window.__beta.demoBackup()");

                if (_demoCheckMode)
                    _ = core.ExecuteScriptAsync("document.getElementById('btnCheckUpdate') && document.getElementById('btnCheckUpdate').click()");
                // Snapshot mode replaces the normal startup sequence; with scan mode it scans
                // first, then snaps.
                if (_snapMode)
                {
                    _ = _scanMode ? ScanThenSnapAsync() : SnapAsync();
                }
                else
                {
                    // The startup notice is shown if enabled in settings, or in beta builds with
                    // beta feedback on, and only when no demo mode is showing its own dialog or
                    // page.
                    var showNotice = (_settings.ShowStartupDialog || (DLSSFrameGenEnabler_WinUI3.App.IsBeta && _settings.ShowBetaFeedback))
                        && !_demoDialogMode && !_demoSm86Mode && !_demoDetectMode && !_demoStartupMode && !_demoBetaMode && _demoPage.Length == 0;
                    _ = RunStartupSequenceAsync(showNotice);
                }
            };
            // Navigation starts only after NavigationCompleted is wired, so the first load cannot
            // be missed.
            core.Navigate("https://app.local/index.html");
            WriteStartupLog("WebView2 初始化完成，开始导航");
        }
        catch (Exception ex)
        {
            WriteLog($"OnFormLoad FAILED: {ex.Message}");
            WriteStartupLog($"OnFormLoad FAILED: {ex.Message}");
            MessageBox.Show(
                "WebView2 初始化失败：\r\n" + ex.Message + "\r\n\r\n请确认已安装 Microsoft Edge WebView2 Runtime。\r\n\r\nWebView2 initialization failed: " + ex.Message + "\r\nMake sure Microsoft Edge WebView2 Runtime is installed.",
                "启动失败 / Startup Failed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    // ---- Game list persistence ----

    private void LoadGames()
    {
        try
        {
            // The beta file takes priority; the official file is read only when it is absent, and
            // SaveGames always writes to the beta path, so the official file is used at most until
            // the first save.
            var path = File.Exists(BetaGamesPath) ? BetaGamesPath : OfficialGamesPath;
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                var list = JsonSerializer.Deserialize<List<GameInfo>>(json);
                if (list != null)
                {
                    var originalCount = list.Count;
                    // Obsolete entries are dropped, then duplicates: an entry is kept only if no
                    // earlier kept entry shares its normalized game path or exe path. Empty paths
                    // never match, and the first occurrence wins.
                    list = list.Where(g => !IsObsoleteGameEntry(g)).ToList();
                    var seen = new List<GameInfo>();
                    foreach (var g in list)
                    {
                        var gp = Norm(g.GamePath);
                        var ep = Norm(g.ExePath);
                        if (!seen.Any(x => (gp.Length > 0 && Norm(x.GamePath) == gp) || (ep.Length > 0 && Norm(x.ExePath) == ep)))
                            seen.Add(g);
                    }
                    _games.AddRange(seen);
                    // The count compares against the original, including obsolete entries, so the
                    // file is rewritten whenever either filter removed something.
                    if (seen.Count != originalCount)
                        SaveGames();
                }
            }
            SettingsService.WriteSaveDebug($"加载游戏列表，数量：{_games.Count}");
        }
        catch (Exception ex)
        {
            WriteLog($"LoadGames FAILED: {ex.Message}");
            SettingsService.WriteSaveDebug($"加载游戏列表失败：{ex.Message}\n{ex.StackTrace}");
        }
    }

    /// <summary>
    /// Matches a fixed set of executable file names, compared lowercase, and display names,
    /// compared ignoring case after trimming; null fields are treated as empty.
    /// </summary>
    private static bool IsObsoleteGameEntry(GameInfo game)
    {
        var name = (game.Name ?? "").Trim();
        var exeName = Path.GetFileName(game.ExePath ?? "").ToLowerInvariant();
        return exeName == "8za_v2.exe"
            || exeName == "8za.exe"
            || name.Equals("8-Zip", StringComparison.OrdinalIgnoreCase)
            || name.Equals("8Zip", StringComparison.OrdinalIgnoreCase)
            || name.Equals("8 Zip", StringComparison.OrdinalIgnoreCase);
    }

    private void SaveGames()
    {
        try
        {
            var dir = Path.GetDirectoryName(BetaGamesPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // If RememberGames is off, always save empty list
            if (!_settings.RememberGames)
            {
                File.WriteAllText(BetaGamesPath, "[]");
                SettingsService.WriteSaveDebug($"清空保存的游戏列表");
                return;
            }

            File.WriteAllText(BetaGamesPath, JsonSerializer.Serialize(_games));
            SettingsService.WriteSaveDebug($"保存游戏列表，数量：{_games.Count}");
        }
        catch (Exception ex)
        {
            WriteLog($"SaveGames FAILED: {ex.Message}");
            SettingsService.WriteSaveDebug($"保存游戏列表失败：{ex.Message}\n{ex.StackTrace}");
        }
    }

    /// <summary>
    /// Produces a comparison key only; it is never written back to the entry. "C:\Games\\Foo\"
    /// becomes "c:\games\foo". Repeated backslashes collapse to one, but a leading "\\" network
    /// prefix is restored, so "\\server\share\" becomes "\\server\share". Forward slashes are kept
    /// except at the end, and null or blank input gives "".
    /// </summary>
    private static string Norm(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        var original = path.Trim();
        var s = original;
        while (s.Contains(@"\\")) s = s.Replace(@"\\", @"\");
        if (original.StartsWith(@"\\") && !s.StartsWith(@"\\")) s = @"\" + s;
        return s.TrimEnd('\\', '/').ToLowerInvariant();
    }

    /// <summary>
    /// Uses the same rule as the LoadGames filter: a match on either normalized path counts, and
    /// empty paths never count, so an entry with no paths is never a duplicate.
    /// </summary>
    private bool IsDuplicate(GameInfo game)
    {
        var normGp = Norm(game.GamePath);
        var normEp = Norm(game.ExePath);
        foreach (var g in _games)
        {
            if (Norm(g.GamePath) == normGp && normGp.Length > 0) return true;
            if (normEp.Length > 0 && Norm(g.ExePath) == normEp) return true;
        }
        return false;
    }
}
