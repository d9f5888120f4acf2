using System.Collections.Generic;

namespace NormeVio.Common
{
    /// <summary>
    /// Одна строка результата запроса: значения по номеру колонки (DBNull для NULL).
    /// </summary>
    public class DataFromDB
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        /// <summary>
        /// Значение колонки; null, если колонки с таким номером в строке нет.
        /// </summary>
        public object this[int index]
        {
            get
            {
                object value;
                return values.TryGetValue(index, out value) ? value : null;
            }
            set { values[index] = value; }
        }
    }
}
