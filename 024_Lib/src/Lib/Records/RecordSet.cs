/*
 * Holds records that share one field layout. The layout is a list of name and type descriptions,
 * and each record is stored as a JsonArray whose i-th element belongs to the i-th description. The
 * first record added sets the layout; later records must contain every described field, and their
 * extra fields are ignored. Records are rebuilt through Field.FromJson each time they are read.
 * ToJson writes an object with "s" (n/t pairs), "d" (rows) and "_type", and FromJson reads "s" and
 * "d" back. Instance methods lock the inherited Sync.
 */
#region Using

using System;
using System.Collections.Generic;
using Json;

using JsonObject = Json.JsonObject;

#endregion

namespace Lib.Records
{
    /// <summary>
    /// Набор однотипных записей
    /// </summary>
    public class RecordSet : Field
    {
        /// <summary>
        /// Описания полей
        /// </summary>
        public class FieldDescription
        {
            /// <summary>
            /// Имя поля
            /// </summary>
            public string FieldName;

            /// <summary>
            /// Строковое имя типа поля
            /// </summary>
            public string FieldTypeName;

            /// <summary>
            /// Конструктор
            /// </summary>
            /// <param name="fieldName">Имя поля</param>
            /// <param name="fieldTypeName">Строковое имя типа поля</param>
            public FieldDescription(string fieldName, string fieldTypeName)
            {
                FieldName = fieldName;
                FieldTypeName = fieldTypeName;
            }

            /// <summary>
            /// Возвращает тип поля
            /// </summary>
            /// <returns></returns>
            public FieldType GetFieldType()
            {
                // The type text is parsed again on every call; nothing is cached.
                return ParseFieldType(FieldTypeName);
            }
        }

        /// <summary>
        /// Описания полей
        /// </summary>
        private List<FieldDescription> _Descriptions = new List<FieldDescription>();
        /// <summary>
        /// Значения полей
        /// </summary>
        private List<JsonArray> _JsonFields = new List<JsonArray>();

        /// <summary>
        /// Конуструктор
        /// </summary>
        public RecordSet()
            : base("Выборка")
        {
        }

        /// <summary>
        /// Количество записей в наборе
        /// </summary>
        public int RecordsCount => _JsonFields.Count;

        /// <summary>
        /// Доступ к записе по индексу
        /// </summary>
        /// <param name="index">Индекс записи в наборе</param>
        /// <returns></returns>
        public Record this[int index]
        {
            // Same as GetRecord, so an index outside 0..RecordsCount-1 throws from the list
            // access.
            get { return GetRecord(index); }
        }

        /// <summary>
        /// Добавить запись в набор
        /// </summary>
        /// <param name="record">Добавляемая запись</param>
        /// <returns></returns>
        public bool AddRecord(Record record)
        {
            lock (Sync)
            {
                try
                {
                    // The row is built locally and stored only at the end. A false return leaves
                    // the set unchanged.
                    var newRow = new JsonArray();
                    // Пустая таблица
                    if (_Descriptions.Count <= 0)
                    {
                        // Создадим описание
                        var newDescriptions = new List<FieldDescription>();
                        foreach (string fieldName in record.Keys)
                        {
                            // Descriptions are collected locally and kept only once every field
                            // has converted, so a failure partway leaves the table empty.
                            newDescriptions.Add(new RecordSet.FieldDescription(fieldName, record[fieldName].FieldTypeName));
                            newRow.Add(record[fieldName].ToJson());
                        }
                        _Descriptions.AddRange(newDescriptions);
                    }// Пустая таблица
                    else
                    {
                        // Запишем данные
                        foreach (RecordSet.FieldDescription fieldDescription in _Descriptions)
                        {
                            Field field = null;
                            // Values are read in description order, whatever the order of the
                            // record's keys.
                            if (record.TryGetValue(fieldDescription.FieldName, out field))
                            {
                                newRow.Add(field.ToJson());
                            }
                            else
                            {
                                // A record that lacks a described field is rejected as a whole,
                                // and the partly built row is discarded.
                                Log.WriteError(String.Format("Ошибка получения поля {0} записи при добавлении в существующий RecordSet.", fieldDescription.FieldName));
                                return false;
                            }
                        }
                    }

                    // Appended only after every value converted, which keeps rows aligned with
                    // _Descriptions.
                    _JsonFields.Add(newRow);
                    return true;
                }
                catch (Exception ex)
                {
                    // An exception from a field's ToJson, or a null field, ends here and gives
                    // false.
                    Log.WriteError(String.Format("Ошибка при добавлении записи в RecordSet: {0} ",ex));
                    return false;
                }
            }
        }

