using System;
using System.Linq;
using Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ExtCom1C through the launcher, over the 1C stand-in (stubs/Com1C, found by ProgId in the
    /// plug-in's process). Each test opens an infobase of its own (File=…), which starts with the
    /// stand-in's organisations, counterparties, goods and two sales documents.
    /// </summary>
    [Collection("Launcher")]
    public class ExtCom1CTests
    {
        const string Ini = @"{""Реализации"": {""ЗапросСпискаДокументов"": {""Значение"": ""'ВЫБРАТЬ РАЗРЕШЕННЫЕ Док.Ссылка КАК Документ, Док.Дата КАК ДатаДокумента, Док.Номер КАК НомерДокумента, Док.СуммаДокумента КАК СуммаДокумента, Док.Контрагент КАК Контрагент, Док.Организация КАК Организация, Док.СтатусЭД КАК СтатусЭД, Док.Комментарий КАК Комментарий, NULL КАК Приложение ИЗ Документ.РеализацияТоваровУслуг КАК Док ГДЕ Док.Дата >= &ДатаНач И (НЕ &ЗначениеДатаКонЗаполнено ИЛИ Док.Дата <= &ДатаКон) И (НЕ &ЗначениеКонтрагентЗаполнено ИЛИ Док.Контрагент = &Контрагент) И (НЕ &ЗначениеТекущаяОрганизацияЗаполнено ИЛИ Док.Организация = &ТекущаяОрганизация) УПОРЯДОЧИТЬ ПО Док.Дата'""}}, ""Поступления"": {""ЗапросСпискаДокументов"": {""Значение"": ""'ВЫБРАТЬ РАЗРЕШЕННЫЕ Док.Ссылка КАК Документ, Док.Дата КАК ДатаДокумента, Док.Номер КАК НомерДокумента, Док.СуммаДокумента КАК СуммаДокумента, Док.Контрагент КАК Контрагент, Док.Организация КАК Организация, Док.СтатусЭД КАК СтатусЭД, Док.Комментарий КАК Комментарий, NULL КАК Приложение ИЗ Документ.ПоступлениеТоваровУслуг КАК Док ГДЕ Док.Дата >= &ДатаНач УПОРЯДОЧИТЬ ПО Док.Дата'""}}, ""Конфигурация"": {}, ""ДокОтгрИсх_5_01"": {""ДокументПоУмолчанию"": {""Значение"": ""'ПоступлениеТоваровУслуг'""}, ""мДокумент"": {""ПоступлениеТоваровУслуг"": [{""Имя"": ""Вес"", ""Значение"": ""'1'""}, {""Имя"": ""Документ"", ""Значение"": ""Документы.ПоступлениеТоваровУслуг""}, {""Имя"": ""Организация_Роль"", ""Значение"": ""'Покупатель'""}, {""Имя"": ""Контрагент_Роль"", ""Значение"": ""'Продавец'""}, {""Имя"": ""ИмяТЧ"", ""Вычислить"": ""{сбисИмяТЧ}""}, {""Имя"": ""Номер"", ""Значение"": ""[Документ].Номер"", ""Данные"": ""Файл.Документ.Номер""}, {""Имя"": ""Дата"", ""Значение"": ""[Документ].Дата"", ""Данные"": ""Файл.Документ.Дата""}, {""Имя"": ""Комментарий"", ""Значение"": ""[Документ].Комментарий"", ""Вычислить"": ""'Загружено из пакета'""}, {""Имя"": ""мСторона"", ""Значение"": {""Покупатель"": [{""Имя"": ""Сторона"", ""Данные"": ""Файл.Документ.Покупатель"", ""Значение"": ""[Документ].Организация""}], ""Продавец"": [{""Имя"": ""Сторона"", ""Данные"": ""Файл.Документ.Продавец"", ""Значение"": ""[Документ].Контрагент""}]}}, {""Имя"": ""мТаблДок"", ""Значение"": {""Товары"": [{""Имя"": ""ТаблДок"", ""Данные"": ""Файл.Документ.ТаблДок.СтрТабл""}, {""Имя"": ""Количество"", ""Значение"": ""[СтрТабл].Количество"", ""Данные"": ""Кол_во""}, {""Имя"": ""Цена"", ""Значение"": ""[СтрТабл].Цена"", ""Данные"": ""Цена""}, {""Имя"": ""Сумма"", ""Значение"": ""[СтрТабл].Сумма"", ""Данные"": ""Сумма""}]}}]}}}";

        const string Package = @"{""Идентификатор"": ""pkg-1"", ""ДатаВремяСоздания"": ""14.12.2026 10:15:00"", ""Контрагент"": {""СвЮЛ"": {""Название"": ""ООО Лютик"", ""ИНН"": ""7702000002"", ""КПП"": ""770201001""}}, ""Вложение"": [{""Тип"": ""ДокОтгрИсх"", ""ВерсияФормата"": ""5.01"", ""Название"": ""Накладная № 77 от 10.12.2026"", ""Идентификатор"": ""att-1"", ""СтруктураДокумента"": {""Файл"": {""Документ"": {""Номер"": ""77"", ""Дата"": ""10.12.2026"", ""Продавец"": {""СвЮЛ"": {""Название"": ""ООО Лютик"", ""ИНН"": ""7702000002"", ""КПП"": ""770201001""}}, ""Покупатель"": {""СвЮЛ"": {""Название"": ""ООО Ромашка"", ""ИНН"": ""7701000001"", ""КПП"": ""770101001""}}, ""ТаблДок"": {""СтрТабл"": [{""Название"": ""Бумага А4"", ""Кол_во"": ""10"", ""Цена"": ""250"", ""Сумма"": ""2500""}, {""Название"": ""Ручка шариковая"", ""Кол_во"": ""20"", ""Цена"": ""30.5"", ""Сумма"": ""610""}]}}}}}]}";

        /// <summary>
        /// A connection of ExtCom1C of that type, pointed at a fresh infobase, with the ini.
        /// </summary>
        static string Connect(Page page, string type, string id = null)
        {
            string service = page.GetPlugin("ExtCom1C");
            var param = new JsonObject { { "id", id ?? Guid.NewGuid().ToString() }, { "type", type } };
            string connection = ((JsonObject)page.Call(service, "getConnection", param))["objectID"].ToString();
            var info = new JsonObject { { "url", "File=\"/tmp/ib-" + Guid.NewGuid().ToString("N") + "\";" } };
            info.Add("ini", JsonConvert.Deserialize<JsonObject>(Ini));
            page.Call(connection, "setConnectionInfo", info);
            return connection;
        }

        static string Text(IJsonType answer)
        {
            return Uri.UnescapeDataString(JsonConvert.Serialize(answer, false));
        }

        [Fact]
        public void LoginOpensTheInfobase()
        {
            using (var page = new Page())
            {
                string id = Guid.NewGuid().ToString();
                string connection = Connect(page, "IntEngineCom1S82", id);
                Assert.Equal("object", ((JsonObject)page.Call(connection, "login", "Администратор", "admin"))["type"].ToString());
                var again = new JsonObject { { "id", id }, { "type", "IntEngineCom1S82" } };
                Assert.Equal(connection, ((JsonObject)page.Call(page.GetPlugin("ExtCom1C"), "getConnection", again))["objectID"].ToString());
                Assert.Contains("\"confName\":\"УправлениеТорговлейСтенд\"", Text(page.Call(connection, "setSystemInfo")));
            }
        }

        [Fact]
        public void LoginWithAWrongPasswordAnswersTheError()
        {
            using (var page = new Page())
            {
                string connection = Connect(page, "IntEngineCom1S83");
                var error = (JsonObject)page.Call(connection, "login", "Администратор", "wrong");
                Assert.Equal("error", error["type"].ToString());
                string answer = Text(error);
                Assert.Contains("Ошибка подключения ComConnector: Идентификация пользователя не выполнена", answer);
                Assert.Contains("Ошибка подключения Application: Соединение не установлено", answer);

                string application = Connect(page, "IntEngineCom1S83");
                page.Call(application, "setConnectionInfo", new JsonObject { { "comConnName", "V83.Application" } });
                Assert.Equal("error", ((JsonObject)page.Call(application, "login", "Администратор", "wrong"))["type"].ToString());
            }
        }

        [Fact]
        public void GetListDocumentReturnsTheDocumentsOfTheOrganisation()
        {
            using (var page = new Page())
            {
                string connection = Connect(page, "IntEngineCom1S83");
                page.Call(connection, "login", "Администратор", "admin");
                var filter = JsonConvert.Deserialize<JsonObject>(@"{""filter"": {""Организация"": {""ИНН"": ""7701000001"", ""КПП"": ""770101001""}}, ""Страница"": 1, ""РазмерСтраницы"": 10}");
                string answer = Text(page.Call(connection, "getListDocument", "Реализации", filter)).Replace(",00", ".00").Replace(",50", ".50");
                Assert.Contains("РеализацияТоваровУслуг:5a0c41a0-0010-4c1e-8000-000000000001", answer);
                Assert.Contains("Реализация товаров и услуг № 0001 от 01.12.2026 на сумму 1200.00", answer);
                Assert.Contains("Реализация товаров и услуг № 0002 от 05.12.2026 на сумму 3540.50", answer);

                page.Call(connection, "logout");
                Assert.Equal("error", ((JsonObject)page.Call(connection, "getListDocument", "Реализации", filter))["type"].ToString());
                Assert.Equal("error", ((JsonObject)page.Call(connection, "login", "Администратор", "wrong"))["type"].ToString());
                page.Call(connection, "login", "Администратор", "admin");
                Assert.Contains("РеализацияТоваровУслуг:5a0c41a0-0010-4c1e-8000-000000000001", Text(page.Call(connection, "getListDocument", "Реализации", filter)));
            }
        }

        [Fact]
        public void GetListDocumentOfAnUnknownOrganisationIsEmpty()
        {
            using (var page = new Page())
            {
                string connection = Connect(page, "IntEngineCom1S83");
                page.Call(connection, "login", "Администратор", "admin");
                var filter = JsonConvert.Deserialize<JsonObject>(@"{""filter"": {""Организация"": {""ИНН"": ""7799999999"", ""КПП"": """"}}}");
                Assert.DoesNotContain("РеализацияТоваровУслуг", Text(page.Call(connection, "getListDocument", "Реализации", filter)));
            }
        }

        [Fact]
        public void SetDocumentCreatesTheDocument()
        {
            using (var page = new Page())
            {
                string connection = Connect(page, "IntEngineCom1S83");
                page.Call(connection, "login", "Администратор", "admin");
                string answer = Text(page.Call(connection, "setDocument", JsonConvert.Deserialize<JsonObject>(Package)));
                Assert.Contains("\"extID\":\"ПоступлениеТоваровУслуг:", answer);
                Assert.Contains("\"Error\":\"\"", answer);
                string list = Text(page.Call(connection, "getListDocument", "Поступления", JsonConvert.Deserialize<JsonObject>(@"{""filter"": {}}")));
                Assert.Contains("Поступление товаров и услуг № 77 от 10.12.2026 на сумму 3110", list);
            }
        }

        [Fact]
        public void SetDocumentWithAnUnknownCounterpartyReportsIt()
        {
            using (var page = new Page())
            {
                string connection = Connect(page, "IntEngineCom1S83");
                page.Call(connection, "login", "Администратор", "admin");
                string answer = Text(page.Call(connection, "setDocument", JsonConvert.Deserialize<JsonObject>(Package.Replace("7702000002", "7702999999"))));
                Assert.Contains("Ошибка: не найден контрагент (Продавец: ИНН 7702999999, КПП 770201001).", answer);
                Assert.DoesNotContain("extID", answer);
            }
        }
    }
}
