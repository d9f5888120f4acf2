#region Using

using System;
using System.IO;

#endregion

namespace Json
{
    /// <summary>
    /// Класс, сериализующий JSON объект в текстовый формат с разделением на строки и отступами
    /// Отступ можно использовать любой, задается в конструкторе
    /// По умолчанию отступ - табуляция
    /// </summary>
    public class IndentedJsonWriter : JsonWriter
    {
        /// <summary>
        /// Текущий уровень отступа
        /// </summary>
        private int _indentLevel;
        /// <summary>
        /// Любая строка отступа, выставляемая перед элементом
        /// </summary>
        private string _indentString = "\t";

        /// <summary>
        /// Конструктор без параметров
        /// </summary>
        public IndentedJsonWriter() { }

        /// <summary>
        /// Конструктор. Создает новый экземпляр класса IndentedJsonWriter, используя указанные подключенный 
        /// <paramref name="writer"/> TextWriter.
        /// </summary>
        /// <param name="writer">TextWriter, в который записывается JSON.</param>
        /// <param name="ownsWriter">Если установлено, свойство ownsWriter сигнализирует IndentedJsonWriter владеет 
        /// <paramref name="writer"/> TextWriter и должен закрыть его.
        /// IndentedJsonWriter автоматически закрывает TextWriter, прежде чем оно будет уничтожено.</param>
        public IndentedJsonWriter(TextWriter writer, bool ownsWriter)
            : base(writer, ownsWriter)
        { }

        /// <summary>
        /// Любая строка отступа, выставляемая перед элементом имени
        /// </summary>
        public string IndentString
        {
            get
            {
                return _indentString;
            }
            set
            {
                // An empty string is allowed and turns off indentation while keeping line breaks.
                if (value == null)
                    throw new ArgumentNullException("value");
                _indentString = value;
            }
        }

        /// <summary>
        /// Этот метод реализует предварительную обработку выводимых данных JSON
        /// Все классы наследники должны вызывать этот метод перед обработкой данных
        /// </summary>
        protected override void PreWrite(JsonTokenType token)
        {
            // The base PreWrite runs first; CurrentStruct below is read after it.
            base.PreWrite(token);
            switch (CurrentStruct)
            {
                // Запишем перевод на новую строку перед записью содержимого списка
                case JsonStructType.Array:
                    Writer.WriteLine();
                    break;
                // Запишем перевод на новую строку перед записью содержимого объекта
                case JsonStructType.Object:
                    // Inside an object a value follows its name on the same line, so only names
                    // and brackets start new lines.
                    if (token == JsonTokenType.Value)// Без этой проверки вместе с WriteIndent добавляется лишний пробел. Пример вывода: "1 2 3", 
                        // Поэтому, проверяется, что токен - начало объекта/списка или имя поля
                    {
                        // Ничего не делаем
                    }
                    else
                    {

                        Writer.WriteLine();
                    }
                    break;
                case JsonStructType.None:
                    // Ничего не делаем
                    break;
            }
            // Установим уровень отступов в зависимости от поступивщего токена
            switch (token)
            {
                // Новый объект или список
                case JsonTokenType.BeginArray:
                // The opening bracket is indented at the outer level, then nested content goes one
                // level deeper.
                case JsonTokenType.BeginObject:
                    WriteIndent();
                    IndentLevel++;
                    break;
                // Конец объекта или списка
                case JsonTokenType.EndArray:
                case JsonTokenType.EndObject:
                    // Decrementing before writing lines up the closing bracket with its opening
                    // one. An End token without a matching Begin throws from the IndentLevel
                    // setter.
                    IndentLevel--;
                    WriteIndent();
                    break;
                // Имя поля объекта
                case JsonTokenType.Name:
                    WriteIndent();
                    break;
                // Значение
                case JsonTokenType.Value:
                    // Значение в массиве или корневое значение
                    if (CurrentStruct != JsonStructType.Object)
                    {
                        WriteIndent();
                    }
                    else
                    {
                        // Значение поля в объекте - тоже что и разделитель поля
                        Writer.Write(" ");
                    }
                    break;
            }
        }

        /// <summary>
        /// Метод для записи отступа в поток, отступ записывается столько раз, чему равен IndentLevel
        /// </summary>
        protected void WriteIndent()
        {
            // Пишем токен нужное количество раз
            for (var i = 0; i < IndentLevel; ++i)
                Writer.Write(IndentString);
        }

        /// <summary>
        /// Текущий уровень отступа, по умолчанию 0, зависит также от вложенности - чем больше вложенность, тем больше отступ
        /// </summary>
        protected int IndentLevel
        {
            get
            {
                return _indentLevel;
            }
            set
            {
                // Negative levels are rejected, so extra End tokens fail early instead of writing
                // nothing.
                if (value < 0) throw new ArgumentOutOfRangeException("value");
                _indentLevel = value;
            }
        }


    }

}
