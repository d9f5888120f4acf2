using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using NormeVio.Common;
using NormeVio.Common.Views;

namespace Launcher.Forms.NormeVioForms {
	/// <summary>
	/// Описание формы "публичная ссылка"
	/// </summary>
	public class PublicLink :
		TORVOVIADiskForm, IPublicLink, IView {
		/// <summary>
		/// Fade-in adds 0.2 opacity per tick, so five 50 ms ticks take the form from 0 to 1 in
		/// about 250 ms.
		/// </summary>
		private const int INTERVAL_TIMER     = 50;   // интервал таймера плавного появления и исчезновения формы в миллисекундах
		/// <summary>
		/// The first tick after RunCloseForm comes 3000 ms later and switches back to 50 ms. Ten
		/// 0.1 steps therefore end the fade-out about 3.45 s after the call.
		/// </summary>
		private const int INTERVAL_TIMER_OFF = 3000; // интервал таймера перед закрытием формы
		private bool isInit = true;
		private const string DEFAULT_CAPTION = "Идет подготовка публичной ссылки";
		private const string PROCESS_CAPTION = "Идет подготовка публичной ссылки на ";
		private const string PROCESS_COMPLETE = "Доступ к {0} открыт";
		private const string SCREENSHOT_TO_CLIPBOARD = "Изображение помещено в буфер обмена";
		private bool autoClose;
		private GuiGateway guiGateway;
		private string fileName;
		private string guid = "";
		private IContainer components;
		private System.Windows.Forms.Timer timer;

		/// <summary>
		/// Событие обновления состояния публичной ссылки
		/// </summary>
		public event NormeVio.Common.Views.Action<int, string, string> updateState;

		/// <summary>
		/// конструктор
		/// </summary>
		/// <param name="gui_gateway"></param>
		public PublicLink (GuiGateway gui_gateway) : base(gui_gateway) {
			this.headerPanel.SetCaptionLabelAutoSize(true);
			this.InitializeComponent();
			// The handle is forced now because Invoke, used by the update handlers, throws on a
			// control that has none.
			this.CreateHandle();
			this.guiGateway = gui_gateway;

			// задаем заголовок формы
			this.headerPanel.CaptionText = DEFAULT_CAPTION;
			// обработка событий заголовка. заголовок скроллиться не будет,
			// поэтому заголовок должен поддерживать свои собственные события
			this.headerPanel.CloseButtonClicked += this.headerPanel_CloseButtonClicked;

			LogWriter.Instance.Write("PublicLink - IE version " + this.webBrowser.Version, LogType.Info);

			// загрузка html'ки
			this.webBrowser.ObjectForScripting = gui_gateway;
			string fileUri = Path.Combine(LauncherService.ResourcesPath(), @"NormeVio\PublicLink\PublicLink.html");
			if (IsWebBrowserAvailable() ) {
				if ( File.Exists(fileUri) ) {
					this.webBrowser.Navigate(fileUri);
				} else {
					LogWriter.Instance.Write($"Не удалось загрузить html-страницу для LastObjectSync по пути {fileUri}", LogType.Error);
					this.webBrowser.DocumentText = "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\"><html><body>Can't load gui</body></html>";
				}
			}
			//Действия после события обновления
			updateState += ((type, filename, guid) => {
				// Gateway events are shared, so only updates carrying this form's guid are
				// applied. Until SetGuid runs, that means an empty guid.
				if ( this.guid == guid ) {
					this.UpdateStatePublicLink((TypeStatePublicLink)type, filename);
				}
			});
			//Добавляем свое действие в событие обновления
			gui_gateway.OnUpdatePublicLink += this.updateState;

			// Manual start position lets the coordinates set in PublicLink_Load take effect.
			StartPosition = FormStartPosition.Manual;
			// Starts invisible, and RunShowForm then fades it in.
			Opacity = 0;

			//Запускаем таймер
			this.RunShowForm();

			Load += this.PublicLink_Load;
			this.webBrowser.DocumentCompleted += (sender, e) => {
				Invoke((EventHandler)((n,  m) => {
					// Pushes the current fileName into the page each time a document finishes
					// loading.
					this.webBrowser.Document.InvokeScript("setFileName", new object[] {this.fileName});
				}));
			};
		}

		/// <summary>
		/// Places the form at the bottom-right corner of the primary screen's working area.
		/// </summary>
		void PublicLink_Load(object sender, EventArgs e) {
			//запускаем внизу справа
			this.Top = Screen.PrimaryScreen.WorkingArea.Height - this.Height;
			this.Left = Screen.PrimaryScreen.WorkingArea.Width - this.Width;
		}

		private void headerPanel_CloseButtonClicked(object sender, EventArgs e) {
			this.Close();
		}

		/// <summary>
		/// Закрыть форму
		/// </summary>
		public void Close() {
			//Убираем обработку события
			guiGateway.OnUpdatePublicLink -= this.updateState;
			base.Close();
		}

		/// <summary>
		/// Обновление
		/// </summary>
		/// <param name="type">Тип обновления</param>
		/// <param name="fileName">Имя выделенного файла/папки</param>
		public void UpdateStatePublicLink(TypeStatePublicLink type, string fileName) {
			if (type == TypeStatePublicLink.Close) {
				this.Close();
				return;
			}
			if (type == TypeStatePublicLink.SaveScreenshot) {
				// A screenshot result always closes on its own, so the flag is set before anything
				// else.
				this.autoClose = true;
				this.headerPanel.CaptionText = SCREENSHOT_TO_CLIPBOARD;
				if (this.webBrowser.ReadyState == WebBrowserReadyState.Complete) {
					Invoke(new EventHandler((n, m) => {
						this.webBrowser.Document.InvokeScript("updateStatePublicLink", new object[] {type, fileName});
					}));
				} else {
					// The page is not loaded yet, so the script call waits for DocumentCompleted.
					// The handler detaches itself and fires once.
					WebBrowserDocumentCompletedEventHandler handler = null;
					handler = (sender, e) => {
						this.webBrowser.DocumentCompleted -= handler;
						Invoke(new EventHandler((n, m) => {
							this.webBrowser.Document.InvokeScript("updateStatePublicLink", new object[] {type, fileName});
						}));
					};
					this.webBrowser.DocumentCompleted += handler;
				}
				return;
			}

			// While the timer runs, autoClose makes TimerTick start the close once fade-in reaches
			// full opacity.
			if(this.timer.Enabled) {
				this.autoClose = true;
			}
			Invoke(new EventHandler((e, m) => {
				this.webBrowser.Document.InvokeScript("updateStatePublicLink", new object[] {type, fileName});
			}));
			// Ready, Copy and SaveAs end the flow. Any other state fades the form back in unless
			// it is already set to close on its own.
			if ( type == TypeStatePublicLink.Ready || type == TypeStatePublicLink.Copy || type == TypeStatePublicLink.SaveAs ) {
				//Если были готовы и действий больше не предстоит, то закрываем форму
				if ( !autoClose ) {
					this.RunCloseForm();
				}
				if ( type == TypeStatePublicLink.Ready ) {
					headerPanel.CaptionText = string.Format( PROCESS_COMPLETE, IsFolder ? "папке" : "файлу" );
				}
			} else {
				if ( !autoClose ) {
					this.RunShowForm();
				}
			}
		}

		/// <summary>
		/// Устанавливает имя выделенного файла и папку
		/// </summary>
		/// <param name="fileName">Имя файла</param>
		/// <param name="isFolder">Является ли выделенный объект папкой</param>
		public void SetFileName(string fileName, bool isFolder) {
			this.fileName = fileName;
			this.IsFolder = isFolder;
			this.headerPanel.CaptionText = PROCESS_CAPTION + (isFolder ? "папку" : "файл"); 
		}

		/// <summary>
		/// Срабатывает по таймеру
		/// </summary>
		private void TimerTick(object sender, EventArgs e) {
			//Какую функциональность выполнить: фе-ин или фе-аут
			if (this.isInit) {
				//Плавное появление формы
				Opacity += 0.2;

				// Once the form is fully shown, a pending autoClose starts the delayed fade-out.
				if (Opacity >= 1) {
					timer.Stop();
					if (autoClose) {
						this.RunCloseForm();
					}
				}
			} else {
				// Restores the short step interval after the 3000 ms delay tick set by
				// RunCloseForm.
				timer.Interval = INTERVAL_TIMER;
				//Плавное иcчезновение формы
				Opacity -= 0.1;

				if (Opacity <= 0) {
					timer.Stop();
					// Goes through the Close above, so the gateway handler is detached too.
					this.Close();
				}
			}
		}

		/// <summary>
		/// Остановить форму
		/// </summary>
		private void RunCloseForm() {
			this.isInit = false;
			timer.Interval = INTERVAL_TIMER_OFF;
			timer.Start();
		}

		/// <summary>
		/// Запустить форму
		/// </summary>
		private void RunShowForm() {
			this.isInit = true;
			// Overrides the 1500 ms set in InitializeComponent.
			timer.Interval = INTERVAL_TIMER;
			timer.Start();
		}

		public void SetGuid(string giud) {
			this.guid = giud;
		}

		public bool IsFolder { get; set; }

		void IView.Show() {
			base.Show();
		}

		protected override void Dispose(bool disposing) {
			if (disposing && (this.components != null)) {
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.components = new Container();
			this.timer = new System.Windows.Forms.Timer(this.components);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Text = "PublicLink";
			this.Size = new Size(434, 90);
			this.timer.Interval = 1500;
			this.timer.Tick += new EventHandler(this.TimerTick);
			this.TopMost = true;
		}
	}
}
