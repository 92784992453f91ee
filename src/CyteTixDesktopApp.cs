using NativeWebHost;

/// <summary>
/// One application on the system webview: registers the bridges the studio page talks to, and
/// stops the server when the window closes.
/// </summary>
internal sealed class CyteTixDesktopApp : IDesktopApp
{
    private readonly ProductLog log;
    /// <summary>
    /// Null when nothing we know how to start could be reached; the window still opens because a
    /// studio without a backend is better than no window at all.
    /// </summary>
    private readonly BackendProcess? backend;

    public CyteTixDesktopApp(BackendProcess? backend, ProductLog log)
    {
        this.backend = backend;
        this.log = log;
    }

    /// <summary>
    /// Every registration here is synchronous, so the task returned is already complete.
    /// </summary>
    public Task OnStartAsync(IWebViewAdapter adapter, CancellationToken cancellationToken = default)
    {
        ProjectFileDropBridge.Register(adapter, log);
        ProjectFileBridge.Register(adapter.JsBridge, log);
        ProjectFileRecycleBridge.Register(adapter.JsBridge, log);
        ProjectFileRevealBridge.Register(adapter.JsBridge, log);
        ArrivingFiles.Register(adapter.JsBridge, log);
        UpdateCheckBridge.Register(adapter.JsBridge, log);
        WebViewFocus.Register(adapter, log);
        MinimumWindowHeight.Apply(log);
        return Task.CompletedTask;
    }

    public Task OnClosingAsync(CancellationToken cancellationToken = default)
    {
        RunningStudio.StepDown();
        log.Note(RecordPlace.Shell, ShellSentence.ApplicationClosing, null, null);
        // Null when no engine was started. Stop blocks the closing: up to 3 s for the engine to
        // end, then a kill, then up to 2 s for its exit to be recorded.
        backend?.Stop();
        return Task.CompletedTask;
    }
}
