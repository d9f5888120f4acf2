// Stand-in for the EGAIS transport module (UTM) that the plug-ins Egais (015) and EgaisRetail (016)
// talk to, written for this project: plain HTTP on port 8080 of the address that stubs/certs/hosts.txt
// gives utm.test, keeping its documents in one folder:
//   FOLDER/in/<Type>/<n>.xml    outgoing documents the plug-in posted (POST /opt/in/<Type>, field xml_file);
//   FOLDER/out/<Type>/<n>.xml   incoming documents (a run may put its own here); for each posted document
//                               the stand-in adds its ticket as out/Ticket/<n>.xml;
//   FOLDER/xml/<n>.xml          cheques (POST /xml, field xml_file);
//   <n>.id beside a document    its replyId: the id the post of an outgoing document answered, also on its ticket.
// GET /                   a page naming the module's FSRAR-RSA-<FSRAR>;
// GET /opt/in, /opt/out … the documents under that path as <A><url replyId="…">address</url>…<ver>2</ver></A>;
// GET /opt/out/<Type>/<n> that document; DELETE of it removes it.
// A post answers <A><url>id</url><sign>SHA-256 of the XML</sign><ver>2</ver></A> (the cheque's url is
// its check address), or 400 with <A><error>…</error> when the xml_file part is not XML.
// Every request line is printed on stdout.
// Usage: mono out/Utm.exe FSRAR FOLDER
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using HttpStandIn;

namespace Utm
{
    internal static class Program
    {
        /// <summary>utm.test in stubs/certs/hosts.txt.</summary>
        private static readonly IPAddress Address = IPAddress.Parse("127.0.0.116");
        private const int Port = 8080;

