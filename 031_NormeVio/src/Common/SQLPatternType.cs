namespace NormeVio.Common
{
    /// <summary>
    /// Шаблоны запросов и форматов, которые отдаёт SqlDataBaseHelper.GetQueryPatternByType.
    /// </summary>
    public enum SQLPatternType
    {
        Attach,
        CreateIndex,
        /// <summary>{0} - таблица, {1} - определения колонок через запятую.</summary>
        CreateTable,
        /// <summary>Формат, в котором даты пишутся в колонки и читаются из них.</summary>
        DateFormat,
        /// <summary>Тот же формат дат (им разбирают даты, прочитанные из БД).</summary>
        Date = DateFormat,
        DateTimeMilliSec,
        /// <summary>{0} - таблица, {1} - условие.</summary>
        Delete,
        /// <summary>{0} - таблица, {1} - условие.</summary>
        FilteredCount,
        /// <summary>{0} - таблица, {1} - значения всех колонок по порядку.</summary>
        Insert,
        /// <summary>Как Insert, затем номер вставленной строки.</summary>
        InsertWithLastInsertRowID,
        InsertWithReturnIdOperator,
        /// <summary>{0} - колонки, {1} - таблица, {2} - условие, {3} - сортировка, {4} - ограничение.</summary>
        SelectFirstRecords,
        /// <summary>Как SelectFirstRecords, без сортировки.</summary>
        SelectWithLimit,
        /// <summary>{0} - таблица, {1} - "set ...", {2} - условие.</summary>
        Update
    }
}
