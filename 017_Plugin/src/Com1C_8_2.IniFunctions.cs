/*
 * Helper functions that take a JSON context, read keys from it and, through COM objects from the
 * 1C connection comConn, return JSON values for document mapping. Most of them take a string from
 * a nested "data" key, pass it to ComCash.Get to get a COM object, then read properties or call
 * methods on that object. The results come back through getDescriptionComObject, as a string or as
 * a number. Some methods build on others: ОпределитьИдентификаторНоменклатуры picks between the
 * code and the server-identifier routines, and the UT11 price divides the results of the quantity,
 * sum and VAT helpers. The GTD country and GTD code readers both run the same query method,
 * ЗаполнитьНомерГТДУТ11.
 */
using System;
using System.Linq;
using System.Globalization;

using Json;

#region Документация
/*
Файл Com1C_8_2.IniFunctions.cs
*/
#endregion

namespace Plugin
{
    public partial class Com1C_8_2 : ISBISPlugin, IExtSystems, IDisposable
    {
        // Ставка НДС
        public IJsonType ЗаполнитьСтавкуНДС(JsonObject context)
        {
            // The context must hold "СтрТабл" as a JSON object; a value of another type makes the
            // cast throw before any branch runs.
            JsonObject СтрТабл = (JsonObject)context["СтрТабл"];
            // This stays an empty object when none of the rate branches below matches, for example
            // for the text "20".
            JsonObject result = new JsonObject();

            ComObject comStavkaNDS = null;
            string strStavkaNDS = "";

            // Если нет реквизита ставка НДС в строке табл
            // расчитываем значение из данных
            if (!СтрТабл.ContainsKey("СтавкаНДС"))
            {
                try
                {
                    // Any failure while reading or parsing the file row, such as a missing key or
                    // text that is not a number, ends in the catch. The catch returns the "БезНДС"
                    // enumeration value at once and skips the matching below.
                    JsonObject СтрокаФайла = (JsonObject)context["СтрокаФайла"];
                    double налог = 0;

                    //Сумма с НДС, ставка включена в сумму
                    double сумма = double.Parse(СтрокаФайла["Сумма"].ToString(), NumberStyles.Any, CultureInfo.InvariantCulture);

                    if (СтрокаФайла.ContainsKey("СуммаБезНал"))
                    {
                        //Сумма без налога
                        double суммаБезНалог = double.Parse(СтрокаФайла["СуммаБезНал"].ToString(), NumberStyles.Any, CultureInfo.InvariantCulture);
                        // The tax is the gap between the sum with tax and the sum without it, e.g.
                        // 118 − 100 = 18.
                        налог = сумма - суммаБезНалог;
                    }
                    else
                    {
                        // When there is no sum without tax, the tax is read from the nested "НДС"
                        // object's own "Сумма".
                        налог = double.Parse(((JsonObject)СтрокаФайла["НДС"])["Сумма"].ToString(), NumberStyles.Any, CultureInfo.InvariantCulture);
                    }

                    // The rate in percent is the tax over the net amount, rounded to a whole
                    // number. For sum 118 and tax 18: 18 / 100 × 100 = 18, which gives "18". For
                    // sum 110 and tax 10 it gives "10". Double division by zero gives an infinite
                    // or NaN value, not an exception, so it does not reach the catch.
                    strStavkaNDS = Math.Round(налог / (сумма - налог) * 100).ToString();

                } catch(Exception exception)
                {
                    // The fallback value comes from the path Перечисления → СтавкиНДС → БезНДС on
                    // the connection.
                    comStavkaNDS = comConn.get("Перечисления").get("СтавкиНДС").get("БезНДС");
                    return getDescriptionComObject(comStavkaNDS);
                }

            }
            else
            {
               // A rate already in the table row is used as text as it stands.
               strStavkaNDS = СтрТабл["СтавкаНДС"].ToString();
            }

            // IndexOf(...) == 0 acts as a starts-with test, so the order matters. "18/118" and
            // "10/110" must be tested before "18" and "10", which are their prefixes. The exact
            // texts "15" and "9" also map to the 18_118 and 10_110 values.
            if (strStavkaNDS.IndexOf("18/118") == 0 || strStavkaNDS == "15")
            {
                comStavkaNDS = comConn.get("Перечисления").get("СтавкиНДС").get("НДС18_118");
            }
            else if (strStavkaNDS.IndexOf("10/110") == 0 || strStavkaNDS == "9")
            {
                comStavkaNDS = comConn.get("Перечисления").get("СтавкиНДС").get("НДС10_110");
            }
            else if (strStavkaNDS.IndexOf("18") == 0)
            {
                comStavkaNDS = comConn.get("Перечисления").get("СтавкиНДС").get("НДС18");
            }
            else if (strStavkaNDS.IndexOf("10") == 0)
            {
                comStavkaNDS = comConn.get("Перечисления").get("СтавкиНДС").get("НДС10");
            }
            else if (strStavkaNDS.IndexOf("0") == 0)
            {
                // Any text that starts with "0" lands here, for example "0" or "0%". "10…" and
                // "18…" were already caught above.
                comStavkaNDS = comConn.get("Перечисления").get("СтавкиНДС").get("НДС0");
            }
            else if(strStavkaNDS.ToLower() == "без ндс")
            {
                // The comparison ignores case because of ToLower, so "Без НДС" also matches.
                comStavkaNDS = comConn.get("Перечисления").get("СтавкиНДС").get("БезНДС");
            }

            // comStavkaNDS is still null only when no branch matched; the empty object from above
            // is then returned.
            if (comStavkaNDS != null)
            {
                result = getDescriptionComObject(comStavkaNDS);
            }

            return (result);
        }

