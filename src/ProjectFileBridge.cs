// Load and folder dialog handler registration for the product web instance,
// and the JSON both sides of every files bridge speak.
internal static class ProjectFileBridge
{
    public const string LoadHandler = "studio.files.load";
    public const string ChooseFolderHandler = "studio.files.chooseFolder";
    public const string DialogResultHandler = "studio.files.dialogResult";

    public static void Register(NativeWebHost.IJsBridge bridge, ProductLog log)
    {
        if (!System.OperatingSystem.IsWindows())
        {
            return;
        }
        // One dialog at a time for both handlers; the page polls dialogResult with its ticket.
        WindowsFileDialog dialog = new(log);

        bridge.RegisterHandler(LoadHandler, _ => System.Threading.Tasks.Task.FromResult(
            dialog.Start("Load Project", ShellSentence.OpenDialogFailed, owner => LoadDialog.Show(owner, log))));
        bridge.RegisterHandler(ChooseFolderHandler, _ => System.Threading.Tasks.Task.FromResult(
            dialog.Start("Choose Folder", ShellSentence.FolderDialogFailed, owner => ChooseFolder(owner, log))));
        bridge.RegisterHandler(DialogResultHandler, payload => System.Threading.Tasks.Task.FromResult(dialog.Result(TicketOf(payload))));
    }

    // Opens where a project was last chosen; a cancel is no choice, a refusal an error.
    private static DialogAnswer ChooseFolder(nint owner, ProductLog log)
    {
        string folder = CyteTix.Desktop.Win32FileDialog.PickFolder(
            owner, "Choose Folder", System.Linq.Enumerable.FirstOrDefault(CyteTix.Desktop.WindowsMemory.RecentEhspFolders()), out int code);
        if (folder is not null)
        {
            return new DialogAnswer(folder);
        }
        if (code == 0)
        {
            return default;
        }
        string reason = $"The folder dialog failed with code 0x{code:X8}";
        log.Warn(RecordPlace.Shell, ShellSentence.FolderDialogFailed, "[shell] " + reason, new RecordDetails { With = [("code", code)] });
        return new DialogAnswer(null, reason);
    }

    // One JSON object, its members written by the callback.
    public static string Json(System.Action<System.Text.Json.Utf8JsonWriter> write)
    {
        System.IO.MemoryStream buffer = new();
        using (System.Text.Json.Utf8JsonWriter writer = new(buffer))
        {
            writer.WriteStartObject();
            write(writer);
            writer.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(buffer.ToArray());
    }

    // A top-level string property; null for any other kind, a missing one, or text that is not
    // a JSON object.
    public static string StringOf(string json, string name)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(json);
            System.Text.Json.JsonElement root = doc.RootElement;
            return root.ValueKind == System.Text.Json.JsonValueKind.Object
                && root.TryGetProperty(name, out System.Text.Json.JsonElement value)
                && value.ValueKind == System.Text.Json.JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    // The page sends the ticket as a bare JSON string or as {"ticket":…}.
    public static string TicketOf(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }
        try
        {
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(payload);
            System.Text.Json.JsonElement ticket = doc.RootElement;
            // An object gives its ticket member; the bare string is the ticket itself.
            if (ticket.ValueKind == System.Text.Json.JsonValueKind.Object && !ticket.TryGetProperty("ticket", out ticket))
            {
                return null;
            }
            return ticket.ValueKind == System.Text.Json.JsonValueKind.String ? ticket.GetString() : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
