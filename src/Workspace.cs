using System.Reflection;

/// <summary>
/// Where the server gets written to when the application is installed somewhere without write
/// access to it.
/// </summary>
/// <remarks>
/// The server uses a folder named by NORREMEX_HMI_ROOT when it is given one. We make it writable by
/// copying the bundled folders to a place that is, and telling it so through that variable.
/// Whether there is anything to copy is decided by the version of the installed copy rather
/// than the name of its folder.
/// </remarks>
internal static class Workspace
{
    /// <summary>
    /// At the top of the copy that was mirrored, written only once the folders have been copied
    /// to the end. Its absence, not the folder being absent, is what says the mirror has to be
    /// done again.
    /// </summary>
    private const string MarkerName = ".version";

    /// <returns>The folder the server should be made to use.</returns>
    public static string Prepare(string baseDirectory, ProductLog log)
    {
        try
        {
            // NOT the name of the folder, nor any one file: the version moves on every release.
            var version = typeof(Workspace).Assembly.GetName().Version?.ToString() ?? "0";
            var folder = System.IO.Path.Combine(LocalData(), "CyteTix", "workspace");
            // Nothing is copied when the mirror already claims to be of this release.
            var marker = System.IO.Path.Combine(folder, MarkerName);
            // The marker is trimmed, so one with a trailing newline still matches.
            if (System.IO.File.Exists(marker) && System.IO.File.ReadAllText(marker).Trim() == version)
            {
                return folder;
            }

            // Copying over an older mirror overwrites files but never deletes any, so files
            // dropped from the bundle stay.
            System.IO.Directory.CreateDirectory(folder);
            foreach (var name in Mirrored)
            {
                var from = System.IO.Path.Combine(baseDirectory, name);
                // A bundled folder that is absent is skipped without a record.
                if (System.IO.Directory.Exists(from))
                {
                    CopyTree(from, System.IO.Path.Combine(folder, name));
                }
            }
            // Written even when CopyTree skipped a locked file, so that file is not retried until
            // the version changes.
            System.IO.File.WriteAllText(marker, version);
            log.Note(RecordPlace.Shell, ShellSentence.WorkspaceRefreshed, $"[shell] workspace ready at {folder}", new RecordDetails { With = [("version", version), ("folder", folder)] });
            return folder;
        }
        catch (Exception error)
        {
            log.Warn(RecordPlace.Shell, ShellSentence.WorkspaceUnavailable, $"[shell] could not prepare a writable workspace: {error.Message}", RecordDetails.FromError(error));
            // On any failure the engine works in the install folder itself.
            return baseDirectory;
        }
    }

    /// <summary>
    /// Where per-user application data belongs, on every platform the desktop is built for.
    /// </summary>
    internal static string LocalData()
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // An empty or relative answer is not used.
        if (!string.IsNullOrEmpty(folder) && Path.IsPathRooted(folder)) return folder;
        var home = Environment.GetEnvironmentVariable("HOME");
        if (!string.IsNullOrEmpty(home) && Path.IsPathRooted(home))
        {
            return OperatingSystem.IsMacOS()
                ? Path.Combine(home, "Library", "Application Support")
                : Path.Combine(home, ".local", "share");
        }
        // Last resort when neither source gives a rooted folder.
        return Path.GetTempPath();
    }

    private static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Folders made even when they end up empty, so a folder the server expects to exist is
        // there whether or not anything was in it yet.
        foreach (var directory in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, directory)));
        }
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            try
            {
                File.Copy(file, target, true);
            }
            catch (IOException)
            {
                // Skipped: a file that is open elsewhere cannot be copied now.
            }
        }
    }

    private static readonly string[] Mirrored = ["firmware", "wasm", "server"];
}
