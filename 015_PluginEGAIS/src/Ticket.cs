using System.Xml;

namespace Plugin.EGAIS {
    /// <summary>
    /// Ответ сервера <see cref="Request"/> запроса
    /// </summary>
    internal class Ticket {
        /// <summary>
        /// Адрес документа для просмотра в хранилище УТМ
        /// </summary>
        public readonly string Url;
        /// <summary>
        /// Подпись УТМ
        /// </summary>
        public readonly string Sign;
        /// <summary>
        /// Содержимое ответа
        /// </summary>
        private readonly string _xml;

        /// <summary>
        /// Создаёт объект <see cref="Ticket"/> из строки ответа сервера
        /// </summary>
        /// <param name="xml">Строка ответа сервера</param>
        public Ticket(string xml) {
            // Null and empty text are both rejected before parsing, so a Ticket always holds a
            // non-empty string and ToString never sees null.
            if (xml == null || xml == "")
                throw new System.ArgumentException("XML text cannot be empty!");
            _xml = xml;
            using (XmlReader reader = XmlReader.Create(new System.IO.StringReader(xml))) {
                reader.MoveToContent();
                // Only the first text node after a "url" or "sign" element is taken; if either
                // element is missing or repeated, the field stays null or keeps the last value
                // read.
                do {
                    switch (reader.NodeType) {
                    case XmlNodeType.Element:
                        if (reader.Name == "url") {
                            // Read moves onto the element's text child; for an empty element Value
                            // is an empty string instead of a null.
                            reader.Read();
                            Url = reader.Value;
                        }
                        if (reader.Name == "sign") {
                            reader.Read();
                            Sign = reader.Value;
                        }
                        break;
                    }
                } while (reader.Read());
            }
        }
        /// <summary>
        /// Возвращает строковое представление внутренного объекта
        /// </summary>
        /// <returns>Отправленный ответ</returns>
        public override string ToString() {
            // Returns the raw reply unchanged, so the server gets exactly what the transport
            // module sent, not a rebuilt document.
            return _xml.ToString();
        }
    }
}
