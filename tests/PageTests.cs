using DLSSFrameGenEnabler_WinUI3.Services;
using WebUI.Beta;
using Xunit;

namespace Tests;

public class WebViewStandInTests
{
    [Fact]
    public void Page_ready_brings_appinfo_settings_and_games_back_through_the_stand_in()
    {
        TestUtil.RunForm(() => new MainForm(), async form =>
        {
            var web = TestUtil.Field<Microsoft.Web.WebView2.WinForms.WebView2>(form, "_web");
            for (int i = 0; i < 300 && web.CoreWebView2 == null; i++) await Task.Delay(100);
            Assert.NotNull(web.CoreWebView2);
            await Task.Delay(1500);
            await web.ExecuteScriptAsync("window.__got=[];chrome.webview.addEventListener('message',function(e){__got.push(e.data.type)});chrome.webview.postMessage({type:'ready'});");
            string got = "";
            for (int i = 0; i < 100 && !(got.Contains("appinfo") && got.Contains("settings") && got.Contains("games")); i++)
            {
                await Task.Delay(100);
                got = await web.ExecuteScriptAsync("JSON.stringify(window.__got)");
            }
            Assert.Contains("appinfo", got);
            Assert.Contains("settings", got);
            Assert.Contains("games", got);
        });
    }

    [Fact]
    public void English_start_draws_the_sm86_and_capture_forms_in_English()
    {
        try
        {
            TestUtil.RunForm(() => new MainForm(demoSm86: true, demoEnglish: true), async form =>
            {
                var web = TestUtil.Field<Microsoft.Web.WebView2.WinForms.WebView2>(form, "_web");
                string labels = "";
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
