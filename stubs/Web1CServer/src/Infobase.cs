// Stand-in for a 1C:Enterprise 8.3 web server, written for this project: the infobase it publishes
// (users from the command line, a document type РеализацияТоваровУслуг with its table part Товары,
// catalogs Контрагенты and Номенклатура, an enumeration СтавкиНДС) and the web client's commands
// answered from it: login, users, logout, types, modules/defs, modules/call, logForm (list and
// object forms, their data descriptions) and dlist?cmd=query (a page of the list by period).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Json;

namespace Web1CServer
{
    internal class Infobase
    {
        private const string Version = "8.3.6.2100";
        private const string ConfigVersion = "1.0.0.1";
        private const string Copyright = "Торговля (стенд), редакция 1.0";
        /// <summary>The id of the configuration's type set, which the client hands back to "types".</summary>
        private const string TypesId = "7c1f0a52d3e84b6f9a20c5e1b4d8f306";

        private const string StringType = "3a1e6d10-5b2c-4f7e-9d01-000000000001";
        private const string NumberType = "3a1e6d10-5b2c-4f7e-9d01-000000000002";
        private const string BooleanType = "3a1e6d10-5b2c-4f7e-9d01-000000000003";
        private const string DateType = "3a1e6d10-5b2c-4f7e-9d01-000000000004";
        private const string StructureType = "3a1e6d10-5b2c-4f7e-9d01-000000000005";
        /// <summary>The type of a reference attribute whose value carries its own type (#v).</summary>
        private const string AnyRefType = "3a1e6d10-5b2c-4f7e-9d01-000000000006";
        private const string DocumentType = "b2f0c4e8-1a3d-4c5b-8e7f-100000000001";
        private const string ContractorsType = "b2f0c4e8-1a3d-4c5b-8e7f-200000000001";
        private const string GoodsType = "b2f0c4e8-1a3d-4c5b-8e7f-200000000002";
        private const string VatType = "b2f0c4e8-1a3d-4c5b-8e7f-300000000001";
        private const string ModuleId = "e4d7a9b1-0c3f-4a6e-b8d2-000000000001";
        private const string DocumentName = "РеализацияТоваровУслуг";
        private const string ZeroDate = "0001-01-01T00:00:00";

        private class Item
        {
            public string Id;
            public string Name;
            public string Inn;
        }

        private class Row
        {
            public string Goods;
            public double Quantity;
            public double Price;
            public double Sum { get { return Quantity * Price; } }
        }

        private class Document
        {
            public string Id;
            public string Number;
            public DateTime Date;
            public string Contractor;
            public List<Row> Rows = new List<Row>();
            public double Sum { get { return Rows.Sum(r => r.Sum); } }
            public string Presentation { get { return string.Format("Реализация товаров и услуг {0} от {1:dd.MM.yyyy H:mm:ss}", Number, Date); } }
        }

        /// <summary>An opened form: the document list, or the object form of a document or catalog item.</summary>
        private class Form
        {
            public string Kind;
            public string Name;
        }

        private readonly Dictionary<string, string> _Users = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _Sessions = new Dictionary<string, string>();
        private readonly Dictionary<string, Form> _Forms = new Dictionary<string, Form>();
        private readonly Dictionary<string, Item> _Contractors = new Dictionary<string, Item>();
        private readonly Dictionary<string, Item> _Goods = new Dictionary<string, Item>();
        private readonly List<Document> _Documents = new List<Document>();

