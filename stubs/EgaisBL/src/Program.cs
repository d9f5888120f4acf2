// Stand-in for the sites' EGAIS business logic (BL) that the plug-ins Egais (015) and EgaisRetail (016)
// call, written for this project: JSON-RPC 2.0 over plain HTTP on port 80 of the address that
// stubs/certs/hosts.txt gives egais-bl.test, at any path (Egais calls {url}/egais/service/torvovia-rpc-service300.dll,
// EgaisRetail its cloud address). Calls without the sid cookie given on the command line get 401.
// Its state is FOLDER/bl.json, read at each call and written back after each change:
//   {"OutDocs":    [{"Task":1, "Org":1, "Status":10, "DocContent":"<xml…>", "Url":"http://utm.test:8080/opt/in/WayBill_v3",
//                    "FSRAR":"030000123456", "Regex":"(?<=FSRAR-RSA-)(\\d+)"}, …],
//    "ReadInDocs": [{"Task":3, "Org":1, "Url":"http://utm.test:8080/opt/out", "FSRAR":…, "Regex":…}, …],
//    "InDocs":     [ … like ReadInDocs, with Status … ],
//    "Warehouses": {"<warehouse>": {"Host":"http://utm.test", "Port":8080, "FSRAR":…, "INN":…, "KPP":…, "Name":…, "Address":…}}}
// <List>.GetTaskList(UserTo, Orgs) answers the list's tasks of those organizations whose Status is not 0
// (Completed) as a RecordSet (Task, Status, DocContent, Url, FSRAR, Regex). What the plug-in reports
// moves a task on, as the BL does:
//   OutDocs.DocSent(Task, Ticket)   the ticket's <url> becomes DocContent (the replyId), Status 20, Url <UTM>/opt/out;
//   OutDocs.ReplyReceived(Task, Reply)  Status 30, Url <UTM>/opt/ (its in and out lists are cleared of the replyId);
//   OutDocs.DocRemoved, InDocs.DocRemoved(Task)  Status 0;
//   ReadInDocs.SetResult(Task, Urls, Docs)  an InDocs task (Status 10) for each Url that has none yet;
//   <List>.Error(Task, Error)       only recorded.
// EGAIS.BuildCheque(Warehouse, Kassa, Shift, Number, DateTime, PositionList) answers the warehouse's UTM
// (Host, Port, FSRAR) and the cheque (Cheque1) of the positions ({barcode, ean, price, volume}) as a Record;
// an unknown warehouse is a JSON-RPC error.
// Every call is appended to FOLDER/calls.log as "<method> <params as JSON>" and printed on stdout.
// Usage: mono out/EgaisBL.exe FOLDER SID
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using HttpStandIn;
using Json;
using Lib.Records;

namespace EgaisBL
{
    internal static class Program
    {
        /// <summary>egais-bl.test in stubs/certs/hosts.txt.</summary>
        private static readonly IPAddress Address = IPAddress.Parse("127.0.0.16");
        private const int Port = 80;

        private static string _Folder;
        private static string _Sid;
        private static readonly object _Sync = new object();

        private static int Main(string[] args)
        {
            if (args.Length != 2 || !File.Exists(Path.Combine(args[0], "bl.json")))
            {
                Console.Error.WriteLine("Usage: EgaisBL.exe FOLDER SID (FOLDER holding bl.json)");
                return 2;
            }
            _Folder = Path.GetFullPath(args[0]);
            _Sid = args[1];
            Server.Serve("EgaisBL", Address, Port, false, false, string.Format("EgaisBL listening on http://{0}:{1}/ over {2}", Address, Port, _Folder), _Serve);
            return 0;
        }

        /// <summary>One request per connection.</summary>
        private static void _Serve(Request request)
        {
            int status = 404;
            string answer = "";
            if (request.Method == "POST")
            {
                status = request.Sid == _Sid ? 200 : 401;
                answer = _Call(Encoding.UTF8.GetString(request.Body), status == 200);
            }
            request.Respond(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(answer));
        }

