[Collection(nameof(OneAtATime))]
public class StartTests
{
    [Fact]
    public async Task WindowOpensAtTheEnginesPageWithTheBridgesAndClosingStopsTheEngine()
    {
        var typed = Console.In;
        var shown = Console.Out;
        var screen = new StringWriter();
        Console.SetIn(new StringReader("studio.files.arriving\nstudio.update.check\nclose\n"));
        Console.SetOut(screen);
        try
        {
            await Program.Main([]);
        }
        finally
        {
            // The console is restored even if Main throws, because other tests in the collection
            // share it.
            Console.SetIn(typed);
            Console.SetOut(shown);
        }

        var output = screen.ToString();
        var port = System.Text.RegularExpressions.Regex.Match(output, @"\[window\] page http://127\.0\.0\.1:(\d+)/\n").Groups[1].Value;
        Assert.NotEmpty(port);
        Assert.Contains($"[window] GET http://127.0.0.1:{port}/: 200 OK\n", output);
        Assert.Contains("[window] {\"paths\":[]}\n", output);
        Assert.Contains("[window] {\"running\":\"", output);
        var logs = Path.Combine(Sandbox.Root, "state", "cytetix", "logs");
        var record = File.ReadAllText(Assert.Single(Directory.GetFiles(logs)));
        Assert.Contains($"The Studio engine is ready and listening on its port.\n  with  port={port}\n", record);
        Assert.Matches(@"The studio window is closing\.\n.*The Studio engine stopped\.\n  with  code=0\n", record);
    }
}
