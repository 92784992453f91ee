// Reveal bridge handler registration for the product web instance: one project
// file shown selected in Explorer.
internal static class ProjectFileRevealBridge
{
    public const string RevealHandler = "studio.files.reveal";

    public static void Register(NativeWebHost.IJsBridge bridge, ProductLog log)
    {
        if (!System.OperatingSystem.IsWindows())
        {
            return;
        }
        // Runs on the thread pool, since checking the file touches the disk.
        bridge.RegisterHandler(RevealHandler, payload => System.Threading.Tasks.Task.Run(() => Reveal(ProjectFileRecycleBridge.PathsOf(payload), log)));
    }

    private static string Reveal(string[] paths, ProductLog log)
    {
        bool revealed = false;
        // Only one path that is still a project file is handed to Explorer.
        if (paths.Length == 1 && ProjectFileRecycleBridge.MayRecycle(paths[0]))
        {
            try
            {
                using System.Diagnostics.Process explorer = System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{paths[0]}\"") { UseShellExecute = false });
                revealed = explorer is not null;
            }
            catch (System.Exception error)
            {
                log.Warn(RecordPlace.Shell, ShellSentence.RevealFailed, $"[shell] {paths[0]} could not be shown in Explorer: {error.Message}", RecordDetails.FromError(error));
            }
        }
        return ProjectFileBridge.Json(writer => writer.WriteBoolean("revealed", revealed));
    }
}