        /// <summary>Answers one JSON-RPC request: a result, or an error in the answer.</summary>
        private static string _Call(string request, bool signedIn)
        {
            var response = new JsonObject();
            response.Add("jsonrpc", "2.0");
            IJsonType id = JsonNull.Null;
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
                string method = ((JsonString)call["method"]).Value;
                JsonObject parameters = call.ContainsKey("params") ? call["params"] as JsonObject ?? new JsonObject() : new JsonObject();
                string line = method + " " + JsonConvert.Serialize(parameters);
                Console.WriteLine(signedIn ? line : line + " -> 401");
                if (!signedIn)
                {
                    throw new Exception("Сессия не найдена или устарела");
                }
                lock (_Sync)
                {
                    File.AppendAllText(Path.Combine(_Folder, "calls.log"), line + "\n", new UTF8Encoding(false));
                    response.Add("result", _Answer(method, parameters));
                }
            }
            catch (Exception e)
            {
                var error = new JsonObject();
                error.Add("code", -32000);
                error.Add("message", e.Message);
                response.Add("error", error);
            }
            response.Add("id", id);
            return JsonConvert.Serialize(response);
        }

        private static IJsonType _Answer(string method, JsonObject parameters)
        {
            string path = Path.Combine(_Folder, "bl.json");
            JsonObject state;
            using (var parser = new JsonParser(new StringReader(File.ReadAllText(path, Encoding.UTF8)), true))
            {
                state = parser.ParseObject();
            }
            string list = method.Substring(0, method.IndexOf('.') < 0 ? 0 : method.IndexOf('.'));
            IJsonType result = JsonBoolean.True;
            switch (method)
            {
                case "OutDocs.GetTaskList":
                case "ReadInDocs.GetTaskList":
                case "InDocs.GetTaskList":
                    return _TaskList(_List(state, list), (JsonArray)parameters["Orgs"]);
                case "OutDocs.DocSent":
                    JsonObject sent = _Task(state, list, parameters);
                    Match replyId = Regex.Match(((JsonString)parameters["Ticket"]).Value, "<url>([^<]+)</url>");
                    if (replyId.Success)
                    {
                        sent["DocContent"] = new JsonString(replyId.Groups[1].Value);
                        sent["Status"] = new JsonNumber(20);
                        sent["Url"] = new JsonString(new Uri(new Uri(((JsonString)sent["Url"]).Value), "/opt/out").ToString());
                    }
                    break;
                case "OutDocs.ReplyReceived":
                    JsonObject replied = _Task(state, list, parameters);
                    replied["Status"] = new JsonNumber(30);
                    replied["Url"] = new JsonString(new Uri(new Uri(((JsonString)replied["Url"]).Value), "/opt/").ToString());
                    break;
                case "OutDocs.DocRemoved":
                case "InDocs.DocRemoved":
                    _Task(state, list, parameters)["Status"] = new JsonNumber(0);
                    break;
                case "ReadInDocs.SetResult":
                    JsonObject read = _Task(state, list, parameters);
                    JsonArray inDocs = _List(state, "InDocs");
                    int next = 1;
                    foreach (string name in new[] { "OutDocs", "ReadInDocs", "InDocs" })
                    {
                        foreach (JsonObject task in _List(state, name))
                        {
                            next = Math.Max(next, (int)((JsonNumber)task["Task"]).Value + 1);
                        }
                    }
                    foreach (IJsonType url in (JsonArray)parameters["Urls"])
                    {
                        bool known = false;
                        foreach (JsonObject task in inDocs)
                        {
                            known |= ((JsonString)task["Url"]).Value == url.ToString();
                        }
                        if (!known)
                        {
                            inDocs.Add(new JsonObject { { "Task", next++ }, { "Org", read["Org"] }, { "Status", 10 }, { "Url", url.ToString() },
                                { "FSRAR", read["FSRAR"] }, { "Regex", read["Regex"] } });
                        }
                    }
                    state["InDocs"] = inDocs;
                    break;
                case "OutDocs.Error":
                case "ReadInDocs.Error":
                case "InDocs.Error":
                    return result;
                case "EGAIS.BuildCheque":
                    return _BuildCheque(state, parameters);
                default:
                    throw new Exception("Метод " + method + " не найден");
            }
            File.WriteAllText(path, JsonConvert.Serialize(state, true), new UTF8Encoding(false));
            return result;
        }

        private static JsonArray _List(JsonObject state, string name)
        {
            return state.ContainsKey(name) ? (JsonArray)state[name] : new JsonArray();
        }

