using NormeVio.Common;

namespace NormeVio.DomainModel.Contracts
{
    /// <summary>
    /// Cache of objects by string key, loaded from and saved to a database.
    /// </summary>
    public interface ICacheController
    {
        /// <summary>
        /// Инициализация кэшера
        /// </summary>
        void Init(string connectionString, SqlDataBaseHelper SqlDataBaseHelper);

        /// <summary>
        /// Чтение из БД
        /// </summary>
        void ReadFromDB();

        /// <summary>
        /// Сохранение в БД
        /// </summary>
        void SaveInDB();

        /// <summary>
        /// Очищает контейнер CacheContainer
        /// </summary>
        void Clear();

        /// <summary>
        /// Возвращает ключ по объекту
        /// </summary>
        /// <param name="someObject">Объект, для которого определяется ключ</param>
        string GetKey(object someObject);

        /// <summary>
        /// Получение объекта из кэша по ключу
        /// </summary>
        /// <param name="key">Ключ</param>
        object GetObjectByKey(string key);

        /// <summary>
        /// Добавление объекта в кэш
        /// </summary>
        /// <param name="key">Ключ</param>
        /// <param name="obj">Объект</param>
        void AddObjectInCache(string key, object obj);

        /// <summary>
        /// Удаляет элемент из кэша по ключу
        /// </summary>
        /// <param name="key">Ключ</param>
        void RemoveObjectFromCacheByKey(string key);
    }
}
