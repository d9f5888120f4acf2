/*
 * Keeps a registry of server accounts keyed by AccountID, persists it to the plugin settings, and
 * keeps each account's session SID usable by re-authenticating with a stored unique authentication
 * key (UAK). Accounts enter through browser login data, password or certificate authentication, or
 * the saved list that is loaded once the core reports its first update check. Each path ends in
 * _AddAccount on a thread-pool thread, which inserts the entry, fetches its fields from the
 * business-logic server and only then marks it initialized. Every read and write of _Accounts and
 * of an account's flags is meant to happen under lock(_Accounts), and most changes are followed by
 * SaveSettings. Results are reported to clients as events: account_updated, account_removed,
 * account_error and account_problem_with_auth_system.
 */
using System;
using System.Net;
using System.Net.Cache;
using System.Net.NetworkInformation;
using System.Threading;
using System.Text;
using System.Security.Cryptography;
using System.Reflection;
using Lib;
using Json;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Lib.Records;
using Microsoft.Win32;
using Plugin.AccountService.Support;

namespace Plugin.AccountService
{
    /// <summary>
    /// The service keeps all state in _Settings and _Accounts. Callers reach it through public
    /// methods that take an AccountID or its string form; the string overloads parse the ID and log
    /// instead of throwing.
    /// </summary>
    public class AccountService : Plugin.ISBISService
    {
		/// <summary>
		/// Persisted form of the service, stored under the executing assembly's name through
		/// GetSettings/SetSettings.
		/// </summary>
		public class AccountServiceSettings
		{
			/// <summary>
			/// One JSON object per account, as written by SaveSettings and read by _LoadSettings;
			/// the full list is replaced on every save.
			/// </summary>
			public List<JsonObject> ACCOUNTS = new List<JsonObject>();

			/// <summary>
			/// Защита от частых попыток переавторизации для одного аккаунта.
			/// </summary>
			public Int32 ACCOUNT_REAUTHORIZING_TIME_INTERVAL_SEC = 60;
		}

		/// <summary>
		/// Тип результата переавторизации.
		/// </summary>
		private enum ReauthResults
		{
			/// <summary>
			/// Returned by _ReauthorizeAccountMainPart after a successful UAK login; the new SID is
			/// already stored in the account's credentials.
			/// </summary>
			GotNewSID,					// Получен новый sid.
			/// <summary>
			/// Returned when IsProblemWithReauth changes during a retry loop, which _AddAccount
			/// does when the browser delivers a different SID.
			/// </summary>
			GotNewSIDFromBrowser,		// Получен новый sid из браузера.
			AnotherReauthInProgress,	// Уже выполняется переаутентификация.
			ErrorAccessDeniedByIP,		// IP-адрес пользователя заблокирован.
			/// <summary>
			/// Also set when the account is removed while a re-auth is waiting or retrying.
			/// </summary>
			ErrorNoAccount,				// Попытка переаутентифицировать аккаунт, но его нет в AccountService.
			ErrorNoUAK,					// Нельзя получить новый SID, тк нет UAK.
			ErrorNoNewSIDAfterAllTries,	// SID не получен после всех попыток (по таймеру).
			ErrorUserBanned				// Пользователь заблокирован.
		}

		/// <summary>
		/// Тип результата добавления нового аккаунта.
		/// </summary>
		private enum AddNewAccountResults
		{
			/// <summary>
			/// Every value except False leaves the account in _Accounts, marked initialized by
			/// _AddNewAccount; False means it was removed or not added.
			/// </summary>
			FieldsObtained ,    // Нужные данные получены, аккаунт добавлен.
            False,				// Ошибка.
			UserBanned,			// Пользователь заблокирован.
			AccessDeniedByIP,	// IP-адрес пользователя заблокирован.
			NoUAK,				// Нельзя получить новый SID, тк нет UAK.
			NoNewSIDAfterAllTries// SID не получен после всех попыток (по таймеру).
		}

		/// <summary>
		/// Account record with per-process state on top of AccountInfo; none of the three flags is
		/// written by SaveSettings, so after a restart every loaded account starts with all three
		/// false.
		/// </summary>
		private class ExtendedAccountInfo : AccountInfo
		{
			// Идет ли сейчас переавторизация аккаунта.
			public bool IsReauthorizeInProgress { get; set; }

			// Результат инициализации аккаунта.
			public bool IsInitialized { get; set; }

			// Проблема с переавторизацией ( есть данные для входа, чтобы отображать в GUI аккаунт, но SID  -устарел)
			// если sid устаревший, этим флагом помечаем, чтобы не пытаться переавторизоваться сервисом, а дождаться действия пользователя.
			public bool IsProblemWithReauth { get; set; }

			/// <summary>
			/// Used for accounts built from fresh login data or from settings; all flags start
			/// false until _AddNewAccount and the re-auth code set them.
			/// </summary>
			public ExtendedAccountInfo(AccountID accountID, AccountCredentials credentials, JsonObject options) : base(accountID,credentials, options)
			{
				IsReauthorizeInProgress = false;
				IsInitialized = false;
				IsProblemWithReauth = false;
			}

			public ExtendedAccountInfo(AccountInfo account) : base(account)
			{
				IsReauthorizeInProgress = false;
				IsInitialized = false;
				IsProblemWithReauth = false;
			}

			/// <summary>
			/// Copies the three flags as well as the base data, so a copy keeps the same re-auth
			/// and initialization state as its source.
			/// </summary>
			public ExtendedAccountInfo(ExtendedAccountInfo oldAccount) : base(oldAccount)
			{
				IsReauthorizeInProgress = oldAccount.IsReauthorizeInProgress;
				IsInitialized = oldAccount.IsInitialized;
				IsProblemWithReauth = oldAccount.IsProblemWithReauth;
			}
		}
		/// <summary>
		/// The constructor does no work; all setup happens in Init, which the plugin host must call
		/// before any other member is used.
		/// </summary>
		public AccountService (JsonObject Params) : base()
		{
		}
		//--------------------------------------------------------------------------------------------------
		~AccountService()
		{
		}

		/// <summary>
		/// Null until Init runs; _Initialize, the re-auth methods and SaveSettings read it, so none
		/// of them may run before Init.
		/// </summary>
		private AccountServiceSettings _Settings;
		//--------------------------------------------------------------------------------------------------
		/// <summary>
		/// Список всех аккаунтов
		/// </summary>
		private Dictionary<AccountID, ExtendedAccountInfo> _Accounts = new Dictionary<AccountID, ExtendedAccountInfo>();

		/// <summary>
		/// installID
		/// </summary>
		private string _InstallId = "";

		/// <summary>
		/// Loads the install ID and settings, then starts loading saved accounts now or after the
		/// core's first update check.
		/// </summary>
		public override void Init()
		{
			// Any failure here, including the empty-install-ID exception from _Initialize, is only
			// logged, so the service stays running with no accounts loaded.
			try
			{
				// получаем idTU
				_InstallId = CallCoreMethod<string>("getInstallId", new object[0]);
				// If the stored settings cannot be read, defaults are written back at once, which
				// replaces the unreadable stored value with an empty account list.
				try
				{
					_Settings = GetSettings<AccountServiceSettings>(Assembly.GetExecutingAssembly().GetName().Name.ToString());
				}
				catch
				{
					_Settings = new AccountServiceSettings();
					SetSettings(Assembly.GetExecutingAssembly().GetName().Name, _Settings);
				}
				bool isFirstCheckUpdateCompleted = CallCoreMethod<bool>("isFirstCheckUpdateCompleted");
				// Saved accounts are loaded only after the first update check; otherwise
				// _FirstCheckUpdateCompleted runs _Initialize when the event arrives.
				if (isFirstCheckUpdateCompleted)
				{
					_Initialize();
				}
				else
				{
					Subscribe("first_check_update_completed", _FirstCheckUpdateCompleted);
				}
			}
			catch(Exception e)
			{
				Log.WriteError("Exception " + e);
			}
		}

		/// <summary>
		/// Принимает авторизационные данные (URL и SID) из браузера и инициирует добавление аккаунта.
		/// </summary>
		public bool Login(JsonObject Params)
		{
			// Returns false only when URL or SID is missing or a value cannot be read as a string;
			// a login that settings forbid still returns true.
			try
			{
				// Both keys must be present; a present but non-string value throws at the cast
				// below and ends up in the catch, returning false.
				if (!Params.ContainsKey("URL") || !Params.ContainsKey("SID"))
				{
					Log.WriteError("Ошибка приема авторизационных данных");
					return false;
				}
				// The trailing dot is removed so that "host." and "host" produce the same
				// AccountID for the same user.
				string url = _UrlFix(((JsonString)Params["URL"]).Value);
				string sid = ((JsonString)Params["SID"]).Value;
				// BROWSER and USER_AGENT are optional and become empty strings when absent or not
				// strings.
				string browser = Params.ContainsKey("BROWSER") && Params["BROWSER"].JsonTypeCode == JsonTypeCode.String ? ((JsonString)Params["BROWSER"]).Value : "";
				string userAgent = Params.ContainsKey("USER_AGENT") && Params["USER_AGENT"].JsonTypeCode == JsonTypeCode.String ? ((JsonString)Params["USER_AGENT"]).Value : "";
				Log.WriteInfo("AccountService.Login: Client login from " + url);

				GlobalSettings globalSettings = GetGlobalSettings();
				// Browser-driven adding must be allowed globally; test-stand URLs also need the
				// separate test flag. For example, with ADD_ACCOUNTS_BY_BROWSER_DATA true and the
				// test flag false, a test-stand URL is only logged.
				if (globalSettings.ADD_ACCOUNTS_BY_BROWSER_DATA && (globalSettings.ADD_TEST_ACCOUNTS_BY_BROWSER_DATA || !Helpers.IsTestStand(url)))
				{
					// Returns at once; the account is built and added on a thread-pool thread, so
					// the caller learns the outcome only through events.
					_AddAccountAsync(url, new Sid(sid), browser, userAgent);
				}
				else
				{
					Log.WriteDebug(String.Format("Автоматическое добавление аккаунтов запрещено. (Попытка добавить аккаунт для '{0}')", url));
				}
				return true;
			}
			catch (Exception e)
			{
				Log.WriteError("Ошибка при разборе авторизационных данных: " + e);
			}
			return false;
		}

		/// <summary>
		/// Принимает из браузера данные о выходе пользователя и удаляет аккаунт, добавленный по данным браузера.
		/// </summary>
		public void Logout(JsonObject Params)
		{
			try
			{
				// Same key check as Login; a missing key is logged and nothing is removed.
				if (!Params.ContainsKey("URL") || !Params.ContainsKey("SID"))
				{
					Log.WriteError("Ошибка приема авторизационных данных");
					return;
				}
				string url = _UrlFix(((JsonString)Params["URL"]).Value);
				string sid = ((JsonString)Params["SID"]).Value;
				Log.WriteInfo("Client logout from " + url);

				// The ID is built from the SID the browser sends (the Sid overload), matching the
				// ID that _AddAccountAsync derives from the SID's user ID.
				AccountID accountID = new AccountID(new Sid(sid), url);
				ExtendedAccountInfo info = null;
				// Only accounts created from browser data (AuthType.BySid) are removed; password
				// and certificate accounts survive a browser logout. This lookup is done without
				// taking the lock.
				if (_Accounts.TryGetValue(accountID, out info) && info.Credentials.AuthType == AuthType.BySid)
				{
					// logout=true adds the Logout flag to the account_removed event.
					_RemoveAccount(accountID, true);
				}
			}
			catch (Exception e)
			{
				Log.WriteError("Exception " + e.ToString());
			}
		}

		/// <summary>
		/// Handler for the first_check_update_completed event subscribed in Init.
		/// </summary>
		private void _FirstCheckUpdateCompleted(JsonObject eventInfo)
		{
			_Initialize();
		}

		/// <summary>
		/// Queues one thread-pool job per saved account, so saved accounts are brought back in
		/// parallel and in no fixed order.
		/// </summary>
		private void _Initialize()
		{
			// защита от обнуления
			if (String.IsNullOrEmpty(_InstallId))
			{
				// An empty install ID would be sent to the server when requesting a UAK, so
				// loading stops here. When called from Init, this exception is caught and logged
				// there.
				throw new Exception("AccountService: installID не должен быть пустым.");
			}
			try
			{
				// загружаем аккаунты из настроек
				Dictionary<AccountID, ExtendedAccountInfo> accounts = _LoadSettings(_Settings.ACCOUNTS);
				// _LoadSettings drops entries it cannot read, so this loop only sees accounts with
				// a readable ID, credentials and BL version.
				foreach (ExtendedAccountInfo account in accounts.Values)
				{
					// Each account is passed as the state argument rather than captured by the
					// loop variable, so every job works on its own account.
					ThreadPool.QueueUserWorkItem((Object state) =>
						{
							try 
							{
								var acc = (ExtendedAccountInfo)state;

								Log.WriteDebug("Аккаунт: " + acc.AccountID);
								// Skips accounts already registered, for example when a browser
								// login for the same user arrived before this job ran.
								lock (_Accounts)
								{
									if (_Accounts.ContainsKey(acc.AccountID))
									{
										return;
									}
								}

								Guid guid = Guid.NewGuid();
								Log.WriteDebug("Аккаунт: " + acc.AccountID + ", id запроса: " + guid);
								// AccountLoaded is used as the event action, so clients can tell
								// restored accounts from newly created ones.
								AddAccountResults addAccountResult = _AddAccount(acc, AccountAction.AccountLoaded, guid.ToString());
								Log.WriteDebug("Результат добавления: " + addAccountResult + " для запроса " + guid);
								// Same follow-up as for browser and login paths: a reauth problem
								// starts the slow re-auth loop on this thread, while IP and ban
								// blocks only notify clients.
								switch (addAccountResult)
								{
									case AddAccountResults.AddedWithReauthProblem:
										_NotifyAboutBadSIDAndStillReauth(acc.AccountID);
										break;
									case AddAccountResults.AddedButAccessDeniedByIP:
										_RaiseProblemWithAuthSystemEvent(acc.AccountID, AddAccountResults.AddedButAccessDeniedByIP);
										break;
									case AddAccountResults.AddedButUserBanned:
										_RaiseProblemWithAuthSystemEvent(acc.AccountID, AddAccountResults.AddedButUserBanned);
										break;
								}
							}
							catch (Exception e)
							{
								Log.WriteError("ошибка внутри отдельного потока: " + e);
							}
						}
					, account);
				}
				
			}
			catch (Exception e)
			{
				Log.WriteError("Ошибка: " + e);
			}
		}

