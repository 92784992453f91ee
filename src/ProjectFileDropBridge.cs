// Dropping project files on the running window: the drop travels as additional
// objects of the browser's web-message event; the bridge handler registered
// under the same name only answers with an empty object.
internal static class ProjectFileDropBridge
{
    /// <summary>
    /// The name the page puts in its web message's "handler" field. OnMessage ignores every message
    /// whose handler differs, and Register also registers a bridge handler under this name that
    /// only answers "{}".
    /// </summary>
    public const string DroppedHandler = "studio.files.dropped";

    /// <summary>
    /// Cap on the additional objects read from one message. A drop of 100 files reads indices 0 to
    /// 63, and the remaining 36 are skipped without a log entry.
    /// </summary>
    private const uint Most = 64u;

    /// <summary>
    /// Set only after add_WebMessageReceived succeeds. It is volatile so that a read through Hooked
    /// on another thread sees the write.
    /// </summary>
    private static volatile bool hooked;
    /// <summary>
    /// Held in a static field so the delegate handed to the WebView stays referenced after Register
    /// returns.
    /// </summary>
    private static WebView2.Utilities.CoreWebView2WebMessageReceivedEventHandler handler;

    public static bool Hooked { get { return hooked; } }

    public static void Register(NativeWebHost.IWebViewAdapter adapter, ProductLog log)
    {
        // On non-Windows hosts nothing is registered, not even the bridge handler, and Hooked
        // stays false.
        if (!System.OperatingSystem.IsWindows())
        {
            return;
        }
        // Registered before the WebView is reached, so the page's call under this name is answered
        // even when hooking the event fails.
        adapter.JsBridge.RegisterHandler(DroppedHandler, _ => System.Threading.Tasks.Task.FromResult("{}"));
        try
        {
            WebView2.ICoreWebView2 browser = WebViewOf(adapter);
            if (browser is null)
            {
                log.Warn(
                    RecordPlace.Shell,
                    ShellSentence.DropUnavailable,
                    $"[shell] files dropped on the window cannot be opened: the WebView could not be reached through {adapter.GetType().FullName}.",
                    new RecordDetails { With = [("adapter", adapter.GetType().FullName)] });
                return;
            }
            handler = new WebView2.Utilities.CoreWebView2WebMessageReceivedEventHandler((_, args) => OnMessage(args, log));
            WebView2.EventRegistrationToken token = default;
            // WebView2 reports failure as an HRESULT, not an exception, so it is checked here. On
            // error, hooked stays false and drops are never read.
            DirectN.HRESULT hr = browser.add_WebMessageReceived(handler, ref token);
            if (hr.IsError)
            {
                log.Warn(
                    RecordPlace.Shell,
                    ShellSentence.DropUnavailable,
                    $"[shell] files dropped on the window cannot be opened: the WebView answered 0x{hr.Value:X8}.",
                    new RecordDetails { With = [("hresult", $"0x{hr.Value:X8}")] });
                return;
            }
            hooked = true;
        }
        catch (System.Exception error)
        {
            // Covers reflection and COM exceptions alike. Hooked stays false, and the bridge
            // handler registered above stays in place.
            log.Warn(RecordPlace.Shell, ShellSentence.DropUnavailable, $"[shell] files dropped on the window cannot be opened: {error}", RecordDetails.FromError(error));
        }
    }

    // The NativeWebHost windows runtime keeps the WebView it creates on the
    // adapter; nothing else in the supported surface reaches WebView2 events.
    private static WebView2.ICoreWebView2 WebViewOf(NativeWebHost.IWebViewAdapter adapter)
    {
        // The runtime's private field, read by name. If it is absent or holds another type, the
        // null-conditional and as chain yield null, which Register logs as unreachable.
        System.Reflection.FieldInfo field = adapter.GetType().GetField("_webView", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        return (field?.GetValue(adapter) as DirectN.Extensions.Com.ComObject<WebView2.ICoreWebView2>)?.Object;
    }

    private static void OnMessage(WebView2.ICoreWebView2WebMessageReceivedEventArgs args, ProductLog log)
    {
        try
        {
            // A message that is not a string, such as JSON posted as an object, is ignored
            // silently.
            if (args.TryGetWebMessageAsString(out DirectN.PWSTR message).IsError)
            {
                return;
            }
            if (ProjectFileBridge.StringOf(TextOf(message), "handler") != DroppedHandler)
            {
                return;
            }
            uint count = 0u;
            // Event args without the second interface carry no additional objects, so such a drop
            // is ignored. Each failed COM call also ends the handling quietly.
            if (args is not WebView2.ICoreWebView2WebMessageReceivedEventArgs2 with2 || with2.get_AdditionalObjects(out WebView2.ICoreWebView2ObjectCollectionView objects).IsError || objects is null || objects.get_Count(ref count).IsError)
            {
                return;
            }
            System.Collections.Generic.List<string> paths = new();
            for (uint index = 0u; index < count && index < Most; index++)
            {
                // Objects that are not files are skipped one by one, so the remaining files in the
                // drop are still taken.
                if (objects.GetValueAtIndex(index, out DirectN.IUnknown value).IsError || value is not WebView2.ICoreWebView2File file)
                {
                    continue;
                }
                if (!file.get_Path(out DirectN.PWSTR at).IsError)
                {
                    // TextOf frees the path buffer. Null and empty paths are dropped by the check
                    // below.
                    string path = TextOf(at);
                    if (path is { Length: > 0 })
                    {
                        paths.Add(path);
                    }
                }
            }
            if (paths.Count > 0)
            {
                // Handed off, so the message handler never waits on it.
                _ = System.Threading.Tasks.Task.Run(() =>
                {
                    // This runs on a pool thread after OnMessage has returned, so its failures
                    // need their own catch and are logged as DropFailed.
                    try { ArrivingFiles.Add(paths); }
                    catch (System.Exception error)
                    {
                        log.Warn(RecordPlace.Shell, ShellSentence.DropFailed, $"[shell] files dropped on the window could not be taken: {error}", RecordDetails.FromError(error));
                    }
                });
            }
        }
        catch (System.Exception error)
        {
            log.Warn(RecordPlace.Shell, ShellSentence.DropFailed, $"[shell] files dropped on the window could not be read: {error}", RecordDetails.FromError(error));
        }
    }

    /// <summary>
    /// Takes ownership of the string. It copies the string out, then frees it with FreeCoTaskMem
    /// even if the copy throws, so each PWSTR must pass through here exactly once. A null pointer
    /// returns null and frees nothing.
    /// </summary>
    private static string TextOf(DirectN.PWSTR value)
    {
        if (value.Value == System.IntPtr.Zero)
        {
            return null;
        }
        try
        {
            return System.Runtime.InteropServices.Marshal.PtrToStringUni(value.Value);
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(value.Value);
        }
    }
}
