// Focus handler registration for the product web instance: the keyboard focus moved back into
// the WebView, through the controller the Windows adapter keeps.
internal static class WebViewFocus
{
    public const string FocusHandler = "studio.window.focus";

    /// <summary>
    /// Set once an adapter without a controller has been recorded.
    /// </summary>
    private static int complained;

    public static void Register(NativeWebHost.IWebViewAdapter adapter, ProductLog log)
    {
        if (!System.OperatingSystem.IsWindows())
        {
            return;
        }
        // Answered on the bridge's own thread, the one the controller belongs to.
        adapter.JsBridge.RegisterHandler(FocusHandler, _ => System.Threading.Tasks.Task.FromResult(Focus(adapter, log)));
    }

    private static string Focus(NativeWebHost.IWebViewAdapter adapter, ProductLog log)
    {
        WebView2.ICoreWebView2Controller controller = ControllerOf(adapter);
        bool focused = false;
        if (controller is null)
        {
            if (System.Threading.Interlocked.Exchange(ref complained, 1) == 0)
            {
                log.Warn(
                    RecordPlace.Shell,
                    ShellSentence.FocusUnavailable,
                    $"[shell] the keyboard focus cannot be moved into the page: no controller could be reached through {adapter.GetType().FullName}.",
                    new RecordDetails { With = [("adapter", adapter.GetType().FullName)] });
            }
        }
        else
        {
            focused = !controller.MoveFocus(WebView2.COREWEBVIEW2_MOVE_FOCUS_REASON.COREWEBVIEW2_MOVE_FOCUS_REASON_PROGRAMMATIC).IsError;
        }
        return ProjectFileBridge.Json(writer => writer.WriteBoolean("focused", focused));
    }

    // Reached as ProjectFileDropBridge reaches the WebView: the adapter's own field.
    private static WebView2.ICoreWebView2Controller ControllerOf(NativeWebHost.IWebViewAdapter adapter)
    {
        System.Reflection.FieldInfo field = adapter.GetType().GetField("_controller", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        return (field?.GetValue(adapter) as DirectN.Extensions.Com.ComObject<WebView2.ICoreWebView2Controller>)?.Object;
    }
}
