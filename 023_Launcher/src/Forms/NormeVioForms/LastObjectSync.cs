/*
 * Shows a top-most popup whose content is an HTML page in the inherited webBrowser, driven through
 * the gateway and the ILastObjectSync calls. Show and Close only record the wanted state in
 * needShow and restart a 350 ms timer. TimerTick then shows or hides the form, so a quick Show
 * followed by Close ends hidden and the form never appears. The three Show*View methods pass data
 * to page scripts on the UI thread, but only while the form is visible, the document is loaded and
 * no show or hide is pending. RefreshPositionOfForm places the popup next to the cursor, and
 * WndProc keeps it inside the working area.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using NormeVio.Common;
using NormeVio.Common.Views;

namespace Launcher.Forms.NormeVioForms
{
	/// <summary>
	/// Derives from TORVOVIADiskForm, which supplies the headerPanel, webBrowser, DocumentLoaded
	/// and IsWebBrowserAvailable members used below.
	/// </summary>
	public class LastObjectSync : TORVOVIADiskForm, ILastObjectSync
	{
		private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Timer timer;

		private GuiGateway _gui_gateway;

        private int eventType;
        /// <summary>
        /// The wanted visibility, which TimerTick reads only when the timer fires.
        /// </summary>
        private bool needShow;
        /// <summary>
        /// Copied from the waitShow argument of ShowProgressView. When it is true, the next
        /// ShowForm replays the progress view, and that replay passes false, which clears the flag.
        /// </summary>
        private bool needShowProgress;
        
        /// <summary>
        /// Delay in milliseconds for every show or hide request. UpdateTimerParams writes it over
        /// the 1500 set in InitializeComponent each time it enables the timer.
        /// </summary>
        private const int INTERVAL_TIMER = 350;
        /// <summary>
        /// Last element Y passed to RefreshPositionOfForm, so the progress view is drawn again only
        /// when the element moves.
        /// </summary>
        private int prevPositionY;
        /// <summary>
        /// Extra pixels added in WndProc when a window that went above the screen top is pushed
        /// down past its own height.
        /// </summary>
        private const int DISTANCE = 35;
        /// <summary>
        /// Windows sends this message before the window position changes, and its LParam points to
        /// a WindowPos that the handler may edit in place.
        /// </summary>
        private const int WM_WINDOWPOSCHANGING = 70;
        
        protected override void Dispose( bool disposing )
		{
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
		}
		
		#region Windows Form Designer generated code
		
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // headerPanel
            // 
            this.headerPanel.Size = new System.Drawing.Size(406, 47);
            // 
            // timer
            // 
            this.timer.Interval = 1500;
            this.timer.Tick += new System.EventHandler(this.TimerTick);
            // 
            // LastObjectSync
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(406, 253);
            this.MaximumSize = new System.Drawing.Size(422,269);
            this.MinimumSize = new System.Drawing.Size(422,269);
            this.Name = "LastObjectSync";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "LastObjectSync";
            this.TopMost = true;
            this.ResumeLayout(false);

		}

		#endregion

        #region Custom Code

        /// <summary>
        /// Subtracting OffsetX from the cursor X puts the form's right edge at the cursor.
        /// </summary>
        private int OffsetX { get { return Width; } }
        /// <summary>
        /// With the fixed height of 269, OffsetY is 226, so the form's bottom lands 43 px below the
        /// element's Y in the main form.
        /// </summary>
        private int OffsetY { get { return Height - 43; } }

        private string userId = "";

        public LastObjectSync(GuiGateway gui_gateway) : base(gui_gateway)
		{
			InitializeComponent();
            headerPanel.Hide();
            
            LogWriter.Instance.Write("LastObjectSync - IE version " + webBrowser.Version.ToString(), LogType.INFO);
            // Page scripts reach the gateway through window.external.
            webBrowser.ObjectForScripting = gui_gateway;
            String path = Path.Combine(LauncherService.ResourcesPath(), "NormeVio\\LastObjectSync\\LastObjectSync.html");
            
            // The gateway is stored and linked back to this form only when a browser is available;
            // otherwise _gui_gateway stays null.
            if (IsWebBrowserAvailable())
            {
                if (File.Exists(path))
                {
                    webBrowser.Navigate(path);
                }
                else
                {
                    LogWriter.Instance.Write("Не удалось загрузить html-страницу для LastObjectSync по пути " + path, LogType.ERROR);
                    // Fallback page shown when the html file is missing, so the browser never
                    // stays blank.
                    webBrowser.DocumentText = "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\"><html><body>Can't load gui</body></html>";
                }

                _gui_gateway = gui_gateway;
                _gui_gateway.setLastObjectSyncParentMainForm(this);
            }
		}

        /// <summary>
        /// Adjusts the proposed position before Windows applies it, against the working area of the
        /// screen under the cursor. All three checks use the original values read into pos.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_WINDOWPOSCHANGING)
            {
                var workArea = Screen.GetWorkingArea(Cursor.Position);
                var pos = (WindowPos)Marshal.PtrToStructure(m.LParam, typeof(WindowPos));
                // Вернулся за экран, заново выводим экран ниже
                if (pos.y < 0)
                {
                    // WindowPos puts x after two pointer-sized handles and y four bytes later, so
                    // on 64-bit x sits at offset 16 and y at 20. A proposal of y = -100 with cy =
                    // 269 is rewritten to -100 + 269 + 35 = 204.
                    Marshal.WriteInt32(m.LParam, IntPtr.Size * 2 + 4, pos.y + pos.cy + DISTANCE);
                }
                
                if (pos.x < 0)
                {
                    Marshal.WriteInt32(m.LParam, IntPtr.Size * 2, 0);
                }

                // Окно ушло за правый экран, возвращаем обратно
                if (pos.x + pos.cx > workArea.Right)
                {
                    // Aligns the right edge with the working area: Right 1920 and cx 422 give x =
                    // 1498. This write comes after the left check, so a form wider than the area
                    // ends at Right - cx.
                    Marshal.WriteInt32(m.LParam, IntPtr.Size * 2, workArea.Right - pos.cx);
                }

                
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Managed copy of the Win32 WINDOWPOS layout. The field order must stay as it is, because
        /// WndProc writes x and y by byte offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WindowPos
        {
            public IntPtr hwnd;
            public IntPtr hwndInsertAfter;
            public int x;
            public int y;
            public int cx;
            public int cy;
            public uint flags;
        } 

        public void SetEventType(int type)
        {
            eventType = type;
        }

        /// <summary>
        /// Runs the pending show or hide at once instead of waiting for the timer.
        /// </summary>
        private void LastObjectSync_Deactivate(object sender, EventArgs e)
        {
            TimerTick(sender, e);
        }

        /// <summary>
        /// Does not close the form. It asks for a hide, and only when the form is visible, by
        /// clearing needShow and restarting the timer.
        /// </summary>
        public void Close()
        {
            needShow = false;
            if (Visible)
            {
                UpdateTimerParams(true);
            }
        }
        #endregion

        /// <summary>
        /// Hides at once and cancels any pending timer transition.
        /// </summary>
        public void FastClose()
        {
            UpdateTimerParams(false);
            HideForm();
        }

        /// <summary>
        /// Always stops the timer first, so each request restarts the full 350 ms delay rather than
        /// adding to a running one.
        /// </summary>
        private void UpdateTimerParams(bool enable)
        {
            timer.Stop();

            if (enable)
            {
                timer.Interval = INTERVAL_TIMER;
                timer.Start();
            }
        }

        /// <summary>
        /// Asks for a show after the delay. A Close within 350 ms overrides it, because TimerTick
        /// reads needShow only when it fires.
        /// </summary>
        public void Show()
        {
            UpdateTimerParams(true);
            needShow = true;
        }

        public void ShowForm()
        {
            if (!Visible)
            {
                var oldLocation = Location;
                // base.Show is needed because this class hides Show with the delayed version. The
                // saved Location is put back so the position set by RefreshPositionOfForm is kept.
                base.Show();
                Location = oldLocation;

                // По умолчанию сбрасывается скролл.
                if (DocumentLoaded)
                {
                    webBrowser.Document.InvokeScript("scrollUpdate");
                }

                if (FormShow != null)
                {
                    FormShow();
                }
            }

            // Runs even when the form was already visible, so a deferred progress view is still
            // replayed.
            if (needShowProgress)
            {
                ShowProgressView(userId, false);
            }
        }

        public void HideForm()
        {
            MethodInvoker action = delegate
            {
                Hide();
            };
            if (IsHandleCreated)
            {
                // Invoke moves the hide to the UI thread. With no handle, nothing is hidden and
                // FormHide is not raised.
                Invoke(action);

                if (FormHide != null)
                {
                    FormHide();
                }
            }
        }

        public event ActionDelegate FormHide;
        public event ActionDelegate FormShow;

        void TimerTick(object sender, EventArgs e)
        {
            // Works as a single shot: stopping the timer here also lets the Show*View methods pass
            // their !timer.Enabled check again.
            UpdateTimerParams(false);

            if (needShow)
            {
                ShowForm();
            }
            else
            {
                HideForm();
            }
        }

        public void ShowViewWithLastSynchronizedObjects(string userID, string lastSyncedObjectsAsJson, int percentOfSyncCompletion, string countOfObjectsAsString)
        {
            // Data that arrives while the form is hidden is dropped, not queued.
            if (!Visible)
            {
                return;
            }

            // A null or empty JSON string sends nothing to the page.
            if (!String.IsNullOrEmpty(lastSyncedObjectsAsJson) && IsHandleCreated)
            {
                Invoke(new EventHandler((e, m) =>
                {
                    // Checked again on the UI thread, because a show or hide may have been
                    // requested between the call and the Invoke.
                    if (DocumentLoaded && !timer.Enabled)
                    {
                        webBrowser.Document.InvokeScript("showViewWithLastSynchronizedObjects", new Object[] { userID, lastSyncedObjectsAsJson, percentOfSyncCompletion, countOfObjectsAsString });
                    }
                }));
            }
        }

        public void ShowEmptyView(string userID, string header, string description)
        {
            if (!Visible)
            {
                return;
            }

            if (IsHandleCreated)
            {
                Invoke(new EventHandler((e, m) =>
                {
                    if (DocumentLoaded && !timer.Enabled)
                    {
                        webBrowser.Document.InvokeScript("showEmptyView", new Object[] { userID, header, description });
                    }
                }));
            }
        }

        public void ShowProgressView(string userID, bool waitShow = false)
        {
            // Stored before the visibility check, so a call made while hidden still sets the user
            // and the deferred flag that ShowForm uses.
            userId = userID;
            needShowProgress = waitShow;

            if (!Visible)
            {
                return;
            }

            if (IsHandleCreated)
            {
                Invoke(new EventHandler((e, m) =>
                {
                    if (DocumentLoaded && !timer.Enabled)
                    {
                        webBrowser.Document.InvokeScript("showProgressView", new Object[] { userID });
                    }
                }));
            }
        }

        public void RefreshPositionOfForm(int positionElementY)
        {
            // A value of -1 means there is no element position, and the form stays where it is.
            if (positionElementY != -1)
            {
                var parentFormPosition = _gui_gateway.getMainFormLocation();
                // Example: cursor X 1000, width 422, main form Y 100 and element Y 300 give
                // Location (578, 174).
                Location = new Point(Cursor.Position.X - OffsetX, parentFormPosition.Y + positionElementY - OffsetY);

                // Draws the progress view again only when the element moved and the form is shown,
                // using the userId saved by ShowProgressView.
                if (prevPositionY != positionElementY && Visible)
                {
                    webBrowser.Document.InvokeScript("showProgressView", new Object[] { userId });
                }

                prevPositionY = positionElementY;
            }
        }
	}
}
