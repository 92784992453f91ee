// Native Open dialog (GetOpenFileName) for the product, run on its own thread.
internal sealed class WindowsFileDialog
{
    /// <summary>
    /// The fields from ticket through answer are read and written only under gate. A non-null
    /// ticket with done false means a dialog is open. With done true, an answer is waiting. A null
    /// ticket means the last answer has been collected.
    /// </summary>
    private readonly ProductLog log;
    private readonly object gate;
    private string ticket;
    private bool done;
    private DialogAnswer answer;

    public WindowsFileDialog(ProductLog log)
    {
        this.log = log;
        gate = new object();
    }

    // Returns at once: the browser message loop may not sit inside a modal call.
    public string Start(string dialog, ShellSentence failure, System.Func<nint, DialogAnswer> show)
    {
        string mine;
        lock (this.gate)
        {
            // Only an unfinished dialog blocks. A finished but uncollected one is replaced: its
            // answer is lost, and its ticket then gets "unknown ticket".
            if (this.ticket != null && !this.done)
            {
                return ProjectFileBridge.Json(writer => writer.WriteBoolean("busy", true));
            }

            mine = this.ticket = System.Guid.NewGuid().ToString("N");
            this.done = false;
            this.answer = default;
        }
        try
        {
            // Taken on the calling thread, before the dialog thread exists, so the window in front
            // at the time of the request becomes the owner.
            nint owner = OwnerWindow();
            System.Threading.Thread thread = new(() => this.Run(mine, owner, dialog, failure, show))
            {
                IsBackground = true,
                Name = dialog,
            };
            if (System.OperatingSystem.IsWindows())
            {
                // The common dialogs use COM, which needs a single-threaded apartment on the
                // thread that shows them.
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
            }
            thread.Start();
        }
        catch (System.Exception error)
        {
            // The ticket is still returned below, and the failure is stored under it. The page's
            // first poll then reads done with this error instead of waiting forever.
            this.Finish(mine, new DialogAnswer(null, dialog + " could not be started"));
            this.log.Warn(
                RecordPlace.Shell,
                failure,
                $"[shell] {dialog} could not be started: {error}",
                RecordDetails.FromError(error));
        }
        return ProjectFileBridge.Json(writer => writer.WriteString("ticket", mine));
    }

    public string Result(string asked)
    {
        lock (this.gate)
        {
            // An unknown ticket is reported as done, so a polling page stops instead of asking
            // again.
            if (asked == null || asked != this.ticket)
            {
                return ProjectFileBridge.Json(writer =>
                {
                    writer.WriteBoolean("done", true);
                    writer.WriteNull("path");
                    writer.WriteString("error", "unknown ticket");
                });
            }
            if (!this.done)
            {
                return ProjectFileBridge.Json(writer => writer.WriteBoolean("done", false));
            }
            DialogAnswer chosen = this.answer;
            // Clearing the ticket makes each answer one-shot. A second poll with the same ticket
            // gets "unknown ticket", and Start may open a new dialog.
            this.ticket = null;
            return ProjectFileBridge.Json(writer =>
            {
                writer.WriteBoolean("done", true);
                if (chosen.Path == null) { writer.WriteNull("path"); }
                else { writer.WriteString("path", chosen.Path); }
                if (chosen.Error == null) { writer.WriteNull("error"); }
                else { writer.WriteString("error", chosen.Error); }
                // These keys appear only for refusals. For example, a file in the temp folder
                // yields refused "temporary" and name set to its file name.
                if (chosen.Refused is not null) { writer.WriteString("refused", chosen.Refused); }
                if (chosen.Name is not null) { writer.WriteString("name", chosen.Name); }
            });
        }
    }

    private void Run(string mine, nint owner, string dialog, ShellSentence failure, System.Func<nint, DialogAnswer> show)
    {
        DialogAnswer chosen = default;
        try
        {
            // A dialog template is fixed per monitor, so a straddling window
            // would open it in a foreign size; this thread opts out of upscaling.
            Win32OpenFile.UsePerMonitorScaling();
            chosen = show(owner);
        }
        catch (System.Exception error)
        {
            chosen = new DialogAnswer(null, dialog + " could not be shown");
            // A logging failure is swallowed so that the finally block still records the answer.
            try
            {
                this.log.Warn(
                    RecordPlace.Shell,
                    failure,
                    $"[shell] {dialog} could not be shown: {error}",
                    RecordDetails.FromError(error));
            }
            catch (System.Exception)
            {
            }
        }
        finally
        {
            if (owner != System.IntPtr.Zero)
            {
                // Returns focus to the owner once the modal dialog closes.
                Win32OpenFile.SetForegroundWindow(owner);
            }
            this.Finish(mine, chosen);
        }
    }

    private void Finish(string mine, DialogAnswer chosen)
    {
        lock (this.gate)
        {
            // Stores the answer only if this ticket is still the current one, so a stale thread
            // leaves newer state untouched.
            if (this.ticket == mine)
            {
                this.answer = chosen;
                this.done = true;
            }
        }
    }

    private static nint OwnerWindow()
    {
        nint foreground = Win32OpenFile.GetForegroundWindow();
        if (foreground != System.IntPtr.Zero)
        {
            _ = Win32OpenFile.GetWindowThreadProcessId(foreground, out uint pid);
            // The foreground window is used only when it belongs to this process. A window of
            // another application is never made the owner.
            if ((int)pid == System.Environment.ProcessId)
            {
                return foreground;
            }
        }
        // The shell's own window still beats a dialog that opens behind every application.
        return System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
    }
}

// What GetOpenFileName answered with, as the page must hear it.
internal readonly record struct DialogAnswer(
    string Path, string Error = null, string Refused = null, string Name = null);
