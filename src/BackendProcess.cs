using System.Diagnostics;
using System.Text;

/// <summary>
/// The Studio engine, started as a child process and stopped when the window closes.
/// </summary>
internal sealed class BackendProcess
{
    /// <summary>
    /// The line the engine prints once it is listening, followed by its port.
    /// </summary>
    private const string Readiness = "NORREMEX_HMI_LISTENING ";

    /// <summary>
    /// How long the engine has to say which port it is on.
    /// </summary>
    private static readonly TimeSpan PortDeadline = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long to let the engine's last output and its termination be recorded before the
    /// program carries on.
    /// </summary>
    private static readonly TimeSpan LastWords = TimeSpan.FromSeconds(1);

    private readonly Process process;
    private readonly ProductLog log;

    /// <summary>
    /// Collects what arrives on the engine's error pipe. Its Flush writes out what is still being
    /// held, and its Recent is the tail that goes with a report.
    /// </summary>
    private readonly ErrorStreamBursts errors;
    /// <summary>
    /// Signalled when the engine's error pipe reaches its end.
    /// </summary>
    private readonly ManualResetEventSlim errorStreamClosed = new();
    /// <summary>
    /// Signalled once the engine's termination has been answered, whatever the outcome.
    /// Shutdown waits on this so the program cannot finish first.
    /// </summary>
    private readonly ManualResetEventSlim exitRecorded = new();

    private readonly object gate = new();
    /// <summary>
    /// Starts at Starting, the enum's default. It moves only under gate: to Running in MarkRunning,
    /// to Abandoned in GiveUp, and from Running to Stopping in Stop.
    /// </summary>
    private Phase phase;
    /// <summary>
    /// Set by OnExited when the engine ends before MarkRunning, so that MarkRunning can report the
    /// crash OnExited skipped.
    /// </summary>
    private bool exitedWhileStarting;
    /// <summary>
    /// Written by Stop or GiveUp and read by ExitValues on the thread that raises Exited.
    /// </summary>
    private volatile bool forced;

    public int Port { get; private set; }

    private BackendProcess(Process process, ProductLog log)
    {
        this.process = process;
        this.log = log;
        errors = new ErrorStreamBursts(log);
    }