        // Единица измерения
        public IJsonType ЗаполнитьЕдиницуИзмерения(JsonObject context)
        {
            // "СправочникЕдиницИзмерения" holds the directory entry. Its "data" string is the key
            // for ComCash.Get.
            JsonObject ЕдИзмСтрока = (JsonObject)context["СправочникЕдиницИзмерения"];
            JsonObject СтрТабл = (JsonObject)context["СтрТабл"];

            // Определяем идентификатор еденицы измерения
            if (ЕдИзмСтрока.ContainsKey("data")
                    && СтрТабл.ContainsKey("ЕдиницаИзмерения"))
            {
                // Both the directory "data" and the row's "ЕдиницаИзмерения" must be present.
                // Otherwise the method returns null, not an empty object.
                ComObject comСпр_ЕдИзм = ComCash.Get(ЕдИзмСтрока["data"].ToString());
                // НайтиПоКоду is called on the directory object with the unit code text and true.
                // Its result goes straight to getDescriptionComObject.
                ComObject comЕдИзм = comСпр_ЕдИзм.invoke("НайтиПоКоду", new object[] { СтрТабл["ЕдиницаИзмерения"].ToString(), true });

                return (getDescriptionComObject(comЕдИзм));
            }

            return (null);
        }

        // Код номенклатуры, если распознано, если нет - тег туда
        public IJsonType ОпределитьКодНоменклатуры(JsonObject context)
        {
            JsonString result = "";

            // A code that has already been matched ("Номенклатура_Код") wins. Otherwise
            // "ТаблДок_Код" is used, and that key must then exist.
            if (context.ContainsKey("Номенклатура_Код"))
            {
                result = (context["Номенклатура_Код"]).ToString();
            }
            else
            {
                // Пытаемся поискать по коду
                result = (context["ТаблДок_Код"]).ToString();
                
            }

            return (result);
        }

