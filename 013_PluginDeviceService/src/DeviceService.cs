/*
 * Hosts a set of device objects (_Kkm, _ProxReader, _SilentPrint, three scanners and a screen
 * keyboard) and connects them to accounts, print events and the browser. The constructor registers
 * each device as an inner object, and GetSubPlugin finds one by its field name. Init subscribes to
 * account and print events and replays the existing accounts from AccountService. It then prepares
 * the devices and routes their ToBrowserEvent to JavaScript through _ToBrowserEventsHandler.
 * Qualifying accounts get a StompService subscription for the print event, and PrintEventHandler
 * unescapes each message and passes it to _SilentPrint. Shutdown undoes the device wiring in the
 * same order.
 */
using System;
using Lib;
using Json;
using System.Reflection;
using System.Text.RegularExpressions;
using System.IO.Ports;

namespace Plugin.DeviceService
{
    public class DeviceService : ISBISService
    {
        private const string _SEND_PRINTER_STATUS_METHOD_NAME = "PrintQueueNew.SendEventAboutStatus";
        private const string _SERVICE_NAME = "/service/torvovia-rpc-service300.dll";
        private const string _EVENT_NAME_FOR_PRINT_EVENT = "device.printevent";

        /// <summary>
        /// GetSubPlugin resolves names by "_" plus the requested name, so renaming one of these
        /// fields changes which sub-plugin name resolves.
        /// </summary>
        private Kkm _Kkm = new Kkm();
        private ProxReader _ProxReader = new ProxReader();
        private SilentPrint _SilentPrint = new SilentPrint();
        private BarcodeScanner _BarcodeScanner = new BarcodeScanner();
        private KeyboardScanner _KeyboardScanner = new KeyboardScanner();
        private RS232Scanner _RS232Scanner = new RS232Scanner();
        private ScreenKeyboardControl _ScreenKeyboardControl = new ScreenKeyboardControl();
        /// <summary>
        /// Overwritten by every AccountUpdated call that carries AccountID, Sid and Login, even
        /// when the login is then rejected, so it holds the last Sid seen.
        /// </summary>
        private string Sid = "";

        public DeviceService(JsonObject Params)
        {
			this.RegisterInnerISBISObject(_Kkm);
			this.RegisterInnerISBISObject(_ProxReader);
			this.RegisterInnerISBISObject(_SilentPrint);
			this.RegisterInnerISBISObject(_BarcodeScanner);
			this.RegisterInnerISBISObject(_KeyboardScanner);
			this.RegisterInnerISBISObject(_RS232Scanner);
			this.RegisterInnerISBISObject(_ScreenKeyboardControl);
        }

        /// <summary>
        /// Looks up a private instance field named "_" + subPlugin, so "Kkm" returns _Kkm. An
        /// unknown name returns this service itself rather than null.
        /// </summary>
        public ISBISObject GetSubPlugin(string subPlugin)
        {
            Type typeInfo = GetType();

            FieldInfo fieldInfo = typeInfo.GetField("_" + subPlugin, BindingFlags.Instance | BindingFlags.NonPublic);
            if (fieldInfo == null)
            {
                return this;
            }
            else
            {
               return (ISBISObject)fieldInfo.GetValue(this);
            }
        }

        /// <summary>
        /// Builds one record per serial port name with "portName", then adds "number" from the
        /// digits after "com" (case-insensitive). For example, "COM3" gets number 3.
        /// </summary>
        public JsonArray GetComPorts()
        {
            JsonArray result = new JsonArray();

            string[] ports = SerialPort.GetPortNames();

            Regex re = new Regex(@"(?<=com)\d+", RegexOptions.IgnoreCase);

            foreach (string portPath in ports)
            {
                JsonObject rec = new JsonObject();
                rec.Add("portName", portPath);

                result.Add(rec);
            }

            // A name with no digits after "com" gives an empty match, so int.Parse throws. The
            // loop stops there, later records keep only "portName", and the list is still
            // returned.
            try
            {
                foreach (JsonObject rec in result)
                {
                    JsonString portName = (JsonString)rec["portName"];

                    int portNumber = int.Parse(re.Match(portName.Value).Groups[0].Value);
                    rec.Add("number", portNumber);
                }
            }
            catch (System.Reflection.AmbiguousMatchException ex)
            {
                Log.WriteInfo("Can't parse int from name of port: " + ex.Message);
            }
            catch(Exception exception)
            {
                //Если имя компорта не `com` мы не сможем определить номер.
                Log.WriteInfo("Error while parse int numbers from port names; " + exception.Message);
            }
            
            //Возвращаем массив объектов
            return result;
        }

