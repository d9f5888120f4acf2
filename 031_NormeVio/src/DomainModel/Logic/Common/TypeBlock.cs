namespace NormeVio.DomainModel.Logic.Common
{
    /// <summary>
    /// перечисление для разделения иформации на два типа 
    /// </summary>
    public enum TypeBlock
    {
        /// <summary>
        /// The two values start at 1, so 0 is not a valid block type.
        /// </summary>
        BlockWithDifference = 1,
        BlockWithData = 2
    }
}
