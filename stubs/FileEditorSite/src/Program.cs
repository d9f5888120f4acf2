// Stand-in for a site whose files FileEditor (021) downloads, written for this project: HTTPS
// (TcpListener + SslStream with out/stubs/server.pfx) on the address that stubs/certs/hosts.txt
// gives fileeditor-site.test, port 443. Every POST is a JSON-RPC call, answered whatever its
// method from the folder given on the command line: params {"Имя": "<file name>"} gives
// {"result": {"Данные": "<the file's bytes in base64>"}}, the form FileDownloader reads; a name
// that is no file of the folder gives a JSON-RPC error.
// Usage: mono out/FileEditorSite.exe <folder>
using System;
using System.IO;
using System.Net;
using System.Text;
using HttpStandIn;
using Json;

namespace FileEditorSite
{
    internal static class Program
    {
        /// <summary>fileeditor-site.test in stubs/certs/hosts.txt.</summary>
        private static readonly IPAddress Address = IPAddress.Parse("127.0.0.20");
        private const int Port = 443;

        private static string _Folder;

        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: FileEditorSite.exe <folder>");
                return 2;
            }
            _Folder = Path.GetFullPath(args[0]);
            Server.Serve("FileEditorSite", Address, Port, true, true,
                string.Format("FileEditorSite listening on https://{0}:{1}/ with the files of {2}", Address, Port, _Folder), _Answer);
            return 0;
        }

        /// <summary>Answers one request.</summary>
        private static void _Answer(Request request)
        {
            var response = new JsonObject();
            response.Add("jsonrpc", "2.0");
            string file = null;
            try
            {
                var call = new JsonParser(new StringReader(Encoding.UTF8.GetString(request.Body)), true).ParseObject();
                file = ((JsonObject)call["params"])["Имя"].ToString();
                string path = Path.GetFullPath(Path.Combine(_Folder, file));
                if (Path.GetDirectoryName(path) != _Folder || !File.Exists(path))
                    throw new FileNotFoundException("Нет файла " + file);
                var result = new JsonObject();
                result.Add("Данные", Convert.ToBase64String(File.ReadAllBytes(path)));
                response.Add("result", result);
            }
            catch (Exception e)
            {
                var error = new JsonObject();
                error.Add("code", -32000);
                error.Add("message", e.Message);
                response.Add("error", error);
            }
            response.Add("id", 1);
            Console.WriteLine("{0} -> {1}", file, response.ContainsKey("error") ? "error" : "ok");

            request.Respond(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(JsonConvert.Serialize(response)));
        }
    }
}
