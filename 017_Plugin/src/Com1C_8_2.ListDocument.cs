/*
 * Builds a paged list of documents from a 1C infobase over COM and returns it as JSON. The method
 * first looks up the optional organization and counterparty from the filter by INN and, when
 * given, KPP. If either one is requested but not found, it returns an empty set at once. Otherwise
 * it takes a query template from the ini settings, puts in the dates, the row limit and an empty
 * responsible reference, sets the parameters and runs the query. It then walks the rows grouped by
 * document, skips documents before the page start, and turns each kept document into a record with
 * its attachments nested as a record set.
 */
using System;
using Lib;
using ExtSystems;
using Json;

namespace Plugin
{
    public partial class Com1C_8_2 : ISBISPlugin,  IExtSystems, IDisposable
    {
        /// <summary>
        /// filter must hold a "filter" object, whose keys Организация, Контрагент, ДатаНачала and
        /// ДатаКонца are optional; РазмерСтраницы and Страница sit at the top level. Each stage has
        /// its own catch that prefixes the stage name, and the outer catch wraps that again with
        /// the method name, so the message reads as a chain of stages.
        /// </summary>
        public IJsonType getListDocument(string iniName, JsonObject filter)
        {
            try
            {
                // Stamped in UTC at the start of every call, before any work, so a call that later
                // fails still updates it.
                LastRequestDate = DateTime.UtcNow;
                // The result set; it is returned empty when a requested organization or
                // counterparty can't be found.
                Lib.Records.RecordSet commonData = new Lib.Records.RecordSet();

                // When the filter names no counterparty this stays a fresh ComObject. Its Value is
                // still passed to the query, and ЕстьКонтрагент tells the query whether to apply
                // it.
                ComObject Контрагент = new ComObject();
                bool ЕстьКонтрагент = false;

                ComObject ТекущаяОрганизация = new ComObject();
                bool ЕстьОрганизация = false;

                // Defaults are 10 rows per page and page 1, kept when the filter omits
                // РазмерСтраницы or Страница.
                int ЧислоСтрок = 10;
                int Страница = 1;

                #region Поиск организации
                try
                {
                    if (((JsonObject)filter["filter"]).ContainsKey("Организация"))
                    {
                        // ИНН must be a JsonString, or the cast throws and the error is reported
                        // under Поиск организации.
                        string ИННОрганизации = ((JsonString)((JsonObject)((JsonObject)filter["filter"])["Организация"])["ИНН"]).Value;
                        IJsonType организацияКППТип = ((JsonObject)((JsonObject)filter["filter"])["Организация"])["КПП"];
                        string КППОрганизации = "";
                        // A КПП of any JSON type other than a string leaves КППОрганизации empty,
                        // so no КПП condition is appended and the match is by INN alone.
                        if (организацияКППТип.GetType().Name == "JsonString")
                        {
                            КППОрганизации = ((JsonString)организацияКППТип).Value;
                        }
                        string ТекстЗапросаОрганизация = "ВЫБРАТЬ Организации.Ссылка ИЗ Справочник.Организации КАК Организации ГДЕ (Организации.ИНН = &ИНН)";
                        dynamic ЗапросПоОрганизации = NewObject("Запрос");
                        ЗапросПоОрганизации.invoke("УстановитьПараметр", "ИНН", ИННОрганизации);
                        if (КППОрганизации.Length > 0)
                        {
                            ТекстЗапросаОрганизация += " И (Организации.КПП = &КПП)";
                            ЗапросПоОрганизации.invoke("УстановитьПараметр", "КПП", КППОрганизации);
                        }
                        ЗапросПоОрганизации.set("Текст", ТекстЗапросаОрганизация);
                        dynamic ВыборкаПоОрганизациям = ЗапросПоОрганизации.invoke("Execute").invoke("Choose");

                        // Only the first row is taken, then the loop breaks, so when several
                        // organizations share the INN (and KPP) the first one the query returns is
                        // used.
                        while (ВыборкаПоОрганизациям.invoke("Next").Value)
                        {
                            ТекущаяОрганизация = ВыборкаПоОрганизациям.get("Ссылка");
                            ЕстьОрганизация = true;
                            break;
                        }
                        // A requested organization that doesn't exist yields an empty list rather
                        // than a list unfiltered by organization.
                        if (!ЕстьОрганизация)
                        {
                            return commonData.ToJson();
                        }
                        ЗапросПоОрганизации.Dispose();
                        ВыборкаПоОрганизациям.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    throw new PluginException("Поиск организации-> " + ex.Message + ".", ex.InnerException, "");
                }
                #endregion

                #region Поиск контрагента
                try
                {
                    // Same lookup as for the organization, against Справочник.Контрагенты: first
                    // match wins, and no match returns an empty list.
                    if (((JsonObject)filter["filter"]).ContainsKey("Контрагент"))
                    {
                        string ИННконтрагента = ((JsonString)((JsonObject)((JsonObject)filter["filter"])["Контрагент"])["ИНН"]).Value;

                        IJsonType контрагентКППТип = ((JsonObject)((JsonObject)filter["filter"])["Контрагент"])["КПП"];
                        string КППконтрагента = "";
                        // As with the organization, only a string КПП narrows the search; any
                        // other JSON type means INN only.
                        if (контрагентКППТип.GetType().Name == "JsonString")
                        {
                            КППконтрагента = ((JsonString)((JsonObject)((JsonObject)filter["filter"])["Контрагент"])["КПП"]).Value;
                        }

                        string ТекстЗапросаКонтрагент = "ВЫБРАТЬ Контрагенты.Ссылка ИЗ Справочник.Контрагенты КАК Контрагенты ГДЕ (Контрагенты.ИНН = &ИНН)";
                        dynamic ЗапросПоКонтрагентам = NewObject("Запрос");
                        ЗапросПоКонтрагентам.invoke("УстановитьПараметр", "ИНН", ИННконтрагента);
                        if (КППконтрагента.Length > 0)
                        {
                            ТекстЗапросаКонтрагент += " И (Контрагенты.КПП = &КПП)";
                            ЗапросПоКонтрагентам.invoke("УстановитьПараметр", "КПП", КППконтрагента);
                        }
                        ЗапросПоКонтрагентам.set("Текст", ТекстЗапросаКонтрагент);


                        dynamic ВыборкаПоКонтрагентам = ЗапросПоКонтрагентам.invoke("Execute").invoke("Choose");

                        while (ВыборкаПоКонтрагентам.invoke("Next").Value)
                        {
                            Контрагент = ВыборкаПоКонтрагентам.get("Ссылка");
                            ЕстьКонтрагент = true;
                            break;
                        }
                        if (!ЕстьКонтрагент)
                        {
                            return commonData.ToJson();
                        }
                        ЗапросПоКонтрагентам.Dispose();
                        ВыборкаПоКонтрагентам.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    throw new PluginException("Поиск контрагента -> " + ex.Message + ".", ex.InnerException, "");
                }
                #endregion

                #region  Устанавливаем фильтры
                dynamic Запрос;
                try
                {
                    if (filter.ContainsKey("РазмерСтраницы"))
                    {
                        // The value is read through ToString and Convert.ToInt32, so a JSON number
                        // whose text is a whole number works; fractional text throws and is
                        // reported under Устанавливаем фильтры.
                        ЧислоСтрок = Convert.ToInt32(filter["РазмерСтраницы"].ToString());
                    }
                    Запрос = NewObject("Запрос");

                    // The template comes from the ini settings for iniName. Dates, the row limit
                    // and the responsible value are put in by text replacement, and a placeholder
                    // the template lacks is left untouched.
                    string ТекстЗапроса = ini.calcTorvoviaParam(iniName, "ЗапросСпискаДокументов");

                    // Both bounds start as the year-1 date literal. It stays in place when a date
                    // is absent or shorter than 10 characters.
                    string ДатаНачал = "ДАТАВРЕМЯ(1, 1, 1, 0, 0, 0)";
                    string ДатаКон = "ДАТАВРЕМЯ(1, 1, 1, 0, 0, 0)";
                    if (((JsonObject)filter["filter"]).ContainsKey("ДатаНачала"))
                    {
                        string датаНачалаВход = ((JsonObject)filter["filter"])["ДатаНачала"].ToString();
                        // Dates of at least 10 characters are parsed, read as yyyy-MM-dd at
                        // fixed positions. Shorter values leave the empty-date literal in place.
                        if (датаНачалаВход.Length >= 10)
                        {
                            // A value shaped yyyy-MM-dd becomes ДАТАВРЕМЯ(year, month, day, 0, 0,
                            // 0). Convert.ToInt32 drops leading zeros, anything past the tenth
                            // character such as a time part is ignored, and non-digits at these
                            // positions throw.
                            ДатаНачал = "ДАТАВРЕМЯ(" + Convert.ToInt32(датаНачалаВход.Substring(0, 4)) + ", " + Convert.ToInt32(датаНачалаВход.Substring(5, 2)) + ", " + Convert.ToInt32(датаНачалаВход.Substring(8, 2)) + ", 0, 0, 0)";
                        }
                    }
                    if (((JsonObject)filter["filter"]).ContainsKey("ДатаКонца"))
                    {
                        string датаКонцаВход = ((JsonObject)filter["filter"])["ДатаКонца"].ToString();
                        if (датаКонцаВход.Length >= 10)
                        {
                            // The end bound is set to 23:59:59 so the whole end day falls inside
                            // the range.
                            ДатаКон = "ДАТАВРЕМЯ(" + Convert.ToInt32(датаКонцаВход.Substring(0, 4)) + ", " + Convert.ToInt32(датаКонцаВход.Substring(5, 2)) + ", " + Convert.ToInt32(датаКонцаВход.Substring(8, 2)) + ", 23, 59, 59)";
                        }
                        // &ДатаКон is replaced only when the ДатаКонца key exists, and the filled
                        // flag is then true even if the value was too short and the empty-date
                        // literal was used.
                        ТекстЗапроса = ТекстЗапроса.Replace("&ДатаКон", ДатаКон);
                        Запрос.invoke("УстановитьПараметр", "ЗначениеДатаКонЗаполнено", true);
                    }
                    else
                    {
                        // Without an end date the ДатаКон parameter gets the string "NULL" and the
                        // flag is false.
                        Запрос.invoke("УстановитьПараметр", "ДатаКон", "NULL");
                        Запрос.invoke("УстановитьПараметр", "ЗначениеДатаКонЗаполнено", false);
                    }
                    // &ДатаНач is always replaced, with the empty-date literal when no start date
                    // was given.
                    ТекстЗапроса = ТекстЗапроса.Replace("&ДатаНач", ДатаНачал); ;
                    if (filter.ContainsKey("Страница"))
                    {
                        // Страница must be a JsonNumber. The cast to int drops any fractional
                        // part.
                        Страница = (int)((JsonNumber)filter["Страница"]).Value;
                    }

                    if (Страница != 0)
                    {
                        // The template's first 19 characters are kept, the character at index 19
                        // is dropped, and " ПЕРВЫЕ n " is put in its place. For example, page size
                        // 10 and page 2 give "ПЕРВЫЕ 21". Page 0 adds no limit and is treated as
                        // the last page below.
                        ТекстЗапроса = ТекстЗапроса.Substring(0, 19) + " ПЕРВЫЕ " + (ЧислоСтрок * Страница + 1) + " " + ТекстЗапроса.Substring(20);
                    }

                    // The responsible placeholder is replaced by the empty user reference literal.
                    ТекстЗапроса = ТекстЗапроса.Replace("&Ответственный", "Значение(Справочник.Пользователи.ПустаяСсылка)");
                    Запрос.set("Текст", ТекстЗапроса);


                    // Each filter is sent as a value plus a filled flag, so the query can ignore
                    // the empty references left when the filter named nothing.
                    Запрос.invoke("УстановитьПараметр", "Контрагент", Контрагент.Value);
                    Запрос.invoke("УстановитьПараметр", "ЗначениеКонтрагентЗаполнено", ЕстьКонтрагент);
                    Запрос.invoke("УстановитьПараметр", "ТекущаяОрганизация", ТекущаяОрганизация.Value);
                    Запрос.invoke("УстановитьПараметр", "ЗначениеТекущаяОрганизацияЗаполнено", ЕстьОрганизация);
                    Запрос.invoke("УстановитьПараметр", "ТекущийДокумент", "");
                    Запрос.invoke("УстановитьПараметр", "КонтрагентПодключен", "");
                    Запрос.invoke("УстановитьПараметр", "ЗначениеТекущийДокументЗаполнено", false);
                    // A new temporary table manager is created on every call and is passed wrapped
                    // in a one-element array.
                    Запрос.set("МенеджерВременныхТаблиц", new dynamic[] { NewObject("МенеджерВременныхТаблиц").Value });
                }

                catch (Exception ex)
                {
                    throw new PluginException("Устанавливаем фильтры -> " + ex.Message + ".", ex.InnerException, "");
                }
                #endregion

                dynamic Выгрузка;
                dynamic Результат;
                try
                {
                    Результат = Запрос.invoke("Execute");
                    Выгрузка = Результат.invoke("Choose");
                }
                catch (Exception ex)
                {
                    throw new PluginException("Выполняем запрос -> " + ex.Message + ".", ex.InnerException, "");
                }
                // Найти on the result columns gives null for a column the template doesn't select.
                // These three flags let templates without ФайлНастроек, Ответственный or Валюта
                // still work, and the matching fields then stay empty strings.
                dynamic КолонкиРезультата = Результат.get("Колонки");

                bool ЕстьФайлНастроек = false;
                bool ЕстьОтветственный = false;
                bool ЕстьВалюта = false;

                if ((dynamic)КолонкиРезультата.invoke("Найти", "ФайлНастроек").Value != null)
                {
                    ЕстьФайлНастроек = true;
                }
                if ((dynamic)КолонкиРезультата.invoke("Найти", "Ответственный").Value != null)
                {
                    ЕстьОтветственный = true;
                }
                if ((dynamic)КолонкиРезультата.invoke("Найти", "Валюта").Value != null)
                {
                    ЕстьВалюта = true;
                }

                // The serializer turns the UUIDs of documents and attachments into their XML
                // string form for the identifiers.
                dynamic XDTOFactory = NewObject("XDTOFactory");
                dynamic XDTOSerializer = NewObject("XDTOSerializer", XDTOFactory.Value);

                double ИндексНачальнойСтроки;
                double ИндексКонечнойСтроки;
                // Page 0 means the last page. For 25 documents and size 10: 2.5 floors to 2, so
                // the page is 3 and rows 21 to 25 are kept. For 30 documents: 3.0 gives page 3 and
                // rows 21 to 30.
                if (Страница == 0)
                {
                    dynamic ТЗРезультата = Результат.invoke("Выгрузить");
                    // The table is collapsed by Документ so that the count is of distinct
                    // documents, not of the rows repeated per attachment.
                    ТЗРезультата.invoke("Свернуть", "Документ");
                    double кол = ТЗРезультата.invoke("Count").Value;
                    double остаток = кол / ЧислоСтрок;
                    double отбросили = Math.Floor(остаток);
                    if (остаток == отбросили)
                    {
                        Страница = (int)отбросили;
                        ИндексНачальнойСтроки = (остаток - 1) * ЧислоСтрок + 1;
                        ИндексКонечнойСтроки = кол;
                    }
                    else
                    {
                        Страница = (int)отбросили + 1;
                        ИндексНачальнойСтроки = отбросили * ЧислоСтрок + 1;
                        ИндексКонечнойСтроки = кол;
                    }
                }
                else
                {
                    // For page 2 and size 10, documents 11 to 20.
                    ИндексНачальнойСтроки = (Страница - 1) * ЧислоСтрок + 1;
                    ИндексКонечнойСтроки = (Страница) * ЧислоСтрок;
                }

                // Counts document groups, not raw rows, and becomes 1-based after the first
                // increment.
                int ТекущаяСтрокаРезультата = 0;

                #region Перебираем строки запроса
                // СледующийПоЗначениюПоля moves to the next distinct Документ value, and the inner
                // Next loop below walks the rows of that document.
                while (Выгрузка.invoke("СледующийПоЗначениюПоля", "Документ").Value)
                {
                    Lib.Records.Record Document = new Lib.Records.Record();

                    ТекущаяСтрокаРезультата++;

                    // Documents before the start index are only counted; their fields and
                    // attachment rows are not read.
                    if (!(ТекущаяСтрокаРезультата < ИндексНачальнойСтроки))
                    {
                        DateTime датаСДокумента = Выгрузка.get("ДатаДокумента").Value;
                        // The date is formatted as dd.MM.yyyy and the time as HH:mm, both from the
                        // one ДатаДокумента value.
                        string датаДокумента = датаСДокумента.ToString("dd.MM.yyyy");
                        string времяДокумента = датаСДокумента.ToString("HH:mm");

                        string ответственный = "";
                        if (ЕстьОтветственный)
                        {
                            ответственный = ((dynamic)Выгрузка.get("Ответственный")).Value.ToString();
                        }

                        string валюта = "";
                        if (ЕстьВалюта)
                        {
                            валюта = ((dynamic)Выгрузка.get("Валюта")).Value.ToString();
                        }

                        string номерДокумента = ((dynamic)Выгрузка.get("НомерДокумента")).Value.ToString();
                        double суммаДокумента = 0;
                        // A DBNull amount stays 0, which also drops the "на сумму" part of the
                        // title.
                        if (!Convert.IsDBNull(Выгрузка.get("СуммаДокумента").Value))
                        {
                            суммаДокумента = Convert.ToDouble(((dynamic)Выгрузка.get("СуммаДокумента")).Value);
                        }

                        string типДокумента = ((dynamic)Выгрузка.get("Документ").invoke("Метаданные").get("Имя")).Value.ToString();
                        // The identifier is the metadata name, a colon, and the document UUID in
                        // XDTO string form.
                        string идДокумента = типДокумента + ":" + ((dynamic)XDTOSerializer.invoke("XMLString", Выгрузка.get("Документ").invoke("УникальныйИдентификатор").Value)).Value.ToString();
                        // The title is the metadata synonym, " № ", the number and " от ", then
                        // the date. Only when the amount is above zero does it add " на сумму ",
                        // the amount with two decimals and the currency, which is empty without a
                        // Валюта column.
                        string presentation = ((dynamic)Выгрузка.get("Документ").invoke("Метаданные").get("Синоним")).Value.ToString() + " № " + номерДокумента + " от " + датаДокумента + (суммаДокумента > 0 ? " на сумму " + суммаДокумента.ToString("F2") + " " + валюта : "");


                        string контрагент = ((dynamic)Выгрузка.get("Контрагент")).Value.ToString();
                        string организация = ((dynamic)Выгрузка.get("Организация")).Value.ToString();
                        string статус = ((dynamic)Выгрузка.get("СтатусЭД")).Value.ToString();
                        string комментарий = ((dynamic)Выгрузка.get("Комментарий")).Value.ToString();

                        // The attachment set opens with the document itself, with an empty
                        // ФайлНастроек, before any attachment rows.
                        Lib.Records.RecordSet commonParentData = new Lib.Records.RecordSet();
                        Lib.Records.Record recordParent = new Lib.Records.Record();

                        recordParent.Add("Идентификатор", идДокумента);
                        recordParent.Add("Название", presentation);
                        recordParent.Add("ФайлНастроек", "");
                        commonParentData.AddRecord(recordParent);

                        #region Перебираем строки приложений
                        // Next walks only the rows that share the current document value, so each
                        // attachment row lands under its own document.
                        while (Выгрузка.invoke("Next").Value)
                        {
                            string файлНастроекПриложения = "";

                            Lib.Records.Record parentRecordsLine = new Lib.Records.Record();
                            dynamic приложение = Выгрузка.get("Приложение");
                            // Rows whose Приложение is DBNull add nothing, so a document with no
                            // attachments has just its own record here.
                            if (!Convert.IsDBNull(приложение.Value))
                            {
                                string получат_Гуид = XDTOSerializer.invoke("XMLString", приложение.invoke("УникальныйИдентификатор").Value).Value.ToString();
                                string типПолучателя = приложение.invoke("Метаданные").get("Имя").Value.ToString();
                                // The attachment date is taken from the row's ДатаДокумента
                                // column, with the date part only.
                                string датаПриложения = ((dynamic)Выгрузка.get("ДатаДокумента")).Value.ToString("dd.MM.yyyy");
                                string номерПриложения = ((dynamic)Выгрузка.get("НомерПриложения")).Value.ToString();
                                double суммаПриложения = Convert.ToDouble(((dynamic)Выгрузка.get("СуммаПриложения")).Value);

                                string наименованиеПриложения = ((dynamic)Выгрузка.get("Приложение").invoke("Метаданные").get("Синоним")).Value.ToString() + " № " + номерПриложения + " от " + датаПриложения + (суммаПриложения > 0 ? " на сумму " + суммаПриложения.ToString("F2") + " " + валюта : "");

                                // Attachment identifiers are built by Uid.uid from the type name
                                // and GUID string, not in the "type:guid" form used for the
                                // document.
                                parentRecordsLine.Add("Идентификатор", Uid.uid(типПолучателя, получат_Гуид).ToString());
                                parentRecordsLine.Add("Название", наименованиеПриложения);
                                // ЕстьФайлНастроек was set from the ФайлНастроек column, but here
                                // it decides whether ФайлНастроекПриложения is read.
                                if (ЕстьФайлНастроек)
                                {
                                    файлНастроекПриложения = ((dynamic)Выгрузка.get("ФайлНастроекПриложения")).Value.ToString();
                                }
                                parentRecordsLine.Add("ФайлНастроек", файлНастроекПриложения);

                                commonParentData.AddRecord(parentRecordsLine);
                            }
                        }

                        #endregion
                        Document.Add("Идентификатор", идДокумента);
                        Document.Add("Тип", типДокумента);
                        Document.Add("Контрагент", контрагент);
                        Document.Add("Организация", организация);
                        Document.Add("Дата", датаДокумента);
                        Document.Add("Время", времяДокумента);
                        Document.Add("Номер", номерДокумента);
                        Document.Add("Состояние", статус);
                        Document.Add("Ответственный", ответственный);
                        Document.Add("Комментарий", комментарий);
                        // The amount is stored as text with two decimals; the attachments go in as
                        // a nested record set under Вложения.
                        Document.Add("Сумма", суммаДокумента.ToString("F2"));
                        Document.Add("Вложения", commonParentData);
                        commonData.AddRecord(Document);
                    }
                }
                #endregion
                // The main query and the selection are disposed only on this normal path, before
                // the JSON is built.
                Запрос.Dispose();
                Выгрузка.Dispose();
                return commonData.ToJson();
            }
            catch (Exception ex)
            {
                // Wraps every stage's PluginException again, so the message starts with
                // getListDocuments and the ini name.
                throw new PluginException("getListDocuments(" + iniName + ") -> " + ex.Message + ".", ex.InnerException, "");
            }
        }
    }
}
