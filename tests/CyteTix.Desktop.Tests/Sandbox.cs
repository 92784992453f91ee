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
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_STATE_HOME", Path.Combine(Root, "state"));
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