        // Определяем идентификатор номенклатуры на сервере для сопоставления
        public IJsonType ОпределитьИдентификаторНоменклатурыНаСервере(JsonObject context)
        {
            JsonString result = "";

            //Номенклатура (data, ТОВАР1)
            ComObject comНоменклатура = ComCash.Get(((JsonObject)context["Номенклатура"])["data"].ToString());
            // The UUID comes from УникальныйИдентификатор and is turned into text with the
            // connection's String function.
            string guid_ref_номенклатура = comConn.invoke("String", new object[] { comНоменклатура.invoke("УникальныйИдентификатор", new object[] { }).Value }).Value.ToString();
            string guid_ref_харк = "";
            string guid_ref_ед = "";

            // The characteristic is optional. Any exception while looking it up is swallowed, and
            // its part of the key stays empty.
            if (context.ContainsKey("Характеристика"))
            {
                try
                {
                    if (context.ContainsKey("Характеристика"))
                    {
                        ComObject comХарактеристика = ComCash.Get(((JsonObject)context["Характеристика"])["data"].ToString());
                        guid_ref_харк = comConn.invoke("String", new object[] { comХарактеристика.invoke("УникальныйИдентификатор", new object[] { }).Value }).Value.ToString();
                    }
                }
                catch (Exception)
                {
                }
            }

            // The packaging unit takes precedence. "ЕдИзм" is consulted only when the
            // "ЕдИзмУпаковки" key is absent. If that key is present but its lookup fails, the unit
            // part stays empty and "ЕдИзм" is not tried.
            if (context.ContainsKey("ЕдИзмУпаковки"))
            {
                try
                {
                    if (context.ContainsKey("ЕдИзмУпаковки"))
                    {
                        ComObject comЕдиницаХранения = ComCash.Get(((JsonObject)context["ЕдИзмУпаковки"])["data"].ToString());
                        guid_ref_ед = comConn.invoke("String", new object[] { comЕдиницаХранения.invoke("УникальныйИдентификатор", new object[] { }).Value }).Value.ToString();
                    }
                }
                catch (Exception)
                {

                }
            }
            else
            {
                try
                {
                    if (context.ContainsKey("ЕдИзм"))
                    {
                        ComObject comЕдИзм = ComCash.Get(((JsonObject)context["ЕдИзм"])["data"].ToString());
                        guid_ref_ед = comConn.invoke("String", new object[] { comЕдИзм.invoke("УникальныйИдентификатор", new object[] { }).Value }).Value.ToString();
                    }
                }
                catch (Exception)
                {
                }
            }

            // The key has the form item#characteristic#unit with empty parts kept, e.g.
            // "guid1##guid3" when there is no characteristic.
            result = guid_ref_номенклатура + "#" + guid_ref_харк + "#" + guid_ref_ед;
            return result;
        }

        // Определяем идентификатор нематенклатуры для сопоставления
        public IJsonType ОпределитьИдентификаторНоменклатуры(JsonObject context)
        {
            IJsonType result;

            // Only the exact text "Код" selects the plain code. A missing key or any other value
            // falls through to the server identifier key.
            if (context.ContainsKey("РеквизитСопоставленияНоменклатуры")
                && ((context["РеквизитСопоставленияНоменклатуры"]).ToString() == "Код"))
            {
                result = ОпределитьКодНоменклатуры(context);
            }
            else
            {
                result = ОпределитьИдентификаторНоменклатурыНаСервере(context);
            }

            return (result);
        }

