/*
 * Wraps a native library that applies a configuration string and reads information about a report
 * file at a given path. Configurations can be saved per URL in the plugin's settings and reapplied
 * later by URL. For reports, the native reply is checked for an "Exception" prefix, the inner JSON
 * object is cut out of it, deserialized into ReportInformation, and rebuilt as a JsonObject
 * without its null fields. Failures are logged and turned into an empty string or an empty report
 * object, so callers receive a value rather than an exception.
 */
using System;
using System.Runtime.InteropServices;
using Json;
using System.Collections.Generic;

namespace Plugin
{
	public class ReportReader : ISBISPlugin
	{
		#region Settings

		/// <summary>
		/// Persisted settings holding one JsonObject per URL, each with "url" and "config" string
		/// keys.
		/// </summary>
		public class ReportReaderSettings
		{
			public List<JsonObject> CONFIGURATIONS;

			public ReportReaderSettings()
			{
				this.CONFIGURATIONS = new List<JsonObject>();
			}

			public void setConfiguration(string url, string config)
			{
				foreach (JsonObject item in this.CONFIGURATIONS)
				{
					if (item["url"].ToString().ToUpper() == url.ToUpper())
					{
						item["config"] = new JsonString(config);
						return;
					}
				}

				JsonObject newItem = new JsonObject();
				newItem.Add("url", url);
				newItem.Add("config", config);
				CONFIGURATIONS.Add(newItem);
			}

			/// <summary>
			/// Returns null when no entry matches; useStoreRRConfig uses that null to skip the
			/// native call.
			/// </summary>
			public string getConfiguration(string url)
			{
				foreach (JsonObject item in this.CONFIGURATIONS)
				{
					if (item["url"].ToString().ToUpper() == url.ToUpper())
						return item["config"].ToString();
				}
				return null;
			}
		}

		#endregion

		#region Classes

		/// <summary>
		/// Deserialization target for the native reply; any part absent from the JSON stays null.
		/// </summary>
		private class ReportInformation
		{
			public Payer payer;

			public Report report;

			public SupplierPayer supplierPayer;

			public ReportInformation()
			{
				this.payer = null;
				this.report = null;
				this.supplierPayer = null;
			}

			/// <summary>
			/// Only non-null parts are written. A freshly constructed instance therefore yields an
			/// empty object, which _getReportInformation returns on failure.
			/// </summary>
			public JsonObject ToJsonObject()
			{
				JsonObject result = new JsonObject();
				if (this.payer != null)
				{
					result.Add("payer", this.payer.ToJsonObject());
				}
				if (this.report != null)
				{
					result.Add("report", this.report.ToJsonObject());
				}
				if (supplierPayer != null)
				{
					result.Add("supplierPayer", this.supplierPayer.ToJsonObject());
				}

				return result;
			}
		}

		private class Payer
		{
			public string inn;

			public string kpp;

			public string caption;

			public string okpo;

			public Payer()
			{
				this.inn = null;
				kpp = null;
				caption = null;
				okpo = null;
			}

			public JsonObject ToJsonObject()
			{
				JsonObject result = new JsonObject();
				if (this.inn != null)
				{
					result.Add("inn", this.inn);
				}
				if (kpp != null)
				{
					result.Add("kpp", kpp);
				}
				if (caption != null)
				{
					result.Add("caption", caption);
				}
				if (okpo != null)
				{
					result.Add("okpo", okpo);
				}

				return result;
			}
		}

		private class Report
		{
			public bool isFormat;

			public string formType;

			public string caption;

			public string address;

			public string code;

			public string periodDate;

			public string date;

			public string version;

			public string number;

			public string corr_number;

			public Report()
			{
				this.isFormat = false;
				this.formType = null;
				this.caption = null;
				this.address = null;
				this.code = null;
				this.periodDate = null;
				this.date = null;
				this.version = null;
				this.number = null;
				this.corr_number = null;
			}

