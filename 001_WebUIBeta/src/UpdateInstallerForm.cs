/*
 * Runs a borderless installer window that waits for the main program to exit, extracts an update
 * package into the install folder, shows progress, and then launches the updated program. Run
 * parses and checks the command line, and OnShown starts RunInstallAsync. That method awaits on
 * the UI thread and hands extraction to a pool thread, whose progress reports come back through
 * UpdateProgress. It ends in FinishSuccess or FinishFailure. Closing is blocked until _allowClose
 * or _finished is set, and the launch timer, the buttons and LaunchAppAndClose share the _failed
 * flag to decide whether a launch may happen.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WebUI.Beta;

/// <summary>
/// 增量包安装窗：等待主程序退出后解压增量包，并以可视化进度显示安装过程。
/// </summary>
internal sealed class UpdateInstallerForm : Form
{
    private static readonly Color BackColorDark = Color.FromArgb(23, 23, 26);
    private static readonly Color PanelColor = Color.FromArgb(37, 37, 42);
    private static readonly Color AccentColor = Color.FromArgb(217, 164, 65);
    private static readonly Color TextColor = Color.FromArgb(245, 245, 240);
    private static readonly Color MutedColor = Color.FromArgb(168, 168, 162);
    private static readonly Color ErrorColor = Color.FromArgb(224, 108, 95);

    private readonly InstallContext _context;
    private readonly Label _titleLabel;
    private readonly Label _subtitleLabel;
    private readonly Label _pathLabel;
    private readonly Label _percentLabel;
    private readonly Label _statusLabel;
    private readonly Label _fileLabel;
    private readonly Label _footerLabel;
    private readonly Panel _barTrack;
    private readonly Panel _barFill;
    private readonly Button _primaryButton;
    private readonly Button _closeButton;
    private readonly Button _openFolderButton;
    private readonly System.Windows.Forms.Timer _marqueeTimer;
    private readonly System.Windows.Forms.Timer _launchTimer;
    private bool _finished;
    private bool _failed;
    private bool _allowClose;
    private bool _marquee;
    private int _marqueeOffset;

    /// <summary>
    /// Only the first argument is checked, case-insensitively, against the installer marker, so an
    /// empty array means a normal start.
    /// </summary>
    internal static bool IsInstallRequest(string[] args)
    {
        return args.Length > 0 && string.Equals(args[0], UpdateInstallService.InstallerArgument, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns 1 without showing the form when parsing fails, otherwise blocks in the message loop
    /// until the form closes and returns 0.
    /// </summary>
    internal static int Run(string[] args)
    {
        if (!TryParse(args, out var context, out var error))
        {
            MessageBox.Show(error, "安装更新", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        Application.Run(new UpdateInstallerForm(context));
        return 0;
    }

    /// <summary>
    /// The expected layout is marker, zip path, install root, main process id and app exe, with an
    /// optional sixth version argument. Fewer than five arguments fail before any file check.
    /// </summary>
    private static bool TryParse(string[] args, out InstallContext context, out string error)
    {
        context = new InstallContext();
        error = "";
        if (args.Length < 5)
        {
            error = "安装参数不完整，请回到软件内重新下载更新。";
            return false;
        }

        var zipPath = args[1];
        var installRoot = args[2];
        var mainProcessText = args[3];
        var appExe = args[4];
        var version = args.Length > 5 ? args[5] : "";
        // A non-numeric process id is kept as 0 rather than rejected, and that 0 is passed on to
        // WaitForMainProcessAsync.
        if (!int.TryParse(mainProcessText, out var mainProcessId))
        {
            mainProcessId = 0;
        }

        if (!File.Exists(zipPath))
        {
            error = "找不到下载好的增量包：" + zipPath;
            return false;
        }

        if (!Directory.Exists(installRoot))
        {
            error = "找不到软件安装位置：" + installRoot;
            return false;
        }

        // Both paths are checked to exist first, then stored as full paths, so a relative argument
        // is resolved against the installer's current directory.
        context = new InstallContext
        {
            ZipPath = Path.GetFullPath(zipPath),
            InstallRoot = Path.GetFullPath(installRoot),
            MainProcessId = mainProcessId,
            AppExePath = appExe ?? "",
            Version = version ?? ""
        };
        return true;
    }

    /// <summary>
    /// Builds every control by hand at fixed pixel positions in a 620 by 360 client area. Nothing
    /// here starts work, because installation begins in OnShown.
    /// </summary>
    internal UpdateInstallerForm(InstallContext context)
    {
        _context = context;
        Text = "安装更新";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(620, 360);
        BackColor = BackColorDark;
        ForeColor = TextColor;
        ShowInTaskbar = true;
        // Kept on top only while installing; both finish paths turn TopMost off.
        TopMost = true;
        DoubleBuffered = true;
        KeyPreview = true;
        Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
        try
        {
            // A failure to read the icon is ignored, and the form keeps its default icon.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
        }

        var topAccent = new Panel
        {
            Location = new Point(0, 0),
            Size = new Size(ClientSize.Width, 4),
            BackColor = AccentColor
        };
        Controls.Add(topAccent);

        _titleLabel = new Label
        {
            AutoSize = false,
            Location = new Point(32, 29),
            Size = new Size(540, 38),
            Font = new Font("Microsoft YaHei UI", 20F, FontStyle.Bold, GraphicsUnit.Point),
            ForeColor = TextColor,
            Text = "正在安装更新"
        };
        Controls.Add(_titleLabel);

        _subtitleLabel = new Label
        {
            AutoSize = false,
            Location = new Point(34, 72),
            Size = new Size(550, 24),
            Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = MutedColor,
            Text = string.IsNullOrWhiteSpace(_context.Version) ? "准备覆盖软件文件" : "正在更新到 " + _context.Version.Trim()
        };
        Controls.Add(_subtitleLabel);

        _pathLabel = new Label
        {
            AutoSize = false,
            Location = new Point(34, 101),
            Size = new Size(552, 20),
            Font = new Font("Microsoft YaHei UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = Color.FromArgb(126, 126, 121),
            AutoEllipsis = true,
            Text = "安装位置：" + _context.InstallRoot
        };
        Controls.Add(_pathLabel);

        _barTrack = new Panel
        {
            Location = new Point(34, 143),
            Size = new Size(552, 12),
            BackColor = PanelColor
        };
        Controls.Add(_barTrack);

        // The fill is a child of the track, so its Left and Width are relative to the track.
        // SetProgress and the marquee timer only move and resize this panel.
        _barFill = new Panel
        {
            Location = new Point(0, 0),
            Size = new Size(0, 12),
            BackColor = AccentColor
        };
        _barTrack.Controls.Add(_barFill);

        _percentLabel = new Label
        {
            AutoSize = false,
            Location = new Point(34, 164),
            Size = new Size(70, 22),
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
            ForeColor = TextColor,
            Text = "0%"
        };
        Controls.Add(_percentLabel);

        _statusLabel = new Label
        {
            AutoSize = false,
            Location = new Point(106, 164),
            Size = new Size(480, 22),
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = MutedColor,
            TextAlign = ContentAlignment.TopRight,
            Text = "准备安装…"
        };
        Controls.Add(_statusLabel);

        _fileLabel = new Label
        {
            AutoSize = false,
            Location = new Point(34, 197),
            Size = new Size(552, 19),
            Font = new Font("Microsoft YaHei UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = Color.FromArgb(126, 126, 121),
            AutoEllipsis = true,
            Text = "正在读取增量包…"
        };
        Controls.Add(_fileLabel);

        _footerLabel = new Label
        {
            AutoSize = false,
            Location = new Point(34, 286),
            Size = new Size(320, 40),
            Font = new Font("Microsoft YaHei UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = MutedColor,
            Text = "安装过程中请勿关闭窗口\r\n软件退出后会自动覆盖文件"
        };
        Controls.Add(_footerLabel);

        _marqueeTimer = new System.Windows.Forms.Timer { Interval = 45 };
        _marqueeTimer.Tick += MarqueeTimer_Tick;

        // Gives the user 2.5 seconds after success before the updated program starts on its own.
        // The tick stops the timer first so it fires once.
        _launchTimer = new System.Windows.Forms.Timer { Interval = 2500 };
        _launchTimer.Tick += (_, _) =>
        {
            _launchTimer.Stop();
            LaunchAppAndClose();
        };

        _primaryButton = CreateButton("启动软件", 120);
        // The start and open-folder buttons share one position, and each finish path shows at most
        // one of them.
        _primaryButton.Location = new Point(382, 286);
        _primaryButton.Visible = false;
        _primaryButton.Click += (_, _) => LaunchAppAndClose();
        Controls.Add(_primaryButton);

        _openFolderButton = CreateButton("打开安装目录", 120);
        _openFolderButton.Location = new Point(382, 286);
        _openFolderButton.Visible = false;
        _openFolderButton.Click += (_, _) => OpenInstallFolder();
        Controls.Add(_openFolderButton);

        _closeButton = CreateButton("关闭", 80);
        _closeButton.Location = new Point(506, 286);
        _closeButton.Visible = false;
        // Stops the pending auto-launch and sets _allowClose, so OnFormClosing lets this close
        // through.
        _closeButton.Click += (_, _) =>
        {
            _launchTimer.Stop();
            _allowClose = true;
            Close();
        };
        Controls.Add(_closeButton);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Activate();
        // Fire-and-forget is workable here because RunInstallAsync catches every exception from
        // its steps and shows it in the window.
        _ = RunInstallAsync();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancels any close, such as Alt+F4, while the install is still running. Once either
        // finish path has run, _finished alone is enough to allow closing.
        if (!_allowClose && !_finished)
        {
            e.Cancel = true;
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _marqueeTimer.Stop();
        _launchTimer.Stop();

        var installerDir = Path.GetDirectoryName(Application.ExecutablePath);
        // Self-cleanup is scheduled only when the installer runs from a folder under the temp path
        // whose path also contains the update-folder marker, so an installer started from anywhere
        // else is left in place.
        if (installerDir != null
            && installerDir.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)
            && installerDir.IndexOf("DFGE-Update-", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            UpdateInstallService.ScheduleSelfCleanup(installerDir, Application.ExecutablePath);
        }

        base.OnFormClosed(e);
    }

    /// <summary>
    /// Each await uses ConfigureAwait(true), so every label change after it runs on the UI thread.
    /// Any exception, including the timeout and package errors thrown here, ends in FinishFailure.
    /// </summary>
    private async Task RunInstallAsync()
    {
        try
        {
            _fileLabel.Text = "正在等待主程序退出…";
            _statusLabel.Text = "等待软件退出…";
            StartMarquee();

            // Waits up to 45,000 ms. A false result becomes a timeout, and no file has been
            // touched at that point.
            if (!await UpdateInstallService.WaitForMainProcessAsync(_context.MainProcessId, 45000).ConfigureAwait(true))
            {
                throw new TimeoutException("主程序没有在 45 秒内退出，请关闭软件后重新安装。");
            }

            // Waits another 700 ms after the process has gone, then stops the marquee before the
            // package is checked and extracted.
            await Task.Delay(700).ConfigureAwait(true);
            StopMarquee();

            if (!UpdateInstallService.IsSupportedPackage(_context.ZipPath, out var packageError))
            {
                throw new InvalidOperationException(packageError);
            }

            _titleLabel.Text = "正在覆盖软件文件";
            _statusLabel.Text = "正在解压增量包…";
            _fileLabel.Text = "正在读取增量包…";

            // Progress<T> is created on the UI thread, so reports raised by ExtractPackage on the
            // pool thread are posted back to UpdateProgress there.
            var progress = new Progress<InstallProgress>(UpdateProgress);
            await Task.Run(() => UpdateInstallService.ExtractPackage(
                    _context.ZipPath,
                    _context.InstallRoot,
                    progress,
                    CancellationToken.None))
                .ConfigureAwait(true);

            FinishSuccess();
        }
        catch (Exception ex)
        {
            FinishFailure(ex);
        }
    }

    /// <summary>
    /// Reports are posted asynchronously and can arrive after a finish path has run; the _finished
    /// check stops them from overwriting the final screen.
    /// </summary>
    private void UpdateProgress(InstallProgress progress)
    {
        if (_finished)
        {
            return;
        }

        // The marquee must be stopped first, because SetProgress does nothing while _marquee is
        // true.
        StopMarquee();
        SetProgress(progress.Percent);
        _percentLabel.Text = progress.Percent + "%";
        _statusLabel.Text = progress.FilesDone + " / " + progress.FilesTotal + " 个文件";
        if (!string.IsNullOrWhiteSpace(progress.CurrentFile))
        {
            // Separators are shown as forward slashes, so "bin\x.dll" is displayed as "bin/x.dll".
            _fileLabel.Text = "正在覆盖：" + progress.CurrentFile.Replace(Path.DirectorySeparatorChar, '/');
        }
    }

    /// <summary>
    /// Sets _allowClose and _finished before anything else, then fills the bar, shows the start and
    /// close buttons, and arms the auto-launch timer.
    /// </summary>
    private void FinishSuccess()
    {
        _finished = true;
        _failed = false;
        _allowClose = true;
        TopMost = false;
        StopMarquee();
        SetProgress(100);
        _percentLabel.Text = "100%";
        _titleLabel.Text = "安装完成";
        _titleLabel.ForeColor = TextColor;
        _subtitleLabel.Text = string.IsNullOrWhiteSpace(_context.Version) ? "增量包已覆盖到软件目录" : "已更新到 " + _context.Version.Trim();
        _statusLabel.Text = "文件覆盖完成";
        _fileLabel.Text = "增量包已覆盖到 DLSS5+MFG Enable 目录";
        _footerLabel.Text = "安装完成，正在启动软件…\r\n如未自动启动，可点击“启动软件”";
        _primaryButton.Visible = true;
        _primaryButton.Enabled = true;
        _closeButton.Visible = true;
        _closeButton.Enabled = true;
        _openFolderButton.Visible = false;
        UpdateInstallService.WriteLog("安装成功，版本：" + _context.Version + "，安装根：" + _context.InstallRoot);
        _launchTimer.Start();
    }

    /// <summary>
    /// Stops the launch timer and sets _failed, which makes any later call to LaunchAppAndClose
    /// return at once. The bar keeps its current width but turns the error color.
    /// </summary>
    private void FinishFailure(Exception ex)
    {
        _finished = true;
        _failed = true;
        _allowClose = true;
        TopMost = false;
        StopMarquee();
        _launchTimer.Stop();
        _barFill.BackColor = ErrorColor;
        _titleLabel.Text = "安装未完成";
        _titleLabel.ForeColor = ErrorColor;
        _statusLabel.ForeColor = ErrorColor;
        _statusLabel.Text = "安装失败";
        _fileLabel.Text = ex.Message;
        _footerLabel.ForeColor = MutedColor;
        _footerLabel.Text = "可关闭窗口后重新下载增量包\r\n若已开始解压，部分文件可能已覆盖";
        _primaryButton.Visible = false;
        _openFolderButton.Visible = true;
        _closeButton.Visible = true;
        _closeButton.Enabled = true;
        UpdateInstallService.WriteLog("安装失败：" + ex);
    }

    /// <summary>
    /// Reached from the timer or the start button. The stored exe path is used if it exists, and
    /// GetPreferredAppExe is asked only when it is blank or missing.
    /// </summary>
    private void LaunchAppAndClose()
    {
        if (_failed)
        {
            return;
        }

        try
        {
            _launchTimer.Stop();
            var appPath = _context.AppExePath;
            if (string.IsNullOrWhiteSpace(appPath) || !File.Exists(appPath))
            {
                appPath = UpdateInstallService.GetPreferredAppExe(_context.InstallRoot, false);
            }

            // Checks again after the fallback, so a missing file lands in the catch below rather
            // than in Process.Start.
            if (!File.Exists(appPath))
            {
                throw new FileNotFoundException("找不到更新后的软件程序。", appPath);
            }

            _primaryButton.Enabled = false;
            _statusLabel.ForeColor = MutedColor;
            _statusLabel.Text = "正在启动软件…";
            _footerLabel.Text = "安装完成，正在启动软件…";
            Process.Start(new ProcessStartInfo
            {
                FileName = appPath,
                WorkingDirectory = Path.GetDirectoryName(appPath) ?? _context.InstallRoot,
                UseShellExecute = true
            });
            UpdateInstallService.WriteLog("安装后启动软件：" + appPath);
            // Closing is allowed only after Process.Start returns without throwing; if it throws,
            // the window stays open.
            _allowClose = true;
            Close();
        }
        catch (Exception ex)
        {
            // The install itself succeeded, so the title stays "complete" and only the status
            // shows the launch error. The start button is hidden and the folder button offered
            // instead.
            _launchTimer.Stop();
            _primaryButton.Enabled = true;
            _titleLabel.Text = "安装完成";
            _titleLabel.ForeColor = TextColor;
            _statusLabel.ForeColor = ErrorColor;
            _statusLabel.Text = "启动失败";
            _fileLabel.Text = ex.Message;
            _footerLabel.Text = "文件已安装完成，可手动到安装目录启动软件";
            _primaryButton.Visible = false;
            _openFolderButton.Visible = true;
            _closeButton.Visible = true;
            UpdateInstallService.WriteLog("安装后启动失败：" + ex);
        }
    }

    private void OpenInstallFolder()
    {
        try
        {
            // Prefers the directory returned by GetInnerDirectory and falls back to the install
            // root when it does not exist.
            var dir = UpdateInstallService.GetInnerDirectory(_context.InstallRoot);
            if (!Directory.Exists(dir))
            {
                dir = _context.InstallRoot;
            }
            // The path is quoted so a folder name with spaces reaches explorer as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"")
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "打开安装目录", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The fill becomes a 90-pixel block at the left edge, which MarqueeTimer_Tick then slides
    /// across the track.
    /// </summary>
    private void StartMarquee()
    {
        _marquee = true;
        _marqueeOffset = 0;
        _barFill.BackColor = AccentColor;
        _barFill.Width = 90;
        _barFill.Left = 0;
        _marqueeTimer.Start();
    }

    private void StopMarquee()
    {
        _marquee = false;
        _marqueeTimer.Stop();
    }

    /// <summary>
    /// Moves the block 8 pixels per 45 ms tick. With a 552-pixel track the offset passes 552 after
    /// 70 ticks, then resets to -90, so the block comes back in from the left edge.
    /// </summary>
    private void MarqueeTimer_Tick(object? sender, EventArgs e)
    {
        if (!_marquee || _barTrack.ClientSize.Width <= 0)
        {
            return;
        }

        _marqueeOffset += 8;
        if (_marqueeOffset > _barTrack.ClientSize.Width)
        {
            _marqueeOffset = -_barFill.Width;
        }
        _barFill.Left = _marqueeOffset;
    }

    /// <summary>
    /// Ignored while the marquee runs. Otherwise the fill is reset to the left edge and given a
    /// width in proportion to the percentage. For example, 37% of a 552-pixel track is 552 * 37 /
    /// 100.0 = 204.24, which rounds to 204, and values outside 0 to 100 are clamped first.
    /// </summary>
    private void SetProgress(int percent)
    {
        if (_marquee)
        {
            return;
        }

        var clamped = Math.Max(0, Math.Min(100, percent));
        _barFill.Left = 0;
        _barFill.Width = (int)Math.Round(_barTrack.ClientSize.Width * clamped / 100.0);
    }

    /// <summary>
    /// Each button is flat, borderless, accent-colored and left out of the tab order. The caller
    /// sets its location and visibility.
    /// </summary>
    private Button CreateButton(string text, int width)
    {
        var button = new Button
        {
            Text = text,
            Size = new Size(width, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = AccentColor,
            ForeColor = Color.FromArgb(32, 26, 11),
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
            Cursor = Cursors.Hand,
            TabStop = false
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    /// <summary>
    /// Filled once by TryParse and not changed afterwards. String properties default to empty
    /// rather than null, so Trim and IsNullOrWhiteSpace checks are safe.
    /// </summary>
    internal sealed class InstallContext
    {
        internal int MainProcessId { get; set; }

        internal string ZipPath { get; set; } = "";

        internal string InstallRoot { get; set; } = "";

        internal string AppExePath { get; set; } = "";

        internal string Version { get; set; } = "";
    }
}
