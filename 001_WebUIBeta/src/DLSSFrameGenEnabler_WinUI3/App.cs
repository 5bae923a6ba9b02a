/*
 * Holds one app-wide flag, IsBeta, which starts out true and can be changed.
 */
namespace DLSSFrameGenEnabler_WinUI3
{
    public static class App
    {
        public static bool IsBeta { get; set; } = true;
    }
}
