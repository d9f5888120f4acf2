using System;
using System.Data.SqlClient;
using Json;
using System.Data.OleDb;
using System.Xml.Serialization;
using Microsoft.CSharp.RuntimeBinder;
using Lib.Records;

namespace Plugin
{
    public partial class Com1C_8_2 : ISBISPlugin
    {
        #region Communication with 1C by com protocol

        #region Дополнительные функции

        // Рассчитываем атрибуты объекта по последовательности расчетов
        private JsonObject calcAtribut(string nameAtribut, JsonArray calcIni, JsonObject context)
        {
            // Описываем возвращаемый объект
            JsonObject contextUp = new JsonObject();
            // Перебираем расчеты, чтобы в значении атрибутов не указывались зависимости из этого же объекта
            foreach (JsonObject objCalc in calcIni)
            {
                // Получаем имя атрибута для поиска
                string NAtribut = objCalc["Имя"].ToString();
                // Если длина имени атрибута больше чем длина имени в объекте
                if (NAtribut.Length >= nameAtribut.Length &&
                    // И атрибуты полностью совпадают по первой подстроке
                    NAtribut.Substring(0, nameAtribut.Length) == nameAtribut &&
                    // И имеется значение элемента
                    objCalc.ContainsKey("Значение") &&
                    // Если это строка
                    objCalc["Значение"].GetType().Name == "JsonString"
                    )
                {
                    // Получаем строковое значение
                    JsonString vAtribut = (JsonString)(objCalc["Значение"].ToString());
                    // Считаем значение атрибута
                    IJsonType vResult = (IJsonType)calcSource(nameAtribut, vAtribut, new JsonObject(), context, new DictJsonObject());
                    // Если имя атрибута оказалось полностью равным имени объекта
                    if (nameAtribut.Length == NAtribut.Length)
                    {
                        // Вставляем целиком
                        contextUp.Add(NAtribut, vResult);
                        // A full-name match also goes into the shared context, so later
                        // calculations in the same context can reference the value; a prefixed
                        // match only goes into the returned object, keyed by the remainder after
                        // the prefix and the following separator character.
                        context.Add(NAtribut, vResult);
                    }
                    else
                    {
                        // Обрезаем длину атрибута
                        contextUp.Add(NAtribut.Substring(nameAtribut.Length + 1), vResult);
                    }   // else
                }   // if (NAtribut.Length >= nameAtribut.Length && ...)
            }   // foreach (JsonObject objCalc in calcIni)
            // Возвращаем контекст
            return contextUp;
        }   // private JsonObject calcAtribut
        // Получаем поля объекта с данными объекта 1С
        private ComObject getValue1C(IJsonType descriptionComObject)
        {
            // Объявляем возвращаемый объект
            ComObject vRes = new ComObject();
            // Если присланный объект JSON
            if (descriptionComObject.GetType().Name == "JsonObject")
            {
                // Присваиваем объект
                JsonObject source = (JsonObject)descriptionComObject;
                // Если ключ data
                if (source.ContainsKey("data"))
                {
                    // Получаем ключ
                    vRes = ComCash.Get(source["data"].ToString());
                }
            }
            // Returns an empty ComObject when the description is not a JSON object or has no data
            // key, so callers get an object whose Value is null instead of an exception.
            return vRes;
        }   // private ComObject getValue1C
        #endregion Дополнительные функции

        #region Работника в регистрах 1С

