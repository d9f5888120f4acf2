/*
 * Runs a full-screen area picker, then an embedded web page that finishes the capture or shows the
 * account choice. SetScreenshotParams picks the mode. In mode 1 the mouse handlers let the user
 * drag a rectangle, painted in the transparency colour so the screen shows through it. Releasing
 * the button reports the screen corners through ScreenshotArea and calls Init. Init resizes the
 * form to the working area, hands the two stored base64 images to the page and runs its script,
 * except on browser version 8, where it switches straight to the small account view. Gateway
 * events can reveal the form, switch to the account view or close it, and they are unhooked when
 * it closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Launcher.Forms;
using Lib;
using NormeVio.Common;
using NormeVio.Common.Views;
using NormeVio.DomainModel;

namespace Launcher.Forms.NormeVioForms
{
    public class Screenshot : TORVOVIADiskForm, IScreenshotView
    {
        /// <summary>
        /// Number of mouse moves between tooltip refreshes: with 2, the selection prompt is shown
        /// again on every second move until the first press.
        /// </summary>
        const int ON_MOUSE_MOVE = 2;
        /// <summary>
        /// Size of the last selection, set on mouse-up.
        /// </summary>
        int SaveWidth;
        int SaveHeight;

        /// <summary>
        /// True only from a left press to its release; while set, MouseMove redraws the rectangle.
        /// </summary>
        bool isPictureBoxResize = false;
        /// <summary>
        /// Set once a capture is ready (mode 0 or 2, or after SetFormParams). It decides whether a
        /// loaded page gets Init or only the prompt tooltip, and whether any key closes the form.
        /// </summary>
        bool isScreenReady = false;

        /// <summary>
        /// Set by the first left press; from then on each mouse move disposes the tooltip instead
        /// of showing it.
        /// </summary>
        bool toolTipHide = false;

        ToolTip tooltip;
        int countMouseMove = ON_MOUSE_MOVE;

        /// <summary>
        /// Drag corners in client coordinates, used for drawing and for the size check.
        /// </summary>
        Point begin;
        Point end;

        /// <summary>
        /// The same corners in screen coordinates, passed to ScreenshotArea.
        /// </summary>
        Point _begin;
        Point _end;

        /// <summary>
        /// Sent to the page by SetFormParams as SetBase64(backBase64, saveBase64); filled by
        /// SetScreenshotBase64 and cleared when the account view is requested.
        /// </summary>
        private string saveBase64 = string.Empty;
        private string backBase64 = string.Empty;
        private string needBase64ToFile = string.Empty;

        /// <summary>
        /// Client size used while the account view is shown.
        /// </summary>
        private int WIDTH_ACCOUNT_SELECT = 440;
        private int HEIGHT_ACCOUNT_SELECT = 189;
        
        /// <summary>
        /// Raised on mouse-up with the start and end points in screen coordinates, in drag order
        /// and not normalised, so a drag toward the top-left gives an end above and left of the
        /// begin.
        /// </summary>
        public event NormeVio.Common.Action<object, object> ScreenshotArea;

        /// <summary>
        /// The constructor gives each of these a handler and adds it to the matching gateway event,
        /// so the gateway raising that event runs the form's code.
        /// </summary>
        public event System.Action showAccount;
        public event System.Action CloseScreenshot;
        public event System.Action UpdateTransparencyKey;
        GuiGateway _guiGateway;

        /// <summary>
        /// Set by Show and reset to null by Close and by the FormClosed handler.
        /// </summary>
        public static Screenshot screenshot = null;
        private IContainer components;

        public Screenshot(GuiGateway guiGateway) : base(guiGateway)
        {
            InitializeComponent();

            _guiGateway = guiGateway;
            
            // The header appears only in the account view, where ShowAccount shows it.
            headerPanel.Hide();
            headerPanel.CaptionText = "СБИС Плагин";
            // Lets the page script call methods on the gateway through window.external.
            webBrowser.ObjectForScripting = guiGateway;

            tooltip = new ToolTip();
            tooltip.ShowAlways = true;
            tooltip.UseAnimation = false;
            tooltip.UseFading = false;

            // The page is looked up under GUI in the application folder; if it is absent, a
            // one-line error page is shown instead. Nothing loads when IsWebBrowserAvailable is
            // false.
            string screenshotFormPath = System.IO.Path.Combine(
                    System.IO.Path.Combine(Application.StartupPath, "GUI"), @"NormeVio\ScreenshotForm\ScreenshotForm.html");
            if (IsWebBrowserAvailable())
            {
                if (System.IO.File.Exists(screenshotFormPath))
                {
                    webBrowser.Navigate(screenshotFormPath);
                }
                else
                {
                    webBrowser.DocumentText = "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\"><html><body><div>Can't load gui</div></body></html>";
                }
            }

            // The form covers the primary screen, so the centring below works out to (0,0).
            Width = Screen.PrimaryScreen.Bounds.Width;
            Height = Screen.PrimaryScreen.Bounds.Height;

            Location = new Point((Screen.PrimaryScreen.Bounds.Width - Width) / 2, (Screen.PrimaryScreen.Bounds.Height - Height) / 2);

            webBrowser.Focus();

            webBrowser.DocumentCompleted += webBrowser_DocumentCompleted;

            // Makes the form fully opaque and drops the colour key, so the see-through selection
            // turns solid.
            UpdateTransparencyKey += () =>
            {
                Opacity = 1;
                TransparencyKey = Color.Empty;
            };
            // Every handler hooked onto the gateway here is unhooked again in Close and in the
            // FormClosed handler; keep the lists in step.
            _guiGateway.OnUpdateTransparencyKey += UpdateTransparencyKey;
            CloseScreenshot += () =>
            {
                Close();
            };
            _guiGateway.OnCloseScreenshot += CloseScreenshot;
            // The images are cleared first, so a later SetFormParams sends empty strings unless
            // new ones are set. The view switch goes through Invoke so it runs on the form's
            // thread. The close-button handler is added again each time this fires.
            showAccount += () =>
            {
                this.headerPanel.CloseButtonClicked += headerPanel_CloseButtonClicked;

                saveBase64 = string.Empty;
                backBase64 = string.Empty;

                Invoke(new EventHandler((e, m) =>
                {
                    // Reset so that a later DocumentCompleted shows the prompt instead of running
                    // Init.
                    this.isScreenReady = false;
                    ShowAccount();
                }));
            };
            _guiGateway.OnSaveScreenshot += showAccount;
            this.Shown += Screenshot_Shown;
            // Mirrors Close, so the gateway is also released when the form is closed through the
            // base Form.Close or by the system; removing a handler that is already gone does
            // nothing.
            this.FormClosed += (s, e) =>
            {
                screenshot = null;
                _guiGateway.OnSaveScreenshot -= showAccount;
                _guiGateway.OnUpdateTransparencyKey -= UpdateTransparencyKey;
                _guiGateway.OnCloseScreenshot -= CloseScreenshot;
            };
        }
        /// <summary>
        /// После ApplicationForm.instance.Activate()
        /// форма для скриншота не могла сразу получить фокус,
        /// но после событийной модели акцент был перехвачен
        /// </summary>
        private void Screenshot_Shown(object sender, EventArgs e)
        {
            //workaround
            Activate();
            this.Focus();
        }

        /// <summary>
        /// Switches to the small centred account view and asks the page to draw it; does nothing
        /// until the document has loaded.
        /// </summary>
        private void ShowAccount()
        {
            if (DocumentLoaded)
            {
                //Странный workaround для windows 8 и новее. Причины неизвестны. 
                //Прозрачность мигает, если ее менять. 
                if(TORVOVIAPluginGlobalContext.Instance.GetCountOfConnectedTORVOVIADiskAccounts() > 1)
                {
                    Opacity = 1;
                }
                else
                {
                    Opacity = 0;
                }
                this.Width = WIDTH_ACCOUNT_SELECT;
                this.Height = HEIGHT_ACCOUNT_SELECT;
                headerPanel.Show();
                // On a 1920x1080 screen, a 440x189 form lands at (740, 445), because integer
                // division drops the half pixel.
                Location = new Point((Screen.PrimaryScreen.Bounds.Width - Width) / 2, (Screen.PrimaryScreen.Bounds.Height - Height) / 2);
                FormBorderStyle = FormBorderStyle.FixedSingle;
                // Invoke waits for the script to return, so the header refresh comes after the
                // page has drawn the account view.
                Invoke(new EventHandler((e, m) =>
                {
                    webBrowser.Document.InvokeScript("ShowAccount");
                }));
                headerPanel.Refresh();
            }
        }

        private void headerPanel_CloseButtonClicked(object sender, EventArgs e)
        {
            Close();
        }

        private void webBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (isScreenReady)
            {
                webBrowser.Show();
                Init();
            }
            else
            {
                // The prompt is placed 10 pixels right of and below the cursor.
                tooltip.Show("Выберите область", this, new Point(Cursor.Position.X + 10, Cursor.Position.Y + 10));
            }
        }

        /// <summary>
        /// Fills the working area, drops TopMost, marks the capture ready and sends the images to
        /// the page. The script call is skipped if the form has no handle yet or the document has
        /// not loaded.
        /// </summary>
        private void SetFormParams()
        {
            this.TopMost = false;
            this.Height = SystemInformation.WorkingArea.Height;
            this.Width = SystemInformation.WorkingArea.Width;
            this.Activate();

            isScreenReady = true;

            if (this.IsHandleCreated)
            {
                Invoke(new EventHandler((e, m) =>
                {
                    if (DocumentLoaded)
                    {
                        // The background image goes first and the selection second.
                        webBrowser.Document.InvokeScript("SetBase64", new object[] { backBase64, saveBase64 });
                    }
                }));
            }
        }

        void Init()
        {
            // Runs first so the page already holds its images when its Init script runs.
            SetFormParams();
            // With browser major version 8, the page's Init is skipped and the account view is
            // shown directly.
            if (webBrowser.Version.Major == 8)
            {
                this.ShowAccount();
                return;
            }                     

            if (this.IsHandleCreated)
            {
                Invoke(new EventHandler((e, m) => {
                    if (DocumentLoaded)
                    {
                        webBrowser.Document.InvokeScript("Init");
                    }
                }));
            }
        }

        void Screenshot_KeyDown(object sender, KeyEventArgs e)
        {
            // Any key closes the window while no capture is ready. Once one is ready, Escape asks
            // the page to close instead of closing the form here.
            if (!isScreenReady)
            {
                this.Close();
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                Invoke(new EventHandler((x, m) => {
                    if (DocumentLoaded)
                    {
                        webBrowser.Document.InvokeScript("Close");
                    }
                }));
            }
        }

        void Screenshot_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isPictureBoxResize = false;

                end = e.Location;
                _end = Cursor.Position;
                // A drag with zero width or height, such as a plain click, closes the picker.
                if (begin.X == end.X || begin.Y == end.Y)
                {
                    Close();
                    return;
                }
                webBrowser.Show();

                if (ScreenshotArea != null)
                {
                    ScreenshotArea(_begin, _end);
                }
                // Example: begin (100,50) and end (40,200) give a 60x150 size.
                Size size = new Size(Math.Abs(end.X - begin.X), Math.Abs(end.Y - begin.Y));

                SaveWidth = size.Width;
                SaveHeight = size.Height;

                Point location = new Point
                (
                    Math.Min(begin.X, end.X),
                    Math.Min(begin.Y, end.Y)
                );

                // Moves the form to the working area's top-left corner before Init resizes it to
                // that area.
                Left = SystemInformation.WorkingArea.Left;
                Top = SystemInformation.WorkingArea.Top;
                Init();
            }
        }

        void Screenshot_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (isPictureBoxResize)
                {
                    end = e.Location;
                    _end = Cursor.Position;
                    using (Graphics g = this.CreateGraphics())
                    {
                        // Each frame is drawn off-screen and copied with a single DrawImage. The
                        // bitmap is one pixel larger than the form to hold the widened rectangle.
                        using (Bitmap bmp = new Bitmap(this.Width + 1, this.Height + 1))
                        {
                            using (Graphics gr = Graphics.FromImage(bmp))
                            {
                                // The rectangle is widened by one pixel on each side: begin
                                // (10,20) and end (50,5) give origin (9,4) and size 42x17.
                                PointF p = new PointF
                                (
                                    Math.Min(begin.X, end.X) - 1,
                                    Math.Min(begin.Y, end.Y) - 1
                                );
                                SizeF s = new SizeF
                                (
                                    Math.Max(begin.X, end.X) + 1 - p.X,
                                    Math.Max(begin.Y, end.Y) + 1 - p.Y
                                );
                                RectangleF _rect = new RectangleF(p, s);
                                gr.Clear(this.BackColor);
                                // Silver is the TransparencyKey set in mode 1, so the filled area
                                // is see-through while the rest keeps the half-opaque form colour.
                                gr.FillRectangle(Brushes.Silver, _rect);
                                Pen pen = new Pen(Brushes.DarkRed, 1.5f);
                                // Four dark red lines outline the selection.
                                gr.DrawLine(pen, new Point((int)_rect.X, (int)_rect.Y), new Point((int)_rect.X, (int)(_rect.Y) + (int)s.Height));
                                gr.DrawLine(pen, new Point((int)_rect.X, (int)_rect.Y), new Point((int)(_rect.X) + (int)s.Width, (int)_rect.Y));
                                gr.DrawLine(pen, new Point((int)(_rect.X) + (int)s.Width, (int)_rect.Y), new Point((int)(_rect.X) + (int)s.Width, (int)(_rect.Y) + (int)s.Height));
                                gr.DrawLine(pen, new Point((int)_rect.X, (int)(_rect.Y) + (int)s.Height), new Point((int)(_rect.X) + (int)s.Width, (int)(_rect.Y) + (int)s.Height));
                            }
                            g.DrawImage(bmp, 0, 0, this.Width, this.Height);
                        }
                    }
                }
            }
            if (!toolTipHide)
            {
                // The counter runs on every move, whether or not a button is pressed.
                this.countMouseMove--;
                if (countMouseMove == 0)
                {
                    countMouseMove = ON_MOUSE_MOVE;
                    tooltip.Show("Выберите область", this, new Point(e.X + 10, e.Y + 10));                    
                }
            }
            else
            {
                tooltip.Dispose();
            }
        }

        void Screenshot_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                toolTipHide = true;
                isPictureBoxResize = true;
                begin = e.Location;
                _begin = Cursor.Position;
            }
        } 

        /// <summary>
        /// Hides Form.Show, so the static reference is set only when the call goes through this
        /// type. The form starts invisible until a mode or the gateway raises its opacity.
        /// </summary>
        new public void Show()
        {
            screenshot = this;
            Opacity = 0;
            base.Show();
        }

        /// <summary>
        /// Also hides Form.Close. Every Close call in this class, including the header button, the
        /// keys, mouse-up and the gateway handler, reaches this version.
        /// </summary>
        new public void Close()
        {
            screenshot = null;
            _guiGateway.OnSaveScreenshot -= showAccount;
            _guiGateway.OnUpdateTransparencyKey -= UpdateTransparencyKey;
            _guiGateway.OnCloseScreenshot -= CloseScreenshot;
            base.Close();
        }

        /// <summary>
        /// Catches Escape pressed while the browser control has focus and lets the page close the
        /// view.
        /// </summary>
        private void webBrowser_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                Invoke(new EventHandler((x, m) => {
                    if (DocumentLoaded)
                    {
                        webBrowser.Document.InvokeScript("Close");
                    }
                }));
            }
        }

        // Событийная модель
        public void SetScreenshotBase64(string base64, string base64Background)
        {
            // Only stores the images; they reach the page on the next SetFormParams.
            this.saveBase64 = base64;
            this.backBase64 = base64Background;
        }

        /// <summary>
        /// Types 0 and 2 make the black form opaque and mark it ready. Type 1 sizes it to the given
        /// bounds, hooks the drag and key handlers, and shows it half-transparent with Silver as
        /// the see-through colour. Any other value only hides the browser and blackens the
        /// background.
        /// </summary>
        public void SetScreenshotParams(int type, int width, int height, int left, int top)
        {
            this.BackColor = Color.Black;
            webBrowser.Hide();
            if (type == 2 || type == 0)
            {
                Opacity = 1;
                isScreenReady = true;
            }
            if (type == 1)
            {
                MouseDown += Screenshot_MouseDown;
                MouseMove += Screenshot_MouseMove;
                MouseUp += Screenshot_MouseUp;
                KeyDown += Screenshot_KeyDown;
                this.Width = width;
                this.Height = height;
                this.Left = left;
                this.Top = top;
                Opacity = 0.5;
                TransparencyKey = Color.Silver;
            }
        }

        /// <summary>
        /// Releases the designer container, if there is one, before the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style setup whose 504x369 size and centring the constructor then replaces with
        /// full-screen bounds; the browser's PreviewKeyDown hook is also added here.
        /// </summary>
        private void InitializeComponent()
        {
            this.headerPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // headerPanel
            // 
            this.headerPanel.Size = new System.Drawing.Size(504, 40);
            // 
            // ScreenshotForm
            // 
            this.ShowInTaskbar = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(504, 369);
            this.Name = "ScreenshotForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Tag = "TORVOVIADiskSettingsForm";
            this.TopMost = true;
            this.headerPanel.ResumeLayout(false);
            this.headerPanel.PerformLayout();
            this.ResumeLayout(false);
            this.webBrowser.PreviewKeyDown += this.webBrowser_PreviewKeyDown;

        }
    }
}