        /// <summary>
        /// Removes the account, saves settings, and announces the removal only if clients had been
        /// shown the account.
        /// </summary>
        private void _RemoveAccount(AccountID accountID, bool logout)
        {
            // Stays false when the account is unknown, so removing a missing ID still saves
            // settings but raises no event.
            bool wasInitialized = false;
            ExtendedAccountInfo info;
            try
            {
			    Log.WriteDebug("Удален аккаунт " + accountID);
                info = null;
                // The lookup, removal and save happen under one lock, so no other thread sees the
                // account gone before the settings reflect it.
                lock (_Accounts)
                {
                    if (_Accounts.TryGetValue(accountID, out info))
                    {
                        wasInitialized = info.IsInitialized;
                        _Accounts.Remove(accountID);
                    }
					// Runs even when nothing was removed; the Monitor lock is re-entrant, so
					// SaveSettings can take lock(_Accounts) again here.
					SaveSettings();
                }
				// Accounts that never finished _AddNewAccount were never announced in
				// account_updated, so no account_removed is sent for them either.
				if (wasInitialized)
					_RaiseAccountRemovedEvent(info, logout);
			}
            catch (Exception e)
            {
                Log.WriteError("Ошибка: " + e);
            }
        }

        //--------------------------------------------------------------------------------------------------
        private void _RaiseAccountUpdatedEvent (AccountAction action, AccountInfo account, string guiQueryID = null)
		{
			// The event carries the full account JSON from _AccountToJson plus the action name
			// and, when given, the GUI query ID, so a client can match the event to its own
			// request.
			JsonObject data = _AccountToJson(account);
			data.Add("Action", action.ToString());
			// Background re-auth passes no query ID, so those events have no GuiQueryID key.
			if (!String.IsNullOrEmpty(guiQueryID))
			{
				data.Add("GuiQueryID", guiQueryID);
			}

			RaiseEvent("account_updated", data);
		}
		//--------------------------------------------------------------------------------------------------
		private void _RaiseAccountRemovedEvent (AccountInfo account, bool logout)
		{
			// Only the ID and display name are sent, as the account is already gone from
			// _Accounts.
			JsonObject data = new JsonObject();
			data.Add("AccountID", account.AccountID.ToString());
			data.Add("Username", account.ShortFullName);
			// The Logout key is present only when true, so clients must treat a missing key as
			// false.
			if (logout)
				data.Add("Logout", logout);
			RaiseEvent("account_removed", data);
		}

		/// <summary>
		/// Tells clients that an account exists but cannot authenticate; the reason is the
		/// AddAccountResults name, e.g. "AddedButUserBanned".
		/// </summary>
		private void _RaiseProblemWithAuthSystemEvent(AccountID accountId, AddAccountResults addAccountResult)
		{
			JsonObject data = new JsonObject();
			data.Add("AccountID", accountId.ToString());
			data.Add("AddAccountResults", addAccountResult.ToString());
			RaiseEvent("account_problem_with_auth_system", data);
		}

		/// <summary>
		/// Used when no account object exists or the request failed, so the event carries only the
		/// error type and the GUI query ID.
		/// </summary>
		private void _RaiseAccountErrorEvent(AccountErrorExceptionType accountErrorExceptionType, string guiQueryID)
		{
			JsonObject data = new JsonObject();
			data.Add("AccountErrorExceptionType", accountErrorExceptionType.ToString());
			data.Add("GuiQueryID", guiQueryID);
			RaiseEvent("account_error", data);
		}

		/// <summary>
		/// Удаляем из URL "." если это последний символ.
		/// </summary>
		private string _UrlFix(string url)
		{
			if (url.EndsWith("."))
				url = url.Remove(url.Length - 1);
			return url;
		}
		//--------------------------------------------------------------------------------------------------
		/// <summary>
		/// Конвертирует AccountInfo в JsonObject
		/// </summary>
		private JsonObject _AccountToJson (AccountInfo info)
		{
			// Builds the JSON that clients receive for an account. Unlike SaveSettings it contains
			// Domain, the raw Sid, LoginType and the login or container name, but no encoded
			// credentials.
			JsonObject data = new JsonObject();
            data.Add("AccountID", info.AccountID.ToString());
			data.Add("Surname", info.Surname);
			data.Add("Name", info.Name);
			data.Add("Fathername", info.Fathername);
			data.Add("Username", info.ShortFullName);

			var arrayOrganization = new JsonArray();
			foreach (string s in info.Organizations)
				arrayOrganization.Add(s);

			data.Add("Organizations", arrayOrganization);
			data.Add("Domain", info.AccountID.Domain);
			data.Add("Uuid", info.Uuid);
			// The SID is sent to clients in plain form so that they can call the server with it.
			data.Add("Sid", info.SidToString());
			// BlServiceVersion is left out rather than sent as null when unknown.
			if (info.BlServiceVersion != null)
				data.Add("BlServiceVersion", info.BlServiceVersion.ToString());
			data.Add("IsPersonalCabinet", info.IsPersonalCabinet);
			data.Add("Options", info.Options);
			data.Add("LoginType", info.Credentials.AuthType.ToString());
			// For BySid accounts only LoginType is sent; there is no login or container name to
			// show.
			switch (info.Credentials.AuthType)
			{
				case AuthType.Password:
					data.Add("Login", info.Credentials.PasswordInfo.GetLogin());
					break;
				case AuthType.Certificate:
					data.Add("ContainerName", info.Credentials.CertificateInfo.GetContainerName());
					break;
				case AuthType.BySid:
					break;
			}

			return data;
		}

		/// <summary>
		/// Асинхронно обновляет доп. параметры аккаунта
		/// </summary>
		/// <param name="accountOptions">Объект JSON, в котором в основном поля АккаунтСервиса. например: { AccountID : "...", Domain : "http://..", Sid : "9f8..", User : "torvovia78"} </param>
		/// <returns>true - параметры будут обновлены</returns>
		public bool UpdateAccountOptionsAsync(AccountID accountID, JsonObject accountOptions, string guiQueryID)
		{
			// Returns true once the work is queued; the real result arrives as account_updated or
			// account_error carrying the same guiQueryID.
			try
			{
				// The three arguments are packed into one struct because QueueUserWorkItem passes
				// a single state object.
				var accountOptionsSet = new UpdateAccountOptionsSet(accountID, accountOptions, guiQueryID);
				ThreadPool.QueueUserWorkItem(
					(state) =>
					{
						var set = (UpdateAccountOptionsSet)state;
						UpdateAccountOptions(set.AccountID, set.AccountOptions, set.GuiQueryID);
					}
				,accountOptionsSet);
				return true;
			}
			catch (Exception ex)
			{
				Log.WriteError("Ошибка: " + ex);
			}
			return false;
		}


		/// <summary>
		/// Carrier for the arguments of UpdateAccountOptions across the thread-pool hop.
		/// </summary>
		private struct UpdateAccountOptionsSet
		{
			public AccountID AccountID;
			public JsonObject AccountOptions;
			public string GuiQueryID;

			public UpdateAccountOptionsSet(AccountID accountID, JsonObject accountOptions, string guiQueryID)
			{
				this.AccountID = accountID;
				this.AccountOptions = accountOptions;
				this.GuiQueryID = guiQueryID;
			}
		}


		/// <summary>
		/// String-ID form; a parse failure returns false and nothing is queued.
		/// </summary>
		public bool UpdateAccountOptionsAsync(string accountID, JsonObject accountOptions, string guiQueryID)
		{
			try
			{
				AccountID accountIdObj = AccountID.Parse(accountID);
				return UpdateAccountOptionsAsync(accountIdObj, accountOptions, guiQueryID);
			}
			catch (Exception ex)
			{
				Log.WriteError("Ошибка: " + ex);
			}
			return false;
		}

		/// <summary>
		/// Обновляет доп. параметры аккаунта
		/// </summary>
		/// <param name="accountOptions">Объект JSON, в котором в основном поля АккаунтСервиса. например: { AccountID : "...", Domain : "http://..", Sid : "9f8..", User : "torvovia78"} </param>
		/// <returns>true - параметры будут обновлены</returns>
		public bool UpdateAccountOptions(AccountID accountID, JsonObject accountOptions, string guiQueryID)
		{
			// Merges the given options into the account, saves, and raises account_updated with
			// action AccountOptionsUpdated.
			try
			{
				Log.WriteDebug("Обновление доп.параметров аккаунта " + accountID);

				ExtendedAccountInfo info;
				// The lookup, the merge and the save run under one lock, so GetOptionValue or
				// SaveSettings never see a half-merged option set.
				lock (_Accounts)
				{
					// An unknown account is reported to the client through account_error with
					// UpdateOptionsFailed rather than by throwing.
					if (!_Accounts.TryGetValue(accountID, out info))
					{
						_RaiseAccountErrorEvent(AccountErrorExceptionType.UpdateOptionsFailed, guiQueryID);
						return false;
					}

					// Keys are overwritten one by one and keys not in accountOptions are kept; for
					// example, {A:1,B:2} merged with {B:3} gives {A:1,B:3}.
					foreach (var key in accountOptions.Keys)
					{
						info.Options[key] = accountOptions[key];
					}

					SaveSettings();
				}
				// Raised outside the lock so event handlers cannot block other account operations.
				_RaiseAccountUpdatedEvent(AccountAction.AccountOptionsUpdated, info, guiQueryID);

				return true;
			}
			catch (Exception ex)
			{
				Log.WriteError("Ошибка: " + ex);
				_RaiseAccountErrorEvent(AccountErrorExceptionType.UpdateOptionsFailed, guiQueryID);
			}
			return false;
		}

		/// <summary>
		/// Обновляет доп. параметры аккаунта
		/// </summary>
		/// <param name="accountOptions">Объект JSON, в котором в основном поля АккаунтСервиса. например: { AccountID : "...", Domain : "http://..", Sid : "9f8..", User : "torvovia78"} </param>
		/// <returns>true - параметры будут обновлены</returns>
		public bool UpdateAccountOptions(string accountID, JsonObject accountOptions, string guiQueryID)
		{
			// String-ID form; a parse failure is logged and returns false without raising
			// account_error.
			try
			{
				AccountID accountIdObj = AccountID.Parse(accountID);
				return UpdateAccountOptions(accountIdObj, accountOptions, guiQueryID);
			}
			catch (Exception ex)
			{
				Log.WriteError("Ошибка: " + ex);
			}
			return false;
		}
		//--------------------------------------------------------------------------------------------------
		/// <summary>
		/// Добавляет новый аккаунт.
		/// </summary>
		private AddAccountResults _AddAccount(ExtendedAccountInfo account, AccountAction accountAction, string guiQueryID)
		{
			// Registers the account or refreshes an existing one; for a new account it also
			// fetches fields, and it reports what happened as an AddAccountResults value.
			try
			{
				// Set when a browser-supplied SID replaces the one of an account stuck in re-auth
				// trouble.
				bool sidUpdated = false;
				ExtendedAccountInfo existingAccount;
				// This first lookup takes no lock; the insert below checks again under the lock.
				if (_Accounts.TryGetValue(account.AccountID, out existingAccount))
				{
					Log.WriteDebug("Обновление данных аккаунта " + account.AccountID + ".");
					// An existing account keeps its own credentials and fields; only options are
					// merged and, in one case, the SID replaced.
					lock (_Accounts)
					{
						foreach (string key in account.Options.Keys)
						{
							existingAccount.Options[key] = account.Options[key];
						}
						// The SID is taken from new data only while the account is flagged as
						// failing re-auth; a healthy account keeps its current SID even if the new
						// data differs.
						if (existingAccount.IsProblemWithReauth && existingAccount.Credentials.Sid != account.Credentials.Sid)
						{
							existingAccount.Credentials.Sid = account.Credentials.Sid;
							Log.WriteDebug("Обновили SID от браузера для аккаунта " + account.AccountID +".");
							sidUpdated = true;
						}
						SaveSettings();
					}

					// Clearing IsProblemWithReauth here is what makes a running
					// _ReauthorizeAccountMainPart loop return GotNewSIDFromBrowser on its next
					// try.
					if (sidUpdated)
					{
						existingAccount.IsProblemWithReauth = false;

						// Uninitialized accounts have not been shown to clients yet, so no update
						// event is sent for them.
						if (existingAccount.IsInitialized)
						{
							_RaiseAccountUpdatedEvent(AccountAction.AccountSidUpdated, existingAccount, guiQueryID);
						}

						// часто при обновлениях меняются СИДы, возможно и sid был from the browser. Проверим UAK,если его нет или нет прав на чг, то попробуем получить.
						if (!existingAccount.IsUakExists() && _GetUAKFromBL(existingAccount.AccountID))
						{
							// A fresh SID may allow fetching a UAK that was missing; settings are
							// saved again only when that succeeds, to store the new key.
							SaveSettings();
						}

						return AddAccountResults.Updated;
					}

					// Plain option refresh: result is Updated, with an event only for accounts
					// clients already know.
					if (existingAccount.IsInitialized)
					{
						_RaiseAccountUpdatedEvent(AccountAction.AccountOptionsUpdated, existingAccount, guiQueryID);
					}
					return AddAccountResults.Updated;
				}

				// From here on the account is new to the service.
				Log.WriteDebug("Добавление нового аккаунта " + account.AccountID + " по запросу " + guiQueryID + ".");
				bool alreadyAdded;
				// Check and insert happen in one locked step, so two threads adding the same ID
				// cannot both insert it.
				lock (_Accounts)
				{
					// True when another thread inserted the same ID after the unlocked lookup
					// above.
					alreadyAdded = _Accounts.ContainsKey(account.AccountID);
					if (!alreadyAdded)
					{
						_Accounts.Add(account.AccountID, account);
					}
				}
				// The other thread's entry wins; the recursive call takes the update branch and
				// merges this data into it.
				if (alreadyAdded)
				{
					// Recursion is bounded: the entry is now in the dictionary, so the call goes
					// to the update branch unless the entry is removed in between.
					return _AddAccount(account, accountAction, guiQueryID);
				}

				// The account is already in _Accounts but not initialized, so GetAccounts and
				// GetAccount hide it until this call sets IsInitialized.
				AddNewAccountResults addNewAccountResult = _AddNewAccount(account);
				Log.WriteDebug("Результат добавления нового аккаунта: " + addNewAccountResult + " для запроса " + guiQueryID);
				// Every result other than False raises account_updated with the caller's action
				// (AccountLoaded or AccountCreated) before mapping to the AddAccountResults value
				// that picks the follow-up.
				switch (addNewAccountResult)
				{
					case AddNewAccountResults.FieldsObtained:
						_RaiseAccountUpdatedEvent(accountAction, account, guiQueryID);
						return AddAccountResults.Added;
					case AddNewAccountResults.NoUAK:
						_RaiseAccountUpdatedEvent(accountAction, account, guiQueryID);
						return AddAccountResults.AddedWithReauthProblem;
					case AddNewAccountResults.NoNewSIDAfterAllTries:
						_RaiseAccountUpdatedEvent(accountAction, account, guiQueryID);
						return AddAccountResults.AddedWithReauthProblem;
					case AddNewAccountResults.AccessDeniedByIP:
						_RaiseAccountUpdatedEvent(accountAction, account, guiQueryID);
						return AddAccountResults.AddedButAccessDeniedByIP;
					case AddNewAccountResults.UserBanned:
						_RaiseAccountUpdatedEvent(accountAction, account, guiQueryID);
						return AddAccountResults.AddedButUserBanned;
					// False means _UpdateAccountFields already removed the account or gave up;
					// clients get no account_updated.
					default:
						return AddAccountResults.Invalid;
				}
			}
			catch (Exception e)
			{
				// Any unexpected error drops the half-added account so no uninitialized entry
				// stays in the list.
				Log.WriteError("Не удалось добавить аккаунт, аккаунт будет удален из списка. Исключение: " + e);
				RemoveAccount(account.AccountID);
				return AddAccountResults.Invalid;
			}
		}