        // Получаем работника из объекта 1С
        private JsonObject getItemWorker(string iniName, JsonObject Item)
        {
            // Описываем возвращаемый объект
            JsonObject Result = new JsonObject();
            // Result wraps the employee fields in an outer object keyed by the employee node.
            JsonObject ItemWork = new JsonObject();
            // Сделаем двойные пробелы в одинарные
            string Name = Item["Name"].ToString().Replace("  ", " ");
            // Получаем массив
            string[] FIO = (Name).Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            // Получаем ini-файл объекта
            JsonObject iniObj = ini.getIniByName(iniName);
            // Получаем последовательность расчетов
            JsonArray iniFile = (JsonArray)((JsonObject)iniObj["мФайл"])[iniName];
            // Получаем значение типа
            string rValue = ((JsonObject)iniObj["СправочникТип"])["Значение"].ToString();
            // Получаем тип
            string nType = rValue.Split(new string[] { "." }, StringSplitOptions.None)[1];
            // Получаем уникальный идентификатор
            ComObject UID = NewObject("УникальныйИдентификатор", Item["UID"].ToString());
            // Получаем объект
            ComObject ComObj = comConn.get("Справочники").get(nType);
            // Получаем установленный элемент
            ComObject elem = ComObj.invoke("GetRef", UID.Value);
            // Ищем узел с ФизЛицом
            JsonString vAtribut = (JsonString)getNodeIniByName(iniFile, "ФизЛицо")["Значение"].ToString();
            // Генерируем контекст
            JsonObject context = new JsonObject();
            // The calculation for the individual reads the employee from the context under this
            // key, so the key must match the name used in the ini calculation.
            context.Add("Сотрудник", getDescriptionComObject(elem));
            // Рассчитываем Физлицо
            JsonObject vResult = (JsonObject)calcSource("ФизЛицо", vAtribut, new JsonObject(), context, new DictJsonObject());
            // Получаем установленный элемент физического лица
            ComObject elemFiz = ComCash.Get(vResult["data"].ToString());
            // Инициализируем основные параметры
            ItemWork.Add("Фамилия", FIO.Length > 0 ? FIO[0] : "");
            // Name is split on spaces with empty parts dropped, so missing words are left
            // empty, and extra words beyond the third are ignored.
            ItemWork.Add("Имя", FIO.Length > 1 ? FIO[1] : "");
            ItemWork.Add("Отчество", FIO.Length > 2 ? FIO[2] : "");
            // The external identifier is taken from the individual reached through the employee,
            // not from the employee record itself.
            ItemWork.Add("ВнешнийИдентификатор", comConn.invoke("String", elemFiz.invoke("УникальныйИдентификатор").Value).Value.ToString());
            Result.Add("Сотрудник", ItemWork);
            return Result;
        }   // private JsonObject getItemWorker


        #endregion Работника в регистрах 1С

        #region Номенклатура в регистрах 1С

        // Вытаскиваем номенклатуру из объекта 1С
        private IJsonType getItemsNomenclature(JsonArray Items)
        {
            // Описываем возвращаемый объект
            JsonObject Result = new JsonObject();
            // Перебираем элементы
            for (int i = 0; i < Items.Count; i++)
            {
                // Пакет элемента под его идентификатором
                Result.Add(((JsonObject)Items[i])["UID"].ToString(), getItemNomenclature((JsonObject)Items[i]));
            }   // for (int i = 0; i < Items.Count; i++)
            return Result;
        }   // private IJsonType getItemsNomenclature(JsonArray Items)

