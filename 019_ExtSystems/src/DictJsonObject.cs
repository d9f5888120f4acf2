using System.Collections.Generic;
using Json;

namespace Plugin
{
    /// <summary>
    /// JSON objects by name; set replaces an object stored under the same name.
    /// </summary>
    public class DictJsonObject
    {
        Dictionary<string, JsonObject> dict = new Dictionary<string, JsonObject>();

        public void set(string name, JsonObject value)
        {
            dict[name] = value;
        }

        public JsonObject get(string name)
        {
            return ContainsKey(name) ? dict[name] : null;
        }

        public bool ContainsKey(string name)
        {
            return dict.ContainsKey(name);
        }
    }
}