		/// <summary>
		/// Асинхронно добавляет аккаунт по данным, полученным из браузера.
		/// </summary>
		private void _AddAccountAsync(string url, Sid sid, string browser, string userAgent)
		{
			// Builds a browser-sourced account and queues the add; errors before queuing are only
			// logged.
			try
			{
				// Browser accounts start with an empty UAK and a BySid credential; the UAK is
				// requested later by _UpdateAccountFields.
				var credentials = new AccountCredentials("", sid);
				// The ID is built from the SID's user ID and the URL, so a new SID for the same
				// user maps to the same account.
				AccountID accountID = new AccountID(credentials.Sid.UserId, url);
				JsonObject options = new JsonObject();

				// The browser-type option is optional: if the extension cannot be obtained or the
				// call fails, the account is added without it.
				TORVOVIAObject browserManager = null;
				try
				{
					try
					{
						// The extension is requested by name and version and must be released; the
						// finally block below does that whether or not the call succeeds.
						browserManager = GetExtension("BrowserManager", "1.0.0.1", new JsonObject());
						// The detected browser type is stored in lower case in the options under
						// BrowserType.
						options.Add("BrowserType", CallExtensionMethod<SupportedBrowsersTypes>(browserManager, "GetSupportedBrowserType", browser, userAgent).ToString().ToLower());
					}
					catch (Exception e)
					{
						Log.WriteDebug("Exception " + e);
					}
				}
				finally
				{
					// Only released when it was obtained; a failed GetExtension leaves it null.
					if (browserManager != null)
					{
						ReleaseExtension(browserManager);
					}
				}

				// Built on the calling thread so that only the network work runs on the pool
				// thread.
				var newAccount = new ExtendedAccountInfo(accountID, credentials, options);
				Log.WriteDebug("Поступили данные для добавления: " + accountID);

				// The add runs on the pool thread, and so does the follow-up; for
				// AddedWithReauthProblem the slow re-auth loop then keeps this pool thread busy
				// for a long time.
				ThreadPool.QueueUserWorkItem(
					(state) =>
					{
						var acc = (ExtendedAccountInfo)state;
						Guid guid = Guid.NewGuid();
						Log.WriteDebug("Поступили данные для добавления: " + accountID + ", id запроса: " + guid);
						AddAccountResults addAccountResult = _AddAccount(acc, AccountAction.AccountCreated, guid.ToString());
						Log.WriteDebug("Результат добавления: " + addAccountResult + ", id запроса: " + guid);
						switch (addAccountResult)
						{
							case AddAccountResults.AddedWithReauthProblem:
								_NotifyAboutBadSIDAndStillReauth(acc.AccountID);
								break;
							case AddAccountResults.AddedButAccessDeniedByIP:
								_RaiseProblemWithAuthSystemEvent(acc.AccountID, AddAccountResults.AddedButAccessDeniedByIP);
								break;
							case AddAccountResults.AddedButUserBanned:
								_RaiseProblemWithAuthSystemEvent(acc.AccountID, AddAccountResults.AddedButUserBanned);
								break;
						}
					}
				, newAccount);
			}
			catch (Exception e)
			{
				Log.WriteError("Ошибка: " + e);
			}
		}

		//--------------------------------------------------------------------------------------------------
		public void RemoveAccount(AccountID accountID)
		{
			// Synchronous; runs on the caller's thread and raises account_removed before returning
			// when the account was initialized.
			_RemoveAccount(accountID, false);
		}

		/// <summary>
		/// String-ID form; a parse failure is only logged.
		/// </summary>
		public void RemoveAccount(string accountID)
		{
			try
			{
				AccountID accountIdObj = AccountID.Parse(accountID);
				RemoveAccount(accountIdObj);
			}
			catch (Exception e)
			{
				Log.WriteError("Ошибка: " + e);
			}
		}

		//удаление аккаунта не в текущем потоке
		public void RemoveAccountAsync(AccountID accountID)
		{
			// Runs _RemoveAccount on a pool thread and returns at once.
			ThreadPool.QueueUserWorkItem(
				(state) =>
				{
					var acountIdObj = (AccountID) state;
					_RemoveAccount(accountID, false);
				}
			,accountID);
		}

		/// <summary>
		/// String-ID form; parsing happens on the caller's thread, so a bad ID is logged before
		/// anything is queued.
		/// </summary>
		public void RemoveAccountAsync(string accountID)
		{
			try
			{
				AccountID accountIdObj = AccountID.Parse(accountID);
				RemoveAccountAsync(accountIdObj);
			}
			catch (Exception e)
			{
				Log.WriteError("Ошибка: " + e);
			}
		}

        /// <summary>
        /// Асинхронно переавторизует аккаунт со случайной задержкой.
        /// </summary>
        public void ReauthorizeAccountAsync(AccountID accountID)
		{
			// Background re-auth with a random start delay of up to 12 minutes; many accounts
			// whose SIDs expire together then spread their requests over time.
			ThreadPool.QueueUserWorkItem(
				(state) =>
				{
					var acId = (AccountID)state;
					try
					{
						// Skips when a re-auth is running or the account is already flagged;
						// flagged accounts wait for the slow loop in
						// _NotifyAboutBadSIDAndStillReauth or for new browser data.
						lock (_Accounts)
						{
							if (_Accounts.ContainsKey(acId))
							{
								// An unknown ID is not skipped here; _ReauthorizeAccount then
								// returns ErrorNoAccount, which _ProcessReauthAsyncResult ignores.
								if (_Accounts[acId].IsReauthorizeInProgress || _Accounts[acId].IsProblemWithReauth)
								{
									return;
								}
							}
						}

						// 3 tries, _Settings interval between them (60 s by default) and a delay
						// drawn from 0 to 12 minutes. With defaults: up to 719 s of delay plus 2 ×
						// 60 s between tries.
						ReauthResults result =
							_ReauthorizeAccount(acId, _Settings.ACCOUNT_REAUTHORIZING_TIME_INTERVAL_SEC, 3, 12);

						Log.WriteDebug("ReauthResult: " + result);

						// Turns the result into saves, events or the slow re-auth loop on this
						// same pool thread.
						_ProcessReauthAsyncResult(acId, result);
					}
					catch (Exception e)
					{
						Log.WriteError("Не удалось переавторизовать аккаунт. Исключение: " + e);
						// An unexpected error either removes the account (when it lacks display
						// data) or flags it and starts the slow loop.
						_ProcessReauthAsyncException(acId);
					}
				}
			,accountID);
		}

		/// <summary>
		/// String-ID form; a parse failure is only logged.
		/// </summary>
		public void ReauthorizeAccountAsync(string accountID)
		{
			try
			{
				AccountID accountIdObj = AccountID.Parse(accountID);
				ReauthorizeAccountAsync(accountIdObj);
			}
			catch (Exception e)
			{
				Log.WriteError("Ошибка: " + e);
			}
		}

        /// <summary>
        /// На запрос пользователя аккаунт переавторизуем по возможности сразу.
        /// </summary>
        public void ReauthorizeAccountAsyncWithoutDelay(AccountID accountID)
        {
            // Same as ReauthorizeAccountAsync, but with no random delay, for user-started re-auth.
            ThreadPool.QueueUserWorkItem(
                (state) =>
                {
                    var acId = (AccountID)state;
                    try
                    {
                        lock (_Accounts)
                        {
                            if (_Accounts.ContainsKey(acId))
                            {
                                if (_Accounts[acId].IsReauthorizeInProgress || _Accounts[acId].IsProblemWithReauth)
                                {
                                    return;
                                }
                            }
                        }

                        // maxDelayInMinutes = 0 skips the delay; the 3 tries and the interval
                        // between them stay the same.
                        ReauthResults result =
                            _ReauthorizeAccount(acId, _Settings.ACCOUNT_REAUTHORIZING_TIME_INTERVAL_SEC, 3, 0);

                        Log.WriteDebug("ReauthResult: " + result);

                        _ProcessReauthAsyncResult(acId, result);
                    }
                    catch (Exception e)
                    {
                        Log.WriteError("Не удалось переавторизовать аккаунт. Исключение: " + e);
                        _ProcessReauthAsyncException(acId);
                    }
                }
            , accountID);
        }

        /// <summary>
        /// String-ID form; a parse failure is only logged.
        /// </summary>
        public void ReauthorizeAccountAsyncWithoutDelay(String accountID)
        {
            try
            {
                AccountID accountIdObj = AccountID.Parse(accountID);
                ReauthorizeAccountAsyncWithoutDelay(accountIdObj);
            }
            catch (Exception e)
            {
                Log.WriteError("Ошибка: " + e);
            }
        }

        /// <summary>
        /// Получить список всех аккаунтов
        /// </summary>
		public JsonObject[] GetAccounts()
		{
			// Only initialized accounts are returned, so accounts still being added or fetching
			// fields are hidden.
			List<JsonObject> ret = new List<JsonObject>();
			// защита от изменения _Accounts в момент выполнения
			lock (_Accounts)
			{
				// The JSON is built under the lock, so each object is a consistent snapshot even
				// while other threads change accounts.
				foreach (ExtendedAccountInfo info in _Accounts.Values)
				{
					if (info.IsInitialized)
						ret.Add(_AccountToJson(info));
				}
			}
			return ret.ToArray();
		}

		/// <summary>
		/// Returns null both for an unknown ID and for an account that is not initialized yet.
		/// </summary>
		public JsonObject GetAccount(AccountID accountID)
		{
			//защита от изменения _Accounts в момент выполнения
			lock (_Accounts)
			{
				ExtendedAccountInfo info = null;
				if (_Accounts.TryGetValue(accountID, out info) && info.IsInitialized)
				{
					return _AccountToJson(info);
				}
			}
			return null;
		}

		/// <summary>
		/// String-ID form; returns null on a parse failure as well.
		/// </summary>
		public JsonObject GetAccount(string accountID)
		{
			try
			{
				AccountID accountIdObj = AccountID.Parse(accountID);
				return GetAccount(accountIdObj);
			}
			catch (Exception e)
			{
				Log.WriteError("Ошибка: " + e);
			}
			return null;
		}

