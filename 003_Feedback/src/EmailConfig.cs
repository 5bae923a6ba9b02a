namespace Feedback
{
    /// <summary>The SMTP account the feedback mail is sent through (MainForm.LoadEmailConfig).</summary>
    public class EmailConfig
    {
        public string smtpServer;
        public int smtpPort;
        public string fromEmail;
        public string fromPassword;
        public string toEmail;
        public bool enableSsl;
    }
}