        public override void Init()
        {
            Subscribe("account_updated", AccountUpdated);
            Subscribe("account_removed", AccountRemoved);
            Subscribe(_EVENT_NAME_FOR_PRINT_EVENT, PrintEventHandler);

			TORVOVIAObject _stompService = null;
			JsonObject [] accounts = null;
			// A failure here leaves accounts null, so the replay loop is skipped. The extension is
			// released in finally even when GetAccounts throws.
			try
			{
				_stompService = base.GetExtension("AccountService", "1.0.0.0", new JsonObject());
				accounts = this.CallExtensionMethod<JsonObject[]>(_stompService, "GetAccounts");
			}
			catch(Exception ex)
			{
				Log.WriteDebug("GetAccounts exception " + ex);
			}
			finally
			{
				if(_stompService != null)
					this.ReleaseExtension(_stompService);
			}
			// Replays each existing account through AccountUpdated so it gets the same print
			// subscription that a later account_updated event would give.
			if(accounts != null)
				foreach(JsonObject account in accounts)
					AccountUpdated(account);

			_Kkm.PreInitKkmDrivers();
			// The shared handler is attached before each Init, so any event raised from Init
			// already reaches the browser.
			_ProxReader.ToBrowserEvent += _ToBrowserEventsHandler;
			_ProxReader.Init();
			_BarcodeScanner.ToBrowserEvent += _ToBrowserEventsHandler;
			_BarcodeScanner.Init();
			_KeyboardScanner.ToBrowserEvent += _ToBrowserEventsHandler;
			_KeyboardScanner.Init();
			_RS232Scanner.ToBrowserEvent += _ToBrowserEventsHandler;
			_RS232Scanner.Init();
        }

        public override void Shutdown()
        {
			// A throw from any step is logged and skips every step after it in this block.
			try
			{				

				Unsubscribe(_EVENT_NAME_FOR_PRINT_EVENT);

				_Kkm.ReleaseKkmDrivers();
				_ProxReader.Shutdown();
				_ProxReader.ToBrowserEvent -= _ToBrowserEventsHandler;
				_BarcodeScanner.Shutdown();
				_BarcodeScanner.ToBrowserEvent -= _ToBrowserEventsHandler;
				_KeyboardScanner.Shutdown();
				_KeyboardScanner.ToBrowserEvent -= _ToBrowserEventsHandler;
				_RS232Scanner.Shutdown();
				_RS232Scanner.ToBrowserEvent -= _ToBrowserEventsHandler;
			}
			catch (Exception exc)
			{
				Log.WriteError("Exception " + exc);
			}

        }

        /// <summary>
        /// The lock on _SilentPrint serialises print events, so only one document is built and
        /// printed at a time.
        /// </summary>
        private void PrintEventHandler(JsonObject eventInfo)
        {
			//Блокируем доступ к плагину, пока другой поток формирует документ - см. CSBIS-3274
			lock (_SilentPrint)
			{
                try
                {
                    AccountID accountId = AccountID.Parse(((JsonString)eventInfo["AccountID"]).Value);
                    //Если пришло \n то в XMLDocument.LoadXml выбрасывается ошибка.
                    string messageJsonText = ((JsonString)eventInfo["Message"]).Value.Replace("\\\\", "\\").Replace("\\\"", "\"");

                    // An escaped backslash followed by n is parked as `\\m`, a lone `\n` becomes a
                    // real newline, and the parked text is restored. For example, `a\nb` becomes
                    // a, newline, b, while `c:\\name` stays unchanged.
                    messageJsonText = messageJsonText.Replace("\\\\n", "\\\\m").Replace("\\n", "\n").Replace("\\\\m", "\\\\n");

                    // Any failure while parsing, casting "JsonSettings" or "ToPrint", or printing
                    // is logged below, and the event is dropped.
                    JsonObject messageJson = JsonConvert.Deserialize<JsonObject>(messageJsonText);

                    JsonObject jsonSettings = (JsonObject) messageJson["JsonSettings"];
                    JsonObject toPrint = (JsonObject)messageJson["ToPrint"];

                    _SilentPrint.Print(jsonSettings, toPrint);
                }
                catch (Exception exception)
                {
                    Log.WriteError(string.Format("Oшибка обработки события печати: {0}", exception.ToString()));
                }
			}
        }

