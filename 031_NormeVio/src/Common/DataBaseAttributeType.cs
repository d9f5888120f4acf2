namespace NormeVio.Common
{
    /// <summary>
    /// Роль атрибута DataBase. У трёх ролей несколько имён: модели писались в разное время,
    /// имена одной роли - одно и то же значение.
    /// </summary>
    public enum DataBaseAttributeType
    {
        /// <summary>
        /// Класс хранится в таблице (имя таблицы - имя класса + "s").
        /// </summary>
        Table = 1,
        TABLE = Table,
        TableName = Table,
        DataBaseTable = Table,

        /// <summary>
        /// Открытое поле хранится в колонке.
        /// </summary>
        Field = 2,
        Data = Field,
        DataType = Field,
        COLUMN = Field,
        PropertyName = Field,
        DataBaseField = Field,

        /// <summary>
        /// Поле - первичный ключ; второй аргумент атрибута ("PRIMARY KEY") дописывается в
        /// определение колонки. Column, Index и FieldDataType стоят в моделях только с
        /// "PRIMARY KEY", поэтому они здесь.
        /// </summary>
        PrimaryKey = 3,
        KEYS = PrimaryKey,
        Index = PrimaryKey,
        Column = PrimaryKey,
        FieldDataType = PrimaryKey,
        DataBaseFieldPrimaryKey = PrimaryKey
    }
}
