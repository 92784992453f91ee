using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace CyteTix.Desktop;

/// <summary>
/// What Windows already remembers of where its own dialogs went - read straight from the registry.
///
/// <para>
/// The item dialog keeps the files last chosen per extension under <c>...\ComDlg32\OpenSavePidlMRU</c>, and
/// the folders last visited per program under <c>...\ComDlg32\LastVisitedPidlMRU</c>. An entry in the
/// per-program list counts only when its program name is ours.
/// </para>
/// </summary>
internal static class WindowsMemory
{
    private const string ComDlg32 = @"Software\Microsoft\Windows\CurrentVersion\Explorer\ComDlg32";
    private const int MostFolders = 3;

    /// <summary>
    /// The folders Windows remembers, newest first.
    ///
    /// <para>
    /// Both lists: the folders of the files last chosen with the <c>ehsp</c> extension, then the folders our
    /// own program last visited in a dialog.
    /// </para>
    /// </summary>
    public static string[] RecentEhspFolders()
    {
        // When ProcessPath is null this is empty, and the per-program list is skipped because no
        // name could match it.
        var exe = Path.GetFileName(Environment.ProcessPath ?? string.Empty);

        // Values in the per-extension list are whole ID lists, so they pass through as they are.
        var dialog = Listed(ComDlg32 + "\\OpenSavePidlMRU\\ehsp", static value => value);
        var visited = string.IsNullOrEmpty(exe) ? [] : Listed(ComDlg32 + "\\LastVisitedPidlMRU", value => AfterProgramName(value, exe));

        // GetDirectoryName gives null for a drive root, and OfType drops those entries. A name
        // containing '~' is kept only on a local drive, where it is expanded. The second Distinct
        // catches a short form that expands to a folder already listed.
        return [.. dialog.Select(Path.GetDirectoryName).Concat(visited)
            .OfType<string>()
            .Where(folder => Path.IsPathFullyQualified(folder) && DialogPaths.IsWellFormed(folder))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(folder => !folder.Contains('~') || IsLocal(folder))
            .Select(folder => folder.Contains('~') ? Win32OpenFile.LongPathOf(folder) : folder)
            .Where(folder => !DialogPaths.IsTemporary(folder))   // before the Take - one junk entry must not lose a place
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MostFolders)];
    }

    /// <summary>
    /// Whether a folder is on one of this machine's own drives (fixed, removable, CD-ROM or RAM disk) rather
    /// than on a share.
    /// </summary>
    internal static bool IsLocal(string folder)
    {
        // Any leading backslash is treated as a share, including "\\?\" forms.
        if (folder.StartsWith(@"\", StringComparison.Ordinal)) return false;   // a UNC path is a share
        try
        {
            // For "D:\Work\Proj" the root is "D:\".
            var type = new DriveInfo(Path.GetPathRoot(folder) ?? folder).DriveType;
            return type is DriveType.Removable or DriveType.Fixed or DriveType.CDRom or DriveType.Ram;
        }
        catch (ArgumentException)
        {
            return false;   // malformed before it left the hive
        }
    }

    /// <summary>One registry list, in MRUListEx order (newest first), <paramref name="idListOf"/> cutting each value.</summary>
    private static List<string> Listed(string keyName, Func<byte[], byte[]?> idListOf)
    {
        var folders = new List<string>();
        if (!OperatingSystem.IsWindows()) return folders;   // there is no registry to read

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(keyName);
            if (key?.GetValue("MRUListEx") is not byte[] order) return folders;

            // MRUListEx holds 4-byte slot numbers, newest first. For example, 02 00 00 00 01 00 00
            // 00 FF FF FF FF gives slots 2 then 1. A trailing partial group is ignored.
            for (var at = 0; at + 4 <= order.Length; at += 4)
            {
                var slot = BitConverter.ToUInt32(order, at);
                if (slot == 0xffffffff) break;   // the end of the list

                // A slot that is missing or not binary is skipped, and the rest of the list is
                // still read.
                if (key.GetValue(slot.ToString(CultureInfo.InvariantCulture)) is not byte[] value) continue;

                var folder = PathOfIdList(idListOf(value));
                if (folder is not null) folders.Add(folder);
            }
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // A missing start folder is a dialog opening where it did before, never a dialog that will not
            // open at all.
            Console.Error.WriteLine("[shell] what Windows remembers could not be read: " + ex.Message);
        }
        return folders;
    }

    /// <summary>The PIDL part of a LastVisitedPidlMRU value - behind its program name, for ours.</summary>
    /// <remarks>
    /// The value is the program's wide-char name (NUL terminator included), then the ID list of the folder it
    /// visited. Our own name gives the rest back; another program's name gives null. The name is compared
    /// case-insensitively.
    /// </remarks>
    internal static byte[]? AfterProgramName(byte[] value, string exe)
    {
        // This steps over UTF-16 units to the first wide NUL. "a.exe" fills bytes 0–9, its NUL
        // sits at 10, and the ID list starts at 12.
        for (var at = 0; at + 1 < value.Length; at += 2)
        {
            if (value[at] != 0 || value[at + 1] != 0) continue;

            return Encoding.Unicode.GetString(value, 0, at).Equals(exe, StringComparison.OrdinalIgnoreCase)
                ? value[(at + 2)..]
                : null;
        }
        // With no NUL there is no program name, so the entry is not ours.
        return null;
    }

    /// <summary>Whether the bytes are a well-formed item ID list: item IDs up to a zero terminator.</summary>
    internal static bool IsIdList(byte[]? bytes)
    {
        if (bytes is null) return false;

        var at = 0;
        while (at + 2 <= bytes.Length)
        {
            // Each item begins with its own size, and the size counts these two bytes.
            var size = BitConverter.ToUInt16(bytes, at);
            if (size == 0) return true;                   // the terminator
            // A size below 2 is rejected, and so is one that runs past the end, so no read ever
            // leaves the array.
            if (size < 2 || at + size > bytes.Length) return false;
            at += size;
        }
        // The bytes ran out before the zero terminator.
        return false;
    }

    /// <summary>
    /// <paramref name="bytes"/> as the file system path of the item it names, or null when it names none.
    /// </summary>
    internal static string? PathOfIdList(byte[]? bytes)
    {
        if (!IsIdList(bytes)) return null;

        // The shell call takes a pointer, so the bytes are copied into native memory first.
        var pidl = Marshal.AllocCoTaskMem(bytes!.Length);
        try
        {
            Marshal.Copy(bytes, 0, pidl, bytes.Length);
            var path = new char[Win32OpenFile.PathCapacity];   // room for the longest path Windows allows
            if (!SHGetPathFromIDListEx(pidl, path, (uint)path.Length, 0)) return null;

            var end = Array.IndexOf(path, '\0');
            var text = new string(path, 0, end < 0 ? path.Length : end);
            // An item with no file system path gives an empty string here and is dropped.
            return text.Length == 0 ? null : text;
        }
        finally
        {
            Marshal.FreeCoTaskMem(pidl);
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SHGetPathFromIDListEx(nint idList, [Out] char[] path, uint capacity, uint options);
}
