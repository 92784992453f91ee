// Native Open dialog and the window calls around it.
internal static class Win32OpenFile
{
    private const int OFN_HIDEREADONLY = 0x00000004;
    private const int OFN_NOCHANGEDIR = 0x00000008;
    private const int OFN_PATHMUSTEXIST = 0x00000800;
    private const int OFN_FILEMUSTEXIST = 0x00001000;
    private const int OFN_EXPLORER = 0x00080000;
    private const int OFN_ENABLESIZING = 0x00800000;
    /// <summary>
    /// In UTF-16 units, the longest path Win32 accepts; 65536 bytes once allocated.
    /// </summary>
    internal const int PathCapacity = 32768;

    [System.Runtime.InteropServices.DllImport("comdlg32.dll", EntryPoint = "GetOpenFileNameW")]
    private static extern bool GetOpenFileName(ref OpenFileName ofn);

    [System.Runtime.InteropServices.DllImport("comdlg32.dll", EntryPoint = "CommDlgExtendedError")]
    private static extern uint CommDlgExtendedError();

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    internal static extern nint GetForegroundWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    internal static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    internal static extern bool SetForegroundWindow(nint window);

    /// <summary>
    /// -4 is the Windows value of DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2.
    /// </summary>
    private static readonly nint PerMonitorAwareV2 = new(-4);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetLongPathNameW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint GetLongPathName(string shortPath, [System.Runtime.InteropServices.Out] char[] longPath, uint capacity);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetThreadDpiAwarenessContext")]
    private static extern nint SetThreadDpiAwarenessContext(nint context);

    /// <summary>
    /// C:\PROGRA~1\x.ehsp is asked as \\?\C:\PROGRA~1\x.ehsp and comes back as C:\Program
    /// Files\x.ehsp; \\srv\share\x.ehsp is asked as \\?\UNC\srv\share\x.ehsp.
    /// </summary>
    public static string LongPathOf(string path)
    {
        // The extended spelling keeps any length and any name the 8.3 form masks.
        string extended = path.StartsWith(@"\\", System.StringComparison.Ordinal)
            ? @"\\?\UNC\" + path[2..]
            : @"\\?\" + path;
        char[] buffer = new char[PathCapacity];
        uint length = GetLongPathName(extended, buffer, (uint)buffer.Length);
        // Zero is failure; a length at or above the buffer size is the room the answer would need,
        // so it did not fit.
        if (length == 0u || length >= buffer.Length)
        {
            // Some volumes keep no long name, and an error must never cost the path.
            return path;
        }
        string spoken = new(buffer, 0, (int)length);
        if (spoken.StartsWith(@"\\?\UNC\", System.StringComparison.OrdinalIgnoreCase))
        {
            // 8 drops \\?\UNC\, and the two leading backslashes are put back.
            return @"\\" + spoken[8..];
        }
        // 4 drops \\?\, so the caller gets the spelling it passed in, only longer.
        return spoken.StartsWith(@"\\?\", System.StringComparison.Ordinal) ? spoken[4..] : spoken;
    }

    // A dialog template is fixed per monitor: called on the thread that owns
    // the dialog, it opts that thread out of upscaling so the window never
    // spans monitors at a foreign size. Older Windows ignores the call.
    public static void UsePerMonitorScaling()
    {
        // The previous context is not restored; the dialog thread ends when the dialog does.
        try { _ = SetThreadDpiAwarenessContext(PerMonitorAwareV2); }
        catch (System.EntryPointNotFoundException) { }
    }

    // Null with code 0 is a plain Cancel; an error code is the dialog's failure.
    // name, pattern pairs and the extension carry no trailing separator here.
    public static string Show(nint owner, string title, string filterName, string filterPattern, string extension, out uint code)
    {
        // The filter is name, NUL, pattern, NUL, NUL; the marshaller adds one more terminator.
        nint filter = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(filterName + "\0" + filterPattern + "\0\0");
        nint dialogTitle = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(title);
        nint defaultExtension = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(extension);
        // Room for the longest Win32 path, in UTF-16 units.
        nint path = System.Runtime.InteropServices.Marshal.AllocHGlobal(PathCapacity * 2);
        try
        {
            // Without an initial directory the dialog opens wherever it was
            // last used in this user profile.
            System.Runtime.InteropServices.Marshal.WriteInt16(path, 0, (short)0);
            // nFilterIndex is 1-based, so 1 picks the one filter. NOCHANGEDIR leaves the process's
            // current directory where it was; FILEMUSTEXIST refuses names of files that do not
            // exist.
            OpenFileName ofn = new()
            {
                lStructSize = System.Runtime.InteropServices.Marshal.SizeOf<OpenFileName>(),
                hwndOwner = owner,
                lpstrFilter = filter,
                nFilterIndex = 1,
                lpstrFile = path,
                nMaxFile = PathCapacity,
                lpstrTitle = dialogTitle,
                lpstrDefExt = defaultExtension,
                Flags = OFN_EXPLORER | OFN_ENABLESIZING | OFN_PATHMUSTEXIST | OFN_HIDEREADONLY | OFN_FILEMUSTEXIST | OFN_NOCHANGEDIR,
            };
            // A single selection, so the buffer holds one NUL-terminated path.
            if (GetOpenFileName(ref ofn))
            {
                code = 0u;
                return System.Runtime.InteropServices.Marshal.PtrToStringUni(path);
            }
            // Read right after the failure; 0 here means the user cancelled.
            code = CommDlgExtendedError();
            return null;
        }
        finally
        {
            // All four blocks are freed whether the dialog returned, failed or threw.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(path);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(defaultExtension);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(dialogTitle);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(filter);
        }
    }

    /// <summary>
    /// Field order and sizes follow OPENFILENAMEW; lStructSize counts the trailing reserved fields
    /// and FlagsEx, the full modern size.
    /// </summary>
    private struct OpenFileName
    {
        public int lStructSize;
        public nint hwndOwner;
        public nint hInstance;
        public nint lpstrFilter;
        public nint lpstrCustomFilter;
        public int nMaxCustFilter;
        public int nFilterIndex;
        public nint lpstrFile;
        public int nMaxFile;
        public nint lpstrFileTitle;
        public int nMaxFileTitle;
        public nint lpstrInitialDir;
        public nint lpstrTitle;
        public int Flags;
        public short nFileOffset;
        public short nFileExtension;
        public nint lpstrDefExt;
        public nint lCustData;
        public nint lpfnHook;
        public nint lpTemplateName;
        public nint pvReserved;
        public int dwReserved;
        public int FlagsEx;
    }
}
