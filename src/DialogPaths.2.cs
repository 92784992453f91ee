internal static class DialogPaths
{
    // Whether the chosen file lies inside the temporary or Internet cache folders.
    internal static bool IsTemporary(string chosen)
    {
        // Comparing folder boundaries rules out the look-alike folders a
        // prefix-only check would also be fooled by.
        string[] owned =
        {
            // The Internet cache folder.
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.InternetCache),
            // The user's temporary folder.
            System.IO.Path.GetTempPath(),
        };
        // Both sides end in exactly one separator: C:\Temp2\a.ehsp\ does not start with C:\Temp\,
        // and the folder itself still matches.
        string name = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(chosen)) + System.IO.Path.DirectorySeparatorChar;
        foreach (string folder in owned)
        {
            // GetFullPath throws on an empty string, so a folder the system does not report is
            // skipped.
            if (string.IsNullOrEmpty(folder))
            {
                continue;
            }
            string root = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(folder)) + System.IO.Path.DirectorySeparatorChar;
            // Ordinal and case-blind, as Windows compares file names.
            if (name.StartsWith(root, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    // Whether the text holds no lone UTF-16 surrogate.
    internal static bool IsWellFormed(string text)
    {
        // An empty text is well formed.
        for (int index = 0; index < text.Length; index++)
        {
            if (char.IsHighSurrogate(text[index]))
            {
                if (index + 1 >= text.Length || !char.IsLowSurrogate(text[index + 1]))
                {
                    return false;
                }
                // Steps over the low half of a valid pair.
                index++;
            }
            else if (char.IsLowSurrogate(text[index]))
            {
                // A low half with no high half before it.
                return false;
            }
        }
        return true;
    }
}
