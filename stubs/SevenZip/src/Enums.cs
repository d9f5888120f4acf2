// Stand-in replacement for the SevenZipSharp library, written for this project: the option enums
// that the callers set on SevenZipCompressor (only the members they use).
namespace SevenZip
{
    /// <summary>Create replaces the archive file; Append adds the files to an existing archive.</summary>
    public enum CompressionMode
    {
        Create,
        Append
    }

    /// <summary>The archive written is always .zip; SevenZip is accepted and also written as zip.</summary>
    public enum OutArchiveFormat
    {
        SevenZip,
        Zip
    }

    /// <summary>Entries are always deflated; the method only names the caller's wish.</summary>
    public enum CompressionMethod
    {
        Default,
        Lzma
    }

    public enum CompressionLevel
    {
        Fast,
        Normal
    }
}
