using System.Configuration;
using System.IO.Compression;
using Xunit;

namespace Tests;

public class FeedbackTests
{
    /// <summary>Runs a feedback action, closing the message boxes it shows and keeping their captions.</summary>
    private static List<string> Dismissing(Action action)
    {
        var captions = new List<string>();
        // A WinForms timer ticks on the UI thread whenever messages are pumped, including inside a
        // message box's modal loop. That is how a box opened by the action gets closed while the
        // action is still blocked on it.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // ToList copies the matching forms first, because closing a form removes it from
            // OpenForms while the loop is running.
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                captions.Add(f.Text);
                f.Close();
            }
        };
        timer.Start();
        action();
        // Pumps once more so that a tick still pending after the action returns can run before the
        // timer stops.
        Application.DoEvents();
        timer.Stop();
        return captions;
    }

    private static void SetText(Feedback.MainForm form, string name, string text) => ((TextBox)form.Controls.Find(name, true)[0]).Text = text;

    [Fact]
    public void Collects_the_logs_and_settings_and_zips_them_with_the_feedback_text()
    {
        // The tool reads its logs and the backup folder from "DLSS5+MFG Enable" next to the test
        // binaries, and settings and save_debug.log from TestUtil.DataDir.
        string inner = Path.Combine(AppContext.BaseDirectory, "DLSS5+MFG Enable");
        Directory.CreateDirectory(Path.Combine(inner, "backup", "Some Game"));
        File.WriteAllText(Path.Combine(inner, "error.log"), "an error");
        File.WriteAllText(Path.Combine(inner, "startup.log"), "started");
        Directory.CreateDirectory(TestUtil.DataDir);
        File.WriteAllText(Path.Combine(TestUtil.DataDir, "settings.json"), "{}");
        File.WriteAllText(Path.Combine(TestUtil.DataDir, "save_debug.log"), "saved");
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        // The desktop folder may not exist on a headless machine, and the zip is written there.
        Directory.CreateDirectory(desktop);
        try
        {
            TestUtil.Ui(() =>
            {
                using var form = new Feedback.MainForm();
                ((ComboBox)form.Controls.Find("langCombo", true).FirstOrDefault(c => c is ComboBox)!).SelectedIndex = 1;
                Dismissing(() => TestUtil.Call(form, "CollectButton_Click", null, EventArgs.Empty));
                var files = TestUtil.Field<List<string>>(form, "collectedFiles").Select(Path.GetFileName).ToList();
                // Assert.Subset takes the expected subset first, so every collected file name must
                // be one of these five names.
                Assert.Subset(files.ToHashSet(), new HashSet<string?> { "error.log", "startup.log", "backup_info.txt", "settings.json", "save_debug.log" });

                // No description has been entered yet at this point. CreateFeedbackZip must return
                // null and show at least one message box.
                Assert.NotEmpty(Dismissing(() => Assert.Null(TestUtil.Call(form, "CreateFeedbackZip"))));
                SetText(form, "descTextBox", "The game crashes");
                SetText(form, "contactTextBox", "me@example.com");
                Dismissing(() => TestUtil.Call(form, "SubmitButton_Click", null, EventArgs.Empty));
            });
            // Single requires that exactly one feedback zip was written to the desktop.
            string zip = Directory.GetFiles(desktop, "feedback_*.zip").Single();
            using var archive = ZipFile.OpenRead(zip);
            // As above, the archive may hold only these names. The two entries read below must be
            // present.
            Assert.Subset(archive.Entries.Select(e => e.FullName).ToHashSet(), new HashSet<string> { "backup_info.txt", "error.log", "feedback_info.txt", "save_debug.log", "settings.json", "startup.log" });
            using var reader = new StreamReader(archive.GetEntry("feedback_info.txt")!.Open());
            string info = reader.ReadToEnd();
            Assert.Contains("The game crashes", info);
            Assert.Contains("me@example.com", info);
            using var backup = new StreamReader(archive.GetEntry("backup_info.txt")!.Open());
            // backup_info.txt must mention the game folder that was created under backup.
            Assert.Contains("Some Game", backup.ReadToEnd());
        }
        finally
        {
            Directory.Delete(inner, true);
            foreach (var z in Directory.GetFiles(desktop, "feedback_*.zip")) File.Delete(z);
        }
    }

    [Fact]
    public void Sends_the_zip_by_mail_to_the_mail_server_stand_in()
    {
        string maildir = Environment.GetEnvironmentVariable("DFGE_SMTP_MAILDIR") ?? "";
        Assert.True(Directory.Exists(maildir), "the mail server stand-in is not running (test.sh starts it)");
        int before = Directory.GetFiles(maildir, "*.eml").Length;
        // The account's password comes from Feedback.exe.config, not from the program itself.
        string exe = typeof(Feedback.MainForm).Assembly.Location;
        string password = ConfigurationManager.OpenExeConfiguration(exe).AppSettings.Settings["fromPassword"].Value;
        var latin1 = System.Text.Encoding.GetEncoding("ISO-8859-1");
        // Both byte arrays are mapped through Latin-1, which turns every byte into exactly one
        // char. Searching the strings therefore searches the raw bytes of the exe for the password
        // in its UTF-16 form.
        Assert.DoesNotContain(latin1.GetString(System.Text.Encoding.Unicode.GetBytes(password)), latin1.GetString(File.ReadAllBytes(exe)));
        TestUtil.Ui(() =>
        {
            using var form = new Feedback.MainForm();
            Assert.Equal(password, TestUtil.Field<Feedback.EmailConfig>(form, "emailConfig").fromPassword);
            SetText(form, "descTextBox", "发送测试");
            // If no button is found, a new one is passed as the sender in its place.
            var button = form.Controls.Find("emailButton", true).FirstOrDefault() ?? new Button();
            Dismissing(() =>
            {
                TestUtil.Call(form, "EmailButton_Click", button, EventArgs.Empty);
                // Waits up to 100 rounds of 100 ms, about 10 seconds, for a new .eml to appear.
                // The messages are pumped so that the send can finish and its message box can be
                // closed.
                for (int i = 0; i < 100 && Directory.GetFiles(maildir, "*.eml").Length == before; i++) { Application.DoEvents(); Thread.Sleep(100); }
            });
        });
        Assert.Equal(before + 1, Directory.GetFiles(maildir, "*.eml").Length);
        // Takes the newest mail as the last one in file-name order.
        string mail = Directory.GetFiles(maildir, "*.eml").OrderBy(f => f).Last();
        string attachments = Path.Combine(maildir, Path.GetFileNameWithoutExtension(mail));
        string zip = Directory.GetFiles(attachments, "*.zip").Single();
        using var archive = ZipFile.OpenRead(zip);
        // The info file has either a Chinese or an English name, depending on the language the
        // form was using.
        Assert.Contains(archive.Entries, e => e.FullName is "反馈信息.txt" or "feedback_info.txt");
    }
}
