/// <summary>
/// The Vite dev server that can back the desktop window while it is being worked on. This build
/// uses none, so both lookups answer that there is nothing to use.
/// </summary>
internal static class DevServer
{
    private const string Variable = "NORREMEX_HMI_DEV_URL";
    private static readonly Uri Default = new("http://127.0.0.1:5173/");
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Always null, whatever folder and log are given.
    /// </summary>
    public static Uri? Find(string baseDirectory, ProductLog log)
    {
        return null;
    }

    /// <summary>
    /// Always null as well.
    /// </summary>
    public static Uri? InsteadOfBackend(string baseDirectory, ProductLog log)
    {
        return null;
    }
}
