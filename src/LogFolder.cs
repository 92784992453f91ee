using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

internal static class LogFolder
{
    /// <summary>
    /// Each file holds up to 4 MiB. By default a sitting may use TreeCap / FileCap = 10 files.
    /// </summary>
    public const long FileCap = 4L * 1024 * 1024;
    public const int SittingsKept = 10;
    public const long TreeCap = 40L * 1024 * 1024;

    public static string Resolve(string localData)
    {
        if (OperatingSystem.IsWindows()) return Path.Combine(localData, "CyteTix", "logs");
        var home = Home();
        if (OperatingSystem.IsMacOS()) return Path.Combine(home, "Library", "Logs", "CyteTix");
        // An override only counts when it is absolute. A relative value would write under the
        // current directory, which the shell is not guaranteed to keep.
        var state = Environment.GetEnvironmentVariable("XDG_STATE_HOME")?.Trim();
        return Path.Combine(!string.IsNullOrEmpty(state) && Path.IsPathRooted(state) ? state : Path.Combine(home, ".local", "state"), "cytetix", "logs");
    }

    private static string Home()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Without a usable home folder, the temporary folder stands in.
        return string.IsNullOrEmpty(profile) || !Path.IsPathRooted(profile) ? Path.GetTempPath() : profile;
    }

    /// <summary>
    /// Two random bytes give four lowercase hex digits, the form FileName expects.
    /// </summary>
    public static string MintSitting() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(2));

    /// <summary>
    /// The stamp is in local time. Sweep reads the stamp and the sitting id back out of file names
    /// of this form.
    /// </summary>
    public static string SittingBase(DateTime startedAt, string sitting) =>
        startedAt.ToString("yyyy'-'MM'-'dd'-'HHmm", CultureInfo.InvariantCulture) + "-" + sitting;

    // A sitting written to within this long is taken to be still in use.
    public static readonly TimeSpan LiveSitting = TimeSpan.FromMinutes(10);

    private sealed record LogFile(string Name, string Path, long Bytes, DateTime LastWriteUtc);

    private sealed class Sitting(string baseName, string stamp)
    {
        public string Base { get; } = baseName;
        public string Stamp { get; } = stamp;
        public List<LogFile> Files { get; } = [];
        public long Bytes => Files.Sum(file => file.Bytes);
        /// <summary>
        /// This always has a value, because a sitting is only created just before its first file is
        /// added.
        /// </summary>
        public DateTime LastWritten => Files.Max(file => file.LastWriteUtc);
    }

    /// <summary>
    /// This matches a base alone or followed by a one- to three-digit file index, ending in .log or
    /// .report.json.
    /// </summary>
    private static readonly Regex FileName = new(@"^([0-9]{4}-[0-9]{2}-[0-9]{2}-[0-9]{4})-([0-9a-f]{4})(?:\.([0-9]{1,3}))?\.(log|report\.json)\z",
        RegexOptions.CultureInvariant);

    // Only files named like a sitting's are considered. A failed listing deletes nothing; a failed delete
    // costs only that file.
    public static IReadOnlyList<string> Sweep(string folder, string protect, int keep = SittingsKept, long cap = TreeCap, DateTime? nowUtc = null)
    {
        var now = nowUtc ?? DateTime.UtcNow;
        var sittings = new List<Sitting>();
        var byBase = new Dictionary<string, Sitting>(StringComparer.Ordinal);
        try
        {
            foreach (var path in Directory.EnumerateFiles(folder))
            {
                var name = Path.GetFileName(path);
                var match = FileName.Match(name);
                if (!match.Success) continue;
                LogFile file;
                try
                {
                    var info = new FileInfo(path);
                    if (!info.Exists) continue;
                    file = new LogFile(name, path, info.Length, info.LastWriteTimeUtc);
                }
                catch (IOException) { continue; }
                // Every file sharing a base belongs to one sitting, and a whole sitting is either
                // kept or deleted.
                var baseName = match.Groups[1].Value + "-" + match.Groups[2].Value;
                if (!byBase.TryGetValue(baseName, out var sitting))
                {
                    sitting = new Sitting(baseName, match.Groups[1].Value);
                    byBase.Add(baseName, sitting);
                    sittings.Add(sitting);
                }
                sitting.Files.Add(file);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return []; }

        // Stamp is fixed-width, so its ordinal order is its time order: a tie on the write time goes to
        // whichever one started later.
        var newest = sittings.OrderByDescending(sitting => sitting.LastWritten).ThenByDescending(sitting => sitting.Stamp, StringComparer.Ordinal).ToList();
        bool Spared(Sitting sitting) => sitting.Base == protect || now - sitting.LastWritten < LiveSitting;

        // With a protected sitting, one keep slot is left for it. A keep of 0 then keeps only that
        // sitting and recently written ones.
        var spareAt = protect is null ? keep : Math.Max(0, keep - 1);
        var kept = new List<Sitting>();
        var going = new List<Sitting>();
        int held = 0;
        foreach (var sitting in newest)
        {
            // The protected sitting is always kept and never counts toward held.
            if (sitting.Base == protect) { kept.Add(sitting); continue; }
            // Recently written sittings are kept past the count too, and they still use up a slot.
            if (held < spareAt || Spared(sitting)) { kept.Add(sitting); held++; continue; }
            going.Add(sitting);
        }
        // While the kept sittings together exceed the cap, the oldest ones that are not spared go as well.
        var spent = kept.Sum(sitting => sitting.Bytes);
        // This walks from the oldest kept sitting. Spared ones are skipped, so the total can stay
        // above the cap.
        for (int index = kept.Count - 1; index >= 0 && spent > cap; index--)
        {
            if (Spared(kept[index])) continue;
            spent -= kept[index].Bytes;
            going.Add(kept[index]);
            kept.RemoveAt(index);
        }
        var deleted = new List<string>();
        foreach (var file in going.SelectMany(sitting => sitting.Files))
            try
            {
                File.Delete(file.Path);
                deleted.Add(file.Name);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        return deleted;
    }
}

// One sitting's log, spread over numbered files of at most `cap` bytes each.
internal sealed partial class SittingFile(string folder, string baseName, long cap = LogFolder.FileCap, int? maxFiles = null)
{
    /// <summary>
    /// With the defaults this is 40 MiB / 4 MiB - 1 = 9, covering base.log and base.1.log through
    /// base.9.log.
    /// </summary>
    private readonly int lastIndex = (maxFiles ?? (int)Math.Max(1, LogFolder.TreeCap / cap)) - 1;
    private int index;

    public string Path => System.IO.Path.Combine(folder, index == 0 ? baseName + ".log" : $"{baseName}.{index}.log");

    // UTF-8 without a byte order mark.
    private static readonly System.Text.UTF8Encoding Utf8 = new(false);

    public void Append(string text)
    {
        var textBytes = Utf8.GetByteCount(text);
        while (true)
        {
            var info = new FileInfo(Path);
            var current = info.Exists ? info.Length : 0L;
            // An empty or missing file always takes the record. A record larger than the cap still
            // lands in a file of its own, instead of skipping ahead forever.
            if (current == 0 || current + textBytes <= cap) break;
            // Once the last file is full, every later record throws and ProductLog marks itself
            // failing.
            if (index >= lastIndex)
                throw new IOException($"this sitting has filled all {lastIndex + 1} of its files");
            index++;
        }
        try { AppendOnce(Path, text); }
        catch (DirectoryNotFoundException)
        {
            // The folder can go missing while the shell is running. Put it back once and try again.
            Directory.CreateDirectory(folder);
            AppendOnce(Path, text);
        }
    }
}

// The shell's record: one sitting's files, with an optional console copy of each line.
internal sealed class ProductLog
{
    public string Folder { get; }
    public string Sitting { get; }
    public string Base { get; }

    public bool Writable => !failing;
    public string CurrentFile => file.Path;

    private readonly SittingFile file;
    private readonly object gate = new();
    private bool failing, complained;

    private ProductLog(string folder, bool sweep)
    {
        Folder = folder;
        Sitting = LogFolder.MintSitting();
        // Sweep judges age by UTC write times and uses this stamp only to order ties.
        Base = LogFolder.SittingBase(DateTime.Now, Sitting);
        file = new SittingFile(folder, Base);
        try { Directory.CreateDirectory(folder); }
        catch (Exception error) { Trouble(error); }
        // Old sittings are cleared in the background, and not at all when the folder could not be made.
        if (sweep && !failing) _ = Task.Run(() => { try { LogFolder.Sweep(folder, Base); } catch { } });
    }

    public static ProductLog Open(string folder, bool sweep = true) => new(folder, sweep);

    public void Note(RecordPlace place, ShellSentence sentence, string console = null, RecordDetails details = null) => Write(RecordLevel.Note, place, sentence, console, details);
    public void Warn(RecordPlace place, ShellSentence sentence, string console = null, RecordDetails details = null) => Write(RecordLevel.Warn, place, sentence, console, details);
    public void Fail(RecordPlace place, ShellSentence sentence, string console = null, RecordDetails details = null) => Write(RecordLevel.Fail, place, sentence, console, details);
    public void Crash(RecordPlace place, ShellSentence sentence, string console = null, RecordDetails details = null) => Write(RecordLevel.Crash, place, sentence, console, details);

    // Best effort: a closed pipe is how `... | head` ends a process, and that must be accepted.
    public static void Print(string line) { try { Console.WriteLine(line); } catch (IOException) { } }
    public static void PrintError(string line) { try { Console.Error.WriteLine(line); } catch (IOException) { } }

    private void Write(RecordLevel level, RecordPlace place, ShellSentence sentence, string console, RecordDetails details)
    {
        // Records can arrive from several threads at once.
        lock (gate)
        {
            // A success clears failing, so Writable recovers after a passing problem.
            try { file.Append(LogRecord.Format(level, place, ShellSentences.Text(sentence), DateTimeOffset.Now, details, Sitting)); failing = false; }
            catch (Exception error) { Trouble(error); }
        }
        if (console is null) return;
        // Notes go to standard output and everything else to standard error, even when the file
        // write failed.
        if (level == RecordLevel.Note) Print(console); else PrintError(console);
    }

    private void Trouble(Exception error)
    {
        failing = true;
        // The console complaint is printed once per log, however often writing fails.
        if (complained) return;
        complained = true;
        PrintError($"[shell] the record cannot be written in {Folder} ({error.Message}); carrying on without it");
    }
}

// Collects the service's error-stream lines and records them in bursts: once forty have gathered, or once
// the stream has been quiet for a moment.
internal sealed class ErrorStreamBursts : IDisposable
{
    public const int BurstLines = 40;
    public static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(500);

    private readonly ProductLog log;
    private readonly object gate = new();
    private readonly List<string> pending = [];
    // The last lines seen, whether recorded or not.
    private readonly Queue<string> recent = new();
    private readonly Timer quiet;

    public ErrorStreamBursts(ProductLog log)
    {
        this.log = log;
        quiet = new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public void Add(string line)
    {
        lock (gate)
        {
            pending.Add(line);
            recent.Enqueue(line);
            while (recent.Count > BurstLines) recent.Dequeue();
            // Each new line restarts the quiet timer, so a burst is recorded 500 ms after its last
            // line, not its first.
            if (pending.Count >= BurstLines) RecordPending();
            else quiet.Change(Quiet, Timeout.InfiniteTimeSpan);
        }
    }

    // Records whatever is still pending.
    public void Flush() { lock (gate) RecordPending(); }

    // The last lines seen, for a crash report.
    public IReadOnlyList<string> Recent() { lock (gate) return [.. recent]; }

    private void RecordPending()
    {
        // The timer is stopped first so that a burst recorded at 40 lines is not followed by a
        // timer flush. A flush that still runs takes the same gate and finds nothing pending.
        quiet.Change(Timeout.Infinite, Timeout.Infinite);
        if (pending.Count == 0) return;
        var lines = pending.ToArray();
        pending.Clear();
        // Format keeps only the last 40 tail lines after splitting, so a burst whose entries
        // contain line breaks can lose its earliest lines.
        log.Warn(RecordPlace.Service, ShellSentence.ServiceErrorStream, details: new RecordDetails { Tail = lines });
    }

    public void Dispose() => quiet.Dispose();
}
