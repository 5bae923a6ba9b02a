// Stand-in for Control.DeviceDpi, which Mono's WinForms (6.8) lacks: without it
// MainForm.OnHandleCreated fails to compile at run time, and Mono then ends the message loop as
// soon as the window loads. Compiled only into non-Windows builds; it gives the screen's DPI.
namespace WebUI.Beta;

public partial class MainForm
{
    private new int DeviceDpi
    {
        get
        {
            using var g = CreateGraphics();
            return (int)Math.Round(g.DpiX);
        }
    }
}
