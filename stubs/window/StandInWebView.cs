// Stand-in for a NativeWebHost WebView adapter and its JavaScript bridge, where NativeWebHost has
// no runtime: the page is the console. Navigating prints the address (and, for http, the answer to
// a GET of it); a call typed into StandInWindowRuntime reaches the registered handler as the
// page's nativeWeb.invoke would; events posted to the page are printed.
using NativeWebHost;

internal sealed class StandInWebView : IWebViewAdapter, IJsBridge
{
    public const string Id = "stand-in";

    private readonly Dictionary<string, Func<string, Task<string>>> handlers = new(StringComparer.Ordinal);

    public string AdapterId => Id;
    public BrowserCapabilities Capabilities { get; } = new() { EngineName = Id, SupportsJsBridge = true };
    public IJsBridge JsBridge => this;

    public Task InitializeAsync(HostSurfaceDescriptor surface, NativeWebHostOptions options, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task InitializeAsync(nint hostHandle, NativeWebHostOptions options, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public async Task NavigateAsync(string url, CancellationToken cancellationToken = default)
    {
        Console.WriteLine($"[window] page {url}");
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            using var http = new HttpClient();
            using var answer = await http.GetAsync(url, cancellationToken);
            Console.WriteLine($"[window] GET {url}: {(int)answer.StatusCode} {answer.ReasonPhrase}");
        }
        catch (HttpRequestException error)
        {
            Console.WriteLine($"[window] GET {url} failed: {error.Message}");
        }
    }

    public void Resize(int width, int height) { }

    public void RegisterHandler(string name, Func<string, Task<string>> handler) => handlers[name] = handler;

    /// <summary>
    /// What the page would be answered: the handler's result, or an error as the real bridge gives one.
    /// </summary>
    public async Task<string> InvokeAsync(string name, string payload)
    {
        if (!handlers.TryGetValue(name, out var handler)) return $"error: No JS bridge handler named '{name}' is registered.";
        try
        {
            return await handler(payload);
        }
        catch (Exception error)
        {
            return $"error: {error.Message}";
        }
    }

    public Task PostMessageAsync(string eventName, string jsonPayload)
    {
        Console.WriteLine($"[window] event {eventName} {jsonPayload}");
        return Task.CompletedTask;
    }

    public Task<string> ExecuteScriptAsync(string script, CancellationToken cancellationToken = default) => throw new NotSupportedException("the stand-in page runs no script");

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
