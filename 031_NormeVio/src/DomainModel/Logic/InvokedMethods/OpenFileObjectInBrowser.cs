/*
 * Handles a request to show a synced file or folder on the web. The given path is checked against
 * the synced folders, its remote UUID is looked up, and the object's shared-disk page on the
 * context's domain is opened with Process.Start, which hands the URL to the default browser.
 */
using Json;
using NormeVio.Common;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic.InvokedMethods
{
    public class OpenFileObjectInBrowser : CheckSyncFileObject
    {
        public override object Execute(string event_type, JsonObject event_info)
        {
            var path = event_info["path"].ToString();
            var isRightPath = false;
            SynchronizationContext synchContext = null;
            var returnValue = new JsonObject();
            var allSyncPaths = new JsonArray();

            // Also fills allSyncPaths and sets synchContext.
            isRightPath = IsSyncFileObject(path, allSyncPaths, out synchContext);

            //операция допустима
            if (isRightPath && synchContext != null && synchContext.LSRTree != null)
            {
                var fsom = synchContext.TryToGetRemoteValueOfFileSystemObjectByPath(path);

                if (fsom != null && !string.IsNullOrEmpty(fsom.ObjectUUID))
                {
                    //открываем в браузере
                    var url = string.Format("https://{0}/shared/disk/{1}", synchContext.Domain, fsom.ObjectUUID);
                    System.Diagnostics.Process.Start(url);
                    
                    returnValue.Add("Successful", true);
                    returnValue.Add("AllSyncPaths", allSyncPaths);
                    return returnValue;
                }
            }

            // Null covers a path outside the synced folders, a context with no LSRTree and an
            // object with no remote UUID.
            return null;
        }
    }
}
