/*
 * Connects the launcher's WinForms windows and the managers behind them to callers that exchange
 * JSON text. The class owns the main, notification, settings, add/edit-account and certificate
 * forms. It opens or creates them on request and routes calls to the account, notification, crypto
 * and plugin managers reached through Program and the plugin global context. Results are built as
 * Json objects or arrays and turned into strings by the two private converter helpers; most
 * methods log exceptions and return an empty object, an empty array or nothing. Manager events
 * that may arrive off the UI thread are queued onto the main form with BeginInvoke, so
 * CreateBaseForms must run before any method that touches _MainForm or _NotifyForm.
 */
using Json;
using Lib;
using Lib.Notifications;
using Lib.Records;
using Plugin;
using NormeVio.Presentation.Presenters;
using NormeVio.Screenshot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Launcher.Forms.NormeVioForms;
using Launcher.Utilities;
using NormeVio.Common;
using NormeVio.DomainModel;
using NormeVio.DomainModel.Logic;
using NormeVio.DomainModel.Models;
using SynchronizationContext = NormeVio.DomainModel.Models.SynchronizationContext;


namespace Launcher
{
    /// <summary>
    /// ComVisible exposes the public members of this class to COM clients, and the FullTrust
    /// PermissionSet demand makes code access security check that callers hold full trust before
    /// they use the class.
    /// </summary>
    [ComVisible(true)]
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public class GuiGateway
    {
        /// <summary>
        /// Russian message placed in the errorText field of certificate entries whose ValidTo has
        /// already passed, when getValidCertListAsync builds its result list.
        /// </summary>
        private const string CERTIFICATE_HAS_EXPIRED = "Срок действия сертификата истёк.";

        /// <summary>
        /// Nested two-argument delegate. Inside this class the unqualified name Action&lt;T1,
        /// T2&gt; resolves to this type and not to System.Action, which is why OnGetPathSendTo has
        /// this type while the other callback fields spell out System.Action.
        /// </summary>
        public delegate void Action<in T1, in T2>(T1 arg1, T2 arg2);

        /// <summary>
        /// Notification categories as the GUI sees them; callers pass them as plain ints that are
        /// cast back, so the numeric values must stay stable.
        /// </summary>
        public enum GuiNotificationType
        {
            /// <summary>
            /// Value 0. The system branches of getNotifiesCount and getNotifys always accept it,
            /// whatever the settings say.
            /// </summary>
            SystemErrorMessage = 0,
            /// <summary>
            /// Value 1. getNotifiesCount and getNotifys compare the raw int with the literal 1 to
            /// apply SHOW_SYSTEM_INFO_NOTIFICATIONS, so moving this member would silently change
            /// which category that filter hits.
            /// </summary>
            SystemInfoMessage,
            AccountMessage,
            NotificationMessage,
            NotificationTask,
            NotificationNews,
            /// <summary>
            /// Single GUI bucket for several domain types; see the many-to-one cases in
            /// NotificationTypeToGuiNotificationType.
            /// </summary>
            NotificationSimple,
            NotificationDoc,
            NotificationDemand,
        }

        /// <summary>
        /// Maps a GUI category to its domain type one to one. NotificationSimple has no case here,
        /// so it falls to the default branch along with any out-of-range int cast into the enum.
        /// Callers in this class reach it only for the system and typed categories.
        /// </summary>
        public static NotificationType GuiNotificationTypeToNotificationType(GuiNotificationType guiNotificationType)
        {
            switch (guiNotificationType)
            {
                case GuiNotificationType.SystemErrorMessage: return NotificationType.SystemErrorMessage;
                case GuiNotificationType.SystemInfoMessage: return NotificationType.SystemInfoMessage;
                case GuiNotificationType.AccountMessage: return NotificationType.AccountMessage;
                case GuiNotificationType.NotificationMessage: return NotificationType.NotificationMessage;
                case GuiNotificationType.NotificationTask: return NotificationType.NotificationTask;
                case GuiNotificationType.NotificationNews: return NotificationType.NotificationNews;
                case GuiNotificationType.NotificationDoc: return NotificationType.NotificationDoc;
                case GuiNotificationType.NotificationDemand: return NotificationType.NotificationDemand;
                // For example, NotificationSimple or (GuiNotificationType)42 both yield
                // default(NotificationType), the domain enum's zero value.
                default: return default(NotificationType);
            }
        }

        /// <summary>
        /// The reverse mapping is many to one: sensitivity, conversation, greeting, birthday and
        /// mail-message types all collapse into NotificationSimple. A round trip through both
        /// methods therefore does not restore the original type.
        /// </summary>
        public static GuiNotificationType NotificationTypeToGuiNotificationType(NotificationType notificationType)
        {
            switch (notificationType)
            {
                case NotificationType.SystemErrorMessage: return GuiNotificationType.SystemErrorMessage;
                case NotificationType.SystemInfoMessage: return GuiNotificationType.SystemInfoMessage;
                case NotificationType.AccountMessage: return GuiNotificationType.AccountMessage;
                case NotificationType.NotificationMessage: return GuiNotificationType.NotificationMessage;
                case NotificationType.NotificationTask: return GuiNotificationType.NotificationTask;
                case NotificationType.NotificationNews: return GuiNotificationType.NotificationNews;
                case NotificationType.NotificationSimple: return GuiNotificationType.NotificationSimple;
                // Grouped with the simple notifications for display; the GUI cannot tell these
                // apart by NotifyType.
                case NotificationType.NotificationSensitivity: return GuiNotificationType.NotificationSimple;
                case NotificationType.NotificationDoc: return GuiNotificationType.NotificationDoc;
                case NotificationType.NotificationDemand: return GuiNotificationType.NotificationDemand;
                case NotificationType.NotificationConversation: return GuiNotificationType.NotificationSimple;
                case NotificationType.NotificationGreeting: return GuiNotificationType.NotificationSimple;
                case NotificationType.NotificationBirthday: return GuiNotificationType.NotificationSimple;
                case NotificationType.NotificationMailMessage: return GuiNotificationType.NotificationSimple;
                // Domain types with no case here are shown as system errors and not dropped.
                default: return GuiNotificationType.SystemErrorMessage;
            }
        }

        public GuiGateway()
        {
        }

        /// <summary>
        /// The finalizer calls Close, which closes whichever forms were ever created; forms that
        /// are still null are skipped.
        /// </summary>
        ~GuiGateway()
        {
            this.Close();
        }

        /// <summary>
        /// Must run before showMainWindow, the notification handlers and the other methods that
        /// touch _MainForm or _NotifyForm, since those fields stay null until now. Each form
        /// receives this gateway so it can call back into it.
        /// </summary>
        public void CreateBaseForms()
        {
            this._MainForm = new Forms.FormMain(this);
            this._NotifyForm = new FormNotify(this);

            // Whenever the main window becomes visible the popup is hidden, so this path never
            // leaves both shown at once.
            this._MainForm.VisibleChanged += (sender, e) =>
            {
                if (this._MainForm.Visible)
                {
                    this._NotifyForm.Hide();
                }
            };
        }

        /// <summary>
        /// Closes each form that exists. The settings, account and certificate forms are created
        /// only on demand, hence the null checks. The fields are not cleared, so references to
        /// closed forms remain.
        /// </summary>
        internal void Close()
        {
            if (this._MainForm != null)
            {
                this._MainForm.Close();
            }

            if (this._NotifyForm != null)
            {
                this._NotifyForm.Close();
            }

            if (this._SettingsForm != null)
            {
                this._SettingsForm.Close();
            }

            if (this._FormAddEditAccount != null)
            {
                this._FormAddEditAccount.Close();
            }

            if (this._FormCertificate != null)
            {
                this._FormCertificate.Close();
            }
        }

        /// <summary>
        /// Reads WinForms Application.ProductName, which comes from the entry assembly's
        /// attributes.
        /// </summary>
        public string productName()
        {
            return System.Windows.Forms.Application.ProductName;
        }

        public string productVersion()
        {
            return System.Windows.Forms.Application.ProductVersion;
        }

        public string resourcesPath()
        {
            String path = LauncherService.ResourcesPath();
            Log.WriteDebug("resourcesPath: " + path);
            return "file://" + path.Replace('\\', '/');
        }

        /// <summary>
        /// Reads a whole file as text through WebClient.OpenRead after converting forward slashes
        /// to backslashes. Any failure is logged and an empty string is returned, so callers cannot
        /// tell an empty file from a failed read.
        /// </summary>
        public string getFileContent(string filepath)
        {
            Log.WriteDebug("getFileContent: " + filepath);
            String result = String.Empty;
            try
            {
                // For example, "C:/res/page.html" becomes "C:\res\page.html" before it is opened.
                String localPath = filepath.Replace('/', '\\');
                Log.WriteDebug("getFileContent: resultPath: " + localPath);
                using (var webClient = new WebClient())
                {
                    using (var stream = webClient.OpenRead(localPath))
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            result = reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Can't load file content " + ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Writes a line shaped as "GUI error. &lt;url&gt;:&lt;line&gt; &lt;message&gt;" to the
        /// error log.
        /// </summary>
        public void logError(string err_msg, string url, int line_number)
        {
            Log.WriteError(String.Format("GUI error. {0}:{1} {2}", url, line_number, err_msg));
        }

        /// <summary>
        /// Hides the popup first, then shows and activates the main window so it takes focus.
        /// </summary>
        public void showMainWindow()
        {
            Log.WriteDebug("showMainWindow");

            this._NotifyForm.Hide();

            this._MainForm.Show();
            this._MainForm.Activate();
        }

        /// <summary>
        /// The timeout defaults to 10000 ms; the call is forwarded unchanged to the main form's
        /// tray balloon.
        /// </summary>
        public void ShowBalloonTip(string tipTitle, string tipText, System.Windows.Forms.ToolTipIcon tipIcon, int msec_timeout = 10000)
        {
            this._MainForm.ShowBalloonTip(tipTitle, tipText, tipIcon, msec_timeout);
        }

        /// <summary>
        /// The popup opens only while the main window is hidden or while the main form's
        /// isIntersected check returns true; otherwise the call does nothing.
        /// </summary>
        public void showNotifyWindow()
        {
            Log.WriteDebug("showNotifyWindow");
            if ( !this._MainForm.Visible || this._MainForm.isIntersected())
                this._NotifyForm.Show();
        }

        public void hideNotifyWindow()
        {
            Log.WriteDebug("hideNotifyWindow");

            this._NotifyForm.Hide();
        }

        /// <summary>
        /// Creates the settings form on first access and then reuses it; anything that reads this
        /// property may therefore create the form.
        /// </summary>
        private Forms.FormSettings SettingsForm
        {
            get
            {
                if (this._SettingsForm == null)
                {
                    this._SettingsForm = new Forms.FormSettings(this);
                }
                return this._SettingsForm;
            }
        }

        /// <summary>
        /// BringToFront after Show raises an already-open settings window that is behind others.
        /// </summary>
        public void showSettingsWindow()
        {
            Log.WriteDebug("showSettingsWindow");

            this.SettingsForm.Show();

            this.SettingsForm.BringToFront();
        }

        /// <summary>
        /// Uses the field and not the property, so hiding never creates a settings form that was
        /// never opened.
        /// </summary>
        public void hideSettingsWindow()
        {
            Log.WriteDebug("hideSettingsWindow");
            if (this._SettingsForm != null)
            {
                this._SettingsForm.Hide();
            }
        }

        /// <summary>
        /// The height argument is the content height reported by the page. The form's chrome (form
        /// height minus browser height) is added, the total is clamped to the working area of the
        /// screen that holds the main form, and the bottom edge is kept on that area's bottom. For
        /// example, content 500, form 620 and browser 600 give 520; with working-area bottom 1040
        /// the form's Top becomes 520. The method does nothing while MAIN_WINDOW_AUTOZISE is off.
        /// </summary>
        public void setMainWindowHeight(int height)
        {
            Log.WriteDebug("setMainWindowHeight " + height);
            if (!Settings.Instance.MAIN_WINDOW_AUTOZISE)
                return;
            height += (this._MainForm.Height - this._MainForm.BrowserHeight);

            System.Drawing.Rectangle rect = System.Windows.Forms.Screen.GetWorkingArea(this._MainForm);

            if (height > rect.Height)
            {
                height = rect.Height;
            }

            // Height and Top are changed between SuspendLayout and ResumeLayout so that layout
            // runs once for both changes.
            this._MainForm.SuspendLayout();

            this._MainForm.Height = height;
            // Anchoring to the bottom means the window grows or shrinks upward.
            this._MainForm.Top = (rect.Bottom) - this._MainForm.Height;

            this._MainForm.ResumeLayout();
        }

        /// <summary>
        /// Same sizing as setMainWindowHeight, but it is clamped and anchored to the primary
        /// screen's working area whichever screen the popup is on, and it is not gated by the
        /// autosize setting.
        /// </summary>
        public void setNoticeWindowHeight(int height)
        {
            Log.WriteDebug("setNoticeWindowHeight " + height);
            height += (this._NotifyForm.Height - this._NotifyForm.BrowserHeight);
            if (height > System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height)
            {
                System.Drawing.Rectangle rectY = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                height = rectY.Height;
            }

            this._NotifyForm.SuspendLayout();

            this._NotifyForm.Height = height;
            this._NotifyForm.Top = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Bottom - this._NotifyForm.Height;

            this._NotifyForm.ResumeLayout();
        }

        /// <summary>
        /// Empty string while the add/edit form is in add mode (_EditAccountId is null); otherwise
        /// the AccountID's string form.
        /// </summary>
        public string EditAccountId
        {
            get
            {
                if ( !this._EditAccountId.HasValue )
                {
                    return "";
                }
                return _EditAccountId.Value.ToString();
            }
        }

        /// <summary>
        /// Stores which account is being edited (null or empty means a new account), then either
        /// raises the existing add/edit form or creates it and shows it modally. ShowDialog blocks
        /// this call until the dialog closes. If AccountID.Parse throws, the error is logged, the
        /// stored id keeps its previous value and no form is opened.
        /// </summary>
        public void showAddEditAccountWindow(string account_id = null)
        {
            try
            {
                Log.WriteDebug("showAddEditAccountWindow(" + account_id + ")");

                if (!String.IsNullOrEmpty(account_id))
                {
                    AccountID acc_id = AccountID.Parse(account_id);
                    // The id is stored before the form is raised or created, so EditAccountId
                    // already reflects the requested account while the form runs.
                    this._EditAccountId = acc_id;
                }
                else
                {
                    this._EditAccountId = null;
                }

                if (this._FormAddEditAccount != null)
                {
                    this._FormAddEditAccount.BringToFront();
                } else {
                    this._FormAddEditAccount = new Forms.AddEditAccountForm(this);
                    // _FormAddEditAccount is cleared only by hideAddEditAccountWindow. While it
                    // stays non-null, a later call takes the BringToFront branch instead of
                    // creating a new dialog.
                    this._FormAddEditAccount.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
        }

        public void hideAddEditAccountWindow()
        {
            try
            {
                Log.WriteDebug("hideAddEditAccountWindow");

                if (this._FormAddEditAccount != null)
                {
                    // Close, Dispose and then null, so the next showAddEditAccountWindow builds a
                    // fresh form.
                    this._FormAddEditAccount.Close();

                    this._FormAddEditAccount.Dispose();
                    this._FormAddEditAccount = null;
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
        }

        /// <summary>
        /// Returns the domain stored by showCertificateWindow. It is null before the first call,
        /// the domain while that dialog is open, and an empty string after the dialog closes.
        /// </summary>
        public string getSavedDomainName()
        {
            return _domainName;
        }

        /// <summary>
        /// Stores the domain for getSavedDomainName, then shows the certificate form modally; this
        /// call blocks until the form closes. Both the form field and the domain are then cleared,
        /// so the domain is available only while the dialog is up.
        /// </summary>
        public void showCertificateWindow(string domainName)
        {
            _domainName = domainName;
            Log.WriteDebug("showCertificateWindow");

            _FormCertificate = new Forms.CertificateForm(this);
            _FormCertificate.ShowDialog();

            _FormCertificate = null;
            _domainName = string.Empty;
        }

        /// <summary>
        /// Requires an open add/edit form. It reads the certificate in the given container from the
        /// crypto manager, serializes it with CertificateInfoToJson and passes the JSON text to
        /// that form. It then closes the certificate dialog, which lets the ShowDialog call in
        /// showCertificateWindow return.
        /// </summary>
        public void chooseCertificate(string containerName)
        {
            try
            {
                Log.WriteDebug("chooseCertificate");

                if (this._FormAddEditAccount == null)
                {
                    Log.WriteError("FormAddEditAccount == null");
                    return;
                }

                CertificateInfo ci = Launcher.Program.CryptoManager.GetCertificateInfo(containerName);

                // A null CertificateInfo produces an empty JSON object here, not an exception.
                JsonObject cert_info_json = CertificateInfoToJson(ci);
                string cert_info_str = _ConvertJsonObjectToString(cert_info_json);
                this._FormAddEditAccount.EmitCertificateAdded(cert_info_str);

                if ( _FormCertificate != null)
                {
                    this._FormCertificate.Close();
                    this._FormCertificate = null;
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
        }

        /// <summary>
        /// Closes and forgets the certificate form if one is open; a second call does nothing.
        /// </summary>
        public void closeCertificateForm()
        {
            try
            {
                Log.WriteDebug("closeCertificateForm");

                if (_FormCertificate != null)
                {
                    this._FormCertificate.Close();
                    this._FormCertificate = null;
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
        }

        /// <summary>
        /// Builds a JSON array of every account, each enriched by AccountToJson with certificate
        /// and disk fields. An exception partway through is logged, and the accounts added before
        /// it are still returned.
        /// </summary>
        public string getAccountsInfo()
        {
            Log.WriteDebug("getAccountsInfo");
            JsonArray resultJArr = new JsonArray();
            try
            {
                foreach ( JsonObject jo in Launcher.Program.AccountManager.GetAccounts() )
                {
                    resultJArr.Add(this.AccountToJson(jo));
                }
            }
            catch ( Exception ex )
            {
                Log.WriteError(ex.ToString());
            }
            Log.WriteDebug("getAccountsInfo() returned " + resultJArr.Count);

            return _ConvertJsonArrayToString(resultJArr);
        }

        public Point getMainFormLocation()
        {
            return _MainForm.Location;
        }

        /// <summary>
        /// Setting Owner to the main form makes WinForms keep the given form above the main window
        /// and minimize and close it together with its owner.
        /// </summary>
        public void setLastObjectSyncParentMainForm(System.Windows.Forms.Form form)
        {
            form.Owner = _MainForm;
        }

        public bool SetScreenshotHotKey(ModifierKeys modifier, System.Windows.Forms.Keys key, ScreenTypes screenType)
        {
            return this._MainForm.SetScreenshotHotKey(modifier, key, screenType);
        }

        public bool DeleteScreenshotHotKey(ScreenTypes screenType)
        {
            return this._MainForm.DeleteScreenshotHotKey(screenType);
        }

        /// <summary>
        /// Goes through the SettingsForm property, so this creates the settings form if it does not
        /// exist yet.
        /// </summary>
        public void EmitSettingFormShowAccountDiskPath(string TORVOVIADiskAccountID, string path)
        {
            this.SettingsForm.SetAccountPath(TORVOVIADiskAccountID, path);
        }

        public System.Windows.Forms.ContextMenuStrip getContextMenuStripOfMainForm()
        {
            return this._MainForm.contextMenuStripTray;
        }

        #region Web сообщения

        /// <summary>
        /// The public methods in this region raise the matching On* delegate when external code has
        /// assigned it; while a delegate is null the call does nothing.
        /// </summary>
        public void UpdateTransparencyKey()
        {
            if ( this.OnUpdateTransparencyKey != null)
            {
                this.OnUpdateTransparencyKey();
            }            
        }

        public void UpdatePageWizard()
        {
            if ( this.OnUpdatePageWizard != null)
            {
                this.OnUpdatePageWizard();
            }            
        }

        public void WebDisconnectFromTORVOVIADiskButtonClick()
        {
            if (this.OnDisconnectFromTORVOVIADisk != null)
            {
                this.OnDisconnectFromTORVOVIADisk();
            }
        }

        /// <summary>
        /// Raised by WebDisconnectFromTORVOVIADiskButtonClick.
        /// </summary>
        public System.Action OnDisconnectFromTORVOVIADisk;

        public void CloseScreenshot()
        {
            if (this.OnCloseScreenshot != null)
            {
                this.OnCloseScreenshot();
            }
        }

        public void SaveScreenshot()
        {
            if (this.OnSaveScreenshot != null)
            {
                this.OnSaveScreenshot();
            }
        }

        /// <summary>
        /// The handler runs later on the main form's UI thread through BeginInvoke, so this method
        /// returns before the presenter sees the status. The null check happens when the queued
        /// work runs, not at call time.
        /// </summary>
        public void UpdatePublicLink(int type, string message, string guid)
        {
            _MainForm.BeginInvoke(new EventHandler((e, m) =>
                                                   {
                                                       if (this.OnUpdatePublicLink != null)
                                                       {
                                                           this.OnUpdatePublicLink(type, message, guid);
                                                       }
                                                   }));
        }

        /// <summary>
        /// ID of the most recently started public-link presenter; empty until the first
        /// RunPublicLink call.
        /// </summary>
        public String PublicLinkPresenterID = String.Empty;
        /// <summary>
        /// Lock guarding the read, expire and replace steps of RunPublicLink.
        /// </summary>
        private Object _PublicLinkLockObject = new Object();

        /// <summary>
        /// Starts a new public-link presenter and returns its new GUID at once. Under the lock it
        /// first sends OperationStatus.Expired to the previous presenter (if any), then queues the
        /// new presenter on the UI thread and records the new ID. Two concurrent calls therefore
        /// cannot expire the same previous ID and both overwrite the record.
        /// </summary>
        public string RunPublicLink(string filename, bool isFolder)
        {
            string newPublicLinkPresenterID = Guid.NewGuid().ToString();
            bool lockWasTaken = false;
            object obj = this._PublicLinkLockObject;
            try
            {
                // Monitor.Enter with a ref flag, paired with the finally block, releases the lock
                // only if it was actually taken.
                Monitor.Enter(obj, ref lockWasTaken);

                if (!string.IsNullOrEmpty(PublicLinkPresenterID))
                {
                    UpdatePublicLink((int)OperationStatus.Expired, string.Empty, PublicLinkPresenterID);
                }

                // The presenter starts asynchronously on the UI thread; the ID returned below may
                // be in the caller's hands before the presenter exists.
                _MainForm.BeginInvoke(new EventHandler((e, m) =>
                    TORVOVIAPluginGlobalContext.Instance.ApplicationController.Run<PublicLinkPresenter, string, bool, string>(filename, isFolder, newPublicLinkPresenterID)));

                PublicLinkPresenterID = newPublicLinkPresenterID;

            }
            finally
            {
                if (lockWasTaken) Monitor.Exit(obj);
            }
            return newPublicLinkPresenterID;
        }

        public void InitCustomForm()
        {
            if(OnInitCustomForm != null)
            {
                OnInitCustomForm();
            }
        }

        /// <summary>
        /// Called by SetSendToPath with the chosen path.
        /// </summary>
        public System.Action<string> OnSetSendToPath;

        public void SetSendToPath(string path)
        {
            if (OnSetSendToPath != null)
            {
                OnSetSendToPath(path);
            }
        }

        /// <summary>
        /// Uses the nested Action&lt;T1, T2&gt; delegate declared in this class, called with a path
        /// and an integer id.
        /// </summary>
        public Action<string, int> OnGetPathSendTo;

        public void GetPathSendTo(string path, int id)
        {
            if (OnGetPathSendTo != null)
            {
                OnGetPathSendTo(path, id);
            }
        }

        /// <summary>
        /// Called by WebChangeSyncFolderClick with the path it received.
        /// </summary>
        public System.Action<string> OnChangeSyncFolderClick;

        public void WebChangeSyncFolderClick(string path)
        {
            if (this.OnChangeSyncFolderClick != null)
            {
                this.OnChangeSyncFolderClick(path);
            }
        }

        public System.Action OnClickCustomSyncFolder;

        public void WebClickCustomSyncFolder()
        {
            if (OnClickCustomSyncFolder != null)
            {
                this.OnClickCustomSyncFolder();
            }
        }

        public System.Action OnCloseForm;

        public void CloseForm()
        {
            if (this.OnCloseForm != null)
            {
                OnCloseForm();
            }            
        }

        public System.Action OnSaveOpenCustomSyncFolder;

        public void SaveOpenCustomSync()
        {
            if (this.OnSaveOpenCustomSyncFolder != null)
            {
                OnSaveOpenCustomSyncFolder();
            }            
        }

        public System.Action OnInitCustomForm;
        #endregion Web сообщения     

        /// <summary>
        /// Serializes the plugin's current screenshot settings into a JSON string.
        /// </summary>
        public string getScreenshotSetting()
        {
            JsonWriter writer = new JsonWriter();
            JsonObject result_jo = TORVOVIAPluginGlobalContext.Instance.Settings.GetScreenshotAsJSON();
            result_jo.Write(writer);
            return writer.ToString();
        }

        /// <summary>
        /// Applies screenshot settings from JSON in a fixed order. The current hotkeys are
        /// deactivated, the new values are applied and saved, and then the hotkeys are activated
        /// again, so the old key bindings are released before the new ones are registered. A
        /// malformed JSON string throws to the caller before any hotkey is touched.
        /// </summary>
        public void setScreenshotSetting(string settings)
        {
            JsonObject data = JsonConvert.Deserialize<JsonObject>(settings);
            TORVOVIAPluginGlobalContext.Instance.DeActivatedScreenshotHotKey();
            TORVOVIAPluginGlobalContext.Instance.Settings.SetScreenshotFromJSON(data);
            TORVOVIAPluginGlobalContext.Instance.SaveSettings();
            TORVOVIAPluginGlobalContext.Instance.ActivateScreenshotHotKeys();
        }

        /// <summary>
        /// Passes the base64 image and the account id to the plugin context, which stores the
        /// screenshot for that account.
        /// </summary>
        public void ScreeshotSaveInAccount(string id, string base64Img)
        {
            TORVOVIAPluginGlobalContext.Instance.SaveScreenshotInTORVOVIADisk(id, base64Img);
        }        

        /// <summary>
        /// Returns a JSON array with one disk-account entry per launcher account that has a
        /// matching disk account; it returns "[]" when the disk feature is off. The disk ID is
        /// derived from the launcher account's Uuid, Domain and IsPersonalCabinet and compared with
        /// each disk account's own ID. An exception ends the loop, and the entries collected so far
        /// are still returned.
        /// </summary>
        public string getAccountsInfoDisk()
        {
            JsonWriter writer = new JsonWriter();
            JsonArray resultJArr = new JsonArray();
            if (TORVOVIAPluginGlobalContext.Instance.TORVOVIADiskAllowed)
            {
                Log.WriteDebug("getAccountsInfoDisk");            
                try
                {
                    foreach (JsonObject jo in Program.AccountManager.GetAccounts())
                    {
                        // Parsed for every account; a malformed AccountID throws and ends the
                        // whole loop through the catch below.
                        var TORVOVIADiskAccoutID = Lib.AccountID.Parse(((JsonString)jo["AccountID"]).Value);
                        foreach (var diskAccounts in TORVOVIAPluginGlobalContext.Instance.Accounts)
                        {
                            // Skips disk accounts that are paused and have neither a FirstName nor
                            // a SID; a disk account meeting any one of those three conditions
                            // alone is still matched.
                            if (!(diskAccounts.IsPaused && diskAccounts.FirstName == null && string.IsNullOrEmpty(diskAccounts.SID)))
                            {
                                if (TORVOVIADiskAccountInfo.GetTORVOVIADiskAccountID(((JsonString)jo["Uuid"]).Value,
                                                                             ((JsonString)jo["Domain"]).Value,
                                                                             ((JsonBoolean)jo["IsPersonalCabinet"])
                                                                                 .Value) == diskAccounts.TORVOVIADiskAccountID())
                                {
                                    resultJArr.Add(AccountDickToJson(diskAccounts));
                                    // Stops at the first match, so each launcher account adds at
                                    // most one entry.
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteError(ex.ToString());
                }                
            }
            resultJArr.Write(writer);
            return writer.ToString();
        }

        /// <summary>
        /// Starts the wizard presenter with the CustomSyncPath message for the given disk account,
        /// but only while no wizard is already running.
        /// </summary>
        public void CustomSyncFolder(string TORVOVIADiskAccoutID)
        {
            if (!WizardHost.isRunWizard)
            {
                TORVOVIADiskAccountInfo info = TORVOVIAPluginGlobalContext.Instance.GetAccountByTORVOVIADiskAccoutID(TORVOVIADiskAccoutID);
                TORVOVIAPluginGlobalContext.Instance.ApplicationController.Run<WizardHostPresenter, int, TORVOVIADiskAccountInfo>((int)WizardHostPresenter.StartedWizardMsg.CustomSyncPath, info);
            }
        }

        /// <summary>
        /// Deletes the account's shortcut icons (passing false as the second flag) and then
        /// disconnects the account. The returned value is the outcome of the icon deletion, not of
        /// the disconnect.
        /// </summary>
        public bool WebDisconnectFromTORVOVIADisk(string torvoviaDiskAccountID)
        {
            bool result = false;
            result = TORVOVIAPluginGlobalContext.Instance.DeleteShortCutIcons(torvoviaDiskAccountID, false);
            TORVOVIAPluginGlobalContext.Instance.DisconnectAccountFromTORVOVIADisk(torvoviaDiskAccountID);
            return(result);
        }

        /// <summary>
        /// Reads the static user held by SettingsPresenter; returns an empty string when there is
        /// none.
        /// </summary>
        public string GetSyncPathSettingForm()
        {
            var account = SettingsPresenter._user;
            if (account != null)
            {
                return account.SyncPath;
            }
            return string.Empty;
        }

        /// <summary>
        /// Starts the wizard with the ChangeSyncPath message for the given disk account when no
        /// wizard is running; the json argument is not read here.
        /// </summary>
        public void ChangeSyncFolderClick(string torvoviaDiskAccountID, string json)
        {
            if (!WizardHost.isRunWizard)
            {
                TORVOVIADiskAccountInfo info = TORVOVIAPluginGlobalContext.Instance.GetAccountByTORVOVIADiskAccoutID(torvoviaDiskAccountID);
                TORVOVIAPluginGlobalContext.Instance.ApplicationController.Run<WizardHostPresenter, int, TORVOVIADiskAccountInfo>((int)WizardHostPresenter.StartedWizardMsg.ChangeSyncPath, info);
            }
        }

        /// <summary>
        /// Returns the disk account as JSON text, or an empty string if the lookup or conversion
        /// throws.
        /// </summary>
        public string getAccountInfoByTORVOVIADiskAccountID(string torvoviaDiskAccountID)
        {
            Log.WriteDebug("getAccountInfoByTORVOVIADiskAccountID....");
            JsonObject resultJO = null;
            JsonWriter writer = new JsonWriter();
            try
            {
                var account = TORVOVIAPluginGlobalContext.Instance.GetAccountByTORVOVIADiskAccoutID(torvoviaDiskAccountID);
                resultJO = AccountDickToJson(account);
            }
            catch(Exception)
            {
                return "";
            }            
            resultJO.Write(writer);
            return writer.ToString();
        }

        /// <summary>
        /// Resolves a launcher or disk account id to a disk account ID and starts the wizard with
        /// message 0. It does nothing while a wizard is running or when the id cannot be resolved.
        /// </summary>
        public void InitSyncFolder(string id)
        {
            if (!WizardHost.isRunWizard)
            {
                string torvoviaDiskAccountID = GetTORVOVIADiskAccountIDByStandartAccountID(id);
                if (torvoviaDiskAccountID != null)
                {
                    TORVOVIAPluginGlobalContext.Instance.ApplicationController.Run<WizardHostPresenter, int, TORVOVIADiskAccountInfo>(0, TORVOVIAPluginGlobalContext.Instance.GetAccountByTORVOVIADiskAccoutID(torvoviaDiskAccountID));
                }
            }
        }

        /// <summary>
        /// Runs the last-synced-objects presenter only when typeEvent differs from the presenter's
        /// stored previous event type, so repeated calls with the same type are ignored. The id is
        /// resolved to a disk account ID when possible; if resolution returns null, the raw id is
        /// passed instead. isShow, typeEvent and posY are packed into the list in that order; posY
        /// defaults to -1.
        /// </summary>
        public void LastObjectSync(string id, bool isShow, int typeEvent, bool isFocused = true, int posY = -1)
        {
            try
            {
                Log.WriteDebug(String.Format("LastObjectSync isShow = {0}, typeEvent = {1}, isFocused = {2}", isShow, typeEvent, isFocused));
                string torvoviaDiskAccountID = "";
                if (LastObjectSyncPresenter.prevEventType != typeEvent)
                {
                    if (isFocused)
                    {
                        // The main form takes focus only when isFocused is true, which is the
                        // default.
                        this._MainForm.Focus();
                    }
                    if (!String.IsNullOrEmpty(id))
                    {
                        torvoviaDiskAccountID = GetTORVOVIADiskAccountIDByStandartAccountID(id);
                    }
                    TORVOVIAPluginGlobalContext.Instance.ApplicationController.Run<LastObjectSyncPresenter, string, List<object>>(
                        torvoviaDiskAccountID ?? id, new List<object> { isShow, typeEvent, posY });
                }
            }
            catch (Exception ex)
            {
                // Only the stack trace is logged, not the exception message.
                Log.WriteError(ex.StackTrace);
            }
        }

        /// <summary>
        /// Opens the path through the shell and returns true if Process.Start did not throw. The
        /// using block disposes the returned Process handle, and it also accepts the null that
        /// Process.Start can return when no new process is started. Failures are logged at debug
        /// level and reported as false.
        /// </summary>
        public bool TryOpenFileItem(string path)
        {
            try
            {
                using (Process.Start(path))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.WriteDebug(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Opens an Explorer window with the item selected. The path is made absolute, turned into
        /// a shell item ID list, passed to SHOpenFolderAndSelectItems, and the list is freed in
        /// finally even when that call fails. An empty path throws and is caught, and a zero ID
        /// list quietly does nothing. All errors are logged at debug level only.
        /// </summary>
        public void LastSyncOpenFolderItem(string path)
        {
            try
            {
                if (String.IsNullOrEmpty(path))
                {
                    throw new ArgumentNullException("fullPath");
                }
                path = Path.GetFullPath(path);
                IntPtr pidl = IconHelper.ILCreateFromPathW(path);
                if (pidl != IntPtr.Zero)
                {
                    try
                    {
                        // ThrowExceptionForHR turns a failing HRESULT into an exception, which the
                        // outer catch logs; a success HRESULT passes through.
                        Marshal.ThrowExceptionForHR(IconHelper.SHOpenFolderAndSelectItems(pidl, 0, IntPtr.Zero, 0));
                    }
                    finally
                    {
                        IconHelper.ILFree(pidl);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteDebug(ex.Message);
            }
        }

        /// <summary>
        /// Takes a JSON array of account objects and updates the sync path of each object that
        /// carries SyncPath. A path is updated only when it differs from the stored one, is not
        /// empty and is not the literal "отключена". Each account has its own try, so one failing
        /// lookup does not stop the rest. Parse errors and a non-object element are not caught here
        /// and reach the caller.
        /// </summary>
        public void SaveAccounts(string json)
        {
            JsonParser jp = new JsonParser(new StringReader(json), true);
            JsonArray accounts = jp.ParseArray();
            for (int i = 0; i < accounts.Count; i++)
            {
                JsonObject account = accounts[i] as JsonObject;
                if (account.ContainsKey("SyncPath"))
                {
                    string torvoviaDiskAccountID = account["TORVOVIADiskAccountID"].ToString();
                    string syncPath = account["SyncPath"].ToString();
                    try
                    {
                        TORVOVIADiskAccountInfo info = TORVOVIAPluginGlobalContext.Instance.GetAccountByTORVOVIADiskAccoutID(torvoviaDiskAccountID);
                        // Example: stored "D:\Sync", incoming "E:\Sync" triggers an update;
                        // incoming "" or "отключена" leaves the stored path unchanged.
                        if (info.SyncPath != syncPath && !String.IsNullOrEmpty(syncPath) && syncPath != "отключена")
                        {
                            TORVOVIAPluginGlobalContext.Instance.UpdateAcccountSyncPath(torvoviaDiskAccountID, syncPath, true, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteError(ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// True only when the account is found and its stored sync path differs from the given
        /// path; a failed lookup reports false.
        /// </summary>
        public bool isNeedSaveSetting(string torvoviaDiskAccountID, string path)
        {
            try
            {
                TORVOVIADiskAccountInfo info = TORVOVIAPluginGlobalContext.Instance.GetAccountByTORVOVIADiskAccoutID(torvoviaDiskAccountID);
                if (info.SyncPath != path)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a NormeVio.Common.SyncStatus as an int. The result is Error when the disk
        /// feature is off, when the id cannot be resolved (a warning is logged), or on any
        /// exception. It is Disabled when the sync path is empty or "отключена". Otherwise it is
        /// the plugin's visible status, falling back to Error when that is null.
        /// </summary>
        public int SyncStatus(string ID)
        {
            NormeVio.Common.SyncStatus status = NormeVio.Common.SyncStatus.Error;
            try
            {
                if (TORVOVIAPluginGlobalContext.Instance.TORVOVIADiskAllowed)
                {
                    string torvoviaDiskAccountID = GetTORVOVIADiskAccountIDByStandartAccountID(ID);
                    if (torvoviaDiskAccountID != null)
                    {
                        TORVOVIADiskAccountInfo info = TORVOVIAPluginGlobalContext.Instance.GetAccountByTORVOVIADiskAccoutID(torvoviaDiskAccountID);
                        string syncPath = info.SyncPath;
                        if (String.IsNullOrEmpty(syncPath) || syncPath == "отключена")
                        {
                            status = NormeVio.Common.SyncStatus.Disabled;
                        }
                        else
                        {
                            status = TORVOVIAPluginGlobalContext.Instance.GetVisibleSyncStatus(torvoviaDiskAccountID) ?? status;
                        }
                    }
                    else
                    {
                        LogWriter.Instance.Write(String.Format("Не получен id ('{0}') пользователя", ID), LogType.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Exception: " + ex);
                status = NormeVio.Common.SyncStatus.Error;
            }
            return (int)status;
        }

        /// <summary>
        /// Toggles sync. If the current status counts as active it pauses the account, otherwise it
        /// resumes it. SyncStatus(id) resolves the same id a second time to read that status, and
        /// an id that cannot be resolved does nothing.
        /// </summary>
        public void StopGoSync(string id)
        {
            string torvoviaDiskAccountID = GetTORVOVIADiskAccountIDByStandartAccountID(id);
            if (torvoviaDiskAccountID != null)
            {
                if (SynchronizationContext.IsActiveSyncStatus((NormeVio.Common.SyncStatus)SyncStatus(id)))
                {
                    TORVOVIAPluginGlobalContext.Instance.PauseAccountSync(torvoviaDiskAccountID, true);
                    return;
                }
                TORVOVIAPluginGlobalContext.Instance.ResumeAccountSync(torvoviaDiskAccountID);
            }
        }

        /// <summary>
        /// Accepts either id form and returns a disk account ID. Empty input gives null. If the
        /// text before the first '@' is already a valid disk ID, the input is returned unchanged;
        /// Split without an '@' yields the whole string as parts[0]. If the input does not parse as
        /// an AccountID it is also returned unchanged. Otherwise the launcher account with an equal
        /// AccountID supplies Uuid, Domain and IsPersonalCabinet for the derived ID, and null is
        /// returned when no account matches.
        /// </summary>
        public string GetTORVOVIADiskAccountIDByStandartAccountID(string id)
        {
            if (String.IsNullOrEmpty(id))
            {
                return null;
            }
            string[] parts = id.Split('@');
            if (TORVOVIADiskAccountInfo.IsValidTORVOVIADiskAccountID(parts[0]))
            {
                return id;
            }
            AccountID accountID;
            try
            {
                accountID = AccountID.Parse(id);
            }
            catch (Exception)
            {
                Log.WriteInfo(String.Format("AccountID.Parse {0}", id));
                // Input that is neither a valid disk ID nor a parsable AccountID goes back to the
                // caller as is, so callers that check for null treat it as resolved.
                return id;
            }
            foreach (JsonObject jo in Program.AccountManager.GetAccounts())
            {
                AccountID currentID = AccountID.Parse(((JsonString)jo["AccountID"]).Value);
                if (currentID == accountID)
                {
                    return TORVOVIADiskAccountInfo.GetTORVOVIADiskAccountID(((JsonString)jo["Uuid"]).Value,
                                                                    ((JsonString)jo["Domain"]).Value,
                                                                    ((JsonBoolean)jo["IsPersonalCabinet"]).Value);
                }
            }
            return null;
        }

        /// <summary>
        /// The id here is a disk account ID. The first launcher account whose derived disk ID
        /// equals it has the disk page on its domain opened over https in the browser under that
        /// account. Any failure is logged.
        /// </summary>
        public void OpenSyncDisk(string id)
        {
            try
            {
                Log.WriteDebug(String.Format("OpenSyncDisk(id={0})", id));
                if (!String.IsNullOrEmpty(id))
                {
                    foreach (JsonObject jo in Program.AccountManager.GetAccounts())
                    {
                        if (id == TORVOVIADiskAccountInfo.GetTORVOVIADiskAccountID(((JsonString)jo["Uuid"]).Value,
                                                                           ((JsonString)jo["Domain"]).Value,
                                                                           ((JsonBoolean)jo["IsPersonalCabinet"]).Value))
                        {
                            string domain = ((JsonString)jo["Domain"]).Value;
                            AccountID aid = AccountID.Parse(((JsonString)jo["AccountID"]).Value);
                            _OpenUrlByAccount(String.Format("https://{0}/disk.html?region_left=MyDocs#region_left=MyDocs", domain), aid);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
        }

        /// <summary>
        /// Runs the screenshot presenter with the given type only while the static
        /// Screenshot.screenshot form is null, so calls made while a screenshot window exists do
        /// nothing.
        /// </summary>
        public void OpenScreenshot(int type)
        {
            if (Launcher.Forms.NormeVioForms.Screenshot.screenshot == null)
            {
                TORVOVIAPluginGlobalContext.Instance.ApplicationController.Run<ScreenshotPresenter, List<object>>(new List<object> { type });
            }
        }

        /// <summary>
        /// Opens the sync-folder presenter for the resolved disk account ID. If resolution returns
        /// null, it uses the raw id only when the plugin's ID-to-sync-context map holds a non-null
        /// entry for it.
        /// </summary>
        public void OpenSyncFolder(string id)
        {
            string torvoviaDiskAccountID = GetTORVOVIADiskAccountIDByStandartAccountID(id);
            if (torvoviaDiskAccountID != null)
            {
                TORVOVIAPluginGlobalContext.Instance.ApplicationController.Run<SyncFolderPresenter, string>(torvoviaDiskAccountID);
                return;
            }
            if (TORVOVIAPluginGlobalContext.Instance.DicTORVOVIADiskAccountIDToSyncContexts[id] != null)
            {
                TORVOVIAPluginGlobalContext.Instance.ApplicationController.Run<SyncFolderPresenter, string>(id);
            }
        }

        /// <summary>
        /// Builds the GUI JSON for a disk account. Username is the full name when that is valid,
        /// otherwise the domain user string. AccountID and Organizations are copied from the first
        /// launcher account whose derived disk ID matches; those two keys are missing when none
        /// matches. Sizes are divided by 1073741824 and rounded to one decimal.
        /// </summary>
        private JsonObject AccountDickToJson(TORVOVIADiskAccountInfo info)
        {
            JsonObject jObject = new JsonObject();
            var torvoviaDiskAccountID = info.TORVOVIADiskAccountID();

            jObject.Add("UUID", info.UUID.ToString());
            jObject.Add("TORVOVIADiskAccountID", torvoviaDiskAccountID);
            if (info.FullNameIsValid())
            {
                jObject.Add("Username", info.GetFullName());
            }
            else
            {
                jObject.Add("Username", info.GetDomainUserString());
            }
 
            foreach (JsonObject jo in Program.AccountManager.GetAccounts())
            {
                if (TORVOVIADiskAccountInfo.GetTORVOVIADiskAccountID(((JsonString)jo["Uuid"]).Value, ((JsonString)jo["Domain"]).Value,
                                                             ((JsonBoolean)jo["IsPersonalCabinet"]).Value) == torvoviaDiskAccountID)
                {
                    jObject.Add("AccountID", jo["AccountID"]);
                    jObject.Add("Organizations", jo["Organizations"]);
                    break;
                }
            }
            jObject.Add("Domain", info.Domain);
            jObject.Add("SyncPath", info.SyncPath);
            // Worked example: 1610612736 / 1073741824.0 = 1.5, and Math.Round(..., 1) keeps it as
            // 1.5.
            jObject.Add("UsedSpaceSize", Math.Round((info.UsedSpaceSize/1073741824.0),1));
            // MaxQuotaSize is reported as 0 whenever SyncPath is null or empty, whatever the quota
            // is.
            jObject.Add("MaxQuotaSize", string.IsNullOrEmpty(info.SyncPath) ? 0 : Math.Round((info.MaxQuotaSize / 1073741824.0),1));
            jObject.Add("CustomFolders", TORVOVIAPluginGlobalContext.Instance.GetCustomFolders(torvoviaDiskAccountID));

            return jObject;   
        }

        #region методы для web

        /// <summary>
        /// Parses the id, fetches the account and enriches it with AccountToJson; any failure is
        /// logged and "{}" is returned.
        /// </summary>
        public string getAccountInfo(string account_id)
        {
            JsonObject resultJO;
            try
            {
                Log.WriteDebug("getAccountInfo " + account_id);
                AccountID accountID = AccountID.Parse(account_id);
                JsonObject account = Program.AccountManager.GetAccount(accountID);
                resultJO = AccountToJson(account);
            }
            catch (Exception ex)
            {
                Log.WriteError(String.Format("На запросе {0} проихошло исключение: {1}", account_id, ex));
                resultJO = new JsonObject();
            }

            return _ConvertJsonObjectToString(resultJO);
        }

        /// <summary>
        /// jObject is the same reference as info, so the certificate and disk keys are added to the
        /// object passed in, not to a copy. When ContainerName is present, the certificate's owner,
        /// position, organization, expiry (round-trip "o" format) and INN are added. If the
        /// certificate is not found, ContainerName is blanked and the same keys are added as empty
        /// strings, so the GUI always sees one shape.
        /// </summary>
        private JsonObject AccountToJson(JsonObject info)
        {
            JsonObject jObject = info;
            if (jObject.ContainsKey("ContainerName"))
            {
                CertificateInfo ci = Launcher.Program.CryptoManager.GetCertificateInfo((jObject["ContainerName"] as JsonString).Value);
                if (ci != null)
                {
                    jObject.Add("Owner", ci.Owner);
                    jObject.Add("Position", ci.Position);
                    jObject.Add("Organization", ci.Organization);
                    jObject.Add("ValidTo", ci.ValidTo.ToString("o"));
                    jObject.Add("INN", ci.INN);
                }
                else
                {
                    jObject["ContainerName"] = new JsonString(String.Empty);
                    jObject.Add("Owner", String.Empty);
                    jObject.Add("Position", String.Empty);
                    jObject.Add("Organization", String.Empty);
                    jObject.Add("ValidTo", String.Empty);
                    jObject.Add("INN", String.Empty);
                }
            }

            FillAdditionalTorvoviaDiskParams(info, jObject);

            return jObject;
        }
        /// <summary>
        /// Adds disk-account fields only when the disk feature is on and both Uuid and Domain are
        /// present. IsPersonalCabinet is cast without a check, so if it is missing or the lookup
        /// fails, the exception is logged and the keys added before the failure remain.
        /// </summary>
        private static void FillAdditionalTorvoviaDiskParams(JsonObject info, JsonObject jsonObject)
        {
            try
            {
                if (TORVOVIAPluginGlobalContext.Instance.TORVOVIADiskAllowed && info.ContainsKey("Uuid") && info.ContainsKey("Domain")
                )
                {
                    string diskAccountID = TORVOVIADiskAccountInfo.GetTORVOVIADiskAccountID(((JsonString) info["Uuid"]).Value,
                                                                                   ((JsonString) info["Domain"]).Value,
                                                                                   ((JsonBoolean) info["IsPersonalCabinet"])
                                                                                       .Value);
                    var TORVOVIADiskAccount = TORVOVIAPluginGlobalContext.Instance.GetAccountByTORVOVIADiskAccoutID(diskAccountID);
                   
                    jsonObject.Add("UUID", TORVOVIADiskAccount.UUID.ToString());
                    jsonObject.Add("TORVOVIADiskAccountID", diskAccountID);
                    jsonObject.Add("SyncPath", TORVOVIADiskAccount.SyncPath);
                    // Same rounding and zero-quota rule as AccountDickToJson; for example,
                    // 3221225472 becomes 3.0.
                    jsonObject.Add("UsedSpaceSize", Math.Round((TORVOVIADiskAccount.UsedSpaceSize / 1073741824.0), 1));
                    jsonObject.Add("MaxQuotaSize", string.IsNullOrEmpty(TORVOVIADiskAccount.SyncPath) ? 0 : Math.Round((TORVOVIADiskAccount.MaxQuotaSize / 1073741824.0), 1));
                    jsonObject.Add("CustomFolders", TORVOVIAPluginGlobalContext.Instance.GetCustomFolders(diskAccountID));
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("GetAccountByUUID... " + ex);
            }
        }

        /// <summary>
        /// Expects {"guiQueryID": string, "accountInfo": {"Domain", "Login", "Password",
        /// "Options"}}. It pulls those values out and starts password authentication, passing
        /// guiQueryID through to the account manager. Nothing is returned, and a missing key or
        /// wrong value type is only logged.
        /// </summary>
        public void addAccountByPassword(string add_account_params)
        {
            Log.WriteDebug("GuiGateway. addAccountByPassword.");
            try
            {
                JsonParser jp = new JsonParser(new StringReader(add_account_params), true);
                JsonObject addAccountInfo = jp.ParseObject();
                string guid = ((JsonString)addAccountInfo["guiQueryID"]).Value;
                JsonObject accountInfo = (JsonObject)addAccountInfo["accountInfo"];
                string domain = ((JsonString)accountInfo["Domain"]).Value;
                string login = ((JsonString)accountInfo["Login"]).Value;
                string password = ((JsonString)accountInfo["Password"]).Value;
                JsonObject options = (JsonObject)accountInfo["Options"];

                Program.AccountManager.AutentificateByPassword(domain, login, password, options, guid);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
        }

        /// <summary>
        /// Same envelope as addAccountByPassword, but accountInfo carries ContainerName instead of
        /// Login and Password, and authentication uses that certificate container.
        /// </summary>
        public void addAccountByCertificate(string add_account_params)
        {
            Log.WriteDebug("addAccountByCertificate(" + add_account_params + ")");
            try
            {
                JsonParser jp = new JsonParser(new StringReader(add_account_params), true);
                JsonObject addAccountInfo = jp.ParseObject();
                string guid = ((JsonString)addAccountInfo["guiQueryID"]).Value;
                JsonObject accountInfo = (JsonObject)addAccountInfo["accountInfo"];
                string domain = ((JsonString)accountInfo["Domain"]).Value;
                string cert_id = ((JsonString)accountInfo["ContainerName"]).Value;
                JsonObject options = (JsonObject)accountInfo["Options"];

                Program.AccountManager.AutentificateByCertificate(domain, cert_id, options, guid);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
        }

        /// <summary>
        /// Reads only Options from accountInfo and applies them asynchronously to the account
        /// stored by showAddEditAccountWindow. When no account is being edited (add mode), the
        /// parsed request is dropped without any action.
        /// </summary>
        public void updateAccount(string add_account_params)
        {
            Log.WriteDebug("updateAccount(" + add_account_params + ")");
            try
            {
                JsonParser jp = new JsonParser(new StringReader(add_account_params), true);
                JsonObject updateAccountInfo = jp.ParseObject();
                string guid = ((JsonString)updateAccountInfo["guiQueryID"]).Value;
                JsonObject accountInfo = (JsonObject)updateAccountInfo["accountInfo"];
                JsonObject options = (JsonObject)accountInfo["Options"];

                if (this._EditAccountId != null)
                {
                    Program.AccountManager.UpdateAccountOptionsAsync(_EditAccountId.Value, options, guid);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
        }

        /// <summary>
        /// Forwards an account error to the add/edit form; if that form is not open, the event is
        /// only logged.
        /// </summary>
        public void OnAccountError(JsonObject eventInfo)
        {
            if (this._FormAddEditAccount == null)
            {
                Log.WriteError("FormAddEditAccount == null");
                return;
            }
            this._FormAddEditAccount.EmitAccountActionError(eventInfo);
        }

        /// <summary>
        /// Not wrapped in a try, so a malformed id throws to the caller before the asynchronous
        /// removal starts.
        /// </summary>
        public void deleteAccount(string account_id)
        {
            Log.WriteDebug("deleteAccount(" + account_id + ")");
            AccountID accountID = AccountID.Parse(account_id);
            Program.AccountManager.RemoveAccountAsync(accountID);
        }

        #endregion методы для web

        public string getBrowsers()
        {
            Log.WriteDebug("begin");
            JsonArray bj_array = new JsonArray();

            TORVOVIAObject browserManagerExt = null;
            BrowserInfo[] bl = null;
            try
            {
                browserManagerExt = Program.Dispatcher.GetExtension("BrowserManager", "1.0.0.0", new JsonObject());
                bl = Program.Dispatcher.CallExtensionMethod<BrowserInfo[]>(browserManagerExt, "GetBrowserList");
            }
            catch(Exception ex)
            {
                Log.WriteDebug("Exception " + ex);
            }
            finally
            {
                if (browserManagerExt != null)
                {
                    Program.Dispatcher.ReleaseExtension(browserManagerExt);
                }
            }

            if (bl != null)
            {
                foreach (BrowserInfo bi in bl)
                {
                    JsonObject jo = new JsonObject();
                    jo.Add("BrowserType", bi.Type.ToString().ToLower());
                    jo.Add("FullName", bi.FullName);
                    jo.Add("Icon", bi.IconToPng64);
                    jo.Add("Path", bi.Path);
                    jo.Add("IsDefault", bi.IsDefault);
                    bj_array.Add(jo);
                }
            }

            Log.WriteDebug("end; found " + bj_array.Count + " browsers");

            return _ConvertJsonArrayToString(bj_array);
        }

        /// <summary>
        /// Serializes the OS version wrapper's JSON object to text.
        /// </summary>
        public string getOSVersionInfo()
        {
            return _ConvertJsonObjectToString(Utilities.OSVersionInfoWrap.toJson());
        }

        /// <summary>
        /// Runs on a thread-pool thread, with targetSite passed as the work item state. The
        /// provider names are sent to the certificate form as [{"Name": ...}]. When none are found,
        /// the NO_CRYPTO_PROVIDER error is raised and the empty list "[]" is still sent afterwards.
        /// </summary>
        public void getCryptoProvidersAsync(string targetSite)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(state =>
                {
                    Log.WriteDebug("Запрос списка криптопровайдеров.");

                    List<string> providerList = Launcher.Program.CryptoManager.GetCryptoProviders();

                    if (providerList.Count == 0)
                    {
                        Log.WriteDebug("Провайдеры не обнаружены.");

                        if (_FormCertificate != null)
                        {
                            _FormCertificate.EmitValidCertificateListError(Forms.CertificateForm.ErrorCodes.NO_CRYPTO_PROVIDER);
                        }
                    }

                    JsonArray resultList = new JsonArray();
                    foreach (string provider in providerList)
                    {
                        JsonObject jo = new JsonObject();
                        jo.Add("Name", provider);
                        resultList.Add(jo);
                    }

                    // The certificate form may have closed while this work ran, so the field is
                    // checked again before the results are sent.
                    if (_FormCertificate == null)
                    {
                        Log.WriteError("Некуда передать данные: FormCertificate == null");
                        return;
                    }
                    _FormCertificate.EmitProviderList(_ConvertJsonArrayToString(resultList));
                }, targetSite);
        }

        /// <summary>
        /// Synchronous: every certificate the crypto manager reports, in the same JSON shape as
        /// CertificateInfoToJson.
        /// </summary>
        public string getCertList()
        {
            JsonArray resultList = new JsonArray();
            foreach (CertificateInfo ci in Program.CryptoManager.GetCertificates())
            {
                JsonObject jo = CertificateInfoToJson(ci);
                resultList.Add(jo);
            }
            return _ConvertJsonArrayToString(resultList);
        }

        /// <summary>
        /// Asks the server which local certificates may sign in and reports the answer to the
        /// certificate form from a thread-pool thread. Every exit is either
        /// EmitValidCertificateListGot with a JSON array (possibly "[]") or
        /// EmitValidCertificateListError with a code, unless the form has closed by then.
        /// </summary>
        public void getValidCertListAsync(string targetSite)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(state =>
                {
                    string targetadd = (string)state;
                    targetadd = targetadd.Replace("https://", string.Empty);
                    targetadd = targetadd.Replace("http://", string.Empty);
                    targetadd = "https://" + targetadd + "/auth/service/torvovia-rpc-service300.dll";
                    if (!Uri.IsWellFormedUriString(targetadd, UriKind.RelativeOrAbsolute))
                    {
                        Log.WriteDebug("Ошибка в указании адреса сайта");
                        if (_FormCertificate != null)
                        {
                            _FormCertificate.EmitValidCertificateListError(Forms.CertificateForm.ErrorCodes.BAD_URL);
                        }
                        return;
                    }

                    List<CertificateInfo> certList = Program.CryptoManager.GetCertificates();
                    // No local certificates is not an error: the form gets an empty list.
                    if (certList.Count == 0)
                    {
                        Log.WriteDebug("Сертификаты не обнаружены.");

                        if (_FormCertificate == null)
                        {
                            Log.WriteError("Некуда передать данные: FormCertificate == null");
                            return;
                        }

                        _FormCertificate.EmitValidCertificateListGot("[]");
                        return;
                    }

                    JsonObject jObj = new JsonObject();
                    RecordSet rs = new RecordSet();
                    for (int i = 0; i < certList.Count; i++)
                    {
                        CertificateInfo ci = certList[i];

                        Record rec = new Record();
                        // "@Индекс" records the position in certList. The response records are
                        // read back with the same field below to find the CertificateInfo, and
                        // because it indexes certList and not the record set, certificates skipped
                        // for missing data do not shift the mapping.
                        rec.Add("@Индекс", i);
                        rec.Add("Отпечаток", ci.Id, StringFieldType.FieldString);
                        string cert_data = Program.CryptoManager.GetCertDataAsBase64(ci.ContainerName);
                        if (cert_data == null)
                        {
                            Log.WriteError("Ошибка при получении сертификата. Нет файла сертификата.");
                            // A certificate without a readable file is left out of the request.
                            continue;
                        }

                        rec.Add("Файл", cert_data, StringFieldType.FieldBinary);
                        rs.AddRecord(rec);
                    }
                    // Certificates existed but none could be read, which is reported as
                    // NO_CERTIFICATE_TO_UPLOAD rather than as an empty list.
                    if (rs.RecordsCount == 0)
                    {
                        Log.WriteError("Нет сертификатов для проверки на сервере.");

                        if (_FormCertificate != null)
                        {
                            _FormCertificate.EmitValidCertificateListError(Forms.CertificateForm.ErrorCodes.NO_CERTIFICATE_TO_UPLOAD);
                        }

                        return;
                    }
                    jObj.Add("Отпечатки", rs.ToJson());

                    JsonObject respJO = null;
                    try
                    {
                        respJO = (JsonObject)NetHelper.CallBLObject(targetadd, "", "САП.ПроверитьСертификатыДляАутентификацииПолный", jObj);
                    }
                    catch (WebException ex)
                    {
                        // WebExceptions are classified. An IP-based denial produces
                        // ACCESS_DENIED_BY_IP, and every other reason produces SERVER_REQUEST, the
                        // same code used for non-web failures below.
                        ReasonsFor500WebException reason = AccountHelpers.GetReasonFor500BLResponse(ex);
                        Log.WriteError(String.Format("WebException при обращении к серверу: {0}, причина: {1}.", ex, reason));
                        switch (reason)
                        {
                            case (ReasonsFor500WebException.AccessDeniedByIP):
                                {
                                    if (_FormCertificate != null)
                                    {
                                        _FormCertificate.EmitValidCertificateListError(Forms.CertificateForm.ErrorCodes.ACCESS_DENIED_BY_IP);
                                    }
                                }
                                break;
                            default:
                                {
                                    if (_FormCertificate != null)
                                    {
                                        _FormCertificate.EmitValidCertificateListError(Forms.CertificateForm.ErrorCodes.SERVER_REQUEST);
                                    }
                                }
                                break;
                        }
                        return;
                    }
                    catch (Exception ex)
                    {
                        Log.WriteError(String.Format("Ошибка при обращении к серверу: {0}.", ex));
                        if (_FormCertificate != null)
                        {
                            _FormCertificate.EmitValidCertificateListError(Forms.CertificateForm.ErrorCodes.SERVER_REQUEST);
                        }
                        return;
                    }
                    RecordSet validCerts = RecordSet.FromJson(respJO);
                    List<Record> items = validCerts.GetRecordList();
                    JsonArray resultList = new JsonArray();
                    JsonObject resultRecord = new JsonObject();
                    foreach (Record item in items)
                    {
                        resultRecord = new JsonObject();
                        JsonObject jo = new JsonObject();
                        // Only records with МожноВойти set to true are listed; the rest are
                        // dropped silently.
                        if (item.GetBoolean("МожноВойти"))
                        {
                            CertificateInfo ci = certList[item.GetInteger("@Индекс")];
                            jo = CertificateInfoToJson(ci);
                            resultRecord.Add("certificateInfo", jo);

                            // Compared against local DateTime.Now. An expired certificate is still
                            // listed, but with isValidCert false and the expiry message as
                            // errorText.
                            if(ci.ValidTo < DateTime.Now)
                            {
                                resultRecord.Add("isValidCert", JsonBoolean.False);
                                resultRecord.Add("errorText", CERTIFICATE_HAS_EXPIRED);
                            }
                            else
                            {
                                resultRecord.Add("isValidCert", JsonBoolean.True);
                            }
                            resultList.Add(resultRecord);
                        }
                    }
                    
                    // The server accepted none of the certificates, so the form gets "[]".
                    if (resultList.Count == 0)
                    {
                        Log.WriteDebug("Нет действительных сертификатов для входа.");
                        if (_FormCertificate != null)
                        {
                            _FormCertificate.EmitValidCertificateListGot("[]");
                        }
                        return;
                    }

                    if (_FormCertificate == null)
                    {
                        Log.WriteError("Некуда передать данные: FormCertificate == null");
                        return;
                    }
                    _FormCertificate.EmitValidCertificateListGot(_ConvertJsonArrayToString(resultList));
                }, targetSite);
        }

        /// <summary>
        /// A container that the crypto manager does not know gives "{}".
        /// </summary>
        public string getCertInfo(string containerName)
        {
            CertificateInfo ci = Launcher.Program.CryptoManager.GetCertificateInfo(containerName);
            JsonObject jo = CertificateInfoToJson(ci);
            return _ConvertJsonObjectToString(jo);
        }

        /// <summary>
        /// Returns an empty object for null input, so callers never get null back.
        /// </summary>
        private JsonObject CertificateInfoToJson(CertificateInfo ci)
        {
            JsonObject result = new JsonObject();
            if (ci != null)
            {
                result.Add("ContainerName", ci.ContainerName);
                result.Add("Owner", ci.Owner);
                result.Add("Position", ci.Position);
                result.Add("Organization", ci.Organization);
                result.Add("ValidTo", ci.ValidTo.ToString("o"));
                result.Add("INN", ci.INN);
            }
            return result;
        }

        /// <summary>
        /// Opens the account through the BrowserManager extension, acquiring it and releasing it in
        /// finally. An empty id does nothing; a malformed id is logged by the outer catch.
        /// </summary>
        public void openAccount(string accountId)
        {
            try
            {
                Log.WriteDebug(String.Format("(accountId={0})", accountId));

                if (!String.IsNullOrEmpty(accountId))
                {
                    AccountID aid = AccountID.Parse(accountId);

                    TORVOVIAObject browserManagerExt = null;
                    try {
                        browserManagerExt = Program.Dispatcher.GetExtension("BrowserManager", "1.0.0.0", new JsonObject());
                        Program.Dispatcher.CallExtensionMethod(browserManagerExt, "OpenAccount", aid);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteDebug("Exception " + ex);
                    }
                    finally
                    {
                        if (browserManagerExt != null)
                        {
                            Program.Dispatcher.ReleaseExtension(browserManagerExt);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
        }

        /// <summary>
        /// Looks up the notification in the local store and opens its Link in the browser under the
        /// notification's own account; a missing notification or link does nothing.
        /// </summary>
        public void openNotification(string notificationId)
        {
            try
            {
                Log.WriteDebug(String.Format("(notificationId={0})", notificationId));

                if (!String.IsNullOrEmpty(notificationId))
                {
                    NotificationID nid = NotificationID.FromString(notificationId);

                    Notification n = Program.NotificationManager.GetNotificationLocal(nid);
                    if (n != null && n.Link != null)
                    {
                        Log.WriteDebug("url=" + n.Link);
                        _OpenUrlByAccount(n.Link, nid.AccountID);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
        }

        /// <summary>
        /// Opens the page that matches a notification category for an account. The account is
        /// fetched by the given id, and its stored AccountID supplies the base URL through
        /// UrlToString, to which a category path is appended. For example, NotificationNews appends
        /// "/news.html". System, account and simple categories have no page and are logged as
        /// invalid.
        /// </summary>
        public void openNotificationType(int notificationType, string accountId)
        {
            try
            {
                Log.WriteDebug(String.Format("({0}, {1})", notificationType, accountId));

                if (!String.IsNullOrEmpty(accountId))
                {
                    AccountID aidIn = AccountID.Parse(accountId);

                    JsonObject jo = Program.AccountManager.GetAccount(aidIn);
                    AccountID aid = AccountID.Parse(((JsonString)jo["AccountID"]).Value);

                    StringBuilder url = new StringBuilder(64);
                    url.Append(aid.UrlToString());

                    string relativeUrl;
                    switch ((GuiNotificationType)notificationType)
                    {
                        case GuiNotificationType.NotificationMessage:
                            url.Append("/contacts.html");
                            relativeUrl = url.ToString();
                            break;
                        case GuiNotificationType.NotificationTask:
                            url.Append("/registry.html?region_left=registry-Мои");
                            relativeUrl = url.ToString();
                            break;
                        case GuiNotificationType.NotificationNews:
                            url.Append("/news.html");
                            relativeUrl = url.ToString();
                            break;
                        case GuiNotificationType.NotificationDoc:
                            url.Append("/edo.html");
                            relativeUrl = url.ToString();
                            break;
                        case GuiNotificationType.NotificationDemand:
                            url.Append("/ereport.html");
                            relativeUrl = url.ToString();
                            break;
                        default:
                            relativeUrl = null;
                            break;
                    }

                    if ( !String.IsNullOrEmpty(relativeUrl) )
                    {
                        // The URL is built from the stored account's AccountID but opened under
                        // the id the caller passed.
                        _OpenUrlByAccount(relativeUrl, aidIn);
                    }
                    else
                    {
                        Log.WriteError("Неверный тип уведомления " + notificationType);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
        }

        /// <summary>
        /// Handles only http, https, mailto and file URIs; other schemes are logged and ignored. A
        /// mailto URI goes to the shell's default mail handler. A file URI is opened through the
        /// shell, possibly as its folder (see below). An http(s) URL opens in the browser under the
        /// given account, or with the shell default when no account is given.
        /// </summary>
        public void openUrl(string url, string accountId = null)
        {
            try
            {
                Log.WriteDebug(String.Format("OpenUrl({0}, {1})", url, accountId));

                // A relative or malformed URL makes the Uri constructor throw, and the outer catch
                // logs it.
                Uri u = new Uri(url);

                if ((u.Scheme != Uri.UriSchemeHttp) && (u.Scheme != Uri.UriSchemeMailto) && (u.Scheme != Uri.UriSchemeHttps) && 
                    (u.Scheme != Uri.UriSchemeFile))
                {
                    Log.WriteError("Url parameter is not mailto, http or https uri scheme");
                    return;
                }

                //Если задан адрес для отправки сообщения - открываем стандартный почтовый клиент пользователя.
                if (u.Scheme == Uri.UriSchemeMailto)
                {
                    Process.Start(u.AbsoluteUri);
                    return;
                }

                if ( u.Scheme == Uri.UriSchemeFile )
                {
                    string path = u.LocalPath;
                    FileInfo fileInfo = new FileInfo(u.LocalPath);
                    try
                    {
                        // Short-circuit matters: Length is read only when the file exists. A
                        // missing path, or an existing non-empty file, that is not a directory is
                        // replaced by its parent folder. An existing empty file is opened
                        // directly. Example: an existing 2 KB C:\d\a.txt opens C:\d, while an
                        // existing 0-byte a.txt opens the file itself.
                        if(!File.Exists(path) || fileInfo.Length > 0)
                        {
                            if ( !Directory.Exists(path))
                            {
                                path = fileInfo.DirectoryName;
                            }
                        }
                    }
                    catch(Exception)
                    {
                        
                    }
                    // If the checks above threw, path is still the original local path and that is
                    // what the shell opens.
                    Process.Start(path);
                    return;
                }

                if (!String.IsNullOrEmpty(accountId))
                {
                    AccountID aid = AccountID.Parse(accountId);
                    this._OpenUrlByAccount(u.AbsoluteUri, aid);
                }
                else
                {
                    Process.Start(u.AbsoluteUri);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
        }

        /// <summary>
        /// Adds or replaces the form under formId while holding the dictionary's SyncRoot, so it
        /// cannot race ProcessAnswer or UnregisterForm.
        /// </summary>
        public void RegisterForm(string formId, Forms.TemplateForm form)
        {
            try
            {
                lock (((ICollection)this._Forms).SyncRoot)
                {
                    this._Forms[formId] = form;
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Exception " + ex);
            }
        }

        public void UnregisterForm(string formId)
        {
            try
            {
                lock (((ICollection)this._Forms).SyncRoot)
                {
                    this._Forms.Remove(formId);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Exception " + ex);
            }
        }

        /// <summary>
        /// Keyed by form ID text. ProcessAnswer looks forms up with Guid.ToString(), the lowercase
        /// hyphenated format, so forms must be registered with IDs in that exact format or answers
        /// will not reach them.
        /// </summary>
        private Dictionary<string, Forms.TemplateForm> _Forms = new Dictionary<string, Forms.TemplateForm>();

        /// <summary>
        /// Assigned by outside code; sendMessage does nothing while it is null.
        /// </summary>
        public GatewayMessageHandler MessageHandler;

        /// <summary>
        /// The formId must parse as a GUID. The socketId is left-padded with '0' to 32 characters
        /// so that a short hex id becomes an "N"-format GUID; for example, "1a2b" becomes 28 zeros
        /// followed by "1a2b". Non-hex text or an id longer than 32 characters makes the Guid
        /// constructor throw, and that is logged.
        /// </summary>
        public void sendMessage(string formId, string socketId, string message)
        {
            try
            {
                if (this.MessageHandler != null)
                {
                    Log.WriteDebug("Send message: " + message);
                    this.MessageHandler(new Guid(formId), new Guid(socketId.PadLeft(32, '0')), message);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Exception " + ex);
            }
        }

        /// <summary>
        /// Reverses the padding from sendMessage: the socket GUID is formatted as 32 hex digits and
        /// the leading zeros are trimmed, so 28 zeros + "1a2b" becomes "1a2b" again. An id that
        /// itself began with zeros comes back without them, for example "00ab" becomes "ab".
        /// Answers for unregistered forms are logged and dropped.
        /// </summary>
        public void ProcessAnswer(Guid formId, Guid socketId, string answer)
        {
            try
            {
                Log.WriteDebug("Obtain answer: " + answer);

                lock (((ICollection)this._Forms).SyncRoot)
                {
                    if (this._Forms.ContainsKey(formId.ToString()))
                    {
                        this._Forms[formId.ToString()].ProcessAnswer(socketId.ToString("N").TrimStart('0'), answer);
                    }
                    else
                    {
                        Log.WriteDebug("Не удалось отправить ответ (неизвестный идентификатор формы)");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Exception " + ex);
            }
        }

        /// <summary>
        /// Marks the notification read through the manager, then tells the popup on the UI thread.
        /// A malformed id throws to the caller, since nothing here catches it.
        /// </summary>
        public void markAsReaded(string notify_id)
        {
            Log.WriteDebug("notify id: " + notify_id);
            NotificationID nid = NotificationID.FromString(notify_id);
            Program.NotificationManager.CallMarkNotificationRead(nid);
            _MainForm.BeginInvoke(new EventHandler((e, m) =>
            {
                this._NotifyForm.EmitNotificationReaded(nid);
            }));
        }

        /// <summary>
        /// Returns the counters for one GUI category as text. System categories ignore the account
        /// id. SystemInfoMessage is counted only when SHOW_SYSTEM_INFO_NOTIFICATIONS is on. Unknown
        /// categories, the suppressed info category and any failure all return a freshly
        /// constructed NotificationsCounts.
        /// </summary>
        public string getNotifiesCount(string accountIDString, int guiNotificationType)
        {
            NotificationsCounts count = new NotificationsCounts();
            try
            {
                switch ((GuiNotificationType)guiNotificationType)
                {
                    case GuiNotificationType.SystemErrorMessage:
                    case GuiNotificationType.SystemInfoMessage:
                    {
                        // guiNotificationType != 1 lets SystemErrorMessage (0) through
                        // unconditionally; only value 1 depends on the setting.
                        if (guiNotificationType != 1 || Settings.Instance.SHOW_SYSTEM_INFO_NOTIFICATIONS)
                        {
                            count = Program.NotificationManager.GetSystemNotificationsCounters(GuiNotificationTypeToNotificationType((GuiNotificationType)guiNotificationType));
                        }
                    }
                        break;
                    case GuiNotificationType.AccountMessage:
                    {
                        AccountID accountID = AccountID.Parse(accountIDString);
                        count = Program.NotificationManager.GetAccountNotificationsCounters(accountID);
                    }
                        break;
                    case GuiNotificationType.NotificationMessage:
                    case GuiNotificationType.NotificationTask:
                    case GuiNotificationType.NotificationNews:
                    case GuiNotificationType.NotificationDoc:
                    case GuiNotificationType.NotificationDemand:
                    {
                        AccountID accountID = AccountID.Parse(accountIDString);
                        count = Program.NotificationManager.GetNotificationsCounters(accountID, GuiNotificationTypeToNotificationType((GuiNotificationType)guiNotificationType));
                    }
                        break;
                    case GuiNotificationType.NotificationSimple:
                    {
                        AccountID accountID = AccountID.Parse(accountIDString);
                        count = Program.NotificationManager.GetSimpleNotificationsCounters(accountID);
                    }
                        break;
                    default:
                        Log.WriteError(String.Format("Неизвестный тип уведомления: guiNotificationType={0}", guiNotificationType));
                        break;
                }

                Log.WriteDebug(String.Format("accountIDString={0}; guiNotificationType={1}; count={2}", accountIDString, (GuiNotificationType)guiNotificationType, count));
            }
            catch (Exception ex)
            {
                Log.WriteError(String.Format("Ошибка: {0}", ex.ToString()));
            }

            return count.ToString();
        }

        public string getNoticesCountByAccount(string accountIDString)
        {
            NotificationsCounts count = new NotificationsCounts();

            try
            {
                AccountID accountID = AccountID.Parse(accountIDString);
                // Relies on NotificationsCounts subtraction: the account's total minus its
                // account-message counters, so the result covers only the other categories.
                count = Program.NotificationManager.GetNotificationsCountersByAccount(accountID) - Program.NotificationManager.GetAccountNotificationsCounters(accountID);

                Log.WriteDebug(String.Format("accountIDString={0}; count={1}", accountIDString, count.ToString()));
            }
            catch (Exception ex)
            {
                Log.WriteError(String.Format("Ошибка: {0}", ex.ToString()));
            }

            return count.ToString();
        }

        /// <summary>
        /// Returns one page (start, count) of notifications as a JSON array. For typed and simple
        /// categories, local selects the local store over the manager's other fetch method. System
        /// and account categories always read locally. Unknown categories and failures give "[]".
        /// </summary>
        public string getNotifys(string accountIDString, int guiNotificationType, int start, int count, bool local = false)
        {
            Log.WriteDebug(String.Format("accountIDString={0}; guiNotificationType={1}; start={2}; count={3}; local={4}", accountIDString, guiNotificationType, start, count, local));

            JsonArray jaResult = new JsonArray();

            try
            {
                List<Notification> notifications = new List<Notification>();
                switch ((GuiNotificationType)guiNotificationType)
                {
                    case GuiNotificationType.SystemErrorMessage:
                    case GuiNotificationType.SystemInfoMessage:
                        {
                            // Same literal check as getNotifiesCount: value 1 (SystemInfoMessage)
                            // is returned only when the setting is on.
                            if (guiNotificationType != 1 || Settings.Instance.SHOW_SYSTEM_INFO_NOTIFICATIONS)
                            {
                                notifications = Program.NotificationManager.GetSystemNotificationsLocal(GuiNotificationTypeToNotificationType((GuiNotificationType)guiNotificationType), start, count);
                            }
                        }
                        break;
                    case GuiNotificationType.AccountMessage:
                        {
                            AccountID accountID = AccountID.Parse(accountIDString);
                            notifications = Program.NotificationManager.GetAccountNotificationsLocal(accountID, start, count);
                        }
                        break;
                    case GuiNotificationType.NotificationMessage:
                    case GuiNotificationType.NotificationTask:
                    case GuiNotificationType.NotificationNews:
                    case GuiNotificationType.NotificationDoc:
                    case GuiNotificationType.NotificationDemand:
                        {
                            AccountID accountID = AccountID.Parse(accountIDString);
                            if (local)
                            {
                                notifications = Program.NotificationManager.GetNotificationsLocal(accountID, GuiNotificationTypeToNotificationType((GuiNotificationType)guiNotificationType), start, count);
                            }
                            else
                            {
                                notifications = Program.NotificationManager.GetNotifications(accountID, GuiNotificationTypeToNotificationType((GuiNotificationType)guiNotificationType), start, count);
                            }
                        }
                        break;
                    case GuiNotificationType.NotificationSimple:
                        {
                            AccountID accountID = AccountID.Parse(accountIDString);
                            if (local)
                            {
                                notifications = Program.NotificationManager.GetSimpleNotificationsLocal(accountID, start, count);
                            }
                            else
                            {
                                notifications = Program.NotificationManager.GetSimpleNotifications(accountID, start, count);
                            }
                        }
                        break;
                    default:
                        Log.WriteError(String.Format("Неизвестный тип уведомления: guiNotificationType={0}", guiNotificationType));
                        break;
                }

                foreach (Notification n in notifications)
                {
                    jaResult.Add(NotificationToJson(n));
                }

                Log.WriteDebug(String.Format("accountIDString={0}; guiNotificationType={1}; count={2}", accountIDString, (GuiNotificationType)guiNotificationType, count));
                
            }
            catch (Exception ex)
            {
                Log.WriteError(String.Format("Ошибка: {0}", ex.ToString()));
            }

            return _ConvertJsonArrayToString(jaResult);
        }

        /// <summary>
        /// Returns the locally stored notification as JSON, or "{}" when it is not found or the id
        /// does not parse.
        /// </summary>
        public string getNotify(string notificationIDString)
        {
            Log.WriteDebug(String.Format("notificationIDString={0}", notificationIDString));

            JsonObject joNotify = new JsonObject();

            try
            {
                NotificationID notificationID = NotificationID.FromString(notificationIDString);
                Notification notification = Program.NotificationManager.GetNotificationLocal(notificationID);
                if (notification != null)
                {
                    joNotify = NotificationToJson(notification);
                }
                else
                {
                    Log.WriteWarning(String.Format("Уведомление не найдено"));
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(String.Format("Ошибка: {0}", ex.ToString()));
            }

            return _ConvertJsonObjectToString(joNotify);
        }

        /// <summary>
        /// NotifyType goes through the many-to-one reverse mapping, so grouped domain types are
        /// reported as NotificationSimple's int. Author, Department and Image become empty strings
        /// when missing, while Text and Link are passed as they are. Documents and AttachedFiles
        /// are added only when non-empty, so those keys may be absent.
        /// </summary>
        private JsonObject NotificationToJson(Notification n)
        {
            JsonObject jObject = new JsonObject();
            jObject.Add("Id", n.ID.ToString());
            jObject.Add("AccountId", n.ID.AccountID.ToString());
            jObject.Add("NotifyType", (int)NotificationTypeToGuiNotificationType(n.ID.NotificationType));
            // The "o" format gives a round-trip ISO 8601 timestamp, including offset information
            // when the DateTime kind carries it.
            jObject.Add("Date", n.DateTime.ToString("o"));
            jObject.Add("Author", (n.Sender == null || n.Sender.Name == null) ? String.Empty : n.Sender.Name);
            jObject.Add("Department", (n.Sender == null || n.Sender.Department == null) ? String.Empty : n.Sender.Department);
            jObject.Add("Image", n.Image ?? String.Empty);
            jObject.Add("Text", n.Text);
            jObject.Add("Link", n.Link);

            if (n.Documents != null && n.Documents.Count > 0)
            {
                JsonArray resultJArr = new JsonArray();
                foreach (var d in n.Documents)
                {
                    JsonObject joDoc = new JsonObject();
                    joDoc.Add("Name", d.Name);
                    joDoc.Add("Link", d.Link);

                    resultJArr.Add(joDoc);
                }

                jObject.Add("Documents", resultJArr);
            }

            if (n.AttachedFiles != null && n.AttachedFiles.Count > 0)
            {
                JsonArray resultJArr = new JsonArray();
                foreach (var af in n.AttachedFiles)
                {
                    JsonObject joFiles = new JsonObject();
                    joFiles.Add("Name", af.Name);
                    joFiles.Add("Link", af.Link);
                    joFiles.Add("Size", af.Size);

                    resultJArr.Add(joFiles);
                }

                jObject.Add("AttachedFiles", resultJArr);
            }

            jObject.Add("ThemeMessagesCount", n.ThemeMessagesCount);

            return jObject;
        }

        /// <summary>
        /// Serializes the current settings for the GUI. PROXY_MODE is stored as an enum name and
        /// sent as its int value. ProxyUseAuth is not stored but derived: it is true whenever a
        /// proxy login is present. An unrecognized PROXY_MODE name makes Enum.Parse throw out of
        /// this method.
        /// </summary>
        public string getSettings()
        {
            Settings settings = Settings.Instance;

            JsonObject jObject = new JsonObject();

            jObject.Add("StartWithSystem", LauncherService.IsAutoRun());

            jObject.Add("SoundsEnabled", settings.USE_SOUND);
            jObject.Add("ShowNotifyWindow", settings.SHOW_POPUP_MESSAGE);
            jObject.Add("ShowSystemInfoNotifications", settings.SHOW_SYSTEM_INFO_NOTIFICATIONS);
            jObject.Add("DontShowMoreAsNNotifications", settings.DONT_SHOW_MORE_AS_N_NOTIFICATIONS);
            jObject.Add("MainWindowAutoSize", settings.MAIN_WINDOW_AUTOZISE);
            jObject.Add("MainWindowAlwaysOnTop", settings.MAIN_WINDOW_ALWAYS_ON_TOP);
            jObject.Add("AddAccountsFromBrowser", settings.ADD_ACCOUNTS_BY_BROWSER_DATA);

            jObject.Add("ProxyMode", (int)(Lib.ProxyMode)Enum.Parse(typeof(Lib.ProxyMode), settings.PROXY_MODE));
            jObject.Add("ProxyAddress", settings.PROXY_ADDRESS);
            jObject.Add("ProxyPort", settings.PROXY_PORT);
            jObject.Add("ProxyUseAuth", !String.IsNullOrEmpty(settings.PROXY_LOGIN));
            jObject.Add("ProxyLogin", settings.PROXY_LOGIN);
            jObject.Add("ProxyPassword", settings.PROXY_PASSWORD);
            return _ConvertJsonObjectToString(jObject);
        }

        public bool IsTORVOVIADiskAllowed()
        {
            return Launcher.Program.AdminLimits.TorvoviaDiskEnabled;
        }

        /// <summary>
        /// Partial update: only keys present in the JSON change. Autorun is applied at once, and
        /// MainWindowAlwaysOnTop also sets the main form's TopMost at once. After the changes the
        /// settings are saved and UpdateSettings broadcasts them. A value of the wrong JSON type
        /// makes the `as` cast yield null, and the exception skips Save and the broadcast; values
        /// already assigned stay in memory.
        /// </summary>
        public void setSettings(string settings)
        {
            try
            {
                JsonParser jp = new JsonParser(new StringReader(settings), true);
                JsonObject incomin_settings = jp.ParseObject();

                Settings s = Settings.Instance;

                if (incomin_settings.ContainsKey("StartWithSystem"))
                {
                    LauncherService.SetAutoRun((incomin_settings["StartWithSystem"] as JsonBoolean).Value);
                }

                if (incomin_settings.ContainsKey("SoundsEnabled"))
                {
                    s.USE_SOUND = (incomin_settings["SoundsEnabled"] as JsonBoolean).Value;
                }
                if (incomin_settings.ContainsKey("ShowNotifyWindow"))
                {
                    s.SHOW_POPUP_MESSAGE = (incomin_settings["ShowNotifyWindow"] as JsonBoolean).Value;
                }
                if (incomin_settings.ContainsKey("ShowSystemInfoNotifications"))
                {
                    s.SHOW_SYSTEM_INFO_NOTIFICATIONS = (incomin_settings["ShowSystemInfoNotifications"] as JsonBoolean).Value;
                }
                if (incomin_settings.ContainsKey("DontShowMoreAsNNotifications"))
                {
                    s.DONT_SHOW_MORE_AS_N_NOTIFICATIONS = (incomin_settings["DontShowMoreAsNNotifications"] as JsonBoolean).Value;
                }
                if (incomin_settings.ContainsKey("MainWindowAutoSize"))
                {
                    s.MAIN_WINDOW_AUTOZISE = (incomin_settings["MainWindowAutoSize"] as JsonBoolean).Value;
                }
                if (incomin_settings.ContainsKey("MainWindowAlwaysOnTop"))
                {
                    s.MAIN_WINDOW_ALWAYS_ON_TOP = (incomin_settings["MainWindowAlwaysOnTop"] as JsonBoolean).Value;
                    this._MainForm.TopMost = s.MAIN_WINDOW_ALWAYS_ON_TOP;
                }
                if (incomin_settings.ContainsKey("AddAccountsFromBrowser"))
                {
                    s.ADD_ACCOUNTS_BY_BROWSER_DATA = (incomin_settings["AddAccountsFromBrowser"] as JsonBoolean).Value;
                }

                // Proxy settings change only when ProxyMode is present. Address and port are taken
                // only as a pair, and credentials only when ProxyUseAuth is present. Network
                // settings are reapplied whenever ProxyMode is sent, even if nothing else in the
                // proxy block changed.
                if (incomin_settings.ContainsKey("ProxyMode"))
                {
                    // JsonNumber holds a double, which is cast to int and then to the enum; for
                    // example, 2.0 becomes ProxyMode value 2, stored by its name.
                    Lib.ProxyMode proxyMode = (Lib.ProxyMode)(int)(incomin_settings["ProxyMode"] as JsonNumber).Value;
                    s.PROXY_MODE = proxyMode.ToString();

                    if (incomin_settings.ContainsKey("ProxyAddress") && incomin_settings.ContainsKey("ProxyPort"))
                    {
                        s.PROXY_ADDRESS = (incomin_settings["ProxyAddress"] as JsonString).Value;
                        s.PROXY_PORT = (ushort)(incomin_settings["ProxyPort"] as JsonNumber).Value;

                        if (incomin_settings.ContainsKey("ProxyUseAuth"))
                        {
                            bool proxyUseAuth = (incomin_settings["ProxyUseAuth"] as JsonBoolean).Value;
                            // Credentials are stored only when auth is on and both login and
                            // password are sent; in every other case with ProxyUseAuth present
                            // they are cleared, so getSettings will then report ProxyUseAuth as
                            // false.
                            if (proxyUseAuth && incomin_settings.ContainsKey("ProxyLogin") && incomin_settings.ContainsKey("ProxyPassword"))
                            {
                                s.PROXY_LOGIN = (incomin_settings["ProxyLogin"] as JsonString).Value;
                                s.PROXY_PASSWORD = (incomin_settings["ProxyPassword"] as JsonString).Value;
                            }
                            else
                            {
                                s.PROXY_LOGIN = String.Empty;
                                s.PROXY_PASSWORD = String.Empty;
                            }
                        }
                    }
                    Program.SetNetworkSettings();
                }
                
                s.Save();

                UpdateSettings();
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
        }

        /// <summary>
        /// Resets the launcher settings, turns autorun back on and resets the account manager's
        /// settings; no UpdateSettings broadcast is sent from here.
        /// </summary>
        public void resetSettings()
        {
            Settings.Instance.ResetSettings();
            LauncherService.SetAutoRun(true);
        
            Program.AccountManager.ResetSettings();
        }

        /// <summary>
        /// Tells the main and settings forms, if they exist, to reload their settings.
        /// </summary>
        public void UpdateSettings()
        {
            if (this._MainForm != null)
            {
                this._MainForm.EmitUpdateSettings();
            }
            if (this._SettingsForm != null)
            {
                this._SettingsForm.EmitUpdateSettings();
            }
        }

        /// <summary>
        /// Serializes through a JsonWriter that is disposed after the text is taken.
        /// </summary>
        private string _ConvertJsonObjectToString(JsonObject jo)
        {
            string resultStr;
            using(JsonWriter jw = new JsonWriter()) {
                jo.Write(jw);
                resultStr = jw.ToString();
            }
            return resultStr;
        }

        private string _ConvertJsonArrayToString(JsonArray ja)
        {
            string resultStr;
            using (JsonWriter jw = new JsonWriter())
            {
                ja.Write(jw);
                resultStr = jw.ToString();
            }
            return resultStr;
        }

        /// <summary>
        /// Set and cleared by showAddEditAccountWindow and hideAddEditAccountWindow; notification
        /// and account events are forwarded to it only while it is non-null.
        /// </summary>
        private Forms.AddEditAccountForm _FormAddEditAccount = null;

        /// <summary>
        /// Null in add mode; otherwise it is the account that updateAccount applies options to.
        /// </summary>
        private AccountID? _EditAccountId;

        /// <summary>
        /// Non-null only while the certificate dialog is open; the thread-pool work in the
        /// certificate methods reads it to decide where results go.
        /// </summary>
        private Forms.CertificateForm _FormCertificate = null;

        private Forms.FormMain _MainForm = null;

        private FormNotify _NotifyForm = null;

        private Forms.FormSettings _SettingsForm = null;

        /// <summary>
        /// Holds the domain passed to showCertificateWindow for the duration of that dialog.
        /// </summary>
        private string _domainName;
        
        /// <summary>
        /// Opens the URL in the browser under the given account through the BrowserManager
        /// extension, releasing the extension in finally. Failures are logged at debug level only,
        /// so callers get no signal.
        /// </summary>
        private void _OpenUrlByAccount(string url, AccountID accountId)
        {
            TORVOVIAObject browserManagerExt = null;
            try
            {
                browserManagerExt = Program.Dispatcher.GetExtension("BrowserManager", "1.0.0.0", new JsonObject());
                Program.Dispatcher.CallExtensionMethod(browserManagerExt, "OpenUrlByAccount", url, accountId);
            }
            catch (Exception ex)
            {
                Log.WriteDebug("Exception " + ex);
            }
            finally
            {
                if (browserManagerExt != null)
                {
                    Program.Dispatcher.ReleaseExtension(browserManagerExt);
                }
            }
        }

        /// <summary>
        /// Suppressed system info notifications are dropped before anything is queued. On the UI
        /// thread, the popup shows the notification only when popups are enabled, the main window
        /// is hidden or intersected, and the notification was not already present in another
        /// account. The main form receives every notification that gets this far.
        /// </summary>
        internal void OnNotificationAdded(object sender, NotificationAddedEventArgs e)
        {
            if (e.Notification.ID.NotificationType == NotificationType.SystemInfoMessage && !Settings.Instance.SHOW_SYSTEM_INFO_NOTIFICATIONS)
            {
                Log.WriteDebug(String.Format("Служебное информационное уведомление не показано согласно настройкам пользователя: {0}", e.Notification.ID));
                return;
            }

            this._MainForm.BeginInvoke(new EventHandler((m, n) =>
            {
                if (Settings.Instance.SHOW_POPUP_MESSAGE)
                {
                    if ( !this._MainForm.Visible ||  this._MainForm.isIntersected() )
                        if ( !e.Notification.IsNotificationWasPresentInOtherAccounts )
                            this._NotifyForm.EmitNotificationAdded(e.Notification);
                }
                this._MainForm.EmitNotificationAdded(e.Notification);
            }));
        }

        /// <summary>
        /// After a reload, the popup is offered only the single newest local notification of that
        /// type (start 0, count 1). It is shown only when its date is later than the date stored in
        /// the account option named after the notification type. A missing option counts as
        /// DateTime.MinValue, so any notification passes. The main form is always told about the
        /// reload.
        /// </summary>
        internal void OnNotificationsReloaded(object sender, NotificationsReloadedEventArgs e)
        {
            this._MainForm.BeginInvoke(new EventHandler((m, n) =>
            {
                if (Settings.Instance.SHOW_POPUP_MESSAGE)
                {
                    if (!this._MainForm.Visible || this._MainForm.isIntersected())
                    {
                        List<Notification> l = Program.NotificationManager.GetNotificationsLocal(e.AccountId, 
                            e.NotificationType, 0, 1);
                        if (l.Count > 0)
                        {
                            try
                            {
                                JsonString notificationNewest = Program.AccountManager.GetOptionValue(e.AccountId,
                                    e.NotificationType.ToString()) as JsonString;
                                // DateTime.Parse uses the current culture; an unparsable stored
                                // date throws, is logged, and the popup is skipped.
                                DateTime dateNewest = (notificationNewest == null) ? DateTime.MinValue : DateTime.Parse(notificationNewest.Value);
                                // Example: stored 10:00 and newest notification 10:05 shows the
                                // popup; a newest notification at 09:50 is treated as already
                                // seen.
                                if (l[0].DateTime > dateNewest)
                                {
                                    if (!l[0].IsNotificationWasPresentInOtherAccounts)
                                        this._NotifyForm.EmitNotificationAdded(l[0]);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.WriteDebug("Exception " + ex);
                            }
                        }
                    }
                }

                this._MainForm.EmitNotificationsReloaded(e.AccountId, e.NotificationType);
            }));
        }

        /// <summary>
        /// Queued to the UI thread so the main form updates from its own thread.
        /// </summary>
        internal void OnNotificationDeleted(object sender, NotificationDeletedEventArgs e)
        {
            this._MainForm.BeginInvoke(new EventHandler(
                (m, n) =>
                {
                    this._MainForm.EmitNotificationDeleted(e.NotificationId);
                }));
        }

        internal void OnNotificationRead(object sender, NotificationReadEventArgs e)
        {
            this._MainForm.BeginInvoke(new EventHandler(
                (m, n) =>
                {
                    this._MainForm.EmitNotificationReaded(e.NotificationId);
                }));
        }

        /// <summary>
        /// Same popup rules as OnNotificationAdded except the system-info filter, and the main form
        /// is told that the notification was reloaded rather than added.
        /// </summary>
        internal void OnNotificationReloaded(object sender, NotificationReloadedEventArgs e)
        {
            this._MainForm.BeginInvoke(new EventHandler(
                (m, n) =>
                {
                    if (Settings.Instance.SHOW_POPUP_MESSAGE)
                    {
                        if (!this._MainForm.Visible || this._MainForm.isIntersected())
                        {
                            if (!e.Notification.IsNotificationWasPresentInOtherAccounts)
                                this._NotifyForm.EmitNotificationAdded(e.Notification);
                        }   
                    }

                    this._MainForm.EmitNotificationReloaded(e.Notification);
                }));
        }

        /// <summary>
        /// Forwards the account update to every existing form. It is called directly without
        /// BeginInvoke, so it runs on the caller's thread.
        /// </summary>
        internal void AccountUpdated(JsonObject eventInfo)
        {
            if (this._MainForm != null)
            {
                this._MainForm.AccountUpdated(eventInfo);
            }
            if (this._SettingsForm != null)
            {
                this._SettingsForm.AccountUpdated(eventInfo);
            }
            if (this._FormAddEditAccount != null)
            {
                this._FormAddEditAccount.AccountUpdated(eventInfo);
            }
        }

        /// <summary>
        /// The main and settings forms are told about the removal; the add/edit form is not.
        /// </summary>
        internal void OnAccountRemoved(JsonObject eventInfo)
        {
            if ( this._MainForm != null  )
            {
                this._MainForm.EmitAccountRemoved(eventInfo);
            }
            if (this._SettingsForm != null)
            {
                this._SettingsForm.EmitAccountRemoved(eventInfo);
            }
        }

        /// <summary>
        /// Each element of AccountStatuses must be a JSON string that holds a serialized
        /// WorkplaceStatusInfo. A non-string element breaks the foreach cast, the exception is
        /// logged and the main form receives nothing.
        /// </summary>
        internal void OnSFAWorkplaceStatusesListChanged(JsonObject eventInfo)
        {
            if (this._MainForm == null)
            {
                return;
            }
            try
            {
                List<Lib.WorkplaceStatusInfo> resultList = new List<WorkplaceStatusInfo>();

                JsonArray jsonArr = (JsonArray)eventInfo["AccountStatuses"];

                foreach (JsonString json in jsonArr)
                {
                    resultList.Add((Lib.WorkplaceStatusInfo)Json.JsonConvert.Deserialize<Lib.WorkplaceStatusInfo>(json.Value));
                }

                this._MainForm.OnWorkplaceServiceStatusesListChanged(resultList);
            }
            catch (Exception ex)
            {
                Log.WriteError("Exception " + ex);
            }
        }

        internal void OnSFAWorkplaceStatusChanged(JsonObject eventInfo)
        {
            if (this._MainForm == null)
            {
                return;
            }
            try
            {
                this._MainForm.OnWorkplaceServiceStatusChanged();
            }
            catch (Exception ex)
            {
                Log.WriteError("Exception " + ex);
            }
        }

        /// <summary>
        /// Builds and shows the send-to form on the UI thread, using the event's path and its
        /// objects array.
        /// </summary>
        internal void OnTorvoviaDiskSendTo(JsonObject eventInfo)
        {
            if (this._MainForm == null)
            {
                return;
            }
            this._MainForm.BeginInvoke(new EventHandler((e, m) =>
                                                        {
                                                            var sendforms = new Launcher.Forms.NormeVioForms.SendTo(
                                                                this,
                                                                eventInfo["path"].ToString(),
                                                                (JsonArray) eventInfo["objects"]);
                                                            sendforms.Show();
                                                        }));
        }

        /// <summary>
        /// Starts a public-link presenter for the event's path with isFolder false and returns the
        /// new ID at once. Unlike RunPublicLink it neither expires the previous presenter nor
        /// records this ID in PublicLinkPresenterID.
        /// </summary>
        internal string OnTorvoviaDiskPublicLink(JsonObject eventInfo)
        {
            Guid publicLinkPresenterID = Guid.NewGuid();
            _MainForm.BeginInvoke(new EventHandler((e, m) =>
                                                   TORVOVIAPluginGlobalContext.Instance.ApplicationController.Run<PublicLinkPresenter, string, bool, string>(eventInfo["path"].ToString(), false, publicLinkPresenterID.ToString())));
            return publicLinkPresenterID.ToString();
        }

        /// <summary>
        /// Called directly, not through BeginInvoke, and it needs _MainForm to exist.
        /// </summary>
        internal void OnUpdateProgressChanged(int progressPercentage, string message, string type)
        {
            this._MainForm.EmitUpdateProgressChanged(progressPercentage, message, type);
        }

        internal void OnUpdateCompleted(bool isSuccessful, string type)
        {
            this._MainForm.EmitUpdateCompleted(isSuccessful, type);
        }

        /// <summary>
        /// Runs the work, STOMP and update server checks on three separate threads and returns at
        /// once. The threads are foreground threads by default, so they keep the process alive
        /// until each check finishes.
        /// </summary>
        public void runNetworkCheck()
        {
            Thread tc = new Thread(
                    delegate()
                    {
                        Utilities.NetworkServicesAvailability.CheckWorkServers();
                    }
                );
            tc.Start();

            tc = new Thread(
                delegate()
                {
                    Utilities.NetworkServicesAvailability.CheckStompServers();
                }
                );
            tc.Start();

            tc = new Thread(
                delegate()
                {
                    Utilities.NetworkServicesAvailability.CheckUpdateServers();
                }
                );
            tc.Start();
        }

        /// <summary>
        /// Forwarded only when the settings form exists; results that arrive before it is opened
        /// are not kept.
        /// </summary>
        internal void OnNetworkCheckStateChanged(object sender, Utilities.NetworkServicesAvailability.NetworkServicesAvailabilityEventArgs e)
        {
            if (this._SettingsForm != null)
            {
                this._SettingsForm._EmitNetworkCheckStateChanged(e);
            }
        }

        #region TORVOVIADiskHotKey

        private static ThreadStart ds;

        private static ThreadStart dt;

        /// <summary>
        /// Raised by CloseScreenshot.
        /// </summary>
        public System.Action OnCloseScreenshot;

        /// <summary>
        /// Raised by SaveScreenshot.
        /// </summary>
        public System.Action OnSaveScreenshot;

        private static ThreadStart du;

        /// <summary>
        /// Raised by UpdateTransparencyKey.
        /// </summary>
        public System.Action OnUpdateTransparencyKey;

        /// <summary>
        /// Raised by UpdatePageWizard.
        /// </summary>
        public System.Action OnUpdatePageWizard;

        /// <summary>
        /// Invoked on the UI thread by UpdatePublicLink with an OperationStatus int, a message and
        /// the presenter ID. RunPublicLink uses it to send Expired to the presenter being replaced.
        /// </summary>
        public NormeVio.Common.Views.Action<int, string, string> OnUpdatePublicLink;

        #endregion TORVOVIADiskHotKey

    }
}