        // Заполнить ГТД УТ11
        public ComObject ЗаполнитьНомерГТДУТ11(JsonObject context)
        {
            ComObject result = null;
            try
            {

                // NewObject is asked for a "Запрос" query object, which then receives the text and
                // parameters.
                ComObject comQuery = NewObject(new object[] { "Запрос" });
                // The query runs as three batches. First, the rows of the three stock-kind tabular
                // parts of the given correction document go into ВсеВидыЗапасов. Next, they are
                // grouped on all columns except the line number, so duplicates collapse and keep
                // the highest line number. Last, the grouped rows are joined to the analytics
                // register and filtered by item, characteristic and packaging to return НомерГТД.
                string sQ = "ВЫБРАТЬ" +
                    "\r\n    ВидыЗапасов.НомерСтроки," +
                    "\r\n\tВидыЗапасов.АналитикаУчетаНоменклатуры," +
                    "\r\n\tВидыЗапасов.АналитикаУчетаНаборов," +
                    "\r\n\tВидыЗапасов.Упаковка," +
                    "\r\n\tВидыЗапасов.ВидЗапасов," +
                    "\r\n\tВидыЗапасов.НомерГТД" +
                    "\r\n\tПОМЕСТИТЬ ВсеВидыЗапасов" +
                    "\r\n\tИЗ" +
                    "\r\n\t\tДокумент.КорректировкаРеализации.ВидыЗапасовКорректировкаВыручки КАК ВидыЗапасов" +
                    "\r\n\tГДЕ" +
                    "\r\n\t\tВидыЗапасов.Ссылка = &КорректировкаРеализации" +
                    "\r\n\t" +
                    "\r\n\tОБЪЕДИНИТЬ ВСЕ" +
                    "\r\n\t" +
                    "\r\n\tВЫБРАТЬ" +
                    "\r\n\t\tВидыЗапасов.НомерСтроки," +
                    "\r\n\t\tВидыЗапасов.АналитикаУчетаНоменклатуры," +
                    "\r\n\t\tВидыЗапасов.АналитикаУчетаНаборов," +
                    "\r\n\t\tВидыЗапасов.Упаковка," +
                    "\r\n\t\tВидыЗапасов.ВидЗапасов," +
                    "\r\n\t\tВидыЗапасов.НомерГТД" +
                    "\r\n\tИЗ" +
                    "\r\n\t\tДокумент.КорректировкаРеализации.ВидыЗапасовОприходование КАК ВидыЗапасов" +
                    "\r\n\tГДЕ" +
                    "\r\n\t\tВидыЗапасов.Ссылка = &КорректировкаРеализации" +
                    "\r\n\t" +
                    "\r\n\tОБЪЕДИНИТЬ ВСЕ" +
                    "\r\n\t" +
                    "\r\n\tВЫБРАТЬ" +
                    "\r\n\t\tВидыЗапасов.НомерСтроки," +
                    "\r\n\t\tВидыЗапасов.АналитикаУчетаНоменклатуры," +
                    "\r\n\t\tВидыЗапасов.АналитикаУчетаНаборов," +
                    "\r\n\t\tВидыЗапасов.Упаковка," +
                    "\r\n\t\tВидыЗапасов.ВидЗапасов," +
                    "\r\n\t\tВидыЗапасов.НомерГТД" +
                    "\r\n\tИЗ" +
                    "\r\n\t\tДокумент.КорректировкаРеализации.ВидыЗапасовСписание КАК ВидыЗапасов" +
                    "\r\n\tГДЕ" +
                    "\r\n\t\tВидыЗапасов.Ссылка = &КорректировкаРеализации" +
                    "\r\n\t;" +
                    "\r\n\tВЫБРАТЬ" +
                    "\r\n\t\tМАКСИМУМ(ВсеВидыЗапасов.НомерСтроки)                         КАК НомерСтроки," +
                    "\r\n\t\tВсеВидыЗапасов.АналитикаУчетаНоменклатуры                    КАК АналитикаУчетаНоменклатуры," +
                    "\r\n\t\tВсеВидыЗапасов.АналитикаУчетаНаборов                         КАК АналитикаУчетаНаборов," +
                    "\r\n\t\tВсеВидыЗапасов.Упаковка                                      КАК Упаковка," +
                    "\r\n\t\tВсеВидыЗапасов.НомерГТД                                      КАК НомерГТД," +
                    "\r\n\t\tВсеВидыЗапасов.ВидЗапасов                                    КАК ВидЗапасов" +
                    "\r\n\tПОМЕСТИТЬ ВтВидыЗапасов" +
                    "\r\n\tИЗ" +
                    "\r\n\t\tВсеВидыЗапасов КАК ВсеВидыЗапасов" +
                    "\r\n\t" +
                    "\r\n\tСГРУППИРОВАТЬ ПО" +
                    "\r\n\t\tВсеВидыЗапасов.АналитикаУчетаНоменклатуры," +
                    "\r\n\t\tВсеВидыЗапасов.АналитикаУчетаНаборов," +
                    "\r\n\t\tВсеВидыЗапасов.Упаковка," +
                    "\r\n\t\tВсеВидыЗапасов.НомерГТД," +
                    "\r\n\t\tВсеВидыЗапасов.ВидЗапасов;" +
                    "\r\n\tВЫБРАТЬ" +
                    "\r\n\t\tТаблицаДокумента.НомерГТД" +
                    "\r\n\tИЗ" +
                    "\r\n\t\tВтВидыЗапасов КАК ТаблицаДокумента" +
                    "\r\n\t" +
                    "\r\n\t\tВНУТРЕННЕЕ СОЕДИНЕНИЕ" +
                    "\r\n\t\t\tРегистрСведений.АналитикаУчетаНоменклатуры КАК Аналитика" +
                    "\r\n\t\tПО" +
                    "\r\n\t\t\tТаблицаДокумента.АналитикаУчетаНоменклатуры = Аналитика.КлючАналитики" +
                    "\r\n\t\t" +
                    "\r\n\tГДЕ" +
                    "\r\n\t\t\tАналитика.Номенклатура          = &Номенклатура" +
                    "\r\n\t\t\tИ Аналитика.Характеристика        = &Характеристика" +
                    "\r\n\t\t\tИ ТаблицаДокумента.Упаковка       = &Упаковка";


                // The text is set before the parameters are filled and before Выполнить is called.
                comQuery.set("Текст", new object[] { sQ });

                // All four keys, "Документ", "Номенклатура", "Характеристика" and "Упаковка", are
                // required. Unlike the identifier routine, a missing characteristic here throws.
                comQuery.invoke("УстановитьПараметр", new object[] { "КорректировкаРеализации", ComCash.Get(((JsonObject)context["Документ"])["data"].ToString()).Value });
                comQuery.invoke("УстановитьПараметр", new object[] { "Номенклатура", ComCash.Get(((JsonObject)context["Номенклатура"])["data"].ToString()).Value });
                comQuery.invoke("УстановитьПараметр", new object[] { "Характеристика", ComCash.Get(((JsonObject)context["Характеристика"])["data"].ToString()).Value });
                comQuery.invoke("УстановитьПараметр", new object[] { "Упаковка", ComCash.Get(((JsonObject)context["Упаковка"])["data"].ToString()).Value });
                // Выполнить gives the query result, and Выбрать gives a selection that is walked
                // with Следующий.
                ComObject comResult = comQuery.invoke("Выполнить", new object[] { }).invoke("Выбрать", new object[] { });
                // Only the first row is used, because the loop breaks after one pass. When there
                // are no rows the result stays null.
                while ((bool)(comResult.invoke("Следующий", new object[] { }).Value))
                {
                    result = (ComObject)comResult.get("НомерГТД");
                    break;
                }

                return (result);
            }
            catch (Exception exception)
            {
                // Any failure is rethrown with the method name, the message and the context text,
                // with the original as the inner exception. Callers therefore get an exception,
                // not null, on errors.
                throw new Exception(String.Format("ЗаполнитьНомерГТДУТ11({1}) -> {0}.", exception.Message, context), exception);
            }
        }

