/*
 * Maps the Russian type names used in record JSON to FieldType values and back, and builds typed
 * field objects from JSON. FromJson first resolves the name through ParseFieldType and then hands
 * the JSON to the matching subclass's own FromJson, so each field kind parses its own value. Every
 * field carries a private Sync object that subclasses lock while they read their value.
 * FieldLogical is one such subclass: it holds a bool and writes it as a JSON boolean.
 */
using Json;
using System.Collections.Generic;

namespace Lib.Records
{
    public class Field
    {
        #region Статические столковые функции
        /// <summary>
        /// Two lookups filled together in the static constructor, name to type and type to name, so
        /// each registered pair can be found in both directions.
        /// </summary>
        private static Dictionary<string, FieldType> _Dictionary_StringFieldType = new Dictionary<string,FieldType>(); // =Текст
        private static Dictionary<FieldType, string> _Dictionary_FieldTypeString = new Dictionary<FieldType, string>(); // Text=
        /// <summary>
        /// Every name and every FieldType may be registered only once; a duplicate makes
        /// Dictionary.Add throw, and the whole class then fails to initialise.
        /// </summary>
        static Field()
        {
            _RegistrateType("Запись", FieldType.Запись);
            _RegistrateType("Выборка", FieldType.Выборка);
            _RegistrateType("Строка", FieldType.Строка);
            _RegistrateType("Текст", FieldType.Текст);
            _RegistrateType("Число целое", FieldType.ЧислоЦелое);
            _RegistrateType("Логическое", FieldType.Логическое);
            _RegistrateType("Дата и время", FieldType.ДатаИВремя);
            _RegistrateType("UUID", FieldType.UUID);
            _RegistrateType("Двоичное", FieldType.Двоичное);
        }
        private static void _RegistrateType(string name, FieldType fieldType)
        {
            _Dictionary_StringFieldType.Add(name, fieldType);
            _Dictionary_FieldTypeString.Add(fieldType, name);
        }
        #endregion
        /// <summary>
        /// Lock object for subclasses, created per instance in the constructor.
        /// </summary>
        protected object Sync { get; private set; }

        /// <summary>
        /// Тип поля
        /// </summary>
        public FieldType FieldType { get; private set; }

        /// <summary>
        /// имя типа поля
        /// </summary>
        public string FieldTypeName { get; private set; }

        /// <summary>
        /// An unregistered name is kept as given while the type becomes UnknownJson, e.g. "Деньги"
        /// gives FieldTypeName "Деньги" and FieldType UnknownJson.
        /// </summary>
        protected Field(string fieldTypeName)
        {
            Sync = new object();
            FieldTypeName = fieldTypeName;
            FieldType = ParseFieldType(fieldTypeName);
        }
        
        /// <summary>
        /// The base class has no value of its own, so it writes JSON null; subclasses override
        /// this.
        /// </summary>
        public virtual IJsonType ToJson()
        {
            return JsonNull.Null;
        }


        /// <summary>
        /// Построить новый примитив на основе json
        /// </summary>
        /// <param name="fieldTypeName">тип примитива</param>
        /// <param name="json">json примитива</param>
        /// <returns></returns>
        public static Field FromJson(string fieldTypeName, IJsonType json)
        {
            var fieldType = ParseFieldType(fieldTypeName);
            switch (fieldType)
            {
                // Names that are not registered arrive here, and the original name is passed on so
                // it is kept.
                case FieldType.UnknownJson:
                    return FieldUnknownJson.FromJson(json, fieldTypeName);
                case FieldType.Строка:
                    return FieldString.FromJson(json);
                case FieldType.Текст:
                    return FieldText.FromJson(json);
                case FieldType.ЧислоЦелое:
                    return FieldInteger.FromJson(json);
                case FieldType.Логическое:
                    return FieldLogical.FromJson(json);
                case FieldType.ДатаИВремя:
                    return FieldDateTime.FromJson(json);
                case FieldType.UUID:
                    return FieldUUID.FromJson(json);
                case FieldType.Запись:
                    return Record.FromJson(json);
                case FieldType.Выборка:
                    return RecordSet.FromJson(json);
                case FieldType.Двоичное:
                    return FieldBinary.FromJson(json);
                default: throw new RecordException(string.Format("Не удалось разобрать Json, fieldTypeName = \"{0}\"", fieldTypeName), null);
            }
        }

        /// <summary>
        /// A null name makes ContainsKey throw ArgumentNullException; any other unknown name gives
        /// UnknownJson.
        /// </summary>
        public static FieldType ParseFieldType(string recordType)
        {
            if(_Dictionary_StringFieldType.ContainsKey(recordType))
                return _Dictionary_StringFieldType[recordType];
            return FieldType.UnknownJson;
        }
    }

    public class FieldLogical:Field
    {
        /// <summary>
        /// Значение поля
        /// </summary>
        public bool Value { get; set; }


        public FieldLogical(bool val):base("Логическое") { Value = val; }
                
        public static FieldLogical FromJson(IJsonType json)
        {
            // Any JSON that is not a JsonBoolean, null included, becomes false.
            var val = json is JsonBoolean ? ((JsonBoolean)json).Value : false;
            var field = new FieldLogical(val);
            return field;
        }

        public override IJsonType ToJson()
        {
            bool lockWasTaken = false;
            try
            {
                // The ref overload sets lockWasTaken only once the lock is held, so the finally
                // block releases it only if it was acquired.
                System.Threading.Monitor.Enter(Sync, ref lockWasTaken);
                return Value ? (IJsonType)JsonBoolean.True : (IJsonType)JsonBoolean.False;
            }
            finally
            {
                if (lockWasTaken) System.Threading.Monitor.Exit(Sync);
            }
        }
    }
    }
