using System.Runtime.InteropServices;

/// <summary>
/// Keeps the studio window from being made lower than the page can lay itself out in: the
/// calling thread's top-level window is subclassed and answers WM_GETMINMAXINFO with the minimum.
/// </summary>
internal static class MinimumWindowHeight
{
    /// <summary>
    /// The lowest the studio window may be made, in pixels at 96 DPI.
    /// </summary>
    public const int Minimum = 600;

    private const uint WM_GETMINMAXINFO = 0x0024;
    private const int GWL_STYLE = -16;
    private const long WS_THICKFRAME = 0x00040000;
    private const uint GW_OWNER = 4;
    /// <summary>
    /// MINMAXINFO is five POINTs; ptMinTrackSize is the fourth, and its y follows its x.
    /// </summary>
    private const int MinTrackHeightOffset = 3 * 8 + 4;

    private delegate nint SubclassProc(nint window, uint message, nint wParam, nint lParam, nuint id, nuint data);
    private delegate bool EnumWindowsProc(nint window, nint data);

    /// <summary>
    /// Kept in a static field so the delegate stays alive as long as the window may call it.
    /// </summary>
    private static SubclassProc hold;

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(nint window, SubclassProc proc, nuint id, nuint data);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint threadId, EnumWindowsProc proc, nint data);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint window, uint command);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint window, int index);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint window);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    /// <summary>
    /// Called on the window's own thread, which a subclass must be set from.
    /// </summary>
    public static void Apply(ProductLog log)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var window = StudioWindow();
            if (window == 0)
            {
                log.Warn(RecordPlace.Shell, ShellSentence.MinimumHeightUnavailable, "[shell] the studio window could not be found on its own thread.");
                return;
            }
            hold ??= Hold;
            if (!SetWindowSubclass(window, hold, 1, 0))
            {
                log.Warn(RecordPlace.Shell, ShellSentence.MinimumHeightUnavailable, "[shell] the studio window could not be held to its minimum height.", new RecordDetails { With = [("minimum", Minimum)] });
            }
        }
        catch (Exception error)
        {
            log.Warn(RecordPlace.Shell, ShellSentence.MinimumHeightUnavailable, $"[shell] the studio window could not be held to its minimum height: {error.Message}", RecordDetails.FromError(error));
        }
    }

    /// <summary>
    /// The first resizable, unowned top-level window of the calling thread.
    /// </summary>
    private static nint StudioWindow()
    {
        nint found = 0;
        EnumThreadWindows(GetCurrentThreadId(), (window, _) =>
        {
            if (GetWindow(window, GW_OWNER) != 0 || (GetWindowLongPtr(window, GWL_STYLE) & WS_THICKFRAME) == 0) return true;
            found = window;
            return false;
        }, 0);
        return found;
    }

    private static nint Hold(nint window, uint message, nint wParam, nint lParam, nuint id, nuint data)
    {
        // The window's own answer comes first; the minimum only raises what it allows.
        var result = DefSubclassProc(window, message, wParam, lParam);
        if (message == WM_GETMINMAXINFO)
        {
            var dpi = GetDpiForWindow(window);
            var minimum = (int)(Minimum * (dpi == 0 ? 96 : dpi) / 96);
            if (Marshal.ReadInt32(lParam, MinTrackHeightOffset) < minimum) Marshal.WriteInt32(lParam, MinTrackHeightOffset, minimum);
        }
        return result;
    }
}
