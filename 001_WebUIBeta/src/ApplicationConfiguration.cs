namespace WebUI.Beta;

/// <summary>
/// The start-up configuration that newer WinForms SDKs generate: visual styles on, GDI+ text
/// rendering off.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
