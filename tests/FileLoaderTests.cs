using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The file stand-in (out/FileServer.exe, files.example): the site's file methods, the chunk
    /// storage and the disk API, keeping what it receives.
    /// </summary>
    public class FileServerFixture : IDisposable
    {
        private readonly Process _Process;

        public FileServerFixture()
        {
            _Process = StandIns.Start("FileServer.exe", "127.0.0.11");
        }

        public void Dispose()
        {
            StandIns.Stop(_Process);
        }
    }

    /// <summary>
    /// FileLoader's uploads and downloads through the launcher, as a page passes them the stand-in's
    /// URLs and a session.
    /// </summary>
    [Collection("Launcher")]
    public class FileLoaderTests : IClassFixture<FileServerFixture>, IDisposable
    {
        private const string Rpc = "https://files.example/service/torvovia-rpc-service300.dll";
        private const string Sid = "00000001-00000001-files";
        private const string SaveDialogTitle = "Выберите путь сохранения файла";
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "fileloader-" + Guid.NewGuid().ToString("N"));

        public FileLoaderTests()
        {
            Directory.CreateDirectory(_Dir);
        }

        public void Dispose()
        {
            Directory.Delete(_Dir, true);
        }

        private static string Text(IJsonType value)
        {
            return Uri.UnescapeDataString(value.ToString());
        }

        private string Temp(string name, byte[] data)
        {
            string path = Path.Combine(_Dir, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        private static JsonObject Upload(IJsonType fileName, string newFileName)
        {
            return new JsonObject
            {
                { "targetURL", Rpc }, { "method", "Файл.Загрузить" }, { "XSBISSessionID", Sid }, { "fileName", fileName },
                { "newFileName", newFileName }, { "fileParams", new JsonObject() }, { "requestParams", new JsonObject() }
            };
        }

        /// <summary>The data of a pluginsCallbackEvents event.</summary>
        private static JsonArray EventData(JsonObject message)
        {
            JsonObject call = JsonConvert.Deserialize<JsonObject>(((JsonObject)message["eventInfo"])["Answer"].ToString());
            return (JsonArray)((JsonObject)((JsonObject)call["data"])["data"])["array"];
        }

        /// <summary>ИдО of the object that the upload's answer names.</summary>
        private static string ObjectId(IJsonType answer)
        {
            return ((JsonObject)JsonConvert.Deserialize<JsonObject>(Text(answer))["result"])["ИдО"].ToString();
        }

        private static byte[] Get(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Headers.Add("Cookie", "sid=" + Sid);
            using (var response = request.GetResponse())
            using (var data = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(data);
                return data.ToArray();
            }
        }

        /// <summary>The bytes of a site object, by the GET of ReadFile that downloadFileAndDecrypt makes.</summary>
        private static byte[] ReadFile(string id)
        {
            string query = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"ИдО\":\"" + id + "\"}"));
            return Get(Rpc + "?method=Файл.ReadFile&params=" + Uri.EscapeDataString(query) + "&id=0");
        }

        [Fact]
        public void UploadFileAndUploadZipFileLeaveTheFilesOnTheServer()
        {
            byte[] text = Encoding.UTF8.GetBytes("первый файл\n"), binary = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            string a = Temp("a.txt", text), b = Temp("b.bin", binary);
            using (var page = new Page())
            {
                string id = page.GetPlugin("FileLoader");
                Assert.Equal(text, ReadFile(ObjectId(page.Call(id, "uploadFile", Upload(new JsonString(a), "")))));

                byte[] zip = ReadFile(ObjectId(page.Call(id, "uploadZipFile", Upload(new JsonArray { a, b }, "both.zip"))));
                using (var archive = new ZipArchive(new MemoryStream(zip)))
                {
                    Assert.Equal(new[] { "a.txt", "b.bin" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
                    var entry = new MemoryStream();
                    archive.GetEntry("b.bin").Open().CopyTo(entry);
                    Assert.Equal(binary, entry.ToArray());
                }
            }
        }

        [Fact]
        public void BigFileGoesUpInChunksAndComesBackWhole()
        {
            var data = new byte[25 * 1024 * 1024 + 12345];
            new Random(11).NextBytes(data);
            string big = Temp("big.bin", data);
            using (var page = new Page())
            {
                string id = page.GetPlugin("FileLoader");
                var request = new JsonObject { { "targetURL", "files.example" }, { "fileName", big }, { "XSBISSessionID", Sid } };
                string guid = Text(page.Call(id, "uploadToBigFileStorage", JsonConvert.Serialize(request)));

                JsonObject done = page.WaitEvent("uploadToBigFileStorageEvent", 120000);
                Assert.NotNull(done);
                JsonArray info = EventData(done);
                Assert.Equal(guid, Text(info[2]));
                string url = Text(info[1]);
                Assert.StartsWith("https://files.example/cstorage/", url);
                Assert.Equal(data, Get(url));
                Assert.Equal("[]", Text(page.Call(id, "uploadToBigFileStorageInfo")));

                // The same FileLoader then uploads it to the disk in parts.
                request["targetURL"] = new JsonString("https://files.example/disk/api/v1/docs/");
                page.Call(id, "uploadToTorvoviaDisk", JsonConvert.Serialize(request));
                JsonObject uploaded = page.WaitEvent("uploadToTorvoviaDiskCompleteEvent", 120000);
                Assert.NotNull(uploaded);
                Assert.Equal(data, Get(Text(EventData(uploaded)[2])));

                // Without a session the storage refuses the chunks: the error comes, and no success.
                request["targetURL"] = new JsonString("files.example");
                request["XSBISSessionID"] = new JsonString("");
                page.Call(id, "uploadToBigFileStorage", JsonConvert.Serialize(request));
                Assert.NotNull(page.WaitEvent("uploadToBigFileError", 60000));
                Assert.Null(page.WaitEvent("uploadToBigFileStorageEvent", 30000));
            }
        }

        [Fact]
        public void DownloadFileAndDecryptSavesTheFileTheServerHoldsEncrypted()
        {
            string container = "fileloader-test-" + Guid.NewGuid().ToString("N");
            byte[] original = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("содержимое отчёта\n", 100)));
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (Stream entry = archive.CreateEntry("report.txt").Open())
                entry.Write(original, 0, original.Length);
            string saved = Path.Combine(_Dir, "saved.txt");
            using (var crypto = new CryptoPage())
            using (var page = new Page())
            {
                try
                {
                    string cert = crypto.NewContainer(container, "Получатель");
                    string encrypted = crypto.Text("EncryptData", Convert.ToBase64String(zip.ToArray()), new JsonArray { CryptoPage.Ref(cert) });
                    string id = page.GetPlugin("FileLoader");
                    string objectId = ObjectId(page.Call(id, "uploadFile", Upload(new JsonString(Temp("report.enc", Convert.FromBase64String(encrypted))), "report.txt")));

                    Task save = Task.Run(() => SaveAs(saved));
                    var request = new JsonObject
                    {
                        { "downloadID", container }, { "targetUrl", "https://files.example/" }, { "objectName", "Файл" }, { "objectID", objectId },
                        { "XSBISSessionID", Sid }, { "rootFolder", _Dir }, { "certContainerName", container }
                    };
                    Assert.True(((JsonBoolean)page.Call(id, "downloadFileAndDecrypt", request)).Value);
                    save.Wait();

                    JsonObject done = page.WaitEvent("downloadFileAndDecryptCompleteEvent", 60000);
                    Assert.NotNull(done);
                    Assert.Equal(saved, Text(EventData(done)[1]));
                    Assert.Equal(original, File.ReadAllBytes(saved));

                    // The same FileLoader answers a second download (its thread has shown a dialog).
                    string again = Path.Combine(_Dir, "again.txt");
                    Task saveAgain = Task.Run(() => SaveAs(again));
                    request["downloadID"] = new JsonString(container + "-2");
                    Assert.True(((JsonBoolean)page.Call(id, "downloadFileAndDecrypt", request)).Value);
                    saveAgain.Wait();
                    Assert.NotNull(page.WaitEvent("downloadFileAndDecryptCompleteEvent", 60000));
                    Assert.Equal(original, File.ReadAllBytes(again));
                }
                finally
                {
                    crypto.Call("DestroyContainer", container);
                }
            }
        }

        [Fact]
        public void DownloadOfAnObjectTheSiteLacksAnswersTheDownloadError()
        {
            using (var page = new Page())
            {
                string id = page.GetPlugin("FileLoader");
                var request = new JsonObject
                {
                    { "downloadID", Guid.NewGuid().ToString() }, { "targetUrl", "https://files.example/" }, { "objectName", "Файл" }, { "objectID", "no-such" },
                    { "XSBISSessionID", Sid }, { "rootFolder", _Dir }, { "certContainerName", "any" }
                };
                var answer = (JsonObject)page.Call(id, "downloadFileAndDecrypt", request);
                Assert.Equal("FILE_DOWNLOAD_EXCEPTION", answer["errorType"].ToString());
                // A site that can't be reached: the plug-in's own error wraps the network one.
                request["downloadID"] = new JsonString(Guid.NewGuid().ToString());
                request["targetUrl"] = new JsonString("https://localhost:9/");
                answer = (JsonObject)page.Call(id, "downloadFileAndDecrypt", request);
                Assert.Equal("FILE_DOWNLOAD_EXCEPTION", answer["errorType"].ToString());
            }
        }

        [Fact]
        public void FileInfoOfAMissingFileAnswersAnError()
        {
            using (var page = new Page())
            {
                string id = page.GetPlugin("FileLoader");
                Assert.True(((JsonObject)page.Call(id, "getFileInfo", Path.Combine(_Dir, "missing.txt"))).ContainsKey("errorType"));
            }
        }

        /// <summary>Waits for the save dialog and answers it with this path.</summary>
        private static void SaveAs(string path)
        {
            for (int i = 0; i < 60; i++)
            {
                string dialog = Desktop.Windows(SaveDialogTitle).FirstOrDefault();
                if (dialog != null)
                {
                    Desktop.Xdotool("windowfocus --sync " + dialog);
                    Desktop.Xdotool("key ctrl+a");
                    Desktop.Xdotool("type --delay 30 " + path);
                    Desktop.Xdotool("key Return");
                    return;
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException("no save dialog");
        }
    }
}
