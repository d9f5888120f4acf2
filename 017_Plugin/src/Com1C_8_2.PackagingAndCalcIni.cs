/*
 * Computes values for document fields from a JSON context: a recipient's display name, quantities
 * and prices scaled by a coefficient, a counterparty contract found by query, package quantities
 * and unit names, and weights. Context entries that refer to infobase objects carry a "data"
 * string, which ComCash.Get turns into a ComObject that is then read through get and invoke calls.
 * comConn supplies global objects such as Перечисления, Справочники and Метаданные, and the String
 * function. calcIni walks an ini description given as an object or an array and hands each element
 * to calcElement, recursing into nested groups. Some functions wrap failures in an exception
 * naming the function, while ЗаполнитьДоговор and the weight functions swallow or log errors and
 * fall back to defaults.
 */
using System;
using Lib;
using Json;

namespace Plugin
{
    public partial class Com1C_8_2 : ISBISPlugin, IExtSystems, IDisposable
    {
        /// <summary>
        /// Builds the recipient's display name. A non-empty КорреспондентТекст in the account
        /// details is used as is. Otherwise, when ЛицевойСчет is present, the name is built from
        /// the cash office name, the account code and Наименование, in one of two layouts depending
        /// on whether the account type is Казначейский. Without РеквизитыЛицевогоСчета, or with
        /// empty correspondent text and no ЛицевойСчет, the result is an empty string.
        /// </summary>
        public Json.JsonString ПолучитьНаименованиеУчережденияБГУ(Json.JsonObject context)
        {
            string result = "";
            try
            {
                if (context.ContainsKey("РеквизитыЛицевогоСчета"))
                {
                    ComObject РеквизитыЛицевогоСчета = ComCash.Get(((JsonObject)context["РеквизитыЛицевогоСчета"])["data"].ToString());
                    string Получатель = РеквизитыЛицевогоСчета.get("КорреспондентТекст").Value.ToString();

                    if (Получатель != "")
                        result = Получатель;
                    else
                    {
                        if (context.ContainsKey("ЛицевойСчет"))
                        {
                            ComObject ЛицевойСчет = ComCash.Get(((JsonObject)context["ЛицевойСчет"])["data"].ToString());
                            // The account type and the enumeration value are both turned into text
                            // with the String function on comConn, so they are compared as strings
                            // rather than as COM references.
                            if (comConn.invoke("String", ЛицевойСчет.get("ТипЛицевогоСчета").Value).Value.ToString() == comConn.invoke("String", comConn.get("Перечисления").get("ТипыЛицевыхСчетов").get("Казначейский").Value).Value.ToString())
                                result = РеквизитыЛицевогоСчета.get("КассовыйОрган").get("Наименование").Value.ToString() + ", л/с " +
                                         ЛицевойСчет.get("Код").Value.ToString() + ", " + context["Наименование"].ToString();
                            else
                            {
                                // The non-treasury layout puts the name and account number in
                                // parentheses: office "X", code "0001" and name "N" give "X (N,
                                // л/с 0001)". The treasury branch above would give "X, л/с 0001,
                                // N".
                                string номерЛС = ", л/с " + ЛицевойСчет.get("Код").Value.ToString();
                                result = РеквизитыЛицевогоСчета.get("КассовыйОрган").get("Наименование").Value.ToString() + " (" + context["Наименование"].ToString() + номерЛС + ")";
                            }
                        }
                    }
                }
                return result; 
            }
            catch (Exception e)
            {
                // Any failure, such as a missing Наименование key or a data string that cannot be
                // resolved, is rethrown with the original as inner exception and the context in
                // the message.
                throw new Exception(string.Format("ПолучитьНаименованиеУслуги({1}) -> {0}.", e.Message, context), e);
            }
        }

