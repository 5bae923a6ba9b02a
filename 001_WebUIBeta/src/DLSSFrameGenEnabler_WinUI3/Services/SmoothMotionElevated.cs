namespace DLSSFrameGenEnabler_WinUI3.Services
{
    /// <summary>The elevated child's command lines (--smooth-apply-elevated / --smooth-reset-elevated).</summary>
    public static class SmoothMotionElevated
    {
        public static bool TryHandle(string[] args) => false;
    }
}