        // Код страны происхождения из заполнения из ГТД УТ11
        public IJsonType ЗаполнитьКодСтраныПроисхожденияУТ11(JsonObject context)
        {
            JsonString result = "";
            // The GTD number object comes from the query. Its СтранаПроисхождения.Код is read;
            // when no row matched, the result is an empty string.
            ComObject comNomenclatureGTDRecord = ЗаполнитьНомерГТДУТ11(context);

            if (comNomenclatureGTDRecord != null)
            {
                result = (comNomenclatureGTDRecord.get("СтранаПроисхождения").get("Код").Value).ToString();
            }

            return (result);
        }

        // Код ГТД из заполнения в УТ от 11-ой версии
        public IJsonType ЗаполнитьКодГТДУТ11(JsonObject context)
        {
            JsonString result = "";
            // The same query is used as for the country. Here the GTD object's own "Код" is
            // returned, or an empty string when no row matched.
            ComObject comНомерГТД = ЗаполнитьНомерГТДУТ11(context);

            if (comНомерГТД != null)
            {
                result = (comНомерГТД.get("Код").Value).ToString();
            }

            return (result);
        }

        // Выичсляем предварительную цену в УТ 11
        public IJsonType сбисВычислитьПредЦенуУТ11(JsonObject context)
        {
            JsonString result = "";
            // The key "СуммаВключаетНДС" is required, and only the exact text "True" computes a
            // price. In every other case an empty string comes back, not a number.
            if (context["СуммаВключаетНДС"].ToString() == "True")
            {
                // Each of the three helpers returns its value minus its matching discrepancy, so
                // the price is built from corrected figures.
                double ТаблДок_Кол_во = (double)(JsonNumber)this.сбисВычислитьПредКоличествоУТ11(context);
                double ТаблДок_Сумма = (double)(JsonNumber)this.сбисВычислитьПредСуммуУТ11(context);
                double ТаблДок_СуммаНДС = (double)(JsonNumber)this.сбисВычислитьПредСуммуНДСУТ11(context);
                // Price is (sum − VAT) / quantity, e.g. (1180 − 180) / 10 = 100. With a quantity
                // of 0, the net sum itself is returned so there is no division.
                double цена = ТаблДок_Кол_во == 0 ? (ТаблДок_Сумма - ТаблДок_СуммаНДС):(ТаблДок_Сумма - ТаблДок_СуммаНДС)/ТаблДок_Кол_во;
                
                return (JsonNumber)цена;  
            }

            return (result);
        }

