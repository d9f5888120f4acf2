using System;
using System.Diagnostics;
using System.Linq;
using Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The 1C web server stand-in (out/Web1CServer.exe) on web1c.test, with one user.
    /// </summary>
    public class Web1CServerFixture : IDisposable
    {
        public const string Url = "http://web1c.test/trade/";
        private readonly Process _Process;

        public Web1CServerFixture()
        {
            _Process = StandIns.Start("Web1CServer.exe Администратор:secret", "127.0.0.19", 80);
        }

        public void Dispose()
        {
            StandIns.Stop(_Process);
        }
    }

    [Collection("Launcher")]
    public class ExtWeb1CTests : IClassFixture<Web1CServerFixture>
    {
        private const string Document = "РеализацияТоваровУслуг";

        /// <summary>The integration settings a page hands over: the list's columns and the document's fields with its table part.</summary>
        private static JsonObject Ini()
        {
            return JsonConvert.Deserialize<JsonObject>(@"{""РеализацияТоваровУслуг"": {
                ""Реестр1С_Тип"": {""Значение"": ""'РеализацияТоваровУслуг'""},
                ""СписокДокументов"": {""Данные"": {
                    ""Идентификатор"": {""Значение"": ""Ссылка""},
                    ""Номер"": {""Значение"": ""Номер""},
                    ""Дата"": {""Значение"": ""Дата"", ""Тип"": ""Дата"", ""Формат"": ""ДФ=dd.MM.yyyy""},
                    ""Контрагент"": {""Значение"": ""Контрагент""},
                    ""Сумма"": {""Значение"": ""СуммаДокумента""}}},
                ""Док"": {""Значение"": ""Документ.РеализацияТоваровУслуг""},
                ""Номер"": {""Значение"": ""[Док].Номер""},
                ""Контрагент"": {""Значение"": ""[Док].Контрагент""},
                ""КонтрагентИНН"": {""Значение"": ""[Контрагент].ИНН""},
                ""Товары"": {""Значение"": {""Строки"": [
                    {""Тип"": ""ТабличнаяЧасть"", ""Имя"": ""Строка"", ""Значение"": ""[Док].Товары""},
                    {""Имя"": ""Номенклатура"", ""Значение"": ""[Строка].Номенклатура""},
                    {""Имя"": ""Наименование"", ""Значение"": ""[Номенклатура].Наименование""},
                    {""Имя"": ""Количество"", ""Значение"": ""[Строка].Количество""}]}}}}");
        }

        /// <summary>
        /// A connection on a page that calls methods by name only (new Page(false), no ParamsType), as
        /// the connection's methods take parameters.
        /// </summary>
        private static string Connect(Page page, string id)
        {
            var service = (JsonObject)page.Call("", "getPlugin", "ExtWeb1C", "1.0.0.0", new JsonObject());
            Assert.True(service.ContainsKey("objectID"), JsonConvert.Serialize(service));
            var param = new JsonObject { { "id", id }, { "url", Web1CServerFixture.Url }, { "ini", Ini() } };
            var connection = (JsonObject)page.Call(service["objectID"].ToString(), "getConnection", param);
            Assert.True(connection.ContainsKey("objectID"), JsonConvert.Serialize(connection));
            return connection["objectID"].ToString();
        }

        private static string Text(IJsonType value)
        {
            return Uri.UnescapeDataString(value.ToString());
        }

        [Fact]
        public void LoginSignsInAndAWrongPasswordAnswersTheServersText()
        {
            using (var page = new Page(false))
            {
                string refused = Connect(page, "wrong-" + Guid.NewGuid());
                var error = (JsonObject)page.Call(refused, "login", "Администратор", "wrong");
                Assert.Equal("error", error["type"].ToString());
                Assert.Contains("Ошибка аутентификации\nИдентификация пользователя не выполнена", Text(error["error"]));

                string connection = Connect(page, "login-" + Guid.NewGuid());
                Assert.Equal("JsonObject", ((JsonObject)page.Call(connection, "login", "Администратор", "secret"))["name"].ToString());
                Assert.Equal("Торговля (стенд), редакция 1.0", Text(((JsonObject)page.Call(connection, "setSystemInfo"))["nameConf"]));
                page.Call(connection, "logout");
            }
        }

        [Fact]
        public void ListGivesThePeriodsDocumentsAndADocumentItsTable()
        {
            using (var page = new Page(false))
            {
                string connection = Connect(page, "list-" + Guid.NewGuid());
                page.Call(connection, "login", "Администратор", "secret");
                page.Call(connection, "setSystemInfo");
                var filter = new JsonObject { { "РазмерСтраницы", 10 }, { "filter", new JsonObject { { "ДатаНачала", "2026-12-01 00:00:00" }, { "ДатаКонца", "2026-12-05 00:00:00" } } } };
                var list = (JsonObject)page.Call(connection, "getListDocument", Document, filter);

                var names = ((JsonArray)list["s"]).Select(f => Text(((JsonObject)f)["n"])).ToList();
                var rows = (JsonArray)list["d"];
                Assert.Equal(2, rows.Count);
                Assert.Equal(new[] { "0001", "0002" }, rows.Select(r => Text(((JsonArray)r)[names.IndexOf("Номер")])));
                Assert.Equal("03.12.2026", Text(((JsonArray)rows[1])[names.IndexOf("Дата")]));
                Assert.Equal("ИП Васильев", Text(((JsonArray)rows[1])[names.IndexOf("Контрагент")]));

                var record = new JsonObject { { "s", list["s"] }, { "d", rows[0] } };
                var document = (JsonObject)((JsonArray)((JsonObject)page.Call(connection, "getDocument", Document, record))["array"])[0];
                Assert.Equal("0001", Text(document["Номер"]));
                Assert.Equal("7701000001", Text(document["КонтрагентИНН"]));
                var lines = (JsonArray)((JsonObject)document["Товары"])["Строки"];
                Assert.Equal(new[] { "Бумага А4", "Картридж" }, lines.Select(l => Text(((JsonObject)l)["Наименование"])));
                page.Call(connection, "logout");

                page.Call(connection, "login", "Администратор", "secret");
                Assert.Equal(2, ((JsonArray)((JsonObject)page.Call(connection, "getListDocument", Document, filter))["d"]).Count);
                page.Call(connection, "logout");
            }
        }
    }
}
