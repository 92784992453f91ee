/// <summary>
/// Tests the product log's record layout, the hiding of secrets, the move to a numbered file when a
/// log file is full, and the sweep of old sittings from the log folder. A record is a header line
/// (timestamp, a four-hex-digit field, source, level, place and sentence) followed by tagged
/// continuation lines.
/// </summary>
public class LogTests
{
    [Fact]
    public void RecordHasHeaderAndTaggedContinuationLines()
    {
        var log = Sandbox.Log();
        // Each detail kind becomes its own tagged lines in the order why, with, at, tail, kept. A
        // two-line Why gives two why lines, and the null-valued gone pair is left out of the with
        // line.
        log.Crash(RecordPlace.Service, ShellSentence.ServiceGone, details: new RecordDetails
        {
            Why = "first reason\nsecond reason",
            With = [("code", (RecordValue)3), ("forced", (RecordValue)true), ("gone", (RecordValue)(string)null)],
            At = ["at Engine.Run()"],
            Tail = ["last line"],
            Kept = "kept text",
        });

        var lines = Sandbox.Read(log).Split('\n');
        Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}[+-]\d\d:\d\d  [0-9a-f]{4}  shell   crash  service    The Studio engine ended while the window was open\.$", lines[0]);
        // The trailing empty string comes from the newline that ends the record.
        Assert.Equal(
            ["  why   first reason", "  why   second reason", "  with  code=3 forced=true", "  at    at Engine.Run()", "  tail  last line", "  kept  kept text", ""],
            lines[1..]);
    }

    [Fact]
    public void SecretsAreHidden()
    {
        var log = Sandbox.Log();
        // A Bearer token, sk- prefixed keys, a value named token and a password= inside another
        // value are each replaced by (hidden), and the visible prefix is kept.
        log.Warn(RecordPlace.Shell, ShellSentence.UpdateCheckFailed, details: new RecordDetails
        {
            Why = "sent Bearer abc.def with sk-or-v1-abcdef and sk-0123456789abcdefXYZ",
            With = [("token", (RecordValue)"s3cr3t"), ("user", (RecordValue)"password=\"two words\"")],
        });

        var text = Sandbox.Read(log);
        Assert.Contains("sent Bearer (hidden) with sk-or-v1-(hidden) and sk-(hidden)", text);
        // The user value still appears quoted, and only what follows password= is hidden,
        // including both quoted words.
        Assert.Contains("token=(hidden) user=\"password=(hidden)\"", text);
        Assert.DoesNotContain("abc.def", text);
        Assert.DoesNotContain("s3cr3t", text);
        Assert.DoesNotContain("two words", text);
    }

    [Fact]
    public void FullFileMovesOnToTheNextNumberAndTheLastFullOneRefuses()
    {
        var folder = Sandbox.Folder();
        // With cap 10 and maxFiles 2, the first two appends fill the 10 bytes exactly, so the
        // third append starts the .1 file. After that, an append that would pass 10 bytes has no
        // file left to move to and throws.
        var file = new SittingFile(folder, "2026-01-01-0000-abcd", cap: 10, maxFiles: 2);

        file.Append("123456");
        file.Append("7890");
        file.Append("abcdef");

        Assert.Equal("1234567890", File.ReadAllText(Path.Combine(folder, "2026-01-01-0000-abcd.log")));
        Assert.Equal("abcdef", File.ReadAllText(Path.Combine(folder, "2026-01-01-0000-abcd.1.log")));
        Assert.Throws<IOException>(() => file.Append("ghijkl"));
    }

    [Fact]
    public void SweepKeepsTheNewestSittingsByCountThenBySizeAndAlwaysTheLiveOne()
    {
        var folder = Sandbox.Folder();
        var now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        // Makes a sitting whose name encodes its age and whose files were last written that many
        // hours before now. An extra suffix adds a second, numbered file to the same sitting.
        string Sitting(int age, int bytes, string extra = null)
        {
            var name = $"2026-05-{10 + age:00}-1200-{age:x4}";
            foreach (var file in extra is null ? [name + ".log"] : new[] { name + ".log", name + extra })
            {
                var path = Path.Combine(folder, file);
                File.WriteAllText(path, new string('x', bytes));
                File.SetLastWriteTimeUtc(path, now.AddHours(-age));
            }
            return name;
        }
        // The live sitting is the oldest of all, so it survives only because the sweep keeps the
        // live one regardless of age.
        var live = Sitting(9, 10);
        Sitting(1, 10, ".1.log");
        Sitting(2, 10);
        Sitting(3, 10);
        Sitting(4, 500);
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a sitting");

        // Sitting 1's numbered .1 file belongs to that sitting and stays with it, and notes.txt,
        // which is not named like a sitting, is never touched.
        var deleted = LogFolder.Sweep(folder, live, keep: 3, cap: 100, nowUtc: now);

        // By count: the live sitting and the two newest stay; by size the 500-byte one would go too.
        Assert.Equal(["2026-05-13-1200-0003.log", "2026-05-14-1200-0004.log"], deleted.Order());
        Assert.True(File.Exists(Path.Combine(folder, live + ".log")));
        Assert.True(File.Exists(Path.Combine(folder, "2026-05-11-1200-0001.1.log")));
        Assert.True(File.Exists(Path.Combine(folder, "notes.txt")));

        Sitting(5, 500);
        // With keep 10 nothing goes by count. The folder now holds 10+20+10+500 = 540 bytes
        // against a cap of 100, so the oldest sitting other than the live one, the 500-byte one,
        // goes and 40 bytes remain.
        Assert.Equal(["2026-05-15-1200-0005.log"], LogFolder.Sweep(folder, live, keep: 10, cap: 100, nowUtc: now));
    }
}
