/*
 * Moves one file to the recycle bin through the Shell's SHFileOperation delete call, with undo
 * allowed. Any failure becomes an IOException, which the cleanup service records as a failed item.
 */
using System.Runtime.InteropServices;

namespace VCRedistFix.Services;

/// <summary>
/// 通过 Shell API 将文件送入 Windows 回收站，并禁用确认窗口与永久删除语义。
/// </summary>
public sealed class WindowsJunkFileRecycleBin : IJunkFileRecycleBin
{
    private const int FoDelete = 0x0003;

    private const ushort FofSilent = 0x0004;

    private const ushort FofNoConfirmations = 0x0010;

    private const ushort FofAllowUndo = 0x0040;

    private const ushort FofNoErrorUi = 0x0400;

    /// <summary>
    /// Field order and sizes follow the Shell's SHFILEOPSTRUCTW, which is why Flags is 16 bits and
    /// the strings marshal as UTF-16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOperation
    {
        public nint WindowHandle;

        public int Function;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string From;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string To;

        public ushort Flags;

        [MarshalAs(UnmanagedType.Bool)]
        public bool AnyOperationsAborted;

        public nint NameMappings;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string Title;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref ShFileOperation operation);

    public void SendToRecycleBin(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("文件路径不能为空", nameof(filePath));
        }

        // From must end in two null characters: the marshaller adds one, and the appended \0
        // supplies the other. The flags allow undo and suppress prompts and error dialogs.
        var operation = new ShFileOperation
        {
            WindowHandle = IntPtr.Zero,
            Function = FoDelete,
            From = filePath + "\0",
            To = null,
            Flags = (ushort)(FofAllowUndo | FofNoConfirmations | FofSilent | FofNoErrorUi),
            AnyOperationsAborted = false,
            NameMappings = IntPtr.Zero,
            Title = null
        };

        var result = SHFileOperation(ref operation);
        // A zero return with AnyOperationsAborted set still counts as a failure.
        if (result != 0 || operation.AnyOperationsAborted)
        {
            throw new IOException($"Windows 回收站操作失败，错误码 {result}");
        }
    }
}
