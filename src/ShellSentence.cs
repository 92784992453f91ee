/// <summary>
/// Everything the shell records, each value one plain sentence: the summary of its record.
/// </summary>
internal enum ShellSentence
{
    /// <summary>
    /// Each value is one record's summary, and its sentence is the header line of that record (see
    /// LogTests), so the wording below is what tests and log readers match.
    /// </summary>
    ServiceNotInstalled,
    ServiceStartFailed,
    ServiceReady,
    ServiceNoPort,
    ServiceErrorStream,
    ServiceGone,
    ServiceStopped,
    CacheUnavailable,
    WorkspaceRefreshed,
    WorkspaceUnavailable,
    ApplicationClosing,
    LeadUnavailable,
    ArrivedPostFailed,
    DropUnavailable,
    DropFailed,
    OpenDialogFailed,
    FolderDialogFailed,
    RecycleFailed,
    RevealFailed,
    UpdateCheckFailed,
    FocusUnavailable,
    MinimumHeightUnavailable,
}

/// <summary>
/// Tests search the log for these sentences word for word, so rewording one means changing the
/// assertions that quote it.
/// </summary>
internal static class ShellSentences
{
    /// <summary>
    /// Every enum value needs an arm here; one added without an arm throws
    /// ArgumentOutOfRangeException when its text is asked for.
    /// </summary>
    public static string Text(ShellSentence sentence) => sentence switch
    {
        ShellSentence.ServiceNotInstalled => "The Studio engine is not installed beside the program, so the studio runs without it.",
        ShellSentence.ServiceStartFailed => "The Studio engine could not be started.",
        ShellSentence.ServiceReady => "The Studio engine is ready and listening on its port.",
        ShellSentence.ServiceNoPort => "The Studio engine did not report a port, so the studio carries on without it.",
        ShellSentence.ServiceErrorStream => "The Studio engine wrote to its error stream.",
        ShellSentence.ServiceGone => "The Studio engine ended while the window was open.",
        ShellSentence.ServiceStopped => "The Studio engine stopped.",
        ShellSentence.CacheUnavailable => "The compiler cache could not be prepared.",
        ShellSentence.WorkspaceRefreshed => "The workspace was copied for this version.",
        ShellSentence.WorkspaceUnavailable => "The writable workspace could not be prepared, so the engine works in the install folder.",
        ShellSentence.ApplicationClosing => "The studio window is closing.",
        ShellSentence.LeadUnavailable => "Another studio is already running, so files will not be handed to this one.",
        ShellSentence.ArrivedPostFailed => "The page could not be told that files arrived.",
        ShellSentence.DropUnavailable => "Files dropped on the window cannot be opened.",
        ShellSentence.DropFailed => "Files dropped on the window could not be taken.",
        ShellSentence.OpenDialogFailed => "The Load Project dialog failed.",
        ShellSentence.FolderDialogFailed => "The Choose Folder dialog failed.",
        ShellSentence.RecycleFailed => "A project file could not be moved to the Recycle Bin.",
        ShellSentence.RevealFailed => "A project file could not be shown in Explorer.",
        ShellSentence.UpdateCheckFailed => "The update feed could not be read.",
        ShellSentence.FocusUnavailable => "The keyboard focus cannot be moved into the page.",
        ShellSentence.MinimumHeightUnavailable => "The window could not be held to its minimum height.",
        _ => throw new ArgumentOutOfRangeException(nameof(sentence)),
    };
}
