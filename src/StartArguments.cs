/// <summary>
/// What arrived on the command line besides the studio's own flags, kept apart before the engine
/// reads any of it; the engine reports such an argument as an error.
///
/// Only Windows: there a project really is started as a file argument, by its association or by
/// dragging it onto the program. Elsewhere the OS opens a file with whatever is registered for
/// its type rather than with the studio, so an argument that is not one of the studio's own is
/// left where it is, for the engine to reject as it always has.
/// </summary>
internal static class StartArguments
{
    /// <summary>
    /// The files among them, in the order they were given, made absolute.
    /// </summary>
    public static IReadOnlyList<string> Files(string[] args)
    {
        // Elsewhere no file is taken, and Rest hands back the arguments untouched.
        if (!OperatingSystem.IsWindows()) return Array.Empty<string>();
        var files = new List<string>();
        foreach (var arg in args)
        {
            if (!IsFile(arg)) continue;
            // Relative paths resolve against the current directory.
            files.Add(Absolute(arg.Trim()));
        }
        return files;
    }

    /// <summary>
    /// The same arguments without those, which is what the engine is given.
    /// </summary>
    public static string[] Rest(string[] args)
    {
        if (!OperatingSystem.IsWindows()) return args;
        return args.Where(arg => !IsFile(arg)).ToArray();
    }

    /// <summary>
    /// Anything not given as one of the engine's own flags.
    /// </summary>
    private static bool IsFile(string arg)
    {
        var trimmed = arg.Trim();
        // A file is any argument whose first non-blank character is neither '-' nor '/'. "--port"
        // and "/help" stay flags, " demo.hmi " is a file, and a blank argument is neither, so it
        // stays in Rest.
        return trimmed.Length > 0 && trimmed[0] != '-' && trimmed[0] != '/';
    }

    private static string Absolute(string path)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that cannot be resolved is kept as given, trimmed.
            return path;
        }
    }
}
