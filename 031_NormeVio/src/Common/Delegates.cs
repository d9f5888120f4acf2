namespace NormeVio.Common
{
    public delegate void ActionDelegate();

    public delegate void Action<in T1, in T2>(T1 arg1, T2 arg2);

    /// <summary>
    /// Reports the bytes transferred so far for the path or address.
    /// </summary>
    public delegate void AppendByteHandler(long appendedBytes, string path);
}
