/*
 * Shows an HTML page in the form's web browser for choosing a signing key, and feeds it data
 * pushed by the program: the crypto provider list, the list of valid certificates, or an error.
 * Each Emit method marshals to the UI thread with Invoke and calls a page script function with one
 * string argument. It does so only when the window handle exists and the page has loaded. Errors
 * arrive as ErrorCodes values and reach the page as JSON holding the matching Russian text in
 * errorText. The page calls back through the GuiGateway set as its scripting object, and the
 * header close button closes the form outright.
 */
using System;
using System.Windows.Forms;
using Lib;
using System.IO;
using System.Windows;
using Json;
using System.Drawing;

namespace Launcher.Forms
{
    /// <summary> Окно выбора сертификата. </summary>
    public class CertificateForm : TemplateForm
    {
        private const string ERROR_BAD_URL = "Ошибка в указании адреса сайта. Проверьте правильность ввода.";
        private const string ERROR_NO_CERTIFICATE_TO_UPLOAD = "Не удалось сформировать список сертификатов для проверки на сервере";
        private const string ERROR_NO_CRYPTO_PROVIDER = "Не найдено установленных криптопровайдеров.";
        private const string ERROR_SERVER_REQUEST = "Произошла ошибка при обращении к серверу.";
        private const string ERROR_ACCESS_DENIED_BY_IP = "Доступ запрещен. Текущий IP-адрес заблокирован.";

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Error categories passed to EmitValidCertificateListError. Each named value maps to one
        /// of the message constants above.
        /// </summary>
        public enum ErrorCodes
        {
            BAD_URL,
            NO_CERTIFICATE_TO_UPLOAD,
            NO_CRYPTO_PROVIDER,
            SERVER_REQUEST,
            ACCESS_DENIED_BY_IP
        }

        public CertificateForm(GuiGateway gui_gateway) 
            : base(gui_gateway)
        {
            InitializeComponent();

            headerPanel.CaptionText = "Выберите ключ электронной подписи";
            headerPanel.SetCaptionLabelAutoSize(true);
            // The header close button closes this form directly, without consulting the page.
            headerPanel.CloseButtonClicked += closeButtonClick;

            // Set before navigation so the page's window.external calls reach the gateway.
            webBrowser.ObjectForScripting = gui_gateway;
            var htmlPath = Path.Combine(LauncherService.ResourcesPath(), @"TORVOVIAPlugin\CertificateForm\CertificateForm.html");
            if (File.Exists(htmlPath))
                webBrowser.Navigate(htmlPath);
            else
            {
                Log.WriteError("Не удалось загрузить html-страницу для CertificateForm по пути " + htmlPath);
                // The fallback page has no script, so the page functions the Emit methods call are
                // not defined in it.
                webBrowser.DocumentText = "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\"><html><body>Can't load gui</body></html>";
            }            
        }

        private void closeButtonClick(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Passes the providers string unchanged to providerListReceived. Calls made before the
        /// handle exists or the page loads are dropped, and Invoke blocks the caller until the UI
        /// thread has run the script.
        /// </summary>
        public void EmitProviderList(string providers)
        {
            try
            {
                if (this.IsHandleCreated)
                {
                    this.Invoke(new EventHandler((s, e) =>
                            {
                                if (this.DocumentLoaded)
                                {
                                    Log.WriteDebug(providers);
                                    webBrowser.Document.InvokeScript("providerListReceived", new string[] { providers });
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

        /// <summary>
        /// Same pattern for validCertificateListGot, forwarding the caller's string unchanged.
        /// </summary>
        public void EmitValidCertificateListGot(string extCertificateInfo)
        {
            try
            {
                if (this.IsHandleCreated)
                {
                    this.Invoke(new EventHandler((s, e) =>
                            {
                                if (this.DocumentLoaded)
                                {
                                    Log.WriteDebug(extCertificateInfo);
                                    webBrowser.Document.InvokeScript("validCertificateListGot", new string[] { extCertificateInfo });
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

        public void EmitValidCertificateListError(ErrorCodes errorCode)
        {
            string errorText;
            // The text is chosen on the calling thread. The default case only catches values
            // outside the five named codes, such as (ErrorCodes)7, which get the generic text.
            switch(errorCode)
            {
                case ErrorCodes.NO_CERTIFICATE_TO_UPLOAD:
                    errorText = ERROR_NO_CERTIFICATE_TO_UPLOAD;
                    break;
                case ErrorCodes.SERVER_REQUEST:
                    errorText = ERROR_SERVER_REQUEST;
                    break;
                case ErrorCodes.BAD_URL:
                    errorText = ERROR_BAD_URL;
                    break;
                case ErrorCodes.NO_CRYPTO_PROVIDER:
                    errorText = ERROR_NO_CRYPTO_PROVIDER;
                    break;
                case ErrorCodes.ACCESS_DENIED_BY_IP:
                    errorText = ERROR_ACCESS_DENIED_BY_IP;
                    break;
                default:
                    errorText = "Ошибка.";
                    break;
            }
            try
            {
                if (this.IsHandleCreated)
                {
                    this.Invoke(new EventHandler((s, e) =>
                            {
                                if (this.DocumentLoaded)
                                {
                                    // The debug log records both the code name and the chosen
                                    // text.
                                    Log.WriteDebug(String.Format("{0}:{1}", errorCode, errorText));
                                    // The JSON is built inside the UI delegate, so it is built
                                    // only when it will be sent. For ACCESS_DENIED_BY_IP the page
                                    // receives an object whose errorText holds
                                    // ERROR_ACCESS_DENIED_BY_IP's text.
                                    var jo = new JsonObject();
                                    jo.Add("errorText", errorText);
                                    string extCertificateInfo;
                                    using(var writer = new JsonWriter())
                                    {
                                        jo.Write(writer);
                                        extCertificateInfo = writer.ToString();
                                    }
                                    webBrowser.Document.InvokeScript("validCertificateListError", new string[] { extCertificateInfo });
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
        /// Требуемый метод для поддержки конструктора — не изменяйте 
        /// содержимое этого метода с помощью редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // headerPanel
            // 
            this.headerPanel.Size = new System.Drawing.Size(634, 40);
            // 
            // CertificateForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(634, 234);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.MinimumSize = new System.Drawing.Size(500, 200);
            this.Name = "CertificateForm";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
