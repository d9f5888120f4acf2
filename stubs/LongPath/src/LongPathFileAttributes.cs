// Stand-in replacement for the System.IO.LongPath library, written for this project: the file
// attribute flags, with the Win32 FILE_ATTRIBUTE_* values that System.IO.FileAttributes also uses.

namespace System.IO.LongPath
{
    /// <summary>
    /// Attributes of a file or folder. A path that does not exist reads as all bits set, as
    /// INVALID_FILE_ATTRIBUTES does on Windows.
    /// </summary>
    [Flags]
    public enum LongPathFileAttributes
    {
        ReadOnly = 0x1,
        ReparsePoint = 0x400
    }
}
