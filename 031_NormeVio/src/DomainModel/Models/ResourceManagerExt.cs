using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace NormeVio.DomainModel.Models
{
    /// <summary>
    /// Класс, предоставляющий дополнительные возможности работы с ресурсами.
    /// </summary>
    public class ResourceManagerExt : ResourceManager
    {
         /// <summary>
        /// Конструктор от базового имени ресурса и сборки ресурса.
        /// </summary>
        /// <param name="baseName"> Базовое имя ресурса.</param>
        /// <param name="assembly"> Сборка.</param>
        public ResourceManagerExt(string baseName, Assembly assembly)
            : base(baseName, assembly)
        {
        }

        /// <summary>
        /// Найти ключи ресурсов по префиксу.
        /// </summary>
        /// <param name="prefix"> Префикс.</param>
        /// <returns> Множество ключей.</returns>
        public List<string> FindResourceKeysByPrefix(string prefix)
        {
            return FindResourceKeysByPrefix(prefix, null);
        }

        /// <summary>
        /// Найти ключи ресурсов по префиксу.
        /// </summary>
        /// <param name="prefix"> Префикс.</param>
        /// <param name="culture"> Культура.</param>
        /// <returns> Множество ключей.</returns>
        public List<string> FindResourceKeysByPrefix(string prefix, CultureInfo culture)
        {
            // A null prefix yields an empty list instead of throwing from StartsWith.
            if (prefix == null)
            {
                return new List<string>();
            }

            if (culture == null)
            {
                // Without a culture the lookup follows the current UI culture, so results change
                // with the interface language.
                culture = CultureInfo.CurrentUICulture;
            }

            // createIfNotExists and tryParents are both true, so a culture with no resources of
            // its own falls back to its parent cultures instead of returning null.
            ResourceSet resSet = InternalGetResourceSet(culture, true, true);
            IDictionaryEnumerator set = resSet.GetEnumerator();
            var lst = new List<string>();
            while (set.MoveNext())
            {
                string key = (string)set.Key;
                // StartsWith here uses culture-sensitive comparison of the current culture, and
                // only keys of the one resource set found are returned.
                if (key.StartsWith(prefix))
                {
                    lst.Add(key);
                }
            }

            return lst;
        }

     
    }
}
