/*
 * Holds a named set of typed fields that is itself a field, so records can nest, and converts it
 * to and from a JSON object made of two parallel arrays. Field names live in "s" as objects
 * carrying "n" for the name and "t" for the type name, while the value at the same index lives in
 * "d". FromJson rebuilds a record from that shape, ToJson writes it back, and the typed getters
 * cast the stored field to the expected subclass. Every access to the dictionary is meant to go
 * through a lock on Sync.
 */
using System.Collections;
using System.Collections.Generic;
using Json;

namespace Lib.Records
{
    public class Record : Field
    {
        #region Private fields

        /// <summary>
        /// Maps field name to field; keys are unique, so adding an existing name throws instead of
        /// replacing.
        /// </summary>
        private Dictionary<string, Field> _Fields = new Dictionary<string, Field>();
        #endregion Private fields

        #region Ctor

        /// <summary>
        /// Passes a fixed type name to the base field.
        /// </summary>
        public Record() : base("Запись")
        {
        }
        #endregion Ctor

        #region Public properties

        /// <summary>
        /// Returns the dictionary's live key view outside the lock, so enumerating it while another
        /// thread adds fields can fail.
        /// </summary>
        public ICollection<string> Keys
        {
            get
            {
                return this._Fields.Keys;
            }
        }

        public ICollection<Field> Values
        {
            get
            {
                return this._Fields.Values;
            }
        }

        public Field this[string key]
        {
            get
            {
                return this.Get(key);
            }
            // Goes through Dictionary.Add, so assigning to a name that already exists throws
            // ArgumentException rather than overwriting it.
            set
            {
                lock (Sync)
                {
                    this._Fields.Add(key, value);
                }
            }
        }
        #endregion Public properties

        #region Public functions

        public void Add(string fieldName, Field fieldValue)
        {
            lock (Sync)
            {
                this._Fields.Add(fieldName, fieldValue);
            }
        }

        public void Add
            (
            string fieldName,
            string fieldValue,
            StringFieldType recordStringType = StringFieldType.FieldString
            )
        {
            // The nested Add calls take Sync again; C# lock is reentrant for the same thread, so
            // this does not deadlock.
            lock (Sync)
            {
                // Chooses the field class for a plain string; an enum value outside these four
                // cases adds nothing and leaves the record unchanged.
                switch (recordStringType)
                {
                    case StringFieldType.FieldString:
                        this.Add(fieldName, new FieldString(fieldValue));
                        break;
                    case StringFieldType.FieldText:
                        this.Add(fieldName, new FieldText(fieldValue));
                        break;
                    case StringFieldType.FieldUUID:
                        this.Add(fieldName, new FieldUUID(fieldValue));
                        break;
                    case StringFieldType.FieldBinary:
                        this.Add(fieldName, new FieldBinary(fieldValue));
                        break;
                }
            }
        }

        public void Add(string fieldName, byte[] fieldValue)
        {
            lock (Sync)
            {
                this.Add(fieldName, new FieldBinary(fieldValue));
            }
        }

        public void Add(string fieldName, IJsonType fieldValue, string unknownTypeName)
        {
            lock (Sync)
            {
                this.Add(fieldName, new FieldUnknownJson(unknownTypeName, fieldValue));
            }
        }

        public void Add(string fieldName, int fieldValue)
        {
            lock (Sync)
            {
                this.Add(fieldName, new FieldInteger(fieldValue));
            }
        }

        public void Add(string fieldName, bool fieldValue)
        {
            lock (Sync)
            {
                this.Add(fieldName, new FieldLogical(fieldValue));
            }
        }

        public bool ContainsKey(string fieldName)
        {
            lock (Sync)
            {
                return this._Fields.ContainsKey(fieldName);
            }
        }

        public bool Remove(string fieldName)
        {
            lock (Sync)
            {
                return this._Fields.Remove(fieldName);
            }
        }

        public bool TryGetValue(string fieldName, out Field field)
        {
            lock (Sync)
            {
                return this._Fields.TryGetValue(fieldName, out field);
            }
        }

        /// <summary>
        /// A missing name raises KeyNotFoundException from the dictionary; the typed getters below
        /// rely on this and add only a cast, so a wrong field type raises InvalidCastException
        /// unwrapped.
        /// </summary>
        public Field Get(string fieldName)
        {
            lock (Sync)
            {
                return this._Fields[fieldName];
            }
        }

