/*
 * Hosts an HTML page in the form's web browser for adding or editing an account, and relays
 * account events from the program to that page as JSON strings. Incoming event objects carry an
 * Action or AccountErrorExceptionType name plus a GuiQueryID. These are parsed into enums, mapped
 * to a reply with user-facing Russian text, serialised and passed to page script functions. The
 * three Emit paths marshal to the UI thread with Invoke and call the page only when the window
 * handle exists and the document has loaded; otherwise the event is dropped. The page calls back
 * through the GuiGateway set as its scripting object, while the save and close buttons hand their
 * work to page script.
 */
using System;
using System.Windows.Forms;
using Lib;
using System.IO;
using Json;

namespace Launcher.Forms
{
    /// <summary> Окно редактирования аккаунта. </summary>
    public class AddEditAccountForm : TemplateForm
    {
        #region Константы ошибки
        // Для аккаунта уже есть запрашиваемый sid.
        private const string ACCOUNT_ALREADY_EXIST = "Указанный аккаунт уже добавлен или находится в процессе добавления.";
        /// <summary>
        /// Success text for options or SID updates; a newly created account gets its own inline
        /// text instead.
        /// </summary>
        private const string ACCOUNT_UPDATED = "Данные аккаунта обновлены";
        private const string ERROR = "Произошла ошибка";
        private const string ERROR_AUTH = "Ошибка при выполнении аутентификации";
        private const string ERROR_PASSPHRASE_AUTH = "Ошибка при выполнении аутентификации по паролю. ";
        private const string ERROR_CERTIFICATE_AUTH = "Ошибка при выполнении аутентификации по сертификату. ";
        private const string ERROR_WEB_EXCEPTION = "Ошибка веб-запроса. Проверьте правильность ввода адреса сайта и/или ваше сетевое подключение.";
        private const string ERROR_INITIALIZE_ACCOUNT = "Произошла ошибка в процессе инициализации аккаунта. Подробности в файле логирования.";
        // Если указанный адрес некорректен.
        private const string ERROR_BAD_URL = "Проверьте правильность ввода адреса сайта.";
        private const string ERROR_BAD_LOGIN_PASSPHRASE = "Проверьте правильность ввода логина и пароля.";
        // Если не удалось получить список сертификатов.
        private const string ERROR_LOAD_CERTIFICATE = "Ошибка при получении списка сертификатов.";
        // Если выбран недействительный сертификат.
        private const string ERROR_INVALID_CERTIFICATE = "Сертификат не действителен.";
        /// <summary>
        /// Shown when the error type is UpdateOptionsFailed.
        /// </summary>
        private const string ERROR_UPD_OPTIONS_FAILED = "Не удалось обновить данные для аккаунта";
        #endregion

        private System.ComponentModel.IContainer components;