        // Вычисляем предварительную сумму НДС
        public IJsonType сбисВычислитьПредСуммуНДСУТ11(JsonObject context)
        {
            double сумма = 0;
            double расхождение = 0;
            // A missing key or an empty string counts as 0.
            if (context.ContainsKey("СуммаНДС"))
            {
                if (context["СуммаНДС"].ToString() != "")
                {
                    // The dot is swapped for a comma and parsed with the current culture. A comma
                    // is read as the decimal separator only in cultures that use it, e.g. "18.5"
                    // becomes "18,5".
                    сумма = Double.Parse(context["СуммаНДС"].ToString().Replace(".", ","));
                }
            }

            if (context.ContainsKey("Расхождение_СуммаНДС"))
            {
                if (context["Расхождение_СуммаНДС"].ToString() != "")
                {
                    расхождение = Double.Parse(context["Расхождение_СуммаНДС"].ToString().Replace(".", ","));
                }
            }

            // The result is the VAT minus its discrepancy, e.g. 200 − 20 = 180.
            return (JsonNumber)(сумма - расхождение);
        }

        // Вычисляем предварительное количество
        public IJsonType сбисВычислитьПредКоличествоУТ11(JsonObject context)
        {
            double ТаблДок_Кол_во = 0;
            double Расхождение_Кол_во = 0;
            if (context.ContainsKey("ТаблДок_Кол_во"))
            {
                if (context["ТаблДок_Кол_во"].ToString() != "")
                {
                    // As with the VAT sum: a missing or empty value is 0, and the dot becomes a
                    // comma before the culture-based parse.
                    ТаблДок_Кол_во = Double.Parse(context["ТаблДок_Кол_во"].ToString().Replace(".", ","));
                }
            }

            if (context.ContainsKey("Расхождение_Кол_во"))
            {
                if (context["Расхождение_Кол_во"].ToString() != "")
                {
                    Расхождение_Кол_во = Double.Parse(context["Расхождение_Кол_во"].ToString().Replace(".", ","));
                }
            }

            // The result is the quantity minus its discrepancy, e.g. 12 − 2 = 10.
            return (JsonNumber)(ТаблДок_Кол_во - Расхождение_Кол_во);
        }

        // Вычисляем предварительную сумму
        public IJsonType сбисВычислитьПредСуммуУТ11(JsonObject context)
        {
            double ТаблДок_Сумма = 0;
            double Расхождение_Сумма = 0;

            if (context.ContainsKey("ТаблДок_Сумма"))
            {
                if (context["ТаблДок_Сумма"].ToString() != "")
                {
                    // The same parsing rules apply as for the VAT and the quantity.
                    ТаблДок_Сумма = Double.Parse(context["ТаблДок_Сумма"].ToString().Replace(".", ","));
                }
            }

            if (context.ContainsKey("Расхождение_Сумма"))
            {
                if (context["Расхождение_Сумма"].ToString() != "")
                {
                    Расхождение_Сумма = Double.Parse(context["Расхождение_Сумма"].ToString().Replace(".", ","));
                }
            }

            // The result is the sum minus its discrepancy, e.g. 1180 − 0 = 1180.
            return (JsonNumber)(ТаблДок_Сумма - Расхождение_Сумма);
        }

        // Дата документа исправления
        public IJsonType ДатаИсправленияИсходногоДокументаБГУ(JsonObject context)
        {
            // "ДокОснование" with a "data" key is required. Its metadata name decides the result.
            ComObject comДокОснование = ComCash.Get(((JsonObject)context["ДокОснование"])["data"].ToString());

            if (comДокОснование.invoke("Метаданные", new object[] { }).get("Имя").Value.ToString() == "НДС_ИсправительныйСчетФактураВыданный")
            {
                // The date text is returned only when the base document is of kind
                // НДС_ИсправительныйСчетФактураВыданный. It uses the date value's default string
                // form.
                return (JsonString)comДокОснование.get("Дата").Value.ToString();
            }
            else
            {
                return (JsonString)"";
            }
        }