        /// <summary>
        /// Reads text out of the string-like field types, and out of untyped JSON only when it
        /// holds a JSON string.
        /// </summary>
        public string GetString(string fieldName)
        {
            lock (Sync)
            {
                Field f;
                try
                {
                    f = this._Fields[fieldName];
                    if (f is FieldString)
                    {
                        return ((FieldString)f).Value;
                    }
                    if (f is FieldText)
                    {
                        return ((FieldText)f).Value;
                    }
                    if (f is FieldUUID)
                    {
                        return ((FieldUUID)f).Value;
                    }
                    if (f is FieldUnknownJson)
                    {
                        return ((JsonString)((FieldUnknownJson)f).Value).Value;
                    }
                }
                catch (System.Exception exc)
                {
                    throw new RecordException(string.Format("Не удается вернуть строковой тип поля для \"{0}\"", fieldName), exc);
                }
            }
            // Reached when the field exists but is of a non-text type, such as an integer; there
            // is no inner exception here.
            throw new RecordException(string.Format("Не удается вернуть строковой тип поля для \"{0}\"", fieldName), null);
        }

        public int GetInteger(string fieldName)
        {
            // Unlike GetInt64, this applies a cast to int to the stored value.
            return (int)((FieldInteger)this.Get(fieldName)).Value;
        }

        public long GetInt64(string fieldName)
        {
            return ((FieldInteger)this.Get(fieldName)).Value;
        }

        public bool GetBoolean(string fieldName)
        {
            return ((FieldLogical)this.Get(fieldName)).Value;
        }


        public System.DateTime? GetDateTime(string fieldName)
        {
            return ((FieldDateTime)this.Get(fieldName)).Value;
        }

        public IJsonType GetJson(string fieldName)
        {
            return ((FieldUnknownJson)this.Get(fieldName)).Value;
        }

        public Record GetRecord(string fieldName)
        {
            return (Record)this.Get(fieldName);
        }


        public RecordSet GetRecordSet(string fieldName)
        {
            return (RecordSet)this.Get(fieldName);
        }

        #endregion Public functions

        #region Public static functions

        /// <summary>
        /// A JSON null yields an empty record rather than an error.
        /// </summary>
        public static Record FromJson(IJsonType jsonObject)
        {
            try
            {
                if (jsonObject.JsonTypeCode == JsonTypeCode.Null)
                {
                    return new Record();
                }
                JsonObject jsonRecord = (JsonObject)jsonObject;
                Record record = new Record();
                JsonArray structJsonArray = (JsonArray)jsonRecord["s"];
                JsonArray dataJsonArray = (JsonArray)jsonRecord["d"];
                // Walks the structure array and takes the value at the same index from the data
                // array; if "d" is shorter than "s" the index error is wrapped below.
                for (int i = 0; i < structJsonArray.Count; i++)
                {
                    JsonObject jsonField = (JsonObject)structJsonArray[i];
                    string jsonFieldName = ((JsonString)jsonField["n"]).Value;
                    string jsonFieldTypeName = ((JsonString)jsonField["t"]).Value;
                    // The type name from "t" decides which field subclass Field.FromJson builds
                    // from the raw value.
                    Field field = Field.FromJson(jsonFieldTypeName, dataJsonArray[i]);
                    // Repeated names in "s" make Add throw, which ends up as a RecordException.
                    record.Add(jsonFieldName, field);
                }
                return record;
            }
            catch (RecordException exc)
            {
                throw exc;
            }
            catch (System.Exception exc)
            {
                throw new RecordException("Ошибка конвертации JsonObject в Record.", exc);
            }
        }
        #endregion Public static functions

        /// <summary>
        /// Produces the shape FromJson reads; for one field Id, the result is "s" holding one
        /// object with "n" Id and "t" that field's type name, and "d" holding that field's JSON.
        /// The "_type" marker is added but FromJson does not read it.
        /// </summary>
        public override IJsonType ToJson()
        {
            lock (Sync)
            {
                JsonObject result = new JsonObject();
                JsonArray structJsonArray = new JsonArray();
                JsonArray dataJsonArray = new JsonArray();
                foreach (string k in this._Fields.Keys)
                {
                    Field field = this._Fields[k];
                    JsonObject structField = new JsonObject();
                    structField.Add("n", k);
                    structField.Add("t", field.FieldTypeName);
                    structJsonArray.Add(structField);
                    // A nested Record field serializes through this same method.
                    dataJsonArray.Add(field.ToJson());
                }
                result.Add("s", structJsonArray);
                result.Add("d", dataJsonArray);
                result.Add("_type", "record");
                return result;
            }
        }
    }
}
