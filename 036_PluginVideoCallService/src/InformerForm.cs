/*
 * Shows a small topmost notification window at the bottom-right of the primary screen. Its content
 * is HTML from a configuration dictionary, rendered in an embedded WebBrowser, with an optional
 * looping sound that a static timer or closing the form stops. A left click, or key code 13 on an
 * element marked with data-enter, resolves to an element whose data-* attributes are searched
 * upward through its parents. Those attributes drive three actions in order: raising OnResult,
 * opening an http/https URL in an external browser, and closing the form. To launch a browser, the
 * code detects the default browser and finds its executable. For target:window it also waits for
 * the new window to settle, then maximizes or positions it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Timers;
using System.Diagnostics;
using System.ComponentModel;
using System.Drawing;
using Microsoft.Win32;

using System.Media;

using Lib;

namespace Plugin.VideoCallService
{
	public class InformerForm : Form
	{
		#region Interoperation Dll imports
		/// <summary>
		/// Used by openBrowser to place and size the launched browser window after ShowWindow has
		/// restored it.
		/// </summary>
		[DllImport("user32.dll", SetLastError = true)]
		internal static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
					int x, int y, int nWidth, int nHeight, uint flags);
		[DllImport("user32.dll", SetLastError = true)]
		internal static extern bool ShowWindow(IntPtr hWnd, int flag);
                
		/// <summary>
		/// Callback for EnumThreadWindows; returning true keeps the enumeration going.
		/// </summary>
		delegate Boolean EnumThreadDelegate(IntPtr hWnd, IntPtr lParam);
		
		[DllImport("user32.dll")]
		static extern bool EnumThreadWindows(int dwThreadId, EnumThreadDelegate lpfn, IntPtr lParam);
		
		/// <summary>
		/// startBrowser uses this to ignore windows with no title while it waits for the new
		/// browser window.
		/// </summary>
		[DllImport("user32.dll", SetLastError = true)]
		internal static extern Int32 GetWindowTextLength(IntPtr hwnd);
		

		#endregion
		
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// The browser fills the whole client area, with drag-drop, context menu and scrollbars
		/// disabled. VisibleChanged is wired to Form1_Load, so every change in visibility
		/// re-anchors the form to the bottom-right corner.
		/// </summary>
		private void InitializeComponent()
		{
			this.browser = new WebBrowser();
			this.SuspendLayout();
			// 
			// browser
			// 
			this.browser.AllowWebBrowserDrop = false;
			this.browser.Dock = DockStyle.Fill;
			this.browser.IsWebBrowserContextMenuEnabled = false;
			this.browser.Location = new Point(0, 0);
			this.browser.MinimumSize = new Size(20, 20);
			this.browser.Name = "browser";
			this.browser.ScrollBarsEnabled = false;
			this.browser.Size = new Size(350, 100);
			this.browser.TabIndex = 0;
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.BackgroundImageLayout = ImageLayout.Stretch;
			this.ClientSize = new Size(350, 100);
			this.ControlBox = false;
			this.Controls.Add(this.browser);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "GlobalInformerForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.Manual;
			this.TopMost = true;
			this.VisibleChanged += new EventHandler(this.Form1_Load);
			this.ResumeLayout(false);

		}

		#endregion
		
		/// <summary>
		/// Raised with the element's event name and optional data, with "close" just before a
		/// data-close closes the form, and with "error" when click handling throws.
		/// </summary>
		public event EventHandler<InformerEventArgs> OnResult;
		
		private IContainer components = null;
		private WebBrowser browser;
		/// <summary>
		/// Created in setDelegates during construction; invoking it closes this form.
		/// </summary>
		private CloseDelegate closeFormDelegate;
		private SoundPlayer player;
		private InformerConfiguration configuration;
		/// <summary>
		/// Static, so every InformerForm instance shares one timer. Stopping or restarting it from
		/// one form affects the others. No SynchronizingObject is set, so Elapsed runs on a
		/// thread-pool thread.
		/// </summary>
		private static System.Timers.Timer playerTimer = new System.Timers.Timer();
		public CloseDelegate CloseForm
		{
			get { return this.closeFormDelegate; }
		}
		
		/// <summary>
		/// Returns the top-level windows of every thread of the process. A null or exited process
		/// gives an empty list. Refresh makes HasExited and Threads current. An exception during
		/// enumeration, such as a thread ending mid-loop, is swallowed and the handles found so far
		/// are returned. The result is a List, which startBrowser casts back.
		/// </summary>
		private static IEnumerable<IntPtr> EnumerateProcessWindowHandles(Process process)
		{
		
		    List<IntPtr> handles = new List<IntPtr>();
		    
		    if (process == null)
			return handles;
		    
		    process.Refresh();
		    
		    if (process.HasExited)
			return handles;
		    
		    try
		    {
			// EnumThreadWindows reports each top-level window of the thread; the lambda records it
			// and returns true to continue.
			foreach (ProcessThread thread in process.Threads)
			    EnumThreadWindows((int)thread.Id, (hWnd, lParam) => { handles.Add(hWnd); return true; }, IntPtr.Zero);
		    }
    		    catch (Exception x) {
		    }
		    
		    return handles;
		}

		private void setDelegates() {
			closeFormDelegate = new CloseDelegate(delegate() {
				this.Close();
			});
		}

		#region InformerForm configuration

		/// <summary>
		/// Width and height apply only when positive. Values must be boxed ints: a "height" stored
		/// as a string throws InvalidCastException, and the outer catch then skips html and sound
		/// as well.
		/// </summary>
		[System.Security.Permissions.PermissionSetAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Name="FullTrust")]
		[System.Security.Permissions.PermissionSetAttribute(System.Security.Permissions.SecurityAction.InheritanceDemand, Name="FullTrust")]
		private void applyConfiguration(InformerConfiguration configuration)
		{
			try
			{
				if (configuration.ContainsKey("height")) {
					int height = (int)configuration["height"];
					if (height > 0) {
						this.Height = height;
					}
				}
				if (configuration.ContainsKey("width")) {
					int width = (int)configuration["width"];
					if (width > 0) {
						this.Width = width;
					}
				}
				if (configuration.ContainsKey("html")) {
					// Clears the current page before new DocumentText is assigned. A failure of
					// the empty write is only logged.
					browser.Navigate("about:blank");
					try
					{
						if (browser.Document != null)
							browser.Document.Write(String.Empty);
					}
					catch (System.Exception ex) {
						Log.WriteError("Exception " + ex);
					}

					// The "html" value goes into the body verbatim. The strict doctype and the
					// X-UA-Compatible IE=10 meta set the document mode used by the embedded
					// control.
					browser.DocumentText = "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\"><html><head><meta http-equiv='X-UA-Compatible' content='IE=10'></head><body>" + (string)configuration["html"] + "</body></html>";
				}
				// Воспроизведение звука вызова из ресурсов
				if (configuration.ContainsKey("sound") && ((string)configuration["sound"]).Length > 0) {
					try {
						// Any non-empty "sound" value plays the same embedded e_call resource; the
						// value's text is never used.
						this.player = new System.Media.SoundPlayer(Plugin.VideoCallService.Properties.Resources.e_call);
						player.PlayLooping();

						if (configuration.ContainsKey("sound_duration")) {
							playerTimer.Stop();
							int duration = (int) configuration["sound_duration"];
							if (duration > 0) {
								// Duration is in seconds, so "sound_duration" 30 gives 30000 ms.
								// Zero, a negative value or no key leaves the sound looping until
								// the form closes.
								playerTimer.Interval = duration * 1000;
								playerTimer.Elapsed += new ElapsedEventHandler(PlayerTimerElapsed);
								playerTimer.Start();
							}
						}
					}
					catch (System.Exception ex) {
						Log.WriteError("Exception " + ex);
					}
				}
			}
			catch (System.Exception ex) {
				Log.WriteError("Exception " + ex);
			}
		}
		
		/// <summary>
		/// Runs on a thread-pool thread. It stops the shared timer and the sound so the loop does
		/// not restart.
		/// </summary>
		private void PlayerTimerElapsed(object sender, ElapsedEventArgs e) {
			playerTimer.Stop();
			if (player != null) {
				player.Stop();
				player = null;
			}
		}
		
		/// <summary>
		/// Returning true lets the form appear without taking focus from the window the user is
		/// working in.
		/// </summary>
		protected override bool ShowWithoutActivation {
			get { return true; }
		}
		
		protected override CreateParams CreateParams {
			[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)] get {
				CreateParams cp = base.CreateParams;
				cp.ExStyle |= 0x80;  // Turn on WS_EX_TOOLWINDOW
				return cp;
			}
		}
		
		/// <summary>
		/// FormClosing is attached after applyConfiguration has started any sound, so closing
		/// always stops it. Any exception during construction is logged and not rethrown, which can
		/// leave handlers unattached.
		/// </summary>
		[System.Security.Permissions.PermissionSetAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Name="FullTrust")]
		[System.Security.Permissions.PermissionSetAttribute(System.Security.Permissions.SecurityAction.InheritanceDemand, Name="FullTrust")]
		public InformerForm(InformerConfiguration configuration)
		{
			try
			{
				InitializeComponent();
				setDelegates();
				this.configuration = configuration;
				browser.DocumentText = String.Empty;
				applyConfiguration(configuration);
				// The document handlers attach to whatever Document exists at this point.
				this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.formClosing);		
				browser.Document.Focusing += new HtmlElementEventHandler(this.Document_Focusing);
				browser.Document.LosingFocus += new HtmlElementEventHandler(this.Document_LosingFocus);
				browser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(this.browserDocumentCompleted);
				browser.Document.MouseUp += new HtmlElementEventHandler(this.browserDocumentClick);
				browser.Navigating += new WebBrowserNavigatingEventHandler(this.browserNavigating);
			}
			catch (Exception ex) {
				Log.WriteError(ex.ToString());
			}
		}

		/// <summary>
		/// Document_LosingFocus adds the KeyPress handler to the data-enter element gaining focus;
		/// this removes it from the one losing focus. The Enter handling therefore follows the
		/// focused element.
		/// </summary>
		private void Document_Focusing(object sender, HtmlElementEventArgs e)
		{
			if (e.FromElement != null && e.FromElement.GetAttribute("data-enter").Length > 0)
				e.FromElement.KeyPress -= this.ToElement_KeyPress;
		}
		
		private void Document_LosingFocus(object sender, HtmlElementEventArgs e)
		{
			if (e.ToElement != null && e.ToElement.GetAttribute("data-enter").Length > 0)
				e.ToElement.KeyPress += this.ToElement_KeyPress;
		}

		/// <summary>
		/// Forwards key code 13 with the element as sender. In browserDocumentClick the mouse check
		/// fails, so the key branch looks up the element whose id is named in data-enter.
		/// </summary>
		private void ToElement_KeyPress(object sender, System.Windows.Forms.HtmlElementEventArgs e)
		{
			if (e.KeyPressedCode == 13)
				this.browserDocumentClick(sender, e);
		}
		
		/// <summary>
		/// Message 0x0084 is dropped without default processing; every other message goes to the
		/// base form.
		/// </summary>
		protected override void WndProc(ref Message message)
		{
			if(message.Msg == 0x0084)
				return;
			
			base.WndProc(ref message);
		}
		
		/// <summary>
		/// Stops the looping sound on close. The shared timer keeps running and finds player null
		/// when it fires.
		/// </summary>
		private void formClosing(object sender, System.Windows.Forms.FormClosingEventArgs args)
		{
			if (this.player != null) {
				this.player.Stop();
				this.player = null;
			}
		}
		
		/// <summary>
		/// Runs after each document load. It zeroes html/body margins, then sizes the client area
		/// to the configured width/height, or to the document window's size where a key is missing.
		/// Left shifts by the old outer width minus the new one, keeping the right edge in place.
		/// Example: Width 366, content 300, border 8: Left += 366 − 316 = 50.
		/// </summary>
		private void browserDocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs args)
		{
			try
			{
				HtmlElement html = browser.Document.GetElementsByTagName("html")[0];
				html.Style += "margin: 0; padding: 0; display: block;";
				HtmlElement body = browser.Document.GetElementsByTagName("body")[0];
				body.Style += "margin: 0; padding: 0; display: block;";
				
				int width = 0;
				int height = 0;
				if (configuration!=null && !configuration.ContainsKey("width"))
					width = browser.Document.Window.Size.Width;
				else
					width = (int)configuration["width"];
				
				if (configuration!=null && !configuration.ContainsKey("height"))
					height = browser.Document.Window.Size.Height;
				else
					height = (int)configuration["height"];
				
				this.Left += this.Width - (width + 2 * SystemInformation.VerticalResizeBorderThickness);
				this.Top += this.Height - (height + 2 * SystemInformation.HorizontalResizeBorderThickness);
				
				// fix ClientSize
				this.ClientSize = new Size(width, height);
			}
			catch (Exception ex)
			{
				Log.WriteError(ex.ToString());
			}
		}
		
		/// <summary>
		/// Every navigation except about:blank is cancelled, so links never load inside the
		/// informer; URLs open through data-url instead.
		/// </summary>
		private void browserNavigating(object sender, WebBrowserNavigatingEventArgs e)
		{
			if (e.Url.ToString()!="about:blank")
				e.Cancel = true;
		}
		
		/// <summary>
		/// Uses the working area, which excludes the taskbar. Example: working-area right 1920,
		/// Width 350 gives Left 1570.
		/// </summary>
		private void Form1_Load(object sender, EventArgs e)
		{
			this.Left = Screen.PrimaryScreen.WorkingArea.Right - this.Width;
			this.Top = Screen.PrimaryScreen.WorkingArea.Bottom - this.Height;
		}
		
		#endregion
		
		#region Form data processing
		/// <summary>
		/// Climbs the parent chain until an element has a non-empty value for the attribute. It
		/// returns "" past the root, so an attribute on a container applies to all its descendants.
		/// </summary>
		private string configureEvent(HtmlElement element, string eventName)
		{
			if (element == null)
				return "";

			string data = element.GetAttribute(eventName);
			if (data == null || data.Length < 1) {
				return configureEvent(element.Parent, eventName);
			}
			return data;
		}

		/// <summary>
		/// Fills all ten keys: five names plus their "-tray" variants, with "" where nothing is
		/// found. processDocumentClick can therefore index any of them without
		/// KeyNotFoundException.
		/// </summary>
		private Dictionary<string,string> getEvents(HtmlElement element)
		{
			Dictionary<string,string> values = new Dictionary<string,string>();
			string[] events = new string[5] {"data-event","data-close","data-url","data-window","data-data"};
			string key;
			
			int i = events.Length;
			while (--i >= 0)
			{
				key = events[i];
				values[key] = configureEvent(element, key);
				key += "-tray";
				values[key] = configureEvent(element, key);
			}
			
			return values;
		}

		/// <summary>
		/// An empty event name raises nothing. Data is attached only when non-empty.
		/// </summary>
		private void processDataEvent(string eventName, string data)
		{
			if (eventName!=null && eventName.Length > 0) {
				if (data != null && data.Length > 0)
					OnResult(this, new InformerEventArgs(eventName, data));
				else
					OnResult(this, new InformerEventArgs(eventName));
			}
		}
		#endregion
		
		#region Browser
		/// <summary>
		///  Определение браузера по умолчанию
		/// </summary>
		/// <returns>string</returns>
		private static string getDefaultBrowser() {
			// Detect default browser
			string result = string.Empty;
			// Reads the ProgId of the user's http association and maps known substrings to process
			// names. An unrecognised ProgId is returned unchanged. A missing key or value throws
			// and yields "".
			RegistryKey key = null;
			try
			{
				key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\http\\UserChoice");
				result = key.GetValue("Progid").ToString();

				if (result.Contains("Chrome"))
					result = "chrome";
				else if (result.Contains("Firefox"))
					result = "firefox";
				else if (result.Contains("IE"))
					result = "iexplore";
				else if (result.Contains("Opera"))
					result = "opera";
			}
			catch
			{
				result = "";
			}
			finally
			{
				if (key != null)
					key.Close();
			}
			return result;
		}

		/// <summary>
		/// Определить путь к браузеру по имени процесса
		/// </summary>
		/// <param name="processName">имя процесса</param>
		/// <returns>string путь к процессу</returns>
		private static string getBrowserPathByProcessName(string processName) {
			// Takes the first running process of that name and the file of its first module. No
			// process, or any failure reading modules, yields "".
			try
			{
				Process[] p = Process.GetProcessesByName(processName);
				if (p.Length < 1)
					return string.Empty;
				
				string fileName = p[0].Modules[0].FileName;
				if (fileName.Length < 1)
					return string.Empty;
				
				return fileName;
			}
			catch (Exception ex)
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Определить путь к браузеру по его имени в реестре
		/// </summary>
		/// <param name="browser">имя браузера</param>
		/// <returns>string путь из реестра</returns>
		private static string getBrowserPathFromRegistry(string browser) {
			string result;
			RegistryKey key = null;
			try
			{
				// Reads the default value of the App Paths key for "<name>.exe". A missing key
				// makes GetValue throw, which yields "".
				key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + browser + ".exe");
				result = key.GetValue(null).ToString();
			}
			catch
			{
				result = "";
			}
			finally
			{
				if (key != null)
					key.Close();
			}
			
			return result;
		}

		/// <summary>
		/// Определить путь к браузеру
		/// </summary>
		/// <param name="browser">имя браузера</param>
		/// <returns>string full path to browser</returns>
		private static string getBrowserPath(string browser) {
			// A running instance's path is preferred; the registry is the fallback.
			string path = getBrowserPathByProcessName(browser);
			if (path.Length < 1) {
				path = getBrowserPathFromRegistry(browser);
			}
			return path;
		}

		/// <summary>
		/// Запуск открытия браузера c заданными параметрами
		/// </summary>
		private static Process startBrowser(string browser, string url, Dictionary<string,Object> parameters)
		{
			// настройки запуска процесса
			Process PROC = new Process();
			// Defaults: minimized window, the resolved path, and the bare URL as the argument. The
			// switch overrides these per browser name.
			PROC.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
			PROC.StartInfo.FileName = getBrowserPath(browser);
			PROC.StartInfo.Arguments = url;

			string browserName = browser;

			switch (browser)
			{
				case "chrome":
					PROC.StartInfo.Arguments = url + " --new-window";
					break;
				case "firefox":
					PROC.StartInfo.Arguments = "-new-window " + url;
					break;
				case "iexplore":
					// If the environment variable is missing, the path found by getBrowserPath is
					// kept.
					string path1 = System.Environment.GetEnvironmentVariable("PROGRAMFILES(x86)");
					if (path1 == null)
						break;
					path1 += @"\Internet Explorer\iexplore.exe";
					PROC.StartInfo.FileName = path1;
					break;
				case "yabrowser":
					string path = System.Environment.GetEnvironmentVariable("LOCALAPPDATA"); //"%localappdata%"
					if (path==null)
						break;
					path += "\\Yandex\\YandexBrowser\\Application\\browser.exe";
					PROC.StartInfo.FileName = path;
					PROC.StartInfo.Arguments = url + " --new-window";
					break;
				case "edge":
					// fix opens only if tray icon is visible
					PROC.StartInfo.FileName = @"c:\windows\system32\cmd.exe";
					// Launches through cmd's start with a protocol URI. Quotes in the URL become
					// %22 so they cannot end the quoted argument.
					PROC.StartInfo.Arguments = "/c start \"\" \"microsoft-edge:" + url.Replace("\"", "%22") + "\"";
					break;
			}

			Log.WriteDebug("Process.StartInfo.FileName=" + PROC.StartInfo.FileName);
			Log.WriteDebug("Process.StartInfo.Arguments=" + PROC.StartInfo.Arguments);
			// With no executable path, the URL goes straight to Process.Start, and the window
			// search below is skipped.
			if (PROC.StartInfo.FileName.Length < 1) {
				return Process.Start(url);
			}

			// Snapshot of windows that already exist, so the wait loop only accepts a window
			// created by this launch.
			List<IntPtr> oldHandlers = new List<IntPtr>();
			foreach (Process p in Process.GetProcessesByName(browser))
				oldHandlers.AddRange(EnumerateProcessWindowHandles(p));

			PROC.Start();

			// Waiting happens only for target:window and only for the three browser names checked
			// below; every other case returns the launched process at once.
			if (!parameters.ContainsKey("target"))
				return PROC;
			
			if (!parameters["target"].Equals("window"))
				return PROC;
			
			// из-за того, что chrome с параметрами не запускается, делаем костыли с поиском браузера
			if (!browser.Equals("chrome") && !browser.Equals("firefox") && !browser.Equals("iexplore"))
				return PROC;
			
			// Polls every 100 ms for up to 15 passes. A candidate is a new, titled window that is
			// its process's main window. The first sighting records the handle. Each later pass
			// seeing the same handle raises stableCounter, and a third repeat accepts it. That
			// process, not necessarily the launched one, is returned so its main window can be
			// positioned.
			IntPtr prevHandler = IntPtr.Zero;
			int stableCounter = 0;
			// counter for infinite attempt break
			int attemptCounter = 0;
			bool found = false;
			// ждем пока появится и стабилизируется окно/вкладка браузера
			while (true)
			{
				foreach (Process p in Process.GetProcessesByName(browserName)) {
					List<IntPtr> handles = (List<IntPtr>) EnumerateProcessWindowHandles(p);
					if (handles.Count > 0) {
						foreach (IntPtr handle in handles)
						{
							int length = InformerForm.GetWindowTextLength(handle);
							if (!oldHandlers.Contains(handle) && length > 0 && p.MainWindowHandle == handle)
							{
								if (prevHandler != handle)
								{
									// reset prev window handle stable counter
									prevHandler = handle;
									stableCounter = 0;
									// Only the inner handle loop is left; the search moves on to
									// the next process.
									break;
								}
								else
								{
									// add stable handle counter
									stableCounter++;
									if (stableCounter >= 3)
									{
										found = true;
										PROC = p;
										break;
									}
								}
							}
						}
						if (found)
							break;
					}
				}
				if (found)
					break;
				attemptCounter++;
				if (attemptCounter >= 15)
					break;
				System.Threading.Thread.Sleep(100);
			}
			
			return PROC;
		}
		
		/// <summary>
		/// Запуск открытия сайта в браузере
		/// </summary>
		private void openBrowser(string url, Dictionary<string,Object> options) {
			// Определяем браузер по умолчанию
			string userAgent;
			// A "user_agent" setting names the browser directly and skips registry detection. An
			// empty result opens nothing.
			if (this.configuration.ContainsKey("user_agent"))
				userAgent = (string) this.configuration["user_agent"];
			else
				userAgent = InformerForm.getDefaultBrowser();
			
			if (userAgent.Length > 0) {
				Process browserProcess = InformerForm.startBrowser(userAgent, url, options);
				if (!options.ContainsKey("target"))
					return;
				
				if (!options["target"].Equals("window"))	// если опция задано не для открытия окна браузера
					return;

				// если нет опций, определяющих позиции по отношению к форме-оповещению
				if (!options.ContainsKey("width") && !options.ContainsKey("hegiht")) {
					// parseWindowOptions adds left, top, width and height together whenever either
					// size is present, so the else branch finds all four keys.
					ShowWindow(browserProcess.MainWindowHandle, 3); // разворачиваем окно SW_SHOWMAXIMIZED = 3
				} else {
					ShowWindow(browserProcess.MainWindowHandle, 9); // восстанавливаем окно SW_RESTORE = 9
					// set new window position and size
					SetWindowPos(browserProcess.MainWindowHandle, new IntPtr(-1), (int)options["left"], (int)options["top"], (int)options["width"], (int)options["height"], 0);
					// remove topmost state
					SetWindowPos(browserProcess.MainWindowHandle, new IntPtr(-2), 0, 0, 0, 0, 3);
				}
			}
		}
		#endregion

		/// <summary>
		///  Текстовый размер в число
		/// </summary>
		/// <param name="type">string тип высота или ширина</param>
		/// <param name="size">string размер</param>
		/// <returns>int размер в пикселях, -1 - ошибка /0 - автомат</returns>
		static private int windowStringSizeToInt(string type, string size)
		{
			if (size.Contains("%")) {
				// в процентах
				System.Drawing.Size screenSize = SystemInformation.PrimaryMonitorSize;
				int percent = Convert.ToInt32(new System.Text.RegularExpressions.Regex(@"\D").Replace(size,""),10);
				if (percent >= 100) {
					switch (type) {
						case "width":
							return screenSize.Width;
						case "height":
							return screenSize.Height;
						default:
							return -1;
					}
				} else if (percent > 0 && percent < 100) {
					if (type.Equals("width"))
						return (int)Math.Ceiling((screenSize.Width / 100d) * percent);
					else if (type.Equals("height"))
						return (int)Math.Ceiling((screenSize.Height / 100d) * percent);
				} else if (percent<=0) {
					return 0;
				}
			} else {
				return Convert.ToInt32(new System.Text.RegularExpressions.Regex(@"\D").Replace(size,""),10);
			}
			return -1;
		}
		
		/// <summary>
		/// Парсинг строки с размерами окна. Пример: "target:window;width:100%;height:500px;"
		/// </summary>
		/// <param name="optionsString">Строка текстовых опций</param>
		/// <returns>Dictionary</returns>
		static private Dictionary<string, Object> parseWindowOptions(string optionsString)
		{
			Dictionary<string, object> result = new Dictionary<string,object>();
			string[] options = optionsString.Replace(" ","").Split(';');
			string[] keyValue = new string[2];
			int intSize;
			foreach (string currentOption in options)
			{
				try
				{
					// Spaces were already removed. An empty or colon-less segment either matches
					// no key or throws on keyValue[1], and is skipped.
					keyValue = currentOption.Trim().Split(':');
					if (keyValue[0].Equals("target")) {
						result.Add(keyValue[0], keyValue[1]);
					} else if (keyValue[0].Equals("width") || keyValue[0].Equals("height")) {
						intSize = windowStringSizeToInt(keyValue[0], keyValue[1]);
						if (intSize != -1)
							result.Add(keyValue[0], intSize);
					}
				}
				catch
				{
				}
			}
			
			// A lone width or height is paired with the full screen size in the other dimension.
			if (result.ContainsKey("width") && !result.ContainsKey("height")) {
				result.Add("height", windowStringSizeToInt("height", "100%"));
			}
			
			if (result.ContainsKey("height") && !result.ContainsKey("width")) {
				result.Add("width", windowStringSizeToInt("width", "100%"));
			}
			
			if (result.ContainsKey("width")) {
				// Высчитываем смещение для центрирования на экране
				int screenHeight = windowStringSizeToInt("height", "100%");
				int screenWidth = windowStringSizeToInt("width", "100%");
				
				int left = (int) Math.Ceiling(((screenWidth-(int)result["width"]) / 2d));
				int top = (int) Math.Ceiling(((screenHeight-(int)result["height"]) / 2d));
				
				result.Add("left", left);
				result.Add("top", top);
			}
			
			return result;
		}
		
		/// <summary>
		/// A relative string makes the Uri constructor throw. It is then retried with the
		/// configured "url" prefixed by plain concatenation, with no separator added. Only absolute
		/// http/https URIs are opened; anything else is logged.
		/// </summary>
		private void processDataUrl(string url, string windowOptions)
		{
			if (url!=null && url.Length>0) {
				Uri uriAttempt;
				try {
					uriAttempt = new Uri(url);
				} catch {
					if (this.configuration.ContainsKey("url")) {
						// Где-то в процессе сюда может прибыть относительный URL
						try {
							uriAttempt = new Uri(this.configuration["url"] + url);			
						} catch {
							// hide invalid url errors
							return;
						}
					} else {
						return;
					}
				}
				if (!uriAttempt.IsAbsoluteUri
					|| (uriAttempt.Scheme != Uri.UriSchemeHttp && uriAttempt.Scheme != Uri.UriSchemeHttps)) {
					Log.WriteError("Unsupported url scheme: " + url);
					return;
				}
				openBrowser(uriAttempt.AbsoluteUri, parseWindowOptions(windowOptions));
			}
		}
		
		/// <summary>
		/// Any non-empty value closes the form after raising "close".
		/// </summary>
		private void processDataClose(string value)
		{
			if (value!=null && value.Length > 0) {
				OnResult(this, new InformerEventArgs("close"));
				this.Close();
			}
		}

		/// <summary>
		/// A left click resolves the element under the mouse. The key path resolves the element
		/// whose id is given by the sender's data-enter attribute. Any exception reports "error"
		/// and closes the form.
		/// </summary>
		private void browserDocumentClick(object sender, HtmlElementEventArgs args)
		{
			try
			{
				// process click event
				if (args.MouseButtonsPressed == MouseButtons.Left) {
					processDocumentClick(browser.Document.GetElementFromPoint(args.ClientMousePosition));
				} else if (args.KeyPressedCode == 13) {
					processDocumentClick(browser.Document.GetElementById(((HtmlElement)sender).GetAttribute("data-enter")));
				}
			}
			catch (Exception ex) {
				if (OnResult != null)
					OnResult(this, new InformerEventArgs("error", ex.ToString()));
					
				this.Close();
			}
		}

		/// <summary>
		/// The order is event, then URL, then close, each main variant before its tray variant.
		/// OnResult and the browser launch therefore run before a data-close shuts the form.
		/// </summary>
		private void processDocumentClick(HtmlElement element) {
			if (element == null)
				return;
			
			Dictionary<string,string> events = getEvents(element);
			
			processDataEvent(events["data-event"], events["data-data"]);
			processDataEvent(events["data-event-tray"], events["data-data-tray"]);
			
			processDataUrl(events["data-url"], events["data-window"]);
			processDataUrl(events["data-url-tray"], events["data-window-tray"]);
			
			processDataClose(events["data-close"]);
			processDataClose(events["data-close-tray"]);
		}
	}
}
