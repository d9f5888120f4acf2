/*
 * Runs the launcher's main window, which hosts an HTML interface in a browser control and pushes
 * account, update, notification and work-status events into it by calling named script functions
 * on the UI thread. Event methods may be called from other threads, so they marshal through Invoke
 * or BeginInvoke, and they skip the script call until the document has loaded. A notification that
 * arrives while the window is hidden or covered puts its account and type into a blink list, and a
 * timer then alternates the tray icon. Showing or activating the window stores last-read dates as
 * account options and empties the list, and reading or deleting notifications removes entries once
 * nothing newer remains. A work-status menu and a header icon are rebuilt from status objects that
 * a workplace service extension supplies, and the window snaps to screen edges while it moves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Plugin;
using TORVOVIADiskOfficeClient = NormeVio.DomainModel;
using TORVOVIAScreenshot = NormeVio.Screenshot;
using Json;
using Lib;
using Lib.Notifications;

namespace Launcher.Forms
{
    /// <summary>
    /// Control updates from the Emit methods run through Invoke or BeginInvoke. blinkCache is
    /// guarded by its own lock, and contextMenuStrip1 doubles as the lock object while the status
    /// menu is rebuilt.
    /// </summary>
    public class FormMain : TemplateForm
    {
        /// <summary>
        /// Command codes for the native GetWindow import below. isIntersected only passes
        /// GW_HWNDPREV, which steps to the window just above a given window in z-order.
        /// </summary>
        public enum GetWindowCmd : uint
        {
            GW_HWNDFIRST = 0,
            GW_HWNDLAST = 1,
            GW_HWNDNEXT = 2,
            GW_HWNDPREV = 3,
            GW_OWNER = 4,
            GW_CHILD = 5,
            GW_ENABLEDPOPUP = 6,
            WM_GETTEXT = 13
        }

        /// <summary>
        /// Same layout as the native rectangle that GetWindowRect fills and IntersectRect combines:
        /// screen coordinates in Left, Top, Right, Bottom order.
        /// </summary>
        public struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        /// <summary>
        /// Owner-draws the work-status drop-down (contextMenuStrip1) with a white background, a
        /// pale blue band behind the hovered item, black text and a thin grey border.
        /// </summary>
        private class TorvoviaToolStripRenderer : ToolStripRenderer
        {
            /// <summary>
            /// These brushes read static colours declared further down. Static initializers run
            /// before the first instance is built, so the declaration order does not leave the
            /// brushes with default colours.
            /// </summary>
            private SolidBrush brBackground = new SolidBrush(clBackground);
            private SolidBrush brSelected   = new SolidBrush(clSelected);
            
            // По умолчанию будет установлен белый цвет фона.
            static Color clBackground = Color.White;

            // Текущий цвет для выделенных элементов будет бледно-голубым.
            static Color clSelected = Color.FromArgb(240, 245, 251);
            
            /// <summary>
            /// Text is black both when selected and when not. OnRenderItemText picks between these
            /// two fields, so changing either one alters only that state.
            /// </summary>
            static Color clTextRegular = Color.Black;
            
            static Color clTextSelected = Color.Black;

            /// <summary>
            /// The fill comes after the base call, so the white brush is the last thing painted
            /// over the image margin.
            /// </summary>
            protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
            {
                base.OnRenderImageMargin(e);
                e.Graphics.FillRectangle(brBackground, e.AffectedBounds);
            }

            /// <summary>
            /// The colour is set on the event args before the base call, because the base renderer
            /// draws the text with whatever TextColor holds at that moment.
            /// </summary>
            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                if (e.Item.Selected)
                    e.TextColor = clTextSelected;
                else
                    e.TextColor = clTextRegular;
                base.OnRenderItemText(e);
            }

            /// <summary>
            /// The band is drawn over whatever the base renderer painted, and only for the item
            /// under the mouse or keyboard selection.
            /// </summary>
            protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
            {
                base.OnRenderMenuItemBackground(e);
                if (e.Item.Selected)
                {
                    // Выбранный элемент меню будет выделен текущим цветом.
                    RectangleF rect = e.Graphics.VisibleClipBounds;
                    // Insets the band 2 px from the left and trims 3 px of width. For a 150 px
                    // clip this gives X 2 and width 147, ending at 149, so the band stays inside
                    // the grey border.
                    rect.Width -= 3;
                    rect.X += 2;
                    e.Graphics.FillRectangle(brSelected, rect);
                }
            }

            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
            {
                base.OnRenderToolStripBorder(e);
                // A one-pixel solid light grey frame around the whole drop-down, drawn after the
                // base border.
                ControlPaint.DrawBorder(e.Graphics, e.AffectedBounds, Color.FromArgb(204, 204, 204), ButtonBorderStyle.Solid);
            }
        }

        /// <summary>
        /// Holds exactly the two keys "default" and "default_highlight". The blink timer swaps
        /// between them, and _UpdateMainWorkplaceStatusIcon uses "default" as its fallback image.
        /// </summary>
        private Dictionary<string, Icon> trayIcons = new Dictionary<string, Icon> { };
        private FormMain.TorvoviaToolStripRenderer toolStripRenderer = new FormMain.TorvoviaToolStripRenderer();
        /// <summary>
        /// A cache of account objects that is refilled from AccountManager before each use that
        /// depends on it. A count of exactly one switches the header caption from the fixed title
        /// to that account's Username.
        /// </summary>
        List<Json.JsonObject> accounts = new List<Json.JsonObject>();
        /// <summary>
        /// Each (account, notification type) pair that still has unseen notifications. While it is
        /// non-empty the tray icon blinks. A pair is added at most once, and the list is only
        /// touched inside lock(blinkCache).
        /// </summary>
        List<KeyValuePair<AccountID, NotificationType>> blinkCache = new List<KeyValuePair<AccountID, NotificationType>>();

        /// <summary>
        /// A global hot key hook. Its KeyPressed event is wired in the constructor to open a
        /// screenshot of the registered screen type.
        /// </summary>
        TORVOVIAScreenshot.KeyboardHook keyboardHook = new TORVOVIAScreenshot.KeyboardHook();
        
        /// <summary>
        /// Work-status icons keyed by lowercased png file name without extension, for example
        /// "icon-blackblue_d". The keys must match the names that _GetFileNameForIcon produces.
        /// </summary>
        private Dictionary<string, Image> imageStorageForWorkplace = new Dictionary<string, Image>();

        /// <summary>
        /// Order matters here. The handle and tray icons must exist before any event method can
        /// marshal to the UI thread or set a tray icon, and the images are loaded before the first
        /// status list is turned into menu items.
        /// </summary>
        public FormMain(GuiGateway gui_gateway)
            : base(gui_gateway)
        {
            InitializeComponent();
            // Forces the window handle now, because Invoke and BeginInvoke need a handle.
            // Otherwise background events arriving before the first Show would fail to marshal.
            CreateHandle();

            Log.WriteDebug("WebBrowser info. Текущая версия IE: " + webBrowser.Version.Major+", Минимальная поддерживаемая версия IE: " + Program.IEXPLORER_MIN_MAJOR_VERSION);

            // Restores the always-on-top flag, the size and the position saved by
            // FormMain_Deactivate.
            Settings settings = Settings.Instance;

            TopMost = settings.MAIN_WINDOW_ALWAYS_ON_TOP;
            Width = settings.MAIN_WINDOW_WIDTH;
            Height = settings.MAIN_WINDOW_HEIGHT;

            //Выставляем значения для позиции окна из настроек
            if (settings.MAIN_WINDOW_X_POSITION > SystemInformation.VirtualScreen.Right)
                            Left = (SystemInformation.VirtualScreen.Right - Width);
            else if (settings.MAIN_WINDOW_X_POSITION < SystemInformation.VirtualScreen.Left) 
                            Left = SystemInformation.VirtualScreen.Left;
                        else
                            Left = settings.MAIN_WINDOW_X_POSITION;

            // Each axis is clamped to the virtual screen that spans all monitors. With
            // VirtualScreen.Right 3840, Width 410 and a saved X of 5000, Left becomes 3430. A
            // saved X of -200 with Left 0 becomes 0, and anything in range is used as is.
            if (settings.MAIN_WINDOW_Y_POSITION > SystemInformation.VirtualScreen.Bottom) 
                            Top = (SystemInformation.VirtualScreen.Bottom - Height);
                        else if (settings.MAIN_WINDOW_Y_POSITION < SystemInformation.VirtualScreen.Top) 
                            Top = SystemInformation.VirtualScreen.Top;
                        else
                            Top = settings.MAIN_WINDOW_Y_POSITION;

            // заполняем список иконок
            trayIcons.Add("default",           Properties.Resources.default_00);
            // Both keys are required: the tray icon set just below and the blink timer index this
            // dictionary directly.
            trayIcons.Add("default_highlight", Properties.Resources.default_01);
            
            // Loading happens once. Later status lists only look images up, and a missing image
            // falls back to the default tray icon bitmap.
            _BuildWorkplaceImages();

            contextMenuStrip1.Renderer = toolStripRenderer;

            // The header picture shows the summary work status. Clicking it opens
            // contextMenuStrip1 just below it (see pictureBox_Click).
            headerPanel.toolTipForWorkplacePicture.SetToolTip(headerPanel.pictureBox, "Текущий рабочий статус");
            headerPanel.pictureBox.MouseEnter += pictureBox_MouseEnter;
            headerPanel.pictureBox.MouseLeave += pictureBox_MouseLeave;
            headerPanel.pictureBox.Click += pictureBox_Click;

            // The fixed title is shown until an account event finds exactly one account, after
            // which the caption shows that account's Username.
            headerPanel.CaptionText = "Портал";
            headerPanel.SetCaptionLabelAutoSize(true);
            headerPanel.CaptionTextClicked += headerPanel_CaptionTextClick;
            headerPanel.CloseButtonClicked += headerPanel_CloseButtonClick;

            // Tray tooltip text built from the product name and version.
            notifyIcon1.Text = string.Format("{0} версии {1}", Application.ProductName, Application.ProductVersion);
            notifyIcon1.Icon = (Icon)trayIcons["default"];

            Log.WriteDebug("IE version " + webBrowser.Version.ToString());
            // установим обработчик для браузера
            webBrowser.ObjectForScripting = gui_gateway;

            // One availability check drives both the page load and whether the tray "Настройки"
            // item is shown. When the browser is unavailable, no page is loaded and
            // DocumentLoaded-guarded script calls do nothing.
            bool bShow = IsWebBrowserAvailable();
            if ( bShow )
            {
                // данный код устанавливает загружаемую страницу
                string strPath = System.IO.Path.Combine(LauncherService.ResourcesPath(), "TORVOVIAPlugin\\MainForm\\MainForm.html");
                // If the packaged page is missing, an inline minimal document is shown instead, so
                // the control never stays blank.
                if (System.IO.File.Exists(strPath))
                {
                    webBrowser.Navigate(strPath);
                }
                else
                {
                    Log.WriteError("Не удалось загрузить html-страницу для FormMain по пути " + strPath);
                    webBrowser.DocumentText = "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\">" +
                                              "<html>" +
                                              "<body>Can't load gui</body>" +
                                              "</html>";
                }
            }

            настройкиToolStripMenuItem.Visible = bShow;

            // These subscriptions exist only when disk access is allowed. A disconnect reuses the
            // same script function as a sync status change, passing the account id.
            if ( TORVOVIADiskOfficeClient.TORVOVIAPluginGlobalContext.Instance.TORVOVIADiskAllowed )
            {
                TORVOVIADiskOfficeClient.TORVOVIAPluginGlobalContext.Instance.OnChangeSyncStatus +=
                    uuid => _InvokeScript( "accountSyncStatusUpdated", uuid );

                TORVOVIADiskOfficeClient.TORVOVIAPluginGlobalContext.Instance.OnDisconnectAccount +=
                    _id => _InvokeScript( "accountSyncStatusUpdated", _id );

                TORVOVIADiskOfficeClient.TORVOVIAPluginGlobalContext.Instance.OnAccountQuotaChange +=
                    uuid => _InvokeScript( "accountQuotaChange", uuid );
            }

            // The hook reports the screen type it was registered with, and the gateway receives it
            // as an int.
            keyboardHook.KeyPressed += (sender, e) =>
                {
                    gui_gateway.OpenScreenshot((int)e.ScreenType);
                };

        }

        #region Облачный диск

        /// <summary>
        /// Returns the hook's own success flag. Registering the same screenType again is left to
        /// the hook's rules.
        /// </summary>
        internal bool SetScreenshotHotKey( TORVOVIAScreenshot.ModifierKeys modifier, Keys key, TORVOVIAScreenshot.ScreenTypes screenType )
        {
            return keyboardHook.RegisterHotKey(modifier, key, screenType);
        }

        internal bool DeleteScreenshotHotKey( TORVOVIAScreenshot.ScreenTypes screenType )
        {
            return keyboardHook.UnregisterHotKey(screenType);
        }

        /// <summary>
        /// Used by the disk event handlers, which can run on any thread. Invoke blocks the caller
        /// until the script call finishes on the UI thread. Any exception, including one from the
        /// script or from a handle destroyed meanwhile, is logged and swallowed.
        /// </summary>
        private void _InvokeScript( string metodName, string uuid )
        {
            try
            {
                // Both conditions are checked on the calling thread before marshalling. Without a
                // created handle Invoke would throw, and without a loaded document there is no
                // script to call.
                if( DocumentLoaded && IsHandleCreated )
                {
                    Invoke( new EventHandler(delegate
                        {
                            webBrowser.Document.InvokeScript( metodName, new object[] { uuid } );
                        } ) );
                }
            }
            catch( Exception e_)
            {
                Log.WriteError( e_.ToString() );
            }
        }

        /// <summary>
        /// The payload must carry "Action" as the name of an AccountAction member and, for refresh
        /// actions, "AccountID". An unknown action name makes Enum.Parse throw, and the exception
        /// is logged here.
        /// </summary>
        internal void AccountUpdated( Json.JsonObject eventInfo)
        {
            try
            {
                AccountAction action = (AccountAction)Enum.Parse(typeof(AccountAction), ((Json.JsonString)eventInfo["Action"]).Value);

                switch (action)
                {
                    // Creation, load, SID and options changes all lead to the same full refresh:
                    // account cache, header caption and the script's accountUpdated.
                    case(AccountAction.AccountCreated) :
                    case(AccountAction.AccountLoaded) :
                    case(AccountAction.AccountSidUpdated) :
                    case(AccountAction.AccountOptionsUpdated) :
                        _EmitAccountUpdated(AccountID.Parse(((Json.JsonString)eventInfo["AccountID"]).Value));
                        break;
                    // Both removal actions do nothing in this method.
                    case(AccountAction.AccountRemove) :
                        break;
                    case(AccountAction.AccountRemoveWithRestart) :
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ee)
            {
                Log.WriteError("AccountUpdated " + ee.ToString());
            }
        }
        #endregion

        #region Автообновление

        /// <summary>
        /// BeginInvoke returns at once, so this catch only covers posting the call. The delegate
        /// runs later on the UI thread, where DocumentLoaded is checked at run time.
        /// </summary>
        public void EmitUpdateProgressChanged(int progressPercentage, string message, string type)
        {
            try
            {
                BeginInvoke(new EventHandler(delegate
                {
                    if (DocumentLoaded)
                    {
                        webBrowser.Document.InvokeScript("updateProgressChanged", new object[] { progressPercentage, message, type });
                    }
                }));
            }
            catch (Exception e)
            {
                Log.WriteError(e.ToString());
            }
        }

        /// <summary>
        /// Posts asynchronously like EmitUpdateProgressChanged, passing the success flag and update
        /// type to updateProgressCompleted.
        /// </summary>
        public void EmitUpdateCompleted(bool isSuccessful, string type)
        {
            try
            {
                BeginInvoke(new EventHandler(delegate
                {
                    if (DocumentLoaded)
                    {
                        webBrowser.Document.InvokeScript("updateProgressCompleted", new object[] { isSuccessful, type });
                    }
                }));
            }
            catch (Exception e)
            {
                Log.WriteError(e.ToString());
            }
        }

        #endregion

        /// <summary>
        /// The account id is parsed on the calling thread before Invoke. A malformed payload is
        /// therefore logged without touching the UI or the cache.
        /// </summary>
        public void EmitAccountRemoved(JsonObject eventInfo)
        {
            try
            {
                AccountID account_id = AccountID.Parse(((Json.JsonString)eventInfo["AccountID"]).Value);

                Invoke(new EventHandler(delegate
                {
                    // After the removal the cache is rebuilt from AccountManager. Dropping to one
                    // account switches the caption to that user's name, and any other count
                    // restores the fixed title.
                    accounts.Clear();
                    accounts.AddRange(Program.AccountManager.GetAccounts());

                    if (accounts.Count == 1)
                    {
                        headerPanel.SetCaptionLabelAutoSize(false);
                        headerPanel.CaptionText = _convertFullNameForCaption(accounts[0]);
                    }
                    else
                    {
                        headerPanel.SetCaptionLabelAutoSize(true);
                        headerPanel.CaptionText = "Портал";
                    }

                    if (DocumentLoaded)
                    {
                        Log.WriteDebug("MainForm.accountRemoved " + account_id);
                        webBrowser.Document.InvokeScript("accountRemoved", new object[] { account_id.ToString() });
                    }
                }));
            }
            catch (Exception e)
            {
                Log.WriteError(e.ToString());
            }
        }

        /// <summary>
        /// This is the reload counterpart to EmitNotificationAdded. The script is told to reload
        /// first, and then either the tray starts blinking or the newest notification date is
        /// stored as read.
        /// </summary>
        public void EmitNotificationsReloaded(AccountID accountId, NotificationType notificationType)
        {
            try
            {
                Invoke(new EventHandler(delegate
                {
                    if (DocumentLoaded)
                    {
                        int guiNotificationType = (int)GuiGateway.NotificationTypeToGuiNotificationType(notificationType);
                        Log.WriteDebug(string.Format("MainForm.notificationsReloaded ({0}, {1})", accountId, guiNotificationType));
                        webBrowser.Document.InvokeScript("notificationsReloaded", new object[] { accountId.ToString(), guiNotificationType });
                    }

                    // The window counts as unseen when it is hidden or when any visible window
                    // above it overlaps it. Only then are notifications left unread and the tray
                    // blinks.
                    if (!Visible || isIntersected())
                    {
                        IJsonType jsonLastReaded = Program.AccountManager.GetOptionValue(accountId, notificationType.ToString());
                        // Last-read dates are stored per account under the notification type's
                        // name, in round-trip "o" format. A missing or non-string option means
                        // everything is newer than DateTime.MinValue.
                        DateTime lastReaded = jsonLastReaded is JsonString ? DateTime.Parse(((JsonString)jsonLastReaded).Value) : DateTime.MinValue;

                        if (_GetNotificationCountSinceDateTime(accountId, notificationType, lastReaded) > 0)
                        {
                            _StartBlink(accountId, notificationType);
                        }
                    }
                    else
                    {
                        // When the window is in plain view, the newest local notification's date
                        // becomes the last-read marker. _SetNotificationsLastReaded only moves it
                        // forward.
                        _SetNotificationsLastReaded(accountId, notificationType, _GetLastUnreadNotificationDateTime(accountId, notificationType));
                    }
                }));
            }
            catch (Exception e)
            {
                Log.WriteError(e.ToString());
            }
        }

        /// <summary>
        /// The sound plays whether or not the window is visible. Blinking versus marking read
        /// follows the same visibility rule as in EmitNotificationsReloaded, using the new
        /// notification's own date.
        /// </summary>
        public void EmitNotificationAdded(Notification n)
        {
            try
            {
                Invoke(new EventHandler(delegate
                {
                    if (DocumentLoaded)
                    {
                        Log.WriteDebug("MainForm.notificationAdded " + n.ID.ToString());
                        webBrowser.Document.InvokeScript("notificationAdded", new object[] { n.ID.ToString() });
                    }

                    if (Settings.Instance.USE_SOUND)
                    {
                        SystemSounds.Exclamation.Play();
                    }

                    if (!Visible || isIntersected())
                    {
                        _StartBlink(n.ID.AccountID, n.ID.NotificationType);
                    }
                    else
                    {
                        _SetNotificationsLastReaded(n.ID.AccountID, n.ID.NotificationType, n.DateTime);
                    }
                }));
            }
            catch (Exception e)
            {
                Log.WriteError(e.ToString());
            }
        }

        /// <summary>
        /// When the window is hidden or covered, reading a notification may end the blink for its
        /// account and type. When the window is visible, nothing here changes blinkCache.
        /// </summary>
        public void EmitNotificationReaded(NotificationID nid)
        {
            try
            {
                Invoke(new EventHandler(delegate
                {
                    if (DocumentLoaded)
                    {
                        Log.WriteDebug("MainForm.notificationReaded " + nid);

                        int guiNotificationType = (int)GuiGateway.NotificationTypeToGuiNotificationType(nid.NotificationType);
                        webBrowser.Document.InvokeScript("notificationReaded", new object[] { nid.ToString(), nid.AccountID.ToString(), guiNotificationType });
                    }

                    if (!Visible || isIntersected())
                    {
                        _CheckToStopBlink(nid);
                    }
                }));
            }
            catch (Exception e)
            {
                Log.WriteError(e.ToString());
            }
        }

        /// <summary>
        /// Same flow as EmitNotificationReaded, but tells the script about a deletion.
        /// </summary>
        public void EmitNotificationDeleted(NotificationID nid)
        {
            try
            {
                Invoke(new EventHandler(delegate
                {
                    if (DocumentLoaded)
                    {
                        Log.WriteDebug("MainForm.notificationDeleted " + nid);

                        int guiNotificationType = (int)GuiGateway.NotificationTypeToGuiNotificationType(nid.NotificationType);
                        webBrowser.Document.InvokeScript("notificationDeleted", new object[] { nid.ToString(), nid.AccountID.ToString(), guiNotificationType });
                    }

                    if (!Visible || isIntersected())
                    {
                        _CheckToStopBlink(nid);
                    }
                }));
            }
            catch (Exception e)
            {
                Log.WriteError(e.ToString());
            }
        }

        /// <summary>
        /// A reloaded notification gets the same treatment as a new one: script call, optional
        /// sound, and then either a blink or an advanced last-read date.
        /// </summary>
        public void EmitNotificationReloaded(Notification n)
        {
            try
            {
                Invoke(new EventHandler(delegate
                {
                    if (DocumentLoaded)
                    {
                        Log.WriteDebug(n.ID.ToString());
                        webBrowser.Document.InvokeScript("notificationReloaded", new object[] { n.ID.ToString() });
                    }

                    if (Settings.Instance.USE_SOUND)
                    {
                        SystemSounds.Exclamation.Play();
                    }

                    if (!Visible || isIntersected())
                    {
                        _StartBlink(n.ID.AccountID, n.ID.NotificationType);
                    }
                    else
                    {
                        _SetNotificationsLastReaded(n.ID.AccountID, n.ID.NotificationType, n.DateTime);
                    }
                }));
            }
            catch (Exception e)
            {
                Log.WriteError(e.ToString());
            }
        }

        /// <summary>
        /// Shares the cache and caption refresh of EmitAccountRemoved, but runs only after
        /// AccountUpdated has already parsed the id.
        /// </summary>
        private void _EmitAccountUpdated(AccountID accountId)
        {
            try
            {
                Invoke(new EventHandler(delegate
                {
                    accounts.Clear();
                    accounts.AddRange(Program.AccountManager.GetAccounts());

                    if (accounts.Count == 1)
                    {
                        headerPanel.SetCaptionLabelAutoSize(false);
                        headerPanel.CaptionText = _convertFullNameForCaption(accounts[0]);
                    }
                    else
                    {
                        headerPanel.SetCaptionLabelAutoSize(true);
                        headerPanel.CaptionText = "Портал";
                    }

                    if (DocumentLoaded)
                    {
                        Log.WriteDebug(accountId.ToString());
                        webBrowser.Document.InvokeScript("accountUpdated", new object[] { accountId.ToString() });
                    }
                }));
            }
            catch (Exception e)
            {
                Log.WriteError(e.ToString());
            }
        }

        /// <summary>
        /// Tells the page to reload its settings. It takes no arguments and is skipped until the
        /// document has loaded.
        /// </summary>
        public void EmitUpdateSettings()
        {
            try
            {
                Invoke(new EventHandler(delegate
                {
                    if (DocumentLoaded)
                    {
                        Log.WriteDebug("MainForm.updateSettings");
                        webBrowser.Document.InvokeScript("updateSettings");
                    }
                }));
            }
            catch (Exception e)
            {
                Log.WriteError(e.ToString());
            }
        }

        /// <summary>
        /// Items are built on the calling thread, and only clearing and adding run on the UI
        /// thread. The lock keeps two concurrent calls from interleaving their clear and add steps
        /// on the same menu.
        /// </summary>
        public void OnWorkplaceServiceStatusesListChanged(List<WorkplaceStatusInfo> accountWorkpalceStatusInfo)
        {
            try
            {
                lock (contextMenuStrip1)
                {
                    if (contextMenuStrip1.Items.Count > 0)
                    {
                        // Clearing is marshalled because the strip belongs to the UI thread. When
                        // the menu is already empty this extra round trip is skipped.
                        Invoke(new EventHandler(delegate { contextMenuStrip1.Items.Clear(); }));
                    }
                    List<ToolStripMenuItem> menuItems = new List<ToolStripMenuItem>();
                    foreach (var statusInfo in accountWorkpalceStatusInfo)
                    {
                        // Entries with a negative Id are left out of the menu. Zero and positive
                        // ids become items.
                        if (statusInfo.Id >= 0)
                        {
                            // подготовим пункты меню и проассоциируем с ними обработчик
                            var toolStripMenuItem = new ToolStripMenuItem();
                            toolStripMenuItem.Text = statusInfo.Text;
                            // The Name carries the status id as text, and OnToolStripMenuItemClick
                            // parses it back with Convert.ToInt32. A Name that is not a number
                            // fails there and is logged.
                            toolStripMenuItem.Name = statusInfo.Id.ToString();
                            if (!statusInfo.IsFolder)
                            {
                                // Four leading spaces indent non-folder entries under their folder
                                // headings. Folders keep their text unindented.
                                toolStripMenuItem.Text = "    " + toolStripMenuItem.Text;
                            }

                            // A status whose icon has no matching png gets a null image and shows
                            // no picture.
                            string fileName = _GetFileNameForIcon(statusInfo.IconName);
                            if (imageStorageForWorkplace.ContainsKey(fileName))
                            {
                                toolStripMenuItem.Image = imageStorageForWorkplace[fileName];
                            }
                            else
                            {
                                // пустая иконка, чтобы не сбивался текст в ToolStripMenuItem
                                toolStripMenuItem.Image = null;
                            }

                            toolStripMenuItem.Click += OnToolStripMenuItemClick;
                            menuItems.Add(toolStripMenuItem);
                        }
                    }

                    // This Invoke overload passes menuItems as the delegate's first argument, so
                    // the list built off-thread reaches the UI thread as state.
                    Invoke(new EventHandler(delegate(object state, EventArgs e) {
                        var items = (List<ToolStripMenuItem>)state;
                        contextMenuStrip1.Items.AddRange(items.ToArray());
                    }), menuItems, EventArgs.Empty);
                }
            }
            catch (Exception e)
            {
                Log.WriteError(e.ToString());
            }

            // Runs even if the rebuild threw, so the header icon is recomputed after every list
            // change.
            OnWorkplaceServiceStatusChanged();
        }

        /// <summary>
        /// Folds the saved status of every account into one value for the header icon. When all
        /// accounts agree, that status is used. When they differ but share IsWorking, the service's
        /// folder status for that IsWorking is used. When IsWorking differs, a placeholder with id
        /// -1 is used.
        /// </summary>
        public void OnWorkplaceServiceStatusChanged()
        {
            try
            {
                WorkplaceStatusInfo summaryStatus = null;

                foreach (JsonObject jsonAccount in Program.AccountManager.GetAccounts())
                {
                    // The extension is looked up on every pass. If it cannot be found, the method
                    // returns early and the header icon keeps its previous state.
                    TORVOVIAObject pluginWorkplaceService = Program.Dispatcher.GetExtension("WorkplaceService", "1.0.0.8", new JsonObject());
                    if (pluginWorkplaceService == null)
                    {
                        Log.WriteDebug("Не удалось найти WorkplaceService");
                        return;
                    }

                    AccountID accountId = AccountID.Parse(((JsonString)jsonAccount["AccountID"]).Value);
                    WorkplaceStatusInfo status = Program.Dispatcher.CallExtensionMethod<WorkplaceStatusInfo>(pluginWorkplaceService, "GetSavedWorkplaceStatus", new object[] { accountId });
                    Log.WriteDebug(string.Format("Для аккаунта {0} получен статус: {1}", accountId, status.Id));

                    // null - случай получения при обрывах и отсутсвии интернета
                    if (status.Id < 0 && string.IsNullOrEmpty(status.Text))
                    {
                        // A skipped account has no effect on the result. If every account is
                        // skipped, or there are none, summaryStatus stays null and the header
                        // picture is hidden.
                        continue;
                    }

                    if (summaryStatus == null)
                    {
                        summaryStatus = status;
                    }

                    // Worked example: account A has status 5 (working) and account B has status 7
                    // (working). The ids differ but IsWorking matches, so the folder status for
                    // working becomes the summary. Later accounts are compared against that folder
                    // status's id.
                    if (summaryStatus.Id != status.Id)
                    {
                        // разные статусы - не показываем ничего
                        if (summaryStatus.IsWorking != status.IsWorking)
                        {
                            // The placeholder has an empty text and the single-token icon name
                            // "noCurrentStatus". Stopping here means no later account can change
                            // the result.
                            summaryStatus = new WorkplaceStatusInfo(-1, "", "noCurrentStatus", false);
                            break;
                        }

                        // используем фейковый статус
                        WorkplaceStatusInfo folderStatus = Program.Dispatcher.CallExtensionMethod<WorkplaceStatusInfo>(pluginWorkplaceService, "GetFolderWorkplaceStatus",
                            new object[] { AccountID.Parse(((JsonString)jsonAccount["AccountID"]).Value), status.IsWorking });

                        summaryStatus = folderStatus;
                    }
                }

                if (summaryStatus == null)
                {
                    Log.WriteDebug(string.Format("Для отображения в GUI выбран null статус"));
                }
                else
                {
                    Log.WriteDebug(string.Format("Для отображения в GUI выбран статус: \"{0}\" с текстом {1}", summaryStatus.Id, summaryStatus.Text));
                }

                // The icon update is marshalled, because this method is also called from the
                // status-list handler, which may run off the UI thread.
                Invoke(new EventHandler(delegate(object state, EventArgs e)
                {
                    _UpdateMainWorkplaceStatusIcon(summaryStatus);
                }));
            }
            catch (Exception e)
            {
                Log.WriteError(e.ToString());
            }
        }

        /// <summary>
        /// Any failure is logged and the loading stops there. If the folder is missing, the
        /// dictionary stays empty and every lookup falls back.
        /// </summary>
        private void _BuildWorkplaceImages()
        {
            try
            {
                string assemblyFolder = System.IO.Path.Combine(LauncherService.ResourcesPath(), "images\\WorkplaceStatuses");
                // Only files named like icon-*.png are loaded, which is why every key begins with
                // "icon-".
                string[] fileEntries = System.IO.Directory.GetFiles(assemblyFolder, "icon-*.png");
                foreach (string fileName in fileEntries)
                {
                    // The file is copied into a new Bitmap, so the file handle is released when
                    // the using block ends. Keys are lowercased file names without the extension.
                    // Opened as a stream: Mono's GDI+ opens a file name itself, without MONO_IOMAP.
                    using (var stream = System.IO.File.OpenRead(fileName))
                    using (var bmp = new Bitmap(stream))
                    {
                        Image img = new Bitmap(bmp);
                        string fileKey = System.IO.Path.GetFileNameWithoutExtension(fileName).ToLower();
                        // Dictionary.Add throws if two files lowercase to the same key. The catch
                        // below would then stop loading the remaining files.
                        imageStorageForWorkplace.Add(fileKey, img);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format("Не удалось загрузить изображения рабочих статусов: {0}", ex));
            }
        }

        /// <summary>
        /// The icon name is a space-separated CSS-like class list. The second token is the file
        /// key, and a third token "icon-disabled" adds "_d". For example, "TORVOVIAWorkplaceIcon
        /// icon-BlackBlue icon-disabled" gives "icon-blackblue_d", which matches the lowercased png
        /// names loaded by _BuildWorkplaceImages. A single token or a null name yields "".
        /// </summary>
        private string _GetFileNameForIcon(string iconName)
        {
            string fileName = string.Empty;
            char[] separators = new char[] { ' ' };
            try
            {
                // TORVOVIAWorkplaceIcon icon-BlackBlue -> BlackBlue
                string[] splittedIconName = iconName.Split(separators);
                if (splittedIconName.Length > 1)
                {
                    // помимо имени файла указано и состояние ярлычка - неактивный
                    // ./icon-Light icon-disabled
                    fileName = splittedIconName[1];
                    if (splittedIconName.Length > 2 && "icon-disabled".Equals(splittedIconName[2]))
                    {
                        fileName = fileName + "_d";
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format("Имя файла по имени иконки не определить: {0}", ex));
            }
            // Lowercasing here pairs with the lowercased keys. The "icon-disabled" check above is
            // still case-sensitive because it runs first.
            return fileName.ToLower();
        }

        /// <summary>
        /// Runs on the UI thread. A null status, or one without an icon name, hides the picture
        /// entirely.
        /// </summary>
        private void _UpdateMainWorkplaceStatusIcon(WorkplaceStatusInfo status)
        {
            if (status == null || string.IsNullOrEmpty(status.IconName))
            {
                // показываем иконку очищающую значок
                headerPanel.pictureBox.Visible = false;
                return;
            }

            headerPanel.pictureBox.Visible = true;
            headerPanel.toolTipForWorkplacePicture.ToolTipTitle = status.Text;
            
            string fileName = _GetFileNameForIcon(status.IconName);
            // For the placeholder "noCurrentStatus" the file name is "", which matches no key. The
            // picture then shows the default tray icon as a bitmap, with an empty tooltip title.
            if (imageStorageForWorkplace.ContainsKey(fileName))
            {
                headerPanel.pictureBox.Image = imageStorageForWorkplace[fileName];
            }
            else
            {
                // запасной вариант
                headerPanel.pictureBox.Image = trayIcons["default"].ToBitmap();
            }
        }

        /// <summary>
        /// Passes the status id and the parsed account id to the service's SetStatusAsync. The
        /// extension object is not released here.
        /// </summary>
        private void _WorkplaceServiceSetStatusAsync(int statusId, JsonObject accountInfo)
        {
            TORVOVIAObject pluginWorkplaceService = Program.Dispatcher.GetExtension("WorkplaceService", "1.0.0.8", new JsonObject());
            if (pluginWorkplaceService == null)
            {
                Log.WriteDebug("Не удалось найти WorkplaceService");
                return;
            }

            Program.Dispatcher.CallExtensionMethod(pluginWorkplaceService,
                "SetStatusAsync",
                new object[] { statusId, AccountID.Parse(((JsonString)accountInfo["AccountID"]).Value) });
        }

        /// <summary>
        /// One chosen status is applied to every account. A failure in one call ends the loop, and
        /// the failure is logged.
        /// </summary>
        private void OnToolStripMenuItemClick(object sender, EventArgs e)
        {
            try
            { 
                string nameStr = ((ToolStripDropDownItem)sender).Name;
                int statusId = Convert.ToInt32(nameStr);

                foreach (JsonObject jsonAccount in Program.AccountManager.GetAccounts())
                {
                    _WorkplaceServiceSetStatusAsync(statusId, jsonAccount);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Exception:" + ex.ToString());
            }
        }

        /// <summary>
        /// This has a side effect: the caption label's width is set to the measured name width,
        /// capped at settingsButton.Left. For example, a name 250 px wide with the button at 335
        /// gets 250, and a name 400 px wide gets 335.
        /// </summary>
        private string _convertFullNameForCaption(JsonObject account)
        {
            string fullName = ((JsonString)account["Username"]).Value;
            Font font = headerPanel.GetCaptionLabelFont();
            int width = settingsButton.Left;
            int capSize = TextRenderer.MeasureText(fullName, font).Width;

            if (capSize < width)
            {
                headerPanel.SetCaptionLabelWidth(capSize);
            }
            else
            {
                headerPanel.SetCaptionLabelWidth(width);
            }
            return fullName;
        }

        /// <summary>
        /// Asks NotificationManager for local notifications with the arguments 0 and 1, and uses
        /// the date only when exactly one comes back. Otherwise, or on error, it returns
        /// default(DateTime), which equals DateTime.MinValue.
        /// </summary>
        private DateTime _GetLastUnreadNotificationDateTime(AccountID accountID, NotificationType type)
        {
            try
            {
                List<Notification> notifications = Program.NotificationManager.GetNotificationsLocal(accountID, type, 0, 1);

                if (notifications.Count == 1)
                {
                    return notifications[0].DateTime;
                }
            }
            catch (Exception e)
            {
                Log.WriteError("Error: " + e);
            }

            return new DateTime();
        }

        /// <summary>
        /// Counts entries from the front of the list while each is strictly newer than date_time,
        /// and stops at the first that is not. With dates 10:05, 10:03, 09:50 and date_time 10:00
        /// the result is 2. The count matches every newer entry only if the list is ordered newest
        /// first.
        /// </summary>
        private int _GetNotificationCountSinceDateTime(AccountID accountID, NotificationType type, DateTime date_time)
        {
            int nunreadnotifications = 0;
            try
            {

                List<Notification> notifications;

                // Service messages and service ads come from the system list, which is not
                // filtered by account. Every other type is read per account.
                if (type == NotificationType.ServiceMessage || type == NotificationType.ServiceAd)
                {
                    notifications = Program.NotificationManager.GetSystemNotificationsLocal(type);
                }
                else
                {
                    notifications = Program.NotificationManager.GetNotificationsLocal(accountID, type);
                }

                if (notifications.Count > 0)
                {
                    while (nunreadnotifications < notifications.Count && notifications[nunreadnotifications].DateTime > date_time)
                    {
                        ++nunreadnotifications;
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteError("Error: " + e);

                // Any failure counts as zero unread. That lets _CheckToStopBlink end the blink for
                // that pair.
                nunreadnotifications = 0;
            }

            return nunreadnotifications;
        }

        /// <summary>
        /// Blinking is allowed when the browser interface is available. Without it, only the three
        /// named service message types can blink, and everything else is logged and ignored.
        /// </summary>
        private void _StartBlink(AccountID accountId, NotificationType notificationType)
        {
            if (IsWebBrowserAvailable() || notificationType == NotificationType.DeveloperServiceMessage || notificationType == NotificationType.BillingServiceMessage || notificationType == NotificationType.TorvoviaOnlineServiceMessage)
            {
                try
                {
                    KeyValuePair<AccountID, NotificationType> cacheKey = new KeyValuePair<AccountID, NotificationType>(accountId, notificationType);

                    lock (blinkCache)
                    {
                        // A pair already in the list is not added twice. Calling Start on a
                        // running timer just leaves it enabled, so the blink phase is not reset.
                        if (!blinkCache.Contains(cacheKey))
                        {
                            blinkCache.Add(cacheKey);
                            trayIconChangeTimer.Start();
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WriteError("Error: " + e);
                }
            }
            else
            {
                Log.WriteDebug("Ignore notification with accountId: " + accountId + " notificationType: " + notificationType);
            }
        }

        /// <summary>
        /// Uses the date of the notification just read or deleted as the reference. A notification
        /// no longer found locally gives DateTime.MinValue, and anything newer still counts as
        /// unread.
        /// </summary>
        private void _CheckToStopBlink(NotificationID notificationID)
        {
            try
            {
                DateTime currentReadNotifyDateTime;

                Notification notification = Program.NotificationManager.GetNotificationLocal(notificationID);
                if (null == notification)
                {
                    currentReadNotifyDateTime = DateTime.MinValue;
                }
                else
                {
                    currentReadNotifyDateTime = notification.DateTime;
                }

                // This relies on the enum's ordering: types whose value is above ServiceAd keep a
                // stored last-read date. That date only moves forward, and the later of the two
                // dates becomes the reference for the count.
                if (notificationID.NotificationType > NotificationType.ServiceAd)
                {
                    //Обновление сообщений разработчиков, сообщений биллинга соответсвенно
                    IJsonType optionValue = Program.AccountManager.GetOptionValue(notificationID.AccountID, notificationID.NotificationType.ToString());
                    DateTime serviceMessageReaded = optionValue is JsonString ? DateTime.Parse(((JsonString)optionValue).Value) : DateTime.MinValue;
                    if (currentReadNotifyDateTime > serviceMessageReaded)
                    {
                        Program.AccountManager.SetOptionValue(notificationID.AccountID, notificationID.NotificationType.ToString(), new JsonString(currentReadNotifyDateTime.ToString("o")));
                    }
                    else
                    {
                        currentReadNotifyDateTime = serviceMessageReaded;
                    }
                }

                // A pair leaves blinkCache only when nothing newer than the reference remains for
                // that account and type.
                if (_GetNotificationCountSinceDateTime(notificationID.AccountID, notificationID.NotificationType, currentReadNotifyDateTime) == 0)
                {
                    KeyValuePair<AccountID, NotificationType> cacheKey = new KeyValuePair<AccountID, NotificationType>(notificationID.AccountID, notificationID.NotificationType);
                    lock (blinkCache)
                    {
                        if (blinkCache.Contains(cacheKey))
                        {
                            blinkCache.Remove(cacheKey);

                            // Once the last pair is gone, the timer stops, Tag is reset so the
                            // next blink starts with the highlight, and the normal icon is
                            // restored.
                            if (blinkCache.Count == 0)
                            {
                                trayIconChangeTimer.Stop();
                                trayIconChangeTimer.Tag = null;
                                notifyIcon1.Icon = trayIcons["default"];
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteError("Error: " + e);
            }
        }

        /// <summary>
        /// Called when the window becomes visible or is activated without being covered. For every
        /// pending pair it stores the newest notification date as read, and then it clears all
        /// blinking at once.
        /// </summary>
        private void _StopBlink()
        {
            try
            {
                if (blinkCache.Count > 0)
                {
                    lock (blinkCache)
                    {
                        foreach (KeyValuePair<AccountID, NotificationType> value in blinkCache)
                        {
                            // Each pair's marker is overwritten with the newest local date, even
                            // if that date is older than the stored one. When no notification is
                            // found, DateTime.MinValue is written.
                            Program.AccountManager.SetOptionValue(value.Key, value.Value.ToString(), new JsonString(_GetLastUnreadNotificationDateTime(value.Key, value.Value).ToString("o")));
                        }

                        blinkCache.Clear();
                    }

                    trayIconChangeTimer.Stop();
                    trayIconChangeTimer.Tag = null;
                    notifyIcon1.Icon = trayIcons["default"];
                }
            }
            catch (Exception e)
            {
                Log.WriteError("Error: " + e);
            }
        }

        /// <summary>
        /// The marker only moves forward. With a stored 10:00, passing 09:55 changes nothing and
        /// passing 10:05 stores 10:05 in "o" format. An unparsable stored value throws inside the
        /// try and is logged.
        /// </summary>
        private void _SetNotificationsLastReaded(AccountID accountId, NotificationType notificationType, DateTime lastReaded)
        {
            try
            {
                IJsonType optionValue = Program.AccountManager.GetOptionValue(accountId, notificationType.ToString());
                DateTime currentLastReaded = optionValue is JsonString ? DateTime.Parse(((JsonString)optionValue).Value) : DateTime.MinValue;

                if (lastReaded > currentLastReaded)
                {
                    Program.AccountManager.SetOptionValue(accountId, notificationType.ToString(), new JsonString(lastReaded.ToString("o")));
                }
            }
            catch (Exception e)
            {
                Log.WriteError("Error: " + e);
            }
        }

        /// <summary>
        /// Mirrors the native window position record: two handles, then x, y, cx, cy and flags. The
        /// pointer-sized handles put x at offset IntPtr.Size*2 and y four bytes later.
        /// </summary>
        private struct WindowPos
        {
            public IntPtr hwnd;
            public IntPtr hwndInsertAfter;
            public int x;
            public int y;
            public int cx;
            public int cy;
            public uint flags;
        }

        private const int WM_WINDOWPOSCHANGING = 0x46;
        /// <summary>
        /// A window edge within DISTANCE px inside a working-area edge, or within margin px outside
        /// it, snaps flush to that edge.
        /// </summary>
        private const int DISTANCE = 15;//фиксация при движении
        private const int margin = 30; //зона торможения
        /// <summary>
        /// Adjusts the proposed position in place before the move is applied. The struct is read
        /// once, so every condition is tested on the original proposal.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            //при перемещении окна ловим сообщение о его перемещении и корректируем позицию
            if (m.Msg == WM_WINDOWPOSCHANGING)
            {
                // The working area comes from the monitor under the cursor rather than the one
                // under the window.
                Rectangle workingArea = Screen.GetWorkingArea(Cursor.Position);
                WindowPos windowPos = (WindowPos)Marshal.PtrToStructure(m.LParam, typeof(WindowPos));

                // With the area's left edge at 0, a proposed x of 10 or -25 snaps to 0, while 20
                // or -40 is left alone.
                if (windowPos.x <= workingArea.Left + DISTANCE && windowPos.x >= workingArea.Left - margin)
                    Marshal.WriteInt32(m.LParam, IntPtr.Size * 2, workingArea.Left);
                // With the area spanning 0 to 1920 and cx 400, a proposed x of 1510 puts the right
                // edge at 1910, which lies between 1905 and 1950, so x becomes 1520. If both the
                // left and right tests pass, this later write wins.
                if (windowPos.x + windowPos.cx >= workingArea.X + workingArea.Width - DISTANCE && windowPos.x + windowPos.cx <= workingArea.X + workingArea.Width + margin)
                    Marshal.WriteInt32(m.LParam, IntPtr.Size * 2, workingArea.Right - windowPos.cx);
                if (windowPos.y <= workingArea.Top + DISTANCE && windowPos.y >= workingArea.Top - margin)
                    Marshal.WriteInt32(m.LParam, IntPtr.Size * 2 + 4, workingArea.Top);
                // Vertical snapping works the same way on the y field. A bottom-edge match
                // overrides a top-edge match.
                if (windowPos.y + windowPos.cy >= workingArea.Y + workingArea.Height - DISTANCE && windowPos.y + windowPos.cy <= workingArea.Y + workingArea.Height + margin)
                    Marshal.WriteInt32(m.LParam, IntPtr.Size * 2 + 4, workingArea.Bottom - windowPos.cy);
            }
            // The base handler always runs, so snapping only changes the numbers in the message
            // and never blocks the move.
            base.WndProc(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            if(disposing && (components != null) )
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the tray icon with its five-entry menu, the settings button in the header, the
        /// blink timer and the work-status drop-down, and wires their events to the handlers below.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStripTray = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.настройкиToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.перезапуститьToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.удаленныйПомощникToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.закрытьПрограммуToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.settingsButton = new Launcher.Forms.SettingsButton();
            this.trayIconChangeTimer = new System.Windows.Forms.Timer(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolTipSettings = new System.Windows.Forms.ToolTip(this.components);
            this.headerPanel.SuspendLayout();
            this.contextMenuStripTray.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            this.headerPanel.Controls.Add(this.settingsButton);
            this.headerPanel.Size = new System.Drawing.Size(394, 40);
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStripTray;
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseClick);
            this.contextMenuStripTray.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.настройкиToolStripMenuItem,
            this.перезапуститьToolStripMenuItem,
            this.удаленныйПомощникToolStripMenuItem,
            this.toolStripSeparator1,
            this.закрытьПрограммуToolStripMenuItem});
            this.contextMenuStripTray.Name = "contextMenuStripTray";
            this.contextMenuStripTray.Size = new System.Drawing.Size(295, 98);
            this.настройкиToolStripMenuItem.Name = "настройкиToolStripMenuItem";
            this.настройкиToolStripMenuItem.Size = new System.Drawing.Size(294, 22);
            this.настройкиToolStripMenuItem.Text = "Настройки";
            this.настройкиToolStripMenuItem.Click += new System.EventHandler(this.настройкиToolStripMenuItem_Click);
            this.перезапуститьToolStripMenuItem.Name = "перезапуститьToolStripMenuItem";
            this.перезапуститьToolStripMenuItem.Size = new System.Drawing.Size(294, 22);
            this.перезапуститьToolStripMenuItem.Text = "Перезапустить";
            this.перезапуститьToolStripMenuItem.Click += new System.EventHandler(this.перезапуститьToolStripMenuItem_Click);
            this.удаленныйПомощникToolStripMenuItem.Image = global::Launcher.Properties.Resources.remoteHelper;
            this.удаленныйПомощникToolStripMenuItem.Name = "удаленныйПомощникToolStripMenuItem";
            this.удаленныйПомощникToolStripMenuItem.Size = new System.Drawing.Size(294, 22);
            this.удаленныйПомощникToolStripMenuItem.Text = "Удаленный помощник";
            this.удаленныйПомощникToolStripMenuItem.Click += new System.EventHandler(this.удаленныйПомощникToolStripMenuItem_Click);
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(291, 6);
            this.закрытьПрограммуToolStripMenuItem.Name = "закрытьПрограммуToolStripMenuItem";
            this.закрытьПрограммуToolStripMenuItem.Size = new System.Drawing.Size(294, 22);
            this.закрытьПрограммуToolStripMenuItem.Text = "Закрыть " + System.Windows.Forms.Application.ProductName;
            this.закрытьПрограммуToolStripMenuItem.Click += new System.EventHandler(this.закрытьПрограммуToolStripMenuItem_Click);
            this.settingsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.settingsButton.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(7)))), ((int)(((byte)(54)))), ((int)(((byte)(82)))));
            this.settingsButton.FlatAppearance.BorderSize = 0;
            this.settingsButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.settingsButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.settingsButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.settingsButton.ImageIndex = 0;
            this.settingsButton.Location = new System.Drawing.Point(335, 8);
            this.settingsButton.Name = "settingsButton";
            this.settingsButton.Size = new System.Drawing.Size(24, 24);
            this.settingsButton.TabIndex = 0;
            this.settingsButton.TabStop = false;
            this.toolTipSettings.SetToolTip(this.settingsButton, "Настройки");
            this.settingsButton.UseVisualStyleBackColor = true;
            this.settingsButton.MouseClick += new System.Windows.Forms.MouseEventHandler(this.settingsButton_MouseClick);
            this.trayIconChangeTimer.Interval = 800;
            this.trayIconChangeTimer.Tick += new System.EventHandler(this.trayIconChangeTimer_Tick);
            this.contextMenuStrip1.BackColor = System.Drawing.Color.White;
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(153, 26);
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(394, 284);
            this.MinimumSize = new System.Drawing.Size(410, 250);
            this.Name = "FormMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Activated += new System.EventHandler(this.FormMain_Activated);
            this.Deactivate += new System.EventHandler(this.FormMain_Deactivate);
            this.LocationChanged += new System.EventHandler(this.FormMain_LocationChanged);
            this.VisibleChanged += new System.EventHandler(this.FormMain_VisibleChanged);
            this.Resize += new System.EventHandler(this.FormMain_Resize);
            this.headerPanel.ResumeLayout(false);
            this.headerPanel.PerformLayout();
            this.contextMenuStripTray.ResumeLayout(false);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        public System.Windows.Forms.ContextMenuStrip contextMenuStripTray;
        private System.Windows.Forms.ToolStripMenuItem настройкиToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem перезапуститьToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem закрытьПрограммуToolStripMenuItem;
        private SettingsButton settingsButton;
        /// <summary>
        /// Ticks every 800 ms while blinkCache is non-empty, so one full highlight-and-back cycle
        /// takes 1600 ms.
        /// </summary>
        private System.Windows.Forms.Timer trayIconChangeTimer;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolTip toolTipSettings;
        private System.Windows.Forms.ToolStripMenuItem удаленныйПомощникToolStripMenuItem;
        #region GetForegroundWindow()
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool IsWindow(IntPtr HWnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetWindow(IntPtr HWnd, GetWindowCmd cmd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool IsWindowVisible(IntPtr HWnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hwnd, out RECT lpRect);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool IntersectRect(out RECT lprcDst, ref RECT lprcSrc1, ref RECT lprcSrc2);

        /// <summary>
        /// Walks upward through the windows above this one in z-order and returns true at the first
        /// visible one whose rectangle overlaps this window's. A window that is hidden, or only
        /// overlapped by windows below it, gives false.
        /// </summary>
        public bool isIntersected()
        {
            bool result = false;
            
            IntPtr hwnd = Handle;
            RECT r1;
            GetWindowRect(hwnd, out r1);

            // The walk ends when GetWindow returns a handle that IsWindow rejects, such as zero
            // once the top of the z-order is passed.
            while (IsWindow(hwnd))
            {
                hwnd = GetWindow(hwnd, GetWindowCmd.GW_HWNDPREV);

                // Проверяем видимость окна
                if (!IsWindowVisible(hwnd))
                {
                    // Invisible windows are skipped, so hidden tool windows above this one do not
                    // count as covering it.
                    continue;
                }

                // Вот коорды
                RECT r2, rint;
                GetWindowRect(hwnd, out r2);

                // Пересекаются ли они с нашим окном?
                if (IntersectRect(out rint, ref r1, ref r2))
                {
                    result = true;
                    break;
                }
            }

            return result;
        }
        #endregion

        /// <summary>
        /// The timeout defaults to 10,000 ms and is handed straight to NotifyIcon.
        /// </summary>
        public void ShowBalloonTip(string tipTitle, string tipText, ToolTipIcon tipIcon, int msec_timeout = 10*1000)
        {
            notifyIcon1.ShowBalloonTip(msec_timeout, tipTitle, tipText, tipIcon);
        }

        /// <summary>
        /// Only the left button is handled. The right button opens contextMenuStripTray through the
        /// NotifyIcon's own menu binding.
        /// </summary>
        private void notifyIcon1_MouseClick(object sender, MouseEventArgs e)
        {
            switch (e.Button)
            {
                case MouseButtons.Left://показываем окно по левому нажатию
                {
                    if (!IsWebBrowserAvailable())
                    {
                        // When the browser is unavailable, the balloon's reason depends on
                        // GuiVisible: the interface was turned off in the settings file, or the
                        // installed browser version is below the minimum major version.
                        if (!Program.AdminLimits.GuiVisible)
                        {
                            ShowBalloonTip(Application.ProductName + ". Системное сообщение", "Интерфейс отключен вручную через файл настроек Приложения", ToolTipIcon.Warning);
                        }
                        else
                        {
                            ShowBalloonTip(Application.ProductName + ". Системное сообщение", "У вас обнаружена устаревшая версия браузера Internet Explorer, вам необходимо обновить Internet Explorer до любой из версий, начиная с " + Program.IEXPLORER_MIN_MAJOR_VERSION + ".0", ToolTipIcon.Warning);
                        }
                    }
                    else if (!Visible || isIntersected())
                    {
                        // A hidden or covered window is brought forward, and one already in plain
                        // view is hidden, so the left click toggles the window.
                        Show();
                        Activate();
                    }
                    else
                    {
                        Hide();
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Tag doubles as the phase flag. A null Tag shows the highlight icon and stores a non-null
        /// marker, and the next tick restores the default and clears it.
        /// </summary>
        private void trayIconChangeTimer_Tick(object sender, EventArgs e)
        {
            if (trayIconChangeTimer.Tag == null)
            {
                notifyIcon1.Icon = trayIcons["default_highlight"];
                trayIconChangeTimer.Tag = notifyIcon1;
            }
            else
            {
                notifyIcon1.Icon = trayIcons["default"];
                trayIconChangeTimer.Tag = null;
            }
        }

        private void pictureBox_MouseEnter(object sender, EventArgs e)
        {
            headerPanel.pictureBox.Cursor = Cursors.Hand;
        }

        private void pictureBox_MouseLeave(object sender, EventArgs e)
        {
            headerPanel.pictureBox.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Opens the status menu anchored at the picture's bottom-left corner.
        /// FormMain_LocationChanged reopens it at the same spot when the window moves.
        /// </summary>
        private void pictureBox_Click(object sender, EventArgs e)
        {
            contextMenuStrip1.Show(headerPanel.pictureBox, new Point(0, headerPanel.pictureBox.Height), ToolStripDropDownDirection.BelowRight);
        }

        /// <summary>
        /// With exactly one account, the account is opened through the BrowserManager extension,
        /// which is released in finally. With zero or several accounts, a web page is opened
        /// instead.
        /// </summary>
        private void headerPanel_CaptionTextClick(object sender, EventArgs e)
        {
            try
            {
                accounts.Clear();
                accounts.AddRange(Program.AccountManager.GetAccounts());
                if (accounts.Count == 1)
                {
                    TORVOVIAObject pluginBrwMan = null;
                    try
                    {
                        pluginBrwMan = Program.Dispatcher.GetExtension("BrowserManager", "1.0.0.0", new JsonObject());
                        Program.Dispatcher.CallExtensionMethod(pluginBrwMan, "OpenAccount",
                                new object[] { AccountID.Parse(((JsonString)accounts[0]["AccountID"]).Value) }); ;
                    }
                    catch (Exception ee)
                    {
                        Log.WriteDebug("Exception " + ee);
                    }
                    finally
                    {
                        if (pluginBrwMan != null)
                            Program.Dispatcher.ReleaseExtension(pluginBrwMan);
                    }
                }
                else
                {
                    // Windows versions with a major version below 6 get their own address, and
                    // newer versions get the other one.
                    if (Environment.OSVersion.Version.Major < 6)
                    {
                        System.Diagnostics.Process.Start("https://xp-online.portal.example");
                    }
                    else
                    {
                        System.Diagnostics.Process.Start("https://online.portal.example");
                    }
                }
            }
            catch (Exception ee)
            {
                Log.WriteError(ee.ToString());
            }
        }
        
        /// <summary>
        /// The scripting object set in the constructor is the GuiGateway, so the tray menu and
        /// settingsButton_MouseClick reach the same settings window.
        /// </summary>
        private void настройкиToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiGateway gui_gateway = (GuiGateway)webBrowser.ObjectForScripting;
            gui_gateway.showSettingsWindow();
        }

        /// <summary>
        /// Restart and exit are delegated entirely to LauncherService and Program.
        /// </summary>
        private void перезапуститьToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LauncherService.Restart();
        }

        private void закрытьПрограммуToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Program.Exit();
        }

        private void settingsButton_MouseClick(object sender, MouseEventArgs e)
        {
            GuiGateway gui_gateway = (GuiGateway)webBrowser.ObjectForScripting;
            gui_gateway.showSettingsWindow();
        }

        /// <summary>
        /// Closing only hides the window, and the tray icon stays.
        /// </summary>
        private void headerPanel_CloseButtonClick(object sender, EventArgs e)
        {
            Hide();
        }

        /// <summary>
        /// Making the window visible counts as seeing every pending notification, even if it opens
        /// behind other windows.
        /// </summary>
        private void FormMain_VisibleChanged(object sender, EventArgs e)
        {
            if (Visible)
            {
                _StopBlink();
            }
        }

        /// <summary>
        /// Closing and reopening keeps the open status menu attached below the picture while the
        /// window moves.
        /// </summary>
        private void FormMain_LocationChanged(object sender, EventArgs e)
        {
            if (contextMenuStrip1.Visible)
            {
                contextMenuStrip1.Close(ToolStripDropDownCloseReason.CloseCalled);
                contextMenuStrip1.Show(headerPanel.pictureBox, new Point(0, headerPanel.pictureBox.Height), ToolStripDropDownDirection.BelowRight);
            }
        }

        /// <summary>
        /// Geometry is saved every time the window loses activation, and the constructor reads it
        /// back and clamps it on the next start.
        /// </summary>
        private void FormMain_Deactivate(object sender, EventArgs e)
        {
            Settings settings = Settings.Instance;
            settings.MAIN_WINDOW_Y_POSITION = Top;
            settings.MAIN_WINDOW_X_POSITION = Left;
            settings.MAIN_WINDOW_HEIGHT = Height;
            settings.MAIN_WINDOW_WIDTH = Width;
            settings.Save();
        }

        /// <summary>
        /// A new window width can change the cap on the caption label, so the single-account name
        /// is measured again.
        /// </summary>
        private void FormMain_Resize(object sender, EventArgs e)
        {
            if (accounts.Count == 1)
            {
                headerPanel.SetCaptionLabelAutoSize(false);
                headerPanel.CaptionText = _convertFullNameForCaption(accounts[0]);
            }
        }

        /// <summary>
        /// Activation clears blinking only when no other visible window overlaps this one.
        /// </summary>
        private void FormMain_Activated(object sender, EventArgs e)
        {
            if (Visible && !isIntersected())
                _StopBlink();
        }

        /// <summary>
        /// Starts the remote helper client through its extension and logs the returned string. When
        /// the call fails, the logged result is the empty string.
        /// </summary>
        private void удаленныйПомощникToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                Log.WriteDebug("Начало запуска удаленного помощника");
                TORVOVIAObject pluginRemHelp = null;
                string result = string.Empty;
                try
                {
                    pluginRemHelp = Program.Dispatcher.GetExtension("RemoteHelperLauncher", "1.0.0.1", new JsonObject());
                    result = Program.Dispatcher.CallExtensionMethod<string>(pluginRemHelp, "LaunchClient");
                }
                catch (Exception ee)
                {
                    Log.WriteDebug("Exception " + ee);
                }
                finally
                {
                    if (pluginRemHelp != null)
                        Program.Dispatcher.ReleaseExtension(pluginRemHelp);
                }

                Log.WriteDebug(string.Format("Результат старта удалённого помощника: {0}", result));
            }
            catch (Exception ex)
            {
                Log.WriteError("Исключение при вызове удаленного помощника: " + ex);
            }
        }


    }
}
