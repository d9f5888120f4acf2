namespace NormeVio.Common
{
    /// <summary>
    /// A root folder of the user's disk, as FileSD.GetRootFolders lists it.
    /// </summary>
    public class RootFolder
    {
        public int Client;
        public string Name;
        public string UserUUID;
        public string FileStorageServiceName;
    }
}
