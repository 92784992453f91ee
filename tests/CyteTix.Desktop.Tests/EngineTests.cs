/*
 * Tests starting the Studio engine from the install folder. When started correctly, the engine
 * serves the page on the port it reports, and the log records both ready and stopped. A refused
 * argument, a missing engine, a process killed from outside and an engine that ignores its closed
 * input each leave their own log record. The last test checks that the workspace is copied only
 * once per program version.
 */
using System.Diagnostics;
using System.Reflection;

public class EngineTests
{
    private static readonly string Installed = AppContext.BaseDirectory;

    [Fact]
    public async Task StartsOnItsPortServesThePageAndStopsWhenAsked()
    {
        var log = Sandbox.Log();
        var backend = BackendProcess.TryStart(Installed, log, []);

        Assert.NotNull(backend);
        using (var http = new HttpClient())
        {
            // The page is fetched on loopback at the port the engine reported, so the check passes
            // only if that port really answers.
            Assert.Contains("CyteTix Studio", await http.GetStringAsync($"http://127.0.0.1:{backend.Port}/"));
        }
        backend.Stop();

        var text = Sandbox.Read(log);
        Assert.Contains($"The Studio engine is ready and listening on its port.\n  with  port={backend.Port}\n", text);
        Assert.Contains("The Studio engine stopped.\n  with  code=0\n", text);
    }

    [Fact]
    public void RefusedArgumentIsRecordedWithItsTailAndNoPort()
    {
        var log = Sandbox.Log();

        // The engine rejects the file name and exits with code 2 before reporting a port, and its
        // last output line is kept as the record's tail.
        Assert.Null(BackendProcess.TryStart(Installed, log, ["demo.ehsp"]));

        Assert.Contains("fail   service    The Studio engine did not report a port, so the studio carries on without it.\n  with  code=2\n  tail  unknown argument: demo.ehsp\n", Sandbox.Read(log));
    }

    [Fact]
    public void MissingEngineIsRecordedAsNotInstalled()
    {
        var log = Sandbox.Log();

        // A fresh sandbox folder holds no engine files, so TryStart answers null and records that
        // the engine is not installed.
        Assert.Null(BackendProcess.TryStart(Sandbox.Folder(), log, []));

        Assert.Contains("fail   service    The Studio engine is not installed beside the program", Sandbox.Read(log));
    }

    [Fact]
    public void EngineKilledWhileTheWindowIsOpenIsACrash()
    {
        var log = Sandbox.Log();
        var backend = BackendProcess.TryStart(Installed, log, []);
        // Reads the private process field by reflection so the test can kill the engine without
        // going through BackendProcess.
        var process = (Process)typeof(BackendProcess).GetField("process", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(backend);

        process.Kill();

        Assert.True(Sandbox.Within(() => Sandbox.Read(log).Contains("crash  service    The Studio engine ended while the window was open.")));
        backend.Stop();
        // Stop after the crash writes no stopped record, so an engine that ended on its own is
        // reported only as a crash.
        Assert.DoesNotContain("The Studio engine stopped.", Sandbox.Read(log));
    }

    [Fact]
    public void EngineThatIgnoresItsClosedInputIsKilledAndRecordedAsForced()
    {
        var installed = Sandbox.Folder();
        Directory.CreateDirectory(Path.Combine(installed, "backend"));
        // Reuses the installed node binary but replaces the script with one that writes a line to
        // its error stream, announces a port and then keeps running.
        File.Copy(Path.Combine(Installed, "backend", "node"), Path.Combine(installed, "backend", "node"));
        File.WriteAllText(Path.Combine(installed, "backend", "server.mjs"),
            "console.error('still here'); console.log('NORREMEX_HMI_LISTENING 1'); setInterval(() => {}, 1000);");
        var log = Sandbox.Log();
        var backend = BackendProcess.TryStart(installed, log, []);

        // Closing its input does not end this script, so Stop has to kill it; the record then
        // carries forced=true and whatever exit code the kill left, which may be negative.
        backend.Stop();

        var text = Sandbox.Read(log);
        Assert.Contains("warn   service    The Studio engine wrote to its error stream.\n  tail  still here\n", text);
        Assert.Matches(@"The Studio engine stopped\.\n  with  code=-?\d+ forced=true\n", text);
    }

    [Fact]
    public void WorkspaceIsMirroredOncePerVersion()
    {
        var installed = Sandbox.Folder();
        Directory.CreateDirectory(Path.Combine(installed, "firmware", "boards"));
        File.WriteAllText(Path.Combine(installed, "firmware", "boards", "a.bin"), "first");
        var log = Sandbox.Log();
        // The other tests' engines have mirrored this version already: take their mark away.
        File.Delete(Path.Combine(Workspace.LocalData(), "CyteTix", "workspace", ".version"));

        var workspace = Workspace.Prepare(installed, log);
        // Changing the installed file after the first Prepare shows that the second call copied
        // nothing, because the workspace keeps the first contents.
        File.WriteAllText(Path.Combine(installed, "firmware", "boards", "a.bin"), "second");
        Assert.Equal(workspace, Workspace.Prepare(installed, log));

        Assert.Equal("first", File.ReadAllText(Path.Combine(workspace, "firmware", "boards", "a.bin")));
        Assert.Equal(typeof(Workspace).Assembly.GetName().Version.ToString(), File.ReadAllText(Path.Combine(workspace, ".version")));
        // Across both Prepare calls there must be exactly one copy record.
        Assert.Single(Sandbox.Read(log).Split('\n'), line => line.EndsWith("The workspace was copied for this version."));
    }
}
