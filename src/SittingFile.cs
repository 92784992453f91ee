internal sealed partial class SittingFile
{
    /// <summary>
    /// Appends the text in one write, sharing the file with readers: the engine's diagnostics read
    /// the same log while the shell writes it.
    /// </summary>
    private static void AppendOnce(string path, string text)
    {
        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        stream.Write(Utf8.GetBytes(text));
    }
}
