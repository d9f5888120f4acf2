// Stand-in for 1C:Enterprise's automation servers, written for this project: the classes found by
// the ProgIds V82/V83.COMConnector and V82/V83.Application, the connection (1C's global context) and
// its managers and helper objects (Структура, СписокЗначений, XDTO serializer).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace V8
{
    /// <summary>
    /// The external connection's factory: Connect gives a connection to the infobase that the
    /// connection string names, for a user and password of that infobase.
    /// </summary>
    public class Connector : Automation
    {
        protected override object CallMethod(string name, object[] args)
        {
            if (Is(name, "Connect", "Соединить"))
            {
                Dictionary<string, string> parameters = Infobase.ParseConnectionString((string)Arg(args, 0));
                Infobase infobase = Infobase.Open(parameters);
                infobase.CheckUser(parameters);
                return new Connection(infobase);
            }
            return base.CallMethod(name, args);
        }
    }

    [ComVisible(true), ProgId("V82.COMConnector")]
    public class V82COMConnector : Connector { }

    [ComVisible(true), ProgId("V83.COMConnector")]
    public class V83COMConnector : Connector { }

    /// <summary>
    /// 1C's global context over one infobase.
    /// </summary>
    public class Connection : Automation
    {
        protected Infobase infobase;

        public Connection(Infobase infobase)
        {
            this.infobase = infobase;
        }

        Infobase Base
        {
            get
            {
                if (infobase == null)
                    throw new COMException("Информационная база не подключена");
                return infobase;
            }
        }

        protected override object GetProperty(string name)
        {
            if (Is(name, "Метаданные", "Metadata")) return new ConfigurationMetadata(Base);
            if (Is(name, "Справочники", "Catalogs")) return new Managers(Base, "Справочник");
            if (Is(name, "Документы", "Documents")) return new Managers(Base, "Документ");
            if (Is(name, "Перечисления", "Enums")) return new Managers(Base, "Перечисление");
            if (Is(name, "РегистрыСведений", "InformationRegisters")) return new Managers(Base, "РегистрСведений");
            if (Is(name, "ПланыВидовХарактеристик", "ChartsOfCharacteristicTypes")) return new Managers(Base, "ПланВидовХарактеристик");
            return base.GetProperty(name);
        }

        protected override object CallMethod(string name, object[] args)
        {
            if (Is(name, "NewObject", "НовыйОбъект")) return NewObject((string)Arg(args, 0), args.Skip(1).ToArray());
            if (Is(name, "String", "Строка")) return Presentation(Arg(args, 0));
            if (Is(name, "XMLString", "XMLСтрока")) return XDTOSerializer.XmlString(Arg(args, 0));
            // Shutting down ends the session: a later call that needs the infobase fails.
            if (Is(name, "ЗавершитьРаботуСистемы", "Exit")) { infobase = null; return null; }
            return base.CallMethod(name, args);
        }

        public static string Presentation(object value)
        {
            if (value == null || value is DBNull) return "";
            if (value is bool) return (bool)value ? "Да" : "Нет";
            if (value is DateTime) return ((DateTime)value).ToString("dd.MM.yyyy H:mm:ss");
            if (value is Guid) return ((Guid)value).ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        object NewObject(string type, object[] args)
        {
            if (Is(type, "Запрос", "Query")) return new Query(Base);
            if (Is(type, "УникальныйИдентификатор", "UUID")) return args.Length > 0 ? new Guid((string)args[0]) : Guid.NewGuid();
            if (Is(type, "ФабрикаXDTO", "XDTOFactory")) return new XDTOFactory();
            if (Is(type, "СериализаторXDTO", "XDTOSerializer")) return new XDTOSerializer();
            if (Is(type, "Структура", "Structure")) return new Structure();
            if (Is(type, "СписокЗначений", "ValueList")) return new ValueList();
            if (Is(type, "МенеджерВременныхТаблиц", "TempTablesManager")) return new TempTablesManager();
            throw new COMException(string.Format("Тип не определен ({0})", type));
        }
    }

    /// <summary>
    /// The desktop application: Connect opens the infobase on the same object (true), or gives false
    /// for a user it cannot identify.
    /// </summary>
    public class Application : Connection
    {
        public Application() : base(null)
        {
        }

        protected override object CallMethod(string name, object[] args)
        {
            if (Is(name, "Connect", "Соединить"))
            {
                Dictionary<string, string> parameters = Infobase.ParseConnectionString((string)Arg(args, 0));
                Infobase opened = Infobase.Open(parameters);
                // As 1C's application, a user it cannot identify gives false, not an error.
                try { opened.CheckUser(parameters); } catch (COMException) { return false; }
                infobase = opened;
                return true;
            }
            return base.CallMethod(name, args);
        }
    }

    [ComVisible(true), ProgId("V82.Application")]
    public class V82Application : Application { }

    [ComVisible(true), ProgId("V83.Application")]
    public class V83Application : Application { }

    /// <summary>
    /// Справочники, Документы, Перечисления…: the manager of each object of one kind, by name.
    /// </summary>
    public class Managers : Automation
    {
        Infobase infobase;
        string kind;

        public Managers(Infobase infobase, string kind)
        {
            this.infobase = infobase;
            this.kind = kind;
        }

        protected override object GetProperty(string name)
        {
            MetadataObject meta = infobase.Find(kind, name);
            if (meta == null)
                return base.GetProperty(name);
            if (kind == "Перечисление")
                return new EnumManager(meta);
            return new ObjectManager(infobase, meta);
        }
    }

    public class EnumManager : Automation
    {
        MetadataObject meta;

        public EnumManager(MetadataObject meta)
        {
            this.meta = meta;
        }

        protected override object GetProperty(string name)
        {
            string value = meta.EnumValues.FirstOrDefault(v => string.Equals(v, name, StringComparison.OrdinalIgnoreCase));
            return value != null ? new EnumValue(meta, value) : base.GetProperty(name);
        }

        protected override object CallMethod(string name, object[] args)
        {
            if (Is(name, "ПустаяСсылка", "EmptyRef")) return null;
            return base.CallMethod(name, args);
        }
    }

    /// <summary>
    /// The manager of a catalogue or of a kind of document.
    /// </summary>
    public class ObjectManager : Automation
    {
        Infobase infobase;
        MetadataObject meta;

        public ObjectManager(Infobase infobase, MetadataObject meta)
        {
            this.infobase = infobase;
            this.meta = meta;
        }

        Ref RefOf(Record record)
        {
            return new Ref(meta, record);
        }

        protected override object CallMethod(string name, object[] args)
        {
            if (Is(name, "ПолучитьСсылку", "GetRef"))
                return RefOf(infobase.FindRecord(meta, (Guid)Arg(args, 0)));
            if (Is(name, "ПустаяСсылка", "EmptyRef"))
                return RefOf(null);
            if (Is(name, "НайтиПоНаименованию", "FindByDescription"))
                return RefOf(infobase.RecordsOf(meta).FirstOrDefault(r => (string)r.Get("Наименование") == (string)Arg(args, 0)));
            if (Is(name, "НайтиПоКоду", "FindByCode"))
                return RefOf(infobase.RecordsOf(meta).FirstOrDefault(r => ((string)r.Get("Код")).Trim() == ((string)Arg(args, 0)).Trim()));
            if (Is(name, "НайтиПоНомеру", "FindByNumber"))
                return RefOf(infobase.RecordsOf(meta).FirstOrDefault(r => (string)r.Get("Номер") == (string)Arg(args, 0)));
            if (Is(name, "СоздатьДокумент", "CreateDocument", "СоздатьЭлемент", "CreateItem"))
                return new DataObject(new Record(infobase, meta, Guid.NewGuid()));
            if (Is(name, "Выбрать", "Select"))
            {
                // Выбрать(Родитель, Владелец, Отбор, Порядок): the items under the parent (when one is
                // given) whose attributes equal the filter's values.
                Ref parent = Arg(args, 0) as Ref;
                Structure filter = Arg(args, 2) as Structure;
                List<Record> records = infobase.RecordsOf(meta).Where(r =>
                    (parent == null || parent.Equals(r.Get("Родитель"))) &&
                    (filter == null || filter.Values.All(f => Equals(r.Get(f.Key), f.Value)))).ToList();
                return new RefSelection(records.Select(RefOf).ToList());
            }
            return base.CallMethod(name, args);
        }
    }

    /// <summary>
    /// A selection of catalogue items or documents: Следующий moves on; fields are the current item's.
    /// </summary>
    public class RefSelection : Automation
    {
        List<Ref> refs;
        int position = -1;

        public RefSelection(List<Ref> refs)
        {
            this.refs = refs;
        }

        protected override object GetProperty(string name)
        {
            return refs[position].Get(name);
        }

        protected override object CallMethod(string name, object[] args)
        {
            if (Is(name, "Следующий", "Next")) return ++position < refs.Count;
            if (Is(name, "Количество", "Count")) return refs.Count;
            return base.CallMethod(name, args);
        }
    }

    public class Structure : Automation
    {
        public Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        protected override object GetProperty(string name)
        {
            return Values.ContainsKey(name) ? Values[name] : base.GetProperty(name);
        }

        protected override void SetProperty(string name, object value)
        {
            if (!Values.ContainsKey(name))
                base.SetProperty(name, value);
            Values[name] = value;
        }

        protected override object CallMethod(string name, object[] args)
        {
            if (Is(name, "Вставить", "Insert")) { Values[(string)Arg(args, 0)] = Arg(args, 1); return null; }
            if (Is(name, "Свойство", "Property")) return Values.ContainsKey((string)Arg(args, 0));
            if (Is(name, "Количество", "Count")) return Values.Count;
            return base.CallMethod(name, args);
        }
    }

    public class ValueList : Automation
    {
        public List<object> Values = new List<object>();

        protected override object CallMethod(string name, object[] args)
        {
            if (Is(name, "Добавить", "Add")) { Values.Add(Arg(args, 0)); return null; }
            if (Is(name, "Количество", "Count")) return Values.Count;
            return base.CallMethod(name, args);
        }
    }

    public class TempTablesManager : Automation { }

    public class XDTOFactory : Automation { }

    /// <summary>
    /// XMLString: the XML text form of a value (a reference gives its unique identifier).
    /// </summary>
    public class XDTOSerializer : Automation
    {
        public static string XmlString(object value)
        {
            if (value is Ref) return ((Ref)value).Id.ToString();
            if (value is Guid) return ((Guid)value).ToString();
            if (value is bool) return (bool)value ? "true" : "false";
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss");
            if (value is EnumValue) return ((EnumValue)value).Name;
            return Connection.Presentation(value);
        }

        protected override object CallMethod(string name, object[] args)
        {
            if (Is(name, "XMLString", "XMLСтрока")) return XmlString(Arg(args, 0));
            return base.CallMethod(name, args);
        }
    }
}
