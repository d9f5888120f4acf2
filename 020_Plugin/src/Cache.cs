using System;
using System.Collections.Generic;
using Json;

namespace Plugin
{ 
    /// <summary>
    /// Класс для хранения объектов JSON
    /// </summary>
    public class CacheJsonArray
    {
        /// <summary>
        /// Словаь названий типов
        /// Первый ключ - типа 
        /// второй класс 
        /// третий id объекта
        /// </summary>
        private Dictionary<string, Dictionary<string,Dictionary<string, JsonArray>>> dict =
               new Dictionary<string, Dictionary<string, Dictionary<string, JsonArray>>>();
        
        /// <summary>
        /// Получить объект по типу/классу идентификатору
        /// </summary>
        /// <param name="nameType">Тип</param>
        /// <param name="nameGroup">Класс</param>
        /// <param name="id">Идентификатор</param>
        /// <returns>Найденный объект или null</returns>
        public JsonArray get(string nameType, string nameGroup, string id)
        {
            // Each level is checked before indexing so a missing type, group or id yields null
            // instead of a KeyNotFoundException.
            if (!dict.ContainsKey(nameType)) return null;
            if (!dict[nameType].ContainsKey(nameGroup)) return null;
            if (!dict[nameType][nameGroup].ContainsKey(id)) return null;
            return dict[nameType][nameGroup][id];
        }
        /// <summary>
        /// Добавить/заменить объект по по типу/классу идентификатору
        /// </summary>
        /// <param name="nameType">тип</param>
        /// <param name="nameGroup">класс</param>
        /// <param name="id">идентификатор</param>
        /// <param name="value">Объект</param>
        public void set(string nameType, string nameGroup, string id, JsonArray value)
        {
            // Intermediate dictionaries are created on demand, so set never fails on a new type or
            // group. Add on a new id followed by the indexer assignment stores the same value
            // twice; the result is a plain add-or-replace.
            if (!dict.ContainsKey(nameType)) dict.Add(nameType, new Dictionary<string, Dictionary<string, JsonArray>>());
            if (!dict[nameType].ContainsKey(nameGroup)) dict[nameType].Add(nameGroup, new Dictionary<string, JsonArray>());
            if( !dict[nameType][nameGroup].ContainsKey(id)) dict[nameType][nameGroup].Add(id, value);
            dict[nameType][nameGroup][id] = value;
        }
    }

    /// <summary>
    /// Класс для хранения объектов JSON
    /// </summary>
    public class CacheJsonObject
    {
        /// <summary>
        /// Словаь названий типов
        /// Первый ключ - типа 
        /// второй класс 
        /// третий id объекта
        /// </summary>
        private Dictionary<string, Dictionary<string, Dictionary<string, JsonObject>>> dict =
               new Dictionary<string, Dictionary<string, Dictionary<string, JsonObject>>>();

        /// <summary>
        /// Получить объект по типу/классу идентификатору
        /// </summary>
        /// <param name="nameType">Тип</param>
        /// <param name="nameGroup">Класс</param>
        /// <param name="id">Идентификатор</param>
        /// <returns>Найденный объект или null</returns>
        public JsonObject get(string nameType, string nameGroup, string id)
        {
            // Same null-on-miss lookup as CacheJsonArray.get; the two caches are separate, so an
            // array and an object can share one type/group/id.
            if (!dict.ContainsKey(nameType)) return null;
            if (!dict[nameType].ContainsKey(nameGroup)) return null;
            if (!dict[nameType][nameGroup].ContainsKey(id)) return null;
            return dict[nameType][nameGroup][id];
        }
        /// <summary>
        /// Добавить/заменить объект по по типу/классу идентификатору
        /// </summary>
        /// <param name="nameType">тип</param>
        /// <param name="nameGroup">класс</param>
        /// <param name="id">идентификатор</param>
        /// <param name="value">Объект</param>
        public void set(string nameType, string nameGroup, string id, JsonObject value)
        {
            // Creates missing levels, then adds or replaces the object; repeating a call with the
            // same keys just overwrites.
            if (!dict.ContainsKey(nameType)) dict.Add(nameType, new Dictionary<string, Dictionary<string, JsonObject>>());
            if (!dict[nameType].ContainsKey(nameGroup)) dict[nameType].Add(nameGroup, new Dictionary<string, JsonObject>());
            if (!dict[nameType][nameGroup].ContainsKey(id)) dict[nameType][nameGroup].Add(id, value);
            dict[nameType][nameGroup][id] = value;
        }
    }