        // Вытаскиваем номенклатуру из объекта 1С
        private IJsonType getItemNomenclature(JsonObject Item)
        {
            // A null reference from GetRef returns an empty object rather than throwing, so
            // callers must accept an empty package for an unknown UID.
            try
            {
                string nameRegistry = "Номенклатура";
                // Описываем возвращаемый объект
                JsonObject generateItem = new JsonObject();
                // Получаем ini-файл объекта
                JsonObject iniObj = ini.getIniByName(nameRegistry);
                // Получаем последовательность расчетов
                JsonArray iniFile = (JsonArray)((JsonObject)iniObj["мФайл"])[nameRegistry];
                // Получаем пустой контекст
                JsonObject Context = new JsonObject();
                // Получаем уникальный идентификатор
                ComObject UID = NewObject("УникальныйИдентификатор", Item["UID"].ToString());
                // Получаем объект
                ComObject ComObj = comConn.get("Справочники").get(nameRegistry);
                // Получаем установленный элемент
                ComObject elem = ComObj.invoke("GetRef", UID.Value);
                // Если не установлен элемент
                if (elem.Value == null)
                    return generateItem;    // Возвращаем пустой объект
                // Получаем описание элемента
                JsonObject descElem = getDescriptionComObject(elem);
                // Вставляем элемент в контекст
                Context.Add(nameRegistry, (IJsonType)descElem);
                // Делаем запись в ини файл о том, что данные считаны
                setNodeIniByName(iniFile, nameRegistry, (IJsonType)descElem);
                // Если узел является папкой
                if (Item.ContainsKey("parent@") && Item["parent@"].GetType().Name != "JsonNull")
                {
                    // Создаем узел
                    JsonObject Parent = new JsonObject();
                    // Записываем родителя
                    Parent.Add("Ид", comConn.invoke("String", elem.invoke("УникальныйИдентификатор").Value).Value.ToString());
                    // A group entry produces only the group node with its id and name; none of the
                    // attribute calculations below are run for it.
                    Parent.Add("Наименование", elem.get("Наименование").Value.ToString());
                    // Записываем родителя
                    generateItem.Add("Группа", Parent);
                }   // if (Item["parent@"].GetType().Name != "JsonNull")
                else
                {
                    // Считаем все атрибуты объекта
                    JsonObject keysNomenclature = calcAtribut(nameRegistry, iniFile, Context);
                    // Создаем единицы измерения
                    JsonObject basicUnit = new JsonObject();
                    // Узел с данными
                    JsonObject AttributeUnitOKEI = new JsonObject();
                    // Рассчитываем атрибуты
                    JsonObject keysBasicUnit = calcAtribut("БазоваяЕдиница", iniFile, Context);
                    // Инициализируем атрибуты
                    AttributeUnitOKEI.Add("МеждународноеСокращение", keysBasicUnit["МеждународноеСокращение"].ToString());
                    AttributeUnitOKEI.Add("НаименованиеПолное", keysBasicUnit["НаименованиеПолное"].ToString());
                    AttributeUnitOKEI.Add("Код", keysBasicUnit["Код"].ToString());
                    // Инициализируем основные параметры
                    basicUnit.Add("ЗначениеУзла", keysBasicUnit["Наименование"].ToString());
                    // Обязательный атрибут
                    basicUnit.Add("Атрибуты", AttributeUnitOKEI);
                    // Артикул это ключ
                    string N1C = keysNomenclature["ПолноеНаименование"].ToString();    // Пробуем получить полное наименование из 1С
                    // An empty full name falls back to the short catalogue name, so the package
                    // always carries some name.
                    if (N1C == "")                                                     // Если полное наименование в 1С не заполнено
                        N1C = elem.get("Наименование").Value.ToString();               // Присваиваем воспользуемся сокращенным
                    // An empty article is allowed here; the generator then omits the article key
                    // from the package.
                    string Article = keysNomenclature["Артикул"].ToString();           // Обязательный параметр, так как только по нему можно обновлять записи
                    // Создаем узел со ставкой
                    JsonObject taxRate = new JsonObject();
                    // Инициализируем параметр
                    JsonObject TaxRate = new JsonObject();
                    // Добавляем НДС
                    TaxRate.Add("Наименование", "НДС");
                    // Генерируем ставку
                    TaxRate.Add("Ставка", comConn.invoke("String", getValue1C(keysNomenclature["СтавкаНДС"]).Value).Value.ToString());
                    // The rate is the text form of the 1C value found through the cache key held
                    // in the calculated VAT attribute; if that attribute is not a JSON object,
                    // getValue1C returns an empty ComObject.
                    taxRate.Add("СтавкаНалога", TaxRate);
                    // Если определена базовая единица
                    if (keysBasicUnit["БазоваяЕдиница"].GetType().Name == "JsonObject")
                    {
                        // Получаем установленный элемент
                        ComObject comItem = ComCash.Get(((JsonObject)keysBasicUnit["БазоваяЕдиница"])["data"].ToString());
                        // Если не пустой объект основной единицы измерения
                        if (comItem.Value != null)
                        {
                            // The result of this call is not kept, so the base unit identifier
                            // does not reach the package.
                            comConn.invoke("String", comItem.invoke("УникальныйИдентификатор").Value).Value.ToString();
                        }   // if (comItem.Value != null)
                    }   // if (keysBasicUnit["БазоваяЕдиница"].GetType().Name == "JsonObject")
                    // Атрибуты номенклатуры 1с
                    string atribut1C = elem.get("Код").Value.ToString().Trim();
                    // The node lookup result is discarded, and the features object stays empty, so
                    // the features key never appears in the package.
                    getNodeIniByName(iniFile, "ХарактеристикиНоменклатуры");
                    JsonObject Features = new JsonObject();
                    generateItem = generateJSONNomenclature(elem, iniFile , atribut1C, N1C, Article, basicUnit, taxRate, Features);
                }
                return generateItem;
            }   // try
            catch (Exception e)
            {
                // Only the inner exception of the caught one is passed on, so the caught exception
                // itself is kept only as its message text.
                throw new PluginException(String.Format("getItemNomenclature({0}) -> {1}.", "Номенклатура", e.Message), e.InnerException);
            }
        }   // getItemNomenclature

