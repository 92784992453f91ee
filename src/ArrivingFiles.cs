// Project files that arrive while the studio runs: from the command line, a drop on the window or
// a later start. They wait here until the page takes them.
internal static class ArrivingFiles
{
    public const string ArrivingHandler = "studio.files.arriving";
    public const string ArrivedEvent = "studio.files.arrived";

    private static readonly object gate = new();
    private static readonly System.Collections.Generic.List<string> queued = new();
    /// <summary>
    /// The page's bridge, once one is registered; until then files only wait.
    /// </summary>
    private static NativeWebHost.IJsBridge page;
    private static ProductLog pageLog;

    public static void Add(System.Collections.Generic.IEnumerable<string> paths)
    {
        NativeWebHost.IJsBridge bridge;
        ProductLog log;
        lock (gate)
        {
            queued.AddRange(paths);
            bridge = page;
            log = pageLog;
        }
        if (bridge is not null)
        {
            _ = Announce(bridge, log);
        }
    }

    public static void Register(NativeWebHost.IJsBridge bridge, ProductLog log)
    {
        lock (gate)
        {
            page = bridge;
            pageLog = log;
        }
        bridge.RegisterHandler(ArrivingHandler, _ => System.Threading.Tasks.Task.FromResult(Take()));
    }

    // Every queued path, once: the queue is empty afterwards.
    private static string Take()
    {
        string[] paths;
        lock (gate)
        {
            paths = queued.ToArray();
            queued.Clear();
        }
        return ProjectFileBridge.Json(writer => WindowsRecycle.WriteList(writer, "paths", paths));
    }

    // Tells the page to take them; nothing waits on this.
    private static async System.Threading.Tasks.Task Announce(NativeWebHost.IJsBridge bridge, ProductLog log)
    {
        try
        {
            await bridge.PostMessageAsync(ArrivedEvent, "{}");
        }
        catch (System.Exception error)
        {
            log.Warn(RecordPlace.Shell, ShellSentence.ArrivedPostFailed, $"[shell] the page could not be told that files arrived: {error.Message}", RecordDetails.FromError(error));
        }
    }
}
