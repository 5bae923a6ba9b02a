/*
 * Builds a fixed-size feedback window in which the user describes a problem, optionally gathers
 * log and configuration files from known folders, and then either emails a zip of everything or
 * moves that zip to the desktop. The form shares the list of gathered file paths between the
 * collect handler and the zip builder, and every visible string comes from a two-language lookup
 * selected by the current UI culture or the language combo box. Both send paths call
 * CreateFeedbackZip first, and ClearForm runs only after a successful send or save. Controls are
 * located by their Name strings, so those names tie InitializeComponent to every handler that
 * looks them up.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Windows.Forms;

namespace Feedback
{
    public class MainForm : Form
    {
        /// <summary>
        /// Full paths filled by CollectButton_Click and read by CreateFeedbackZip; cleared at the
        /// start of each collect and by ClearForm, so a send after a clear includes only the
        /// description file.
        /// </summary>
        private List<string> collectedFiles = new List<string>();
        private string lastZipPath = null;
        
        /// <summary>
        /// Either "zh" or "en"; it must be set before InitializeComponent because control texts and
        /// the combo's initial index are read from it at creation time.
        /// </summary>
        private string currentLang = "zh";
        private EmailConfig emailConfig;
        
        /// <summary>
        /// Both languages define the same keys; a key absent from the current language is shown as
        /// the key text itself through T.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> lang = new Dictionary<string, Dictionary<string, string>>
        {
            ["zh"] = new Dictionary<string, string>
            {
                ["windowTitle"] = "问题反馈 - DLSS5+多帧生成开启工具",
                ["title"] = "问题反馈",
                ["descLabel"] = "问题描述：",
                ["contactLabel"] = "联系方式（可选）：",
                ["collectButton"] = "自动收集日志和配置",
                ["collectNotCollected"] = "未收集（请先点击收集日志，再发送给开发者）",
                ["collectCollected"] = "已收集 {0} 个文件",
                ["collectNotFound"] = "未找到日志文件",
                ["method1"] = "方式一（推荐）",
                ["sendButton"] = "直接发送给开发者",
                ["sending"] = "正在发送邮件...",
                ["sendSuccess"] = "邮件发送成功！",
                ["sendFailed"] = "邮件发送失败：",
                ["method2"] = "方式二：保存反馈文件到桌面",
                ["tip"] = "推荐使用方式一，任何网络环境都能用\n方式二保存到桌面后，通过QQ/微信/邮件发给开发者",
                ["langLabel"] = "语言：",
                ["collectSuccessTitle"] = "收集成功",
                ["collectSuccessMsg"] = "成功收集 {0} 个文件！\n\n软件目录：{1}\n\n收集的文件：\n{2}",
                ["collectWarnTitle"] = "提示",
                ["collectWarnMsg"] = "未找到日志文件！\n\n软件目录：{0}\n\n请确认软件目录是否正确，以及软件是否运行过生成了日志文件。",
                ["collectError"] = "收集日志时出错：{0}",
                ["errorTitle"] = "错误",
                ["pleaseEnterDesc"] = "请填写问题描述！",
                ["createZipError"] = "创建反馈文件时出错：{0}",
                ["emailConfigError"] = "邮件配置错误！",
                ["sendSuccessTitle"] = "发送成功",
                ["sendSuccessMsg"] = "反馈已成功发送到开发者邮箱！\n\n开发者会尽快查看并回复。",
                ["sendFailedTitle"] = "发送失败",
                ["sendFailedMsg"] = "邮件发送失败：{0}\n\n请检查网络连接和邮箱配置，或者使用其他方式发送。",
                ["submitSuccessTitle"] = "提交成功",
                ["submitSuccessMsg"] = "反馈提交成功！\n\n反馈文件已保存到桌面：\n{0}",
                ["saveError"] = "保存反馈文件时出错：{0}",
                ["feedbackInfoTitle"] = "问题反馈",
                ["submitTime"] = "提交时间：",
                ["contact"] = "联系方式：",
                ["desc"] = "问题描述：",
                ["sysInfo"] = "系统信息：",
                ["os"] = "操作系统：",
                ["is64bit"] = "64位系统：",
                ["cpuCount"] = "处理器数量：",
                ["machineName"] = "机器名：",
                ["backupInfo"] = "备份目录存在，包含以下游戏备份：\n",
                ["emailSubject"] = "【问题反馈】DLSS5+多帧生成开启工具 - {0}",
                ["emailBody"] = "收到新的问题反馈！\n\n提交时间：{0}\n详见附件中的反馈信息.txt\n\n此邮件由反馈工具自动发送，请勿直接回复。",
                ["emailFromName"] = "DLSS5+多帧生成工具反馈"
            },
            ["en"] = new Dictionary<string, string>
            {
                ["windowTitle"] = "Feedback - DLSS5+MFG Enabler",
                ["title"] = "Feedback",
                ["descLabel"] = "Description:",
                ["contactLabel"] = "Contact (optional):",
                ["collectButton"] = "Auto Collect Logs & Config",
                ["collectNotCollected"] = "Not collected (please collect logs first, then send to developer)",
                ["collectCollected"] = "Collected {0} files",
                ["collectNotFound"] = "No log files found",
                ["method1"] = "Method 1 (Recommended)",
                ["sendButton"] = "Send Directly to Developer",
                ["sending"] = "Sending email...",
                ["sendSuccess"] = "Email sent successfully!",
                ["sendFailed"] = "Email failed: ",
                ["method2"] = "Method 2: Save Feedback to Desktop",
                ["tip"] = "Method 1 recommended, works in any network environment\nMethod 2: save to desktop, then send via QQ/WeChat/Email",
                ["langLabel"] = "Language:",
                ["collectSuccessTitle"] = "Collect Success",
                ["collectSuccessMsg"] = "Successfully collected {0} files!\n\nApp directory: {1}\n\nCollected files:\n{2}",
                ["collectWarnTitle"] = "Notice",
                ["collectWarnMsg"] = "No log files found!\n\nApp directory: {0}\n\nPlease verify the app directory is correct and the app has been run to generate logs.",
                ["collectError"] = "Error collecting logs: {0}",
                ["errorTitle"] = "Error",
                ["pleaseEnterDesc"] = "Please enter a description!",
                ["createZipError"] = "Error creating feedback file: {0}",
                ["emailConfigError"] = "Email configuration error!",
                ["sendSuccessTitle"] = "Send Success",
                ["sendSuccessMsg"] = "Feedback successfully sent to developer!\n\nDeveloper will review and reply soon.",
                ["sendFailedTitle"] = "Send Failed",
                ["sendFailedMsg"] = "Email failed: {0}\n\nPlease check network connection and email config, or use another method.",
                ["submitSuccessTitle"] = "Submit Success",
                ["submitSuccessMsg"] = "Feedback submitted successfully!\n\nFeedback file saved to desktop:\n{0}",
                ["saveError"] = "Error saving feedback file: {0}",
                ["feedbackInfoTitle"] = "Feedback",
                ["submitTime"] = "Submit Time: ",
                ["contact"] = "Contact: ",
                ["desc"] = "Description: ",
                ["sysInfo"] = "System Info:",
                ["os"] = "OS: ",
                ["is64bit"] = "64-bit: ",
                ["cpuCount"] = "CPU Cores: ",
                ["machineName"] = "Machine Name: ",
                ["backupInfo"] = "Backup directory exists, contains the following game backups:\n",
                ["emailSubject"] = "[Feedback] DLSS5+MFG Enabler - {0}",
                ["emailBody"] = "New feedback received!\n\nSubmit time: {0}\nSee feedback_info.txt in attachment\n\nThis email is auto-sent by feedback tool, please do not reply directly.",
                ["emailFromName"] = "DLSS5+MFG Enabler Feedback"
            }
        };
        
        /// <summary>
        /// Looks up the key in the current language and falls back to returning the key unchanged,
        /// so a missing entry shows up as e.g. "sendButton" instead of throwing.
        /// </summary>
        private string T(string key)
        {
            if (lang.ContainsKey(currentLang) && lang[currentLang].ContainsKey(key))
            {
                return lang[currentLang][key];
            }
            return key;
        }

        /// <summary>
        /// Formats the translated pattern with the arguments; for example T("collectCollected", 3)
        /// in English yields "Collected 3 files". A call with only a key binds to the
        /// single-argument overload, so no formatting is applied then.
        /// </summary>
        private string T(string key, params object[] args)
        {
            return string.Format(T(key), args);
        }
        
        public MainForm()
        {
            // Any UI culture whose name begins with "zh" (such as "zh-CN" or "zh-TW") selects
            // Chinese; every other culture selects English.
            var currentCulture = Thread.CurrentThread.CurrentUICulture.Name;
            if (currentCulture.StartsWith("zh"))
            {
                currentLang = "zh";
            }
            else
            {
                currentLang = "en";
            }
            
            // Runs after the language is chosen because the controls take their initial text from
            // T and the combo box's selected index from currentLang.
            InitializeComponent();
            this.Text = T("windowTitle");
            this.Size = new Size(600, 560);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            
            // The mail settings are built before the UI text refresh; the email handler only
            // checks that this object exists.
            LoadEmailConfig();
            UpdateUILanguage();
        }
        
        /// <summary>
        /// Creates every control with absolute positions inside the 600x560 fixed dialog and gives
        /// the ones that change later a Name, which is the only way UpdateUILanguage, the click
        /// handlers and ClearForm find them again.
        /// </summary>
        private void InitializeComponent()
        {
            Label langLabel = new Label
            {
                Name = "langLabel",
                Text = T("langLabel"),
                Font = new Font("微软雅黑", 9),
                Location = new Point(420, 20),
                Size = new Size(50, 20)
            };
            this.Controls.Add(langLabel);
            
            ComboBox langCombo = new ComboBox
            {
                Name = "langCombo",
                DropDownStyle = ComboBoxStyle.DropDownList,
                Items = { "中文", "English" },
                SelectedIndex = currentLang == "zh" ? 0 : 1,
                Location = new Point(475, 17),
                Size = new Size(100, 25),
                Font = new Font("微软雅黑", 9)
            };
            langCombo.SelectedIndexChanged += LangCombo_SelectedIndexChanged;
            this.Controls.Add(langCombo);
            
            Label titleLabel = new Label
            {
                Name = "titleLabel",
                Text = T("title"),
                Font = new Font("微软雅黑", 16, FontStyle.Bold),
                Location = new Point(20, 15),
                Size = new Size(200, 30)
            };
            this.Controls.Add(titleLabel);
            
            Label descLabel = new Label
            {
                Name = "descLabel",
                Text = T("descLabel"),
                Font = new Font("微软雅黑", 10),
                Location = new Point(20, 50),
                Size = new Size(100, 20)
            };
            this.Controls.Add(descLabel);
            
            TextBox descTextBox = new TextBox
            {
                Name = "descTextBox",
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(20, 75),
                Size = new Size(540, 110),
                Font = new Font("微软雅黑", 9)
            };
            this.Controls.Add(descTextBox);
            
            Label contactLabel = new Label
            {
                Name = "contactLabel",
                Text = T("contactLabel"),
                Font = new Font("微软雅黑", 10),
                Location = new Point(20, 195),
                Size = new Size(150, 20)
            };
            this.Controls.Add(contactLabel);
            
            TextBox contactTextBox = new TextBox
            {
                Name = "contactTextBox",
                Location = new Point(20, 220),
                Size = new Size(540, 25),
                Font = new Font("微软雅黑", 9)
            };
            this.Controls.Add(contactTextBox);
            
            Button collectButton = new Button
            {
                Name = "collectButton",
                Text = T("collectButton"),
                Location = new Point(20, 260),
                Size = new Size(180, 32),
                Font = new Font("微软雅黑", 9)
            };
            collectButton.Click += CollectButton_Click;
            this.Controls.Add(collectButton);
            
            Label collectStatus = new Label
            {
                Name = "collectStatus",
                Text = T("collectNotCollected"),
                Font = new Font("微软雅黑", 8),
                ForeColor = Color.OrangeRed,
                Location = new Point(210, 270),
                Size = new Size(350, 18)
            };
            this.Controls.Add(collectStatus);
            
            Panel sep1 = new Panel
            {
                BackColor = Color.FromArgb(220, 220, 220),
                Location = new Point(20, 305),
                Size = new Size(540, 1)
            };
            this.Controls.Add(sep1);
            
            Label emailLabel = new Label
            {
                Name = "emailLabel",
                Text = T("method1"),
                Font = new Font("微软雅黑", 9, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 100, 0),
                Location = new Point(20, 318),
                Size = new Size(300, 20)
            };
            this.Controls.Add(emailLabel);
            
            Button emailButton = new Button
            {
                Name = "emailButton",
                Text = T("sendButton"),
                Location = new Point(20, 342),
                Size = new Size(250, 35),
                Font = new Font("微软雅黑", 10, FontStyle.Bold),
                BackColor = Color.FromArgb(0, 150, 80),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            emailButton.Click += EmailButton_Click;
            this.Controls.Add(emailButton);
            
            Label sendStatus = new Label
            {
                Name = "sendStatus",
                Text = "",
                Font = new Font("微软雅黑", 8),
                ForeColor = Color.Gray,
                Location = new Point(280, 352),
                Size = new Size(280, 18)
            };
            this.Controls.Add(sendStatus);
            
            Panel sep2 = new Panel
            {
                BackColor = Color.FromArgb(220, 220, 220),
                Location = new Point(20, 395),
                Size = new Size(540, 1)
            };
            this.Controls.Add(sep2);
            
            Button submitButton = new Button
            {
                Name = "submitButton",
                Text = T("method2"),
                Location = new Point(20, 410),
                Size = new Size(540, 38),
                Font = new Font("微软雅黑", 10, FontStyle.Bold),
                BackColor = Color.FromArgb(100, 100, 100),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            submitButton.Click += SubmitButton_Click;
            this.Controls.Add(submitButton);
            
            Label tipLabel = new Label
            {
                Name = "tipLabel",
                Text = T("tip"),
                Font = new Font("微软雅黑", 8),
                ForeColor = Color.Gray,
                Location = new Point(20, 460),
                Size = new Size(540, 40)
            };
            this.Controls.Add(tipLabel);
        }
        
        /// <summary>
        /// Re-applies translated text to the named controls after a language change; controls
        /// without a matching name, such as the separator panels and sendStatus, are left as they
        /// are.
        /// </summary>
        private void UpdateUILanguage()
        {
            this.Text = T("windowTitle");
            
            foreach (Control control in this.Controls)
            {
                switch (control.Name)
                {
                    case "titleLabel":
                        control.Text = T("title");
                        break;
                    case "descLabel":
                        control.Text = T("descLabel");
                        break;
                    case "contactLabel":
                        control.Text = T("contactLabel");
                        break;
                    case "collectButton":
                        control.Text = T("collectButton");
                        break;
                    case "collectStatus":
                        // Only the "not collected" state is re-translated, recognised by its
                        // OrangeRed colour or its text in either language; a "Collected N files"
                        // or "not found" status keeps the language it was written in.
                        if (control.ForeColor == Color.OrangeRed || control.Text.Contains("未收集") || control.Text.Contains("Not collected"))
                        {
                            control.Text = T("collectNotCollected");
                        }
                        break;
                    case "emailLabel":
                        control.Text = T("method1");
                        break;
                    case "emailButton":
                        control.Text = T("sendButton");
                        break;
                    case "submitButton":
                        control.Text = T("method2");
                        break;
                    case "tipLabel":
                        control.Text = T("tip");
                        break;
                    case "langLabel":
                        control.Text = T("langLabel");
                        break;
                }
            }
        }
        
        private void LangCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            ComboBox combo = sender as ComboBox;
            // SelectedIndex is -1 when nothing is selected, so that case is ignored; index 0 is
            // the first item (Chinese) and any other index means English.
            if (combo != null && combo.SelectedIndex >= 0)
            {
                currentLang = combo.SelectedIndex == 0 ? "zh" : "en";
                UpdateUILanguage();
            }
        }
        
        private void LoadEmailConfig()
        {
            // The password is read from the application settings at runtime and is null if the key
            // is absent; the send then fails inside the SMTP call and is reported through the
            // email handler's catch.
            emailConfig = new EmailConfig
            {
                smtpServer = "smtp.qq.com",
                smtpPort = 587,
                fromEmail = "feedback@support.example",
                fromPassword = ConfigurationManager.AppSettings["fromPassword"],
                toEmail = "feedback@support.example",
                enableSsl = true
            };
        }
        
        private void CollectButton_Click(object sender, EventArgs e)
        {
            // Resetting first means a repeat click replaces the previous collection instead of
            // appending duplicates.
            collectedFiles.Clear();
            int count = 0;
            
            try
            {
                string appDir = "";
                
                // Two candidate app folders are checked, one beneath and one beside this program's
                // base directory; Path.GetFullPath collapses the ".." segment in the second.
                string defaultPath1 = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DLSS5+MFG Enable"));
                string defaultPath2 = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "DLSS5+MFG Enable"));
                string currentDir = AppDomain.CurrentDomain.BaseDirectory;
                
                // Order of preference: the folder beneath the base directory, then the sibling
                // folder, then the base directory itself only if it already holds startup.log or
                // error.log; otherwise the first candidate is kept even though it does not exist,
                // so the warning message still shows a path.
                if (Directory.Exists(defaultPath1))
                {
                    appDir = defaultPath1;
                }
                else if (Directory.Exists(defaultPath2))
                {
                    appDir = defaultPath2;
                }
                else if (Directory.Exists(currentDir))
                {
                    if (File.Exists(Path.Combine(currentDir, "startup.log")) ||
                        File.Exists(Path.Combine(currentDir, "error.log")))
                    {
                        appDir = currentDir;
                    }
                    else
                    {
                        appDir = defaultPath1;
                    }
                }
                else
                {
                    appDir = defaultPath1;
                }
                
                if (Directory.Exists(appDir))
                {
                    // Only the top level is scanned, and .log files are listed before .txt files,
                    // which sets the order of the list shown to the user.
                    string[] logFiles = Directory.GetFiles(appDir, "*.log", SearchOption.TopDirectoryOnly);
                    string[] txtFiles = Directory.GetFiles(appDir, "*.txt", SearchOption.TopDirectoryOnly);
                    
                    foreach (string file in logFiles)
                    {
                        collectedFiles.Add(file);
                        count++;
                    }
                    
                    foreach (string file in txtFiles)
                    {
                        collectedFiles.Add(file);
                        count++;
                    }
                    
                    string backupDir = Path.Combine(appDir, "backup");
                    if (Directory.Exists(backupDir))
                    {
                        // The backup listing is written to a fixed name in the temp folder, so
                        // each collect overwrites the previous listing; it records only the names
                        // of the subfolders, e.g. two game folders give two "  - name" lines.
                        string backupInfoPath = Path.Combine(Path.GetTempPath(), "backup_info.txt");
                        string backupInfo = T("backupInfo");
                        foreach (string dir in Directory.GetDirectories(backupDir))
                        {
                            backupInfo += "  - " + Path.GetFileName(dir) + "\n";
                        }
                        File.WriteAllText(backupInfoPath, backupInfo);
                        collectedFiles.Add(backupInfoPath);
                        count++;
                    }
                }
                
                // A second source under the roaming application-data folder is searched
                // independently of whether the app folder was found, so count can be positive even
                // when appDir does not exist.
                string webUiDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "DLSSFrameGenEnabler");
                
                if (Directory.Exists(webUiDir))
                {
                    // Only these three named JSON files are taken, each only if present; other
                    // files in that folder are ignored apart from the .log files below.
                    string[] webUiFiles = new[] { "games.json", "games_webui_beta.json", "settings.json" };
                    foreach (string file in webUiFiles)
                    {
                        string filePath = Path.Combine(webUiDir, file);
                        if (File.Exists(filePath))
                        {
                            collectedFiles.Add(filePath);
                            count++;
                        }
                    }
                    
                    string[] webUiLogs = Directory.GetFiles(webUiDir, "*.log", SearchOption.TopDirectoryOnly);
                    foreach (string file in webUiLogs)
                    {
                        collectedFiles.Add(file);
                        count++;
                    }
                }
                
                // Assumes the status label exists; Find returns an empty array otherwise and
                // indexing it would throw into the catch below.
                Label collectStatus = this.Controls.Find("collectStatus", true)[0] as Label;
                // count always equals the number of paths added to collectedFiles in this run, so
                // zero means nothing was gathered from either source.
                if (count > 0)
                {
                    collectStatus.Text = T("collectCollected", count);
                    collectStatus.ForeColor = Color.Green;
                    
                    string fileList = "";
                    foreach (string file in collectedFiles)
                    {
                        fileList += "  - " + Path.GetFileName(file) + "\n";
                    }
                    MessageBox.Show(T("collectSuccessMsg", count, appDir, fileList), T("collectSuccessTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    collectStatus.Text = T("collectNotFound");
                    collectStatus.ForeColor = Color.Orange;
                    MessageBox.Show(T("collectWarnMsg", appDir), T("collectWarnTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // An exception part-way through leaves collectedFiles holding whatever was added
                // before it, and the status label is not updated.
                MessageBox.Show(T("collectError", ex.Message), T("errorTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Returns the path of a new zip in the temp folder, or null after showing a message when
        /// the description is empty or any file step fails; both send handlers stop on null.
        /// </summary>
        private string CreateFeedbackZip()
        {
            TextBox descTextBox = this.Controls.Find("descTextBox", true)[0] as TextBox;
            TextBox contactTextBox = this.Controls.Find("contactTextBox", true)[0] as TextBox;
            
            string description = descTextBox.Text.Trim();
            string contact = contactTextBox.Text.Trim();
            
            // Trimming first means a description of only spaces or newlines counts as empty and
            // blocks sending.
            if (string.IsNullOrEmpty(description))
            {
                MessageBox.Show(T("pleaseEnterDesc"), T("collectWarnTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            
            try
            {
                // The staging folder name has one-second resolution; CreateDirectory does nothing
                // if it already exists, so two builds within the same second share it.
                string tempDir = Path.Combine(Path.GetTempPath(), $"Feedback_{DateTime.Now:yyyyMMdd_HHmmss}");
                Directory.CreateDirectory(tempDir);
                
                string feedbackInfo = T("feedbackInfoTitle") + "\n==========\n\n";
                feedbackInfo += $"{T("submitTime")}{DateTime.Now:yyyy-MM-dd HH:mm:ss}\n";
                feedbackInfo += $"{T("contact")}{contact}\n\n";
                feedbackInfo += $"{T("desc")}\n{description}\n\n";
                feedbackInfo += $"{T("sysInfo")}\n";
                // These environment values go into the text file alongside the user's input, so
                // the recipient sees OS version, bitness, processor count and machine name.
                feedbackInfo += $"  {T("os")}{Environment.OSVersion}\n";
                feedbackInfo += $"  {T("is64bit")}{Environment.Is64BitOperatingSystem}\n";
                feedbackInfo += $"  {T("cpuCount")}{Environment.ProcessorCount}\n";
                feedbackInfo += $"  {T("machineName")}{Environment.MachineName}\n";
                
                // The description file name follows the current language, matching the file name
                // mentioned in that language's email body.
                string feedbackFileName = currentLang == "zh" ? "反馈信息.txt" : "feedback_info.txt";
                File.WriteAllText(Path.Combine(tempDir, feedbackFileName), feedbackInfo, Encoding.UTF8);
                
                foreach (string file in collectedFiles)
                {
                    if (File.Exists(file))
                    {
                        string destPath = Path.Combine(tempDir, Path.GetFileName(file));
                        // Files are flattened into one folder by file name with overwrite enabled,
                        // so two gathered files with the same name (e.g. a same-named log in both
                        // the app folder and the app-data folder) leave only the one copied last.
                        File.Copy(file, destPath, true);
                    }
                }
                
                string zipFileName = currentLang == "zh" ? "反馈" : "feedback";
                // The zip is written beside, not inside, the staging folder, since
                // CreateFromDirectory would otherwise be archiving its own output; an existing zip
                // with the same second-stamped name is deleted because CreateFromDirectory will
                // not overwrite.
                string zipPath = Path.Combine(Path.GetTempPath(), $"{zipFileName}_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }
                
                // Passing false stores the staged files at the zip root with no enclosing folder.
                ZipFile.CreateFromDirectory(tempDir, zipPath, CompressionLevel.Optimal, false);
                
                // The staging folder is removed only on success; if an earlier step throws, it
                // stays in the temp folder.
                Directory.Delete(tempDir, true);
                
                return zipPath;
            }
            catch (Exception ex)
            {
                MessageBox.Show(T("createZipError", ex.Message), T("errorTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }
        
        private async void EmailButton_Click(object sender, EventArgs e)
        {
            if (emailConfig == null)
            {
                MessageBox.Show(T("emailConfigError"), T("errorTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            
            // Building the zip also validates the description, so an empty description stops here
            // with its own warning.
            string zipPath = CreateFeedbackZip();
            if (zipPath == null)
            {
                return;
            }
            
            lastZipPath = zipPath;
            
            Button emailButton = sender as Button;
            Label sendStatus = this.Controls.Find("sendStatus", true)[0] as Label;
            
            try
            {
                if (emailButton != null)
                {
                    // Disabling the button while the send runs on a worker thread keeps a second
                    // click from starting a parallel send; the finally block re-enables it on
                    // success or failure.
                    emailButton.Enabled = false;
                }
                sendStatus.Text = T("sending");
                sendStatus.ForeColor = Color.Orange;
                
                // The blocking SMTP send runs off the UI thread; code after the await resumes on
                // the UI thread, so the label and message box updates are made there.
                await Task.Run(() =>
                {
                    using (var client = new SmtpClient(emailConfig.smtpServer, emailConfig.smtpPort))
                    {
                        client.EnableSsl = emailConfig.enableSsl;
                        // Authenticates as the sender address with the configured password, and
                        // the message is sent from and to the configured addresses.
                        client.Credentials = new NetworkCredential(emailConfig.fromEmail, emailConfig.fromPassword);
                        
                        using (var message = new MailMessage())
                        {
                            message.From = new MailAddress(emailConfig.fromEmail, T("emailFromName"));
                            message.To.Add(emailConfig.toEmail);
                            // The subject carries a minute-resolution timestamp and the body a
                            // second-resolution one, both taken at send time rather than from the
                            // zip name.
                            message.Subject = T("emailSubject", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                            message.Body = T("emailBody", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            message.IsBodyHtml = false;
                            
                            // The zip is attached by path, so it must still exist in the temp
                            // folder when Send runs.
                            Attachment attachment = new Attachment(zipPath);
                            message.Attachments.Add(attachment);
                            
                            client.Send(message);
                        }
                    }
                });
                
                sendStatus.Text = T("sendSuccess");
                sendStatus.ForeColor = Color.Green;
                MessageBox.Show(T("sendSuccessMsg"), T("sendSuccessTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                
                // The form is cleared only after success; on failure the description, contact and
                // collected list stay so the user can retry or save to the desktop instead.
                ClearForm();
            }
            catch (Exception ex)
            {
                // The exception text is shown both in the status label and the dialog, for example
                // for authentication or connection failures raised by Send.
                sendStatus.Text = T("sendFailed") + ex.Message;
                sendStatus.ForeColor = Color.Red;
                MessageBox.Show(T("sendFailedMsg", ex.Message), T("sendFailedTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (emailButton != null)
                {
                    emailButton.Enabled = true;
                }
            }
        }
        
        /// <summary>
        /// Builds the same zip as the email path and moves it to the desktop; nothing is sent over
        /// the network.
        /// </summary>
        private void SubmitButton_Click(object sender, EventArgs e)
        {
            string zipPath = CreateFeedbackZip();
            if (zipPath == null)
            {
                return;
            }
            
            try
            {
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string fileName = Path.GetFileName(zipPath);
                string destPath = Path.Combine(desktopPath, fileName);
                
                // An older file with the same timestamped name is deleted first because File.Move
                // will not replace an existing target.
                if (File.Exists(destPath))
                {
                    File.Delete(destPath);
                }
                // Moving rather than copying means the temp zip no longer exists afterwards, and
                // lastZipPath is updated to the desktop location.
                File.Move(zipPath, destPath);
                lastZipPath = destPath;
                
                // Only the file name is shown, not the full desktop path.
                MessageBox.Show(T("submitSuccessMsg", fileName), T("submitSuccessTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                
                ClearForm();
            }
            catch (Exception ex)
            {
                MessageBox.Show(T("saveError", ex.Message), T("errorTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Restores the form to its starting state; the OrangeRed colour set here is what
        /// UpdateUILanguage uses to recognise and re-translate the "not collected" status.
        /// </summary>
        private void ClearForm()
        {
            TextBox descTextBox = this.Controls.Find("descTextBox", true)[0] as TextBox;
            TextBox contactTextBox = this.Controls.Find("contactTextBox", true)[0] as TextBox;
            Control collectStatus = this.Controls.Find("collectStatus", true)[0] as Label;
            
            descTextBox.Text = "";
            contactTextBox.Text = "";
            collectedFiles.Clear();
            collectStatus.Text = T("collectNotCollected");
            collectStatus.ForeColor = Color.OrangeRed;
        }
    }
}
