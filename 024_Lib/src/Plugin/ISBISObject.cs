using System;

namespace Plugin
{
    /// <summary>
    /// класс реализует API для взаимодействия с объектами стороннего плагина, 
    /// описанными посредством стратегии извещения. если у какого-то объекта нужно
    /// рассматривать цикл жизни (стратегия "Обещания"), лучше всего сделать его
    /// дочерним классом от ISBISObject.
    /// </summary>
    public abstract class ISBISObject
    {
        public virtual string objectID { get; set; }

        public ISBISObject()
        {
            // Every instance gets a fresh Guid string unless a subclass sets its own.
            objectID = System.Guid.NewGuid().ToString();
        }
    }

    public class TORVOVIAObject : ISBISObject
    {
        public TORVOVIAObject()
        {
        }

        public TORVOVIAObject(string objId)
        {
            // The base constructor has already generated a Guid. It is replaced here by objId,
            // even when objId is null.
            objectID = objId;
        }
    }
}
