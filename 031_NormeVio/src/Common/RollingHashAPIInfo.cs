namespace NormeVio.Common
{
    /// <summary>
    /// A patch upload: the lengths of the unchanged runs, the ranges of the sent data and the size
    /// of the file the server rebuilds, as the X-Object-Meta-Patch-* headers carry them.
    /// </summary>
    public class RollingHashAPIInfo
    {
        public string PatchIntervalsAsString;
        public string PatchRangesAsString;
        public long PatchResultSize;

        /// <summary>
        /// A patch that sends no data or builds an empty file is not worth sending.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrEmpty(PatchIntervalsAsString)
                   && !string.IsNullOrEmpty(PatchRangesAsString)
                   && PatchResultSize > 0;
        }
    }
}
