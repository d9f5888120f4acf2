/*
 * Holds COM objects by string key. Set inserts or overwrites, and Get returns null for an absent
 * key instead of throwing.
 */
namespace Plugin {
    using System.Collections.Generic;

    using Json;
    using Lib;

    public class DictComObject {
        Dictionary<string, ComObject> dict = new Dictionary<string, ComObject>();

        public void Set(string name, ComObject value) {
            if (!dict.ContainsKey(name)) {
                dict.Add(name, value);
            } else {
                dict[name] = value;
            }
        }

        /// <summary>
        /// Callers must handle null for keys that were never set.
        /// </summary>
        public ComObject Get(string name) {
            if (ContainsKey(name)) {
                return dict[name];
            }
            return null;
        }

        public bool ContainsKey(string nameForm) {
            return dict.ContainsKey(nameForm);
        }
    }
}
