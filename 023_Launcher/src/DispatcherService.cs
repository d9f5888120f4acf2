/*
 * Hosts a .NET Remoting IPC server so another process can post commands to this one and fetch data
 * from it. The constructor registers a channel whose port name includes the current session id,
 * and publishes one DispatcherIPCServer under the URI "core" that serves every remote call.
 * ProcessPost and ProcessGet find the private instance method whose name equals the request type
 * and pass it the string arguments. The handlers forward to Program.Dispatcher,
 * Program.UpdateService or UpdateService, or read and write per-plugin settings files in the
 * program folder.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Json;
using Lib;
using Lib.IPC;
using System.IO;
using Launcher.Core;
using Launcher.Services;

namespace Launcher {
	/// <summary>
	/// Сервис обмена данными между основным процессом и процессом меню
	/// </summary>
	public class DispatcherService {
		/// <summary>
		/// Создает новый экземпляр, поднимает IPC-сервер
		/// </summary>
		public DispatcherService() {
			try {
				// Putting the session id in the port name gives each session its own channel. Any
				// failure while registering is only logged, which leaves the object constructed
				// without a working server.
				IpcServerChannel Server = new IpcServerChannel("TorvoviaNotificator", string.Format("sbisnotificator{0}", Helpers.SessionId()));
				ChannelServices.RegisterChannel(Server, false);
				RemotingConfiguration.RegisterWellKnownServiceType(typeof(DispatcherIPCServer), "core", WellKnownObjectMode.Singleton);
			} catch (Exception e) {
				Log.WriteError("Exception: " + e);
			}
		}

		/// <summary>
		/// IPC-сервер для связи с главным процессом
		/// </summary>
		private class DispatcherIPCServer : MarshalByRefObject, IIPCServer {
			/// <summary>
			/// Объект для синхронизации доступа к данным
			/// </summary>
			static private object SyncRoot = new object();

			void IIPCServer.ProcessPost(string exchangeType, params string[] exchangeData) {
				try {
					// The request type must equal a private instance method name, e.g.
					// "Subscribe". The static GetSettingsFileName is never matched, because only
					// instance methods are searched.
					MethodInfo method = GetType().GetMethod(exchangeType, BindingFlags.Instance | BindingFlags.NonPublic);
					if (method == null) {
						Log.WriteDebug("Неизвестный тип запроса " + exchangeType);
						return;
					}
					// The whole array is wrapped as one argument because each handler takes a
					// single string[]. Exceptions thrown inside a handler arrive wrapped by
					// reflection and are logged below, not passed back to the caller.
					method.Invoke(this, new object[] { exchangeData });
				} catch (Exception ex) {
					Log.WriteDebug(exchangeType + " exception: " + ex);
				}
			}

			private void ExtensionRequest(string[] exchangeData) {
				if (exchangeData.Length == 2) {
					Program.Dispatcher.ProcessRequest(exchangeData[0], exchangeData[1]);
					return;
				}
				Log.WriteDebug("Некорректное количество параметров для данного запроса");
			}

			private void ExtensionSend(string[] exchangeData) {
				if (exchangeData.Length == 2) {
					Program.Dispatcher.ProcessSend(exchangeData[0], exchangeData[1]);
					return;
				}
				Log.WriteDebug("Некорректное количество параметров для данного запроса");
			}

			private void ExtensionStopped(string[] exchangeData) {
				if (exchangeData.Length == 1) {
					Program.Dispatcher.ProcessStopped(exchangeData[0]);
					return;
				}
				Log.WriteDebug("Некорректное количество параметров для данного запроса");
			}

			private void ExtensionRaiseEvent(string[] exchangeData) {
				// The first three items are two plain strings and a JSON object, and anything
				// after them is passed on as a list. With five items, items 0 and 1 pass
				// unchanged, item 2 is parsed as a JsonObject, and items 3 and 4 become the list.
				if (exchangeData.Length >= 3) {
					List<string> list = new List<string>(exchangeData);
					list.RemoveRange(0, 3);
					Program.Dispatcher.RaiseEvent(exchangeData[0], exchangeData[1], JsonConvert.Deserialize<JsonObject>(exchangeData[2]), list);
					return;
				}
				Log.WriteDebug("IIPCServer.ExtensionRaiseEvent: некорректное количество параметров для данного запроса");
			}

			private void Subscribe(string[] exchangeData) {
				if (exchangeData.Length == 2) {
					// The second item must be a Guid string. A malformed one throws
					// FormatException, which ProcessPost logs.
					Program.Dispatcher.Subscribe(exchangeData[0], new Guid(exchangeData[1]));
					return;
				}
				Log.WriteDebug("Некорректное количество параметров для данного запроса");
			}

			private void Unsubscribe(string[] exchangeData) {
				if (exchangeData.Length == 2) {
					Program.Dispatcher.Unsubscribe(exchangeData[0], new Guid(exchangeData[1]));
					return;
				}
				Log.WriteDebug("Некорректное количество параметров для данного запроса");
			}

			private void SetSettings(string[] exchangeData) {
				if (exchangeData.Length == 2) {
					try {
						// GetSettingsFileName throws ArgumentException for names that resolve
						// outside the program folder. That exception and any write error are
						// caught and logged here, so the poster gets no failure signal.
						string fileName = GetSettingsFileName(exchangeData[0]);

						File.WriteAllText(fileName, exchangeData[1]);
					}
					catch (Exception ex) {
						Log.WriteError("Ошибка сохранения настроек плагина в " + exchangeData[0] + "_settings.json: " + ex);
					}
				} else {
					Log.WriteDebug("Некорректное количество параметров для данного запроса");
				}
			}

			string IIPCServer.ProcessGet(string exchangeType, params string[] exchangeData) {
				try {
					MethodInfo method = GetType().GetMethod(exchangeType, BindingFlags.Instance | BindingFlags.NonPublic);
					if (method == null) {
						Log.WriteDebug("Неизвестный тип запроса " + exchangeType);
						return null;
					}
					// The handler's return value is cast to string. Unknown types, void handlers
					// and exceptions all give null.
					return (string)method.Invoke(this, new object[] { exchangeData });
				} catch (Exception ex) {
					Log.WriteDebug(exchangeType + " exception: " + ex);
					return null;
				}
			}

			private string GetUpdateInfo(string[] exchangeData) {
				try {
					bool isReadyToInstall;
					bool isOldLauncherVersion;
					Program.UpdateService.HasNewVersionToUpdate(out isReadyToInstall, out isOldLauncherVersion);
					var result = new JsonObject();
					result["IsOldLauncher"] = (JsonBoolean)isOldLauncherVersion;
					result["IsUpdateDownloaded"] = (JsonBoolean)isReadyToInstall;
					return JsonConvert.Serialize(result, false);
				} catch (Exception ex) {
					Log.WriteError("Ошибка при обработке запроса об обновлениях: " + ex);
					return null;
				}
			}

			private string UpdatePlugin(string[] exchangeData) {
				string extensionName = null;
				try {
					if (exchangeData.Length != 1) {
						Log.WriteDebug("Некорректное количество параметров для данного запроса");
						return null;
					}
					extensionName = exchangeData[0];
					// The info is built from the name alone, with empty metadata and zero.
					// UpdateService.UpdatePlugin may replace it through ref, and its ToString is
					// returned only when the update reports success; otherwise the result is null.
					var extensionInfo = new ExtensionInfo(extensionName, new ExtensionMetaInfo(), 0);
					if (!UpdateService.UpdatePlugin(ref extensionInfo)) {
						return null;
					}
					return extensionInfo.ToString();
				}
				catch (Exception ex) {
					Log.WriteError(extensionName + " exception: " + ex);
					return null;
				}
			}

			private string GetGlobalSettings(string[] exchangeData) {
				var settings = Settings.Instance.ToGlobalSettings();
				return JsonConvert.Serialize(settings, false);
			}

			private string GetSettings(string[] exchangeData) {
				if (exchangeData.Length == 1) {
					try {
						string fileName = GetSettingsFileName(exchangeData[0]);

						if (File.Exists(fileName)) {
							string content = File.ReadAllText(fileName);
							// Only content that starts with '{' is returned. An empty or
							// non-object file, a missing file, a rejected name or a wrong argument
							// count all give an empty string rather than null.
							if (content.Length > 0 && content[0] == '{') {
								return content;
							}
						}
					}
					catch (Exception ex) {
						Log.WriteError("Ошибка чтения настроек плагина в " + exchangeData[0] + "_settings.json: " + ex);
					}
				} else {
					Log.WriteDebug("Некорректное количество параметров для данного запроса");
				}
				return string.Empty;
			}

			private static string GetSettingsFileName(string pluginName) {
				// A trailing separator is added so that the prefix test needs a whole-folder
				// match. With base C:\App\, the name ..\AppX\p resolves to
				// C:\AppX\p_settings.json, which does not start with C:\App\ and is rejected. The
				// name "plug" gives C:\App\plug_settings.json.
				string baseDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
				if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())) {
					baseDir += Path.DirectorySeparatorChar;
				}
				string fileName = Path.GetFullPath(Path.Combine(baseDir, pluginName + "_settings.json"));
				if (!fileName.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) {
					throw new ArgumentException("Файл настроек плагина находится вне каталога программы");
				}
				return fileName;
			}
		}	// class DispatcherIPCServer
	} //	DispatcherService
}
