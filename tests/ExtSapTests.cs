using System;
using System.Diagnostics;
using System.IO;
using Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The stand-in SAP system (out/SapServer.exe, system TRV, client 100, number 00) over a copy of
    /// its example documents (out/stubs/sap), with one user.
    /// </summary>
    public class SapServerFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "sap-" + Guid.NewGuid().ToString("N"));
        private readonly Process _Process;

        public SapServerFixture()
        {
            Directory.CreateDirectory(Folder);
            foreach (string file in Directory.GetFiles(Path.Combine(LauncherFixture.Out, "stubs", "sap")))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            _Process = StandIns.Start("SapServer.exe " + Folder + " sapuser:secret", "127.0.0.18", 3300);
        }

        public void Dispose()
        {
            StandIns.Stop(_Process);
            Directory.Delete(Folder, true);
        }
    }

    [Collection("Launcher")]
    public class ExtSapTests : IClassFixture<SapServerFixture>
    {
        private readonly SapServerFixture _Sap;

        public ExtSapTests(SapServerFixture sap)
        {
            _Sap = sap;
        }

        /// <summary>A new connection of ExtSap to sap.example with the system ID, not yet logged in.</summary>
        private static string Connect(Page page, string systemId)
        {
            string service = page.GetPlugin("ExtSap");
            string connection = ((JsonObject)page.Call(service, "getConnection", new JsonObject { { "id", Guid.NewGuid().ToString() } }))["objectID"].ToString();
            page.Call(connection, "setConnectionInfo", new JsonObject
            {
                { "applicationServer", "sap.example" }, { "systemNumber", "00" }, { "systemId", systemId }, { "client", "100" }, { "language", "RU" },
            });
            return connection;
        }

        /// <summary>Page of PageSize 2 of the December documents of the ini SapInvoice.</summary>
        private static JsonObject List(Page page, string connection, int number)
        {
            var filter = new JsonObject { { "ДатаНачала", "2026-12-01T00:00:00" }, { "ДатаКонца", "2026-12-31T00:00:00" } };
            return (JsonObject)Unescaped(page.Call(connection, "getListDocument", "SapInvoice", new JsonObject { { "Страница", number }, { "РазмерСтраницы", 2 }, { "filter", filter } }));
        }

        /// <summary>The answer with its strings unescaped, as a page reads it.</summary>
        private static IJsonType Unescaped(IJsonType json)
        {
            if (json is JsonString)
                return new JsonString(Uri.UnescapeDataString(((JsonString)json).Value));
            if (json is JsonArray)
            {
                var array = new JsonArray();
                foreach (IJsonType item in (JsonArray)json)
                    array.Add(Unescaped(item));
                return array;
            }
            if (json is JsonObject)
            {
                var obj = new JsonObject();
                foreach (var item in (JsonObject)json)
                    obj[item.Key] = Unescaped(item.Value);
                return obj;
            }
            return json;
        }

        [Fact]
        public void ListDocumentGivesTheDocumentsOfTheDatesPageByPage()
        {
            using (var page = new Page())
            {
                string connection = Connect(page, "TRV");
                page.Call(connection, "login", "sapuser", "secret");
                JsonObject first = List(page, connection, 1), second = List(page, connection, 2);
                var records = (JsonArray)((JsonObject)first["Документ"])["d"];
                Assert.Equal("SapInvoice:1000:2026:5100000001", ((JsonArray)records[0])[0].ToString());
                Assert.Equal("SapInvoice:1000:2026:5100000002", ((JsonArray)records[1])[0].ToString());
                Assert.Equal((int)'X', (int)((JsonNumber)((JsonObject)first["Навигация"])["ЕстьЕще"]).Value);
                var attachments = (JsonArray)((JsonObject)((JsonArray)records[0])[7])["d"];
                Assert.Equal(2, attachments.Count);
                records = (JsonArray)((JsonObject)second["Документ"])["d"];
                Assert.Single(records);
                Assert.Equal("SapInvoice:2000:2026:5100000003", ((JsonArray)records[0])[0].ToString());
                Assert.Equal((int)' ', (int)((JsonNumber)((JsonObject)second["Навигация"])["ЕстьЕще"]).Value);
            }
        }

        [Fact]
        public void DocumentComesWithItsAttachmentsDecodedFromHex()
        {
            using (var page = new Page())
            {
                string connection = Connect(page, "TRV");
                page.Call(connection, "login", "sapuser", "secret");
                var list = (JsonObject)List(page, connection, 1)["Документ"];
                var record = new JsonObject { { "s", list["s"] }, { "d", ((JsonArray)list["d"])[0] } };
                var document = (JsonObject)Unescaped(page.Call(connection, "getDocument", "SapInvoice", record));
                Assert.Equal("АО Покупатель", ((JsonObject)((JsonObject)document["Контрагент"])["СвЮЛ"])["Название"].ToString());
                var files = (JsonArray)document["Вложение"];
                Assert.Equal(2, files.Count);
                foreach (JsonObject file in files)
                {
                    var content = (JsonObject)file["Файл"];
                    Assert.Equal(File.ReadAllBytes(Path.Combine(_Sap.Folder, content["Имя"].ToString())), Convert.FromBase64String(content["ДвоичныеДанные"].ToString()));
                }
            }
        }

        [Fact]
        public void AddParamStoresTheIniAsRowsInSap()
        {
            using (var page = new Page())
            {
                string connection = Connect(page, "TRV");
                page.Call(connection, "login", "sapuser", "secret");
                var statuses = new JsonArray { new JsonObject { { "Имя", "Новый" }, { "Значение", "N" } } };
                page.Call(connection, "addParam", new JsonObject { { "SapSettings", new JsonObject { { "Статусы", new JsonObject { { "Значение", statuses } } } } } });
                string settings = File.ReadAllText(Path.Combine(_Sap.Folder, "settings.json"));
                Assert.Contains("{\"INI_NAME\":\"SapSettings\",\"ID\":2,\"PARENT\":1,\"PARAM_NAME\":\"Статусы\",\"PARAM_VALUE\":\"\",\"PARAM_TYPE\":\"List\"}", settings);
                Assert.Contains("{\"INI_NAME\":\"SapSettings\",\"ID\":3,\"PARENT\":2,\"PARAM_NAME\":\"Новый\",\"PARAM_VALUE\":\"N\",\"PARAM_TYPE\":\"String\"}", settings);
            }
        }

        [Fact]
        public void LoginToAnUnknownSystemAnswersTheLogonError()
        {
            using (var page = new Page())
            {
                var answer = (JsonObject)page.Call(Connect(page, "XYZ"), "login", "sapuser", "secret");
                Assert.Equal("error", answer["type"].ToString());
                Assert.Contains("System XYZ unknown", Uri.UnescapeDataString(answer["error"].ToString()));
            }
        }

        [Fact]
        public void DocumentMissingInSapAnswersItsStatus()
        {
            using (var page = new Page())
            {
                string connection = Connect(page, "TRV");
                page.Call(connection, "login", "sapuser", "secret");
                var attachments = new JsonObject
                {
                    { "s", new JsonArray { new JsonObject { { "n", "Идентификатор" }, { "t", "Строка" } }, new JsonObject { { "n", "Название" }, { "t", "Строка" } }, new JsonObject { { "n", "iniName" }, { "t", "Строка" } } } },
                    { "d", new JsonArray { new JsonArray { "SapInvoiceFile:1000:2026:9999999999", "Счет-фактура", "SapInvoiceFile" } } },
                };
                var record = new JsonObject { { "s", new JsonArray { new JsonObject { { "n", "Вложения" }, { "t", "Выборка" } } } }, { "d", new JsonArray { attachments } } };
                var answer = (JsonObject)page.Call(connection, "getDocument", "SapInvoice", record);
                Assert.StartsWith("CLIENT_EXT_ERROR|404|", Uri.UnescapeDataString(answer["errorType"].ToString()));
            }
        }
    }
}
