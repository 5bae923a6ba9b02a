/*
 * Starts the main form in demo sm86 mode with English chosen and checks that its page draws the
 * config and capture labels in English. The finally block sets the shared translator back to
 * Chinese so later tests start from that language.
 */
using DLSSFrameGenEnabler_WinUI3.Services;
using WebUI.Beta;
using Xunit;

namespace Tests;

public class PageTests
{
    [Fact]
    public void English_start_draws_the_sm86_and_capture_forms_in_English()
    {
        try
        {
            TestUtil.RunForm(() => new MainForm(demoSm86: true, demoEnglish: true), async form =>
            {
                var web = TestUtil.Field<Microsoft.Web.WebView2.WinForms.WebView2>(form, "_web");
                string labels = "";
                // Polls every 100 ms, at most 300 times or about 30 seconds, until both labels
                // show. Rounds before the browser core exists are skipped, and each round posts
                // the capture state again before it reads the labels.
                for (int i = 0; i < 300 && !(labels.Contains("Max generated frames") && labels.Contains("Frame gen mode")); i++)
                {
                    await Task.Delay(100);
                    if (web.CoreWebView2 == null) continue;
                    TestUtil.Call(form, "PostCaptureState", false);
                    labels = await web.ExecuteScriptAsync("[].map.call(document.querySelectorAll('#panelBody label, #captureConfig label'), function (l) { return l.textContent; }).join('|')");
                }
                Assert.Contains("Max generated frames", labels);
                Assert.Contains("Frame gen mode", labels);
            });
        }
        finally { Translator.CurrentLanguage = AppLanguage.Chinese; }
    }
}
