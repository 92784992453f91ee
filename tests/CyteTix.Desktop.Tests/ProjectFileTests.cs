/*
 * Tests the project-file bridge's JSON readers, the ticketed file dialog, the checks made on
 * dialog paths and the reading of a remembered folder value. A dialog runs in the background:
 * Start answers with a ticket, and Result is polled with that ticket until it reports done.
 */
using CyteTix.Desktop;

public class ProjectFileTests
{
    [Theory]
    [InlineData("{\"handler\":\"studio.files.dropped\",\"id\":1}", "studio.files.dropped")]
    [InlineData("{\"handler\":7}", null)]
    [InlineData("{\"other\":\"studio.files.dropped\"}", null)]
    [InlineData("[\"handler\"]", null)]
    [InlineData("{\"handler\":", null)]
    [InlineData(null, null)]
    public void StringOfReadsOnlyATopLevelString(string? json, string? expected)
    {
        // Only a string value directly on the root object counts. A number, a missing member, an
        // array root, broken JSON and null input all give null.
        Assert.Equal(expected, ProjectFileBridge.StringOf(json, "handler"));
    }

    [Theory]
    [InlineData("\"abc\"", "abc")]
    [InlineData("{\"ticket\":\"abc\"}", "abc")]
    [InlineData("{\"ticket\":1}", null)]
    [InlineData("42", null)]
    [InlineData("abc", null)]
    [InlineData("", null)]
    public void TicketOfTakesABareStringOrATicketMember(string payload, string? expected)
    {
        // A payload that is itself a JSON string is the ticket. Otherwise the ticket member must
        // be a string, and anything else, including text that is not JSON, gives null.
        Assert.Equal(expected, ProjectFileBridge.TicketOf(payload));
    }

    [Fact]
    public void TicketComesBackWhenTheDialogCannotStartAndItsErrorIsAnsweredOnce()
    {
        var log = Sandbox.Log();
        var dialog = new WindowsFileDialog(log);

        var ticket = ProjectFileBridge.StringOf(
            dialog.Start("Load Project", ShellSentence.OpenDialogFailed, _ => throw new InvalidOperationException("no dialog here")), "ticket");

        Assert.NotNull(ticket);
        var answer = "";
        // Result answers done:false while the dialog is pending. Wrapping the ticket in an object
        // exercises TicketOf's member form.
        Assert.True(Sandbox.Within(() => (answer = dialog.Result(ProjectFileBridge.TicketOf($"{{\"ticket\":\"{ticket}\"}}"))) != "{\"done\":false}"));
        Assert.Matches("^\\{\"done\":true,\"path\":null,\"error\":\"Load Project could not be (started|shown)\"\\}$", answer);
        // A finished ticket is forgotten once its result has been read, so a second Result calls
        // it unknown.
        Assert.Equal("{\"done\":true,\"path\":null,\"error\":\"unknown ticket\"}", dialog.Result(ticket));
        Assert.Contains("warn   shell      The Load Project dialog failed.", Sandbox.Read(log));
    }

    [Fact]
    public void LoadDialogRefusesTemporaryFilesAndIllFormedNames()
    {
        var temporary = Path.GetTempPath();
        // This sibling folder's name starts with the temp path but is a different folder, so a
        // plain prefix match would wrongly treat it as temporary.
        var lookAlike = Path.TrimEndingDirectorySeparator(temporary) + "2";

        Assert.True(DialogPaths.IsTemporary(Path.Combine(temporary, "a.ehsp")));
        Assert.True(DialogPaths.IsTemporary(temporary));
        Assert.False(DialogPaths.IsTemporary(Path.Combine(lookAlike, "a.ehsp")));
        Assert.True(DialogPaths.IsWellFormed("project \ud83d\ude00.ehsp"));
        // A lone high or low surrogate makes a name ill-formed, while the paired emoji above is
        // accepted.
        Assert.False(DialogPaths.IsWellFormed("project \ud83d.ehsp"));
        Assert.False(DialogPaths.IsWellFormed("project \ude00.ehsp"));
    }

    [Fact]
    public void RememberedFolderCountsOnlyBehindOurProgramNameAndAsAWholeIdList()
    {
        byte[] idList = [4, 0, 9, 9, 0, 0];
        // The value is the program name in UTF-16 followed by its terminating null, then the id
        // list bytes.
        byte[] value = [.. System.Text.Encoding.Unicode.GetBytes("a.exe\0"), .. idList];

        // The name comparison ignores case. Without a null after the name there is no id list, so
        // the answer is null.
        Assert.Equal(idList, WindowsMemory.AfterProgramName(value, "A.EXE"));
        Assert.Null(WindowsMemory.AfterProgramName(value, "b.exe"));
        Assert.Null(WindowsMemory.AfterProgramName(System.Text.Encoding.Unicode.GetBytes("a.exe"), "a.exe"));

        // IsIdList accepts the whole six-byte list but rejects a truncated copy, the other byte
        // patterns below and null.
        Assert.True(WindowsMemory.IsIdList(idList));
        Assert.False(WindowsMemory.IsIdList([4, 0, 9, 9]));
        Assert.False(WindowsMemory.IsIdList([1, 0, 0, 0]));
        Assert.False(WindowsMemory.IsIdList([9, 0, 1, 0, 0, 0]));
        Assert.False(WindowsMemory.IsIdList(null));
    }
}
