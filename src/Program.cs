using NativeWebHost;
using NativeWebHost.Windows;

/// <summary>
/// The start: the sitting's log, the command line's files, the engine, then the window.
/// </summary>
internal static class Program
{
    internal static async Task Main(string[] args)
    {
        var log = ProductLog.Open(LogFolder.Resolve(Workspace.LocalData()));

        // Files for a studio that already runs are handed to it, and this start ends.
        var files = StartArguments.Files(args);
        if (files.Count > 0 && RunningStudio.HandOff(files)) return;
        ArrivingFiles.Add(files);
        RunningStudio.Lead(log);

        var baseDirectory = AppContext.BaseDirectory;
        var backend = DevServer.InsteadOfBackend(baseDirectory, log) is null
            ? BackendProcess.TryStart(baseDirectory, log, StartArguments.Rest(args))
            : null;
        var startUrl = DevServer.Find(baseDirectory, log)?.ToString()
            ?? (backend is not null ? $"http://127.0.0.1:{backend.Port}/" : "app://localhost/index.html");

        var builder = NativeWebApp.CreateBuilder(args)
            .Configure(options =>
            {
                options.Title = "CyteTix Studio";
                options.StartUrl = startUrl;
                options.CustomScheme = "app";
                options.ContentRootPath = Path.Combine(baseDirectory, "wwwroot");
            })
            .UseDesktopApp(new CyteTixDesktopApp(backend, log));
        builder = OperatingSystem.IsWindows()
            ? builder.UseAdapter(new NativeWebView2AdapterFactory()).UseRuntime(new Win32Runtime())
            : builder.UseAdapter(new StandInWebViewFactory()).UseRuntime(new StandInWindowRuntime());
        await builder.Build().RunAsync();
    }
}
