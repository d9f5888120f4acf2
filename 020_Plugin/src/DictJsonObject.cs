using System.Collections.Generic;
using Json;

namespace Plugin
{
    /// <summary>
    /// Описывает JSON-объект типа {
    /// }
    /// </summary>
    public class DictJSONObject
    {  
        // Словарь элементов объекта
        Dictionary<string /* название элемента  */, IJsonType /* значение элемента   */> dict = new Dictionary<string, IJsonType>();
 
        /// <summary>
        /// Добавляет/заменяет элемент
        /// </summary>
        /// <param name="name"> название </param>
        /// <param name="value"> значение</param>
        public void Set(string name, IJsonType value)
        {
            // Set always leaves exactly one entry per name; a second call with the same name
            // replaces the value and never throws. A null name makes the Dictionary throw.
            if (!dict.ContainsKey(name))
            {
                dict.Add(name, value);
                return;
            }
            dict[name] = value;            
        }

        /// <summary>
        /// Получает значение элемента по его имени
        /// </summary>
        /// <param name="name"> Имя элемента </param>
        /// <returns> Значение элемента или null </returns>
        public IJsonType Get(string name)
        {
            // A stored null and a missing name both come back as null, so callers cannot tell the
            // two apart.
            return ContainsKey(name) ? dict[name] : null;
        }

        /// <summary>
        /// Проверяет наличие элемента по его имени
        /// </summary>
        /// <param name="nameForm"> Имя элемента </param>
        /// <returns> true если элемент содержится в словаре иначе false </returns>
        public bool ContainsKey(string nameForm)
        {
            return dict.ContainsKey(nameForm);
        }
    }
}
