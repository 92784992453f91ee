using System.Globalization;

/// <summary>
/// How much a record matters, from a plain note to the crash of a part.
/// </summary>
internal enum RecordLevel
{
    Note,
    Warn,
    Fail,
    Crash,
}

/// <summary>
/// Which side a record speaks of: the shell itself, or the Studio engine it runs.
/// </summary>
internal enum RecordPlace
{
    Shell,
    Service,
}

/// <summary>
/// One value of a record's <c>with</c> line, kept as the text it is written as.
/// </summary>
internal readonly struct RecordValue
{
    private RecordValue(string text) => Text = text;

    /// <summary>
    /// The invariant text of the value; null for a null string, which the record leaves out.
    /// </summary>
    public string Text { get; }

    public static implicit operator RecordValue(string text) => new(text);
    public static implicit operator RecordValue(bool value) => new(value ? "true" : "false");
    public static implicit operator RecordValue(int value) => new(value.ToString(CultureInfo.InvariantCulture));
}

/// <summary>
/// What a record carries under its header, one continuation tag each, as LogRecord.Format writes them.
/// </summary>
internal sealed class RecordDetails
{
    public string Why { get; init; }
    public IReadOnlyList<(string Name, RecordValue Value)> With { get; init; }
    public IReadOnlyList<string> At { get; init; }
    public IReadOnlyList<string> Tail { get; init; }
    public string Kept { get; init; }

    /// <summary>
    /// Why is the error's type and message; At is its stack, one frame a line.
    /// </summary>
    public static RecordDetails FromError(Exception error) => new()
    {
        Why = $"{error.GetType().FullName}: {error.Message}",
        At = (error.StackTrace ?? string.Empty).Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries),
    };
}