			/// <summary>
			/// isFormat is always written, even when false; string fields are written only when
			/// set.
			/// </summary>
			public JsonObject ToJsonObject()
			{
				JsonObject result = new JsonObject();

				result.Add("isFormat", this.isFormat);
				if (this.formType != null)
				{
					result.Add("formType", this.formType);
				}
				if (this.caption != null)
				{
					result.Add("caption", this.caption);
				}
				if (this.address != null)
				{
					result.Add("address", this.address);
				}
				if (this.code != null)
				{
					result.Add("code", this.code);
				}
				if (this.periodDate != null)
				{
					result.Add("periodDate", this.periodDate);
				}
				if (this.date != null)
				{
					result.Add("date", this.date);
				}
				if (this.version != null)
				{
					result.Add("version", this.version);
				}
				if (this.number != null)
				{
					result.Add("number", this.number);
				}
				if (this.corr_number != null)
				{
					result.Add("corr_number", this.corr_number);
				}

				return result;
			}
		}

		private class SupplierPayer
		{
			public string side1INN;

			public string side1KPP;

			public string side1NameOrg;

			public string side2KPP;

			public string side2INN;

			public string side2NameOrg;

			public SupplierPayer()
			{
				this.side1INN = null;
				this.side1KPP = null;
				this.side1NameOrg = null;
				this.side2KPP = null;
				this.side2INN = null;
				this.side2NameOrg = null;
			}

			public JsonObject ToJsonObject()
			{
				JsonObject result = new JsonObject();

				if (this.side1INN != null)
				{
					result.Add("side1INN", this.side1INN);
				}

				if (this.side1KPP != null)
				{
					result.Add("side1KPP", this.side1KPP);
				}

				if (this.side1NameOrg != null)
				{
					result.Add("side1NameOrg", this.side1NameOrg);
				}

				if (this.side2INN != null)
				{
					result.Add("side2INN", this.side2INN);
				}

				if (this.side2KPP != null)
				{
					result.Add("side2KPP", this.side2KPP);
				}

				if (this.side2NameOrg != null)
				{
					result.Add("side2NameOrg", this.side2NameOrg);
				}

				return result;
			}
		}
		#endregion

		#region DLL Imports

		/// <summary>
		/// Both entry points use the cdecl convention and marshal strings as UTF-16 wide strings in
		/// both directions.
		/// </summary>
		class ReportReaderAPI
		{
			[DllImport("ReportReaderAPI.dll", CallingConvention = CallingConvention.Cdecl)]
			[return: MarshalAs(UnmanagedType.LPWStr)]
			public static extern string setRRConfig([MarshalAs(UnmanagedType.LPWStr)] string config);

			[DllImport("ReportReaderAPI.dll", CallingConvention = CallingConvention.Cdecl)]
			[return: MarshalAs(UnmanagedType.LPWStr)]
			public static extern string GetReportInformation([MarshalAs(UnmanagedType.LPWStr)] string path);
		}
		#endregion

		#region EventNames

		/// <summary>
		/// Passed to callJS alongside "pluginsCallbackEvents" for each result of
		/// getMultiReportInformation.
		/// </summary>
		const string GET_REPORT_INFORMATION_EVENT_NAME = "getReportInformationEvent";

		#endregion

		/// <summary>
		/// A reply starting with "Exception" is rethrown with the input attached so the catch below
		/// logs it. Every failure, including a null reply failing in StartsWith, ends in an empty
		/// string.
		/// </summary>
		public string setRRConfig(string config)
		{
			try
			{
				string result = ReportReaderAPI.setRRConfig(config);
				if (result.StartsWith("Exception"))
				{
					throw new Exception(string.Format("Exception in the native ReportReaderAPI.dll method calling setRRConfig with parameter {0}.\n Inner message = {1}.", config, result));
				}
				return result;
			}
			catch (Exception e)
			{
				Lib.Log.WriteError("Exception: " + e.ToString());
			}
			return "";
		}

		/// <summary>
		/// If the stored settings cannot be loaded, a new empty settings object is used and then
		/// saved. The config is stored before it is applied, so it stays saved even if the native
		/// call fails.
		/// </summary>
		public string setStoreRRConfig(string url, string config)
		{
			try
			{
				ReportReaderSettings settings;
				try
				{
					settings = GetSettings<ReportReaderSettings>(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name.ToString());
				}
				catch
				{
					settings = new ReportReaderSettings();
				}

				settings.setConfiguration(url, config);
				SetSettings(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name.ToString(), settings);

				return setRRConfig(config);
			}
			catch (Exception e)
			{
				Lib.Log.WriteError("ReportReader.setStoreRRConfig exception: " + e.ToString());
			}
			return string.Empty;
		}