        // Получаем тип цены номенклатуры
        public IJsonType getTypePrice()
        {
            // Описываем возвращаемый объект
            JsonObject Item = new JsonObject();
            // Определяем имя регистра
            string iniName = "Номенклатура";
            try
            {
                // Получаем ini-файл объекта
                JsonObject iniObj = ini.getIniByName(iniName);
                // Получаем последовательность расчетов
                JsonArray iniFile = (JsonArray)((JsonObject)iniObj["мФайл"])[iniName];
                // Получаем пустой контекст
                JsonObject Context = new JsonObject();
                // Получаем представление элемента в 1С
                ComObject Structure = NewObject("Структура");
                // Считываем идентификатор
                Structure.invoke("Вставить", "Наименование", "Основная цена продажи");
                // Узел с типом цен
                JsonString vAtribut = (JsonString)getNodeIniByName(iniFile, "ТипЦенНоменклатуры")["Значение"].ToString();
                // Считаем источник для типа цен, ак как именно этот источник определяет возможные расчеты для этой формы
                JsonObject ValuePrice = (JsonObject)calcSource("ТипЦенНоменклатуры", vAtribut, new JsonObject(), Context, new DictJsonObject());
                // Получаем установленный элемент
                ComObject elem = ComCash.Get(ValuePrice["data"].ToString());
                // Выбираем все с типом Основная цена продажи
                ComObject Choose = elem.invoke("Выбрать", null, null, Structure.Value);
                // Выбираем каждую запись по отдельности
                while ((bool)Choose.invoke("Следующий").Value)
                {
                    // Контекст под запись
                    Context.Add("ТипыЦенНоменклатуры", ValuePrice);
                    // Регистрируем ее
                    Item.Add("Ид", Choose.get("Код").Value.ToString());
                    // Регистрируем ее
                    Item.Add("Наименование", Choose.get("Наименование").Value.ToString());
                    // Регистрируем ее
                    ComObject CPrice = Choose.get("ВалютаЦены");
                    Item.Add("Валюта", CPrice.get("Наименование").Value.ToString());
                    // Помещаем НДС в цену
                    bool VAT = false;
                    // The VAT flag is copied as is; the branches only convert the 1C value to a C#
                    // bool.
                    if ((bool)Choose.get("ЦенаВключаетНДС").Value)
                    {
                        VAT = true;
                    }   // if ((bool)Choose.get("ЦенаВключаетНДС").Value)
                    else
                    {
                        VAT = false;
                    }   // else
                    // Описываем параметры налога
                    JsonObject Tax = new JsonObject();
                    // Описываем наименование налога
                    Tax.Add("Наименование", "НДС");
                    // Добавляем параметр признак налоговой ставки
                    Tax.Add("УчтеноВСумме", VAT);
                    // Добавляем налог
                    Item.Add("Налог", Tax);
                    // Only the first price type matching the filter is used; the break also
                    // prevents duplicate keys being added to Item on a second pass.
                    break;
                }   // while ((bool)Choose.invoke("Следующий").Value)
                // If no price type matches the filter, an empty object is returned.
                return Item;
            }   // try
            catch (Exception e)
            {
                // The format argument is an empty string, so the message carries no registry name.
                throw new PluginException(String.Format("getTypePrice({0}) -> {1}.", "", e.Message), e.InnerException);
            }
        }   // getTypePrice()

        #endregion Номенклатура в регистрах 1С

        #region Результаты работы интерфейса по данным с 1С

        // Вытаскиваем элемент из объекта 1С
        public IJsonType getItem(string nameRegistry, JsonObject Item)
        {
            try
            {
                // The request time is recorded in UTC before any work, so a failed call still
                // counts as a request.
                LastRequestDate = System.DateTime.UtcNow;
                JsonObject Result = new JsonObject();
                switch (nameRegistry)
                {
                    // Номенклатура
                    case "Номенклатура":
                        Result = (JsonObject)getItemNomenclature(Item);
                        break;
                    // Сотрудники
                    case "Сотрудники":
                    // Both employee catalogues share one handler; the registry name is passed on
                    // as the ini name and selects the calculation sequence.
                    case "СотрудникиОрганизаций":
                        Result = getItemWorker(nameRegistry, Item);
                        break;
                }   // switch (model)
                // An unknown registry name is not an error; the caller receives an empty object.
                return Result;
            }   // try
            catch (Exception e)
            {
                throw new PluginException(String.Format("getItem({0}) -> {1}.", nameRegistry, e.Message), e.InnerException);
            }
        }   // getItem()

