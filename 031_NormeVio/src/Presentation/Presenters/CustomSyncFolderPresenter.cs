/*
 * Backs the dialog where the user picks which remote folders to synchronize for one account. When
 * the view raises OnInitCustomFolder, a background thread reads the account's current and default
 * black lists and loads the remote folder tree with a single worker thread. It turns that tree
 * into a flat JSON array with id and parent links, pushes everything into the view, then raises
 * OnUploadForm so the view shows the dialog. UpdateClick canonicalizes and deduplicates the chosen
 * lists, writes them through the global context only when they differ from the current ones, and
 * closes the form by aborting any running threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NormeVio.Common;
using System.Collections;
using NormeVio.DomainModel;
using NormeVio.DomainModel.Models;
using System.Threading;
using NormeVio.Common.Views;
using NormeVio.Presentation.Common;
using System.IO;
using System.Windows.Forms;
using Json;
using NormeVio.DomainModel.Logic;

namespace NormeVio.Presentation.Presenters
{
    public class CustomSyncFolderPresenter
    {
        public static bool exitSetting = false;
        public string folderPath = "";
        public static string jsonFolder = "";
        /// <summary>
        /// Raised from the loading thread once the view properties are filled; the constructor
        /// wires it to UploadForm.
        /// </summary>
        public ActionDelegate OnUploadForm;
        
        /// <summary>
        /// Set right after the loading thread is started; while it is false, UpdateClick saves
        /// nothing and only closes the form.
        /// </summary>
        private bool endThread;
        /// <summary>
        /// Holds the user's own black-listed folders without the default skipped ones; GetJson
        /// reads it to decide which folders start unselected.
        /// </summary>
        private ArrayList tempArray = new ArrayList();

        private Thread FormThread;
        private List<Thread> ChildrenTread;

        private TORVOVIADiskAccountInfo _account;
        private IWizardHost View;

        /// <summary>
        /// Never reset, so ids keep growing across all conversions done by the same presenter.
        /// </summary>
        private int idElement;

        public CustomSyncFolderPresenter(IApplicationController controller, IWizardHost view, TORVOVIADiskAccountInfo account) {
            View = view;
            _account = account;
            // Because of this subscription, each OnInitCustomFolder event starts a new loading
            // thread.
            view.OnInitCustomFolder += new ActionDelegate(View_OnInit);
            OnUploadForm += new ActionDelegate(UploadForm);
        }

        private void View_OnInit() {
            UploadSetting();
            endThread = true;
        }

        private void UploadForm() {
            View.InitCustomSyncFolder();
        }
        
        private bool isArrayEquals(string[] someArray, string[] anotherArray) {            
            if (someArray == null && anotherArray == null) return true;            
            if(someArray.Length == anotherArray.Length && anotherArray.Length == 0) return true;
            
            if (someArray == null && anotherArray != null || someArray != null && anotherArray == null) return true;
            
            // The comparison ignores order: it needs equal lengths and every element of the first
            // array present in the second, so {"a","b"} equals {"b","a"}.
            if (anotherArray.Length != someArray.Length) return false;

            foreach(string s in someArray){
               if(Array.IndexOf(anotherArray, s)<0) return false;
            }
            return true;
        }

        public void UpdateClick(ArrayList unSyncFolders, ArrayList syncFolders)
        {
            //чтобы не записывать в файл настройки заного в случае того, что настройки не поменялись
            if (endThread)
            {
                var unSyncFoldersCanonicalPathList = new List<string>(Array.ConvertAll((unSyncFolders.ToArray(typeof(string)) as string[]),
                                                  c => c = FileHelper.GetCanonicalPathFromPathString(c)));
                // The white list is taken only when the black list has entries; with no
                // black-listed folders it is saved empty.
                var syncFoldersCanonicalPathList = unSyncFoldersCanonicalPathList.Count == 0 ? new List<string>() :
                    new List<string>(Array.ConvertAll((syncFolders.ToArray(typeof(string))) as string[],
                                                      c => c = FileHelper.GetCanonicalPathFromPathString(c)));

                // Nested entries are dropped so each list holds only the outermost folders.
                unSyncFoldersCanonicalPathList = RemoveDuplicate(unSyncFoldersCanonicalPathList);
                syncFoldersCanonicalPathList = RemoveDuplicate(syncFoldersCanonicalPathList);

                string[] blackListArray = unSyncFoldersCanonicalPathList.ToArray();
                string[] whiteListArray = syncFoldersCanonicalPathList.ToArray();

                var accountID = _account.TORVOVIADiskAccountID();
                // Without a sync context and a FilePathChecker for the account nothing is saved,
                // though the form is still closed.
                if (TORVOVIAPluginGlobalContext.Instance.DicTORVOVIADiskAccountIDToSyncContexts.ContainsKey(accountID) &&
                    TORVOVIAPluginGlobalContext.Instance.DicTORVOVIADiskAccountIDToSyncContexts[accountID] != null &&
                    TORVOVIAPluginGlobalContext.Instance.DicTORVOVIADiskAccountIDToSyncContexts[accountID].FilePathChecker != null) {

                    var syncContext = TORVOVIAPluginGlobalContext.Instance.DicTORVOVIADiskAccountIDToSyncContexts[accountID];
                    string[] oldBlackListArray = syncContext.FilePathChecker.GetBlackPathItems().ConvertAll(c => c.Path).ToArray();
                    string[] oldWhiteListArray = syncContext.FilePathChecker.GetWhitePathItems().ConvertAll(c => c.Path).ToArray();

                    // Settings are written only when the black or the white list changed, which
                    // avoids rewriting them for an unchanged choice.
                    if (!isArrayEquals(oldBlackListArray, blackListArray) || !isArrayEquals(oldWhiteListArray, whiteListArray)) {
                        TORVOVIAPluginGlobalContext.Instance.ChangeAccountBlackAndWhiteLists(accountID, blackListArray, whiteListArray);
                    }
                 }
            }
            // Runs whether or not anything was saved, and also when UpdateClick arrives before
            // loading has started.
            CloseForm();
        }

        private List<string> RemoveDuplicate(List<string> blackList)
        {
            var result = new List<string>();
            // Sorts the caller's list in place with CompareByLength before filtering it.
            blackList.Sort(new CompareByLength());

            foreach (var item in blackList)
            {
                // An item is kept only when no already-kept item is a textual prefix of it, so
                // once "X\A" is kept, "X\A\B" is dropped.
                if(result.Find(c => item.IndexOf(c) == 0) == null)
                {
                    result.Add(item);
                }
            }

            return result;
        }

        public void CloseForm()
        {
            // Clears the static JSON copy so a later opening doesn't see the old tree.
            jsonFolder = "";
            if (ChildrenTread != null) {
                for (int i = 0; i < ChildrenTread.Count; i++) {
                    if (ChildrenTread[i] != null) {
                        ChildrenTread[i].Abort();
                    }
                }
                ChildrenTread.Clear();
            }
            if (FormThread != null)
            {
                // Aborting the loading thread surfaces there as a ThreadAbortException, which
                // UploadSettingThread logs as the dialog being closed.
                FormThread.Abort();
                FormThread = null;
            }
        }

        private void UploadSetting() {
            // Loading runs on its own thread, marked as background so it won't keep the process
            // alive.
            FormThread = new Thread(() => UploadSettingThread());
            FormThread.IsBackground = true;
            FormThread.Start();
        }

        private void UploadSettingThread() {
            try {
                var accountID = _account.TORVOVIADiskAccountID();
                NormeVio.DomainModel.Models.SynchronizationContext context = TORVOVIAPluginGlobalContext.Instance.DicTORVOVIADiskAccountIDToSyncContexts.ContainsKey(accountID) ? TORVOVIAPluginGlobalContext.Instance.DicTORVOVIADiskAccountIDToSyncContexts[accountID] : null;
                ArrayList defaultBlackList = new ArrayList();
                ArrayList unSyncFolders = new ArrayList();
                if (context != null && context.FilePathChecker != null) {
                    // The defaults and the black paths are both trimmed of a trailing '\' so
                    // Contains can compare them; the defaults go to the view as disabled folders.
                    defaultBlackList = new ArrayList((context.FilePathChecker.BlackList as BlackList).GetDefaultSkippedFolders(context.FilePathChecker.SyncPath).ConvertAll(c => c.TrimEnd('\\')));
                    var blackPath = context.FilePathChecker.GetBlackPathItems().ConvertAll(c => c.Path.TrimEnd('\\'));
                    // What remains after removing the defaults is the user's own black list.
                    unSyncFolders = new ArrayList(blackPath.FindAll(c => !defaultBlackList.Contains(c)));
                }
                tempArray = unSyncFolders;
                View.DisabledFolders = defaultBlackList;

                string syncPath = _account.SyncPath;
                string jsonString = String.Empty;

                ContainerOfHierarchyInfo hierarchyInfoContainer = null;
                List<InfoFileOrFolderInHierarchy> folderItems = new List<InfoFileOrFolderInHierarchy>();

                if (context != null) {
                    TORVOVIADiskSyncProvider remoteProvider = null;
                    if (context.SyncProviders.ContainsKey(SyncProviderType.Remote)) {
                        remoteProvider = (TORVOVIADiskSyncProvider)context.SyncProviders[SyncProviderType.Remote];
                    }
                    // The remote tree is requested only from an initialized remote provider that
                    // has a controller; otherwise the container stays null and the fallback item
                    // below is shown.
                    if ((remoteProvider != null) && remoteProvider.IsInit && (remoteProvider.RemoteController != null)) {
                        try {
                            // The folder tree for the dialog is loaded with one thread.
                            hierarchyInfoContainer = remoteProvider.RemoteController.GetAllHierarchyInfo(countThread: 1);
                            hierarchyInfoContainer.StartAllThreads();
                            hierarchyInfoContainer.WaitThreads();
                        } catch (System.Threading.ThreadAbortException) {
                            throw;
                        } catch (Exception ex) {
                            LogWriter.Instance.Write(ex);
                            if (hierarchyInfoContainer != null) {
                                hierarchyInfoContainer.Status = StatusOfMultiThreadedTasks.Failed_UnknownError;
                            }
                        } finally {
                            if (hierarchyInfoContainer != null) {
                                hierarchyInfoContainer.StopAllThreads();
                            }
                        }
                    }
                }

                // On failure the dialog still gets a single placeholder folder item holding an
                // error text instead of an empty tree.
                if ((hierarchyInfoContainer == null) || (hierarchyInfoContainer.Status != StatusOfMultiThreadedTasks.Successful)) {
                    folderItems.Add(new InfoFileOrFolderInHierarchy() {
                        is_folder = true,
                        object_name = "Не удалось установить соединение"
                    });
                } else {
                    // A load that succeeds but finds nothing gives another placeholder item
                    // telling the user there are no folders yet.
                    if (hierarchyInfoContainer.GetAllHierarchyInfo().Count == 0) {
                        folderItems.Add(new InfoFileOrFolderInHierarchy() {
                            is_folder = true,
                            object_name = "В вашем СБИС.Диск пока нет папок. Нажмите \"Готово\" для продолжения."
                        });
                    } else {
                        folderItems.AddRange(hierarchyInfoContainer.Folders);
                    }
                }                

                jsonString = ConvertHierarchyItemsToJSONString(folderItems);

                View.SyncFolder = jsonString;

                if (context != null) {
                    // The static copy is kept only when the account has a sync context.
                    jsonFolder=jsonString;
                }
                View.UnSyncFolders = unSyncFolders;

                // Calls View.InitCustomSyncFolder through UploadForm, from this background thread.
                OnUploadForm();

            } catch (System.Threading.ThreadAbortException exc) {
                // CloseForm aborts this thread when the dialog closes, and that case is logged at
                // trace level only.
                LogWriter.Instance.Write("закрытие окна выбора папок. " + exc.Message, LogType.Trace);
            }
        }

        private string ConvertHierarchyItemsToJSONString(List<InfoFileOrFolderInHierarchy> folderItems) {
            JsonArray array = new JsonArray();

            int idParent = 0;
            int tempId;
            foreach (InfoFileOrFolderInHierarchy item in folderItems) {
                idParent = 0;
                // Ids start at 1 for a new presenter, so an idParent of 0 can stand for "no
                // parent" in GetJson.
                tempId = ++idElement;

                // Looks for an earlier element whose path text, plus this item's name and '\',
                // equals folderPath plus '\' plus the item's relative path; a match becomes the
                // item's parent and gets "parent@" set. Parents must therefore come before their
                // children in folderItems, and when several elements match, the last one wins.
                foreach (IJsonType el in array) {
                    if ((((el as  JsonObject)["path"] + item.object_name + "\\")) == (folderPath + "\\" + item.relative_path)) {
                        idParent = int.Parse(((el as JsonObject)["id"]).ToString());
                        (el as JsonObject)["parent@"] = JsonBoolean.True;
                    }
                }
                array.Add(GetJson(item, idParent, false, tempId));
            }
            JsonWriter writer = new JsonWriter(); 
            array.Write(writer);
            return writer.ToString();
        }
        
        private Json.JsonObject GetJson(InfoFileOrFolderInHierarchy directoryInfo, int idParent, bool isParent, int idElement) {
            Json.JsonObject jO = new Json.JsonObject();
            jO.Add("title", directoryInfo.object_name);
            // Items without a relative path, such as the placeholders, get an empty path.
            jO.Add("path", directoryInfo.relative_path == null ? "" : folderPath + "\\" + directoryInfo.relative_path);
            jO.Add("id", idElement);
            bool flag = true;
            // Example: with a black-listed entry "X\A", a folder whose folderPath + '\' +
            // relative_path is "X\A\B\" starts with "X\A\" and gets select false, while "X\AB\"
            // stays selected.
            foreach (object item in tempArray) {
                if ((folderPath + "\\" + directoryInfo.relative_path).StartsWith(item.ToString() + "\\")) {
                    flag = false;
                }
            }
            jO.Add("select", flag);
            // Top-level items get no "parent" key; "parent@" starts false, and
            // ConvertHierarchyItemsToJSONString sets it to true once a child points at the
            // element.
            if (idParent!=0) {
                jO.Add("parent", idParent);
            }
            jO.Add("parent@", isParent);
            return jO;
        }

    }
}
