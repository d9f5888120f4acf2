/*
 * Holds the settings record for one account and converts it to and from a JsonObject. The JSON
 * constructor reads nine fields, each in its own try block. GetJSON writes the same nine under the
 * same keys, so the two round-trip. Names and the private SID are not part of that JSON.
 * TORVOVIADiskSettings fills them through the public name fields and SetSID. The SID can also be
 * set and read in encoded form through Xid, which goes through the plugin context's EncodeString
 * and DecodeString.
 */
using System;
using Json;
using NormeVio.Common;

namespace NormeVio.DomainModel.Models
{
    public class TORVOVIADiskSettingsAccountInfo
    {
        /// <summary>
        /// Format string for the log line about an unreadable field. TORVOVIADiskSettings uses it
        /// too, for account and screenshot keys.
        /// </summary>
        public const string InfoTemplate = "Не удалось получить параметр:{0}";
        public string UUID;
        public string Domain;
        public string SyncPath;
        public string FirstName;
        public string LastName;
        public string MiddleName;
        /// <summary>
        /// Quota values are read through a long cast of the JSON number and stay 0 if that read
        /// fails.
        /// </summary>
        public long MaxQuotaSize;
        public long UsedSpaceSize;
        public bool IsPaused;
        public bool IsPersonalCabinet;
        public bool NotUsed;
        public string NameLink;
        /// <summary>
        /// Reachable only through SetSID, GetSID and the Xid property. It is null until one of the
        /// setters runs.
        /// </summary>
        private string _sid;

        /// <summary>
        /// Конструктор без параметров
        /// </summary>
        public TORVOVIADiskSettingsAccountInfo()
        {
        }

        /// <summary>
        /// Конструктор с параметрами JSON объекта
        /// </summary>
        /// <param name="jsonObject">Объект несущий аккаунт</param>
        public TORVOVIADiskSettingsAccountInfo(JsonObject jsonObject)
        {
            // UUID
            try
            {
                // Each key is read separately. A missing or mistyped value is logged with its name
                // and leaves only that field at its default (null, 0 or false).
                UUID = ((JsonString)jsonObject["UUID"]).Value;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(InfoTemplate, "UUID"));
            }
            // Domain
            try
            {
                Domain = ((JsonString)jsonObject["Domain"]).Value;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(InfoTemplate, "Domain"));
            }
            // SyncPath
            try
            {
                SyncPath = ((JsonString)jsonObject["SyncPath"]).Value;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(InfoTemplate, "SyncPath"));
            }
            // MaxQuotaSize
            try
            {
                // The explicit long conversion of JsonNumber comes from the Json library. Its
                // failure is caught and logged here like any other failure.
                MaxQuotaSize = (long)((JsonNumber)jsonObject["MaxQuotaSize"]);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(InfoTemplate, "MaxQuotaSize"));
            }
            // UsedSpaceSize
            try
            {
                UsedSpaceSize = (long)((JsonNumber)jsonObject["UsedSpaceSize"]);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(InfoTemplate, "UsedSpaceSize"));
            }
            // IsPaused
            try
            {
                IsPaused = ((JsonBoolean)jsonObject["IsPaused"]).Value;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(InfoTemplate, "IsPaused"));
            }
            // IsPersonalCabinet
            try
            {
                IsPersonalCabinet = ((JsonBoolean)jsonObject["IsPersonalCabinet"]).Value;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(InfoTemplate, "IsPersonalCabinet"));
            }
            // NotUsed
            try
            {
                NotUsed = ((JsonBoolean)jsonObject["NotUsed"]).Value;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(InfoTemplate, "NotUsed"));
            }
            // NameLink
            try
            {
                NameLink = ((JsonString)jsonObject["NameLink"]).Value;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(InfoTemplate, "NameLink"));
            }
        }

        /// <summary>
        /// The getter encodes the current _sid on every read. The setter decodes the incoming value
        /// before storing it, so _sid keeps the decoded form while Xid exposes the encoded one.
        /// </summary>
        public string Xid
        {
            get
            {
                return TORVOVIAPluginGlobalContext.Instance.EncodeString(_sid);
            }
            set
            {
                _sid = TORVOVIAPluginGlobalContext.Instance.DecodeString(value);
            }
        }

        /// <summary>
        /// Задать сид пользователя
        /// </summary>
        /// <param name="sid"></param>
        public void SetSID(string sid)
        {
            // Stores the value as given, with no decoding, unlike the Xid setter.
            _sid = sid;
        }

        /// <summary>
        /// Получить JSON объект с параметрами
        /// </summary>
        /// <returns></returns>
        public JsonObject GetJSON()
        {
            // The keys match those read by the JSON constructor. FirstName, LastName, MiddleName
            // and the SID are left out, so they are not kept through this JSON.
            JsonObject jsonObject = new JsonObject()
            {
                {"UUID", UUID},
                {"Domain", Domain},
                {"SyncPath", SyncPath},
                {"MaxQuotaSize", MaxQuotaSize},
                {"UsedSpaceSize", UsedSpaceSize},
                {"IsPaused", IsPaused},
                {"IsPersonalCabinet", IsPersonalCabinet},
                {"NotUsed", NotUsed},
                {"NameLink", NameLink}
            };

            return jsonObject;
        }

        /// <summary>
        /// Получить идентификатор пользователя
        /// </summary>
        /// <returns>Возвращает идентификатор пользователя</returns>
        public string GetSID()
        {
            // Returns null for an entry whose SID was never set, for example one that
            // FillAdditionalAccountsInfo did not match.
            return _sid;
        }
    }
}
