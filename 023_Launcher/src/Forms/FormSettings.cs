/*
 * Hosts the settings page in a web browser control and keeps it in step with the rest of the
 * launcher. The constructor loads the HTML page, or a stub page if the file is missing. When the
 * disk feature is on, it also subscribes to the global context's account events. Every push into
 * the page goes through the page's JavaScript functions, marshaled onto the UI thread with a
 * synchronous Invoke and skipped until the document is loaded. Closing by the user is turned into
 * a request to the page, so the form is hidden rather than destroyed.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Json;
using Launcher.Utilities;
using Lib;
using NormeVio.DomainModel;

namespace Launcher.Forms
{
  public partial class FormSettings: TemplateForm
  {
    #region Конструктор

    // ------------------------------------------------------------------------
    public FormSettings(GuiGateway gui_gateway) : base(gui_gateway)
    {
      InitializeComponent();

      // Если не вызовем CreateHandle - бывают странные глюки: изначально форма видимая и затем уже скрыта (и getVisible) возвращает true (хотя скрыта)
      CreateHandle();

      Text = "Настройки " + Application.ProductName;
      // The custom header panel shows this caption because the native title bar is removed in
      // CreateParams.
      headerPanel.CaptionText = Text;
      headerPanel.SetCaptionLabelAutoSize(true);
      headerPanel.CloseButtonClicked += OnFormClose;

      this.FormClosing += new FormClosingEventHandler(OnBeforFormClose);

      // объект, через который и будет идти взаимодействие с внешним миром из клиентской части
      webBrowser.ObjectForScripting = gui_gateway;


      if (IsWebBrowserAvailable())
      {
        string HtmlFile = Path.Combine(LauncherService.ResourcesPath(), @"TORVOVIAPlugin\SettingsForm\SettingsForm.html");
        if (File.Exists(HtmlFile) == true)
          webBrowser.Navigate(HtmlFile);
        else
        {
          Log.WriteError("Не удалось загрузить html-страницу для FormSettings по пути " + HtmlFile);
          // The fallback page still defines windowClosing, so the close path through
          // hideSettingsWindow keeps working even without the real GUI.
          webBrowser.DocumentText = "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\">" +
            "<html><head><script type=\"text/javascript\">" +
            "function windowClosing() { window.external.hideSettingsWindow() }</script></head><body>Can't load gui</body></html>";
        }
      } // if web_browser_available

      if (TORVOVIAPluginGlobalContext.Instance.TORVOVIADiskAllowed)
      {
        // Several different context events all map to the page's refreshAccount function; only
        // adding and deleting have dedicated page functions.
        TORVOVIAPluginGlobalContext.Instance.OnAddNewAccount += torvoviaDiskAccountID =>
        {
          _InvokeScript("needAddAccountDisk", torvoviaDiskAccountID);
        };

        TORVOVIAPluginGlobalContext.Instance.OnChangeSynsFolder += torvoviaDiskAccountID =>
        {
          _InvokeScript("refreshAccount", torvoviaDiskAccountID);
        };

        TORVOVIAPluginGlobalContext.Instance.OnDeleteAccount += torvoviaDiskAccountID =>
        {
          _InvokeScript("deleteAccount", torvoviaDiskAccountID);
        };

        TORVOVIAPluginGlobalContext.Instance.OnUpdateAccount += torvoviaDiskAccountID =>
        {
          _InvokeScript("refreshAccount", torvoviaDiskAccountID);
        };

        TORVOVIAPluginGlobalContext.Instance.OnAccountQuotaChange += torvoviaDiskAccountID =>
        {
          _InvokeScript("refreshAccount", torvoviaDiskAccountID);
        };

        TORVOVIAPluginGlobalContext.Instance.OnDisconnectAccount += torvoviaDiskAccountID =>
        {
          _InvokeScript("refreshAccount", torvoviaDiskAccountID);
        };

        // Keyboard forwarding is wired only when the disk feature is enabled, alongside the
        // account events.
        webBrowser.PreviewKeyDown += new PreviewKeyDownEventHandler(webBrowser_PreviewKeyDown);
      }

    }

    private void webBrowser_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
    {
      try
      {
        if (IsHandleCreated && DocumentLoaded)
          Invoke(new EventHandler(delegate
          {
            // For example, Ctrl+S arrives at the page as (true, false, false, Keys.S).
            webBrowser.Document.InvokeScript("SetKeyCombination", new object[] { e.Control, e.Alt, e.Shift, e.KeyCode });
          })
        );
      }
      catch (Exception ex)
      {
        Log.WriteError(ex.ToString());
      }
    }

    // Позволяет из контекста не основного потока запустить js-скрипт
    private void _InvokeScript(string metodName, string torvoviaDiskAccountID)
    {
      try
      {
        // Both checks run on the caller's thread before marshaling; if either fails, the event is
        // dropped rather than queued.
        if (IsHandleCreated && DocumentLoaded)
          Invoke(new EventHandler(delegate(object m, EventArgs e2)
          {
            webBrowser.Document.InvokeScript(metodName, new object[] { torvoviaDiskAccountID });
          }));
      }
      catch (Exception ex)
      {
        Log.WriteError(ex.ToString());
      }
    }

    #endregion
    
    /// <summary>
    /// Only the listed actions notify the page; any other parsed value is ignored.
    /// </summary>
    internal void AccountUpdated(JsonObject eventInfo)
    {
      try
      {
        // Enum.Parse is case-sensitive here, so "AccountCreated" maps but "accountcreated" throws.
        // A missing or non-string Action makes the cast yield null, and .Value then throws. Both
        // cases end in the catch below.
        var action = (AccountAction)Enum.Parse(typeof(AccountAction), (eventInfo["Action"] as JsonString).Value);
        switch (action)
        {
          case AccountAction.AccountCreated:
          case AccountAction.AccountLoaded:
          case AccountAction.AccountSidUpdated:
          case AccountAction.AccountOptionsUpdated:
          case AccountAction.SyncFolderChanged:
          case AccountAction.ValidationRequired:
          {
            // The account ID is parsed only for the listed actions, so other actions never touch
            // the AccountID field.
            var accountId = AccountID.Parse((eventInfo["AccountID"] as JsonString).Value);
            _EmitAccountUpdated(accountId);
          }
          break;
        }
      }
      catch (Exception ex)
      {
        Log.WriteError(ex.ToString());
      }
    }

    public void EmitAccountRemoved(JsonObject eventInfo)
    {
      try
      {
        // The ID is parsed before the handle check, so a malformed ID is logged even when the form
        // has no handle yet.
        var accountId = AccountID.Parse((eventInfo["AccountID"] as JsonString).Value);
        if (IsHandleCreated)
          Invoke(new EventHandler(delegate
          {
            if (DocumentLoaded)
            {
              Log.WriteDebug("SettingsForm.accountRemoved " + accountId);
              webBrowser.Document.InvokeScript("accountRemoved", new object[] {accountId.ToString()});
            }
          }));
      }
      catch (Exception ex)
      {
        Log.WriteError(ex.ToString());
      }
    }

    public void EmitUpdateSettings()
    {
      try
      {
        // Unlike the other emitters, this one does not check IsHandleCreated first.
        Invoke(new EventHandler(delegate
          {
            if (DocumentLoaded)
            {
              Log.WriteDebug("SettingsForm.updateSettings");
              webBrowser.Document.InvokeScript("updateSettings");
            }
          }));
      }
      catch (Exception ex)
      {
        Log.WriteError(ex.ToString());
      }
    }

    public void SetAccountPath(string TORVOVIADiskAccountID, string path)
    {
      // This calls into the page directly on the caller's thread, so it must be called from the UI
      // thread.
      if (DocumentLoaded)
        webBrowser.Document.InvokeScript("accountDiskPath", new object[] { TORVOVIADiskAccountID, path });
    }

    #region Перекрытые свойства

    // ------------------------------------------------------------------------
    // Убираем стандартный заголовок окна
    protected override CreateParams CreateParams
    {
      get
      {
        CreateParams cp = base.CreateParams;
        cp.Style &= ~0x00C00000; // отключаем свойство окна WS_CAPTION 0x00C00000
        return cp;
      }
    }
    #endregion

    #region События формы

    // ------------------------------------------------------------------------
    private void OnFormClose(object sender, EventArgs e)
    {
      try
      {
        if (DocumentLoaded)
        {
          Log.WriteDebug("Form was closed");
          // When the page is loaded, the page itself decides how to close.
          webBrowser.Document.InvokeScript("pressCloseWindow");
        }
        else
        {
          // Without a loaded page, nothing can handle pressCloseWindow, so the form hides itself.
          Hide();
        }
      }
      catch (Exception ex)
      {
        Log.WriteError(ex.ToString());
      }
    }

    // ------------------------------------------------------------------------
    private void OnBeforFormClose(object sender, FormClosingEventArgs e)
    {
      try
      {
        // Cancelling only user closes keeps the form object alive for reuse. Other close reasons,
        // such as application shutdown, still proceed, but the page is notified either way.
        if (e.CloseReason == CloseReason.UserClosing)
        {
          e.Cancel = true;
        }
        OnFormClose(sender, e);
      }
      catch (Exception ex)
      {
        Log.WriteError(ex.ToString());
      }
    }

    #endregion

    #region Обработчики событий кнопок

    // ------------------------------------------------------------------------
    private void saveButton_Click(object sender, EventArgs e)
    {
      try
      {
        if (DocumentLoaded)
        {
          Log.WriteDebug("Saving settings");
          // The save button only forwards the press; reading and storing the settings happens in
          // the page.
          webBrowser.Document.InvokeScript("pressSaveButton");
        }
      }
      catch (Exception ex)
      {
        Log.WriteError(ex.ToString());
      }
    }

    #endregion

    // Позволяет из любого контекста (в том числе не основного потока) сигнализировать js-формочке о том, что нужно обновить информацию об аккаунте
    private void _EmitAccountUpdated(AccountID accountId)
    {
      try
      {
        if (IsHandleCreated)
          Invoke(new EventHandler(delegate
          {
            if (DocumentLoaded)
            {
              Log.WriteDebug("SettingsForm._EmitAccountUpdated " + accountId);
              webBrowser.Document.InvokeScript("accountUpdated", new object[] { accountId.ToString() });
            }
          }));
      }
      catch (Exception ex)
      {
        Log.WriteError(ex.ToString());
      }
    }

    /// <summary>
    /// The service and state names are lowercased before they are logged and passed to the page, so
    /// the page receives lowercase strings.
    /// </summary>
    public void _EmitNetworkCheckStateChanged(NetworkServicesAvailability.NetworkServicesAvailabilityEventArgs e)
    {
      try
      {
        if (IsHandleCreated)
          Invoke(new EventHandler(delegate
          {
            if (DocumentLoaded)
            {
              Log.WriteDebug(string.Format("service={0}, state={1}, message={2}", e.Service.ToString().ToLower(),
                                           e.State.ToString().ToLower(), e.Message));
              webBrowser.Document.InvokeScript("networkCheckStateChanged",
                                               new object[]
                                               {
                                                 e.Service.ToString().ToLower(),
                                                 e.State.ToString().ToLower(),
                                                 e.Message //текст ошибки
                                               });
            }
          }));
      }
      catch (Exception ex)
      {
        Log.WriteError(ex.ToString());
      }
    }
  }
}
