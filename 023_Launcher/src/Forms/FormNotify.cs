using System;
using System.Windows.Forms;
using Launcher.Forms;
using Lib;
using Lib.Notifications;

namespace Launcher
{
    /// <summary>
    /// Pop-up in the bottom right corner of the primary screen that shows new notifications while
    /// the main window is hidden or covered. Its page tells the gateway when to show or hide it
    /// and how high it is (setNoticeWindowHeight keeps it on the bottom edge).
    /// </summary>
    public class FormNotify : TemplateForm
    {
        public FormNotify(GuiGateway gui_gateway)
            : base(gui_gateway)
        {
            InitializeComponent();
            // The handle is made now, so the gateway's Invoke calls work before the first Show.
            CreateHandle();

            headerPanel.CaptionText = Application.ProductName;
            headerPanel.SetCaptionLabelAutoSize(true);
            headerPanel.CloseButtonClicked += headerPanel_CloseButtonClick;

            var workingArea = Screen.PrimaryScreen.WorkingArea;
            Left = workingArea.Right - Width;
            Top = workingArea.Bottom - Height;

            webBrowser.ObjectForScripting = gui_gateway;

            if (IsWebBrowserAvailable())
            {
                string strPath = System.IO.Path.Combine(LauncherService.ResourcesPath(), "TORVOVIAPlugin\\NotifyForm\\NotifyForm.html");
                if (System.IO.File.Exists(strPath))
                {
                    webBrowser.Navigate(strPath);
                }
                else
                {
                    Log.WriteError("Не удалось загрузить html-страницу для FormNotify по пути " + strPath);
                    webBrowser.DocumentText = "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\">" +
                                              "<html><body>Can't load gui</body></html>";
                }
            }
        }

        public void EmitNotificationAdded(Notification n)
        {
            try
            {
                Invoke(new EventHandler(delegate
                {
                    if (DocumentLoaded)
                    {
                        Log.WriteDebug("NotifyForm.notificationAdded " + n.ID.ToString());
                        webBrowser.Document.InvokeScript("notificationAdded", new object[] { n.ID.ToString() });
                    }
                }));
            }
            catch (Exception e)
            {
                Log.WriteError(e.ToString());
            }
        }

        public void EmitNotificationReaded(NotificationID nid)
        {
            try
            {
                Invoke(new EventHandler(delegate
                {
                    if (DocumentLoaded)
                    {
                        Log.WriteDebug("NotifyForm.notificationReaded " + nid);

                        int guiNotificationType = (int)GuiGateway.NotificationTypeToGuiNotificationType(nid.NotificationType);
                        webBrowser.Document.InvokeScript("notificationReaded", new object[] { nid.ToString(), nid.AccountID.ToString(), guiNotificationType });
                    }
                }));
            }
            catch (Exception e)
            {
                Log.WriteError(e.ToString());
            }
        }

        private void headerPanel_CloseButtonClick(object sender, EventArgs e)
        {
            Hide();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Name = "FormNotify";
            this.StartPosition = FormStartPosition.Manual;
            this.TopMost = true;
            this.ResumeLayout(false);
        }
    }
}
