/*
 * Defines a fixed-size dialog base class and a setup wizard window built on it. The wizard shows
 * an HTML page in the inherited browser. The constructor loads that page and wires gateway events.
 * SetPage takes the size and button setup for a page type from the list given to SetPageList, then
 * asks the page to show that page. Button clicks are passed on as events for outside handlers.
 * Folder data moves both ways through script calls: setData pushes the sync folder in, and
 * getCheckedItems and getUnCheckedItems return JSON that is parsed here.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using NormeVio.Common.Views;
using NormeVio.Common;

namespace Launcher.Forms.NormeVioForms
{
    // родительская форма со стандартными размерами
    public class TORVOVIADiskForm : TemplateForm
    {
        /// <summary>
        /// Passes the gateway to TemplateForm, which registers the form with it. Then applies this
        /// class's fixed dialog layout and uses the application product name as the title.
        /// </summary>
        public TORVOVIADiskForm(GuiGateway gui_gateway) : base(gui_gateway)
        {
            InitializeComponent();
            Text = Application.ProductName;
        }

        #region убираем белую область под заголовком формы
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams param = base.CreateParams;
                // Clears the 0x00C00000 bits from the base window style. CreateParams is read when
                // the window handle is created, so this applies to this form and to every
                // subclass.
                param.Style &= ~(0x00C00000);
                return param;
            }
        }

        #endregion

        #region Windows.Forms
        private System.ComponentModel.IContainer components = null;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.SuspendLayout();
            //
            // TORVOVIADiskForm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(364, 306);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "TORVOVIADiskForm";
            this.ResumeLayout(false);
        }

        #endregion
        #endregion
    }


    // форма мастера настройки; показывается при выполнении запроса
    public class WizardHost : TORVOVIADiskForm, IWizardHost, IView
    {
        /// <summary>
        /// A script reply exactly equal to this two-quote string counts as "no items", and GetItems
        /// skips JSON parsing for it.
        /// </summary>
        private const string EMPTY_SYNC_ITEMS = "\"\"";
        /// <summary>
        /// Static, so it is shared by all instances. The constructor sets it to true and
        /// WizardHost.Close sets it back to false.
        /// </summary>
        public static bool isRunWizard;
        private string _syncFolder;
        private System.Collections.ArrayList _disabledFolders = new System.Collections.ArrayList();
        //массив "откастомившихся" папок
        private System.Collections.ArrayList _unSyncFolders = new System.Collections.ArrayList();
        //инициализируем страницу (записываем данные)
        public event ActionDelegate OnInitCustomFolder;
        //событие при открытии папки
        public event Action<string> ChangeSyncFolderClick;

        public event ActionDelegate NextClick;
        public event ActionDelegate BackClick;
        public event ActionDelegate CloseClick;
        public event Action<string> ChangeSyncFolder;
        
        private GuiGateway guiGateway;
        private PageType pageType;
        /// <summary>
        /// Page layouts keyed by page type. SetPageList replaces the whole dictionary. For a type
        /// missing here, SetPage logs an error and leaves size and buttons unchanged.
        /// </summary>
        private Dictionary<PageType, PageParams> listPage = new Dictionary<PageType, PageParams>();

        public WizardHost(GuiGateway gui_gateway) : base(gui_gateway)
        {
            guiGateway = gui_gateway;
            isRunWizard = true;
            InitializeComponent();
            headerPanel.SetCaptionLabelAutoSize(true);
            headerPanel.CaptionText = "BELTANOR.Диск";
            headerPanel.CloseButtonClicked += HeaderPanel_CloseButtonClicked;
            // Scripts in the hosted page can reach the gateway object through the browser's
            // external object.
            webBrowser.ObjectForScripting = guiGateway;

            Back.Hide();//прячем кнопку

            string htmlPath = System.IO.Path.Combine(LauncherService.ResourcesPath(), 
                @"NormeVio\WizardHost\WizardHost.html");

            // When the browser is not available, nothing is loaded. DocumentLoaded then stays
            // false, and every later script call from this form is skipped.
            if (IsWebBrowserAvailable())
            {
                if (System.IO.File.Exists(htmlPath))
                {
                    webBrowser.Navigate(htmlPath);
                }
                else
                {
                    LogWriter.Instance.Write(
                        string.Format("Не удалось загрузить html-страницу для WizardForm по пути {0}",
                        htmlPath), LogType.Error);

                    // A placeholder page is loaded instead. It has none of the script functions,
                    // but DocumentCompleted still fires for it.
                    webBrowser.DocumentText =
                        @"<!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Strict//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd""><html><body>Can't load gui</body></html>";
                } 
            }

            // Gateway folder-click notifications are forwarded to ChangeSyncFolderClick
            // subscribers. Close unsubscribes the same ChangeSyncFolder delegate.
            ChangeSyncFolder += path => ChangeSyncFolderClick(path);
            gui_gateway.OnChangeSyncFolderClick += ChangeSyncFolder;
            gui_gateway.OnInitCustomForm += OnInit; //инициализация кастомной формы
            gui_gateway.OnUpdatePageWizard += UpdatePage; //обновить страницу

            // This handler is subscribed after the one TemplateForm subscribed in its
            // InitializeComponent. By the time it runs, DocumentLoaded is already true.
            webBrowser.DocumentCompleted += webBrowser_DocumentCompleted;
        }

        /// <summary>
        /// Sends the current page type again once the page is ready, because UpdatePage calls made
        /// before loading did nothing.
        /// </summary>
        private void webBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            UpdatePage();
        }

        #region Windows Form Designer generated code
        private EllipseButton Next;//кнопка "Далее"
        private EllipseButton Back;//кнопка "Назад"
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Creates the Next and Back buttons and places them inside the inherited header panel
        /// instead of the client area. It also sets the larger 520x310 wizard size, TopMost and
        /// centring on screen.
        /// </summary>
        private void InitializeComponent()
        {
            this.Next = new EllipseButton();
            this.Back = new EllipseButton(
                   System.Drawing.Color.FromArgb((Int32)(((Byte)(88))), (Int32)(((Byte)(122))), (Int32)(((Byte)(176)))),
                   System.Drawing.Color.FromArgb((Int32)(((Byte)(233))), (Int32)(((Byte)(250))), (Int32)(((Byte)(254)))));
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Text = "BELTANOR.Диск";
            //
            // headerPanel
            //
            this.headerPanel.Controls.Add(this.Next);
            this.headerPanel.Controls.Add(this.Back);
            // 
            // Next
            // 
            this.Next.Anchor = ((System.Windows.Forms.AnchorStyles)(
                                (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.Next.AutoEllipsis = true;
            this.Next.BackColor = System.Drawing.Color.RoyalBlue;
            this.Next.BorderRadius = 20;
            this.Next.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((Int32)(((Byte)(255)))), ((Int32)(((Byte)(112)))), ((Int32)(((Byte)(51)))));
            this.Next.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((Int32)(((Byte)(253)))), ((Int32)(((Byte)(236)))), ((Int32)(((Byte)(217)))));
            this.Next.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((Int32)(((Byte)(253)))), ((Int32)(((Byte)(236)))), ((Int32)(((Byte)(217)))));
            this.Next.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((Byte)(204)));
            this.Next.ForeColor = System.Drawing.SystemColors.ControlText;
            this.Next.Location = new System.Drawing.Point(234, 8);
            this.Next.Name = "Next";
            this.Next.OuterColor = System.Drawing.Color.FromArgb(((Int32)(((Byte)(7)))), ((Int32)(((Byte)(54)))), ((Int32)(((Byte)(82)))));
            this.Next.Size = new System.Drawing.Size(90, 24);
            this.Next.TabIndex = 1;
            this.Next.TabStop = false;
            this.Next.Text = "Далее";
            this.Next.UseVisualStyleBackColor = false;
            this.Next.Click += new System.EventHandler(this.Next_Click);
            //
            // Back
            //
            this.Back.AutoEllipsis = true;
            this.Back.BackColor = System.Drawing.Color.White;
            this.Back.BorderRadius = 20;
            this.Back.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((Int32)(((Byte)(255)))), ((Int32)(((Byte)(255)))), ((Int32)(((Byte)(255)))));
            this.Back.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.Back.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((Int32)(((Byte)(253)))), ((Int32)(((Byte)(236)))), ((Int32)(((Byte)(217)))));
            this.Back.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((Byte)(204)));
            this.Back.Location = new System.Drawing.Point(292, 8);
            this.Back.Name = "Back";
            this.Back.OuterColor = System.Drawing.Color.FromArgb(((Int32)(((Byte)(7)))), ((Int32)(((Byte)(54)))), ((Int32)(((Byte)(82)))));
            this.Back.Size = new System.Drawing.Size(86, 24);
            this.Back.TabIndex = 2;
            this.Back.Text = "Назад";
            this.Back.UseVisualStyleBackColor = false;
            this.Back.Click += new System.EventHandler(this.Back_Click);
            // 
            // WizardHost
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(520, 310);
            this.Name = "WizardHost";
            this.ShowInTaskbar = true;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Tag = "WizardHost";
            this.TopMost = true;

            this.headerPanel.ResumeLayout(false);
            this.headerPanel.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// Because this is declared with new, it replaces Form.Show only when called through a
        /// WizardHost reference.
        /// </summary>
        public new void Show()
        {
            base.Show();
        }

        /// <summary>
        /// Detaches from the three gateway events before closing so the gateway no longer calls
        /// into this form. It then clears the static flag, and TemplateForm.Close performs the
        /// close on the UI thread.
        /// </summary>
        public new void Close()
        {
            guiGateway.OnChangeSyncFolderClick -= ChangeSyncFolder;
            guiGateway.OnInitCustomForm -= OnInit; //инициализация кастомной формы
            guiGateway.OnUpdatePageWizard -= UpdatePage; //обновить страницу 
            isRunWizard = false;
            base.Close();
        }

        #region Выставление страниц и их параметров

        /// <summary>
        /// Asks the page to show the page matching pageType, passed as its integer value. The call
        /// is marshalled to the UI thread and skipped until the document has loaded.
        /// </summary>
        public void UpdatePage()
        {
            Invoke(new EventHandler((e, m) =>
            {
                if (DocumentLoaded)
                    webBrowser.Document.InvokeScript("SetVisiblePage", new object[] { (int)pageType });
            }));
        }

        public void SetPageList(Dictionary<PageType, PageParams> _listPage)
        {
            listPage = _listPage;
        }
        
        /// <summary>
        /// pageType is stored before the lookup, so a later UpdatePage uses it even when the layout
        /// is missing. For example, if listPage holds an entry for type 2, SetPage(2) resizes the
        /// form, sets the Next caption and Back visibility from that entry, then calls
        /// SetVisiblePage with 2.
        /// </summary>
        public void SetPage(int type)
        {
            this.pageType = (PageType)type;
            LogWriter.Instance.Write("IE version " + webBrowser.Version.ToString(), LogType.Debug);
            if (!listPage.ContainsKey((PageType)type))//если не нашли рассчитанную конфигурацию страниц 
            {
                LogWriter.Instance.Write("WizardHost нету страницы!!!", LogType.Error); //пишем в логи
                return;
            }
            PageParams param = listPage[(PageType)type]; //получаем параметры страницы
            UpdateParamForm(param.Width, param.Height, param.NextButton, param.IsBackButtonVisible);
            UpdatePage();
        }

        /// <summary>
        /// Width and Height set the whole form size. The Back button is shown or hidden on every
        /// call, so the page parameters fully decide its visibility.
        /// </summary>
        private void UpdateParamForm(int width, int height, string nextName, bool isBackShow)
        {
            Width = width; //меняем ширину
            Height = height; //меняем высоту
            Next.Text = nextName; //устанавливаем название кнопки "Далее"
            if (!isBackShow)
            {
                Back.Hide(); //скрываем кнопку 
            }
            else
                Back.Show(); //показываем кнопку               
        }
        #endregion

        #region Нажатия на кнопки управления формы
        /// <summary>
        /// CloseClick subscribers run while the form is still open. The Close called afterwards is
        /// WizardHost's, which also detaches the gateway events.
        /// </summary>
        private void HeaderPanel_CloseButtonClicked(object sender, EventArgs e)
        {
            if(CloseClick != null)
                CloseClick();
            Close();
        }

        private void Next_Click(object sender, EventArgs e)
        {
            if (NextClick != null)
                NextClick(); //событие при нажатие "Далее"
        }

        private void Back_Click(object sender, EventArgs e)
        {
            if (BackClick != null)
                BackClick(); //событие при нажатие "Назад"
        }
        #endregion

        /// <summary>
        /// Passes the text to the page's ShowMessage script. The call is made on the UI thread, and
        /// nothing happens before the document has loaded.
        /// </summary>
        public void ShowMessageToUser(string message)
        {
            Invoke(new EventHandler((e, m) => 
            {
                if (DocumentLoaded)
                    webBrowser.Document.InvokeScript("ShowMessage", new object[] { message });
            }));
        }

        #region Работа с кастомными папками

        //инициализация формы
        public void OnInit()
        {
            // Passes the gateway's OnInitCustomForm notification on to OnInitCustomFolder
            // subscribers.
            if (OnInitCustomFolder != null)
                OnInitCustomFolder();
        }

        //папка для синхронизации
        public string SyncFolder
        {
            set { _syncFolder = value; }
        }

        //выключенные папки
        public System.Collections.ArrayList DisabledFolders
        {
            set { _disabledFolders = value; }
        }
        
        //"откастомленные папки"("выключенные папки" + "подпапки")
        public System.Collections.ArrayList UnSyncFolders
        {
            get
            {
                try
                {
                    // Reads the unchecked items from the page on each get. Any failure is logged
                    // and gives an empty list.
                    return GetItems("getUnCheckedItems");
                }
                catch(Exception e)
                {
                    LogWriter.Instance.Write(e.Message);
                    return new System.Collections.ArrayList();
                }
            }
            set
            {
                // The setter only stores the value in _unSyncFolders, and the getter does not read
                // it.
                _unSyncFolders = value;
            }
        }

        //синхронизируемые папки("включенные" папки + их подпапки)
        public System.Collections.ArrayList SyncFolders
        {
            get
            {
                try
                {
                    return GetItems("getCheckedItems");
                }
                catch(Exception e)
                {
                    LogWriter.Instance.Write(e.Message);
                    return new System.Collections.ArrayList();
                }
            }
        }

        //получить папки
        private System.Collections.ArrayList GetItems(string nameMetod)
        {
            // Reading Handle creates the window handle if needed, so the IsHandleCreated check
            // below passes even for a form that was never shown.
            var ar = new System.Collections.ArrayList();
            var temp = Handle; //дескриптор для создания формы; вызовем его, иначе поток ниже не создает форму
            if (IsHandleCreated)
                Invoke(new EventHandler((e, m) => 
                {
                    if (DocumentLoaded)
                    {
                        // Invoke is synchronous, so the list is filled before this method returns.
                        // Without a handle, or before the document loads, the list stays empty.
                        var p = webBrowser.Document.InvokeScript(nameMetod).ToString(); //получаем папки

                        //если не пустые папки, то парсим их и записываем в список
                        if (p != EMPTY_SYNC_ITEMS)
                        {
                            // Each array element must be an object with a "path" member. For a
                            // reply such as [{"path":"C:\\A"}], the list ends up holding one
                            // string, C:\A.
                            var json_parser = new Json.JsonParser(new System.IO.StringReader(p), true);
                            var array = json_parser.ParseArray();
                            for (var i = 0; i < array.Count; i++)
                            {
                                var temp_item = array[i] as Json.JsonObject;
                                ar.Add(((Object)temp_item["path"]).ToString());
                            }
                        }
                    }
                }));
            return ar;
        }

        //передать папку синхронизации на страницу
        public void InitCustomSyncFolder()
        {
            // Pushes the sync folder to the page only if it is non-empty and the handle exists.
            // Otherwise the call is dropped, not queued.
            if (!string.IsNullOrEmpty(_syncFolder) && IsHandleCreated)
                Invoke(new EventHandler((e, m) => 
                {
                    if (DocumentLoaded)
                        webBrowser.Document.InvokeScript("setData", new object[] { _syncFolder });
                }));
        }
        #endregion
    }
}