        public Infobase(string[] users)
        {
            foreach (string user in users)
            {
                int colon = user.IndexOf(':');
                _Users[user.Substring(0, colon)] = user.Substring(colon + 1);
            }
            _AddItem(_Contractors, "c0000001-0000-4000-8000-000000000001", "ООО \"Ромашка\"", "7701000001");
            _AddItem(_Contractors, "c0000001-0000-4000-8000-000000000002", "ИП Васильев", "500100000002");
            _AddItem(_Goods, "a0000001-0000-4000-8000-000000000001", "Бумага А4", null);
            _AddItem(_Goods, "a0000001-0000-4000-8000-000000000002", "Картридж", null);
            _AddItem(_Goods, "a0000001-0000-4000-8000-000000000003", "Степлер", null);
            _AddDocument("d0000001-0000-4000-8000-000000000001", "0001", new DateTime(2026, 12, 1, 10, 0, 0), "c0000001-0000-4000-8000-000000000001",
                new Row { Goods = "a0000001-0000-4000-8000-000000000001", Quantity = 10, Price = 250 },
                new Row { Goods = "a0000001-0000-4000-8000-000000000002", Quantity = 2, Price = 1800.5 });
            _AddDocument("d0000001-0000-4000-8000-000000000002", "0002", new DateTime(2026, 12, 3, 15, 30, 0), "c0000001-0000-4000-8000-000000000002",
                new Row { Goods = "a0000001-0000-4000-8000-000000000003", Quantity = 1, Price = 420 });
            _AddDocument("d0000001-0000-4000-8000-000000000003", "0003", new DateTime(2026, 12, 10, 9, 15, 0), "c0000001-0000-4000-8000-000000000001",
                new Row { Goods = "a0000001-0000-4000-8000-000000000001", Quantity = 5, Price = 250 });
        }

        private static void _AddItem(Dictionary<string, Item> catalog, string id, string name, string inn)
        {
            catalog.Add(id, new Item { Id = id, Name = name, Inn = inn });
        }

        private void _AddDocument(string id, string number, DateTime date, string contractor, params Row[] rows)
        {
            _Documents.Add(new Document { Id = id, Number = number, Date = date, Contractor = contractor, Rows = rows.ToList() });
        }

        public Answer Handle(Request request)
        {
            string path = request.Path;
            if (path.EndsWith("/scripts/mod_main_loader.js"))
            {
                return _Script(string.Format("var types=[K(\"String\",\"Строка\",\"{0}\"),K(\"Number\",\"Число\",\"{1}\"),K(\"Boolean\",\"Булево\",\"{2}\"),K(\"Date\",\"Дата\",\"{3}\")];",
                    StringType, NumberType, BooleanType, DateType));
            }
            if (path.EndsWith("/scripts/mod_main_mainform.js"))
            {
                return _Script(string.Format("var structures=[K(\"Structure\",\"Структура\",\"{0}\")];", StructureType));
            }
            int e1cib = path.IndexOf("/e1cib/", StringComparison.Ordinal);
            if (e1cib >= 0)
            {
                lock (this)
                {
                    return _Command(path.Substring(e1cib + 7), request);
                }
            }
            if (path.EndsWith("/"))
            {
                return new Answer
                {
                    ContentType = "text/html",
                    Body = "<!DOCTYPE html>\r\n<html><head><meta charset=\"utf-8\"><script>\r\nvar lang = \"ru\";\r\nvar platform = \"" + path +
                           "\";\r\nvar url = platform + \"mainform.html?sysver=" + Version + "\";\r\n</script></head><body></body></html>\r\n"
                };
            }
            return Answer.Error(404, "Ресурс не найден", path);
        }

        private static Answer _Script(string text)
        {
            return new Answer { ContentType = "application/javascript", Body = "function K(en,ru,id){return {en:en,ru:ru,id:id};}\r\n" + text + "\r\n" };
        }

        private Answer _Command(string command, Request request)
        {
            if (command == "login")
            {
                return _Login(request);
            }
            if (command == "users")
            {
                return new Answer { ContentType = "text/plain", Body = string.Join("\r\n", _Users.Keys) + "\r\n" };
            }
            string session;
            if (!request.Cookies.TryGetValue("ibsession", out session) || !_Sessions.ContainsKey(session))
            {
                return Answer.Error(403, "Сеанс отсутствует или удален", null);
            }
            switch (command)
            {
                case "logout":
                    _Sessions.Remove(session);
                    return _Response(new JsonObject());
                case "types":
                    return _Types(request);
                case "modules/defs":
                    return _Response(new JsonObject { { "server", new JsonArray { new JsonObject { { "code", "СтандартныеПодсистемыВызовСервера" }, { "id", ModuleId } } } } });
                case "modules/call":
                    return _Call(request);
                case "logForm":
                    return request.Query.ContainsKey("cmd") && request.Query["cmd"] == "dataDescrWMethods" ? _DataDescr(request) : _OpenForm(request);
                case "dlist":
                    return _List(request);
            }
            return Answer.Error(404, "Неизвестная команда", command);
        }