        /// <summary>
        /// Returns Количество multiplied by Коэффициент, and an absent or empty coefficient counts
        /// as 1. Parsing follows the current culture, so under a culture using '.' as the
        /// separator, Количество "3" and Коэффициент "2.5" give 7.5.
        /// </summary>
        public Json.JsonNumber сбисВычислитьКоличествоУНФ(Json.JsonObject context)
        {
            try
            {
                double result = 0;
                double кэф = 1;
                if (context.ContainsKey("Коэффициент")) 
                {
                    string кэфтекст = context["Коэффициент"].ToString();
                    if (кэфтекст != "")
                        кэф = double.Parse(кэфтекст);
                }

                // Количество must be present and parseable; otherwise the exception is wrapped
                // below.
                result = double.Parse(context["Количество"].ToString()) * кэф;
                return result;
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("сбисВычислитьКоличествоУНФ({1}) -> {0}.", e.Message, context), e);
            }
        }

        /// <summary>
        /// Starts from Цена. When СуммаВключаетНДС reads "True" and the row quantity, VAT and row
        /// sum keys are all present, it instead returns the net sum times the coefficient divided
        /// by Количество. For sum 120, VAT 20, coefficient 1 and quantity 4, that is (120-20)*1/4 =
        /// 25.
        /// </summary>
        public Json.JsonNumber сбисВычислитьЦенуУНФ(Json.JsonObject context)
        {
            try
            {
                double result = 0;
                // СуммаВключаетНДС must exist in the context, and its text is compared with
                // exactly "True".
                string СуммаВключаетНДС = context["СуммаВключаетНДС"].ToString();
                double коэффициент = 1;

                if (context.ContainsKey("Коэффициент"))
                {
                    string кэфтекст = context["Коэффициент"].ToString();
                    if (кэфтекст != "")
                        коэффициент = double.Parse(кэфтекст);
                }

                result = double.Parse(context["Цена"].ToString());

                // Presence is checked for ТаблДок_Кол_во, while the divisor at 87 is read from
                // Количество.
                if (СуммаВключаетНДС == "True" && context.ContainsKey("ТаблДок_Кол_во") && context.ContainsKey("СуммаНДС") && context.ContainsKey("ТаблДок_Сумма"))
                {
                    double Количество = double.Parse(context["Количество"].ToString());
                    // Dots are replaced with commas before parsing, so these two values read as
                    // decimals under a culture whose separator is a comma. Цена and Количество are
                    // parsed without this replacement.
                    double Сумма = double.Parse(context["ТаблДок_Сумма"].ToString().Replace(".", ","));
                    double СуммаНДС = double.Parse(context["СуммаНДС"].ToString().Replace(".", ","));
                    // A zero Количество yields infinity or NaN from double division, not an
                    // exception.
                    result = ((Сумма - СуммаНДС) * коэффициент) / Количество;
                }
                return result;
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("сбисВычислитьЦенуУНФ({1}) -> {0}.", e.Message, context), e);
            }
        }

        /// <summary>
        /// Finds a counterparty contract and returns its description via getDescriptionComObject.
        /// First it looks for a contract matching the number and date from the file plus
        /// organization and owner. Failing that, it searches by owner, organization, deletion mark
        /// and contract kind, and takes the first row only if it is the main contract or the only
        /// row. Otherwise the empty reference is described.
        /// </summary>
        public Json.JsonObject ЗаполнитьДоговор(Json.JsonObject context)
        {
            JsonObject result = new JsonObject();
            
            // Default result when neither search picks a contract.
            ComObject ДоговорКонтрагента = comConn.get("Справочники").get("ДоговорыКонтрагентов").invoke("ПустаяСсылка");
            JsonObject Документ = (JsonObject)context["Документ"];
            
            // Without a Контрагент that is a JsonObject, an empty JsonObject is returned and no
            // query runs. Организация is then required, and this code is outside any try, so a
            // missing key throws to the caller.
            if (!Документ.ContainsKey("Контрагент") || Документ["Контрагент"].GetType().Name != "JsonObject")
                return new JsonObject();

            JsonObject Контрагент = (JsonObject)Документ["Контрагент"];
            JsonObject Организация = (JsonObject)Документ["Организация"];

            ComObject ВладелецДоговора = ComCash.Get(Контрагент["data"].ToString());
            ComObject ОрганизацияДоговора = ComCash.Get(Организация["data"].ToString());
            string query = "";   
            ComObject запрос, результат;            

            //ищем разрешенные договоры по номеру и дате вх.документа
            try
            {
                // The path СтруктураФайла, Файл, Документ, Параметр must exist. A missing step or
                // a bad date throws, is swallowed by the empty catch, and the broader search runs.
                JsonObject СтруктураФайла = (JsonObject)context["СтруктураФайла"];
                JsonObject Файл = (JsonObject)СтруктураФайла["Файл"];
                JsonObject Документ1С = (JsonObject)Файл["Документ"];
                JsonObject dataDoc = (JsonObject)Документ1С["Параметр"];
                string НомерДоговора = dataDoc["ДоговорНомер"].ToString();
                string ДатаДоговора = dataDoc["ДоговорДата"].ToString();

                query = "ВЫБРАТЬ РАЗРЕШЕННЫЕ "+
                                "ДоговорыКонтрагентов.Ссылка "+
                            "ИЗ "+
                                "Справочник.ДоговорыКонтрагентов КАК ДоговорыКонтрагентов "+
                            "ГДЕ ДоговорыКонтрагентов.Дата = &Дата И ДоговорыКонтрагентов.Номер = &Номер "+
                               "И ДоговорыКонтрагентов.Организация = &ОрганизацияДоговора "+
                               "И ДоговорыКонтрагентов.Владелец = &ВладелецДоговора";
                
                запрос = NewObject("Запрос");
                запрос.set("Текст", query);
                запрос.invoke("УстановитьПараметр", "ВладелецДоговора", ВладелецДоговора.Value); //ВладелецДоговора - это контрагент
                запрос.invoke("УстановитьПараметр", "ОрганизацияДоговора", ОрганизацияДоговора.Value); //Организация - это организация
                // The date must be a two-digit day and month and a four-digit year separated by
                // dots; any other form throws.
                запрос.invoke("УстановитьПараметр", "Дата", DateTime.ParseExact(ДатаДоговора, "dd.MM.yyyy", null));
                запрос.invoke("УстановитьПараметр", "Номер", НомерДоговора);
                
                результат = запрос.invoke("Выполнить").invoke("Выбрать");
                while ((bool)результат.invoke("Следующий").Value)
                {
                    ComObject найденныйДоговор = результат.get("Ссылка");
                    // A row is returned only when its Ссылка value is a COM object at runtime;
                    // other rows are skipped.
                    if (найденныйДоговор.Value.GetType().Name == "__ComObject")
                        return getDescriptionComObject(найденныйДоговор);
                }

            }
            catch (Exception)
            { 
            }

            // не нашли разрешенные договоры, то ищем все договоры
            try
            {
                // The list of contract kinds comes from the ini element ВидДоговора when it has
                // Значение, computed with calculateValue and resolved through its data string.
                // Otherwise the list holds only the СПоставщиком enum value.
                ComObject массивВидовДоговора = NewObject("СписокЗначений");
                JsonArray Ini = (JsonArray)context["Ини"];
                JsonObject ВидДоговора = getNodeIniByName(Ini, "ВидДоговора");
                if (ВидДоговора.ContainsKey("Значение"))
                {
                    JsonObject val = (JsonObject)calculateValue(ВидДоговора["Значение"].ToString(),context);
                    ComObject value = ComCash.Get(val["data"].ToString());
                    массивВидовДоговора.invoke("Добавить",value);
                } 
                else
                    массивВидовДоговора.invoke("Добавить",comConn.get("Перечисления").get("ВидыДоговоровКонтрагентов").get("СПоставщиком").Value);

                запрос = NewObject("Запрос");

                // The query text depends on whether the Контрагенты catalog has an
                // ОсновнойДоговорКонтрагента attribute. With it, the main contract is detected by
                // a join on that attribute; without it, by a join on the
                // ОсновныеДоговорыКонтрагента register. Both variants return at most two rows,
                // with main contracts first.
                ComObject МетаданныеРеквизита = comConn.get("Метаданные").get("Справочники").get("Контрагенты").get("Реквизиты").invoke("Найти", "ОсновнойДоговорКонтрагента");
                if (МетаданныеРеквизита != null)                    
                    query = "ВЫБРАТЬ РАЗРЕШЕННЫЕ ПЕРВЫЕ 2 "+
                                "ДоговорыКонтрагентов.Ссылка,"+
                                "ВЫБОР "+
                                    "КОГДА СправочникВладелец.Ссылка ЕСТЬ НЕ NULL "+
                                        "\t\t\tТОГДА ИСТИНА "+
                                    "\t\tИНАЧЕ ЛОЖЬ "+
                                "\tКОНЕЦ КАК Основной "+
                            "ИЗ "+
                                "\tСправочник.ДоговорыКонтрагентов КАК ДоговорыКонтрагентов "+
                                    "\t\tЛЕВОЕ СОЕДИНЕНИЕ Справочник.Контрагенты КАК СправочникВладелец "+
                                    "\t\tПО ДоговорыКонтрагентов.Владелец = СправочникВладелец.Ссылка "+
                                        "\t\t\tИ ДоговорыКонтрагентов.Ссылка = СправочникВладелец.ОсновнойДоговорКонтрагента "+
                            "ГДЕ"+
                                "\t&ТекстФильтра "+
                            "УПОРЯДОЧИТЬ ПО "+
                                "Основной УБЫВ";
                else
                    query = "ВЫБРАТЬ РАЗРЕШЕННЫЕ ПЕРВЫЕ 2 " +
                                "\tДоговорыКонтрагентов.Ссылка, " +
                                "\tНЕ ОсновныеДоговорыКонтрагента.Договор ЕСТЬ NULL КАК Основной "+
                            "ИЗ "+
                                "\tСправочник.ДоговорыКонтрагентов КАК ДоговорыКонтрагентов "+
                                    "\t\tЛЕВОЕ СОЕДИНЕНИЕ РегистрСведений.ОсновныеДоговорыКонтрагента КАК ОсновныеДоговорыКонтрагента "+
                                    "\t\tПО (ОсновныеДоговорыКонтрагента.Договор = ДоговорыКонтрагентов.Ссылка) "+
                                        "\t\t\tИ ДоговорыКонтрагентов.Организация = ОсновныеДоговорыКонтрагента.Организация "+
                                        "\t\t\tИ ДоговорыКонтрагентов.Владелец = ОсновныеДоговорыКонтрагента.Контрагент "+
                                        "\t\t\tИ ДоговорыКонтрагентов.ВидДоговора = ОсновныеДоговорыКонтрагента.ВидДоговора "+
                            "ГДЕ "+
                                "\t&ТекстФильтра "+
                            "УПОРЯДОЧИТЬ ПО "+
                                "Основной УБЫВ";
                // Parameters are set here, but the query text is assigned only at 217, after the
                // filter has been substituted.
                запрос.invoke("УстановитьПараметр", "ВладелецДоговора", ВладелецДоговора.Value); //ВладелецДоговора - это контрагент
                запрос.invoke("УстановитьПараметр", "ОрганизацияДоговора", ОрганизацияДоговора.Value); //Организация - это организация
                запрос.invoke("УстановитьПараметр", "СписокВидовДоговора", массивВидовДоговора.Value);

                // This text replaces &ТекстФильтра by plain string substitution at 216, so its
                // &-parameters become ordinary query parameters. Tabs separate the concatenated
                // conditions.
                string СтрФильтра = "\tДоговорыКонтрагентов.Владелец = &ВладелецДоговора " +
                "\tИ ДоговорыКонтрагентов.Организация = &ОрганизацияДоговора"+
                "\tИ ДоговорыКонтрагентов.ПометкаУдаления = ЛОЖЬ"+
                ((массивВидовДоговора != null) ? " И ДоговорыКонтрагентов.ВидДоговора В (&СписокВидовДоговора)" : "");
                                                        

                query = query.Replace("&ТекстФильтра", СтрФильтра);
                запрос.set("Текст", query);
                результат = запрос.invoke("Выполнить");            
                // Reading at most two rows lets the code tell one candidate from several. With two
                // rows where the first is not main, neither condition at 225 holds and the empty
                // reference stays.
                if (!(bool)результат.invoke("Пустой").Value)
                {
                    ComObject рнайденные = результат.invoke("Выбрать");
                    рнайденные.invoke("Следующий");
                    bool найдено1_основной = (bool)рнайденные.get("Основной").Value;
                    // With ПЕРВЫЕ 2, the selection's Количество is one or two, and only one counts
                    // as a unique match.
                    bool найдена1_не_больше_одной = (int)рнайденные.invoke("Количество").Value == 1 ? true : false;
                    if (найдено1_основной || найдена1_не_больше_одной)
                        ДоговорКонтрагента = рнайденные.get("Ссылка");
                }
            }
            catch (Exception e)
            {
                // Errors in the broad search are only logged, and the method still returns the
                // description of whatever reference was chosen, by default the empty one.
                Lib.Log.WriteDebug("Ошибка выполнения функции 'ЗаполнитьДоговор': " + e.Message);
            }

            return getDescriptionComObject(ДоговорКонтрагента);                
        }

        /// <summary>
        /// Returns the quantity per package as text. It is "1" when there is no Упаковка key or the
        /// package reference is empty. Otherwise it is УпаковкаЧислитель divided by
        /// УпаковкаЗнаменатель, with a zero denominator treated as 1, so 12 over 2 gives "6" and 12
        /// over 0 gives "12". Both values must be JsonNumber, or the cast throws.
        /// </summary>
        public Json.IJsonType ОпределитьКоличествоВОдномМестеУТ11_2(Json.JsonObject context)
        {
            if (context.ContainsKey("Упаковка"))
            {
                if ((bool)ComCash.Get(((JsonObject)context["Упаковка"])["data"].ToString()).invoke("Пустая").Value)
                    return (JsonString)"1";
                else
                    return (JsonString)(((double)(JsonNumber)context["УпаковкаЧислитель"]) / ((((double)(JsonNumber)context["УпаковкаЗнаменатель"]) == 0) ? 1
                    : ((double)(JsonNumber)context["УпаковкаЗнаменатель"]))).ToString();
            }
            return (JsonString)"1";
        }

        /// <summary>
        /// Returns the package's Коэффициент attribute as text, or "1" for an empty package
        /// reference. Упаковка must be in the context.
        /// </summary>
        public Json.IJsonType ОпределитьКоличествоВОдномМесте(Json.JsonObject context)
        {
            ComObject Упаковка = ComCash.Get(((JsonObject)context["Упаковка"])["data"].ToString());
            ComObject ПустаяСсылкаУпаковка = comConn.get("Справочники").get("УпаковкиНоменклатуры").invoke("ПустаяСсылка");           
            ComObject ЕдиницаИзмерения = new ComObject();

            if ((bool)Упаковка.invoke("Пустая").Value)
                return (JsonString)"1";

            ЕдиницаИзмерения = Упаковка.get("ЕдиницаИзмерения");
            return (JsonString)Упаковка.get("Коэффициент").Value.ToString();
        }

        /// <summary>
        /// Returns the text form of a unit of measure. It comes from the package's
        /// ЕдиницаИзмерения, or, when the package reference is empty, from the Номенклатура item's
        /// ЕдиницаИзмерения, which then must be in the context.
        /// </summary>
        public Json.IJsonType ОпределитьНазваниеУпаковки(Json.JsonObject context)
        {
            ComObject Упаковка = ComCash.Get(((JsonObject)context["Упаковка"])["data"].ToString());
            ComObject ПустаяСсылкаУпаковка = comConn.get("Справочники").get("УпаковкиНоменклатуры").invoke("ПустаяСсылка");
            ComObject ЕдиницаИзмерения = new ComObject();

            //Если выбрали меру из справочника, то в упаковке пусто. ед.измерения берем из реквизита номенклатуры
            if ((bool)Упаковка.invoke("Пустая").Value)
            {
                ComObject Номенклатура = ComCash.Get(((JsonObject)context["Номенклатура"])["data"].ToString());
                ЕдиницаИзмерения = Номенклатура.get("ЕдиницаИзмерения");
            }
            else
                ЕдиницаИзмерения = Упаковка.get("ЕдиницаИзмерения");
            
            return (JsonString)comConn.invoke("String", ЕдиницаИзмерения.Value).Value.ToString();
        }

        /// <summary>
        /// Follows the same steps as ОпределитьНазваниеУпаковки; only the empty reference is taken
        /// from the УпаковкиЕдиницыИзмерения catalog.
        /// </summary>
        public Json.IJsonType ОпределитьНазваниеУпаковкиУТ11_2(Json.JsonObject context)
        {
            ComObject Упаковка = ComCash.Get(((JsonObject)context["Упаковка"])["data"].ToString());
            ComObject ПустаяСсылкаУпаковка = comConn.get("Справочники").get("УпаковкиЕдиницыИзмерения").invoke("ПустаяСсылка");
            ComObject ЕдиницаИзмерения = new ComObject();

            //Если выбрали меру из справочника, то в упаковке пусто. ед.измерения берем из реквизита номенклатуры
            if ((bool)Упаковка.invoke("Пустая").Value)
            {
                ComObject Номенклатура = ComCash.Get(((JsonObject)context["Номенклатура"])["data"].ToString());
                ЕдиницаИзмерения = Номенклатура.get("ЕдиницаИзмерения");
            }
            else
                ЕдиницаИзмерения = Упаковка.get("ЕдиницаИзмерения");

            return (JsonString)comConn.invoke("String", ЕдиницаИзмерения.Value).Value.ToString();
        }

        /// <summary>
        /// Returns the item's weight per unit. When ВесИспользовать reads "True", it is
        /// ВесЧислитель divided by ВесЗнаменатель, and a zero denominator returns the numerator
        /// unchanged, so 3 over 2 gives 1.5. Otherwise it returns 0.
        /// </summary>
        Json.IJsonType ОпределитьВесНоменклатурыУТ11_2(Json.JsonObject context)
        {
            string ВесИспользовать = null;
            if (context.ContainsKey("ВесИспользовать"))
                ВесИспользовать = context["ВесИспользовать"].ToString();
                        
            if (ВесИспользовать != null && ВесИспользовать == "True")
            {
                double ВесЧислитель = (double)(JsonNumber)context["ВесЧислитель"];
                double ВесЗнаменатель = (double)(JsonNumber)context["ВесЗнаменатель"];

                if (ВесЗнаменатель == 0)
                    return (JsonNumber)ВесЧислитель;

                double ВесНоменклатуры = ВесЧислитель / ВесЗнаменатель;
                return (JsonNumber)ВесНоменклатуры;
            }
            return (JsonNumber)0;
        }

        /// <summary>
        /// Computes gross mass. It returns 0 when the weight unit has no value, when either key is
        /// missing, or when parsing fails. With a positive Упаковка_КолМест and a non-zero
        /// ВесБрутто it returns their product as text, so 4 places times 2.5 gives "10". Otherwise
        /// it returns ВесБрутто times the item weight.
        /// </summary>
        public Json.IJsonType ОпределитьМассуБруттоУТ11_2(Json.JsonObject context)
        {
            ComObject ЕдиницаИзмеренияВеса = ComCash.Get(((JsonObject)context["ЕдиницаИзмеренияВеса"])["data"].ToString());
            if (ЕдиницаИзмеренияВеса.Value == null)
                return (JsonNumber)0;

            double МассаБеруттоУпаковки = 0;
            double ВесБрутто = 0;
                        
            try
            {
                if (context.ContainsKey("Упаковка_КолМест") && context.ContainsKey("ВесБрутто"))
                {
                    МассаБеруттоУпаковки = double.Parse(context["Упаковка_КолМест"].ToString());
                    ВесБрутто = double.Parse(context["ВесБрутто"].ToString());

                    if (МассаБеруттоУпаковки > 0 && ВесБрутто != 0)                                                       
                    {
                        double МассаБрутто = МассаБеруттоУпаковки * ВесБрутто;
                        return (JsonString)МассаБрутто.ToString();
                    }

                    // The item weight is turned into text and parsed back. Any exception along the
                    // way is caught below and yields 0.
                    return (JsonString)(double.Parse(context["ВесБрутто"].ToString()) * double.Parse(ОпределитьВесНоменклатурыУТ11_2(context).ToString())).ToString();
                }

                return (JsonNumber)0;
            }
            catch(Exception)
            {
                return (JsonNumber)0;
            }
        }

        /// <summary>
        /// Computes net mass as the row quantity times the item weight. A weight unit with no value
        /// gives 0 straight away, and a missing or unparseable ТаблДок_Кол_во counts as 0, which
        /// also gives 0.
        /// </summary>
        public Json.IJsonType ОпределитьМассуНеттоУТ11_2(Json.JsonObject context)
        {
            ComObject ЕдиницаИзмеренияВеса = ComCash.Get(((JsonObject)context["ЕдиницаИзмеренияВеса"])["data"].ToString());             
            if (ЕдиницаИзмеренияВеса.Value == null)
                return (JsonNumber)0;

            double Количество = 0;
            try
            {
                if (context.ContainsKey("ТаблДок_Кол_во"))
                    Количество = double.Parse(context["ТаблДок_Кол_во"].ToString());
            }
            catch (Exception)
            {
            }
            // Unlike in the gross mass function, errors from the weight calculation, such as a
            // missing ВесЧислитель, are not caught here.
            double ВесНоменклатуры = (double)(JsonNumber)ОпределитьВесНоменклатурыУТ11_2(context);
            return (JsonNumber)(Количество * ВесНоменклатуры);
        }

        public Json.IJsonType getParam(string iniName, string parent, string paramName)
        {
            return new JsonObject();
        }

        public Json.IJsonType addParam(Json.IJsonType param)
        {
            return new JsonObject();
        }

        public Json.IJsonType delParam(string iniName, string parent, string paramName)
        {
            return new JsonObject();
        }

        /// <summary>
        /// Computes the ini elements under parent into a new JsonObject. For an object parent, each
        /// key other than СписокДокументов and Имя is an element, whose value is its Значение if
        /// present, else the entry itself. For an array parent, entries with Значение are elements
        /// named by Имя, and the rest are nested groups. The same copied context object is passed
        /// to every calcElement call at one level, while each nested group starts from a new copy
        /// of BaseContext. Any other parent type throws.
        /// </summary>
        public Json.IJsonType calcIni(string name, Json.IJsonType parent, Json.JsonObject dataDoc, Json.JsonObject BaseContext, DictJsonObject cacheDoc)
        {
            try
            {
                JsonObject context = (JsonObject)Ini.copyJson(BaseContext);
                JsonObject result = new JsonObject();
                if (parent is JsonObject)
                {
                    JsonObject obj = (JsonObject)parent;
                    foreach (string k in obj.Keys)
                    {
                        // The document list entry, and the Имя of a nested group, are not
                        // treated as ini elements.
                        if (k != "СписокДокументов" && k != "Имя")
                        {                            
                            // Each value that is not skipped must itself be a JsonObject;
                            // otherwise the cast throws and is wrapped below.
                            JsonObject ob = (Json.JsonObject)obj[k];                            
                            IJsonType jt;
                            if (ob.ContainsKey("Значение"))
                                jt = ob["Значение"];
                            else
                                jt = obj[k];                            
                            calcElement(ob, k, jt, dataDoc, context, result, cacheDoc);
                        }
                    }
                }
                else
                {
                    if (parent is JsonArray)
                    {
                        JsonArray arr = (JsonArray)parent;
                        foreach (JsonObject ob in arr)
                        {
                            // Each array entry must be a JsonObject with an Имя key.
                            string k = ob["Имя"].ToString();
                            if (ob.ContainsKey("Значение"))
                            {
                                IJsonType jt = ob["Значение"];
                                calcElement(ob, k, jt, dataDoc, context, result, cacheDoc);
                            }
                            else
                            {
                                // Array entries without "Значение" are treated as nested groups,
                                // calculated recursively from the original base context into the
                                // result under their Имя.
                                result.Add(k, calcIni(k, ob, dataDoc, BaseContext, cacheDoc));
                            }    
                        }
                    }
                    else
                        throw new Exception(String.Format("calcIni({1}) -> незнакомый тип {0}", parent.GetType().Name, name));
                }
                return result;
            }
            catch (Exception e)
            {
                // Errors are wrapped again at each level of recursion, so a nested failure's
                // message carries the chain of group names.
                throw new Exception(String.Format("calcIni({1}) -> {0}.", e.Message, name), e);
            }
        }
    }
}
