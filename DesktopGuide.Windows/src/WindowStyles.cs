namespace DesktopGuide.Windows;
using static Native;

/// <summary>
/// Native window styles for the app's own windows. Each method acts on Windows only and returns
/// at once elsewhere, so headless and X11 runs of the same windows work.
/// </summary>
public static class WindowStyles
{
    private static readonly nint Topmost = -1;

    public static void EnableDpiAwareness()
    {
        if (!OperatingSystem.IsWindows()) return;
        // -4 is DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2: window rectangles, cursor positions and
        // captures then all speak physical screen pixels. It fails harmlessly when already set.
        SetProcessDpiAwarenessContext(-4);
    }

    /// <summary>Click-through, never activated, topmost and left out of screen capture.</summary>
    public static void ConfigureOverlay(nint handle)
    {
        if (!OperatingSystem.IsWindows()) return;
        var style = (uint)GetWindowLongPtrW(handle, GWL_EXSTYLE);
        SetWindowLongPtrW(handle, GWL_EXSTYLE, (nint)(style | WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST));
        // A window that just became layered stays invisible until its layered attributes are set;
        // full alpha keeps its own per-pixel transparency.
        if ((style & WS_EX_LAYERED) == 0) SetLayeredWindowAttributes(handle, 0, 255, LWA_ALPHA);
        SetWindowDisplayAffinity(handle, WDA_EXCLUDEFROMCAPTURE);
        SetWindowPos(handle, Topmost, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_FRAMECHANGED);
    }

    /// <summary>Topmost and left out of screen capture.</summary>
    public static void ConfigureApproval(nint handle)
    {
        if (!OperatingSystem.IsWindows()) return;
        SetWindowDisplayAffinity(handle, WDA_EXCLUDEFROMCAPTURE);
        SetWindowPos(handle, Topmost, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE);
    }

    /// <summary>
    /// Lets recordings and screen sharing show the window. Returns whether Windows accepted it;
    /// elsewhere nothing hides windows from recordings, so the answer is true.
    /// </summary>
    public static bool ShowInRecordings(nint handle) => !OperatingSystem.IsWindows() || SetWindowDisplayAffinity(handle, WDA_NONE);
}