        private static string _Fsrar;
        private static string _Folder;
        private static readonly object _Sync = new object();

        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: Utm.exe FSRAR FOLDER");
                return 2;
            }
            _Fsrar = args[0];
            _Folder = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(_Folder);
            Server.Serve("Utm", Address, Port, false, false, string.Format("Utm FSRAR-RSA-{0} listening on http://{1}:{2}/ over {3}", _Fsrar, Address, Port, _Folder), _Serve);
            return 0;
        }

        /// <summary>One request per connection.</summary>
        private static void _Serve(Request request)
        {
            Console.WriteLine(request.RequestLine);
            string path = Uri.UnescapeDataString(request.Path).TrimEnd('/');
            string host = request.Header("Host") ?? Address + ":" + Port;
            int status;
            string answer;
            lock (_Sync)
            {
                status = _Answer(request.Method, path, host, request.Headers, request.Body, out answer);
            }
            request.Respond(status, (path == "" ? "text/html" : "application/xml") + "; charset=utf-8", Encoding.UTF8.GetBytes(answer));
        }

        /// <summary>The answer to one request and its status.</summary>
        private static int _Answer(string method, string path, string host, Dictionary<string, string> headers, byte[] body, out string answer)
        {
            answer = "";
            if (method == "GET" && path == "")
            {
                answer = string.Format("<html><head><title>UTM</title></head><body><h1>UTM</h1><p>RSA: FSRAR-RSA-{0}</p></body></html>", _Fsrar);
                return 200;
            }
            if (method == "POST" && (path.StartsWith("/opt/in/") || path == "/xml"))
            {
                string xml = _XmlFile(headers, body);
                try
                {
                    new XmlDocument().LoadXml(xml ?? "");
                }
                catch (XmlException e)
                {
                    answer = string.Format("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?><A><error>{0}</error><ver>2</ver></A>",
                        SecurityElement.Escape(xml == null ? "no xml_file part" : e.Message));
                    return 400;
                }
                string id = Guid.NewGuid().ToString();
                string url = id;
                if (path == "/xml")
                {
                    _Store(Path.Combine(_Folder, "xml"), xml, null);
                    url = _CheckUrl(id, xml);
                }
                else
                {
                    string type = path.Substring("/opt/in/".Length);
                    _Store(Path.Combine(_Folder, "in", type), xml, id);
                    _Store(Path.Combine(_Folder, "out", "Ticket"), string.Format(
                        "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Ticket><Owner>{0}</Owner><TicketDate>{1:yyyy-MM-ddTHH:mm:ss}</TicketDate><TransportId>{2}</TransportId><DocType>{3}</DocType><Conclusion>Accepted</Conclusion></Ticket>",
                        _Fsrar, DateTime.Now, id, SecurityElement.Escape(type)), id);
                }
                answer = string.Format("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?><A><url>{0}</url><sign>{1}</sign><ver>2</ver></A>",
                    SecurityElement.Escape(url), _Sign(xml));
                return 200;
            }
            if (!path.StartsWith("/opt/") || path.Contains(".."))
            {
                return 404;
            }
            string folder = Path.Combine(_Folder, path.Substring("/opt/".Length).Replace('/', Path.DirectorySeparatorChar));
            string file = folder + ".xml";
            if (method == "GET" && File.Exists(file))
            {
                answer = File.ReadAllText(file, Encoding.UTF8);
                return 200;
            }
            if (method == "GET")
            {
                var list = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?><A>");
                if (Directory.Exists(folder))
                {
                    var documents = new List<string>(Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories));
                    documents.Sort((a, b) => Path.GetDirectoryName(a) != Path.GetDirectoryName(b)
                        ? string.CompareOrdinal(a, b) : _Number(a).CompareTo(_Number(b)));
                    foreach (string document in documents)
                    {
                        string relative = document.Substring(_Folder.Length + 1, document.Length - _Folder.Length - 5).Replace(Path.DirectorySeparatorChar, '/');
                        string idFile = Path.ChangeExtension(document, ".id");
                        list.AppendFormat("<url{0}>http://{1}/opt/{2}</url>",
                            File.Exists(idFile) ? " replyId=\"" + SecurityElement.Escape(File.ReadAllText(idFile).Trim()) + "\"" : "", host, relative);
                    }
                }
                answer = list.Append("<ver>2</ver></A>").ToString();
                return 200;
            }
            if (method == "DELETE" && File.Exists(file))
            {
                File.Delete(file);
                File.Delete(Path.ChangeExtension(file, ".id"));
                return 200;
            }
            return 404;
        }

        /// <summary>The text of the multipart part named xml_file; null if there is none.</summary>
        private static string _XmlFile(Dictionary<string, string> headers, byte[] body)
        {
            string contentType;
            if (!headers.TryGetValue("Content-Type", out contentType) || contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return null;
            }
            string boundary = "--" + contentType.Substring(contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase) + 9).Trim('"', ' ');
            string text = Encoding.UTF8.GetString(body);
            foreach (string part in text.Split(new[] { boundary }, StringSplitOptions.None))
            {
                int end = part.IndexOf("\r\n\r\n");
                if (end < 0 || part.Substring(0, end).IndexOf("name=\"xml_file\"", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                string content = part.Substring(end + 4);
                return content.EndsWith("\r\n") ? content.Substring(0, content.Length - 2) : content;
            }
            return null;
        }

        /// <summary>Writes the next numbered document of the folder, with its replyId beside it when there is one.</summary>
        private static void _Store(string folder, string xml, string id)
        {
            Directory.CreateDirectory(folder);
            int n = 1;
            while (File.Exists(Path.Combine(folder, n + ".xml")))
            {
                n++;
            }
            if (id != null)
            {
                File.WriteAllText(Path.Combine(folder, n + ".id"), id);
            }
            File.WriteAllText(Path.Combine(folder, n + ".xml"), xml, new UTF8Encoding(false));
        }

        private static int _Number(string document)
        {
            int n;
            return int.TryParse(Path.GetFileNameWithoutExtension(document), out n) ? n : int.MaxValue;
        }

        /// <summary>The check address of a cheque: its id, the cheque's date and time and its till.</summary>
        private static string _CheckUrl(string id, string xml)
        {
            var cheque = new XmlDocument();
            cheque.LoadXml(xml);
            XmlElement root = cheque.DocumentElement;
            return string.Format(CultureInfo.InvariantCulture, "https://check.egais.ru?id={0}&dt={1}&cn={2}",
                id, root.GetAttribute("datetime"), root.GetAttribute("kassa"));
        }

        private static string _Sign(string xml)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(xml))).Replace("-", "");
            }
        }
    }
}
