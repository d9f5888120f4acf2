/*
 * Base for JSON values: it stores a type code fixed at construction and leaves writing to each
 * subclass; JsonNumber passes JsonTypeCode.Number.
 */
using System;

namespace Json
{
   [Serializable]
   public abstract class JsonTypeSkeleton :
      IJsonType
   {
      #region Поля

      private readonly JsonTypeCode _typeCode;
      #endregion

      #region Конструктор

      protected JsonTypeSkeleton (JsonTypeCode typeCode)
      {
         _typeCode = typeCode;
      }
      #endregion

      #region Свойства

      public JsonTypeCode JsonTypeCode
      {
         get { return _typeCode; }
      }
      #endregion

      #region Методы

      public abstract void Write (IJsonWriter writer);
      #endregion
   }
}