		/// <summary>
		/// Асинхронно аутентифицирует пользователя по логину и паролю и инициирует добавление аккаунта.
		/// При возникновении ошибок аутентификации будет послано событие.
		/// </summary>
		/// <param name="url">Сервер, на котором аутентифицируемся</param>
		/// <param name="guiQueryID">ID запроса, по которому отправились на аутентификацию по паролю</param>
		public void AutentificateByPassword(string url, string login, string password, JsonObject accountOptions, string guiQueryID)
		{
            // Returns at once; success shows up as account_updated and failure as account_error
            // carrying guiQueryID.
            ThreadPool.QueueUserWorkItem(
                (state) =>
                {
                    try
                    {
                        Sid currentSid;
                        try
                        {
                            // Returns the session SID or throws AccountErrorException with a
                            // specific type; that type is sent to the client as is.
                            currentSid = _AuthentificateByPassword(url, login, password);
                            Log.WriteDebug(new AccountID(currentSid.UserId, url).ToString());
                        }
                        catch (AccountErrorException accountException)
                        {
                            Log.WriteDebug("Исключение: " + accountException);
                            _RaiseAccountErrorEvent(accountException.ExceptionType, guiQueryID);
                            return;
                        }
                        catch (Exception e)
                        {
                            Log.WriteError("Исключение: " + e);
                            // Errors that are not AccountErrorException are reported as
                            // OtherException.
                            _RaiseAccountErrorEvent(AccountErrorExceptionType.OtherException, guiQueryID);
                            return;
                        }

                        // Only the login is kept with the credentials, not the password; later
                        // sessions are obtained through the UAK that _UpdateAccountFields
                        // requests.
                        var tmpCrededentials = new AccountCredentials("", currentSid, new PasswordCredentials(login));

                        // The ID comes from the new SID's user ID and the URL, so logging in again
                        // as the same user hits the existing entry and yields Updated.
                        AccountID newAccountID = new AccountID(tmpCrededentials.Sid.UserId, url);

                        var newAccount = new ExtendedAccountInfo(newAccountID, tmpCrededentials, accountOptions);

                        AddAccountResults addAccountResult = _AddAccount(newAccount, AccountAction.AccountCreated, guiQueryID);
                        Log.WriteDebug("Результат добавления: " + addAccountResult);
                        // Shared mapping for password and certificate logins; Invalid becomes
                        // account_error with InitializeError.
                        _InterpretateAddAccountResultForAuthBy(addAccountResult, newAccountID, guiQueryID);
                    }
                    catch (Exception e)
                    {
                        Log.WriteError("Ошибка: " + e);
                    }
                }
            , null);
        }
		/// <summary>
		/// Асинхронно аутентифицирует пользователя по сертификату и инициирует добавление аккаунта.
		/// При возникновении ошибок аутентификации будет послано событие.
		/// </summary>
		/// <param name="url">Сервер, на котором аутентифицируемся</param>
		/// <param name="certContainerName">Имя контейнера с личным сертификатом</param>
		/// <param name="guiQueryID">ID запроса, по которому отправились на аутентификацию  по сертификату</param>
		public void AutentificateByCertificate(string url, string certContainerName, JsonObject accountOptions, string guiQueryID)
		{
            // Same flow as AutentificateByPassword, with certificate authentication and the
            // container name stored in the credentials.
            ThreadPool.QueueUserWorkItem(
					(state) =>
					{
						try
						{
							
							Sid currentSid;
							try
							{
								// The bool result is not used; success is judged by the absence of
								// an exception and the SID set through the out parameter.
								_AuthentificateByCertificate(url, certContainerName, out currentSid);
								Log.WriteDebug(new AccountID(currentSid.UserId, url).ToString());
							}
							catch (AccountErrorException accountException)
							{
								Log.WriteDebug("Исключение: " + accountException);
								_RaiseAccountErrorEvent(accountException.ExceptionType, guiQueryID);
								return;
							}
							catch (Exception e)
							{
								Log.WriteError("Исключение: " + e);
								_RaiseAccountErrorEvent(AccountErrorExceptionType.OtherException, guiQueryID);
								return;
							}

							// The container name is stored so _AccountToJson can report it and
							// later settings loads keep the auth type.
							var tmpCrededentials = new AccountCredentials("", currentSid, new CertificateCredentials(certContainerName));

							AccountID newAccountID = new AccountID(tmpCrededentials.Sid.UserId, url);

							var newAccount = new ExtendedAccountInfo(newAccountID, tmpCrededentials, accountOptions);

							AddAccountResults addAccountResult = _AddAccount(newAccount, AccountAction.AccountCreated, guiQueryID);
							Log.WriteDebug("Результат добавления: " + addAccountResult);
							_InterpretateAddAccountResultForAuthBy(addAccountResult, newAccountID, guiQueryID);
						}
						catch (Exception e)
						{
							Log.WriteError("Ошибка: " + e);
						}
					}
				, null);
		}

