/*
 * Turns one event into a multi-line text record: a header line of padded columns, followed by
 * indented continuation lines tagged why, with, at, tail and kept. Every piece of incoming text
 * first goes through ScrubText, which removes control characters and masks secret-looking values.
 * It is then either flattened to one line or split into lines, and cut to its cap with a trailing
 * ellipsis. Blankness and trimming use the SpaceCodes set through Spaces, Trim and TrimEnd rather
 * than char.IsWhiteSpace. Format assembles the record from the other helpers.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

internal static class LogRecord
{
    public const string Writer = "shell";

    // The first line of a record can be this long; the others can be longer.
    public const int SentenceCap = 200;
    /// <summary>
    /// One budget shared by all why lines; each line's clipped length is subtracted from it.
    /// </summary>
    public const int WhyCap = 1000;
    public const int WithCap = 1000;

    // At most this many `at:` frames are kept, and each continuation line can only be this long.
    public const int Frames = 20;
    /// <summary>
    /// Only the last this many nonblank lines across all tail entries survive.
    /// </summary>
    public const int TailLines = 40;
    public const int LineLength = 500;
    private const string Ellipsis = "…";

    // A match may only begin where no word character comes before it.
    private const string WordStart = @"(?<![A-Za-z0-9_])";

    /// <summary>
    /// No IgnoreCase option is used; case-insensitive words are spelled out with EitherCase
    /// instead.
    /// </summary>
    private static Regex Pattern(string pattern) => new(pattern, RegexOptions.CultureInvariant);

    // Makes each ASCII letter of the pattern match in either case.
    private static string EitherCase(string pattern)
    {
        // Each letter grows into four characters, such as "[aA]", hence the capacity.
        var pieces = new StringBuilder(pattern.Length * 4);
        foreach (var character in pattern)
        {
            var letter = char.IsAsciiLetter(character);
            // For example, "api[-_]?key" becomes "[aA][pP][iI][-_]?[kK][eE][yY]"; brackets, | and
            // ? pass through, so the pattern's structure survives.
            if (letter) pieces.Append('[').Append(char.ToLowerInvariant(character)).Append(char.ToUpperInvariant(character)).Append(']');
            else pieces.Append(character);
        }
        return pieces.ToString();
    }

    // The code points treated as white space: the same set JavaScript's `\s` matches, so both sides of
    // this record agree about whether a line is blank.
    private static readonly int[] SpaceCodes =
    [0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x20, 0xA0, 0x1680, 0x2000, 0x2001, 0x2002, 0x2003, 0x2004, 0x2005,
        0x2006, 0x2007, 0x2008, 0x2009, 0x200A, 0x2028, 0x2029, 0x202F, 0x205F, 0x3000, 0xFEFF];
    private static readonly string Spaces = string.Concat(SpaceCodes.Select(code => $@"\u{code:x4}"));
    private static bool IsSpace(char character) => Array.IndexOf(SpaceCodes, (int)character) >= 0;
    private static string Trim(string text)
    {
        // Both ends stop at the same index, so an all-space string becomes empty instead of
        // inverting the range.
        int start = 0, end = text.Length;
        while (start < end && IsSpace(text[start])) start++;
        while (end > start && IsSpace(text[end - 1])) end--;
        return text[start..end];
    }

    private static string TrimEnd(string text)
    {
        int end = text.Length;
        while (end > 0 && IsSpace(text[end - 1])) end--;
        return text[..end];
    }

    /// <summary>
    /// The result never exceeds the limit, ellipsis included: Cut("abcdef", 4) gives "abc…". With a
    /// limit of 0 or less, a nonempty text becomes the ellipsis alone.
    /// </summary>
    private static string Cut(string text, int limit) => text.Length > limit ? text[..Math.Max(0, limit - 1)] + Ellipsis : text;

    /// <summary>
    /// Local time with milliseconds, and the offset written as +hh:mm.
    /// </summary>
    public static string Timestamp(DateTimeOffset time) => time.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffzzz", CultureInfo.InvariantCulture);

    // Tabs become spaces, the other line separators become newlines, and the remaining control characters go.
    private static string WithoutControls(string text)
    {
        var kept = new StringBuilder(text.Length);
        foreach (var character in text) switch ((int)character)
        {
            case 0x09: kept.Append(' '); break;
            case 0x85 or 0x2028 or 0x2029: kept.Append('\n'); break;
            // CR and LF are kept so that LinesOf and OneLine can still find line breaks
            // afterwards.
            case 0x0A or 0x0D: kept.Append(character); break;
            // Only C0 controls and DEL are dropped; C1 characters other than 0x85 pass through
            // unchanged.
            case < 0x20:
            case 0x7F: break;
            default: kept.Append(character); break;
        }
        return kept.ToString();
    }

    // Shapes of secrets that can appear in text. Each leaves the key; the secret goes.
    private static readonly (Regex Find, MatchEvaluator Hide)[] SecretShapes =
    [
        (Pattern(WordStart + @"sk-or-v1-[A-Za-z0-9]+"), _ => "sk-or-v1-(hidden)"),
        (Pattern(WordStart + @"sk-[A-Za-z0-9_-]{16,}"), _ => "sk-(hidden)"),
        (Pattern(WordStart + "(" + EitherCase("Bearer") + ")[" + Spaces + @"]+[A-Za-z0-9._~+/=-]+"),
            match => match.Groups[1].Value + " (hidden)"),
        (Pattern(WordStart + "(" + EitherCase("password|passwd|pwd|passphrase|secret|token|api[-_]?key|authorization") + ")([" + Spaces + @"]*[=:][" + Spaces + "]*)(\"[^\"]*\"|'[^']*'|[^" + Spaces + "]+)"),
            match => match.Groups[1].Value + match.Groups[2].Value + "(hidden)"),
    ];

    public static string ScrubText(string text)
    {
        // Controls are handled first, so the secret patterns see a tab as an ordinary space.
        var scrubbed = WithoutControls(text);
        // Shapes run in order, each on the previous output. The sk-or-v1 form is hidden first, and
        // what remains of its prefix is too short for the general sk- shape to match again.
        foreach (var (find, hide) in SecretShapes) scrubbed = find.Replace(scrubbed, hide);
        return scrubbed;
    }

    /// <summary>
    /// A run of breaks with the spaces around it collapses to one space: "a \r\n\n  b" becomes "a
    /// b".
    /// </summary>
    private static readonly Regex LineBreaks = Pattern(@"[" + Spaces + @"]*[\r\n]+[" + Spaces + "]*");
    public static string OneLine(string text) => Trim(LineBreaks.Replace(text, " "));

    /// <summary>
    /// "\r\n" counts as a single break, not two.
    /// </summary>
    private static Regex LineEnd { get; } = Pattern(@"\r?\n|\r");

    /// <summary>
    /// Keys are 1 to 40 characters starting with a letter; other keys drop their pair silently.
    /// </summary>
    private static readonly Regex KeyShape = Pattern(@"^[A-Za-z][A-Za-z0-9_.-]{0,39}\z");
    /// <summary>
    /// Values containing white space, = or a double quote must be quoted, so each field stays one
    /// key=value token.
    /// </summary>
    private static readonly Regex NeedsQuotes = Pattern("[" + Spaces + "=\"]");

    private static string Quote(string text)
    {
        var quoted = new StringBuilder(text.Length + 2).Append('"');
        for (int position = 0; position < text.Length; position++)
        {
            var character = text[position];
            switch (character)
            {
                case '"': quoted.Append("\\\""); continue;
                case '\\': quoted.Append("\\\\"); continue;
                case '\b': quoted.Append("\\b"); continue;
                case '\f': quoted.Append("\\f"); continue;
                case '\n': quoted.Append("\\n"); continue;
                case '\r': quoted.Append("\\r"); continue;
                case '\t': quoted.Append("\\t"); continue;
            }
            // `\v` has no short escape here, so it is written as `\u000b` like the other control characters.
            if (character < ' ') quoted.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
            else if (char.IsHighSurrogate(character) && position + 1 < text.Length && char.IsLowSurrogate(text[position + 1]))
            {
                // A valid pair is copied as it is; a lone half is escaped below.
                quoted.Append(character).Append(text[position + 1]);
                // Skips the low half already copied.
                position++;
            }
            else if (char.IsSurrogate(character)) quoted.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
            else quoted.Append(character);
        }
        return quoted.Append('"').ToString();
    }

    public static string FormatValues(IEnumerable<(string Key, RecordValue Value)> values)
    {
        var fields = new List<string>();
        foreach (var (key, value) in values)
        {
            if (!KeyShape.IsMatch(key) || value.Text is null) continue;
            // The key is scrubbed together with its value so that key=value secret shapes can
            // match. For key "token" and value "abc def", this gives "token=(hidden) def". The
            // part after the first = is then "(hidden) def", which contains a space and is quoted.
            var scrubbed = OneLine(ScrubText(key + "=" + value.Text));
            // Cutting happens before quoting, so escapes and quotes can push a field past
            // LineLength.
            var rendered = Cut(scrubbed[(scrubbed.IndexOf('=') + 1)..], LineLength);
            if (rendered.Length == 0 || NeedsQuotes.IsMatch(rendered)) rendered = Quote(rendered);
            fields.Add(key + "=" + rendered);
        }
        // The joined line is cut as a whole, possibly in the middle of a field.
        return Cut(string.Join(' ', fields), WithCap);
    }

    // Tags are padded to four columns so the text after them lines up.
    private static string Continuation(string tag, string text) => $"  {tag,-4}  {text}";

    /// <summary>
    /// Leading spaces on a line are kept; lines that are blank by SpaceCodes are dropped.
    /// </summary>
    private static IEnumerable<string> LinesOf(string text) => LineEnd.Split(ScrubText(text)).Select(TrimEnd).Where(line => Trim(line).Length > 0);

    /// <summary>
    /// Any value outside the four levels throws, which Format passes on to its caller.
    /// </summary>
    private static string LevelText(RecordLevel level) => level switch
    {
        RecordLevel.Note => "note",
        RecordLevel.Warn => "warn",
        RecordLevel.Fail => "fail",
        RecordLevel.Crash => "crash",
        _ => throw new ArgumentOutOfRangeException(nameof(level)),
    };

    private static string PlaceText(RecordPlace place) => place switch
    {
        RecordPlace.Service => "service",
        RecordPlace.Shell => Writer,
        _ => throw new ArgumentOutOfRangeException(nameof(place)),
    };

    public static string Format(RecordLevel level, RecordPlace place, string sentence, DateTimeOffset time, RecordDetails details, string sitting)
    {
        // An empty or all-space sentence falls through to the fixed summary below, so the header
        // always ends with text.
        var summary = Cut(OneLine(ScrubText(sentence)), SentenceCap);
        if (summary.Length == 0) summary = "Something happened here";
        // Writer, level and place are padded to 6, 5 and 9 columns, which fit "crash" and
        // "service", so the summary column lines up.
        var lines = new List<string>
        {
            string.Join("  ", Timestamp(time), sitting, Writer.PadRight(6), LevelText(level).PadRight(5), PlaceText(place).PadRight(9), summary),
        };

        if (!string.IsNullOrEmpty(details?.Why))
        {
            // For why lines of 600, 600 and 50 characters: the first is kept whole, leaving 400.
            // The second is cut to 399 plus the ellipsis, leaving 0. The third is skipped.
            int remaining = WhyCap;
            foreach (var line in LinesOf(details.Why))
            {
                if (remaining <= 0) break;
                var clipped = Cut(Trim(line), remaining);
                remaining -= clipped.Length;
                lines.Add(Continuation("why", clipped));
            }
        }
        if (details?.With is not null)
        {
            var with = FormatValues(details.With);
            if (with.Length > 0) lines.Add(Continuation("with", with));
        }
        // The first 20 frames are taken before blank ones are filtered out, so blank frames still
        // count toward the limit.
        if (details?.At is not null)
            foreach (var line in details.At.Take(Frames))
            {
                var frame = Cut(OneLine(ScrubText(line)), LineLength);
                if (frame.Length > 0) lines.Add(Continuation("at", frame));
            }
        if (details?.Tail is not null)
        {
            // One tail entry can hold several lines. With 50 lines in total, the first 10 are
            // skipped.
            var all = details.Tail.SelectMany(LinesOf).ToList();
            foreach (var line in all.Skip(Math.Max(0, all.Count - TailLines))) lines.Add(Continuation("tail", Cut(line, LineLength)));
        }
        if (!string.IsNullOrEmpty(details?.Kept))
        {
            var kept = Cut(OneLine(ScrubText(details.Kept)), LineLength);
            if (kept.Length > 0) lines.Add(Continuation("kept", kept));
        }
        // The trailing newline keeps separate appends on separate lines.
        return string.Join('\n', lines) + "\n";
    }
}
