// Stand-in for the SAP system that 018 (ExtSap) works with, written for this project: the function
// modules that 018 calls, over the documents of FOLDER/documents.json and the settings rows kept in
// FOLDER/settings.json. documents.json is an array of packets:
//   {"INI_NAME", "BUKRS", "GJAHR", "BELNR", "XBLNR", "DATE" (YYYY-MM-DD), "SUM", "WAERS", "USER_NAME",
//    "TYPE", "ROUTE", "ORG": {"NAME", "INN", "KPP"}, "PARTNER": {"NAME", "INN", "KPP", "PHONE", "EMAIL"},
//    "ATTACHMENTS": [{"INI_NAME", "BUKRS", "GJAHR", "BELNR", "NAME", "FILE_NAME",
//                     "FILE_FORMAT_TYPE", "FILE_FORMAT_SUBTYPE", "FILE_FORMAT_VERSION"}]}
// where each attachment's content is the file FILE_NAME beside documents.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace SapServer
{
    internal class Functions
    {
        private readonly string _Folder;
        private readonly object _Lock = new object();
        private readonly JavaScriptSerializer _Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly List<Dictionary<string, object>> _Settings = new List<Dictionary<string, object>>();

        public Functions(string folder)
        {
            _Folder = folder;
            string settings = Path.Combine(folder, "settings.json");
            if (File.Exists(settings))
                foreach (object row in (object[])_Serializer.DeserializeObject(File.ReadAllText(settings)))
                    _Settings.Add((Dictionary<string, object>)row);
        }

        /// <summary>Runs the function module; its exporting and table parameters.</summary>
        public Dictionary<string, object> Call(string function, Dictionary<string, object> parameters)
        {
            switch (function)
            {
                case "/TORVOVIA/RFC_GET_LIST_PACKET":
                    return _GetListPacket(_Structure(parameters, "IS_FILTER"), _String(parameters, "IV_INI_NAME"));
                case "/TORVOVIA/RFC_GET_ATTACHMENT":
                    return _GetAttachment(_Structure(parameters, "IS_DOC_KEY"), _String(parameters, "IV_INI_NAME"));
                case "/TORVOVIA/RFC_DEL_PARAM":
                    return _DelParam(_String(parameters, "IV_INI_NAME"));
                case "/TORVOVIA/RFC_ADD_PARAM":
                    return _AddParam(parameters.ContainsKey("IT_SETTINGS") ? (object[])parameters["IT_SETTINGS"] : new object[0]);
                case "BAPI_COMPANYCODE_GETLIST":
                    return _CompanyCodeGetList();
                default:
                    throw new SapException("ABAP", string.Format("FU_NOT_FOUND: function module {0} does not exist", function));
            }
        }

        private static Dictionary<string, object> _Structure(Dictionary<string, object> parameters, string name)
        {
            return parameters.ContainsKey(name) ? (Dictionary<string, object>)parameters[name] : new Dictionary<string, object>();
        }

        private static string _String(Dictionary<string, object> values, string name)
        {
            return values.ContainsKey(name) ? Convert.ToString(values[name]) : "";
        }

        private List<Dictionary<string, object>> _Documents()
        {
            string path = Path.Combine(_Folder, "documents.json");
            var documents = new List<Dictionary<string, object>>();
            if (File.Exists(path))
                foreach (object document in (object[])_Serializer.DeserializeObject(File.ReadAllText(path)))
                    documents.Add((Dictionary<string, object>)document);
            return documents;
        }

        /// <summary>A date as YYYYMMDD (SAP's DATS), from YYYY-MM-DD or YYYYMMDD.</summary>
        private static string _Date(string date)
        {
            return date.Replace("-", "");
        }

        /// <summary>
        /// The packets of the ini that pass the filter (DATE_FROM, DATE_TO, ORG_INN/KPP,
        /// PARTNER_INN/KPP, each when given), page PAGE (1 when not given) of PAGE_SIZE packets: one
        /// row per attachment, EV_MORE_EXIST "X" when later pages hold packets.
        /// </summary>
        private Dictionary<string, object> _GetListPacket(Dictionary<string, object> filter, string iniName)
        {
            string from = _Date(_String(filter, "DATE_FROM")), to = _Date(_String(filter, "DATE_TO"));
            var packets = _Documents().Where(d =>
                _String(d, "INI_NAME") == iniName
                && (from == "" || string.CompareOrdinal(_Date(_String(d, "DATE")), from) >= 0)
                && (to == "" || string.CompareOrdinal(_Date(_String(d, "DATE")), to) <= 0)
                && _Matches(filter, "ORG", (Dictionary<string, object>)d["ORG"])
                && _Matches(filter, "PARTNER", (Dictionary<string, object>)d["PARTNER"])).ToList();
            int page = filter.ContainsKey("PAGE") ? Convert.ToInt32(filter["PAGE"]) : 1;
            int pageSize = filter.ContainsKey("PAGE_SIZE") ? Convert.ToInt32(filter["PAGE_SIZE"]) : packets.Count;
            var rows = new List<object>();
            foreach (var packet in packets.Skip((page - 1) * pageSize).Take(pageSize))
            {
                foreach (Dictionary<string, object> attachment in (object[])packet["ATTACHMENTS"])
                {
                    rows.Add(new Dictionary<string, object>
                    {
                        { "BUKRS", packet["BUKRS"] }, { "GJAHR", packet["GJAHR"] }, { "BELNR", packet["BELNR"] },
                        { "DOC_NAME", attachment["NAME"] }, { "DOC_INI_NAME", attachment["INI_NAME"] },
                        { "DOC_BUKRS", attachment["BUKRS"] }, { "DOC_GJAHR", attachment["GJAHR"] }, { "DOC_BELNR", attachment["BELNR"] },
                        { "DOC_XBLNR", packet["XBLNR"] }, { "DOC_DATE", packet["DATE"] }, { "DOC_SUM", packet["SUM"] }, { "DOC_WAERS", packet["WAERS"] },
                        { "DOC_PARTNER_NAME", ((Dictionary<string, object>)packet["PARTNER"])["NAME"] },
                        { "DOC_ORG_NAME", ((Dictionary<string, object>)packet["ORG"])["NAME"] },
                        { "DOC_USER_NAME", packet["USER_NAME"] },
                    });
                }
            }
            return new Dictionary<string, object>
            {
                { "ET_LIST_PACKET", rows },
                { "EV_MORE_EXIST", packets.Count > page * pageSize ? "X" : " " },
            };
        }

        /// <summary>The INN and KPP of the filter's ORG_/PARTNER_ fields, where given, are those of the party.</summary>
        private static bool _Matches(Dictionary<string, object> filter, string prefix, Dictionary<string, object> party)
        {
            string inn = _String(filter, prefix + "_INN"), kpp = _String(filter, prefix + "_KPP");
            return (inn == "" || inn == _String(party, "INN")) && (kpp == "" || kpp == _String(party, "KPP"));
        }

        /// <summary>
        /// The attachment of the key and ini with its packet: ES_STATUS 200, ES_XML_PACKET and
        /// ES_XML_ATTACHMENT (FILE_DATA the file's bytes in hex); 404 when no attachment has the key.
        /// </summary>
        private Dictionary<string, object> _GetAttachment(Dictionary<string, object> key, string iniName)
        {
            foreach (var packet in _Documents())
            {
                foreach (Dictionary<string, object> attachment in (object[])packet["ATTACHMENTS"])
                {
                    if (_String(attachment, "INI_NAME") != iniName || _String(attachment, "BUKRS") != _String(key, "BUKRS")
                        || _String(attachment, "GJAHR") != _String(key, "GJAHR") || _String(attachment, "BELNR") != _String(key, "BELNR"))
                        continue;
                    byte[] data = File.ReadAllBytes(Path.Combine(_Folder, _String(attachment, "FILE_NAME")));
                    return new Dictionary<string, object>
                    {
                        { "ES_STATUS", new Dictionary<string, object> { { "STATUS_CODE", 200 }, { "STATUS_MSG", "" }, { "STATUS_MSG_DETAIL", "" } } },
                        { "ES_XML_PACKET", new Dictionary<string, object>
                            {
                                { "XBLNR", packet["XBLNR"] }, { "TYPE", packet["TYPE"] }, { "ROUTE", packet["ROUTE"] },
                                { "ORG", packet["ORG"] }, { "PARTNER", packet["PARTNER"] },
                            } },
                        { "ES_XML_ATTACHMENT", new Dictionary<string, object>
                            {
                                { "FILE_NAME", attachment["FILE_NAME"] },
                                { "FILE_FORMAT_TYPE", _String(attachment, "FILE_FORMAT_TYPE") },
                                { "FILE_FORMAT_SUBTYPE", _String(attachment, "FILE_FORMAT_SUBTYPE") },
                                { "FILE_FORMAT_VERSION", _String(attachment, "FILE_FORMAT_VERSION") },
                                { "FILE_DATA", BitConverter.ToString(data).Replace("-", "") },
                            } },
                    };
                }
            }
            return new Dictionary<string, object>
            {
                { "ES_STATUS", new Dictionary<string, object>
                    {
                        { "STATUS_CODE", 404 }, { "STATUS_MSG", "Документ не найден" },
                        { "STATUS_MSG_DETAIL", string.Format("{0} {1} {2} {3}", iniName, _String(key, "BUKRS"), _String(key, "GJAHR"), _String(key, "BELNR")) },
                    } },
            };
        }

        /// <summary>Removes the settings rows of the ini.</summary>
        private Dictionary<string, object> _DelParam(string iniName)
        {
            lock (_Lock)
            {
                _Settings.RemoveAll(row => _String(row, "INI_NAME") == iniName);
                _SaveSettings();
            }
            return new Dictionary<string, object>();
        }

        /// <summary>Adds the rows of IT_SETTINGS (INI_NAME, ID, PARENT, PARAM_NAME, PARAM_VALUE, PARAM_TYPE).</summary>
        private Dictionary<string, object> _AddParam(object[] rows)
        {
            lock (_Lock)
            {
                foreach (Dictionary<string, object> row in rows)
                    _Settings.Add(row);
                _SaveSettings();
            }
            return new Dictionary<string, object>();
        }

        private void _SaveSettings()
        {
            File.WriteAllText(Path.Combine(_Folder, "settings.json"), _Serializer.Serialize(_Settings));
        }

        /// <summary>The company codes of the documents with their organisations' names.</summary>
        private Dictionary<string, object> _CompanyCodeGetList()
        {
            var list = new List<object>();
            foreach (var packet in _Documents().GroupBy(d => _String(d, "BUKRS")))
                list.Add(new Dictionary<string, object> { { "COMP_CODE", packet.Key }, { "COMP_NAME", ((Dictionary<string, object>)packet.First()["ORG"])["NAME"] } });
            return new Dictionary<string, object>
            {
                { "COMPANYCODE_LIST", list },
                { "RETURN", new Dictionary<string, object> { { "TYPE", "" }, { "MESSAGE", "" } } },
            };
        }
    }
}