		/// <summary>
		/// Case-sensitive prefix test. For example, "PRINT_SRV_SPEC_USER_01" matches, but
		/// "print_srv_spec_user_01" does not.
		/// </summary>
		private bool IsLoginSpecUser(string login)
		{
			Regex re = new Regex(@"^PRINT_SRV_SPEC_USER_");
			return re.IsMatch(login);
		}

		/// <summary>
		/// All three keys are required. Without them the event is only logged as an error and
		/// nothing is subscribed.
		/// </summary>
		private void AccountUpdated(JsonObject eventInfo)
        {
			bool keyExistAccountID = eventInfo.ContainsKey("AccountID");
			bool keyExistSid = eventInfo.ContainsKey("Sid");
			bool keyExistLogin = eventInfo.ContainsKey("Login");
			if (keyExistAccountID && keyExistSid && keyExistLogin)
			{
				AccountID acc = AccountID.Parse(((JsonString)eventInfo["AccountID"]).Value);
				Sid = ((JsonString)eventInfo["Sid"]).Value;
				string login = ((JsonString)eventInfo["Login"]).Value;

				AccountAction? action = null;

				if (eventInfo.ContainsKey("Action"))
				{
					// An Action text that is not an AccountAction member makes Enum.Parse throw
					// out of this method.
					action = (AccountAction)Enum.Parse(typeof(AccountAction), ((JsonString)eventInfo["Action"]).Value);
				}

				if (!IsLoginSpecUser(login))
					return;

				// With no Action the subscription goes ahead. With an Action, only AccountCreated
				// and AccountSidUpdated go ahead.
				if (action.HasValue && action != AccountAction.AccountCreated && action != AccountAction.AccountSidUpdated)
					return;

				TORVOVIAObject stompService = null;
				try
				{
					stompService = base.GetExtension("StompService", "1.0.0.0", new JsonObject());
					// Registers this.objectID with StompService for the account and Sid under the
					// same event name that Init subscribes PrintEventHandler to.
					this.CallExtensionMethod(stompService, "Subscribe", acc, Sid, _EVENT_NAME_FOR_PRINT_EVENT, this.objectID);
				}
				catch (Exception ex)
				{
					Log.WriteDebug("StompService Subscribe exception " + ex);
				}
				finally
				{
					if (stompService != null)
						this.ReleaseExtension(stompService);
				}
			}
			else
			{
				Log.WriteError("Недостаточно данных для обработки события");
			}

		}
		/// <summary>
		/// Unlike AccountUpdated, this applies to every account whatever its login. A missing or
		/// unparsable AccountID is caught by the outer handler.
		/// </summary>
		private void AccountRemoved(JsonObject eventInfo)
        {
            try
            {
                AccountID acc = AccountID.Parse(((JsonString)eventInfo["AccountID"]).Value);
				TORVOVIAObject stompService =null;
				try
				{
					stompService = base.GetExtension("StompService", "1.0.0.0", new JsonObject());
					this.CallExtensionMethod(stompService, "Unsubscribe", acc, _EVENT_NAME_FOR_PRINT_EVENT, this.objectID);
				}
				catch (Exception ex)
				{
					Log.WriteDebug("StompService Subscribe exception " + ex);
				}
				finally
				{
					if (stompService != null)
						this.ReleaseExtension(stompService);
				}
            } catch(Exception ex)
            {
                Log.WriteError("Exception " + ex);
            }
        }
        private void _ToBrowserEventsHandler(object sender, ToBrowserEventArgs args)
        {
            // Forwards each device event to JavaScript unchanged, with its channel, event name and
            // data.
            this.callJS(args.channelName, args.eventName, args.data);
        }
    }
}