    /// <summary>
    /// Словарь параметров форм по имени формы
    /// </summary>
    public class FormParam
    {
        /// <summary>
        /// Первый параметр - имя формы, 
        /// второй - имя параметра 
        /// третий - значение
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> dict = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Установить параметр для имени формы
        /// </summary>
        /// <param name="formName">Имя формы</param>
        /// <param name="paramName">Имя параметра</param>
        /// <param name="value">Значение параметра</param>
        public void set(string formName, string paramName, string value)
        {
            // The form's parameter dictionary is created on the first parameter, and an existing
            // parameter is overwritten.
            if(!dict.ContainsKey(formName)) dict.Add(formName, new Dictionary<string,string>());
            if (!dict[formName].ContainsKey(paramName)) dict[formName].Add(paramName, value);
            dict[formName][paramName] = value;
        }

        /// <summary>
        /// Получить значение параметра для имени формы
        /// </summary>
        /// <param name="formName">Имя формы</param>
        /// <param name="paramName">Имя параметра</param>
        /// <returns>Значение параметра</returns>
        public string get(string formName, string paramName) { 
            // Returns null both for an unknown form and for an unknown parameter of a known form.
            return dict.ContainsKey(formName) && dict[formName].ContainsKey(paramName) ? dict[formName][paramName] : null;
        }
    }

    /// <summary>
    /// Описывает связь имени формы с виде "Лицо" с идентификатором этой формы
    /// Используется для удаленной работы с формами
    /// </summary>
    public class FormId
    {
        // Словарь для описания формы
        Dictionary<string /* имя формы  */, string /* идентификатор формы   */> dict = new Dictionary<string, string>();

         /// <summary>
        /// Добавляет/заменяет элемент
        /// </summary>
        /// <param name="nameForm"> название </param>
        /// <param name="value"> идентификатор</param>
        public void set(string nameForm, string value)
        {
            // Add-or-replace: a repeated form name keeps only the latest identifier.
            if (!dict.ContainsKey(nameForm))
            {
                dict.Add(nameForm, value);
                return;
            }
            dict[nameForm] = value;            
        }

        /// <summary>
        ///  Получить значение (Идентификатор формы)
        /// </summary>
        /// <param name="nameForm"> Имя формы</param>
        /// <returns> Значение</returns>
        public string get(string nameForm)
        {
            // An unknown form name gives null rather than an exception.
            return ContainsKey(nameForm) ? dict[nameForm] : null;
        }

        /// <summary>
        /// Проверяет наличие краткого названия 
        /// </summary>
        /// <param name="nameForm"> Краткое название формы </param>
        /// <returns> Возвращает true если имя формы  содержится в словаре иначе false</returns>
        public bool ContainsKey(string nameForm)
        {
            return dict.ContainsKey(nameForm);
        }
    }

    /// <summary>
    /// Связь Короткого имени формы с идентификатором формы
    /// </summary>
    public class RemoteKey : FormId { }

    /// <summary>
    /// Описывает объект Json 
    /// { 
    ///      "columns" : [],
    ///      "groups" : [],
    ///      "keyColumns" : [],
    ///      "toolbars"  : []
    ///     
    /// }
    /// </summary>
    public class FormDescr : DictJsonObject { }


    /// <summary>
    /// Описывает элемент "Uid" : { 
    ///    "idType" : "Лицо",
    ///    "idDoc" : "00000000-0000-0000-0000-000000000000"         
    /// }
    /// </summary>
    public struct Uid
    {
        public string idType { set; get; }
        public string idDoc { set; get; }

        /// <summary>
        /// Parses "type:id" text by splitting on every ':'. For "Лицо:abc" this gives idType "Лицо"
        /// and idDoc "abc"; any part after a second ':' is dropped, and text with no ':' makes
        /// args[1] throw IndexOutOfRangeException.
        /// </summary>
        public static implicit operator Uid(string id)
        {
            string[] args =id.Split(new string[] { ":" }, StringSplitOptions.None);
            return new Uid { idType = args[0], idDoc = args[1] };
        }

        /// <summary>
        /// Создает объект вида:  "Uid" : { 
        ///   "idType" : "Лицо",
        ///   "idDoc" : "00000000-0000-0000-0000-000000000000"         
        ///}
        /// </summary>
        /// <param name="idType">Тип</param>
        /// <param name="idDoc">Идентификатор документа</param>
        /// <returns>Объект Uid</returns>
        public static Uid uid(string idType, string idDoc)
        {
            // Builds the struct directly, with no parsing, so either part may contain ':'.
            return new Uid() { idType = idType, idDoc = idDoc };
        }

