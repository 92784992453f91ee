// Update check handler registration for the product web instance: the feed named by
// NORREMEX_HMI_UPDATE_URL against the version that runs.
internal static class UpdateCheckBridge
{
    public const string CheckHandler = "studio.update.check";
    private const string Variable = "NORREMEX_HMI_UPDATE_URL";

    /// <summary>
    /// One client serves every check. The 10-second timeout turns a stalled feed into an exception,
    /// which the catch below answers as an unreadable feed.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = System.TimeSpan.FromSeconds(10) };

    public static void Register(NativeWebHost.IJsBridge bridge, ProductLog log)
    {
        // The payload from the page is ignored.
        bridge.RegisterHandler(CheckHandler, _ => Check(log));
    }

    private static async System.Threading.Tasks.Task<string> Check(ProductLog log)
    {
        // The same version the workspace mirror goes by.
        string running = typeof(Workspace).Assembly.GetName().Version?.ToString() ?? "0";
        string address = System.Environment.GetEnvironmentVariable(Variable);
        // An unset or blank address is answered as an error but not recorded; NoAddressIsAnError
        // expects an empty record.
        if (string.IsNullOrWhiteSpace(address))
        {
            return ProjectFileBridge.Json(writer =>
            {
                writer.WriteString("running", running);
                writer.WriteString("error", "no update address is set");
            });
        }
        try
        {
            string feed = await Http.GetStringAsync(address);
            // System.Version counts a missing part as lower than 0, so a feed saying 1.0.0 is
            // older than a running 1.0.0.0.
            string latest = ProjectFileBridge.StringOf(feed, "version");
            // A feed without a readable version is a feed that cannot be read.
            bool newer = System.Version.Parse(latest) > System.Version.Parse(running);
            return ProjectFileBridge.Json(writer =>
            {
                writer.WriteString("running", running);
                writer.WriteString("latest", latest);
                writer.WriteBoolean("newer", newer);
                writer.WriteString("url", ProjectFileBridge.StringOf(feed, "url"));
            });
        }
        catch (System.Exception error)
        {
            // The address and the exception text go only into the record; the page gets a fixed
            // message.
            log.Warn(RecordPlace.Shell, ShellSentence.UpdateCheckFailed, $"[shell] the update feed at {address} could not be read: {error.Message}", RecordDetails.FromError(error));
            return ProjectFileBridge.Json(writer =>
            {
                writer.WriteString("running", running);
                writer.WriteString("error", "the update feed could not be read");
            });
        }
    }
}