        private Answer _Login(Request request)
        {
            string credentials = request.Query.ContainsKey("cred") ? Encoding.UTF8.GetString(Convert.FromBase64String(request.Query["cred"])) : ":";
            int colon = credentials.IndexOf(':');
            string login = credentials.Substring(0, colon);
            string password;
            if (!_Users.TryGetValue(login, out password) || password != credentials.Substring(colon + 1))
            {
                return Answer.Error(401, "Ошибка аутентификации", "Идентификация пользователя не выполнена");
            }
            if (!request.Query.ContainsKey("version") || request.Query["version"] != Version)
            {
                return Answer.Error(400, "Версия клиента не соответствует версии сервера", request.Query.ContainsKey("version") ? request.Query["version"] : "");
            }
            string session = Guid.NewGuid().ToString();
            _Sessions[session] = login;
            Answer answer = _Response(new JsonObject
            {
                { "user", login },
                { "config", ConfigVersion },
                { "types", TypesId },
                { "splash", new JsonObject { { "copyright", Copyright } } }
            });
            answer.Cookie = "ibsession=" + session;
            return answer;
        }

        private Answer _Types(Request request)
        {
            if (!request.Query.ContainsKey("types") || request.Query["types"] != TypesId)
            {
                return Answer.Error(400, "Неизвестный набор типов", null);
            }
            return _Response(new JsonObject
            {
                { "refs", new JsonArray
                    {
                        new JsonObject { { "ru", "ДокументСсылка" }, { "type", new JsonArray { _Type(DocumentName, DocumentType) } } },
                        new JsonObject { { "ru", "СправочникСсылка" }, { "type", new JsonArray { _Type("Контрагенты", ContractorsType), _Type("Номенклатура", GoodsType) } } }
                    }
                },
                { "enums", new JsonObject { { "type", new JsonArray { _Type("СтавкиНДС", VatType) } } } }
            });
        }

        private static JsonObject _Type(string code, string clsid)
        {
            return new JsonObject { { "code", code }, { "clsid", clsid } };
        }

        /// <summary>A server method call: the client's launch parameters come back with the configuration's own.</summary>
        private Answer _Call(Request request)
        {
            if (!request.Query.ContainsKey("id") || request.Query["id"] != ModuleId)
            {
                return Answer.Error(404, "Модуль не найден", null);
            }
            JsonObject root = (JsonObject)_Parse(request.Body)["root"];
            if (root["name"].ToString() != "ПараметрыРаботыКлиентаПриЗапуске")
            {
                return Answer.Error(500, "Метод объекта не обнаружен", root["name"].ToString());
            }
            var properties = new JsonArray();
            foreach (JsonObject property in (JsonArray)((JsonObject)((JsonArray)root["param"])[0])["Property"])
            {
                properties.Add(new JsonObject { { "name", property["name"] }, { "Value", property["Value"] } });
            }
            properties.Add(new JsonObject { { "name", "ВерсияКонфигурации" }, { "Value", ConfigVersion } });
            return _Response(new JsonObject { { "Property", properties } });
        }