    /// <summary>
    /// Starts the engine on whatever loopback port it picks.
    /// </summary>
    /// <returns>
    /// Null when the engine could not be found or started while the program kept going without it.
    /// </returns>
    public static BackendProcess? TryStart(string baseDirectory, ProductLog log, IEnumerable<string> arguments)
    {
        try
        {
            var node = Path.Combine(baseDirectory, "backend", OperatingSystem.IsWindows() ? "node.exe" : "node");
            var entry = Path.Combine(baseDirectory, "backend", "server.mjs");
            // Both the runtime and the entry script must exist; otherwise the window opens with no
            // engine.
            if (!File.Exists(node) || !File.Exists(entry))
            {
                log.Fail(RecordPlace.Service, ShellSentence.ServiceNotInstalled, $"[shell] no backend beside the app ({node}); the hardware and preview features will be unavailable.",
                    new RecordDetails
                    {
                        With =
                        [
                            ("folder", Path.Combine(baseDirectory, "backend")),
                            ("node", File.Exists(node)),
                            ("entry", File.Exists(entry))
                        ]
                    });
                return null;
            }

            // Standard input is redirected because closing it is how Stop asks the engine to end.
            // ReadPort reads standard output, and the handler below reads standard error.
            var start = new ProcessStartInfo(node)
            {
                WorkingDirectory = baseDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                // The engine's messages, on both streams, read as the developer typed them, so
                // accented letters, the tick and the delta and the right single quote must survive
                // the crossing.
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            start.ArgumentList.Add(entry);
            // After the entry script, what the command line left for the engine.
            foreach (var argument in arguments) start.ArgumentList.Add(argument);

            // The program runs from wherever it is installed, so the locations the engine needs
            // are passed to it rather than read from the working directory.
            start.Environment["NORREMEX_HMI_ROOT"] = Workspace.Prepare(baseDirectory, log);
            start.Environment["NORREMEX_HMI_WEB_ROOT"] = Path.Combine(baseDirectory, "wwwroot");
            start.Environment["NORREMEX_HMI_APP_DIR"] = baseDirectory;
            // The session's log, so the diagnostics screen reads the same record the shell writes.
            start.Environment["NORREMEX_HMI_LOG_DIR"] = log.Folder;
            start.Environment["NORREMEX_HMI_SITTING"] = log.Sitting;
            // The programmer tool folder, pointed at only when the CLI is actually there.
            var toolchain = Path.Combine(baseDirectory, "toolchain");
            if (File.Exists(Path.Combine(toolchain, "STM32CubeProgrammer", "bin", "STM32_Programmer_CLI.exe")))
            {
                start.Environment["STM32_CUBE_CLT_ROOT"] = toolchain;
            }
            // The simulator's compiler, which the studio never looks for: it reads these. Pointed
            // here only when found, so one that has not been installed is read as not installed
            // and the validation says so, rather than being pointed at nothing and failing a
            // moment later with a message that does not say what is missing.
            var emulator = Path.Combine(baseDirectory, "emulator");
            var emsdk = Path.Combine(emulator, "emsdk");
            if (File.Exists(Path.Combine(emsdk, "upstream", "emscripten", "emcc.exe")) ||
                File.Exists(Path.Combine(emsdk, "upstream", "emscripten", "emcc")))
            {
                start.Environment["EMSDK"] = emsdk;
            }
            var lvgl = Path.Combine(emulator, "lvgl");
            if (File.Exists(Path.Combine(lvgl, "src", "lv_init.c")))
            {
                start.Environment["LVGL_ROOT"] = lvgl;
            }

            // A failure here only warns, and the engine then starts without EM_CACHE and
            // HMI_EMULATOR_CACHE.
            var cacheHome = Path.Combine(Workspace.LocalData(), "CyteTix", "cache");
            try
            {
                Directory.CreateDirectory(Path.Combine(cacheHome, "emcache"));
                start.Environment["EM_CACHE"] = Path.Combine(cacheHome, "emcache");
                start.Environment["HMI_EMULATOR_CACHE"] = Path.Combine(cacheHome, "emulator");
            }
            catch (Exception error)
            {
                log.Warn(RecordPlace.Shell, ShellSentence.CacheUnavailable, $"[shell] could not prepare a compiler cache: {error.Message}", RecordDetails.FromError(error));
            }

            // Without EnableRaisingEvents the Exited handler is never called.
            var process = new Process { StartInfo = start, EnableRaisingEvents = true };
            // Created before anything that can end the engine can occur, so its termination, a
            // crash during the window and an output line arriving straight away all reach a side
            // that exists.
            var backend = new BackendProcess(process, log);
            process.Exited += (_, _) => backend.OnExited();
            process.ErrorDataReceived += (_, e) => backend.OnErrorLine(e.Data);

            if (!process.Start())
            {
                return null;
            }
            // From here on, standard error is read line by line on pool threads. Standard output
            // stays for ReadPort to read synchronously.
            process.BeginErrorReadLine();

            // Blocks this thread for up to 30 s.
            var port = ReadPort(process);
            if (port is null)
            {
                // The process the failed start could not reach is taken away rather than stranded.
                backend.GiveUp();
                return null;
            }

            backend.Port = port.Value;
            log.Note(RecordPlace.Service, ShellSentence.ServiceReady, $"[shell] backend listening on 127.0.0.1:{port}", new RecordDetails { With = [("port", port.Value)] });
            // Comes after the log line, so an exit during the start is caught through
            // exitedWhileStarting rather than lost.
            backend.MarkRunning();
            return backend;
        }
        catch (Exception error)
        {
            log.Fail(RecordPlace.Service, ShellSentence.ServiceStartFailed, $"[shell] could not start the backend: {error.Message}", RecordDetails.FromError(error));
            return null;
        }
    }

    private static int? ReadPort(Process process)
    {
        var until = DateTime.UtcNow.Add(PortDeadline);
        // The absolute deadline bounds all lines together, not each one: after 20 s of other
        // output, the next read has 10 s left. The token cancels a read still pending when time
        // runs out.
        using var budget = new CancellationTokenSource(PortDeadline);
        while (true)
        {
            var remaining = until - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) return null;
            if (process.HasExited) return null;

            var read = process.StandardOutput.ReadLineAsync(budget.Token).AsTask();
            // The read is cancelled through its token rather than abandoned, and its fault is
            // observed so an outcome nobody awaits is never left unobserved.
            if (Task.WaitAny(new Task[] { read }, remaining) < 0 || read.IsCanceled)
            {
                _ = read.ContinueWith(
                    finished => finished.Exception,
                    TaskContinuationOptions.OnlyOnFaulted);
                return null;
            }
            var line = read.GetAwaiter().GetResult();
            if (line is null) return null;  // it ended before saying so

            ProductLog.Print($"[server] {line}");
            // Lines before readiness are echoed and skipped. "NORREMEX_HMI_LISTENING 51234" gives
            // 51234; "NORREMEX_HMI_LISTENING abc" is ignored, and the wait goes on.
            if (!line.StartsWith(Readiness, StringComparison.Ordinal)) continue;
            if (!int.TryParse(line.AsSpan(Readiness.Length).Trim(), out var port)) continue;

            // The rest is the engine's own output.
            _ = Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        var rest = process.StandardOutput.ReadLine();
                        if (rest is null) break;
                        ProductLog.Print($"[server] {rest}");
                    }
                }
                catch { }
            });
            return port;
        }
    }

    /// <summary>
    /// A line from the engine's error stream, or null when the engine closed the pipe.
    /// </summary>
    private void OnErrorLine(string? line)
    {
        if (line is null)
        {
            // All the engine's error output has now been taken, so anything still being held is
            // everything there will ever be.
            errors.Flush();
            // Set only after Flush, so anyone woken by it finds the held lines already written.
            errorStreamClosed.Set();
            return;
        }
        ProductLog.PrintError($"[server] {line}");
        errors.Add(line);
    }

    /// <summary>
    /// The engine stopped. That was either asked for, which is reported and costs nothing, or not,
    /// which is a crash: the window keeps running over a backend that is gone, so the program
    /// carries on rather than stopping.
    /// </summary>
    private void OnExited()
    {
        try
        {
            Phase current;
            lock (gate)
            {
                current = phase;
                // Flagged under the same lock MarkRunning takes, so an exit landing between
                // reading the phase and setting Running is never missed.
                if (current == Phase.Starting) exitedWhileStarting = true;
            }
            // In Starting, if the start then succeeds, MarkRunning reports this exit.
            switch (current)
            {
                case Phase.Running:
                    RecordGone();
                    break;
                case Phase.Stopping:
                    errors.Flush();
                    log.Note(RecordPlace.Service, ShellSentence.ServiceStopped, null, new RecordDetails { With = ExitValues() });
                    break;
                // Starting or Abandoned: ReadPort or GiveUp is already recording this.
            }
        }
        finally
        {
            // Set even if logging throws, so Stop is not left waiting its full time.
            exitRecorded.Set();
        }
    }

    /// <summary>
    /// The engine is answering on its port and still alive.
    /// </summary>
    private void MarkRunning()
    {
        bool exitedEarly;
        lock (gate)
        {
            phase = Phase.Running;
            exitedEarly = exitedWhileStarting;
        }
        // It can die between the port reaching the log and the shell being told about it.
        if (exitedEarly) RecordGone();
    }

    /// <summary>
    /// The engine went away while the window was open. It is recorded as a crash; the window
    /// stays usable.
    /// </summary>
    private void RecordGone()
    {
        // Waits up to 1 s for the last error lines so the tail sent with the report includes them.
        // After that the tail is whatever has arrived.
        errorStreamClosed.Wait(LastWords);
        errors.Flush();
        // Null when the exit code cannot be read, and the message then leaves it out. For example,
        // "the backend exited with code 1 while the window was open" becomes "the backend exited
        // while the window was open".
        var code = ExitCode();
        log.Crash(RecordPlace.Service, ShellSentence.ServiceGone, $"[shell] the backend exited{(code is { } value ? $" with code {value}" : "")} while the window was open.", new RecordDetails { With = ExitValues(), Tail = errors.Recent() });
    }

    /// <summary>
    /// The engine never said which port it is on: the failed start is recorded and the process
    /// is taken away.
    /// </summary>
    private void GiveUp()
    {
        // Abandoned is set first, so OnExited records nothing and the failure below is the only
        // report.
        lock (gate) phase = Phase.Abandoned;
        try
        {
            if (process.WaitForExit(LastWords))
            {
                // It ended on its own, so give its error pipe a moment to finish.
                errorStreamClosed.Wait(LastWords);
            }
        }
        catch (SystemException) { }

        // Still running after the wait, so ending it is this program's doing.
        if (ExitCode() is null)
        {
            forced = true;
        }
        errors.Flush();
        log.Fail(RecordPlace.Service, ShellSentence.ServiceNoPort, "[shell] the backend did not report a port; carrying on without it.", new RecordDetails { With = ExitValues(), Tail = errors.Recent() });
        TryKill(process);
    }

    private int? ExitCode()
    {
        try
        {
            // Reading ExitCode before the process has exited throws, hence the HasExited check
            // first.
            return process.HasExited ? process.ExitCode : null;
        }
        catch (SystemException)
        {
            return null;
        }
    }

    /// <summary>
    /// Every value that describes how the engine ended, present only when there is one to
    /// present. A fresh list each time rather than one shared, because these run on different
    /// threads.
    /// </summary>
    private List<(string Name, RecordValue Value)> ExitValues()
    {
        var values = new List<(string, RecordValue)>();
        // An engine killed after Stop's timeout gives code and forced=true. One that ended on its
        // own gives only code.
        if (ExitCode() is { } code) values.Add(("code", code));
        if (forced) values.Add(("forced", true));
        return values;
    }

    /// <summary>
    /// Tells the engine to stand down and waits for it to do so. It is given a few seconds; one
    /// that has not finished after that is taken away, because the program must not still be here
    /// once the window is.
    /// </summary>
    public void Stop()
    {
        // Stopping makes OnExited note a stop rather than a crash.
        lock (gate)
        {
            // Only when it was what was running; a start already declared dead keeps that one.
            if (phase == Phase.Running) phase = Phase.Stopping;
        }

        try
        {
            // Returning here still runs the wait below, which ends as soon as OnExited has run.
            if (process.HasExited) return;
            try
            {
                process.StandardInput.Close(); // the shutdown signal to the engine
            }
            catch { }
            // The engine gets three seconds to end on its own before the whole tree is killed.
            if (!process.WaitForExit(3000))
            {
                forced = true;
                TryKill(process);
            }
        }
        catch
        {
            forced = true;
            TryKill(process);
        }
        finally
        {
            // The program is going away after this returns, so the engine's termination is given
            // a moment to be recorded first.
            exitRecorded.Wait(LastWords * 2);
        }
    }

    private static void TryKill(Process process)
    {
        try
        {
            // entireProcessTree also ends any processes the engine started.
            process.Kill(entireProcessTree: true);
        }
        catch { }
    }

    private enum Phase
    {
        Starting,
        Running,
        Stopping,
        Abandoned,
    }
}
