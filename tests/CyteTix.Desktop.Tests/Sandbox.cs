using System.Runtime.CompilerServices;

/// <summary>
/// Every test writes its logs, workspace and files under one temporary folder, never the user's.
/// </summary>
internal static class Sandbox
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "cytetix-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Enter()
    {
        // The folders must exist: for a missing one the runtime answers an empty path, and the
        // program falls back to the user's own folders under HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_STATE_HOME", Directory.CreateDirectory(Path.Combine(Root, "state")).FullName);
    }

    public static string Folder()
    {
        var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static ProductLog Log() => ProductLog.Open(Folder(), sweep: false);

    public static string Read(ProductLog log) =>
        string.Concat(Directory.GetFiles(log.Folder).Order().Select(File.ReadAllText));

    /// <summary>
    /// Waits for a condition that another thread brings about, for up to ten seconds.
    /// </summary>
    public static bool Within(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > until) return false;
            Thread.Sleep(20);
        }
        return true;
    }
}

/// <summary>
/// Tests that share the process's console, the per-user pipe or the files queue run one at a time.
/// </summary>
[CollectionDefinition(nameof(OneAtATime), DisableParallelization = true)]
public sealed class OneAtATime { }