        /// <summary>logForm?cmd=query: opens the list form of a document type or the object form of one object.</summary>
        private Answer _OpenForm(Request request)
        {
            JsonObject root = (JsonObject)_Parse(request.Body)["root"];
            string[] key = root["key"].ToString().Split('.');
            string formId = Guid.NewGuid().ToString();
            if (key.Length == 3 && key[0] == "Документ" && key[1] == DocumentName && key[2] == "ФормаСписка")
            {
                _Forms[formId] = new Form { Kind = key[0], Name = key[1] };
                return _Response(new JsonObject
                {
                    { "id", formId },
                    { "altId", "DynamicList.0:Документ." + DocumentName },
                    { "remotekey", formId.ToUpperInvariant() },
                    { "dsfd", new JsonArray { new JsonObject { { "answer", new JsonObject { { "SchemeURL", "e1cib/list/Документ." + DocumentName } } } } } }
                });
            }
            if (key.Length == 3 && key[2] == "ФормаОбъекта")
            {
                JsonObject prm = ((JsonArray)((JsonObject)root["prms"])["prm"]).Cast<JsonObject>().FirstOrDefault(p => p["name"].ToString() == "Ключ");
                string id = prm == null ? "" : prm["val"].ToString();
                JsonObject data = _ObjectData(key[0], key[1], id);
                if (data == null)
                {
                    return Answer.Error(404, "Объект не найден", string.Format("{0}.{1} {2}", key[0], key[1], id));
                }
                _Forms[formId] = new Form { Kind = key[0], Name = key[1] };
                return _Response(new JsonObject { { "id", formId }, { "props", new JsonObject { { "v", new JsonArray { data } } } } });
            }
            return Answer.Error(404, "Форма не найдена", root["key"].ToString());
        }

        /// <summary>The attributes of an object in the order of its form's description: values in v, types of references in #v.</summary>
        private JsonObject _ObjectData(string kind, string name, string id)
        {
            var values = new JsonArray();
            var types = new JsonArray();
            if (kind == "Документ" && name == DocumentName)
            {
                Document document = _Documents.FirstOrDefault(d => d.Id == id);
                if (document == null)
                {
                    return null;
                }
                var items = new JsonArray();
                foreach (Row row in document.Rows)
                {
                    items.Add(new JsonObject { { "v", new JsonArray { row.Goods, row.Quantity, row.Price, row.Sum } } });
                }
                _Add(values, new IJsonType[] { (JsonString)document.Id, (JsonString)document.Number, (JsonString)_Date(document.Date), (JsonString)document.Contractor,
                    (JsonNumber)document.Sum, new JsonObject { { "count", document.Rows.Count }, { "item", items } } });
                _Add(types, new IJsonType[] { (JsonString)DocumentType, (JsonString)"undefined", (JsonString)"undefined", (JsonString)ContractorsType,
                    (JsonString)"undefined", (JsonString)"undefined" });
            }
            else if (kind == "Справочник" && (name == "Контрагенты" || name == "Номенклатура"))
            {
                Item item;
                if (!(name == "Контрагенты" ? _Contractors : _Goods).TryGetValue(id, out item))
                {
                    return null;
                }
                _Add(values, new IJsonType[] { (JsonString)item.Id, (JsonString)item.Name, (JsonString)(item.Inn ?? "") });
                _Add(types, new IJsonType[] { (JsonString)(name == "Контрагенты" ? ContractorsType : GoodsType), (JsonString)"undefined", (JsonString)"undefined" });
            }
            else
            {
                return null;
            }
            return new JsonObject { { "v", values }, { "#v", types } };
        }

        /// <summary>logForm?cmd=dataDescrWMethods: the structure of an opened form's data.</summary>
        private Answer _DataDescr(Request request)
        {
            Form form;
            if (!request.Query.ContainsKey("formId") || !_Forms.TryGetValue(request.Query["formId"], out form))
            {
                return Answer.Error(404, "Форма не найдена", request.Query.ContainsKey("formId") ? request.Query["formId"] : "");
            }
            var structure = new JsonArray();
            if (form.Kind == "Документ")
            {
                structure.Add(_Structure("root.Объект", _Field("Ссылка", AnyRefType), _Field("Номер", StringType), _Field("Дата", DateType),
                    _Field("Контрагент", AnyRefType), _Field("СуммаДокумента", NumberType),
                    new JsonObject { { "name", "Товары" }, { "type", new JsonObject { { "name", "root.Объект.Товары" } } } }));
                structure.Add(_Structure("root.Объект.Товары", _Field("Номенклатура", GoodsType), _Field("Количество", NumberType),
                    _Field("Цена", NumberType), _Field("Сумма", NumberType)));
            }
            else
            {
                structure.Add(_Structure("root.Объект", _Field("Ссылка", AnyRefType), _Field("Наименование", StringType), _Field("ИНН", StringType)));
            }
            return _Response(new JsonObject { { "descr", new JsonObject { { "structure", structure } } } });
        }

