using System.IO.Pipes;

/// <summary>
/// The one studio of this user that takes the project files later starts hand over, through a
/// named pipe, one path a line.
/// </summary>
internal static class RunningStudio
{
    private static readonly string PipeName = "CyteTix.Studio." + Environment.UserName;
    /// <summary>
    /// How long a start waits for the running studio to answer.
    /// </summary>
    private static readonly TimeSpan Answer = TimeSpan.FromSeconds(1);

    private static readonly object gate = new();
    private static CancellationTokenSource leading;
    /// <summary>
    /// The one pipe instance that waits for the next start; StepDown closes it at once.
    /// </summary>
    private static NamedPipeServerStream listener;

    /// <summary>
    /// Makes this studio the one that takes later starts' files. One that cannot (another studio
    /// leads) records it and carries on with its own window.
    /// </summary>
    public static void Lead(ProductLog log)
    {
        lock (gate)
        {
            if (leading is not null) return;
            try
            {
                // A single instance: creating it fails while another studio holds the name.
                listener = Listener();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                log.Note(RecordPlace.Shell, ShellSentence.LeadUnavailable, $"[shell] another studio is running: {error.Message}", RecordDetails.FromError(error));
                return;
            }
            leading = new CancellationTokenSource();
            _ = Listen(listener, leading.Token);
        }
    }

    /// <summary>
    /// Hands the files to the studio that leads; false when none answers within a second.
    /// </summary>
    public static bool HandOff(IReadOnlyList<string> files)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(Answer);
            using var writer = new StreamWriter(client, new System.Text.UTF8Encoding(false));
            foreach (var file in files) writer.WriteLine(file);
            return true;
        }
        catch (Exception error) when (error is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Stops listening, so that later starts open their own window.
    /// </summary>
    public static void StepDown()
    {
        lock (gate)
        {
            leading?.Cancel();
            leading = null;
            listener?.Dispose();
            listener = null;
        }
    }

    private static NamedPipeServerStream Listener() =>
        new(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    private static async Task Listen(NamedPipeServerStream server, CancellationToken stop)
    {
        while (true)
        {
            try
            {
                await server.WaitForConnectionAsync(stop);
                var paths = new List<string>();
                using var reader = new StreamReader(server);
                while (await reader.ReadLineAsync(stop) is { } line)
                {
                    if (line.Length > 0) paths.Add(line);
                }
                if (paths.Count > 0) ArrivingFiles.Add(paths);
            }
            catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException)
            {
                return;
            }
            catch (IOException)
            {
                // A start that went away halfway costs only its own files.
            }
            finally
            {
                server.Dispose();
            }
            lock (gate)
            {
                if (stop.IsCancellationRequested) return;
                // A newer studio that took the name meanwhile leads from here on.
                try { listener = server = Listener(); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return; }
            }
        }
    }
}