        /// <summary> Вывод ошибки при выполнении действия с аккаунтом. </summary>
        /// <param name="eventInfo">Ошибка.</param>
        public void EmitAccountActionError(JsonObject eventInfo)
        {
            try
            {
                // If the error type cannot be parsed, the builder returns an empty object, and
                // that object is still serialised and sent to the page.
                var jsonForGUI = _BuildJsonForGUIOnError(eventInfo);
                var errorInfo = _ConvertJsonObjectToString(jsonForGUI);
                // Invoke throws if the window handle does not exist yet, so events arriving before
                // then are silently lost. Invoke is synchronous, so the calling thread waits until
                // the UI thread has run the script.
                if (this.IsHandleCreated)
                {
                    this.Invoke(new EventHandler((s,e) =>
                                                 {
                                                     // DocumentLoaded is read inside the delegate, on the
                                                     // UI thread, at the moment the script would run.
                                                     if (this.DocumentLoaded)
                                                     {
                                                         Log.WriteDebug(errorInfo);
                                                         webBrowser.Document.InvokeScript("accountActionError",
                                                                                    new string[] { errorInfo });
                                                     }
                                                 }
                                                 )
                          );
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
        }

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
        /// Save button anchored top-right in the header panel. Its click asks the page to save
        /// through saveSettings.
        /// </summary>
        private EllipseButton saveButton;

        /// <summary>
        /// Требуемый метод для поддержки конструктора — не изменяйте 
        /// содержимое этого метода с помощью редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.saveButton = new EllipseButton();
            this.headerPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // headerPanel
            // 
            this.headerPanel.Controls.Add(this.saveButton);
            this.headerPanel.Size = new System.Drawing.Size(550, 40);
            // 
            // saveButton
            // 
            this.saveButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.saveButton.AutoEllipsis = true;
            this.saveButton.BackColor = System.Drawing.Color.White;
            this.saveButton.BorderRadius = 20;
            this.saveButton.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(112)))), ((int)(((byte)(51)))));
            this.saveButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.saveButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(253)))), ((int)(((byte)(236)))), ((int)(((byte)(217)))));
            this.saveButton.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.saveButton.Location = new System.Drawing.Point(425, 8);
            this.saveButton.Name = "saveButton";
            this.saveButton.OuterColor = System.Drawing.Color.FromArgb(((int)(((byte)(7)))), ((int)(((byte)(54)))), ((int)(((byte)(82)))));
            this.saveButton.Size = new System.Drawing.Size(90, 24);
            this.saveButton.TabIndex = 1;
            this.saveButton.TabStop = false;
            this.saveButton.Text = "Сохранить";
            this.saveButton.UseVisualStyleBackColor = false;
            this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
            // 
            // AddEditAccountForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(550, 275);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "AddEditAccountForm";
            this.headerPanel.ResumeLayout(false);
            this.headerPanel.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        public AddEditAccountForm(GuiGateway gui_gateway)
            : base(gui_gateway)
        {
            InitializeComponent();

            headerPanel.CaptionText = "Подключение";
            headerPanel.SetCaptionLabelAutoSize(true);
            // Closing from the header goes through OnFormClose, which lets the page's
            // windowClosing handle it instead of closing the form directly.
            headerPanel.CloseButtonClicked += this.OnFormClose;

            // The gateway becomes the page's window.external. It is set before navigation so
            // scripts on the loaded page can reach it.
            this.webBrowser.ObjectForScripting = gui_gateway;
            var htmlPath = Path.Combine(LauncherService.ResourcesPath(), @"TORVOVIAPlugin\AddEditAccountForm\AddEditAccountForm.html");
            if (File.Exists(htmlPath))
                this.webBrowser.Navigate(htmlPath);
            else
            {
                Log.WriteError("Не удалось загрузить html-страницу для AddEditAccountForm по пути " + htmlPath);
                // The fallback page still defines windowClosing, calling hideAddEditAccountWindow
                // on the gateway, so closing from the header keeps working when the real page is
                // missing.
                this.webBrowser.DocumentText = "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\"><html><head><script type=\"text/javascript\">function windowClosing() { window.external.hideAddEditAccountWindow() }</script></head><body>Can't load gui</body></html>";
            }
        }

        /// <summary>
        /// Passes the caller's string unchanged to the page's certificateAdded function. Nothing is
        /// sent before the handle exists or the page has loaded.
        /// </summary>
        public void EmitCertificateAdded(string certificateInfo)
        {
            try
            {
                if (this.IsHandleCreated)
                {
                    this.Invoke(new EventHandler((s,e) =>
                                                 {
                                                     if (this.DocumentLoaded)
                                                     {
                                                         Log.WriteDebug(certificateInfo);
                                                         webBrowser.Document.InvokeScript("certificateAdded",
                                                                                    new string[] { certificateInfo });
                                                     }
                                                 }
                                                 )
                         );
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
        }

        /// <summary> Обработчик собятия AccountUpdatedEvent. </summary>
        internal void AccountUpdated(JsonObject eventInfo)
        {
            try
            {
                // Enum.Parse is case-sensitive and throws for a name outside AccountAction; a
                // non-string Action value makes the cast throw. Either ends in the catch below
                // with nothing sent.
                var accountAction = (AccountAction)Enum.Parse(typeof(AccountAction), ((JsonString)eventInfo["Action"]).Value);

                // Only creation, options update and SID update produce a reply. Every other
                // action, GetSIDForVersion included, is ignored here without logging.
                switch (accountAction)
                {
                    case AccountAction.AccountCreated:
                    case AccountAction.AccountOptionsUpdated:
                    case AccountAction.AccountSidUpdated:
                        _EmitAccountActionSucceeded(eventInfo);
                        break;
                }

            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
        }

        private void OnFormClose(object sender, EventArgs e)
        {
            try
            {
                // With a loaded page, closing is delegated to its windowClosing script and the
                // form is not hidden here. Otherwise the form is hidden, not closed, so the form
                // object is kept rather than disposed.
                if (DocumentLoaded)
                {
                    Log.WriteDebug("Форма закрывается");
                    webBrowser.Document.InvokeScript("windowClosing");
                }
                else
                {
                    this.Hide();
                }
            }
            catch (Exception exc)
            {
                Log.WriteError("Ошибка при закрытии формы: " + exc);
            }
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Without a loaded page the click does nothing.
                if (DocumentLoaded)
                {
                    Log.WriteDebug("Сохранение настроек");
                    webBrowser.Document.InvokeScript("saveSettings");
                }
            }
            catch (Exception exc)
            {
                Log.WriteError("Ошибка: " + exc);
            }
        }

        #region Приватные методы
        /// <summary>
        /// Maps the error type name in eventInfo to user-facing text and pairs it with the
        /// request's GuiQueryID. For example, AccountErrorExceptionType BadUrl yields errorInfo set
        /// to ERROR_BAD_URL's text. On an exception the partly built object is returned: empty if
        /// the type name fails to parse, or errorInfo alone if GuiQueryID cannot be read.
        /// </summary>
        private JsonObject _BuildJsonForGUIOnError(JsonObject eventInfo)
        {
            string errorInfo; 
            var jsonForGui = new JsonObject();
            try
            {
                var accountErrorExceptionType = (AccountErrorExceptionType) Enum.Parse(typeof (AccountErrorExceptionType),
                                                                                       ((JsonString)eventInfo["AccountErrorExceptionType"]).Value);

                switch (accountErrorExceptionType)
                {
                    case AccountErrorExceptionType.BLResponseBadLoginPassword:
                        errorInfo = ERROR_BAD_LOGIN_PASSPHRASE;
                        break;
                    case AccountErrorExceptionType.CertificateLoadException:
                        errorInfo = ERROR_LOAD_CERTIFICATE;
                        break;
                    case AccountErrorExceptionType.BLResponseBadCertificate:
                        errorInfo = ERROR_INVALID_CERTIFICATE;
                        break;
                    case AccountErrorExceptionType.WebException500AccessDeniedByIP:
                        errorInfo = "Доступ запрещен. Текущий IP-адрес заблокирован.";
                        break;
                    case AccountErrorExceptionType.WebException500UserBanned:
                        errorInfo = "Доступ запрещен. Текущий пользователь заблокирован.";
                        break;
                    case AccountErrorExceptionType.BLWebException:
                        errorInfo = ERROR_WEB_EXCEPTION;
                        break;
                    case AccountErrorExceptionType.BadUrl:
                        errorInfo = ERROR_BAD_URL;
                        break;
                    // Missing credentials and a BLResponseBadUak reply both show the same generic
                    // authentication text.
                    case AccountErrorExceptionType.NoCredentials:
                    case AccountErrorExceptionType.BLResponseBadUak:
                        errorInfo = ERROR_AUTH;
                        break;
                    case AccountErrorExceptionType.InitializeError:
                        errorInfo = ERROR_INITIALIZE_ACCOUNT;
                        break;
                    case AccountErrorExceptionType.UpdateOptionsFailed:
                        errorInfo = ERROR_UPD_OPTIONS_FAILED;
                        break;
                    // Reached for enum values not listed above. A name that is not a member never
                    // gets here, because Enum.Parse throws first.
                    default:
                        errorInfo = ERROR;
                        break;
                }

                jsonForGui.Add("errorInfo", errorInfo);
                jsonForGui.Add("guiQueryID", ((JsonString)eventInfo["GuiQueryID"]).Value);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
            return jsonForGui;
        }

        /// <summary>
        /// Returns null for actions with no success reply; for those it sends an
        /// InitializeError to the page instead.
        /// </summary>
        private JsonObject _BuildJsonForGUIOnSucceed(AccountAction accountAction, string guiQueryID)
        {
            JsonObject jsonForGui = new JsonObject();
            // Added before the switch, so every non-null result carries the request's ID.
            jsonForGui.Add("guiQueryID", guiQueryID);

            switch (accountAction)
            {
                case AccountAction.AccountOptionsUpdated:
                case AccountAction.AccountSidUpdated:
                    jsonForGui.Add("isAccountUpdated", true);
                    // Update replies carry the "data updated" text, with isAccountUpdated true.
                    jsonForGui.Add("textForGUIIfAccountUpdated", ACCOUNT_UPDATED);
                    break;
                case AccountAction.AccountCreated:
                    jsonForGui.Add("isAccountUpdated", false);
                    jsonForGui.Add("textForGUIIfAccountUpdated", "Аккаунт добавлен");
                    break;
                // GetSIDForVersion gets an object holding only guiQueryID, with no
                // isAccountUpdated or text fields.
                case AccountAction.GetSIDForVersion:
                    break;
                default:
                    // For any other action the method returns null, so no success reply is sent.
                    // An InitializeError carrying the same GuiQueryID is emitted instead, so the
                    // page still gets a reply for that request.
                    jsonForGui = null;

                    var jsonForEmit = new JsonObject();
                    jsonForEmit.Add("AccountErrorExceptionType", AccountErrorExceptionType.InitializeError.ToString());
                    jsonForEmit.Add("GuiQueryID", guiQueryID);

                    EmitAccountActionError(jsonForEmit);

                    break;
            }
            return jsonForGui;
        }

        private String _ConvertJsonObjectToString(JsonObject jo)
        {
            // The writer is disposed by the using block after its text has been taken.
            using (var writer = new JsonWriter())
            {
                jo.Write(writer);
                return writer.ToString();
            }
        }

        /// <summary> Вывод события успешного выполнения действия с аккаунтом. </summary>
        /// <param name="eventInfo">Событие.</param>
        private void _EmitAccountActionSucceeded(JsonObject eventInfo)
        {
            JsonObject jsonObject = null;
            try
            {
                // The action is parsed again from eventInfo rather than passed in by
                // AccountUpdated. A parse failure leaves jsonObject null.
                AccountAction accountAction = (AccountAction)Enum.Parse(typeof(AccountAction), ((JsonString)eventInfo["Action"]).Value);
                jsonObject = _BuildJsonForGUIOnSucceed(accountAction, ((JsonString)eventInfo["GuiQueryID"]).Value);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
            // Null means either a parse failure or that _BuildJsonForGUIOnSucceed has already sent
            // an error for this request, so nothing more is sent.
            if (jsonObject == null)
            {
                return;
            }

            // Serialisation runs outside the try, so an exception here propagates to
            // AccountUpdated, whose catch logs it.
            var isOKInfo = _ConvertJsonObjectToString(jsonObject);
            try
            {
                if (this.IsHandleCreated)
                {
                    this.Invoke(new EventHandler((s, e) =>
                                                     {
                                                         if (this.DocumentLoaded)
                                                         {
                                                             Log.WriteDebug(isOKInfo);
                                                             webBrowser.Document.InvokeScript("accountActionSucceeded",
                                                                                              new string[] {isOKInfo});
                                                         }
                                                     }
                                     )
                        );
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
        }
        #endregion


    }
}
