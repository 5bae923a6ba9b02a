// Stand-in for the WebView2 runtime (Microsoft Edge WebView2) on systems that lack it: the
// Microsoft.Web.WebView2.Core types MainForm uses, rendered by Debian's headless chromium over the
// DevTools protocol. Windows builds use the real Microsoft.Web.WebView2 package instead.
using System.Diagnostics;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Allow }

    public enum CoreWebView2CapturePreviewImageFormat { Png }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success) { IsSuccess = success; }
        public bool IsSuccess { get; }
    }

    /// <summary>Finds chromium and keeps the user data folder it runs with.</summary>
    public class CoreWebView2Environment
    {
        internal string BrowserPath { get; private set; } = "";
        internal string UserDataFolder { get; private set; } = "";

        /// <summary>chromium from PATH, keeping its data in userDataFolder.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder)
        {
            string[] names = ["chromium", "chromium-browser", "google-chrome"];
            string browser = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).SelectMany(d => names.Select(n => Path.Combine(d, n))).FirstOrDefault(File.Exists)
                ?? throw new FileNotFoundException("chromium was not found (install Debian's chromium package)");
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment { BrowserPath = browser, UserDataFolder = userDataFolder });
        }
    }

    /// <summary>
    /// One chromium page driven over the DevTools protocol: virtual host mappings are served
    /// through Fetch interception, window.chrome.webview is injected into every document, and
    /// events are raised on the thread that created the control.
    /// </summary>
    public class CoreWebView2
    {
        private const string BridgeScript =
            "(function(){if(window.chrome&&window.chrome.webview)return;window.chrome=window.chrome||{};var ls=[];" +
            "window.chrome.webview={postMessage:function(m){window.__wv2post(JSON.stringify(m));}," +
            "addEventListener:function(t,h){if(t==='message')ls.push(h);}," +
            "removeEventListener:function(t,h){var i=ls.indexOf(h);if(i>=0)ls.splice(i,1);}};" +
            "window.__wv2dispatch=function(d){var ev={data:d};ls.slice().forEach(function(h){try{h(ev);}catch(e){console.error(e);}});};})();";

        private readonly Process _browser;
        private readonly ClientWebSocket _socket = new();
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private readonly Dictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
        private readonly Dictionary<string, string> _hosts = new(StringComparer.OrdinalIgnoreCase);
        private readonly SynchronizationContext _ui;
        private int _nextId;

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        internal event Action<byte[]>? FrameReceived;

        private CoreWebView2(Process browser, SynchronizationContext ui)
        {
            _browser = browser;
            _ui = ui;
        }

        internal static async Task<CoreWebView2> StartAsync(CoreWebView2Environment env, int width, int height)
        {
            string portFile = Path.Combine(env.UserDataFolder, "DevToolsActivePort");
            if (File.Exists(portFile)) File.Delete(portFile);
            var psi = new ProcessStartInfo(env.BrowserPath,
                "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking " +
                "--disable-component-update --disable-sync --hide-scrollbars --remote-debugging-port=0 " +
                $"\"--user-data-dir={env.UserDataFolder}\" --window-size={width},{height} about:blank")
            { UseShellExecute = false, RedirectStandardError = true };
            var browser = Process.Start(psi)!;
            browser.ErrorDataReceived += (_, _) => { };
            browser.BeginErrorReadLine();
            var core = new CoreWebView2(browser, SynchronizationContext.Current ?? new SynchronizationContext());
            AppDomain.CurrentDomain.ProcessExit += (_, _) => core.Close();
            string port = "";
            for (int i = 0; i < 300 && port.Length == 0; i++)
            {
                await Task.Delay(100);
                try { if (File.Exists(portFile)) port = File.ReadAllLines(portFile).FirstOrDefault() ?? ""; } catch { }
                if (browser.HasExited) throw new InvalidOperationException("chromium exited with code " + browser.ExitCode);
            }
            if (port.Length == 0) throw new TimeoutException("chromium did not open its DevTools port");
            using (var http = new HttpClient())
            {
                using var list = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/json/list"));
                var page = list.RootElement.EnumerateArray().First(t => t.GetProperty("type").GetString() == "page");
                await core._socket.ConnectAsync(new Uri(page.GetProperty("webSocketDebuggerUrl").GetString()!), CancellationToken.None);
            }
            _ = Task.Run(core.ReceiveLoopAsync);
            await core.SendAsync("Page.enable");
            await core.SendAsync("Runtime.enable");
            await core.SendAsync("Runtime.addBinding", new { name = "__wv2post" });
            await core.SendAsync("Page.addScriptToEvaluateOnNewDocument", new { source = BridgeScript });
            await core.ResizeAsync(width, height);
            return core;
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            _hosts[hostName] = folderPath;
            var patterns = _hosts.Keys.Select(h => new { urlPattern = "https://" + h + "/*" }).ToArray();
            _ = SendAsync("Fetch.enable", new { patterns });
        }

        public async void Navigate(string uri)
        {
            var result = await SendAsync("Page.navigate", new { url = uri });
            if (result.TryGetProperty("errorText", out var err) && err.GetString() is { Length: > 0 })
                Raise(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false)));
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            _ = SendAsync("Runtime.evaluate", new { expression = "window.__wv2dispatch&&window.__wv2dispatch(" + webMessageAsJson + ")" });
        }

        /// <summary>The script's result as JSON; "null" when it gives nothing.</summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var result = await SendAsync("Runtime.evaluate", new { expression = javaScript, returnByValue = true, awaitPromise = true });
            return result.TryGetProperty("result", out var r) && r.TryGetProperty("value", out var v) ? v.GetRawText() : "null";
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var result = await SendAsync("Page.captureScreenshot", new { format = "png" });
            byte[] data = Convert.FromBase64String(result.GetProperty("data").GetString()!);
            await imageStream.WriteAsync(data, 0, data.Length);
        }

        internal Task ResizeAsync(int width, int height) => Task.WhenAll(
            SendAsync("Emulation.setDeviceMetricsOverride", new { width = Math.Max(1, width), height = Math.Max(1, height), deviceScaleFactor = 1, mobile = false }),
            SendAsync("Page.startScreencast", new { format = "jpeg", quality = 85, maxWidth = Math.Max(1, width), maxHeight = Math.Max(1, height) }));

        internal Task Input(string method, object parameters) => SendAsync(method, parameters);

        internal void Close()
        {
            try { _socket.Abort(); } catch { }
            try { if (!_browser.HasExited) _browser.Kill(); } catch { }
        }

        internal async Task<JsonElement> SendAsync(string method, object? parameters = null)
        {
            var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            int id;
            lock (_pending) { id = ++_nextId; _pending[id] = tcs; }
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = parameters ?? new { } });
            await _sendLock.WaitAsync();
            try { await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { _sendLock.Release(); }
            return await tcs.Task;
        }

        private async Task ReceiveLoopAsync()
        {
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            try
            {
                while (_socket.State == WebSocketState.Open)
                {
                    var r = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    using var doc = JsonDocument.Parse(message.ToArray());
                    message.SetLength(0);
                    Dispatch(doc.RootElement.Clone());
                }
            }
            catch { }
            lock (_pending)
                foreach (var t in _pending.Values) t.TrySetException(new InvalidOperationException("chromium closed the DevTools connection"));
        }

        private void Dispatch(JsonElement msg)
        {
            if (msg.TryGetProperty("id", out var idEl))
            {
                TaskCompletionSource<JsonElement>? tcs;
                lock (_pending) { _pending.TryGetValue(idEl.GetInt32(), out tcs); _pending.Remove(idEl.GetInt32()); }
                if (msg.TryGetProperty("error", out var error)) tcs?.TrySetException(new InvalidOperationException(error.GetProperty("message").GetString()));
                else tcs?.TrySetResult(msg.TryGetProperty("result", out var res) ? res : default);
                return;
            }
            var p = msg.TryGetProperty("params", out var pp) ? pp : default;
            switch (msg.GetProperty("method").GetString())
            {
                case "Runtime.bindingCalled" when p.GetProperty("name").GetString() == "__wv2post":
                    string json = p.GetProperty("payload").GetString() ?? "null";
                    Raise(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json)));
                    break;
                case "Page.loadEventFired":
                    Raise(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true)));
                    break;
                case "Page.screencastFrame":
                    _ = SendAsync("Page.screencastFrameAck", new { sessionId = p.GetProperty("sessionId").GetInt32() });
                    FrameReceived?.Invoke(Convert.FromBase64String(p.GetProperty("data").GetString()!));
                    break;
                case "Fetch.requestPaused":
                    _ = ServeAsync(p.GetProperty("requestId").GetString()!, p.GetProperty("request").GetProperty("url").GetString()!);
                    break;
            }
        }

        /// <summary>Answers a request for a mapped host from its folder: 200 with the file, or 404.</summary>
        private Task ServeAsync(string requestId, string url)
        {
            var uri = new Uri(url);
            string file = "";
            if (_hosts.TryGetValue(uri.Host, out var folder))
            {
                string root = Path.GetFullPath(folder);
                file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
                if (!file.StartsWith(root, StringComparison.Ordinal)) file = "";
            }
            if (file.Length == 0 || !File.Exists(file))
                return SendAsync("Fetch.fulfillRequest", new { requestId, responseCode = 404, body = Convert.ToBase64String(Encoding.UTF8.GetBytes("Not found")) });
            string type = Path.GetExtension(file).ToLowerInvariant() switch
            {
                ".html" or ".htm" => "text/html; charset=utf-8",
                ".js" => "text/javascript; charset=utf-8",
                ".css" => "text/css; charset=utf-8",
                ".json" => "application/json",
                ".png" => "image/png",
                ".svg" => "image/svg+xml",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".ico" => "image/x-icon",
                _ => "application/octet-stream"
            };
            return SendAsync("Fetch.fulfillRequest", new
            {
                requestId,
                responseCode = 200,
                responseHeaders = new[] { new { name = "Content-Type", value = type } },
                body = Convert.ToBase64String(File.ReadAllBytes(file))
            });
        }

        private void Raise(Action action) => _ui.Post(_ => action(), null);
    }
}
