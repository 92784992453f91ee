// Load answer as the page hears it: a project, a refusal, or why none came.
internal static class LoadDialog
{
    public static DialogAnswer Show(nint owner, ProductLog log)
    {
        // Lists only .ehsp files and adds that extension when the user types a bare name.
        string path = Win32OpenFile.Show(owner, "Load Project", "CyteTix project (*.ehsp)", "*.ehsp", "ehsp", out uint code);
        if (path is null)
        {
            if (code == 0u)
            {
                // A plain Cancel is no error and ends the dialog completely.
                return default;
            }
            // Written in hex, so a code of 255 reads 0xFF.
            string reason = $"The Open dialog failed with code 0x{code:X}";
            log.Warn(RecordPlace.Shell, ShellSentence.OpenDialogFailed, "[shell] " + reason, new RecordDetails { With = [("code", (int)code)] });
            return new DialogAnswer(null, reason);
        }
        // One spelling per project: the 8.3 or drive-cased entry Explorer can
        // name a file by must not split it into two browser tabs.
        path = Win32OpenFile.LongPathOf(path);
        // A name with a lone UTF-16 surrogate is refused instead of being
        // opened under a name nobody typed.
        if (!DialogPaths.IsWellFormed(path))
        {
            // No name is sent, since the name itself is the ill-formed text.
            return new DialogAnswer(null, null, "unnamed");
        }
        // A file inside the temporary or Internet cache folders is refused,
        // named only by its file name.
        if (DialogPaths.IsTemporary(path))
        {
            return new DialogAnswer(null, null, "temporary", System.IO.Path.GetFileName(path));
        }
        return new DialogAnswer(path, null, null, null);
    }
}