        // Работа с категориями
        public IJsonType getItems(string nameRegistry, JsonArray Items)
        {
            try
            {
                LastRequestDate = System.DateTime.UtcNow;
                JsonObject Result = new JsonObject();
                switch (nameRegistry)
                {
                    // Номенклатура
                    case "Номенклатура":
                        Result = (JsonObject)getItemsNomenclature(Items);
                        break;
                }   // switch (model)
                // Only the nomenclature registry is handled; any other name yields an empty
                // object.
                return Result;
            }   // try
            catch (Exception e)
            {
                // The message names getItem although it comes from getItems.
                throw new PluginException(String.Format("getItem({0}) -> {1}.", nameRegistry, e.Message), e.InnerException);
            }
        }   // getItems()

        // Обобщающая функция для генерации JSON пакета с элементом Номенклатура
        private JsonObject generateJSONNomenclature(ComObject comItem, JsonArray iniFile, string Id, string name, string Article, JsonObject basicUnit, JsonObject taxRate, JsonObject productFeatures)
        {
            // Описываем возвращаемый объект
            JsonObject generateItem = new JsonObject();
            // Инициализируем основные параметры
            generateItem.Add("Ид", Id);
            // Добавляем ключ
            if (Article != "")
            {
                // An empty article is left out rather than sent as an empty value.
                generateItem.Add("Артикул", Article);
            }   // if (Article != "")
            // Тело номенклатуры
            generateItem.Add("Наименование", name);
            // Единицы измерения
            generateItem.Add("БазоваяЕдиница", basicUnit);
            // Если группа не является папкой
            if (!(bool)comItem.get("Родитель").invoke("Пустая").Value)
            {
                // Создаем родителя
                JsonObject Parent = new JsonObject();
                // The parent is written only when the 1C parent reference is not empty, so
                // top-level items carry no group key.
                Parent.Add("Ид", comConn.invoke("String", comItem.get("Родитель").invoke("УникальныйИдентификатор").Value).Value.ToString());
                // Регистрируем родителя
                generateItem.Add("Группы", Parent);
            }   // if (!(bool)comItem.get("Родитель").invoke("Пустая").Value)
            // Генерируем ставки по налогам
            generateItem.Add("СтавкиНалогов", taxRate);
            // Добавляем характеристики, если они есть
            // ВНИМАНИЕ! Не поддерживаются в данной версии

            if (productFeatures.Count != 0)
            {
                // The features key appears only when at least one feature was added.
                generateItem.Add("ХарактеристикиТовара", productFeatures);
            }   // if (productFeatures.Count != 0)
            return generateItem;
        }   // generateJSONNomenclature
        // Получаем список доступных элементов в базе
        public IJsonType getListItems(string iniName, JsonObject filter)
        {
            try
            {
                LastRequestDate = System.DateTime.UtcNow;
                ComObject objText;
                ComObject Choose;
                try
                {
                    // Объявляем объект для работы с запросом
                    objText = NewObject("Запрос");
                    // Присваиваем тексту запроса совей значение
                    // Получаем текст запроса из ini
                    string nameRes = ini.calcTorvoviaParam(iniName, "ЗапросСпискаЭлементов");
                    // The query text comes from the ini parameter for this catalogue, and its
                    // result must contain the Ссылка and Наименование fields read below.
                    objText.set("Текст", nameRes);
                    // Выполняем запрос
                    ComObject Result = objText.invoke("Execute");
                    Choose = Result.invoke("Choose");
                }
                catch (Exception e)
                {
                    // Query failures are wrapped separately so the message shows that the failure
                    // happened while running the query.
                    throw new PluginException(String.Format("Выполняем запрос -> {0}.", e.Message), e.InnerException);
                }
                // Определяем массив для индексации структуры типа RecordSet
                Lib.Records.RecordSet catalog = new Lib.Records.RecordSet();
                JsonArray arr = new JsonArray();
                // Создаем XDTOFactor
                ComObject Factor = NewObject("XDTOFactory");
                // The XDTO serializer gives the canonical hyphenated text form of a UUID, which
                // the checks below rely on.
                ComObject Serial = NewObject("XDTOSerializer", Factor.Value);
                // Перебираем все объекты, полученные в запросе
                while ((bool)Choose.invoke("СледующийПоЗначениюПоля", "Ссылка").Value)
                {
                    // Создаем объект для хранения всех значений рекурсивно
                    JsonObject item = new JsonObject();
                    Lib.Records.Record sitem = new Lib.Records.Record();

                    // Получаем сериализацию для UID
                    ComObject Link = Choose.get("Ссылка");
                    string id = Serial.invoke("XMLString", Link.invoke("УникальныйИдентификатор").Value).Value.ToString();
                    // Получаем сериализацию для родителя
                    ComObject Parent = Link.get("Родитель");
                    // An item without a parent yields the all-zero UUID here, which is what marks
                    // root entries below.
                    string iid = Serial.invoke("XMLString", Parent.invoke("УникальныйИдентификатор").Value).Value.ToString();
                    // Инициализируем объект
                    item.Add("UID", id);
                    string Name = Choose.get("Наименование").Value.ToString();
                    item.Add("Name", Name);
                    // Если код определен
                    if (Link.get("Код").Value != null && Link.get("Код").Value.ToString().Replace(" ", "") != "")
                    {
                        item.Add("Code", Link.get("Код").Value.ToString());
                    }   // if(Link.get("Код").Value != null && Link.get("Код").Value.ToString().Replace(" ", "") != "")
                    // Регистрируем новый элемент
                    string idD = id.Replace("-", "");
                    // id is the UID with hyphens removed, for example 0a1b2c3d-... becomes
                    // 0a1b2c3d..., and parent ids are stripped the same way so the two can be
                    // matched.
                    item.Add("id", idD);
                    // Если это папка
                    if ((bool)Choose.get("Ссылка").get("ЭтоГруппа").Value)
                    {
                        // Group entries are marked by the presence of this key;
                        // getItemNomenclature checks for it to decide between a group node and a
                        // full item.
                        item.Add("parent@", true);
                    }   // if((bool)Choose.get("Ссылка").get("ЭтоГруппа").Value)
                    // Если идентификатор отличен от нуля значит это не единственный объект
                    if (iid != "00000000-0000-0000-0000-000000000000")
                    {
                        string iidD = iid.Replace("-", "");
                        // Инициализируем идентификатор папки
                        item.Add("parent", iidD);
                    }   // if (iid != "00000000-0000-0000-0000-000000000000")
                    else
                    {
                        if (Name == "")
                        {
                            // A root-level entry with an empty name is dropped from both outputs;
                            // a root entry with a name is kept, and an entry that has a parent is
                            // always kept even with an empty name.
                            continue;
                        }   // if (Name == "")
                    }   // else
                    arr.Add(item);
                    // The record set copy is built in parallel, but in it id is set only when a
                    // code exists; the record set is never returned.
                    sitem.Add("UID", id);
                    sitem.Add("Name", Choose.get("Наименование").Value.ToString());
                    // Если код определен
                    if (Link.get("Код").Value != null && Link.get("Код").Value.ToString().Replace(" ", "") != "")
                    {
                        sitem.Add("Code", Link.get("Код").Value.ToString());
                        sitem.Add("id", idD);
                    }   // if(Link.get("Код").Value != null && Link.get("Код").Value.ToString().Replace(" ", "") != "")
                    // Если это папка
                    if ((bool)Choose.get("Ссылка").get("ЭтоГруппа").Value)
                    {
                        sitem.Add("parent@", true);
                    }   // if((bool)Choose.get("Ссылка").get("ЭтоГруппа").Value)
                    // Если идентификатор отличен от нуля значит это не единственный объект
                    if (iid != "00000000-0000-0000-0000-000000000000")
                    {
                        string iidD = iid.Replace("-", "");
                        // Инициализируем идентификатор папки
                        sitem.Add("parent", iidD);
                    }   // if (iid != "00000000-0000-0000-0000-000000000000")
                    catalog.AddRecord(sitem);
                }   // while ((bool)Choose.invoke("СледующийПоЗначениюПоля", "Ссылка").Value)
                // The COM query and selection objects are released only on the success path; on an
                // exception they are left for the runtime to clean up.
                objText.Dispose();
                Choose.Dispose();
                return arr;
            }   // try
            catch (Exception e)
            {
                // Only the inner exception is passed on, so the original stack of the caught
                // exception is lost apart from its message.
                throw new PluginException(String.Format("getListItems({0}) -> {1}.", iniName, e.Message), e.InnerException);
            }
        }   // getListItems

        #endregion Результаты работы интерфейса по данным с 1С
        #endregion COM-объект CLR
    }   // class Com1C_8_2
}   // namespace Plugin