        /// <summary>The task of the list that the call's "Task" names.</summary>
        private static JsonObject _Task(JsonObject state, string list, JsonObject parameters)
        {
            double number = ((JsonNumber)parameters["Task"]).Value;
            foreach (JsonObject task in _List(state, list))
            {
                if (((JsonNumber)task["Task"]).Value == number)
                {
                    return task;
                }
            }
            throw new Exception(string.Format("Задача {0} не найдена в {1}", number, list));
        }

        /// <summary>The tasks of the organizations that are not completed, as a RecordSet.</summary>
        private static IJsonType _TaskList(JsonArray tasks, JsonArray orgs)
        {
            var organizations = new HashSet<double>();
            foreach (IJsonType org in orgs)
            {
                organizations.Add(((JsonNumber)org).Value);
            }
            var recordSet = new RecordSet();
            foreach (JsonObject task in tasks)
            {
                int status = task.ContainsKey("Status") ? (int)((JsonNumber)task["Status"]).Value : 10;
                if (status == 0 || !organizations.Contains(((JsonNumber)task["Org"]).Value))
                {
                    continue;
                }
                var record = new Record();
                record.Add("Task", (int)((JsonNumber)task["Task"]).Value);
                record.Add("Status", status);
                record.Add("DocContent", _Text(task, "DocContent"));
                record.Add("Url", _Text(task, "Url"));
                record.Add("FSRAR", _Text(task, "FSRAR"));
                record.Add("Regex", _Text(task, "Regex"));
                recordSet.AddRecord(record);
            }
            return recordSet.ToJson();
        }

        private static string _Text(JsonObject o, string name)
        {
            return o.ContainsKey(name) && o[name] is JsonString ? ((JsonString)o[name]).Value : "";
        }

        /// <summary>The warehouse's UTM and the cheque of the positions.</summary>
        private static IJsonType _BuildCheque(JsonObject state, JsonObject parameters)
        {
            string warehouse = parameters["Warehouse"].ToString();
            JsonObject warehouses = state.ContainsKey("Warehouses") ? (JsonObject)state["Warehouses"] : new JsonObject();
            if (!warehouses.ContainsKey(warehouse))
            {
                throw new Exception(string.Format("Склад {0} не подключён к ЕГАИС", warehouse));
            }
            var utm = (JsonObject)warehouses[warehouse];
            JsonArray positions;
            using (var parser = new JsonParser(new StringReader(((JsonString)parameters["PositionList"]).Value), true))
            {
                positions = parser.ParseArray();
            }
            DateTime dateTime;
            string when = parameters["DateTime"].ToString();
            if (DateTime.TryParse(when, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime))
            {
                when = dateTime.ToString("ddMMyyHHmm", CultureInfo.InvariantCulture);
            }
            var cheque = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            cheque.AppendFormat("<Cheque inn=\"{0}\" kpp=\"{1}\" address=\"{2}\" name=\"{3}\" kassa=\"{4}\" shift=\"{5}\" number=\"{6}\" datetime=\"{7}\">\n",
                _Attribute(utm, "INN"), _Attribute(utm, "KPP"), _Attribute(utm, "Address"), _Attribute(utm, "Name"),
                SecurityElement.Escape(parameters["Kassa"].ToString()), SecurityElement.Escape(parameters["Shift"].ToString()),
                SecurityElement.Escape(parameters["Number"].ToString()), SecurityElement.Escape(when));
            foreach (JsonObject position in positions)
            {
                cheque.AppendFormat(CultureInfo.InvariantCulture, "  <Bottle price=\"{0:0.00}\" barcode=\"{1}\" ean=\"{2}\" volume=\"{3:0.0000}\"/>\n",
                    ((JsonNumber)position["price"]).Value, _Attribute(position, "barcode"), _Attribute(position, "ean"), ((JsonNumber)position["volume"]).Value);
            }
            cheque.Append("</Cheque>");
            var record = new Record();
            record.Add("Host", _Text(utm, "Host"));
            record.Add("Port", (int)((JsonNumber)utm["Port"]).Value);
            record.Add("FSRAR", _Text(utm, "FSRAR"));
            record.Add("Cheque1", cheque.ToString());
            return record.ToJson();
        }

        private static string _Attribute(JsonObject o, string name)
        {
            return SecurityElement.Escape(o.ContainsKey(name) ? o[name].ToString() : "");
        }
    }
}