        /// <summary>
        /// Получает значение дополнительного параметра.
        /// </summary>
        /// <param name="accountID">Идентификатор аккаунта.</param>
        /// <param name="optionKey">Ключ дополнительного параметра.</param>
        /// <returns>Объект - значение дополнительного параметра.</returns>
        public IJsonType GetOptionValue(AccountID accountID, string optionKey)
        {
            // Returns the stored JSON value itself, not a copy, so callers that modify it change
            // the account's options without a save.
            try
            {
                ExtendedAccountInfo accountInfo = null;
                lock (_Accounts)
                {
                    // Returns null both when the account is unknown and when the key is absent.
                    if (_Accounts.TryGetValue(accountID, out accountInfo) && accountInfo.Options.ContainsKey(optionKey))
                    {
                        return accountInfo.Options[optionKey];
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteError("ошибка: " + e.ToString());
            }
            return null;
        }

        /// <summary>
        /// String-ID form; returns null on a parse failure.
        /// </summary>
        public IJsonType GetOptionValue(string accountID, string optionKey)
        {
            try
            {
                AccountID accountIdObj = AccountID.Parse(accountID);
                return GetOptionValue(accountIdObj, optionKey);
            }
            catch (Exception e)
            {
                Log.WriteError("Ошибка: " + e);
            }
            return null;
        }

        /// <summary>
        /// Задает значение дополнительного параметра.
        /// </summary>
        /// <param name="accountID">Идентификатор аккаунта.</param>
        /// <param name="optionKey">Ключ дополнительного параметра.</param>
        /// <param name="optionValue">Значение дополнительного параметра.</param>
        public void SetOptionValue(AccountID accountID, string optionKey, IJsonType optionValue)
        {
            // Sets one option and saves; unlike UpdateAccountOptions it raises no account_updated
            // event.
            try
            {
                ExtendedAccountInfo accountInfo = null;
                lock (_Accounts)
                {
                    // An unknown account is ignored without logging.
                    if (_Accounts.TryGetValue(accountID, out accountInfo))
                    {
                        accountInfo.Options[optionKey] = optionValue;
                        SaveSettings();
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteError("Ошибка: " + e);
            }
        }

        /// <summary>
        /// String-ID form; a parse failure is only logged.
        /// </summary>
        public void SetOptionValue(string accountID, string optionKey, IJsonType optionValue)
        {
            try
            {
                AccountID accountIdObj = AccountID.Parse(accountID);
                SetOptionValue(accountIdObj, optionKey, optionValue);
            }
            catch (Exception e)
            {
                Log.WriteError("Ошибка: " + e);
            }
        }

		/// <summary>
		/// Удалить все аккаунты из конфигов
		/// </summary>
		public void ResetSettings()
		{
			// Only the stored list is cleared; _Accounts stays as is, so the next SaveSettings
			// writes those accounts back.
			_Settings.ACCOUNTS = new List<JsonObject>();
			SetSettings(Assembly.GetExecutingAssembly().GetName().Name.ToString(), _Settings);
		}
		//-------------------------------------------------------------------------------------------------- 
		/// <summary>
		/// Сохраняет аккаунты в конфиг
		/// </summary>
		public void SaveSettings()
		{
			// Writes every account in _Accounts to settings, including accounts not yet
			// initialized, with credentials in encoded form.
			try
			{
				//защита от модификации расписаний в процессе чтения
				lock (_Accounts)
				{
					// A new list is built and swapped in, so _Settings.ACCOUNTS always holds a
					// complete snapshot.
					List<JsonObject> result = new List<JsonObject>();
	                foreach (AccountInfo account in _Accounts.Values)
	                {
	                    // Credentials go into one opaque Xid string;
	                    // _DecryptDeserializeCredentials reverses it on load.
	                    string xid = _EncryptSerializeCredentials(account.Credentials);
	                    JsonObject obj = new JsonObject();
	                    
						obj.Add("AccountID", account.AccountID.ToString());

						obj.Add("Surname", account.Surname);
						obj.Add("Name", account.Name);
						obj.Add("Fathername", account.Fathername);

						var arrayOrganization = new JsonArray();
						foreach (string s in account.Organizations)
							arrayOrganization.Add(s);
						obj.Add("Organizations", arrayOrganization);

						obj.Add("Uuid", account.Uuid);
	                    if (account.BlServiceVersion!=null) 
							obj.Add("BlServiceVersion", account.BlServiceVersion.ToString());
						obj.Add("Xid", xid);
						obj.Add("Options", account.Options);
						obj.Add("IsPersonalCabinet", account.IsPersonalCabinet);

						result.Add(obj);
	                }
					// Replacing and writing happen under the same lock, so two concurrent saves
					// cannot interleave their lists.
					_Settings.ACCOUNTS = result;
					SetSettings(Assembly.GetExecutingAssembly().GetName().Name.ToString(), _Settings);
				}
			}
			catch (Exception e)
			{
				Log.WriteError("Ошибка: " + e);
			}
		}

		/// <summary>
		/// Переводит аккаунт из формата конфига в ExtendedAccountInfo
		/// </summary>
		private Dictionary<AccountID, ExtendedAccountInfo> _LoadSettings(List<JsonObject> settings)
		{
			// Turns the stored JSON list into account objects without touching _Accounts;
			// _Initialize adds them through _AddAccount.
			var listAccounts = new Dictionary<AccountID, ExtendedAccountInfo>();
			// The outer catch returns an empty dictionary, so a failure outside the per-field
			// handlers loads no accounts at all.
			try
			{
				// Each field has its own try block, so a missing optional field only logs and
				// keeps its default.
				foreach (JsonObject accountJson in settings)
				{
					string accountIDString = string.Empty,
						uuid = string.Empty,
						blVersion = string.Empty,
						surname = string.Empty,
						name = string.Empty,
						fathername = string.Empty,
						xidString = string.Empty;

					bool isPersonalCabinet = false;
					List<string> organizations = new List<string>();
					
					
					try
					{
						// The account ID is the only field whose absence skips the entry before
						// anything else is read.
						accountIDString = ((JsonString) accountJson["AccountID"]).Value;
					}
					catch (Exception e)
					{
						Log.WriteError("Error: can't parse AccountID field from JsonObject: " + e);
						continue;
					}
					try
					{
						uuid = ((JsonString) accountJson["Uuid"]).Value;
					}
					catch (Exception e)
					{
						Log.WriteError("Error: can't load Uuid field for " + accountIDString + ": " + e);
					}

					try
					{
						blVersion = ((JsonString)accountJson["BlServiceVersion"]).Value;
					}
					catch (Exception e)
					{
						Log.WriteError("Error: can't load BlServiceVersion field for " + accountIDString + ": " + e);
					}

					try
					{
						surname = ((JsonString) accountJson["Surname"]).Value;
					}
					catch (Exception e)
					{
						Log.WriteError("Error: can't load Surname field for " + accountIDString + ": " + e);
					}

					try
					{
						name = ((JsonString)accountJson["Name"]).Value;
					}
					catch (Exception e)
					{
						Log.WriteError("Error: can't load Name field for " + accountIDString + ": " + e);
					}

					try
					{
						fathername = ((JsonString)accountJson["Fathername"]).Value;
					}
					catch (Exception e)
					{
						Log.WriteError("Error: can't load Fathername field for " + accountIDString + ": " + e);
					}

					// Organizations that are not all strings stop at the first bad item; the ones
					// read so far are kept.
					try
					{
						var arrOrgz = (JsonArray) accountJson["Organizations"];
						foreach (var organization in arrOrgz)
						{
							organizations.Add(((JsonString)organization).Value);
						}
					}
					catch (Exception e)
					{
						Log.WriteError("Error: can't load Authorized field for " + accountIDString + ": " + e);
					}

					// Missing or non-object Options leave an empty object, so code that merges
					// options never sees null.
					JsonObject options = new JsonObject();
					try
					{
						// Options is read by key check, so an absent key is silent while a wrong
						// type logs an error.
						if (accountJson.ContainsKey("Options"))
						{
							options = (JsonObject) accountJson["Options"];
						}
					}
					catch (Exception e)
					{
						Log.WriteError("Error: can't load Account Options for " + accountIDString + ": " + e);
					}
					// A missing flag keeps false.
					try
					{
						isPersonalCabinet = ((JsonBoolean) accountJson["IsPersonalCabinet"]).Value;
					}
					catch (Exception e)
					{
						Log.WriteError("Error: can't parse IsPersonalCabinet field from JsonObject: " + e);
					}

					// Xid, the ID parse and the version are in one block; a failure in any of them
					// drops the whole entry.
					try
					{
						xidString = ((JsonString) accountJson["Xid"]).Value;

						var accountpId = AccountID.Parse(accountIDString);
						var decryptCredentials = _DecryptDeserializeCredentials(xidString);
						
						// new System.Version(blVersion) throws for the empty string default, so an
						// entry stored without BlServiceVersion is not loaded.
						var accountInfo = new ExtendedAccountInfo(accountpId, decryptCredentials, options)
						{
							Surname = surname,
							Name = name,
							Fathername = fathername,
							Organizations = organizations,
							Uuid = uuid,
							BlServiceVersion = new System.Version(blVersion),
							IsPersonalCabinet = isPersonalCabinet
						};

						// Add throws on a duplicate ID; that exception lands in the catch below
						// and drops the second entry.
						listAccounts.Add(accountpId, accountInfo);
					}
					catch (Exception e)
					{
						Log.WriteError("Error: can't load account information. Can't load Xid for " + accountIDString + ": " + e);
					}
				}
				// Reached after every entry; entries that failed have been logged and left out.
				return listAccounts;
			}
			catch (Exception e)
			{
				// Returns an empty dictionary rather than a partial one.
				Log.WriteError("Ошибка: " + e);
				listAccounts.Clear();
				return listAccounts;
			}
		}

		private string _GetHost(String url)
		{
			// Backslashes are replaced so that a Windows-style path still parses as a URI.
			url = url.Replace('\\', '/');
			// A URL without a scheme gets https so Uri can parse it; an http URL keeps its scheme,
			// though callers only use the host.
			if (!url.StartsWith("https://") && !url.StartsWith("http://"))
			{
				url = "https://" + url;
			}
			// Uri throws for text that still cannot be parsed; _AuthentificateByPassword turns
			// that into a BadUrl error.
			return new Uri(url).Host;
		}

		/// <summary>
		/// Получает UUID аккаунта и информацию о его кабинете.
		/// </summary>
		private bool _GetUUIDAndPersonalCabinetFromBL(ExtendedAccountInfo account, out string uuid, out bool isPersonalCabinet)
		{
			// инициализация переменных
			uuid = "";
			// Defaults returned on failure: an empty UUID and no personal-cabinet flag.
			isPersonalCabinet = false;

			try
			{
				// Uses the account's current SID and URL; an expired SID produces
				// AccountUnauthorized401Exception, which is passed on below.
				string sid = account.SidToString();
				string url = account.UrlToString();

				// The request goes to the server's auth service path.
				JsonObject res = (JsonObject)NetHelper.CallBLObject(url + "/auth/service/torvovia-rpc-service300.dll", sid, "САП.ТекущийПользователь", null);
				Record rec = Record.FromJson(res);

				// The returned user class decides isPersonalCabinet; an empty value is logged and
				// leaves the flag false.
				string classUser = rec.GetString ("КлассПользователя");
				// The comparison is done in lower case, so the match does not depend on letter
				// case.
				if (String.IsNullOrEmpty(classUser) )
				{
					Log.WriteError(string.Format("Поле КлассПользователя пустое или nullу аккаунта: {0}", account.AccountID));
				}
				else if (classUser.ToLower() == "__сбис__физики")
				{
					isPersonalCabinet = true;
				}
				// Read even when the class field is empty; an absent UUID may come back empty,
				// which _PickUUID treats as "keep the old one".
				uuid = rec.GetString("ИдентификаторСервисаПрофилей");

				return true;
			}
			catch (AccountUnauthorized401Exception)
			{
				// Passed on so that _UpdateAccountFields can re-authenticate and retry.
				Log.WriteError("Ошибка авторизации (401).");
				// кидаем, чтобы принудительно переавторизоваться.
				throw;
			}
			catch (Exception e)
			{
				Log.WriteError("Не удается получить UUID для пользователя. Исключение: " + e);
			}
			return false;
		}
			/// <summary>
		/// Аутентификация с использованием логина и пароля
		/// </summary>
		/// <param name="url">Сервер, на котором необходимо аутентифицироваться</param>
		/// <param name="login">ЛОгин для входа</param>
		/// <param name="password">Пароль для входа</param>
		/// <returns>SID сессии</returns>
		/// <exception cref="AccountErrorException">При возникновении ошибок аутентификации</exception>
		private Sid _AuthentificateByPassword(String url, String login, String password)
		{
			// Logs in by login and password and returns the session SID; every failure is raised
			// as AccountErrorException.
			string host = null;

			// Input is checked before any request, so an empty URL, login or password makes no
			// network call.
			if (String.IsNullOrEmpty(url))
			{
				throw new AccountErrorException(AccountErrorExceptionType.BadUrl, "Url не должен быть пуст");
			}

			if (String.IsNullOrEmpty(login) || String.IsNullOrEmpty(password))
			{
				throw new AccountErrorException(AccountErrorExceptionType.BLResponseBadLoginPassword, "Логин и пароль не должны быть пусты");
			}

			// Only the host of the given URL is used; any path, port-less scheme or query in it is
			// dropped.
			try
			{
				host = _GetHost(url);
			}
			catch (Exception e)
			{
				throw new AccountErrorException(AccountErrorExceptionType.BadUrl, String.Format("Неверный url = \"{0}\"", url), e);
			}

			try
			{
				// The request always goes over https to the host's auth service, whatever scheme
				// the caller gave.
				String host2 = "https://" + host + "/auth/service/torvovia-rpc-service300.dll";
				JsonObject res = new JsonObject();

				var param = new JsonObject();
				param.Add("login", login);
				param.Add("password", password);
				// The call is made with an empty SID because no session exists yet.
				res = (JsonObject)NetHelper.CallBLObject(host2, "", "САП.АутентифицироватьРасш", param);

				RecordSet rs = RecordSet.FromJson(res);
				// The response is a list of parameter/value records; the first record whose
				// parameter matches the session-ID key gives the SID.
				foreach (Record rec in rs.GetRecordList())
				{
					if(rec.GetString("Параметр")!="ИдСессии")
						continue;
					return new Sid(rec.GetString("Значение"));
				}
				// Reached when no record carries the session ID.
				throw new AccountErrorException(AccountErrorExceptionType.OtherException, "Ошибка при аутентификации по паролю: в ответе не найден  SID.");
			}
			catch (BLObjectException blException)
			{
				// Any error reported by the BL method is treated as bad login or password.
				throw new AccountErrorException(AccountErrorExceptionType.BLResponseBadLoginPassword, "Метод бизнес логики аутентификации по паролю вернул ошибку: " + blException.BlErrorMessage);
			}
			catch (AccountErrorException e)
			{
				// Passes on the not-found error raised above without wrapping it into
				// OtherException.
				throw e;
			}
			catch (WebException wex)
			{
				// HTTP failures are classified by their 500 reason into IP block, user ban or
				// general web error.
				var ex = _BuildAccountErrorExceptionByWebException(wex);
				Log.WriteError("ошибка аутентификации по паролю: " +  ex.ToString());
				throw ex;
			}
			catch (Exception e)
			{
				var ex = new AccountErrorException(AccountErrorExceptionType.OtherException, "Ошибка при выполнении аутентификации по паролю.", e);
				throw ex;
			}
		}
		/// <summary>
		/// Аутентификация с использованием сертификата
		/// </summary>
		/// <param name="url">Сервер, на котором авторизяемся</param>
		/// <param name="containerName"> имя контейнера с личным сертификатом для авторизации</param>
		/// <param name="sid">SID полученной сессии</param>
		/// <exception cref="AccountErrorException">При возникновении ошибок аутентификации</exception>
		private bool _AuthentificateByCertificate(String url, String containerName, out Sid sid)
		{
			// Logs in with a certificate from a named key container; the SID comes back through
			// the out parameter and failures are raised as AccountErrorException.
			sid = null;
			TORVOVIAObject crypto = null;
			try
            {
                // The crypto extension is released in the finally block whatever happens below.
                crypto = _GetCryptoService();
                string sCert = null;
                // Steps in order: create a certificate object, load it from the container, attach
                // the container's private key, then export it as a string; each step needs the
                // previous one.
                TORVOVIAObject cert = CallExtensionMethod<TORVOVIAObject>(crypto, "NewCertificate");
				CallExtensionMethod(crypto, "LoadCertificateFromContainer", containerName, cert, 0);
				CallExtensionMethod(crypto, "CertificateGetPrivateKey", cert, containerName);
				sCert = CallExtensionMethod<string>(cert, "Store");

				// A missing exported certificate is reported as CertificateLoadException before
				// any server call.
				if (sCert == null)
                {
					AccountErrorException ex = new AccountErrorException(AccountErrorExceptionType.CertificateLoadException,	"Ошибка получения сертификата при обращении к модулю криптографии.");
					Log.WriteError("ошибка аутентификации по сертификату: " + ex.ToString());
					throw ex;
				}
				try
				{
					// The server returns session data encrypted for this certificate.
					string sData = _CallBL_AuthByCert(url, sCert);
					// The crypto extension decrypts that data with the same certificate object
					// whose private key was attached above.
					string sSid = CallExtensionMethod<string>(crypto, "DecryptData", sData, cert);
					// The decrypted text is base64; its bytes are read as UTF-8 to form the SID
					// string.
					byte[] bSid = System.Convert.FromBase64String(sSid);
					sid = new Sid(Encoding.UTF8.GetString(bSid));
				}
				catch (WebException wex)
				{
					AccountErrorException ex = _BuildAccountErrorExceptionByWebException(wex);
					Log.WriteError("ошибка аутентификации по сертификату: " + ex.ToString());
					throw ex;
				}
				catch (BLObjectException blException)
				{
					throw new AccountErrorException(AccountErrorExceptionType.BLResponseBadCertificate, "Метод бизнес логики аутентификации по сертификату вернул ошибку: " + blException.BlErrorMessage);
				}
				catch (Exception e)
				{
					AccountErrorException ex = new AccountErrorException(AccountErrorExceptionType.OtherException, "Не обработанная ошибка  при выполнении аутентификации по сертификату.", e);
					Log.WriteError("ошибка аутентификации по сертификату: " + ex.ToString());
					throw ex;
				}
			}
			finally
			{
				// Null when _GetCryptoService failed, in which case there is nothing to release.
				if (crypto!=null)
				{
					ReleaseExtension(crypto);
				}
			}
			return false;
		}

		/// <summary>
		/// Строит ошибку типа AccountErrorException к ошибке типа WebException
		/// </summary>
		/// <param name="wex">Сетевая ошибка</param>
		/// <returns>Ошибка типа AccountErrorException</returns>
		private AccountErrorException _BuildAccountErrorExceptionByWebException(WebException wex)
		{
			// Turns an HTTP error into the AccountErrorException type that clients receive.
			string errorMessage;
			AccountErrorException ex;
			// Only the IP block and user ban reasons get their own types; every other reason
			// becomes BLWebException.
			ReasonsFor500WebException reasonFor500BLResponse = AccountHelpers.GetReasonFor500BLResponse(wex);
			switch (reasonFor500BLResponse)
			{
				case ReasonsFor500WebException.AccessDeniedByIP:
					errorMessage = "Доступ запрещен. Текущий IP-адрес заблокирован.";
					ex = new AccountErrorException(AccountErrorExceptionType.WebException500AccessDeniedByIP, errorMessage, wex);
					break;
				case ReasonsFor500WebException.UserBanned:
					errorMessage = "Доступ запрещен. Текущий пользователь заблокирован.";
					ex = new AccountErrorException(AccountErrorExceptionType.WebException500UserBanned, errorMessage, wex);
					break;
				default:
					errorMessage = "Ошибка веб-запроса при выполнении аутентификации по паролю/сертификату.";
					ex = new AccountErrorException(AccountErrorExceptionType.BLWebException, errorMessage, wex);
					break;
			}
			return ex;
		}

		/// <summary>
		/// Аутентификация на сервере по данным сертификата
		/// </summary>
		///<param name="url">Сервер, на котором необходимо аутентифицироваться</param>
		/// <param name="certDataBase64">данные из сертификата: "Открытый ключ сертификата, подписанный на закрытом ключе текущего сеанса"</param>
		/// <returns>SID сессии полученый из БЛ</returns>
		/// <exception cref="AccountErrorException">При возникновении ошибок аутентификации</exception>
		private String _CallBL_AuthByCert(String url, string certDataBase64)
		{

			// Sends the exported certificate to the server and returns the value of the session-ID
			// record, which the caller decrypts.
			JsonObject res = new JsonObject();

			// Like the password login, only the host of the URL is kept and https is forced.
			String host = "https://" + _GetHost(url) + "/auth/service/torvovia-rpc-service300.dll";

			var param = new JsonObject();
			param.Add ("Сертификат",certDataBase64);
			// No session exists yet, so the SID argument is empty.
			res = (JsonObject)NetHelper.CallBLObject(host, "", "САП.АутентифицироватьсяПоСертификату", param);

			RecordSet rs = RecordSet.FromJson(res);

			// The first record whose parameter matches the session-ID key wins; later records are
			// ignored.
			foreach (Record rec in rs.GetRecordList())
			{
				if (rec.GetString("Параметр") != "ИдСессии")
					continue;
				return rec.GetString("Значение");
			}
			// Reached when no record carries the session ID.
			throw new AccountErrorException(AccountErrorExceptionType.OtherException,
											"Ошибка при аутентификации по сертификату: в ответе не найден  SID.");

		}

		/// <summary>
		/// Запрос клиентской информации об аккаунте
		/// </summary>
		/// <param name="account">Информация об аккаунте</param>
		/// <returns>false - произошла ошибка (см. Log)</returns>
		private bool _LoadPersonalDetailInformation(AccountInfo account)
		{
			// Fills name, patronymic, surname and organizations from the profile service; returns
			// false on any error except 401, which is passed on.
			JsonObject res = new JsonObject();
			JsonArray personas = new JsonArray();
			try
			{
                // The profile request is keyed by UUID, so without one there is nothing to ask
                // for.
                if (String.IsNullOrEmpty(account.Uuid))
                {
                    Log.WriteDebug(String.Format("Обнаружен пустой UUID для {0}",account.AccountID));
                    return false;
                }
				String sid = account.SidToString();
				// Unlike the login calls, this uses the account URL as is with the non-auth
				// service path.
				String url = account.UrlToString() + "/service/torvovia-rpc-service300.dll";
				// The request takes a list of person UUIDs; only this account's UUID is sent.
				personas.Add(account.Uuid);
				res.Add("Персоны", personas);
				// res is reused: it held the request parameters and now holds the response.
				res = (JsonObject)NetHelper.CallBLObject(url, sid, "СервисПрофилей.ПолучитьЛицаПоИд", res);

				RecordSet rs = RecordSet.FromJson(res);
				// Only the first record is read; an empty response throws here and the method
				// returns false.
				Record rec = rs.GetRecord(0);

				account.Surname = rec.GetString("Фамилия");
				account.Name = rec.GetString("Имя");
				account.Fathername = rec.GetString("Отчество");

				// Name fields are already stored before the positions are checked, so they are
				// kept even when the user has no positions.
				RecordSet posts = rec.GetRecordSet("Должности");

				// With no positions the previous Organizations list is kept unchanged.
				if (posts.RecordsCount == 0)
				{
					Log.WriteDebug("Аккаунт " + account.AccountID + " не числится ни в одной организации.");
					return true;
				}

				List<Record> recs = posts.GetRecordList();
				
				// The list is rebuilt from scratch, so organizations the user has left disappear.
				account.Organizations.Clear();
				foreach (Record rcrd in recs)
				{
					var organization = rcrd.GetString("ОрганизацияНазвание");
					// Duplicates and empty names are skipped; for example positions in "A", "A"
					// and "" give the list ["A"].
					if (!account.Organizations.Contains(organization) && !string.IsNullOrEmpty(organization))
					{
						account.Organizations.Add(organization);
					}
				}

				return true;
			}
			catch (AccountUnauthorized401Exception)
			{
				Log.WriteError("Ошибка авторизации (401).");
				// кидаем, чтобы принудительно переавторизоваться.
				throw;
			}
			catch (Exception ex)
			{
				Log.WriteError("Не удается получить данные для пользователя. Исключение: " + ex.ToString());
				return false;
			}
		}

		/// <summary>
		/// Requests the crypto extension at a fixed version with silent mode; the caller must
		/// release the returned object.
		/// </summary>
		private TORVOVIAObject _GetCryptoService()
		{
			System.Version version = new System.Version("3.7.1.0");
			JsonObject addiction = new JsonObject();
			addiction.Add("silent", true);
			addiction.Add("pluginName", "AltaLia");
			addiction.Add("version", version.ToString());

			return GetExtension("AltaLia", version.ToString(), addiction);
		}

		/// <summary>
		/// Сериализует и EncodeString ключевую информацию об аккаунте, кодируя её, для хранения в конфиге.
		/// </summary>
		private string _EncryptSerializeCredentials(AccountCredentials credentials)
		{
			// Builds a JSON object whose string fields are each base64 of their UTF-16 bytes, then
			// encodes the whole serialized JSON with AccountHelpers.EncodeString.
			JsonObject obj = new JsonObject();

			// The UAK and SID are always written, even for an account that has no UAK yet.
			obj.Add("uak", _StringToBase64Unicode(credentials.GetUak()));
			obj.Add("sid", _StringToBase64Unicode(credentials.Sid.SidToString()));
			obj.Add("authType", credentials.AuthType.ToString());

			// The psw and crt sections are only present for password and certificate accounts; the
			// loader requires the one matching authType.
			if (credentials.PasswordInfo != null)
			{
				var psw = new JsonObject();
				psw = new JsonObject();
				psw.Add("login", _StringToBase64Unicode(credentials.PasswordInfo.GetLogin()));
				obj.Add("psw", psw);
			}

			if (credentials.CertificateInfo != null)
			{
				var crt = new JsonObject();
				crt = new JsonObject();
				crt.Add("containerName", _StringToBase64Unicode(credentials.CertificateInfo.GetContainerName()));
				obj.Add("crt", crt);
			}

			// Serialized without indentation before encoding.
			string credentialsSerialized = Json.JsonConvert.Serialize(obj, false);
			// The result is the Xid string stored by SaveSettings.
			return AccountHelpers.EncodeString(credentialsSerialized);
		}

		/// <summary>
		/// DecodeString и десериализует ключевую информацию об аккаунте, хранящуюся в конфиге.
		/// </summary>
		private AccountCredentials _DecryptDeserializeCredentials(string credentials)
		{
			// Decoding happens outside the try, so an Xid that AccountHelpers cannot decode fails
			// without trying the fallback format.
			var credentialsDecodeDecoded = AccountHelpers.DecodeString(credentials);
			try
			{
				// Main format: the JSON written by _EncryptSerializeCredentials.
				var credentialsJson = Json.JsonConvert.Deserialize<JsonObject>(credentialsDecodeDecoded);
				var uak = _Base64ToUnicodeString(((JsonString)credentialsJson["uak"]).Value);
				var sid = _Base64ToUnicodeString(((JsonString)credentialsJson["sid"]).Value);
				// Enum.Parse throws for an unknown name, which sends the Xid to the fallback
				// format below.
				AuthType authType = (AuthType)Enum.Parse(typeof(AuthType), ((JsonString)credentialsJson["authType"]).Value);
				// Each auth type needs its own section; a missing section is an InitializeError,
				// which also reaches the fallback below.
				switch (authType)
				{
					case AuthType.Password:
						// Password accounts without the psw section cannot be restored with their
						// login.
						if (!credentialsJson.ContainsKey("psw"))
						{
							var error = new AccountErrorException(AccountErrorExceptionType.InitializeError,
																  "В файле настроек отсутствуют данные для авторизации по логину/паролю");
							Log.WriteError(error.ToString());
							throw error;
						}
						var pswChildKey = (JsonObject)credentialsJson["psw"];
						var login = _Base64ToUnicodeString(((JsonString)pswChildKey["login"]).Value);

						return new AccountCredentials(uak, new Sid(sid), new PasswordCredentials(login));
					case AuthType.Certificate:
						if (!credentialsJson.ContainsKey("crt"))
						{
							var error = new AccountErrorException(AccountErrorExceptionType.InitializeError,
																  "В файле настроек отсутствуют данные для авторизации по сертификату");
							Log.WriteError(error.ToString());
							throw error;
						}
						var crtChildKey = (JsonObject)credentialsJson["crt"];
						var containerName = _Base64ToUnicodeString(((JsonString)crtChildKey["containerName"]).Value);

						return new AccountCredentials(uak, new Sid(sid), new CertificateCredentials(containerName));
					case AuthType.BySid:
						return new AccountCredentials(uak, new Sid(sid));
					default:
						var errorUndefind = new AccountErrorException(AccountErrorExceptionType.InitializeError,
																  "Ошибка загрузки настроек. Неподдерживаемый тип авторизационных данных");
						Log.WriteError(errorUndefind.ToString());
						throw errorUndefind;	
				}
				
			}
			catch (Exception e)
			{
				try
				{
					// Fallback format: decoded text "uakBase64;sidBase64" with UTF-16 base64
					// parts, read as a BySid account. Extra parts after the second are ignored.
					var arr = credentialsDecodeDecoded.Split(';');
					var uak = _Base64ToUnicodeString(arr[0]);
					var sid = _Base64ToUnicodeString(arr[1]);
					return new AccountCredentials(uak, new Sid(sid));
				}
				catch
				{
					// When the fallback also fails, the first exception is rethrown, as that is
					// the more useful error for the log.
					throw e;
				}
			}
		}

		/// <summary>
		/// Encode в base64 для последующего Serialize
		/// </summary>
		private string _StringToBase64Unicode(string src)
		{
			// UTF-16 little-endian bytes, so "A" becomes bytes 41 00 and then "QQA=".
			Byte[] bytes = Encoding.Unicode.GetBytes(src);
			return Convert.ToBase64String(bytes);
		}

		/// <summary>
		///  Decode base64 для последующего Deserialize
		/// </summary>
		private string _Base64ToUnicodeString(string base64)
		{
			// Inverse of _StringToBase64Unicode; invalid base64 throws FormatException.
			Byte[] bytes = Convert.FromBase64String(base64);
			return Encoding.Unicode.GetString(bytes);
		}

		/// <summary>
		/// Turns the result of a password or certificate login into client events; Added and
		/// Updated need none, since _AddAccount already raised account_updated.
		/// </summary>
		private void _InterpretateAddAccountResultForAuthBy(AddAccountResults addAccountResult, AccountID accountID, string guiQueryID)
		{
			switch (addAccountResult)
			{
				case AddAccountResults.Added:
					break;
				case AddAccountResults.AddedWithReauthProblem:
					_NotifyAboutBadSIDAndStillReauth(accountID);
					break;
				case AddAccountResults.AddedButAccessDeniedByIP:
					_RaiseProblemWithAuthSystemEvent(accountID, AddAccountResults.AddedButAccessDeniedByIP);
					break;
				case AddAccountResults.AddedButUserBanned:
					_RaiseProblemWithAuthSystemEvent(accountID, AddAccountResults.AddedButUserBanned);
					break;
				case AddAccountResults.Updated:
					break;
				default:
					_RaiseAccountErrorEvent(AccountErrorExceptionType.InitializeError, guiQueryID);
					break;
			}
		}

		/// <summary>
		/// Проверка на достаточность данных аккаунта для отображения в GUI.
		/// Неполные данные аккаунта - в GUI отображать не будем, чтобы избежать ошибок в GUI.
		/// </summary>
		private bool _isBadAccountDataFIOAndBlVersion(ExtendedAccountInfo account)
		{
			// A missing account counts as lacking data, so callers remove it or treat it as
			// unusable.
			if (account == null)
			{
				return true;
			}
			// Data is too poor to show when FullName is exactly two spaces or no BL version is
			// known; any other FullName passes.
			return (account.FullName == "  " || account.BlServiceVersion == null);
		}
		
		/// <summary>
		/// Fetches UAK, BL version, UUID and personal details for a newly inserted account and
		/// decides whether it stays. It reads _Accounts without the lock for the first lookup.
		/// </summary>
		private AddNewAccountResults _UpdateAccountFields(AccountID accountID)
		{
			// The account may have been removed by another thread since _AddAccount inserted it.
			if (!_Accounts.TryGetValue(accountID, out var account))
			{
				Log.WriteError("Аккаунт не зарегистрирован в аккаунт менеджере " + accountID + ".");
				return AddNewAccountResults.False;
			}

			try
			{
				// сразу получаем UAK. Часто через таймер БЛ пытаются прилетать сихронизации, а аккаунт (УАК) - не доступен. 
				// Спокойно без UAK их добавлят. Поэтому не доступен гуй.
				if (!account.IsUakExists())
				{
					// _GetUAKFromBL may block for up to 2 × interval seconds (120 s by default)
					// between its three attempts.
					if (!_GetUAKFromBL(accountID))
					{
						// Если не смогли получить UAK то сервис на данный момент не готов для нормальной работы
						// но при наличии данных для отображения в Гуй, аккаунт будет добавлен 
						// и переавторизован успешно позже, когда получим UAK и SID ()
						if (_isBadAccountDataFIOAndBlVersion(account))
						{
							// Without a UAK the account can only stay if it already has display
							// data, e.g. from settings; a fresh browser account is dropped here.
							Log.WriteError("Не получили UAK для аккаунта " + accountID + ". Нет полей для отображения. Удаляем из списка");
							RemoveAccount(accountID);
							return AddNewAccountResults.False;
						}
					}
				}

				AddNewAccountResults fieldsResult;
                try
                {
                    // A version is required: if it cannot be fetched and none is stored,
                    // _PickBLVersion removes the account.
                    if (!_PickBLVersion(account))
                    {
                        return AddNewAccountResults.False;
                    }
                    // The UUID must be set before _LoadPersonalDetailInformation, which needs it
                    // for its request.
                    _PickUUID(account);
                    // Its bool result is not needed here; the display-data check below decides
                    // whether the account stays.
                    _LoadPersonalDetailInformation(account);
                    fieldsResult = AddNewAccountResults.FieldsObtained;

                }
                catch (AccountUnauthorized401Exception)
                {
                    Log.WriteError("Ошибка авторизации. Будет произведена переавторизация");
                    // A 401 from any of the three calls means the SID expired; one immediate
                    // re-auth with 3 tries and no random delay is made.
                    ReauthResults result = _ReauthorizeAccount(accountID, _Settings.ACCOUNT_REAUTHORIZING_TIME_INTERVAL_SEC, 3, 0);

					Log.WriteDebug("Для аккаунта " + accountID + " получен результат переавторизации " + result);

					// On a new SID the three calls are repeated once; errors that still let the
					// account be shown map to the matching result, while AnotherReauthInProgress
					// and ErrorNoAccount give up with False.
					switch (result)
					{
						case ReauthResults.GotNewSID:
						case ReauthResults.GotNewSIDFromBrowser:
							// A second 401 at this point is not caught by the inner handler and
							// goes to the outer catch.
							if (!_PickBLVersion(account))
							{
                                return AddNewAccountResults.False;
                            }
							_PickUUID(account);
							_LoadPersonalDetailInformation(account);
							fieldsResult = AddNewAccountResults.FieldsObtained;
							break;
						case ReauthResults.AnotherReauthInProgress:
							return AddNewAccountResults.False;
						case ReauthResults.ErrorNoAccount:
							return AddNewAccountResults.False;
						case ReauthResults.ErrorUserBanned:
							fieldsResult = AddNewAccountResults.UserBanned;
							break;
						case ReauthResults.ErrorAccessDeniedByIP:
							fieldsResult = AddNewAccountResults.AccessDeniedByIP;
							break;
						case ReauthResults.ErrorNoUAK:
							Log.WriteError("Отсутствует UAK для аккаунта " + accountID);
							fieldsResult = AddNewAccountResults.NoUAK;
							break;
						case ReauthResults.ErrorNoNewSIDAfterAllTries:
							Log.WriteError("SID не получен за 3 попытки для аккаунта " + accountID);
							fieldsResult = AddNewAccountResults.NoNewSIDAfterAllTries;
							break;
						// Any result not listed removes the account.
						default:
							RemoveAccount(accountID);
							return AddNewAccountResults.False;
					}
				}
				// Добавляем аккаунт, только если есть поля нужные для отображения в GUI
				if (_isBadAccountDataFIOAndBlVersion(account))
				{
					// Runs after both the normal and re-auth paths, so even banned or IP-blocked
					// accounts are dropped when they have no name or version.
					Log.WriteError("Не получены необходимые для работы поля аккаунта. Аккаунт будет удален из списка : " + account.AccountID + ".");
					RemoveAccount(account.AccountID);
					return AddNewAccountResults.False;
				}
				return fieldsResult;
			}
			catch (Exception e)
			{
                // Unexpected errors, including a second 401, decide by display data: drop the
                // account, or keep it with IsProblemWithReauth set.
                if (_isBadAccountDataFIOAndBlVersion(account))
                {
                    Log.WriteError("Не удалось получить поля аккаунта, аккаунт будет удален из списка. Исключение: " + e);
                    RemoveAccount(accountID);
                    return AddNewAccountResults.False;
                }
                else
                {
                    // The account is shown, but background re-auth skips it because of the flag
                    // set next; only new browser data or the slow loop clear it.
                    Log.WriteDebug("Аккаунт будет добавлен (данные есть). Работа сервисов будет невозможна до переавторизации. Исключение: " + e);
                    account.IsProblemWithReauth = true;
                    return AddNewAccountResults.FieldsObtained;
                }
			}
		}

		/// <summary>
		/// Requests a UAK with the current SID and stores it; returns false when the account is
		/// unknown, the SID is rejected, access is blocked, or all 3 tries fail.
		/// </summary>
		private bool _GetUAKFromBL(AccountID accountID)
		{
			ExtendedAccountInfo account;
			// The account object is fetched once under the lock and reused for every try.
			lock (_Accounts)
			{
				if (!_Accounts.TryGetValue(accountID, out account))
				{
					Log.WriteError("Аккаунт " + accountID + " не зарегистрирован в аккаунт менеджере.");
					return false;
				}
			}

			string uak = String.Empty;

			// Three tries with a sleep of the configured interval between them; for 60 s that is 2
			// sleeps, 120 s at most.
			int retriesCount = 3;
			for (int retry = 1; retry <= retriesCount; retry++)
			{
				Log.WriteDebug("Попытка получить UAK для аккаунта " + accountID + ". Начало процесса получения UAK.");
				try
				{
					// break skips the retry check below and goes straight to storing the key.
					uak = _CallBLGetUak(account, _InstallId);
					break;
				}
				catch (AccountUnauthorized401Exception)
				{
					// A rejected SID cannot be repaired by retrying, so this returns at once.
					Log.WriteError("UAK для аккаунта " + accountID + " не будет получен. Отсутствуют авторизационные данные.");
					return false;
				}
				catch (WebException wex)
				{
					ReasonsFor500WebException reasonFor500BLResponse = AccountHelpers.GetReasonFor500BLResponse(wex);
					Log.WriteError("Ошибка получения UAK. accountID: " + accountID + ", исключение: " + wex  +", причина: " + reasonFor500BLResponse);
					// IP block, user ban and a dynamic-balancer host end the attempts at once; any
					// other reason falls through to the next try.
					switch (reasonFor500BLResponse)
					{
						case ReasonsFor500WebException.AccessDeniedByIP:
						case ReasonsFor500WebException.UserBanned:
						case ReasonsFor500WebException.HostWithDynamicBalancer:
							return false;
						// у остальных ошибок будет переход на следующую итерацию (попытку)
					}
				}
				catch (Exception e)
				{
					Log.WriteError("Ошибка получения уникального ключа аутентификации (accountID = " + accountID + "): " + e);
				}
				// Если дошли до этого места - значит, получить UAK не удалось.
				if (retry >= retriesCount)
				{
					// The check comes after the failed attempt, so no pointless sleep follows the
					// last try.
					Log.WriteError("Получение Uak для аккаунта " + accountID + " не удалось. Лимит попыток переавторизации исчерпан.");
					return false;
				}

				Log.WriteDebug("Получение Uak для аккаунта " + accountID + " (hash " + _InstallId + ") не удалось. Следующая попытка через " + _Settings.ACCOUNT_REAUTHORIZING_TIME_INTERVAL_SEC + " сек.");
				// Blocks this pool thread for the whole interval.
				Thread.Sleep(TimeSpan.FromSeconds(_Settings.ACCOUNT_REAUTHORIZING_TIME_INTERVAL_SEC));
				// проверяем, что аккаунт до сих пор есть в списке
				if (!_Accounts.ContainsKey(accountID))
				{
					// Stops retrying when the account was removed during the sleep; the check is
					// made without the lock.
					Log.WriteError("Попытка получить UAK для аккаунта " + accountID +
								   ". Аккаунт был удален из списка.");
					return false;
				}
			}

			// Indexed access throws KeyNotFoundException if the account was removed after the last
			// check; callers catch that.
			lock (_Accounts)
			{
				_Accounts[accountID].Credentials.SetUak(uak);
			}
			Log.WriteDebug("Обновлен Uak для " + accountID + "");

			return true;
		}

		/// <summary>
		/// Requests a UAK from the server with the account's SID, this install's ID and the current
		/// UAK (possibly empty), and returns the new key. Every exception is logged and passed on.
		/// </summary>
		private string _CallBLGetUak(AccountInfo account, string installID)
		{	
			string uak = account.Credentials.GetUak();
			string url = account.UrlToString();
			string sid = account.SidToString();
			try
			{
				// Uses the account URL with the non-auth service path.
				string host = url + "/service/torvovia-rpc-service300.dll";
				JsonObject param = new JsonObject();
				param.Add("InstallID", installID);
				param.Add("uak", uak);

				// Sends the install ID, so the key the server returns is tied to this
				// installation.
				JsonObject res = (JsonObject)NetHelper.CallBLObject(host, sid, "САП.ПолучитьУникальныйКлючАутентификации", param);
				Record rec = Record.FromJson(res);
				return rec.GetString("uak");
			}
			catch (AccountUnauthorized401Exception)
			{
				Log.WriteDebug("Ошибка авторизации (401).");
				// кидаем, чтобы принудительно переавторизоваться.
				throw;
			}
			catch (BLObjectException blException)
			{
				Log.WriteError("Ошибка от БЛ при получении уникального ключа аутентификации: " + blException);
				throw blException;
			}
			catch (WebException we)
			{
				Log.WriteError("Ошибка веб-запроса при получении уникального ключа аутентификации: " + we);
				throw we;
			}
			catch (Exception e)
			{
				Log.WriteError("Ошибка при получении уникального ключа аутентификации: " + e);
				throw e;
			}
		}

		/// <summary>
		/// Получает версию бизнес логики сервера аккаунта.
		/// </summary>
		/// <returns>Версия, либо null при ошибке</returns>
		private System.Version _GetBLServiceVersion(AccountInfo account)
		{
			// Returns null on any error except 401, which is passed on so callers can
			// re-authenticate.
			try
			{
				string sid = account.SidToString();
				string url = account.UrlToString() + "/service/torvovia-rpc-service300.dll";
				// The server answers with a plain version string; new System.Version throws for a
				// malformed one and null is returned.
				JsonString version = (JsonString)NetHelper.CallBLObject(url, sid, "Платформа.Версия", null);
				return new System.Version(version.Value);
			}
			catch (AccountUnauthorized401Exception)
			{
				// Passed on so that _UpdateAccountFields can re-authenticate before retrying.
				Log.WriteDebug("Ошибка авторизации. Будет произведена переавторизация");
				throw;
			}
			catch (Exception e)
			{
				Log.WriteError("Error: " + e);
			}
			return null;
		}

		/// <summary>
		/// Refreshes the account's BL version; returns false only after removing an account that
		/// has no version at all.
		/// </summary>
		private bool _PickBLVersion(ExtendedAccountInfo account)
		{
			// получение актуальной версии БЛ
            System.Version version = _GetBLServiceVersion(account);
            // A fresh version always replaces the stored one.
            if (version != null)
            {
                // Written under the lock so SaveSettings and _AccountToJson never see a half-set
                // account.
                lock (_Accounts)
                {
                    account.BlServiceVersion = version;
                }
            }
            else if (account.BlServiceVersion == null)
			{
				// With no version the account cannot be shown, so it is removed rather than kept
				// half-filled.
				Log.WriteError("Не удалось получить версию бизнес логики. Аккаунт будет удален из списка : " + account.AccountID + ".");
				RemoveAccount(account.AccountID);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Обновляет UUID для аккаунта.
		/// </summary>
		/// <param name="account">обновляемый аккаунт</param>
		/// <returns>true - удалось получить информацию по аккаунту и записать полученные данные в account</returns>
		private bool _PickUUID(ExtendedAccountInfo account)
		{
			// получение UUID с использованием версии БЛ

			string uuid;
			// Refreshes UUID and personal-cabinet flag; returns false only when the account still
			// has no UUID afterwards.
			bool isPersonalCabinet;
			// A 401 inside this call is passed on to the caller through
			// _GetUUIDAndPersonalCabinetFromBL.
			if (!_GetUUIDAndPersonalCabinetFromBL(account, out uuid, out isPersonalCabinet))
			{
				Log.WriteError("Не удалось получить UUID для аккаунта: " + account.AccountID + ".");
			}
			else
			{
				lock (_Accounts)
				{
					account.IsPersonalCabinet = isPersonalCabinet;
					// An empty UUID from the server does not overwrite a stored one; the
					// personal-cabinet flag is taken as returned.
					if (!string.IsNullOrEmpty(uuid))
					{
						account.Uuid = uuid;
					}
				}
			}
			// проверяем получили ли мы данные от вызова метода БЛ 'САП.ТекущийПользователь'
			// только после этого можем убедиться, заполнен ли UUID
			if (string.IsNullOrEmpty(uuid))
			{
				// Warns for both a failed call and an empty UUID in the answer; the account keeps
				// its current UUID.
				Log.WriteWarning("Пустой UUID для аккаунта: " + account.AccountID + ". Будем использовать текущий \"" + account.Uuid + "\"");
			}

			// The final check reads the stored UUID, so an account that already had one still
			// returns true after a failed call.
			lock (_Accounts)
			{
				// Without a UUID the profile request in _LoadPersonalDetailInformation would
				// return false.
				if (string.IsNullOrEmpty(account.Uuid))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Обработка результата переавторизации.
		/// </summary>
		private void _ProcessReauthAsyncResult(AccountID accountID, ReauthResults reauthResult)
		{
			// Handles the result of the fast background re-auth on the same pool thread.
			switch (reauthResult)
			{
				case ReauthResults.GotNewSID:
					// Indexed access assumes the account is still present; the version is
					// refreshed because the new session may report a different one.
					if (!_PickBLVersion(_Accounts[accountID]))
					{
						Log.WriteError("Не удалось установить версию БЛ для аккаунта " + accountID);
						return;
					}
					SaveSettings();
					Log.WriteDebug("Переавторизован аккаунт " + accountID + ".");

					_RaiseAccountUpdatedEvent(AccountAction.AccountSidUpdated, _Accounts[accountID]);
					break;
				// The browser path already handled the SID, settings and events in _AddAccount.
				case ReauthResults.GotNewSIDFromBrowser:
					break;
				case ReauthResults.AnotherReauthInProgress:
					break;
				case ReauthResults.ErrorNoAccount:
					break;
				// Both no-UAK and out-of-tries start the slow loop, which blocks this pool thread
				// for a long time.
				case ReauthResults.ErrorNoUAK:
					Log.WriteError("Отсутствует UAK для аккаунта " + accountID);
					_NotifyAboutBadSIDAndStillReauth(accountID);
					break;
				case ReauthResults.ErrorAccessDeniedByIP:
					Log.WriteError("IP-адрес заблокирован для аккаунта " + accountID);
					_RaiseProblemWithAuthSystemEvent(accountID, AddAccountResults.AddedButAccessDeniedByIP);
					break;
				case ReauthResults.ErrorUserBanned:
					Log.WriteError("Пользователь заблокирован для аккаунта " + accountID);
					_RaiseProblemWithAuthSystemEvent(accountID, AddAccountResults.AddedButUserBanned);
					break;
				case ReauthResults.ErrorNoNewSIDAfterAllTries:
					Log.WriteError("SID не получен за 3 попытки для аккаунта " + accountID);
					_NotifyAboutBadSIDAndStillReauth(accountID);
					break;
				// No other value comes from _ReauthorizeAccount, so this branch is reached only if
				// new result values are added.
				default:
					RemoveAccount(accountID);
					break;
			}
		}

		/// <summary>
		/// Обработка исключения при переавторизации.
		/// </summary>
		private void _ProcessReauthAsyncException(AccountID accountID)
		{
			// Decides what to do with an account whose background re-auth threw.
			ExtendedAccountInfo account;
			lock (_Accounts)
			{
				if (!_Accounts.TryGetValue(accountID, out account))
				{
					return;
				}
			}
			// Without display data the account is dropped; otherwise it is flagged and left
			// visible.
			if (_isBadAccountDataFIOAndBlVersion(account))
			{
				Log.WriteError("Не удалось переавторизовать аккаунт, аккаунт " + accountID +
							   " будет удален из списка.");
				RemoveAccount(accountID);
			}
			else
			{
				Log.WriteError("Не удалось переавторизовать аккаунт. У аккаунта " + accountID +
							   " достаточно полей для отображения в GUI.");
				// Set without the lock; the flag makes the background methods skip this account
				// until the slow loop or browser data clear it.
				account.IsProblemWithReauth = true;

				_NotifyAboutBadSIDAndStillReauth(accountID);
			}
		}

        /// <summary>
        /// Runs one re-auth for an account: checks and marks it under the lock, waits a random
        /// delay, runs the retry loop, and always clears the in-progress mark.
        /// </summary>
        private ReauthResults _ReauthorizeAccount(AccountID accountID, int sleepIntervalSec, int maxRetriesCount, int maxDelayInMinutes)
        {
            // The checks and setting IsReauthorizeInProgress happen in one locked step, so only
            // one re-auth per account can pass this point.
            lock(_Accounts)
            {
                if (!_Accounts.ContainsKey(accountID))
                {
                    Log.WriteError("Попытка переаутентифицировать аккаунт " + accountID
                        + ". Аккаунт не зарегистрирован в аккаунт менеджере.");
                    return ReauthResults.ErrorNoAccount;
                }

				// A second caller returns at once instead of waiting for the first re-auth.
				if (_Accounts[accountID].IsReauthorizeInProgress)
				{
					Log.WriteDebug("Попытка переаутентифицировать аккаунт " + accountID
						+ ". Аккаунт уже в процессе переавторизации.");
					return ReauthResults.AnotherReauthInProgress;
				}

				// Without a UAK no new SID can be requested; the account is flagged so background
				// re-auth stops trying.
				if (!_Accounts[accountID].IsUakExists())
                {
					Log.WriteError("Попытка переаутентифицировать аккаунт " + accountID
						+ ". Нельзя получить новый Sid. Нет данных для аутентификации.");
                    _Accounts[accountID].IsProblemWithReauth = true;
                    return ReauthResults.ErrorNoUAK;
                }

                // From here the finally block below owns clearing this mark.
                _Accounts[accountID].IsReauthorizeInProgress = true;
            }

            // Чтобы переавторизация всех аккаунтов не выполнялась одновременно,
            // вносим случайное ожидание (от 0 до maxDelayInMinutes минут)
            if (maxDelayInMinutes > 0)
            {
                // A new Random is created per call, so calls made within the same clock tick may
                // get the same delay.
                Random random = new Random();
                // Delay in whole seconds from 0 up to minutes × 60 − 1; for 12 minutes that is 0
                // to 719 s. Math.Abs turns a negative argument into a positive range, but callers
                // guard with > 0.
                int seconds = random.Next(0, Math.Abs(maxDelayInMinutes) * 60);

                Log.WriteDebug("Время ожидания до начала переавторизации " + seconds + " (в секундах)");
                Thread.Sleep(TimeSpan.FromSeconds(seconds));
            }

            // Stays ErrorNoAccount if the main part throws, so an unexpected error reports the
            // account as missing.
            ReauthResults result = ReauthResults.ErrorNoAccount;
			try
			{
				result = _ReauthorizeAccountMainPart(accountID, sleepIntervalSec, maxRetriesCount);
			}
			catch (Exception e)
			{
				Log.WriteError("Ошибка при переавторизации: " + e);
			}
			finally
			{
				// The mark is cleared even after an exception; if the account was removed
				// meanwhile, the result becomes ErrorNoAccount.
				lock (_Accounts)
				{
					if (!_Accounts.ContainsKey(accountID))
					{
						result = ReauthResults.ErrorNoAccount;
					}
					else
					{
						_Accounts[accountID].IsReauthorizeInProgress = false;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Tries up to maxRetriesCount UAK logins, sleeping sleepIntervalSec between them; returns
		/// as soon as a SID arrives, the SID comes from the browser, or a fatal error occurs.
		/// </summary>
		private ReauthResults _ReauthorizeAccountMainPart(AccountID accountID, int sleepIntervalSec, int maxRetriesCount)
		{
			// Snapshot of the flag; a change during the loop means _AddAccount has put a browser
			// SID in place.
			bool problemWithReauth;
			lock (_Accounts)
			{
				if (!_Accounts.ContainsKey(accountID))
				{
					Log.WriteError("попытка переаутентифицировать аккаунт " + accountID
						+ ". Аккаунт не зарегистрирован в аккаунт менеджере.");
					return ReauthResults.ErrorNoAccount;
				}
				// For an account flagged as failing, _AddAccount clears the flag once a browser
				// SID arrives, which the next try detects.
				problemWithReauth = _Accounts[accountID].IsProblemWithReauth;
			}

			// success stays false only when an exception is thrown, since
			// _CallBLAuthentificateByUak returns true or throws.
			bool success = false;
			String newSid = String.Empty;

			// пытаемся переаутентифицироваться заданное количество раз. 
			for (int retry = 0; retry < maxRetriesCount; retry++)
			{
				// Each try reads _Accounts[accountID] without the lock; a removed account throws
				// here and is caught by the general catch.
				Log.WriteDebug("Попытка переаутентифицировать аккаунт " + accountID + ". Начало процесса переаутентификации.");
				try
				{
					// Checked before each request so a browser SID ends the loop without replacing
					// it by one from the UAK.
					if (problemWithReauth != _Accounts[accountID].IsProblemWithReauth)
					{
						return ReauthResults.GotNewSIDFromBrowser;
					}

					// Posts the UAK to the server's auth path; on success newSid holds the session
					// ID.
					success = _CallBLAuthentificateByUak(_Accounts[accountID], out newSid);

					// The flag is cleared and the SID stored together, so other threads never see
					// a new SID still marked as failing.
					if (success)
					{
						lock (_Accounts)
						{
							_Accounts[accountID].IsProblemWithReauth = false;
							_Accounts[accountID].Credentials.Sid = new Sid(newSid);
						}
						Log.WriteDebug("Обновлен Sid для " + accountID);
						return ReauthResults.GotNewSID;
					}
				}
				catch (AccountErrorException accountException)
				{
					Log.WriteError("Для аккаунта " + accountID + " произошло исключение типа: " + accountException.ExceptionType);
					switch (accountException.ExceptionType)
					{
						// A rejected UAK is deleted, since retrying with it cannot succeed; the
						// account then needs new browser data or a login.
						case AccountErrorExceptionType.BLResponseBadUak:
							lock (_Accounts)
							{
								_Accounts[accountID].Credentials.SetUak(null);
								_Accounts[accountID].IsProblemWithReauth = true;
							}
                            
							Log.WriteError("У аккаунта " + accountID + " удален невалидный UAK");
							return ReauthResults.ErrorNoUAK;
						// Bans and IP blocks also end the loop at once and flag the account.
						case AccountErrorExceptionType.WebException500UserBanned:
							lock (_Accounts)
							{
								_Accounts[accountID].IsProblemWithReauth = true;
							}
                            return ReauthResults.ErrorUserBanned;
						case AccountErrorExceptionType.WebException500AccessDeniedByIP:
							lock (_Accounts)
							{
								_Accounts[accountID].IsProblemWithReauth = true;
							}
							return ReauthResults.ErrorAccessDeniedByIP;
						// Other account errors are logged and the loop goes on to the next try.
						default:
							{				
								Log.WriteError("Ошибка переаутентификации (accountID = " + accountID + "): " + accountException);
							}
							break;
					}
				}
				catch (Exception e)
				{
					// Web errors without a recognized reason arrive here and count as a failed
					// try.
					Log.WriteError("Общая ошибка переаутентификации (accountID = " + accountID + "): " + e);
				}

				// проверяем, что аккаунт до сих пор есть в списке
				if (!_Accounts.ContainsKey(accountID))
				{
					// Stops when the account was removed during the try; checked without the lock.
					Log.WriteError("Попытка переаутентифицировать аккаунт " + accountID + ". Аккаунт был удален из списка.");
					return ReauthResults.ErrorNoAccount;
				}

				// Если нет попыток - ничего не ждем
				if (retry + 1 < maxRetriesCount)
				{
                    // No sleep after the last try; with 3 tries and 60 s that is 2 sleeps, 120 s
                    // in all.
                    Log.WriteDebug("Переаутентификация аккаунта " + accountID + " не удалась. Следующая попытка через " + sleepIntervalSec + " сек.");
					Thread.Sleep(TimeSpan.FromSeconds(sleepIntervalSec));
				}
			}

			// Если дошли до этого места - значит, переаутентификация не удалась.
			Log.WriteError("Переаутентификация аккаунта " + accountID + " не удалась. Лимит попыток (" + maxRetriesCount + ") переаутентификации исчерпан.");
			// устанавливаем признак неудачного входа
			lock (_Accounts)
			{
				// All tries failed; the flag stops the background methods until the slow loop or
				// browser data recover the account.
				_Accounts[accountID].IsProblemWithReauth = true;
			}

			return ReauthResults.ErrorNoNewSIDAfterAllTries;
		}

		/// <summary>
		/// Запускает медленную переавторизацию и рассылает клиентам информацию, что sid аккаунт недействителен.
		/// </summary>
		private void _NotifyAboutBadSIDAndStillReauth(AccountID accountID)
		{
			// Tells clients the SID is bad, then runs the slow re-auth loop on the current thread
			// and reports its result.
			try
			{
				Log.WriteDebug("Аккаунт " + accountID);
				ExtendedAccountInfo account;
				lock (_Accounts)
				{
					// Nothing happens for an account that is no longer registered.
					if (!_Accounts.TryGetValue(accountID, out account))
					{
						return;
					}
				}
				// Сообщаем клиенту, что sid недействителен
				_RaiseProblemWithAuthSystemEvent(accountID, AddAccountResults.AddedWithReauthProblem);

				// Запускаем медленную переавторизацию.
				Log.WriteDebug("Стартовала медленная переавторизация для " + accountID);
				// 240 tries with 1800 s between them and no start delay: 239 sleeps of 30 minutes,
				// about 119.5 hours, unless the loop ends earlier.
				ReauthResults result = _ReauthorizeAccount(accountID, 1800, 240, 0);
				Log.WriteDebug("Закончена медленная переавторизация для " + accountID + " с результатом: " + result);

				// Success saves and announces the new SID; IP and ban results notify clients;
				// everything else is only logged.
				switch (result)
				{
					case ReauthResults.GotNewSID:
						SaveSettings();
						Log.WriteDebug("Переавторизован аккаунт " + accountID + ".");

						_RaiseAccountUpdatedEvent(AccountAction.AccountSidUpdated, _Accounts[accountID]);
						break;
					// The browser SID was already saved in _AddAccount; only a missing UAK is
					// requested here, and a failure leaves it missing.
					case ReauthResults.GotNewSIDFromBrowser:
						// получаем UAK
						if (!account.IsUakExists())
						{
							_GetUAKFromBL(accountID);
							// больше ничего сделать не можем. Если UAK не получен, аккаунт будет переавторизован по данным браузера. 
						}
						break;

					case ReauthResults.ErrorAccessDeniedByIP:
						_RaiseProblemWithAuthSystemEvent(accountID, AddAccountResults.AddedButAccessDeniedByIP);
						break;

					case ReauthResults.ErrorUserBanned:
						_RaiseProblemWithAuthSystemEvent(accountID, AddAccountResults.AddedButUserBanned);
						break;

					// ErrorNoUAK, ErrorNoNewSIDAfterAllTries, AnotherReauthInProgress and
					// ErrorNoAccount end here; the account stays, flagged as failing.
					default:
						Log.WriteError("Долгая и медленная переавторизация не удалась.");
						break;
				}

			}	
			catch (Exception e)
			{
				Log.WriteError("Ошибка: " + e);
			}
		}
	
		/// <summary>
		/// Получает новый SID по уникальному ключу аутентификации (UAK).
		/// </summary>
		private bool _CallBLAuthentificateByUak(AccountInfo account, out string sid)
		{
			// Returns true with the session ID in sid, or throws; it never returns false.
			sid = String.Empty;
			try
			{
				// The UAK is the only credential sent; the request carries no SID.
				string uak = account.Credentials.GetUak();
				String url = account.UrlToString();
				String host = url + "/auth/service/torvovia-rpc-service300.dll";
				JsonObject param = new JsonObject();
				
				param.Add("uak", uak);
				// метод вернёт нам sid, если uak верен 
				JsonObject res = (JsonObject)NetHelper.CallBLObject(host, "", "САП.АутентифицироватьсяПоУникальномуКлючу", param);
				// The session ID is read from the sid field of the reply.
				Record rec = Record.FromJson(res);
				sid = rec.GetString("sid");

				return true;
			}
			catch (BLObjectException blException)
			{
				// Any error reported by the BL method is treated as a rejected UAK, which makes
				// the caller delete it.
				throw new AccountErrorException(AccountErrorExceptionType.BLResponseBadUak, blException.Message);//удаляем только UAK

			}
			catch (WebException wex)
			{
				// Server 500 replies are classified: a rejected UAK, a ban or an IP block each
				// become a specific AccountErrorException.
				ReasonsFor500WebException reasonFor500BLResponse = AccountHelpers.GetReasonFor500BLResponse(wex);
				Log.WriteError("WebException при обращении к серверу: " + wex + ", причина: " + reasonFor500BLResponse + ".");
				// The first three cases end the caller's retry loop; the rest are rethrown as
				// WebException and retried.
				switch (reasonFor500BLResponse)
				{
					// UAK невалиден
					case ReasonsFor500WebException.BadUAK:
						AccountErrorException ex = new AccountErrorException(AccountErrorExceptionType.BLResponseBadUak,
							"Ошибка (500) запроса при выполнении аутентификации по UAK.", wex);
						throw ex;
					// пользователь заблокирован
					case ReasonsFor500WebException.UserBanned:
						ex = new AccountErrorException(AccountErrorExceptionType.WebException500UserBanned,
							"Ошибка (500) запроса при выполнении аутентификации по UAK.", wex);
						throw ex;

					case ReasonsFor500WebException.AccessDeniedByIP:
						ex = new AccountErrorException(AccountErrorExceptionType.WebException500AccessDeniedByIP,
							"Ошибка (500) запроса при выполнении аутентификации по UAK.", wex);
						throw ex;

					// возможно ошибки может вернуть не оригинальный сервер, в ответе на ошибочный запрос
					case ReasonsFor500WebException.HostWithDynamicBalancer:
					// ошибку мы не распознали - пробрасываем выше
					case ReasonsFor500WebException.NoErrorGUIDDetected:
					// Rethrows the original WebException unchanged.
					default:
						throw;
				}
			}
			catch (Exception e)
			{
				Log.WriteError("Ошибка при выполнении аутентификации: " + e);
				throw;
			}
		}

		/// <summary>
		/// Получение полей нового аккаунта и пометка его как инициализированного.
		/// В процессе аккаунт может быть удален из списка.
		/// </summary>
		/// <param name="account">Добавляемый аккаунт.</param>
		/// <returns>Результат получения полей аккаунта, False - аккаунт не добавлен</returns>
		private AddNewAccountResults _AddNewAccount(ExtendedAccountInfo account)
		{
			// Runs the field fetch and marks the account initialized for every result except
			// False, saving settings each time.
			try
			{
				// The account must already be in _Accounts, since _UpdateAccountFields looks it up
				// by ID.
				AddNewAccountResults result = _UpdateAccountFields(account.AccountID);
				// IsInitialized and the save are set in one locked step, so GetAccounts never
				// returns an account whose settings are not yet saved.
				switch (result)
				{
					case AddNewAccountResults.FieldsObtained:
					case AddNewAccountResults.NoUAK:
					case AddNewAccountResults.NoNewSIDAfterAllTries:
						lock (_Accounts)
						{
							account.IsInitialized = true;
							SaveSettings();
						}
						Log.WriteDebug("Добавлен новый аккаунт " + account.AccountID + ".");
						break;
					case AddNewAccountResults.AccessDeniedByIP:
						lock(_Accounts)
						{
							account.IsInitialized = true;
							SaveSettings();
						}
						Log.WriteDebug("Добавлен новый аккаунт " + account.AccountID + ", но IP-адрес заблокирован.");
						break;
					case AddNewAccountResults.UserBanned:
						lock(_Accounts)
						{
							account.IsInitialized = true;
							SaveSettings();
						}
						Log.WriteDebug("Добавлен новый аккаунт " + account.AccountID + ", но пользователь заблокирован.");
						break;
					// False leaves IsInitialized unset; _UpdateAccountFields has usually already
					// removed the account in that case.
					default:
						return AddNewAccountResults.False;
				}
				return result;
			}
			catch (Exception e)
			{
				Log.WriteError("Аккаунт не добавлен, исключение: " + e);
				return AddNewAccountResults.False;
			}
		}
    }
}
