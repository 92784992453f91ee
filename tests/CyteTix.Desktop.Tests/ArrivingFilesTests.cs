/// <summary>
/// Tests that paths handed to the running studio, or added before the page registers its handler,
/// reach the page through the arriving-files handler once, after which the handler answers an empty
/// list. Once the studio steps down, a hand-off is refused.
/// </summary>
[Collection(nameof(OneAtATime))]
public class ArrivingFilesTests
{
    private const string Empty = "{\"paths\":[]}";

    [Fact]
    public async Task HandedOffFilesReachThePageOnceAndNobodyTakesThemAfterSteppingDown()
    {
        var page = new StandInWebView();
        var log = Sandbox.Log();
        ArrivingFiles.Register(page, log);
        // Takes once before leading, so paths that an earlier test left in the shared queue do not
        // count below.
        await page.InvokeAsync(ArrivingFiles.ArrivingHandler, null);
        RunningStudio.Lead(log);

        Assert.True(RunningStudio.HandOff(["/projects/a.ehsp", "/projects/b.ehsp"]));

        var answer = Empty;
        // The hand-off lands on another thread, so the take is polled until it answers something
        // other than the empty list.
        Assert.True(Sandbox.Within(() => (answer = page.InvokeAsync(ArrivingFiles.ArrivingHandler, null).Result) != Empty));
        Assert.Equal("{\"paths\":[\"/projects/a.ehsp\",\"/projects/b.ehsp\"]}", answer);
        Assert.Equal(Empty, await page.InvokeAsync(ArrivingFiles.ArrivingHandler, null));

        RunningStudio.StepDown();
        Assert.False(RunningStudio.HandOff(["/projects/c.ehsp"]));
    }

    [Fact]
    public async Task FilesAddedBeforeThePageIsThereWaitForItsFirstTake()
    {
        ArrivingFiles.Add(["/projects/early.ehsp"]);
        var page = new StandInWebView();
        ArrivingFiles.Register(page, Sandbox.Log());

        Assert.Equal("{\"paths\":[\"/projects/early.ehsp\"]}", await page.InvokeAsync(ArrivingFiles.ArrivingHandler, null));
        Assert.Equal(Empty, await page.InvokeAsync(ArrivingFiles.ArrivingHandler, null));
    }
}
