/// <summary>
/// Tests reading the paths to recycle from a bridge payload, and a ticketed recycle run that sorts
/// each path into refused, recycled or failed. The run works in the background, and its ticket is
/// polled until the outcome is done, after which the ticket is forgotten.
/// </summary>
public class RecycleTests
{
    [Theory]
    [InlineData("\"/projects/a.ehsp\"", new[] { "/projects/a.ehsp" })]
    [InlineData("{\"paths\":[\"/projects/a.ehsp\",3,null,\"/projects/b.ehsp\"]}", new[] { "/projects/a.ehsp", "/projects/b.ehsp" })]
    [InlineData("{\"paths\":\"/projects/a.ehsp\"}", new string[0])]
    [InlineData("[\"/projects/a.ehsp\"]", new string[0])]
    [InlineData("{\"paths\":[", new string[0])]
    [InlineData(" ", new string[0])]
    public void PathsOfReadsABareStringOrAPathsArray(string payload, string[] expected)
    {
        // A bare string gives one path, and a paths array keeps only its string items. Any other
        // shape, broken JSON or blank text gives no paths.
        Assert.Equal(expected, ProjectFileRecycleBridge.PathsOf(payload));
    }

    [Fact]
    public void EachPathEndsInOneListAndTheOutcomeIsAnsweredOnce()
    {
        var folder = Sandbox.Folder();
        var project = Path.Combine(folder, "kept.ehsp");
        var notProject = Path.Combine(folder, "notes.txt");
        var gone = Path.Combine(folder, "gone.ehsp");
        File.WriteAllText(project, "project");
        File.WriteAllText(notProject, "notes");
        var recycle = new WindowsRecycle(Sandbox.Log());

        // The non-.ehsp file and the missing file are refused. The existing project may end up
        // recycled or failed depending on the machine, so the test accepts it in either list.
        var ticket = ProjectFileBridge.TicketOf(recycle.Start([notProject, gone, project]));

        var answer = "";
        Assert.True(Sandbox.Within(() => (answer = recycle.Result(ticket)) != "{\"done\":false}"));
        using var outcome = System.Text.Json.JsonDocument.Parse(answer);
        string[] Listed(string name) => [.. outcome.RootElement.GetProperty(name).EnumerateArray().Select(path => path.GetString())];
        Assert.Equal([notProject, gone], Listed("refused"));
        Assert.Equal([project], [.. Listed("recycled"), .. Listed("failed")]);
        Assert.True(File.Exists(notProject));
        Assert.Equal("{\"done\":true,\"error\":\"unknown ticket\"}", recycle.Result(ticket));
    }
}
