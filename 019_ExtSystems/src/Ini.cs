using Json;

namespace Plugin
{
    /// <summary>
    /// The integration settings ("ini") that a page hands to setConnectionInfo: one object per ini
    /// name, each holding its parameters as {"Значение": …} nodes. Values written as 'text' are
    /// constants; other values are expressions that the connection works out.
    /// </summary>
    public class Ini
    {
        JsonObject ini = new JsonObject();

        /// <summary>
        /// Takes the ini names of param; a name already loaded is replaced.
        /// </summary>
        public void load(JsonObject param)
        {
            foreach (string name in param.Keys)
                ini[name] = param[name];
        }

        /// <summary>
        /// The ini of that name, or null when none was loaded.
        /// </summary>
        public JsonObject getIniByName(string name)
        {
            return ini.ContainsKey(name) ? (JsonObject)ini[name] : null;
        }

        /// <summary>
        /// The value of parameter name of ini iniName, with the quotes of a constant removed.
        /// </summary>
        public string calcTorvoviaParam(string iniName, string name)
        {
            return calcTorvoviaValue(((JsonObject)getIniByName(iniName)[name])["Значение"].ToString());
        }

        /// <summary>
        /// 'text' gives text; any other value is returned as it is.
        /// </summary>
        public static string calcTorvoviaValue(string value)
        {
            if (value.Length > 1 && value.StartsWith("'") && value.EndsWith("'"))
                return value.Substring(1, value.Length - 2);
            return value;
        }

        /// <summary>
        /// True for the description of a table part: an array whose first node has Тип ТабличнаяЧасть.
        /// </summary>
        public static bool checkTableDoc(IJsonType value)
        {
            JsonArray array = value as JsonArray;
            if (array == null || array.Count == 0 || !(array[0] is JsonObject))
                return false;
            JsonObject first = (JsonObject)array[0];
            return first.ContainsKey("Тип") && first["Тип"].ToString() == "ТабличнаяЧасть";
        }

        /// <summary>
        /// A deep copy, so that changes to it do not reach the original.
        /// </summary>
        public static JsonObject copyJson(JsonObject value)
        {
            return JsonConvert.Deserialize<JsonObject>(JsonConvert.Serialize(value, false));
        }
    }
}
