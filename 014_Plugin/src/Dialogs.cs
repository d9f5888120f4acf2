/*
 * Shows a Windows file picker on its own STA thread and hands the chosen paths back
 * asynchronously, tagged with a GUID that the caller receives at once. Each picker is owned by a
 * small off-screen proxy form, which gives the dialog a taskbar entry and a window that can be
 * raised. The proxy's handle, guarded by a lock, allows one picker at a time. A second request
 * only raises the open picker and never produces a result for its GUID.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;

using Lib;
using Json;

namespace Plugin
{
    public class Dialogs : ISBISPlugin
    {
        #region Delegates definations
        private delegate void BringToFrontCallback();
        #endregion
        #region Private constants
        private const string OPEN_FILE_DIALOG_RESULT = "openFileDialogResult";
        #endregion
        #region Private fields
        private Form proxyWindowOpenFileDialog;
        private string PROXY_WINDOW_CAPTION = Application.ProductName + " - выбор файлов";
        private IntPtr proxyWindowOpenFileDialogHandle = IntPtr.Zero;
        private object proxyWindowOpenFileDialogLockObject = new object();
        #endregion

        /// <summary>
        /// Params is ignored; the plugin keeps no configuration.
        /// </summary>
        public Dialogs(JsonObject Params)
        {
        }

        #region Dialog works

        /// <summary>
        ///   Функция выводит диалог выбора файла. Выбранные файлы передаются через событие openFileDialogResult.
        /// </summary>
        /// <param name = "multiple">Если true - можно выбрать несколько файлов.</param>
        /// <returns>GUID диалога.</returns>
        public string openFileDialog(bool multiple = false) {
            // An empty root folder leaves InitialDirectory blank and an empty extension array
            // gives the bare "All files" filter.
            return this.openFileDialog("", new string[] {  }, multiple);
        }

        /// <summary>
        ///   Функция выводит диалог выбора файла. Выбранные файлы передаются через событие openFileDialogResult.
        /// </summary>
        /// <param name = "extension">Фильтер файлов. Возможные значения: doc, docx, xls, xlsx, ppt, pptx, rtf, pdf, txt, image, html, htm, audio.</param>
        /// <param name = "multiple">Если true - можно выбрать несколько файлов.</param>
        /// <returns>GUID диалога.</returns>
        public string openFileDialog(string[] extension, bool multiple = false) {
            return this.openFileDialog("", extension, multiple);
        }

        /// <summary>
        ///   Открывает диалог выбора файла.
        /// </summary>
        /// <param name = "rootFolder">Каталог, который будет открыт при открытии диалога.</param>
        /// <param name = "extension">Фильтер файлов. Возможные значения: doc, docx, xls, xlsx, ppt, pptx, rtf, pdf,  txt, image, html, htm, audio, video.</param>
        /// <param name = "multiple">Если true - можно выбрать несколько файлов.</param>
        /// <returns>GUID диалога.</returns>
        public string openFileDialog(string rootFolder, string[] extension, bool multiple = false) {
            // The GUID is returned before the user picks anything and is sent again with the
            // result, so the caller can match the two.
            Guid dlg_guid = Guid.NewGuid();

            // A separate thread keeps the modal dialog from blocking the caller; the dialog needs
            // a single-threaded apartment, set before Start.
            Thread thread_for_dlg = new Thread(delegate() {
                // A false return means another picker is already open, and this thread ends
                // without showing a dialog.
                if (CreateProxyWindowOpenFileDialog()) {
                    OpenFileDialog dlg = new OpenFileDialog();
                    dlg.Title = "Выберите файл";
                    dlg.Multiselect = multiple;
                    dlg.RestoreDirectory = false;
                    dlg.InitialDirectory = rootFolder;

                    if (extension.Length > 0) {
                        dlg.Filter = "";
                        string filter = "";

                        // Entries are joined with "|" into description/pattern pairs. For example,
                        // {"pdf","image"} gives "PDF|*.pdf|All Graphics Types|*.jpe;…" and then
                        // the trailing "All files" pair.
                        foreach (string ext in extension) {
                            if (filter.Length > 0) {
                                filter = filter + "|";
                            }
                            if (ext.Equals("image")) {
                                filter = filter + "All Graphics Types|*.jpe;*.jpg;*.jpeg;*.gif;*.png;*.bmp;*.ico;*.svg;*.svgz;*.tif;" + "*.tiff;*.pct;*.psd";
                            }
                            else if (ext.Equals("audio")) {
                                filter = filter + "All Audio Types|*.aac;*.aif;*.flac;*.m4a;*.m4b;*.mid;*.midi;*.mp3;*.mpa;*.mpc;*.oga;*.ogg;*.ra;*.ram;*.snd;*.wav;*.wma";
                            }
                            else if (ext.Equals("video")) {
                                filter = filter + "All Vidio Types|*.avi;*.divx;*.flv;*.m4v;*.mkv;*.mov;*.mp4;*.mpeg;*.mpg;*.ogm;*.ogv;*.rm;*.rmvb;*.smil;*.webm;*.wmv;*.xvid";
                            }
                            else {
                                filter = filter + ext.ToUpper() + "|*." + ext.ToLower();
                            }
                        }
                        dlg.Filter = dlg.Filter + filter + "|All files (*.*)|*.*";
                    }
                    else {
                        dlg.Filter = "All files (*.*)|*.*";
                    }
                    // The proxy form is the owner, so the dialog stays tied to that window. Cancel
                    // sends nothing, and the caller's GUID then gets no result.
                    if (dlg.ShowDialog(this.proxyWindowOpenFileDialog) == DialogResult.OK) {
                        JsonArray result = new JsonArray();
                        // In single mode FileName holds the one path, so the array always has one
                        // element there.
                        if (!multiple) {
                            result.Add(dlg.FileName);
                        }
                        else {
                            foreach (string filename in dlg.FileNames) {
                                result.Add(filename);
                            }
                        }
                        this.callJS("pluginsCallbackEvents", OPEN_FILE_DIALOG_RESULT, new object[] {  dlg_guid.ToString(), result });
                    }

                    // The proxy is closed whether the user picked or cancelled, which lets the
                    // next request open a picker.
                    this.CloseProxyWindowOpenFileDialog();
                }
            });

            thread_for_dlg.SetApartmentState(ApartmentState.STA);
            thread_for_dlg.Start();

            return dlg_guid.ToString();
        }

        /// <summary>
        /// Checking and creating under the same lock keeps two concurrent requests from both
        /// building a proxy. The handle, not the form reference, marks a picker as open.
        /// </summary>
        private bool CreateProxyWindowOpenFileDialog() {
            lock (this.proxyWindowOpenFileDialogLockObject) {
                if (this.proxyWindowOpenFileDialogHandle != IntPtr.Zero) {
                    // This form was made on another picker thread, so BringToFront marshals to
                    // that thread.
                    Helpers.SetWindowTop(this.proxyWindowOpenFileDialogHandle);
                    this.BringToFront();
                    return false;
                }

                this.proxyWindowOpenFileDialog = new Form();
                this.proxyWindowOpenFileDialog.Text = this.PROXY_WINDOW_CAPTION;
                this.proxyWindowOpenFileDialog.ShowIcon = false;
                this.proxyWindowOpenFileDialog.ShowInTaskbar = true;
                this.proxyWindowOpenFileDialog.StartPosition = FormStartPosition.Manual;
                // The position keeps the proxy window off-screen, while its taskbar entry and
                // caption remain visible.
                this.proxyWindowOpenFileDialog.Location = new Point(-200, -200);
                this.proxyWindowOpenFileDialog.Width = 100;
                this.proxyWindowOpenFileDialog.Height = 100;
                this.proxyWindowOpenFileDialog.Show();
                this.BringToFront();
                // The handle is stored last, after Show, and only then does the "already open"
                // check succeed for later calls.
                this.proxyWindowOpenFileDialogHandle = this.proxyWindowOpenFileDialog.Handle;
                return true;
            }
        }

        private void BringToFront() {
            // The form belongs to the picker thread; a call from any other thread is marshalled to
            // it with BeginInvoke.
            if (this.proxyWindowOpenFileDialog.InvokeRequired) {
                this.proxyWindowOpenFileDialog.BeginInvoke(new BringToFrontCallback(this.BringToFront));
            }
            else {
                // Setting TopMost and clearing it again brings the window above others without
                // leaving it pinned on top.
                this.proxyWindowOpenFileDialog.TopMost = true;
                this.proxyWindowOpenFileDialog.TopMost = false;
            }
        }

        /// <summary>
        /// Resetting the handle under the lock reopens the gate in CreateProxyWindowOpenFileDialog.
        /// </summary>
        private void CloseProxyWindowOpenFileDialog() {
            lock (this.proxyWindowOpenFileDialogLockObject) {
                this.proxyWindowOpenFileDialog.Close();
                this.proxyWindowOpenFileDialog.Dispose();
                this.proxyWindowOpenFileDialogHandle = IntPtr.Zero;
            }
        }
        #endregion
    }
}
