// Stand-in for a NativeWebHost window runtime, where NativeWebHost has none (its Linux runtime
// is not served): the window is this console. It opens the page, then takes bridge calls typed on
// standard input, one a line, `handler [payload]`; `close` or the end of input closes it.
using NativeWebHost;

internal sealed class StandInWindowRuntime : IDesktopRuntime
{
    public void Run(NativeWebHostOptions options, IWebViewAdapterFactory adapterFactory, IDesktopApp desktopApp)
    {
        var adapter = adapterFactory.Create();
        adapter.InitializeAsync(new HostSurfaceDescriptor(HostSurfaceKind.Offscreen, 0, options.Width, options.Height), options, default).GetAwaiter().GetResult();
        desktopApp.OnStartAsync(adapter, default).GetAwaiter().GetResult();
        adapter.NavigateAsync(options.StartUrl, default).GetAwaiter().GetResult();
        Console.WriteLine($"[window] {options.Title}: type `handler [payload]` to call the page's bridge, `close` to close");
        while (Console.In.ReadLine() is { } line && line.Trim() != "close")
        {
            var call = line.Trim().Split(' ', 2, StringSplitOptions.TrimEntries);
            if (call[0].Length == 0) continue;
            Console.WriteLine("[window] " + ((StandInWebView)adapter.JsBridge).InvokeAsync(call[0], call.Length > 1 ? call[1] : null).GetAwaiter().GetResult());
        }
        Console.WriteLine("[window] closing");
        desktopApp.OnClosingAsync(default).GetAwaiter().GetResult();
        adapter.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
