using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace NormeVio.Common
{
    /// <summary>
    /// Хранение объектов в SQL БД через отражение.
    /// Класс - таблица с именем класса + "s" (SyncInfo - SyncInfos). Колонки - открытые поля с
    /// атрибутом DataBase, в порядке объявления, сначала поля базовых классов; поле, которое
    /// скрывает поле базового класса с тем же именем (ID в LastSyncObject), занимает его колонку.
    /// Ключ - поле с атрибутом роли PrimaryKey: при вставке его назначает БД, по нему
    /// обновляются и удаляются объекты.
    /// Условия (where), сортировку и ограничение вызывающий передаёт готовым текстом SQL; значения
    /// полей уходят в БД параметрами команды.
    /// </summary>
    public abstract class SqlDataBaseHelper
    {
        #region Методы, зависящие от БД

        public abstract int CreateDataBase(string connectionString);

        public abstract int DropDataBase(string connectionString);

        /// <summary>
        /// Шаблон запроса (string.Format) или формат даты.
        /// </summary>
        public abstract string GetQueryPatternByType(SQLPatternType patternType);

        public abstract void ExecuteQuery(string query, string connectionString);

        public abstract List<DataFromDB> ExecuteQueryWithOutputData(string query, string connectionString);

        /// <summary>
        /// Ограничение выборки строками с from до to (to не входит).
        /// </summary>
        public abstract string GetLimitString(long from, long to);

        /// <summary>
        /// Тип колонки для типа поля.
        /// </summary>
        public abstract string GetTypeStringInDbFromCurrentType(Type type);

        public abstract int BulkInsert<T>(List<T> objectsForInsert, string connectionString) where T : new();

        #endregion

        #region Запросы

        /// <summary>
        /// Объекты из строк таблицы T, подходящих под условие.
        /// </summary>
        /// <param name="where">Условие SQL; пустое - все строки</param>
        /// <param name="order">Сортировка SQL ("id desc"); пустая - без сортировки</param>
        /// <param name="limit">Ограничение из GetLimitString; пустое - без ограничения</param>
        public List<T> Select<T>(string where, string order, string limit, string connectionString) where T : new()
        {
            List<FieldInfo> fields = GetFieldsInDB(typeof(T));
            string columns = string.Join(",", fields.Select(f => "[" + f.Name + "]").ToArray());

            string query = string.IsNullOrEmpty(order)
                ? string.Format(GetQueryPatternByType(SQLPatternType.SelectWithLimit),
                                columns, GetTableName(typeof(T)), GetWhere(where), string.Empty, limit ?? string.Empty)
                : string.Format(GetQueryPatternByType(SQLPatternType.SelectFirstRecords),
                                columns, GetTableName(typeof(T)), GetWhere(where), order, limit ?? string.Empty);

            var result = new List<T>();
            foreach (DataFromDB row in ExecuteQueryWithOutputData(query, connectionString))
            {
                object item = new T();
                for (int i = 0; i < fields.Count; i++)
                {
                    fields[i].SetValue(item, FromDbValue(row[i], fields[i].FieldType));
                }
                result.Add((T)item);
            }
            return result;
        }

        /// <summary>
        /// Вставляет объект; номер новой строки записывается в его ключ.
        /// </summary>
        public void Insert<T>(T objectForInsert, string connectionString)
        {
            Insert(new List<T> { objectForInsert }, connectionString);
        }

        /// <summary>
        /// Вставляет объекты в одной транзакции; номера новых строк записываются в их ключи.
        /// </summary>
        public void Insert<T>(List<T> objectsForInsert, string connectionString)
        {
            if (objectsForInsert == null || objectsForInsert.Count == 0)
                return;

            List<FieldInfo> fields = GetFieldsInDB(typeof(T));
            FieldInfo key = fields.Find(IsPrimaryKey);
            string values = string.Join(",", fields.Select((f, i) => "@p" + i).ToArray());
            string query = string.Format(
                GetQueryPatternByType(key != null ? SQLPatternType.InsertWithLastInsertRowID : SQLPatternType.Insert),
                GetTableName(typeof(T)), values);

            using (DbConnection connection = OpenConnection(connectionString))
            using (DbTransaction transaction = connection.BeginTransaction())
            {
                foreach (T item in objectsForInsert)
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = query;
                        for (int i = 0; i < fields.Count; i++)
                        {
                            // Ключ - null: номер строки назначает БД
                            AddParameter(command, "@p" + i, fields[i] == key ? null : ToDbValue(fields[i].GetValue(item)));
                        }

                        if (key != null)
                            key.SetValue(item, FromDbValue(command.ExecuteScalar(), key.FieldType));
                        else
                            command.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Записывает все колонки объекта в строку с его ключом.
        /// </summary>
        public void Update<T>(T objectForUpdate, string connectionString)
        {
            List<FieldInfo> fields = GetFieldsInDB(typeof(T));
            FieldInfo key = GetPrimaryKey(typeof(T), fields);

            var set = new StringBuilder("set ");
            int index = 0;
            foreach (FieldInfo field in fields)
            {
                if (field == key)
                    continue;
                if (index > 0)
                    set.Append(",");
                set.AppendFormat("[{0}]=@p{1}", field.Name, index++);
            }
            string query = string.Format(GetQueryPatternByType(SQLPatternType.Update),
                                         GetTableName(typeof(T)), set, "[" + key.Name + "]=@key");

            using (DbConnection connection = OpenConnection(connectionString))
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = query;
                index = 0;
                foreach (FieldInfo field in fields)
                {
                    if (field != key)
                        AddParameter(command, "@p" + index++, ToDbValue(field.GetValue(objectForUpdate)));
                }
                AddParameter(command, "@key", ToDbValue(key.GetValue(objectForUpdate)));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Удаляет строки таблицы T, подходящие под условие SQL.
        /// </summary>
        public void Delete<T>(string where, string connectionString)
        {
            ExecuteQuery(string.Format(GetQueryPatternByType(SQLPatternType.Delete), GetTableName(typeof(T)), GetWhere(where)),
                         connectionString);
        }

        /// <summary>
        /// Удаляет строки с ключами объектов.
        /// </summary>
        public void Delete<T>(List<T> objectsForDelete, string connectionString)
        {
            if (objectsForDelete == null || objectsForDelete.Count == 0)
                return;

            FieldInfo key = GetPrimaryKey(typeof(T), GetFieldsInDB(typeof(T)));
            string keys = string.Join(",", objectsForDelete.Select((o, i) => "@p" + i).ToArray());
            string query = string.Format(GetQueryPatternByType(SQLPatternType.Delete),
                                         GetTableName(typeof(T)), "[" + key.Name + "] in (" + keys + ")");

            using (DbConnection connection = OpenConnection(connectionString))
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = query;
                for (int i = 0; i < objectsForDelete.Count; i++)
                {
                    AddParameter(command, "@p" + i, ToDbValue(key.GetValue(objectsForDelete[i])));
                }
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Число строк таблицы T, подходящих под условие SQL.
        /// </summary>
        public long GetCountOfElements<T>(string where, string connectionString)
        {
            List<DataFromDB> rows = ExecuteQueryWithOutputData(
                string.Format(GetQueryPatternByType(SQLPatternType.FilteredCount), GetTableName(typeof(T)), GetWhere(where)),
                connectionString);
            return rows.Count > 0 ? Convert.ToInt64(rows[0][0], CultureInfo.InvariantCulture) : 0;
        }

        #endregion

        #region Отображение объектов на таблицы

        /// <summary>
        /// Строка для вставки внутрь кавычек '...' в тексте SQL: кавычки удваиваются.
        /// </summary>
        public string PrepareStringForDB(string value)
        {
            return value == null ? string.Empty : value.Replace("'", "''");
        }

        /// <summary>
        /// Запрос, создающий таблицу для класса объекта, если её ещё нет.
        /// </summary>
        public string GetCommandTextForCreateTable(object obj)
        {
            var definitions = new List<string>();
            foreach (FieldInfo field in GetFieldsInDB(obj))
            {
                var definition = new StringBuilder();
                definition.AppendFormat("[{0}] {1}", field.Name, GetTypeStringInDbFromCurrentType(field.FieldType));
                foreach (string value in GetAttributes(field).Select(a => a.Value).Where(v => !string.IsNullOrEmpty(v)).Distinct())
                {
                    definition.Append(" ").Append(value);
                }
                definitions.Add(definition.ToString());
            }
            return string.Format(GetQueryPatternByType(SQLPatternType.CreateTable),
                                 GetTableNameFromObject(obj), string.Join(", ", definitions.ToArray()));
        }

        public string GetTableNameFromObject(object obj)
        {
            return GetTableName(obj.GetType());
        }

        /// <summary>
        /// Поля класса объекта, хранящиеся в колонках, в порядке колонок.
        /// </summary>
        public List<FieldInfo> GetFieldsInDB(object obj)
        {
            return GetFieldsInDB(obj.GetType());
        }

        /// <summary>
        /// Значения полей объекта текстом SQL (строки в кавычках, null, числа), в порядке полей.
        /// </summary>
        public Dictionary<string, string> GetFieldToValueDictionary(List<FieldInfo> fields, object obj)
        {
            var result = new Dictionary<string, string>();
            foreach (FieldInfo field in fields)
            {
                result[field.Name] = ToSqlText(ToDbValue(field.GetValue(obj)));
            }
            return result;
        }

        private static string GetTableName(Type type)
        {
            return type.Name + "s";
        }

        private static string GetWhere(string where)
        {
            return string.IsNullOrEmpty(where) ? "1=1" : where;
        }

        private static IEnumerable<DataBaseAttribute> GetAttributes(FieldInfo field)
        {
            return field.GetCustomAttributes(typeof(DataBaseAttribute), false).Cast<DataBaseAttribute>();
        }

        private static bool IsPrimaryKey(FieldInfo field)
        {
            return GetAttributes(field).Any(a => a.Type == DataBaseAttributeType.PrimaryKey);
        }

        private static FieldInfo GetPrimaryKey(Type type, List<FieldInfo> fields)
        {
            FieldInfo key = fields.Find(IsPrimaryKey);
            if (key == null)
                throw new InvalidOperationException(string.Format("Class {0} has no primary key field", type.Name));
            return key;
        }

        private static List<FieldInfo> GetFieldsInDB(Type type)
        {
            // Цепочка классов от самого базового к самому классу
            var hierarchy = new List<Type>();
            for (Type current = type; current != null && current != typeof(object); current = current.BaseType)
            {
                hierarchy.Insert(0, current);
            }

            var result = new List<FieldInfo>();
            foreach (Type current in hierarchy)
            {
                IEnumerable<FieldInfo> declared = current
                    .GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .Where(f => GetAttributes(f).Any())
                    .OrderBy(f => f.MetadataToken);
                foreach (FieldInfo field in declared)
                {
                    int hidden = result.FindIndex(f => f.Name == field.Name);
                    if (hidden >= 0)
                        result[hidden] = field;
                    else
                        result.Add(field);
                }
            }
            return result;
        }

        /// <summary>
        /// Значение поля в виде, в котором оно хранится: null, long, double, string или byte[].
        /// </summary>
        private object ToDbValue(object value)
        {
            if (value == null)
                return null;
            if (value is string)
                return value;
            if (value is bool)
                return (bool)value ? 1L : 0L;
            if (value is DateTime)
                return ((DateTime)value).ToString(GetQueryPatternByType(SQLPatternType.DateFormat), CultureInfo.InvariantCulture);
            if (value is Enum)
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            if (value is double || value is float || value is decimal)
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            if (value is List<byte>)
                return ((List<byte>)value).ToArray();
            if (value is IConvertible && !(value is char))
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string ToSqlText(object dbValue)
        {
            if (dbValue == null)
                return "null";
            if (dbValue is long)
                return ((long)dbValue).ToString(CultureInfo.InvariantCulture);
            if (dbValue is double)
                return ((double)dbValue).ToString("R", CultureInfo.InvariantCulture);
            if (dbValue is byte[])
                return "X'" + BitConverter.ToString((byte[])dbValue).Replace("-", string.Empty) + "'";
            return "'" + ((string)dbValue).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Значение колонки в типе поля.
        /// </summary>
        private object FromDbValue(object value, Type type)
        {
            Type nullable = Nullable.GetUnderlyingType(type);
            if (value == null || value is DBNull)
                return type.IsValueType && nullable == null ? Activator.CreateInstance(type) : null;
            if (nullable != null)
                type = nullable;

            if (type == typeof(string))
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (type == typeof(bool))
            {
                string text = value as string;
                if (text != null)
                    return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
                return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
            }
            if (type == typeof(DateTime))
            {
                if (value is DateTime)
                    return value;
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                DateTime date;
                if (DateTime.TryParseExact(text, GetQueryPatternByType(SQLPatternType.DateFormat),
                                           CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    return date;
                return DateTime.Parse(text, CultureInfo.InvariantCulture);
            }
            if (type.IsEnum)
                return Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            if (type == typeof(List<byte>))
                return new List<byte>((byte[])value);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static DbConnection OpenConnection(string connectionString)
        {
            var connection = new SQLiteConnection(connectionString);
            connection.Open();
            return connection;
        }

        private static void AddParameter(DbCommand command, string name, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        #endregion
    }
}
