// Recycle bridge handler registration for the product web instance.
internal static class ProjectFileRecycleBridge
{
    public const string RecyclableHandler = "studio.files.recyclable";
    public const string RecycleHandler = "studio.files.recycle";
    public const string ResultHandler = "studio.files.recycleResult";

    public static void Register(NativeWebHost.IJsBridge bridge, ProductLog log)
    {
        if (!System.OperatingSystem.IsWindows())
        {
            return;
        }
        WindowsRecycle recycle = new(log);

        // Runs on the thread pool, since checking existence and bin room touches the disk.
        bridge.RegisterHandler(RecyclableHandler, payload => System.Threading.Tasks.Task.Run(() => Recyclable(PathsOf(payload))));
        bridge.RegisterHandler(RecycleHandler, payload => System.Threading.Tasks.Task.FromResult(recycle.Start(PathsOf(payload))));
        bridge.RegisterHandler(ResultHandler, payload => System.Threading.Tasks.Task.FromResult(recycle.Result(ProjectFileBridge.TicketOf(payload))));
    }

    // Sorts the paths for the page: recyclable, without room in the Recycle
    // Bin, missing, and refused. Missing and refused are inert.
    internal static string Recyclable(string[] paths)
    {
        // refused and missing keep the page's order and any duplicates.
        string[] refused = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Where(paths, path => !IsNameable(path)));
        string[] missing = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Where(paths, path => IsNameable(path) && !System.IO.File.Exists(path)));
        // Except also removes duplicates, case-blind: C:\a.ehsp and c:\A.EHSP listed together
        // leave one entry here.
        string[] present = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Except(
                System.Linq.Enumerable.Except(paths, refused, System.StringComparer.OrdinalIgnoreCase),
                missing,
                System.StringComparer.OrdinalIgnoreCase));
        // Bin room is asked only for files that exist.
        string[] noBin = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Where(present, path => !Win32Recycle.HasRoomInRecycleBin(path)));
        string[] yes = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Except(present, noBin, System.StringComparer.OrdinalIgnoreCase));
        return ProjectFileBridge.Json(writer =>
        {
            WindowsRecycle.WriteList(writer, "recyclable", yes);
            WindowsRecycle.WriteList(writer, "noBin", noBin);
            WindowsRecycle.WriteList(writer, "missing", missing);
            WindowsRecycle.WriteList(writer, "refused", refused);
        });
    }

    internal static string[] PathsOf(string payload)
    {
        // Empty or malformed payloads, and objects without a paths array, give no paths.
        if (string.IsNullOrWhiteSpace(payload))
        {
            return [];
        }
        try
        {
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(payload);
            System.Text.Json.JsonElement root = doc.RootElement;
            if (root.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                // A bare string is one path, the shape the tab strip quotes.
                return [root.GetString()];
            }
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object || !root.TryGetProperty("paths", out System.Text.Json.JsonElement list) || list.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                return [];
            }
            // Entries that are not strings are skipped.
            return System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(list.EnumerateArray(), path => path.ValueKind == System.Text.Json.JsonValueKind.String),
                    path => path.GetString()));
        }
        catch (System.Text.Json.JsonException)
        {
            return [];
        }
    }

    // Only a fully qualified, well-formed project file path outside the
    // device namespaces is named.
    internal static bool IsNameable(string path)
    {
        // C:a.ehsp and \a.ehsp are not fully qualified. A qualified path is at least three
        // characters long, so the later colon search from index 2 stays in range and passes over
        // the drive's own colon.
        if (string.IsNullOrWhiteSpace(path) || !System.IO.Path.IsPathFullyQualified(path) || !DialogPaths.IsWellFormed(path))
        {
            return false;
        }
        // '\?\' and '\.\' spell paths with their own rules (.. and . are kept
        // literal): a path a project file names is written without either
        // prefix, and one that names Win32 device space must not mark a file
        // the product never opens as recyclable.
        string spelled = path.Replace('/', '\\');
        // Forward slashes count as separators, so //?/ is caught too.
        if (spelled.StartsWith(@"\\?\", System.StringComparison.Ordinal) || spelled.StartsWith(@"\\.\", System.StringComparison.Ordinal))
        {
            return false;
        }
        // A mid-path drive spec is an alternate data stream on an absolute
        // path — a stream tail, not the document — and the shell would move
        // the whole file while the page keeps the plain path on screen.
        if (path.IndexOf(':', 2) >= 0 || path.IndexOfAny(['*', '?', '\0']) >= 0)
        {
            return false;
        }
        // Compared case-blind, so A.EHSP is named.
        return path.EndsWith(".ehsp", System.StringComparison.OrdinalIgnoreCase);
    }

    // A last check at the click itself: the page's answer may be minutes old.
    internal static bool MayRecycle(string path)
    {
        // File.Exists is false for a folder, so a folder named x.ehsp never passes.
        return IsNameable(path) && System.IO.File.Exists(path);
    }
}
