using System.Runtime.InteropServices;

namespace RaldeTix.Native;

/// <summary>
/// The Windows open-file dialog for the pages that need a local file path (a crash dump, the DPC
/// executable), owned by the main window. A dismissed dialog gives null.
/// </summary>
internal static class FolderPickerDialog
{
    /// <summary>
    /// The dialog starts in Windows\Minidump only when that folder exists.
    /// </summary>
    internal static string? PickCrashDump(IntPtr owner)
        => Pick(owner, "选择转储文件", "转储文件 (*.dmp)\0*.dmp\0所有文件\0*.*\0",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump"));

    internal static string? PickExecutable(IntPtr owner, string currentPath, string title)
        => Pick(owner, title, "程序 (*.exe)\0*.exe\0",
            string.IsNullOrEmpty(currentPath) ? null : Path.GetDirectoryName(currentPath));

    private static string? Pick(IntPtr owner, string title, string filter, string? initialDirectory)
    {
        // MaxFile counts characters, so the buffer is capacity × 2 bytes, 65536.
        const int capacity = 32768;
        IntPtr buffer = Marshal.AllocHGlobal(capacity * sizeof(char));
        try
        {
            // A leading null character makes the dialog open with an empty file name.
            Marshal.WriteInt16(buffer, 0);
            // The filter pairs already end in \0. The extra \0, plus the one the marshaller
            // appends, ends the list with the required double null.
            var dialog = new OpenFileName
            {
                StructSize = Marshal.SizeOf<OpenFileName>(), Owner = owner, Filter = filter + "\0", FilterIndex = 1,
                File = buffer, MaxFile = capacity, Title = title,
                InitialDirectory = initialDirectory is not null && Directory.Exists(initialDirectory) ? initialDirectory : null,
                Flags = FileMustExist | PathMustExist | NoChangeDirectory | Explorer | DontAddToRecent
            };
            // Without multi-select the buffer holds a single null-terminated path.
            if (GetOpenFileNameW(ref dialog)) return Marshal.PtrToStringUni(buffer);
            // Zero means the user closed the dialog; any other code is a dialog failure.
            uint error = CommDlgExtendedError();
            return error == 0 ? null : throw new InvalidOperationException($"文件选择窗口未能打开（0x{error:X}）。");
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private const int FileMustExist = 0x1000, PathMustExist = 0x800, NoChangeDirectory = 0x8, Explorer = 0x80000, DontAddToRecent = 0x2000000;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenFileName
    {
        public int StructSize;
        public IntPtr Owner;
        public IntPtr Instance;
        public string Filter;
        public IntPtr CustomFilter;
        public int MaxCustomFilter;
        public int FilterIndex;
        public IntPtr File;
        public int MaxFile;
        public IntPtr FileTitle;
        public int MaxFileTitle;
        public string? InitialDirectory;
        public string Title;
        public int Flags;
        public short FileOffset;
        public short FileExtension;
        public string? DefaultExtension;
        public IntPtr CustomData;
        public IntPtr Hook;
        public IntPtr TemplateName;
        public IntPtr Reserved;
        public int ReservedFlags;
        public int FlagsEx;
    }

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetOpenFileNameW(ref OpenFileName dialog);

    [DllImport("comdlg32.dll")]
    private static extern uint CommDlgExtendedError();
}