        /// <summary>
        /// Возвращает строковое значение Uid
        /// </summary>
        /// <param name="idType">Тип</param>
        /// <param name="idDoc">Идентификатор документа</param>
        /// <returns>Строка вида "тип:идентификатор"</returns>
        public static string get(string idType, string idDoc)
        {
            // Produces the same "type:id" form as ToString, so the two can be compared as strings.
            return string.Format("{0}:{1}", idType, idDoc);
        }

        /// <summary>
        /// Возвращает строковое значение Uid
        /// </summary>
        /// <returns>Строка вида "тип:идентификатор"</returns>
        public override string ToString()
        {
            return string.Format("{0}:{1}", idType, idDoc);
        }
    }

    /// <summary>
    /// Типы 1С
    /// </summary>
    public class Types
    {
        /// <summary>
        /// idTypes maps a lower-cased id to a name and nameTypes maps a name to a lower-cased id.
        /// Both must be filled together to stay in sync.
        /// </summary>
        private Dictionary<string, string> idTypes = new Dictionary<string,string>();
        private Dictionary<string, string> nameTypes = new Dictionary<string,string>();

        /// <summary>
        /// Добавляет элемент в Словарь
        /// </summary>
        /// <param name="name">Имя типа</param>
        /// <param name="idType">Id типа</param>
        public void set(string name, string idType)
        {
            
            // Ids are stored lower-cased so lookups by id ignore case; names keep their case. Add
            // throws on a duplicate name or on a duplicate id differing only by case. Because
            // nameTypes is written first, that failure can leave a name whose id is missing from
            // idTypes.
            nameTypes.Add(name, idType.ToLower());
            idTypes.Add(idType.ToLower(), name);
          
        }

        /// <summary>
        /// Registers each element of typeList under the name "group.code". For group "Справочник"
        /// and code "Банки" the key is "Справочник.Банки".
        /// </summary>
        public void parse_type(string nameGroupType, JsonArray typeList)
        {
            try
            {
                string name = "";
                
                // Every element must be a JsonObject with "code" and "clsid" members; otherwise
                // the loop or the indexer fails, and the error is wrapped with the group name.
                foreach (JsonObject json in typeList)
                {
                    name = json["code"].ToString();
                 // The inner wrapper adds the failing code to the message. Only Message is kept,
                 // so the original exception type and stack trace are lost.
                 try
                 {
                     // Пропуск устаревших объектов с префиксом "Удалить"
                     if (name.StartsWith("Удалить", StringComparison.Ordinal)) { continue; }

                     set(string.Format("{0}.{1}", nameGroupType, name), json["clsid"].ToString());
                 }
                catch (Exception Ex) { throw new Exception(string.Format("parse {0} -> {1}.", name, Ex.Message)); }
                }
            }
            catch (Exception Ex) { throw new Exception(string.Format("parse_type({0}) -> {1}.", nameGroupType, Ex.Message)); }
           
        }
        /// <summary>
        /// Возвращает значение Id по имени вида "Перечисление.Справочник"
        /// </summary>
        /// <param name="name">Имя типа</param>
        /// <returns>Id</returns>
        public string getIdByName(string name) { 
           // Exact, case-sensitive lookup; throws KeyNotFoundException for an unknown name, so
           // check ContainsKey first.
           return  nameTypes[name];
        }

        /// <summary>
        /// Возвращает имя типа вида "Перечисление.Справочник" по значению Id
        /// </summary>
        /// <param name="id">Id типа</param>
        /// <returns>Имя типа</returns>
        public string getNameById(string id)
        {
            // The id is lower-cased to match how set stored it; throws for an unknown id, so check
            // ContainsId first.
            return idTypes[id.ToLower()];
        }
        
        /// <summary>
        /// Проверяет наличие имени типа 
        /// </summary>
        /// <param name="name"> Имя типа </param>
        /// <returns> Возвращает true если имя типа содержится в словаре иначе false</returns>
        public bool ContainsKey(string name)
        {
             return nameTypes.ContainsKey(name);
        }

         /// <summary>
        /// Проверяет наличие idType 
        /// 1С 8.3
        /// </summary>
        /// <param name="id"> idType </param>
        /// <returns> Возвращает true если idType  содержится в словаре иначе false</returns>
        public bool ContainsId(string id)
        {
            // Lower-cases the id like set does, so ids differing only in case are treated as the
            // same.
            return idTypes.ContainsKey(id.ToLower());
        }
    }
}
