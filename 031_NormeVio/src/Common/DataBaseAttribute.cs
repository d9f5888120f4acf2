using System;

namespace NormeVio.Common
{
    /// <summary>
    /// Разметка моделей для SqlDataBaseHelper: на классе - таблица, на открытом поле - колонка
    /// (одно поле может нести несколько атрибутов, например колонку и первичный ключ).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field, AllowMultiple = true)]
    public class DataBaseAttribute : Attribute
    {
        /// <summary>
        /// Роль атрибута.
        /// </summary>
        public DataBaseAttributeType Type { get; private set; }

        /// <summary>
        /// Дополнение к определению колонки, например "PRIMARY KEY"; null, если не задано.
        /// </summary>
        public string Value { get; private set; }

        public DataBaseAttribute(DataBaseAttributeType type)
            : this(type, null)
        {
        }

        public DataBaseAttribute(DataBaseAttributeType type, string value)
        {
            Type = type;
            Value = value;
        }
    }
}