        // Формат документа в разметке
        public IJsonType сбисФорматСФ(JsonObject context)
        {
            ComObject ИсправляемыйДокумент=null;

            if (context.ContainsKey("ИсправляемыйДокумент"))
            {
                // The document being corrected is optional. When present, its metadata name
                // becomes a third test below.
                ИсправляемыйДокумент = ComCash.Get(((JsonObject)context["ИсправляемыйДокумент"])["data"].ToString());
            }

            // Определяем, является ли счет корректировочным или исправительным
            if ((context.ContainsKey("Корректировочный") && (context["Корректировочный"].ToString() == "True"))
                || (context.ContainsKey("ВидСчетаФактуры") && (context["ВидСчетаФактуры"].ToString().ToLower().IndexOf("корректировочный") > -1))
                || ((ИсправляемыйДокумент != null) && (ИсправляемыйДокумент.invoke("Метаданные", new object[] { }).get("Имя").Value.ToString() == "НДС_КорректировочныйСчетФактураВыданный")))
            {
                // This is reached when the "Корректировочный" flag is "True", or "ВидСчетаФактуры"
                // contains "корректировочный" in any case, or the corrected document is of kind
                // НДС_КорректировочныйСчетФактураВыданный.
                return (JsonString)"счФактКор";
            }
            else
            {
                return (JsonString)"СчФктр";
            }
        }

        // Подтип документа в разметке 
        public IJsonType сбисПодтипСФ(JsonObject context)
        {
            // Определяем, является ли счет корректировочным или исправительным
            if ((context.ContainsKey("Корректировочный") && (context["Корректировочный"].ToString() == "True"))
                | (context.ContainsKey("ВидСчетаФактуры") && (context["ВидСчетаФактуры"].ToString().ToLower().IndexOf("корректировочный") > -1)))
            {
                // Only the first two tests of сбисФорматСФ are used here, without the
                // corrected-document check. The non-short-circuit | always evaluates both sides.
                return (JsonString)"1115108";
            }
            else
            {
                return (JsonString)"1115101";
            }
        }

        // Определяем какое табличное имя у реквизита
        public IJsonType сбисИмяТЧ(JsonObject context)
        {
            // Универсальный документ
            if (context.ContainsKey("СтрТабл"))
            {
                // The table row must be a JSON object when the key is present.
                JsonObject СтрТабл = (JsonObject)context["СтрТабл"];

                // Реализация товаров и услуг документ 
                if (СтрТабл.ContainsKey("Номенклатура"))
                {
                    JsonObject Номенклатура = (JsonObject)СтрТабл["Номенклатура"];
                    // Only the presence of the "Услуга" key counts, not its value. Every other
                    // path returns "Товары".
                    if (Номенклатура.ContainsKey("Услуга"))
                    {
                        return (JsonString)"Услуги";
                    }
                    else
                    {
                        return (JsonString)"Товары";
                    }
                }
                else
                {
                    return (JsonString)"Товары";
                }
            }
            else
            {
                // В остальных случаях, например, ТОРГ-12 и тд, то имя табличной части товары
                return (JsonString)"Товары";
            }
        }

        // Получить название основания
        public IJsonType ПолучитьНазваниеОснования(JsonObject context)
        {
            IJsonType result = (JsonString)"";
            if (context.ContainsKey("ВедениеВзаиморасчетов"))
            {
                // The contract name is returned only when the settlement mode is neither ПоЗаказам
                // nor ПоСчетам by the != comparison on ComObject. In that case "Договор_Название"
                // must exist.
                ComObject comВидВедениеВзАсДоговоры = ComCash.Get(((JsonObject)context["ВедениеВзаиморасчетов"])["data"].ToString());
                if ((comВидВедениеВзАсДоговоры != comConn.get("Перечисления").get("ВедениеВзаиморасчетовПоДоговорам").get("ПоЗаказам"))
                    && (comВидВедениеВзАсДоговоры != comConn.get("Перечисления").get("ВедениеВзаиморасчетовПоДоговорам").get("ПоСчетам")))
                {
                    result = (JsonString)context["Договор_Название"].ToString();
                }
            }

            return (result);
        }

