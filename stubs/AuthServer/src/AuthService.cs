// Stand-in for the sites' sign-in service, written for this project: the JSON-RPC 2.0 methods that
// AccountService (009), BrowserManager (010) and the launcher call, answered as Lib's records.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Json;
using Lib.Records;

namespace AuthServer
{
    /// <summary>
    /// Users come from the command line (login:password; user ID = position, from 1), and their
    /// certificates (cert:path=login, PEM or DER). A sign-in by password or by unique key gives a
    /// fresh SID, a sign-in by certificate a fresh SID enveloped (CMS EnvelopedData) for that
    /// certificate; the other methods find the user by the "sid" cookie and answer 401 without a
    /// known one. Refusals are JSON-RPC errors in a 200 answer,
    /// which NetHelper.CallBLObject turns into BLObjectException.
    /// </summary>
    internal class AuthService
    {
        private class User
        {
            public string Login;
            public string Password;
            public uint Id;
            public string Uuid;
        }

        private class RpcError : Exception
        {
            public RpcError(string message) : base(message)
            {
            }
        }

        /// <summary>Above every version the callers compare with (3.7.2.200 in 010, 3.7.3.150 in the launcher).</summary>
        private const string PlatformVersion = "3.7.4.0";

        /// <summary>Methods answered without a session.</summary>
        private static readonly HashSet<string> _SignInMethods = new HashSet<string>
        {
            "САП.АутентифицироватьРасш",
            "САП.АутентифицироватьсяПоУникальномуКлючу",
            "САП.АутентифицироватьсяПоСертификату",
            "САП.ПроверитьСертификатыДляАутентификацииПолный"
        };

        private readonly Dictionary<string, User> _Users = new Dictionary<string, User>();
        private readonly Dictionary<string, User> _Sessions = new Dictionary<string, User>();
        /// <summary>Users by the base64 of their certificate's DER.</summary>
        private readonly Dictionary<string, User> _Certificates = new Dictionary<string, User>();