		/// <summary>
		/// Unlike setStoreRRConfig, a settings load failure is only logged. An unknown URL returns
		/// an empty string without calling the native library.
		/// </summary>
		public string useStoreRRConfig(string url)
		{
			try
			{
				ReportReaderSettings settings = GetSettings<ReportReaderSettings>(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name.ToString());

				string config = settings.getConfiguration(url);
				if (config != null)
					return setRRConfig(config);
			}
			catch (Exception e)
			{
				Lib.Log.WriteError("ReportReader.useStoreRRConfig exception: " + e.ToString());
			}
			return string.Empty;
		}

		public JsonObject getReportInformation(string path)
		{
			return _getReportInformation(path);
		}

		/// <summary>
		/// Results go out one callback per path, in array order. Each callback carries the path and
		/// its result, which is an empty object for a failed path.
		/// </summary>
		public void getMultiReportInformation(string[] paths)
		{
			foreach (string path in paths)
				callJS("pluginsCallbackEvents", GET_REPORT_INFORMATION_EVENT_NAME, new object[] { path, _getReportInformation(path) });
		}

		/// <summary>
		/// Steps: the native read, an error-prefix check, extraction of the inner object,
		/// deserialization, then re-serialization with nulls dropped.
		/// </summary>
		JsonObject _getReportInformation(string path)
		{
			try
			{
				string result = ReportReaderAPI.GetReportInformation(path);
				if (result.StartsWith("Exception"))
				{
					throw new Exception(string.Format("Exception in the native ReportReaderAPI.dll method calling _getReportInformation with parameter {0}.\n Inner message = {1}.", path, result));
				}
				string path_out;
				// The path found in the reply is not used further; only the extracted object text
				// is deserialized.
				result = _ParseReportInformation(result, out path_out);
				ReportInformation reportInformation = JsonConvert.Deserialize<ReportInformation>(result);
				return reportInformation.ToJsonObject();
			}
			catch (Exception e)
			{
				Lib.Log.WriteError("Exception:" + e);
			}

			ReportInformation res = new ReportInformation();
			return res.ToJsonObject();
		}

		/// <summary>
		/// Expects a reply shaped like {"somePath":{...}}. The text between the first two double
		/// quotes is returned through path. The returned string runs from the second '{' from the
		/// left to the second '}' from the right. For {"r.xml":{"report":{"code":"1"}}}, path is
		/// r.xml and the result is {"report":{"code":"1"}}.
		/// </summary>
		string _ParseReportInformation(string jsonResult, out string path)
		{
			int left = -1, right = -1, count = 0;
			for (int i = 0; i < jsonResult.Length; i++)
			{
				if (jsonResult[i] == '\"')
				{
					count++;
					if (count == 1)
						left = i;
					else if (count == 2)
					{
						right = i;
						break;
					}
				}
			}

			// With fewer than two quote characters, left or right stays -1 and Substring throws.
			// The exception reaches the catch in _getReportInformation, which returns an empty
			// object.
			path = jsonResult.Substring(left + 1, right - left - 1);

			left = -1;
			right = -1;
			count = 0;
			for (int i = 0; i < jsonResult.Length; i++)
			{
				if (jsonResult[i] == '{')
				{
					count++;
					if (count == 2)
					{
						left = i;
						break;
					}
				}
			}

			// Scanning backwards skips the outermost closing brace, so the closing brace of the
			// inner object is found.
			count = 0;
			for (int i = jsonResult.Length - 1; i >= 0; i--)
			{
				if (jsonResult[i] == '}')
				{
					count++;
					if (count == 2)
					{
						right = i;
						break;
					}
				}
			}

			// Fewer than two opening or two closing braces, or braces in the wrong order, return
			// an empty object text instead of throwing.
			if (left >= 0 && right >= 0 && right >= left)
				return jsonResult.Substring(left, right - left + 1);

			return "{}";
		}
		public ReportReader(JsonObject Params)
		{
		}
	}
}