        /// <summary>
        /// Метод возвращает запись по номеру
        /// </summary>
        /// <param name="index">Индекс записи в наборе</param>
        /// <returns></returns>
        public Record GetRecord(int index)
        {
            lock (Sync)
            {
                // Outside the try block, so a bad index reaches the caller instead of being
                // logged.
                var row = _JsonFields[index];
                var record = new Record();
                // Stops at the shorter of the layout and the row. With 3 descriptions and a
                // 2-element row, the record gets fields 0 and 1 only.
                for (int fieldIndex = 0; fieldIndex < _Descriptions.Count && fieldIndex < row.Count; fieldIndex++)
                {
                    try
                    {
                        var description = _Descriptions[fieldIndex];
                        // The result is discarded; if parsing throws, the catch below logs it and
                        // leaves that field out of the record.
                        description.GetFieldType();

                        var fieldValue = Field.FromJson(description.FieldTypeName, row[fieldIndex]);
                        
                        record.Add(description.FieldName, fieldValue);
                    }
                    catch (Exception ex)
                    {
                        // A failed field is skipped, and the loop goes on with the next field.
                        Log.WriteError(string.Format("RecordSet.GetRecord: record index = {0}, field index = {1}, ошибка получения поля записи: {2}", index, fieldIndex, ex));
                    }
                }

                return record;
            }
        }

        public List<Record> GetRecordList()
        {
            lock (Sync)
            {
                var result = new List<Record>();

                for (int i = 0; i < _JsonFields.Count; i++)
                {
                    // GetRecord locks Sync again; Monitor locks are reentrant, so the same thread
                    // does not block here.
                    var rec = GetRecord(i);
                    result.Add(rec);
                }

                return result;
            }
        }

        /// <summary>
        /// Конвертует JSON объект в RecordSet
        /// </summary>
        /// <param name="jsonObject">Исходный JSON объект</param>
        /// <returns></returns>
        public static RecordSet FromJson(IJsonType jsonObject)
        {
            try
            {
                // A JSON null gives an empty set with no layout.
                if (jsonObject.JsonTypeCode == JsonTypeCode.Null)
                    return new RecordSet();

                // A value that is not an object makes obj null, and the next access throws. Like
                // missing "s" or "d" keys or wrong element types, that exception becomes a
                // RecordException below.
                var obj = jsonObject as JsonObject;

                var result = new RecordSet();
                // Создадим описания полей 
                var descripsArray = (JsonArray) obj["s"];
                var dataArray = (JsonArray) obj["d"];
                for (int i = 0; i < descripsArray.Count; i++)
                {
                    var d = (JsonObject)descripsArray[i];
                    var name = ((JsonString)d["n"]).Value;
                    string fieldtype;
                    // A non-string "t" is serialized to compact JSON text and kept as the type
                    // name, so ToJson later writes it as a string.
                    if (d["t"] is JsonString)
                        fieldtype = ((JsonString) d["t"]).Value;
                    else
                        fieldtype = JsonConvert.Serialize(d["t"], false);

                    result._Descriptions.Add(new FieldDescription(name, fieldtype));
                }
                // Создадим записи
                for (int i = 0; i < dataArray.Count; i++)
                {
                    var d = (JsonArray)dataArray[i];
                    // Rows are stored as given, without checking their length against the
                    // descriptions; GetRecord handles the difference.
                    result._JsonFields.Add(d);
                }

                return result;
            }
            catch (RecordException rex)
            {
                // Не нужно перехватывать
                throw rex;
            }
            catch (Exception ex)
            {
                // Any other failure is wrapped so callers see only RecordException.
                throw new RecordException(String.Format("Ошибка конвертации JsonObject в RecordSet.\n\tInnerException: {0}", ex), ex);
            }
        }

        /// <summary>
        /// Конвертует RecordSet в формат JSON
        /// </summary>
        /// <returns></returns>
        public override IJsonType ToJson()
        {
            lock (Sync)
            {
                var result = new JsonObject();
                var fieldTypeOfFields = new JsonArray();
                var data = new JsonArray();

                // Конвертация описаний полей
                foreach (FieldDescription x in _Descriptions)
                {
                    var field = new JsonObject();
                    field.Add("n", x.FieldName);
                    field.Add("t", x.FieldTypeName);
                    fieldTypeOfFields.Add(field);
                }
                // Конвертация записей
                foreach (JsonArray recordjo in _JsonFields)
                {
                    // Each output row is a new JsonArray filled from the snapshot below, so the
                    // result does not hold the arrays stored in _JsonFields.
                    var newrecordjo = new JsonArray();
                    // Делаем копию записи в виде массива
                    var recordjo_FieldValues = new IJsonType[recordjo.Count];
                    recordjo.CopyTo(recordjo_FieldValues, 0);
                    // При копии в массив перебирает поля, поэтому по другому отсылать каждое поле нельзя
                    foreach (IJsonType fieldValue in recordjo_FieldValues)
                    {
                        newrecordjo.Add(fieldValue);
                    }
                    data.Add(newrecordjo);
                }
                result.Add("s", fieldTypeOfFields);
                result.Add("d", data);
                // FromJson does not read this marker.
                result.Add("_type", "recordset");
                return result;
            }
        }
    }
}
