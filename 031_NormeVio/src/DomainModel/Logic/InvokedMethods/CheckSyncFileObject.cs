/*
 * Answers whether a given path lies inside any account's sync folder. Execute takes the "path"
 * value from event_info and passes it, with a new JsonArray, to IsSyncFileObject, which walks the
 * global account-to-sync-context dictionary. It returns a JSON object with the boolean under
 * "IsSyncFileObject" and every account's sync path under "SyncPaths".
 */
using System;
using System.Linq;
using Json;
using NormeVio.Common;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic.InvokedMethods
{
    public class CheckSyncFileObject : BaseInvokeMethod
    {
        public override object Execute(string event_type, JsonObject event_info)
        {
            string path = event_info["path"].ToString();
            bool result = false;
            string relativeFilePath = string.Empty;
            SynchronizationContext findedContext = null;
                        
            JsonObject outObject = new JsonObject();
            JsonArray allSyncPaths = new JsonArray();
            // allSyncPaths is filled inside this call, and that is how the list of sync paths
            // reaches the output object.
            result = IsSyncFileObject(path, allSyncPaths, out findedContext);
            outObject.Add("IsSyncFileObject", result);
            outObject.Add("SyncPaths", allSyncPaths);

            return outObject;
        }

        /// <summary>
        /// Matching is a case-insensitive prefix test on whole folder names, so the path must be
        /// the sync path or lie beneath it. The first match wins, but the loop goes on so that
        /// allSyncPaths gets every account's path, null or empty ones included.
        /// </summary>
        public static bool IsSyncFileObject(string path, JsonArray allSyncPaths, out SynchronizationContext findedContext)
        {
            bool result = false;
            findedContext = null;
            foreach (string accoundId in TORVOVIAPluginGlobalContext.Instance.DicTORVOVIADiskAccountIDToSyncContexts.Keys)
            {
                SynchronizationContext resultContext = null;
                if (TORVOVIAPluginGlobalContext.Instance.DicTORVOVIADiskAccountIDToSyncContexts.TryGetValue(accoundId, out resultContext))
                {
                    allSyncPaths.Add(resultContext.SyncPath);

                    if (!result && !string.IsNullOrEmpty(resultContext.SyncPath) && IsPathUnder(path, resultContext.SyncPath))
                    {
                        findedContext = resultContext;
                        result = true;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Trims trailing separators from syncPath, then needs a case-insensitive prefix match
        /// followed by either the end of path or a separator, so a sibling folder that only shares
        /// the prefix is rejected.
        /// </summary>
        private static bool IsPathUnder(string path, string syncPath)
        {
            string root = syncPath.TrimEnd('\\', '/');
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return false;
            // Example with syncPath "C:\Sync\": root becomes "C:\Sync"; "c:\sync\a.txt" passes
            // because the next char is '\', "C:\Sync" passes on equal length, and "C:\Sync2\a.txt"
            // fails on '2'.
            return path.Length == root.Length || path[root.Length] == '\\' || path[root.Length] == '/';
        }

    }
}
