// Stand-in for the WebView2 runtime (Microsoft Edge WebView2) on systems that lack it: the WinForms
// control shows the frames headless chromium sends (DevTools screencast) and passes mouse and
// keyboard input back to the page. Windows builds use the real Microsoft.Web.WebView2 package.
using System.Drawing;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Image? _frame;
        private int _clicks;
        private DateTime _lastDown;

        public WebView2()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
        }

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get => BackColor;
            // Any color that is not fully opaque is silently dropped in this stub, unlike the real
            // WebView2 control, which also accepts a fully transparent color for a see-through
            // background.
            set { if (value.A == 255) BackColor = value; }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 != null) return;
            var core = await CoreWebView2.StartAsync(environment, Math.Max(1, Width), Math.Max(1, Height));
            core.FrameReceived += OnFrame;
            CoreWebView2 = core;
        }

        public Task<string> ExecuteScriptAsync(string script) =>
            CoreWebView2?.ExecuteScriptAsync(script) ?? throw new InvalidOperationException("CoreWebView2 is not initialized");

        private void OnFrame(byte[] jpeg)
        {
            Image image;
            try
            {
                using var decoded = Image.FromStream(new MemoryStream(jpeg));
                image = new Bitmap(decoded);
            }
            catch { return; }
            if (!IsHandleCreated || IsDisposed) return;
            BeginInvoke(new Action(() =>
            {
                var old = _frame;
                _frame = image;
                old?.Dispose();
                Invalidate();
            }));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            if (_frame != null) e.Graphics.DrawImage(_frame, 0, 0, _frame.Width, _frame.Height);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (CoreWebView2 != null && Width > 0 && Height > 0) _ = CoreWebView2.ResizeAsync(Width, Height);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            _clicks = (DateTime.UtcNow - _lastDown).TotalMilliseconds < SystemInformation.DoubleClickTime ? _clicks + 1 : 1;
            _lastDown = DateTime.UtcNow;
            Mouse("mousePressed", e, _clicks);
        }

        protected override void OnMouseUp(MouseEventArgs e) => Mouse("mouseReleased", e, _clicks);

        protected override void OnMouseMove(MouseEventArgs e) => Mouse("mouseMoved", e, 0);

        protected override void OnMouseWheel(MouseEventArgs e) =>
            CoreWebView2?.Input("Input.dispatchMouseEvent", new { type = "mouseWheel", x = e.X, y = e.Y, deltaX = 0, deltaY = -e.Delta });

        private void Mouse(string type, MouseEventArgs e, int clickCount)
        {
            string button = e.Button switch { MouseButtons.Left => "left", MouseButtons.Right => "right", MouseButtons.Middle => "middle", _ => "none" };
            CoreWebView2?.Input("Input.dispatchMouseEvent", new { type, x = e.X, y = e.Y, button, clickCount });
        }

        protected override bool IsInputKey(Keys keyData) => true;

        protected override void OnKeyDown(KeyEventArgs e) => Key("rawKeyDown", e);

        protected override void OnKeyUp(KeyEventArgs e) => Key("keyUp", e);

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (!char.IsControl(e.KeyChar) || e.KeyChar == '\r')
                CoreWebView2?.Input("Input.dispatchKeyEvent", new { type = "char", text = e.KeyChar.ToString() });
        }

        private void Key(string type, KeyEventArgs e)
        {
            int modifiers = (e.Alt ? 1 : 0) | (e.Control ? 2 : 0) | (e.Shift ? 8 : 0);
            string key = e.KeyCode switch
            {
                Keys.Back => "Backspace", Keys.Delete => "Delete", Keys.Enter => "Enter", Keys.Tab => "Tab", Keys.Escape => "Escape",
                Keys.Left => "ArrowLeft", Keys.Right => "ArrowRight", Keys.Up => "ArrowUp", Keys.Down => "ArrowDown",
                Keys.Home => "Home", Keys.End => "End", _ => e.KeyCode.ToString()
            };
            CoreWebView2?.Input("Input.dispatchKeyEvent", new { type, modifiers, windowsVirtualKeyCode = e.KeyValue, key });
        }

        protected override void Dispose(bool disposing)
        {
            CoreWebView2?.Close();
            _frame?.Dispose();
            base.Dispose(disposing);
        }
    }
}