        // Учитывать НДС в Документе
        public IJsonType УчитыватьНДС(JsonObject context)
        {
            JsonBoolean result = false;

            // "Ини" is an array of settings. getNodeIniByName finds the "мТаблДок" node, and the
            // keys of its "Значение" object name the document's tabular sections.
            JsonArray ini = (JsonArray)context["Ини"];
            JsonObject контекст = (JsonObject)context["Документ"];
            JsonObject СтрТабл = (JsonObject)((JsonObject)getNodeIniByName(ini, "мТаблДок"))["Значение"];
            // Проверить учитываем ли НДС
            foreach (string ОбластьТЧ in СтрТабл.Keys)
            {
                // Sections named in the settings but missing from the document are skipped.
                if (контекст.ContainsKey(ОбластьТЧ))
                {
                    JsonArray НоменклатураТЧ = (JsonArray)контекст[ОбластьТЧ];
                    foreach (JsonObject rowТЧ in НоменклатураТЧ)
                    {
                        // A row counts only if it has "СтавкаНДС" and that rate is not "без ндс"
                        // in any case. Rows without the key are ignored, and the rows must be JSON
                        // objects.
                        if (rowТЧ.ContainsKey("СтавкаНДС") && (rowТЧ["СтавкаНДС"].ToString().ToLower() != "без ндс"))
                        {
                            result = true;
                            break;
                        }
                    }
                }

                // The inner break leaves only the row loop, so this second check stops the section
                // loop too after the first match.
                if ((bool)result)
                {
                    break;
                }
            }

            return (result);
        }

        // Номер основания на печать
        public JsonObject сбисНомерОснованияНаПечать(JsonObject context)
        {
            // This only delegates, so the printed base number follows the same fallback chain as
            // the document number.
            JsonObject result = ПолучитьНомерДокумента(context);
            return (result);
        }

        // Номер документа (для траспорта)
        public JsonObject ПолучитьНомерДокумента(JsonObject context)
        {
            ComObject comДокумент = ComCash.Get(((JsonObject)context["Документ"])["data"].ToString());
            ComObject comНомерДокумента;

            try
            {
                // The first attempt passes the whole document to
                // ОбщегоНазначения.ПолучитьНомерНаПечать.
                comНомерДокумента = comConn.get("ОбщегоНазначения").invoke("ПолучитьНомерНаПечать", new object[] { comДокумент.Value });
            }
            catch (Exception)
            {
                try
                {
                    // If that throws, ПрефиксацияОбъектовКлиентСервер is tried with the raw number
                    // and false, false. If that throws too, the document's own "Номер" is used.
                    comНомерДокумента = comConn.get("ПрефиксацияОбъектовКлиентСервер").invoke("ПолучитьНомерНаПечать", new object[] { comДокумент.get("Номер").Value, false, false });
                }
                catch (Exception)
                {
                    comНомерДокумента = comДокумент.get("Номер");
                }
            }

            return (getDescriptionComObject(comНомерДокумента));
        }

        // Получаем номер документа на печать для УНФ
        public JsonObject сбисНомерНаПечатьУНФ(JsonObject context)
        {
            ComObject comДокумент = ComCash.Get(((JsonObject)context["Документ"])["data"].ToString());
            ComObject comНомерДокумента;

            try
            {
                // This method has only the prefix-module call, with true, true, and no fallback. A
                // failure is wrapped with the method name and context and then rethrown.
                comНомерДокумента = comConn.get("ПрефиксацияОбъектовКлиентСервер").invoke("ПолучитьНомерНаПечать", new object[] { comДокумент.get("Номер").Value , true, true });
            }
            catch (Exception exception)
            {
                throw new Exception(String.Format("сбисНомерНаПечатьУНФ({1}) -> {0}.", exception.Message, context), exception);
            }

            return (getDescriptionComObject(comНомерДокумента));
        }

        // Получаем наименование услуги
        public JsonString ПолучитьНаименованиеУслуги(JsonObject context)
        {
            try
            {
                string НаименованиеТовара = "";
                // Without "Описание" the name is an empty string. An empty description is replaced
                // by "Название" only when that key exists; otherwise the description is kept, even
                // when it is empty.
                if (context.ContainsKey("Описание"))
                {
                    string Описание = context["Описание"].ToString();
                    if ((Описание == "") && context.ContainsKey("Название"))
                        НаименованиеТовара = context["Название"].ToString();
                    else
                        НаименованиеТовара = Описание;
                }
                return (JsonString)НаименованиеТовара;
            }
            catch(Exception exception)
            {
                // Errors such as a value that cannot be read are wrapped with the method name and
                // context and rethrown.
                throw new Exception(String.Format("ПолучитьНаименованиеУслуги({1}) -> {0}.", exception.Message, context), exception);
            }
        }
     }
}
