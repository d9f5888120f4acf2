/*
 * Holds notification form settings read from a JSON object as typed dictionary entries, and
 * derives a text representation and a hash from the html entry. The constructor fills the
 * dictionary, cleans the html and then hashes it, so Hash and ToString are fixed once construction
 * ends.
 */
using System.Collections.Generic;
using Json;
using Lib;
using System.Security.Cryptography;

namespace Plugin.VideoCallService
{
    /// <summary>
    /// Класс для хранения настроек формы.
    /// </summary>
    public class InformerConfiguration : Dictionary<string, object>
    {
        /// <summary>
        /// Base64 SHA-1 of _representation, computed once at the end of the constructor.
        /// </summary>
        private string _hash;
        private string _representation;

        public InformerConfiguration(JsonObject json)
        {
            try
            {
                Log.WriteDebug("Параметры: json = " + JsonConvert.Serialize(json, false));
            }
            catch
            {
                Log.WriteError("Error. Не удалось конвертировать json в строку" + json);
            }

            Dictionary<string, System.Type> results = new Dictionary<string, System.Type>();
            results["html"] = typeof(string);
            results["width"] = typeof(int);
            results["height"] = typeof(int);
            results["sound"] = typeof(string);
            results["url"] = typeof(string);
            results["user_agent"] = typeof(string);
            results["sound_duration"] = typeof(int);

            // Each key is read on its own. A key that is absent or fails to convert to its type is
            // skipped, so the dictionary may end up holding only some of the seven keys.
            foreach (KeyValuePair <string, System.Type> kvp in results)
            {                
                try
                {
                    this[kvp.Key] = JsonConvert.Deserialize(kvp.Value, json[kvp.Key]);
                }
                catch
                {
                    continue;
                }
            }

            try
            {
                // Literal backslash-n pairs are dropped first, then every remaining backslash,
                // e.g. a\nb\"c becomes ab"c. A missing or null html entry throws here, and the
                // representation is left empty.
                this["html"] = ((string)this["html"]).Replace("\\n", "").Replace("\\", "");                
                _representation = (string)this["html"];
            }
            catch
            {
                _representation = "";
            }
            // An empty representation is still hashed, so Hash is set even when html was missing.
            _hash = ComputeHash(_representation);
        }

        /// <summary>
        /// Вычисление уникального хэша для строки html разметки
        /// </summary>
        /// <param name="stringData">Строка для вычислений</param>
        /// <returns>Хэш от строки</returns>
        private string ComputeHash(string stringData)
        {
            Lib.Log.WriteDebug("Computing Hash");

            // Each char is copied as its two raw UTF-16 bytes, so "ab" yields four bytes. The hash
            // depends on these bytes, not on a UTF-8 encoding of the text.
            byte[] html = new byte[stringData.Length * 2];
            System.Buffer.BlockCopy(stringData.ToCharArray(), 0, html, 0, html.Length);

            SHA1 sha1 = new SHA1CryptoServiceProvider();
            byte[] array = sha1.ComputeHash(html);

            return System.Convert.ToBase64String(array);
        }

        public string ToString(params string[] exclude)
        {
            return _representation;
        }

        public string Hash
        {
            get
            {
                return _hash;
            }
        }
    }
}
