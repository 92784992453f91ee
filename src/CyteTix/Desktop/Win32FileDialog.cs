using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace CyteTix.Desktop;

/// <summary>
/// The modern Windows item dialog (<c>IFileDialog</c>), shown as a modal window of its own, parented to the
/// given owner window.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Win32FileDialog
{
    /// <summary>
    /// Sequential layout with two wide-string pointers: the field order is the order the native
    /// filter spec reads, so Name must stay before Spec.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct FilterSpec
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string Name;
        [MarshalAs(UnmanagedType.LPWStr)] public string Spec;
    }

    // CLSID_FileOpenDialog: the Explorer-style open dialog.
    private static readonly Guid FileOpenDialog = new("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7");
    /// <summary>
    /// This is the same GUID as IShellItem below. It is passed as the interface ID so the parsed
    /// folder comes back as an IShellItem.
    /// </summary>
    private static readonly Guid ShellItemId = new("43826d1e-e718-42ee-bc55-a1e261c37bfe");

    private const uint FOS_NOCHANGEDIR = 0x00000008;   // keep the process's current directory
    private const uint FOS_PICKFOLDERS = 0x00000020;   // choose folders rather than files
    private const uint FOS_FORCEFILESYSTEM = 0x00000040;  // a real file system path, not a shell namespace place
    private const uint FOS_PATHMUSTEXIST = 0x00000800;  // 0x00000800 (FOS_FILEMUSTEXIST is 0x00001000)
    /// <summary>
    /// ShowFor turns this result into code 0, so a cancel is never reported as a failure.
    /// </summary>
    private const int Cancelled = unchecked((int)0x800704C7);   // HRESULT_FROM_WIN32(ERROR_CANCELLED)
    private const uint SIGDN_FILESYSPATH = 0x80058000;   // the item's path as the file system sees it

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, nint context, ref Guid interfaceId, out IShellItem item);

    /// <summary>
    /// Ask for a folder. Null with <paramref name="code"/> 0 when the person cancels; null with a non-zero
    /// code when Windows itself refuses - the code is the answer, not a second guess at why.
    /// </summary>
    public static string? PickFolder(nint owner, string title, string? folder, out int code)
    {
        // This throws if the class is not registered, because throwOnError is true. The finally
        // below is not reached in that case, since nothing was created.
        var dialog = Create(FileOpenDialog);
        try
        {
            dialog.GetOptions(out var options);
            // The flags are ORed onto the dialog's own options, so its defaults stay in force.
            dialog.SetOptions(options | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST | FOS_NOCHANGEDIR);
            dialog.SetTitle(title);
            // This runs before Show, so the dialog opens in that folder.
            OpenIn(dialog, folder);

            return ShowFor(dialog, owner, out code);
        }
        finally
        {
            // This runs on every path, including a failed Show or a throwing setter, so the dialog
            // object is never left to the finalizer.
            Marshal.FinalReleaseComObject(dialog);
        }
    }

    private static IFileDialog Create(Guid classId)
        => (IFileDialog)(Activator.CreateInstance(Type.GetTypeFromCLSID(classId, throwOnError: true))!);

    /// <summary>
    /// Where the dialog starts: the given folder, when there is one and it exists; otherwise wherever the
    /// dialog would start on its own.
    /// </summary>
    internal static void OpenIn(IFileDialog dialog, string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;

        var shellId = ShellItemId;
        // A non-zero HRESULT or a null item leaves the start folder unset, and the dialog opens
        // where it would on its own.
        if (SHCreateItemFromParsingName(folder, nint.Zero, ref shellId, out var item) != 0 || item is null) return;

        try
        {
            dialog.SetFolder(item);
        }
        finally
        {
            Marshal.FinalReleaseComObject(item);
        }
    }

    private static string? ShowFor(IFileDialog dialog, nint owner, out int code)
    {
        // Show is PreserveSig, so a cancel comes back as an HRESULT. The other members throw
        // COMException on failure.
        var hr = dialog.Show(owner);
        if (hr != 0)
        {
            code = hr == Cancelled ? 0 : hr;
            return null;
        }

        dialog.GetResult(out var item);
        try
        {
            code = 0;
            return PathOf(item);
        }
        finally
        {
            Marshal.FinalReleaseComObject(item);
        }
    }

    /// <summary>The path an item names on the file system, freed the way Windows needs it freed.</summary>
    internal static string PathOf(IShellItem item)
    {
        // Windows allocates the returned string. The finally frees it with FreeCoTaskMem even if
        // the copy throws.
        item.GetDisplayName(SIGDN_FILESYSPATH, out var name);
        try
        {
            return Marshal.PtrToStringUni(name)!;
        }
        finally
        {
            Marshal.FreeCoTaskMem(name);
        }
    }

    // ----- the COM surface ------------------------------------------------------------------------------

    [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IFileDialog
    {
        /// <summary>
        /// COM calls go by slot, so these members must keep exactly this order. Moving or dropping
        /// one calls the wrong native method.
        /// </summary>
        [PreserveSig] int Show(nint parent);
        void SetFileTypes(uint count, [MarshalAs(UnmanagedType.LPArray)] FilterSpec[] filters);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(nint events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem item);
        void SetFolder(IShellItem item);
        void GetFolder(out IShellItem item);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem item);
        void AddPlace(IShellItem item, int placement);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
        void Close(int result);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(nint filter);
    }

    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellItem
    {
        /// <summary>
        /// This is slot order again, so these members must not be reordered.
        /// </summary>
        void BindToHandler(nint context, ref Guid handler, ref Guid interfaceId, out nint result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint kind, out nint name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }
}