        public AuthService(string[] logins)
        {
            foreach (string arg in logins)
            {
                if (arg.StartsWith("cert:"))
                {
                    continue;
                }
                int colon = arg.IndexOf(':');
                if (colon <= 0)
                {
                    throw new ArgumentException("login:password expected: " + arg);
                }
                string login = arg.Substring(0, colon);
                _Users.Add(login, new User
                {
                    Login = login,
                    Password = arg.Substring(colon + 1),
                    Id = (uint)_Users.Count + 1,
                    Uuid = new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(login))).ToString()
                });
            }
            foreach (string arg in logins)
            {
                int equals = arg.LastIndexOf('=');
                User user;
                if (!arg.StartsWith("cert:"))
                {
                    continue;
                }
                if (equals < 0 || !_Users.TryGetValue(arg.Substring(equals + 1), out user))
                {
                    throw new ArgumentException("cert:path=login of a given login:password expected: " + arg);
                }
                _Certificates.Add(Convert.ToBase64String(new X509Certificate2(arg.Substring(5, equals - 5)).RawData), user);
            }
        }

        /// <summary>Answers one JSON-RPC request: the HTTP status, and the answer's text.</summary>
        public int Call(string request, string sid, out string answer)
        {
            var response = new JsonObject();
            response.Add("jsonrpc", "2.0");
            IJsonType id = JsonNull.Null;
            string method = null;
            User user = null;
            int status = 200;
            try
            {
                JsonObject call;
                using (var parser = new JsonParser(new StringReader(request), true))
                {
                    call = parser.ParseObject();
                }
                if (call.ContainsKey("id"))
                {
                    id = call["id"];
                }
                method = ((JsonString)call["method"]).Value;
                lock (_Sessions)
                {
                    if (sid != null)
                    {
                        _Sessions.TryGetValue(sid, out user);
                    }
                }
                if (user == null && !_SignInMethods.Contains(method))
                {
                    status = 401;
                    throw new RpcError("Сессия не найдена или устарела");
                }
                response.Add("result", _Answer(method, call.ContainsKey("params") ? call["params"] as JsonObject : null, user));
            }
            catch (Exception e)
            {
                var error = new JsonObject();
                error.Add("code", -32000);
                error.Add("message", e is RpcError ? e.Message : e.ToString());
                response.Add("error", error);
            }
            response.Add("id", id);
            Console.WriteLine("{0} {1} -> {2}{3}", method, user == null ? "-" : user.Login, status, response.ContainsKey("error") ? " error" : "");

            using (var writer = new JsonWriter())
            {
                response.Write(writer);
                answer = writer.ToString();
            }
            return status;
        }

        /// <summary>
        /// The hash of the session's user, the STOMP channel that 034's StompClient subscribes to
        /// (GET /!hash/); null without a known session.
        /// </summary>
        public string UserHash(string sid)
        {
            lock (_Sessions)
            {
                User user;
                return sid != null && _Sessions.TryGetValue(sid, out user) ? user.Uuid : null;
            }
        }

        private IJsonType _Answer(string method, JsonObject args, User user)
        {
            switch (method)
            {
                case "САП.АутентифицироватьРасш":
                    User byPassword;
                    if (!_Users.TryGetValue(_String(args, "login") ?? "", out byPassword) || byPassword.Password != _String(args, "password"))
                    {
                        throw new RpcError("Неверный логин или пароль");
                    }
                    var parameters = new RecordSet();
                    var parameter = new Record();
                    parameter.Add("Параметр", "ИдСессии");
                    parameter.Add("Значение", _NewSid(byPassword));
                    parameters.AddRecord(parameter);
                    return parameters.ToJson();

                case "САП.АутентифицироватьсяПоУникальномуКлючу":
                    var bySid = new Record();
                    bySid.Add("sid", _NewSid(_UserByUak(_String(args, "uak"))));
                    return bySid.ToJson();

                case "САП.АутентифицироватьсяПоСертификату":
                    User byCertificate;
                    string certificate = _String(args, "Сертификат");
                    if (certificate == null || !_Certificates.TryGetValue(Convert.ToBase64String(Convert.FromBase64String(certificate)), out byCertificate))
                    {
                        throw new RpcError("Сертификат не зарегистрирован ни у одного пользователя");
                    }
                    // Mono's EnvelopedCms wraps id-data content in an OCTET STRING before encrypting;
                    // for another content type (here id-ct-anyContentType) it encrypts the content octets of the DER value given,
                    // so the decrypted bytes are the SID itself (shorter than 128 bytes).
                    byte[] sid = Encoding.UTF8.GetBytes(_NewSid(byCertificate));
                    var content = new byte[sid.Length + 2];
                    content[0] = 4;
                    content[1] = (byte)sid.Length;
                    sid.CopyTo(content, 2);
                    var envelope = new EnvelopedCms(new ContentInfo(new Oid("1.2.840.113549.1.9.16.1.0"), content));
                    envelope.Encrypt(new CmsRecipient(new X509Certificate2(Convert.FromBase64String(certificate))));
                    var sessionParameters = new RecordSet();
                    var sessionParameter = new Record();
                    sessionParameter.Add("Параметр", "ИдСессии");
                    sessionParameter.Add("Значение", Convert.ToBase64String(envelope.Encode()));
                    sessionParameters.AddRecord(sessionParameter);
                    return sessionParameters.ToJson();

                case "САП.ПроверитьСертификатыДляАутентификацииПолный":
                    var checkedCertificates = new RecordSet();
                    foreach (Record checkedCertificate in RecordSet.FromJson(args["Отпечатки"]).GetRecordList())
                    {
                        var answer = new Record();
                        Field file;
                        answer.Add("@Индекс", checkedCertificate.GetInteger("@Индекс"));
                        answer.Add("МожноВойти", checkedCertificate.TryGetValue("Файл", out file) && file is FieldBinary && ((FieldBinary)file).Value != null
                            && _Certificates.ContainsKey(Convert.ToBase64String(((FieldBinary)file).Value)));
                        checkedCertificates.AddRecord(answer);
                    }
                    return checkedCertificates.ToJson();

                case "САП.ТекущийПользователь":
                    var current = new Record();
                    current.Add("КлассПользователя", "Пользователь");
                    current.Add("ИдентификаторСервисаПрофилей", user.Uuid, StringFieldType.FieldUUID);
                    return current.ToJson();

                case "СервисПрофилей.ПолучитьЛицаПоИд":
                    var persons = new RecordSet();
                    foreach (IJsonType uuid in (JsonArray)args["Персоны"])
                    {
                        foreach (User person in _Users.Values)
                        {
                            if (uuid is JsonString && ((JsonString)uuid).Value == person.Uuid)
                            {
                                var record = new Record();
                                record.Add("Фамилия", person.Login);
                                record.Add("Имя", "");
                                record.Add("Отчество", "");
                                record.Add("Должности", new RecordSet());
                                persons.AddRecord(record);
                            }
                        }
                    }
                    return persons.ToJson();

                case "САП.ПолучитьУникальныйКлючАутентификации":
                    var uak = new Record();
                    uak.Add("uak", _Uak(user, _String(args, "InstallID") ?? ""));
                    return uak.ToJson();

                case "Платформа.Версия":
                    return new JsonString(PlatformVersion);

                case "САП.GetTicketForCurrentSid":
                    return new JsonString(Guid.NewGuid().ToString("N"));

                case "NotificationCenter.List":
                    return new JsonArray();

                case "NotificationCenter.MarkRead":
                    return JsonNull.Null;
            }
            if (Disk.IsDiskMethod(method))
            {
                return Program.Disk.Answer(method, args, user.Uuid);
            }
            throw new RpcError("Метод не найден: " + method);
        }

        /// <summary>A fresh SID: "session-userid-random" in hex, the user ID where Lib's Sid reads it.</summary>
        private string _NewSid(User user)
        {
            lock (_Sessions)
            {
                string sid = string.Format("{0:x8}-{1:x8}-{2:N}", _Sessions.Count + 1, user.Id, Guid.NewGuid());
                _Sessions.Add(sid, user);
                return sid;
            }
        }

        /// <summary>
        /// The unique key of a user on an installation: login and install ID, with a hash over them
        /// and the password, so a key stays valid across restarts of this server until the password
        /// changes.
        /// </summary>
        private static string _Uak(User user, string installId)
        {
            string text = user.Login + "\n" + installId;
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text + "\n" + user.Password));
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "." + BitConverter.ToString(hash).Replace("-", "");
        }

        private User _UserByUak(string uak)
        {
            try
            {
                string text = Encoding.UTF8.GetString(Convert.FromBase64String(uak.Substring(0, uak.IndexOf('.'))));
                string login = text.Substring(0, text.IndexOf('\n'));
                User user;
                if (_Users.TryGetValue(login, out user) && _Uak(user, text.Substring(login.Length + 1)) == uak)
                {
                    return user;
                }
            }
            catch (Exception)
            {
            }
            throw new RpcError("Неверный уникальный ключ аутентификации");
        }

        private static string _String(JsonObject args, string name)
        {
            return args != null && args.ContainsKey(name) && args[name] is JsonString ? ((JsonString)args[name]).Value : null;
        }
    }
}
