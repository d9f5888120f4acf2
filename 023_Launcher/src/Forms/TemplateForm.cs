/*
 * Base form for the launcher's browser-hosted windows: a draggable header panel above a
 * WebBrowserWrapper. Each instance registers with the gateway under a fresh GUID, and that GUID is
 * later written as the page body's Id. After the document loads, the form zooms the page to match
 * the screen DPI. The Invoke, BeginInvoke and Close replacements quietly do nothing when no window
 * handle exists.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Lib;

namespace Launcher.Forms
{
    public class TemplateForm : Form
    {
        public enum DeviceCap : int
        {
            LOGPIXELSX = 88,
            LOGPIXELSY = 90
        }


        [DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        // это родительская форма TORVOVIADiskForm
        // в ней стоит проверять только доступность контрола WebBrowser в этом классе
        // доступность продукта будет проверяться в форме WizardHost
        private const int WM_NCCALCSIZE = 0x0083;
        private const int WM_NCHITTEST = 0x0084;
        private const int HTCAPTION = 0x0002;
        /// <summary>
        /// Key for gateway registration. The same value is assigned to the loaded document's body
        /// Id.
        /// </summary>
        private string _Id;
        private GuiGateway _GuiGateway;
        private float scale;

        /// <summary>
        /// Set to true on the first DocumentCompleted and never reset. Subclasses check it before
        /// calling page scripts.
        /// </summary>
        public bool DocumentLoaded { get; private set; }
        
        public int BrowserHeight
        {
            get
            {
                return webBrowser.Height;
            }
        }

        public TemplateForm()
        {
            _Id = Guid.NewGuid().ToString();
            InitializeComponent();
            webBrowser.ScriptErrorsSuppressed = true;
            webBrowser.CloseHandler += (obj, e) => { headerPanel.Close(); };
            Activated += (obj, e) => { webBrowser.Focus(); };

            scale = getScalingFactor();
        }

        /// <summary>
        /// Registration happens only when a gateway is given. UnregisterForm runs only from the
        /// finalizer, so the gateway keeps the entry until this object is collected.
        /// </summary>
        public TemplateForm(GuiGateway guiGateway) : this()
        {
            _GuiGateway = guiGateway;
            if (_GuiGateway != null)
            {
                _GuiGateway.RegisterForm(_Id, this);
            }
        }

        ~TemplateForm()
        {
            if (_GuiGateway != null)
            {
                _GuiGateway.UnregisterForm(_Id);
            }
        }

        /// <summary>
        /// Returns false when admin limits hide the GUI or the browser's major version is below
        /// Program.IEXPLORER_MIN_MAJOR_VERSION.
        /// </summary>
        public bool IsWebBrowserAvailable()
        {
            if (!Program.AdminLimits.GuiVisible) return false;

            if (webBrowser.Version.Major < Program.IEXPLORER_MIN_MAJOR_VERSION)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Posts the processAnswer script call without waiting for it. The catch covers only errors
        /// raised while posting, not errors inside the script call.
        /// </summary>
        public void ProcessAnswer(string socketId, string answer)
        {
            try
            {
                if (IsHandleCreated)
                {
                    BeginInvoke(new EventHandler((e, m) =>
                    {
                        webBrowser.Document.InvokeScript("processAnswer", new object[] { socketId, answer });
                    }));
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
        }

        void webBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            DocumentLoaded = true;
            Log.WriteInfo("Document loaded");
            webBrowser.Document.Body.Id = _Id;

            // Zoom is a percentage. At 120 logical DPI, the scale is 1.25, giving a zoom of 125.
            // At 96 DPI, the value is 100 and no zoom is applied.
            int scalePercent = (int)(scale * 100);
            if (scalePercent != 100)
            {
                webBrowser.Zoom(scalePercent);
            }
        }

        /// <summary>
        /// Marshals the close onto the UI thread. Without a handle, the replaced Invoke skips it.
        /// </summary>
        public new void Close()
        {
            Invoke(new EventHandler((e, m) =>
            {
                base.Close();
            }));
        }

        /// <summary>
        /// Control.BeginInvoke would throw without a handle. This version returns null instead, so
        /// callers must accept a null result.
        /// </summary>
        public new IAsyncResult BeginInvoke(Delegate method)
        {
            if (IsHandleCreated)
            {
                return base.BeginInvoke(method);
            }
            else
            {
                return null;
            }
        }

        public new IAsyncResult BeginInvoke(Delegate method, params object[] args)
        {
            if (IsHandleCreated)
            {
                return base.BeginInvoke(method, args);
            }
            else
            {
                return null;
            }
        }

        public new object Invoke(Delegate method)
        {
            if (IsHandleCreated)
            {
                return base.Invoke(method);
            }
            else
            {
                return null;
            }
        }

        public new object Invoke(Delegate method, params object[] args)
        {
            if (IsHandleCreated)
            {
                return base.Invoke(method, args);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Uses only the horizontal logical DPI of the screen. If that reads 0, the factor stays 1.
        /// </summary>
        private float getScalingFactor()
        {
            float temp = 1;
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                IntPtr desktop = g.GetHdc();
                int logicalScreenHeight = GetDeviceCaps(desktop, (int)DeviceCap.LOGPIXELSY);
                int logicalScreenWidth = GetDeviceCaps(desktop, (int)DeviceCap.LOGPIXELSX);

                if (logicalScreenWidth != 0)
                {
                    temp = logicalScreenWidth / 96f;
                }

                g.ReleaseHdc();
            }

            return temp;
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_NCHITTEST)
            {
                IntPtr lparam = m.LParam;
                // LParam holds screen coordinates as two 16-bit halves. Casting to Int16 keeps
                // negative positions on monitors left of or above the primary one.
                int x = (Int16)(lparam.ToInt32() & 0xFFFF);
                int y = (Int16)(((Int32)(m.LParam) >> 16) & 0xFFFF);
                System.Drawing.Point clientPoint = this.PointToClient(new System.Drawing.Point(x, y));
                // Answering HTCAPTION over the header panel lets the user drag the window by the
                // header. Every other point uses default hit-testing.
                if (this.GetChildAtPoint(clientPoint) == this.headerPanel)
                {
                    m.Result = (IntPtr)HTCAPTION;
                    return;
                }
            }

            base.WndProc(ref m);
        }

        #region Windows.Forms
        private System.ComponentModel.IContainer components = null;
        protected HeaderPanel headerPanel;
        protected WebBrowserWrapper webBrowser;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// webBrowser is added before headerPanel so the Top-docked header takes its 40 pixels and
        /// the Fill-docked browser takes the remaining space.
        /// </summary>
        private void InitializeComponent()
        {
            this.headerPanel = new Launcher.Forms.HeaderPanel();
            this.webBrowser = new Launcher.Forms.WebBrowserWrapper();
            this.SuspendLayout();
            // 
            // headerPanel
            // 
            this.headerPanel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(7)))), ((int)(((byte)(54)))), ((int)(((byte)(82)))));
            this.headerPanel.CaptionText = "Caption";
            this.headerPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.headerPanel.Location = new System.Drawing.Point(0, 0);
            this.headerPanel.Margin = new System.Windows.Forms.Padding(0);
            this.headerPanel.Name = "headerPanel";
            this.headerPanel.Size = new System.Drawing.Size(364, 40);
            this.headerPanel.TabIndex = 0;
            // 
            // webBrowser
            // 
            this.webBrowser.AllowNavigation = false;
            this.webBrowser.AllowWebBrowserDrop = false;
            this.webBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webBrowser.IsWebBrowserContextMenuEnabled = false;
            this.webBrowser.Location = new System.Drawing.Point(0, 40);
            this.webBrowser.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser.Name = "webBrowser";
            this.webBrowser.ScrollBarsEnabled = false;
            this.webBrowser.Size = new System.Drawing.Size(364, 244);
            this.webBrowser.TabIndex = 1;
            this.webBrowser.WebBrowserShortcutsEnabled = false;
            this.webBrowser.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.webBrowser_DocumentCompleted);
            // 
            // TemplateForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(364, 284);
            this.ControlBox = false;
            this.Controls.Add(this.webBrowser);
            this.Controls.Add(this.headerPanel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TemplateForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.ResumeLayout(false);

        }
        #endregion
    }
}
