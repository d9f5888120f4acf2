// Stand-in for 1C:Enterprise's automation objects, written for this project: the infobase in memory
// (metadata, catalogue items, documents, users) and its references. Every infobase that a connection
// string names starts with the same few organisations, counterparties, goods and two sales documents.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace V8
{
    public class Infobase
    {
        static Dictionary<string, Infobase> infobases = new Dictionary<string, Infobase>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, MetadataObject> Metadata = new Dictionary<string, MetadataObject>(StringComparer.OrdinalIgnoreCase);
        public List<Record> Records = new List<Record>();
        public Dictionary<string, string> Users = new Dictionary<string, string>();

        /// <summary>
        /// The infobase of a connection string (File=…, or Srvr=… and Ref=…), made on first use.
        /// </summary>
        public static Infobase Open(Dictionary<string, string> parameters)
        {
            string key;
            if (parameters.ContainsKey("File"))
                key = "File=" + parameters["File"];
            else if (parameters.ContainsKey("Srvr") && parameters.ContainsKey("Ref"))
                key = "Srvr=" + parameters["Srvr"] + ";Ref=" + parameters["Ref"];
            else
                throw new COMException("Неверные или отсутствующие параметры соединения с информационной базой");
            lock (infobases)
            {
                if (!infobases.ContainsKey(key))
                    infobases[key] = Seed();
                return infobases[key];
            }
        }

        /// <summary>
        /// key="value";… as 1C writes connection strings.
        /// </summary>
        public static Dictionary<string, string> ParseConnectionString(string text)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int i = 0;
            while (i < text.Length)
            {
                int eq = text.IndexOf('=', i);
                if (eq < 0)
                    break;
                string key = text.Substring(i, eq - i).Trim();
                i = eq + 1;
                string value = "";
                if (i < text.Length && text[i] == '"')
                {
                    i++;
                    while (i < text.Length)
                    {
                        if (text[i] == '"' && i + 1 < text.Length && text[i + 1] == '"') { value += '"'; i += 2; }
                        else if (text[i] == '"') { i++; break; }
                        else value += text[i++];
                    }
                    int semi = text.IndexOf(';', i);
                    i = semi < 0 ? text.Length : semi + 1;
                }
                else
                {
                    int semi = text.IndexOf(';', i);
                    value = (semi < 0 ? text.Substring(i) : text.Substring(i, semi - i)).Trim();
                    i = semi < 0 ? text.Length : semi + 1;
                }
                if (key != "")
                    result[key] = value;
            }
            return result;
        }

        public void CheckUser(Dictionary<string, string> parameters)
        {
            string user = parameters.ContainsKey("usr") ? parameters["usr"] : "";
            string password = parameters.ContainsKey("pwd") ? parameters["pwd"] : "";
            if (!Users.ContainsKey(user) || Users[user] != password)
                throw new COMException("Идентификация пользователя не выполнена");
        }

        public MetadataObject Find(string kind, string name)
        {
            string key = kind + "." + name;
            return Metadata.ContainsKey(key) ? Metadata[key] : null;
        }

        public IEnumerable<MetadataObject> OfKind(string kind)
        {
            return Metadata.Values.Where(m => m.Kind == kind);
        }

        public Record FindRecord(MetadataObject meta, Guid id)
        {
            lock (Records)
                return Records.FirstOrDefault(r => r.Meta == meta && r.Id == id);
        }

        public List<Record> RecordsOf(MetadataObject meta)
        {
            lock (Records)
                return Records.Where(r => r.Meta == meta).ToList();
        }

        public void Write(Record record)
        {
            lock (Records)
            {
                if (!Records.Contains(record))
                    Records.Add(record);
            }
        }

        MetadataObject Add(MetadataObject meta)
        {
            Metadata[meta.Kind + "." + meta.Name] = meta;
            return meta;
        }

        Record Item(MetadataObject meta, string id, params object[] fields)
        {
            Record record = new Record(this, meta, new Guid(id));
            for (int i = 0; i + 1 < fields.Length; i += 2)
                record.Fields[(string)fields[i]] = fields[i + 1];
            Records.Add(record);
            return record;
        }

        static Infobase Seed()
        {
            Infobase ib = new Infobase();
            ib.Users["Администратор"] = "admin";

            MetadataObject vat = ib.Add(new MetadataObject("Перечисление", "СтавкиНДС", "Ставки НДС"));
            vat.EnumValues.AddRange(new[] { "НДС20", "НДС18", "НДС10", "НДС0", "БезНДС", "НДС18_118", "НДС10_110", "НДС20_120" });
            MetadataObject contractKinds = ib.Add(new MetadataObject("Перечисление", "ВидыДоговоровКонтрагентов", "Виды договоров контрагентов"));
            contractKinds.EnumValues.AddRange(new[] { "СПоставщиком", "СПокупателем", "Прочее" });

            MetadataObject orgs = ib.Add(new MetadataObject("Справочник", "Организации", "Организации", "ИНН", "", "КПП", "", "НаименованиеПолное", ""));
            MetadataObject partners = ib.Add(new MetadataObject("Справочник", "Контрагенты", "Контрагенты", "ИНН", "", "КПП", "", "НаименованиеПолное", ""));
            MetadataObject units = ib.Add(new MetadataObject("Справочник", "КлассификаторЕдиницИзмерения", "Классификатор единиц измерения", "НаименованиеПолное", "", "МеждународноеСокращение", ""));
            MetadataObject currencies = ib.Add(new MetadataObject("Справочник", "Валюты", "Валюты", "НаименованиеПолное", ""));
            MetadataObject goods = ib.Add(new MetadataObject("Справочник", "Номенклатура", "Номенклатура", "НаименованиеПолное", "", "Артикул", "",
                "ЕдиницаИзмерения", units, "СтавкаНДС", vat, "Услуга", false));
            MetadataObject priceTypes = ib.Add(new MetadataObject("Справочник", "ТипыЦенНоменклатуры", "Типы цен номенклатуры", "ВалютаЦены", currencies, "ЦенаВключаетНДС", false));
            ib.Add(new MetadataObject("Справочник", "Пользователи", "Пользователи"));

            MetadataObject sales = ib.Add(new MetadataObject("Документ", "РеализацияТоваровУслуг", "Реализация товаров и услуг"));
            MetadataObject receipts = ib.Add(new MetadataObject("Документ", "ПоступлениеТоваровУслуг", "Поступление товаров и услуг"));
            foreach (MetadataObject doc in new[] { sales, receipts })
            {
                doc.SetAttributes("Организация", orgs, "Контрагент", partners, "СуммаДокумента", 0m, "Комментарий", "", "СтатусЭД", "", "ДокументОснование", "");
                doc.TableParts["Товары"] = new MetadataObject("ТабличнаяЧасть", "Товары", "Товары",
                    "Номенклатура", goods, "Количество", 0m, "Цена", 0m, "Сумма", 0m, "СтавкаНДС", vat, "СуммаНДС", 0m);
            }

            Record romashka = ib.Item(orgs, "5a0c41a0-0001-4c1e-8000-000000000001", "Код", "00001", "Наименование", "ООО Ромашка", "ИНН", "7701000001", "КПП", "770101001", "НаименованиеПолное", "Общество с ограниченной ответственностью \"Ромашка\"");
            Record lyutik = ib.Item(partners, "5a0c41a0-0002-4c1e-8000-000000000001", "Код", "00001", "Наименование", "ООО Лютик", "ИНН", "7702000002", "КПП", "770201001");
            Record vasilkov = ib.Item(partners, "5a0c41a0-0002-4c1e-8000-000000000002", "Код", "00002", "Наименование", "ИП Васильков", "ИНН", "500100000003", "КПП", "");
            Record pcs = ib.Item(units, "5a0c41a0-0003-4c1e-8000-000000000001", "Код", "796", "Наименование", "шт", "НаименованиеПолное", "Штука", "МеждународноеСокращение", "PCE");
            Record rub = ib.Item(currencies, "5a0c41a0-0004-4c1e-8000-000000000001", "Код", "643", "Наименование", "руб.", "НаименованиеПолное", "Российский рубль");
            Record office = ib.Item(goods, "5a0c41a0-0005-4c1e-8000-000000000001", "Код", "00001", "Наименование", "Канцтовары", "ЭтоГруппа", true);
            ib.Item(goods, "5a0c41a0-0005-4c1e-8000-000000000002", "Код", "00002", "Наименование", "Бумага А4", "Родитель", new Ref(office),
                "НаименованиеПолное", "Бумага офисная А4, 500 листов", "Артикул", "A4-500", "ЕдиницаИзмерения", new Ref(pcs), "СтавкаНДС", new EnumValue(vat, "НДС20"));
            ib.Item(goods, "5a0c41a0-0005-4c1e-8000-000000000003", "Код", "00003", "Наименование", "Ручка шариковая", "Родитель", new Ref(office),
                "НаименованиеПолное", "Ручка шариковая синяя", "Артикул", "PEN-1", "ЕдиницаИзмерения", new Ref(pcs), "СтавкаНДС", new EnumValue(vat, "НДС20"));
            ib.Item(priceTypes, "5a0c41a0-0006-4c1e-8000-000000000001", "Код", "000000001", "Наименование", "Основная цена продажи", "ВалютаЦены", new Ref(rub), "ЦенаВключаетНДС", true);

            ib.Item(sales, "5a0c41a0-0010-4c1e-8000-000000000001", "Номер", "0001", "Дата", new DateTime(2026, 12, 1, 10, 0, 0),
                "Организация", new Ref(romashka), "Контрагент", new Ref(lyutik), "СуммаДокумента", 1200m, "Комментарий", "Бумага для офиса", "СтатусЭД", "Не отправлен");
            ib.Item(sales, "5a0c41a0-0010-4c1e-8000-000000000002", "Номер", "0002", "Дата", new DateTime(2026, 12, 5, 15, 30, 0),
                "Организация", new Ref(romashka), "Контрагент", new Ref(vasilkov), "СуммаДокумента", 3540.5m, "Комментарий", "", "СтатусЭД", "Отправлен");
            return ib;
        }
    }

    /// <summary>
    /// An object of the infobase: a catalogue item or a document, with its attributes and table parts.
    /// </summary>
    public class Record
    {
        public Infobase Infobase;
        public MetadataObject Meta;
        public Guid Id;
        public Dictionary<string, object> Fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<Dictionary<string, object>>> Tables = new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);

        public Record(Infobase infobase, MetadataObject meta, Guid id)
        {
            Infobase = infobase;
            Meta = meta;
            Id = id;
            foreach (string table in meta.TableParts.Keys)
                Tables[table] = new List<Dictionary<string, object>>();
        }

        public object Get(string name)
        {
            if (Fields.ContainsKey(name))
                return Fields[name];
            return Meta.DefaultOf(name);
        }

        public string Presentation()
        {
            if (Meta.Kind == "Документ")
                return string.Format("{0} {1} от {2}", Meta.Synonym, Get("Номер"), ((DateTime)Get("Дата")).ToString("dd.MM.yyyy H:mm:ss"));
            return (string)Get("Наименование");
        }
    }

    /// <summary>
    /// A metadata object (catalogue, document, enumeration, table part) with its attributes and their
    /// defaults: a value of the attribute's type, or the metadata object that its references belong to.
    /// </summary>
    public class MetadataObject : Automation
    {
        public string Kind, Name, Synonym;
        public Dictionary<string, object> Attributes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, MetadataObject> TableParts = new Dictionary<string, MetadataObject>(StringComparer.OrdinalIgnoreCase);
        public List<string> EnumValues = new List<string>();

        public MetadataObject(string kind, string name, string synonym, params object[] attributes)
        {
            Kind = kind;
            Name = name;
            Synonym = synonym;
            if (kind == "Справочник")
                SetAttributes("Код", "", "Наименование", "", "Родитель", this, "ЭтоГруппа", false, "ПометкаУдаления", false);
            if (kind == "Документ")
                SetAttributes("Номер", "", "Дата", new DateTime(1, 1, 1), "Проведен", false, "ПометкаУдаления", false);
            SetAttributes(attributes);
        }

        public void SetAttributes(params object[] attributes)
        {
            for (int i = 0; i + 1 < attributes.Length; i += 2)
                Attributes[(string)attributes[i]] = attributes[i + 1];
        }

        public bool HasAttribute(string name)
        {
            return Attributes.ContainsKey(name);
        }

        public object DefaultOf(string name)
        {
            if (!Attributes.ContainsKey(name))
                throw new COMException(string.Format("Поле объекта не обнаружено ({0})", name));
            object type = Attributes[name];
            if (type is MetadataObject)
                return ((MetadataObject)type).Kind == "Перечисление" ? null : new Ref((MetadataObject)type, null);
            return type;
        }

        /// <summary>
        /// A value converted to the attribute's type, as 1C converts a value assigned to an attribute.
        /// </summary>
        public object Convert(string name, object value)
        {
            object type = DefaultOf(name);
            if (value == null || value is DBNull)
                return type;
            if (type is string)
                return value.ToString();
            if (type is decimal)
                return value is string ? decimal.Parse(((string)value).Replace(',', '.'), CultureInfo.InvariantCulture) : System.Convert.ToDecimal(value);
            if (type is bool)
                return value is string ? bool.Parse((string)value) : System.Convert.ToBoolean(value);
            if (type is DateTime && value is string)
            {
                string text = (string)value;
                foreach (string format in new[] { "dd.MM.yyyy", "dd.MM.yyyy H:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd" })
                {
                    DateTime date;
                    if (DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                        return date;
                }
                return new DateTime(1, 1, 1);
            }
            return value;
        }

        public string FullName { get { return Kind + "." + Name; } }

        public override string ToString()
        {
            return FullName;
        }

        protected override object GetProperty(string name)
        {
            if (Is(name, "Имя", "Name")) return Name;
            if (Is(name, "Синоним", "Synonym")) return Synonym;
            if (Is(name, "Реквизиты", "Attributes"))
                return new MetadataCollection(Attributes.Keys.Select(a => new MetadataObject("Реквизит", a, a)));
            if (Is(name, "ТабличныеЧасти", "TabularSections")) return new MetadataCollection(TableParts.Values);
            return base.GetProperty(name);
        }

        protected override object CallMethod(string name, object[] args)
        {
            if (Is(name, "ПолноеИмя", "FullName")) return FullName;
            return base.CallMethod(name, args);
        }
    }

    /// <summary>
    /// Metadata objects of one kind: Найти gives one by name, or nothing (null).
    /// </summary>
    public class MetadataCollection : Automation
    {
        List<MetadataObject> items;

        public MetadataCollection(IEnumerable<MetadataObject> items)
        {
            this.items = items.ToList();
        }

        MetadataObject Find(string name)
        {
            return items.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        protected override object GetProperty(string name)
        {
            return Find(name) ?? base.GetProperty(name);
        }

        protected override object CallMethod(string name, object[] args)
        {
            if (Is(name, "Найти", "Find")) return Find((string)Arg(args, 0));
            if (Is(name, "Количество", "Count")) return items.Count;
            return base.CallMethod(name, args);
        }
    }

    /// <summary>
    /// The configuration's metadata (Метаданные of a connection).
    /// </summary>
    public class ConfigurationMetadata : Automation
    {
        Infobase infobase;

        public ConfigurationMetadata(Infobase infobase)
        {
            this.infobase = infobase;
        }

        protected override object GetProperty(string name)
        {
            if (Is(name, "Имя", "Name")) return "УправлениеТорговлейСтенд";
            if (Is(name, "Синоним", "Synonym")) return "Управление торговлей (стенд)";
            if (Is(name, "Версия", "Version")) return "11.4.13.1";
            if (Is(name, "Справочники", "Catalogs")) return new MetadataCollection(infobase.OfKind("Справочник"));
            if (Is(name, "Документы", "Documents")) return new MetadataCollection(infobase.OfKind("Документ"));
            if (Is(name, "Перечисления", "Enums")) return new MetadataCollection(infobase.OfKind("Перечисление"));
            if (Is(name, "РегистрыСведений", "InformationRegisters")) return new MetadataCollection(infobase.OfKind("РегистрСведений"));
            if (Is(name, "ПланыВидовХарактеристик", "ChartsOfCharacteristicTypes")) return new MetadataCollection(infobase.OfKind("ПланВидовХарактеристик"));
            return base.GetProperty(name);
        }
    }

    /// <summary>
    /// A reference to a catalogue item or document; an empty reference has no record.
    /// </summary>
    public class Ref : Automation
    {
        public MetadataObject Meta;
        public Record Record;

        public Ref(MetadataObject meta, Record record)
        {
            Meta = meta;
            Record = record;
        }

        public Ref(Record record) : this(record.Meta, record)
        {
        }

        public Guid Id { get { return Record == null ? Guid.Empty : Record.Id; } }

        public override bool Equals(object obj)
        {
            Ref other = obj as Ref;
            return other != null && other.Meta == Meta && other.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public override string ToString()
        {
            return Record == null ? "" : Record.Presentation();
        }

        public object Get(string name)
        {
            if (Is(name, "Ссылка", "Ref")) return this;
            if (Record == null) return Meta.DefaultOf(name);
            if (Record.Tables.ContainsKey(name)) return new TablePart(Meta.TableParts[name], Record.Tables[name]);
            return Record.Get(name);
        }

        protected override object GetProperty(string name)
        {
            return Get(name);
        }

        protected override object CallMethod(string name, object[] args)
        {
            if (Is(name, "УникальныйИдентификатор", "UUID")) return Id;
            if (Is(name, "Метаданные", "Metadata")) return Meta;
            if (Is(name, "Пустая", "IsEmpty")) return Record == null;
            if (Is(name, "ПолучитьОбъект", "GetObject")) return Record == null ? null : new DataObject(Record);
            return base.CallMethod(name, args);
        }
    }

    /// <summary>
    /// An enumeration value; its presentation is its name.
    /// </summary>
    public class EnumValue : Automation
    {
        public MetadataObject Meta;
        public string Name;

        public EnumValue(MetadataObject meta, string name)
        {
            Meta = meta;
            Name = name;
        }

        public override bool Equals(object obj)
        {
            EnumValue other = obj as EnumValue;
            return other != null && other.Meta == Meta && other.Name == Name;
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }

        protected override object CallMethod(string name, object[] args)
        {
            if (Is(name, "Метаданные", "Metadata")) return Meta;
            return base.CallMethod(name, args);
        }
    }

    /// <summary>
    /// A catalogue item or document to fill and write (СоздатьДокумент, СоздатьЭлемент, ПолучитьОбъект).
    /// Writing a document without a number gives it the next one, and without an amount the sum of its
    /// goods.
    /// </summary>
    public class DataObject : Automation
    {
        Record record;

        public DataObject(Record record)
        {
            this.record = record;
        }

        protected override object GetProperty(string name)
        {
            return new Ref(record).Get(name);
        }

        protected override void SetProperty(string name, object value)
        {
            record.Fields[name] = record.Meta.Convert(name, value);
        }

        protected override object CallMethod(string name, object[] args)
        {
            if (Is(name, "Записать", "Write"))
            {
                if (record.Meta.Kind == "Документ")
                {
                    if ((string)record.Get("Номер") == "")
                        record.Fields["Номер"] = (record.Infobase.RecordsOf(record.Meta).Count + 1).ToString("0000");
                    if ((DateTime)record.Get("Дата") == new DateTime(1, 1, 1))
                        record.Fields["Дата"] = DateTime.Now;
                    if ((decimal)record.Get("СуммаДокумента") == 0m && record.Tables.ContainsKey("Товары"))
                        record.Fields["СуммаДокумента"] = record.Tables["Товары"].Sum(row => row.ContainsKey("Сумма") ? (decimal)row["Сумма"] : 0m);
                }
                record.Infobase.Write(record);
                return null;
            }
            if (Is(name, "Метаданные", "Metadata")) return record.Meta;
            return base.CallMethod(name, args);
        }
    }

    /// <summary>
    /// A table part of an object: its rows, to read or to add to.
    /// </summary>
    public class TablePart : Automation
    {
        MetadataObject meta;
        List<Dictionary<string, object>> rows;

        public TablePart(MetadataObject meta, List<Dictionary<string, object>> rows)
        {
            this.meta = meta;
            this.rows = rows;
        }

        protected override object CallMethod(string name, object[] args)
        {
            if (Is(name, "Добавить", "Add"))
            {
                Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                rows.Add(row);
                return new TablePartRow(meta, row);
            }
            if (Is(name, "Количество", "Count")) return rows.Count;
            if (Is(name, "Получить", "Get")) return new TablePartRow(meta, rows[System.Convert.ToInt32(Arg(args, 0))]);
            return base.CallMethod(name, args);
        }
    }

    public class TablePartRow : Automation
    {
        MetadataObject meta;
        Dictionary<string, object> row;

        public TablePartRow(MetadataObject meta, Dictionary<string, object> row)
        {
            this.meta = meta;
            this.row = row;
        }

        protected override object GetProperty(string name)
        {
            return row.ContainsKey(name) ? row[name] : meta.DefaultOf(name);
        }

        protected override void SetProperty(string name, object value)
        {
            row[name] = meta.Convert(name, value);
        }
    }
}