        private static JsonObject _Structure(string name, params JsonObject[] fields)
        {
            var array = new JsonArray();
            _Add(array, fields);
            return new JsonObject { { "name", name }, { "field", array } };
        }

        private static JsonObject _Field(string name, string type)
        {
            return new JsonObject { { "name", name }, { "type", new JsonObject { { "__content", type } } } };
        }

        /// <summary>dlist?cmd=query: a page of the documents of the period, from the current one on, in date order.</summary>
        private Answer _List(Request request)
        {
            JsonObject root = (JsonObject)_Parse(request.Body)["root"];
            JsonObject list = (JsonObject)root["list"];
            if (list["MainTable"].ToString() != "Документ." + DocumentName)
            {
                return Answer.Error(404, "Таблица не найдена", list["MainTable"].ToString());
            }
            JsonObject period = (JsonObject)root["period"];
            string start = period["startDate"].ToString();
            string end = period["endDate"].ToString();
            IEnumerable<Document> documents = _Documents.OrderBy(d => d.Date)
                .Where(d => start == ZeroDate || d.Date >= _ParseDate(start))
                .Where(d => end == ZeroDate || d.Date < _ParseDate(end).AddDays(1));
            if (root.ContainsKey("current"))
            {
                string current = root["current"].ToString();
                documents = documents.SkipWhile(d => d.Id != current);
            }
            List<Document> page = documents.Take(Convert.ToInt32(root["page"].ToString())).ToList();

            var rows = new JsonArray();
            var documentRefs = new JsonArray();
            var contractorRefs = new JsonArray();
            var contractors = new HashSet<string>();
            foreach (Document document in page)
            {
                rows.Add(new JsonObject { { "v", new JsonArray { document.Id, document.Number, _Date(document.Date), document.Contractor, document.Sum } } });
                documentRefs.Add(new JsonObject { { "id", document.Id }, { "__content", document.Presentation } });
                if (contractors.Add(document.Contractor))
                {
                    contractorRefs.Add(new JsonObject { { "id", document.Contractor }, { "__content", _Contractors[document.Contractor].Name } });
                }
            }
            var fields = new JsonArray
            {
                new JsonObject { { "nameRu", "Ссылка" }, { "type", new JsonObject { { "__content", DocumentType } } } },
                new JsonObject { { "nameRu", "Номер" } },
                new JsonObject { { "nameRu", "Дата" } },
                new JsonObject { { "nameRu", "Контрагент" }, { "type", new JsonObject { { "__content", ContractorsType } } } },
                new JsonObject { { "nameRu", "СуммаДокумента" } }
            };
            var forward = new JsonObject { { "dataDescr", new JsonObject { { "structure", new JsonArray { new JsonObject { { "name", "root" }, { "field", fields } } } } } } };
            if (rows.Count > 0)
            {
                forward.Add("rows", rows);
            }
            return _Response(new JsonObject
            {
                { "forward", new JsonArray { forward } },
                { "refs", new JsonObject { { "item", new JsonArray
                    {
                        new JsonObject { { "typeId", DocumentType }, { "ref", documentRefs } },
                        new JsonObject { { "typeId", ContractorsType }, { "ref", contractorRefs } }
                    } } } }
            });
        }

        private static void _Add(JsonArray array, params IJsonType[] items)
        {
            foreach (IJsonType item in items)
            {
                array.Add(item);
            }
        }

        private static string _Date(DateTime date)
        {
            return date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        private static DateTime _ParseDate(string text)
        {
            return DateTime.ParseExact(text, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        private static Answer _Response(JsonObject response)
        {
            return new Answer { Body = JsonConvert.Serialize(new JsonObject { { "response", response } }, false) };
        }

        /// <summary>The client's request bodies are JavaScript literals: bare undefined and trailing commas.</summary>
        private static JsonObject _Parse(string body)
        {
            body = Regex.Replace(body, @"(?<![""\w])undefined(?![""\w])", "null");
            body = Regex.Replace(body, @",\s*([}\]])", "$1");
            return JsonConvert.Deserialize<JsonObject>(body);
        }
    }
}
