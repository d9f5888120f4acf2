using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Json
{
  /// <summary>
  /// As a [Serializable] Dictionary subclass, it needs the protected SerializationInfo constructor
  /// for binary deserialization.
  /// </summary>
  [Serializable]
  public class JsonObject : Dictionary<string, IJsonType>, IJsonObject

  {
    protected JsonObject(SerializationInfo info, StreamingContext context)
        : base(info, context)
    {
    }

    /// <summary>
    /// Create an instance of <see cref="JsonObject"/> using the implementation
    /// of <see cref="Dictionary<string, IJsonType>"/>
    /// </summary>
    public JsonObject()
        : base(StringComparer.Ordinal)
    {
    }

    #region IJsonIObject Members /

    /// <summary>
    /// Serialize the <see cref="JsonObject"/> using the specified <see cref="IJsonWriter"/>
    /// </summary>
    /// <param name="writer">A <see cref="IJsonWriter"/> instance to write to</param>
    public void Write(IJsonWriter writer)
    {
      if (writer == null) throw new ArgumentNullException("writer");

      writer.WriteBeginObject();

      // Members are written in the dictionary's enumeration order. Each name is followed by its
      // value's own Write output.
      foreach (KeyValuePair<string, IJsonType> item in this)
      {
        writer.WriteName(item.Key);
        item.Value.Write(writer);
      }

      writer.WriteEndObject();
    }

    #endregion

    #region Typed Add methods /

    /// <summary>
    /// Add a <see cref="JsonObject"/> with the specified key
    /// </summary>
    /// <param name="key">The key to use for this object</param>
    /// <param name="json">The <see cref="JsonObject"/> to add</param>
    public void Add(string key, JsonObject json)
    {
      // Like every typed Add here, this goes to Dictionary.Add, so a duplicate key throws
      // ArgumentException.
      base.Add(key, json);
    }

    /// <summary>
    /// Stores the JsonNull instance itself, not null.
    /// </summary>
    public void Add(string key, JsonNull json)
    {
      base.Add(key, json);
    }

    /// <summary>
    /// Add a <see cref="string"/> with the specified key
    /// </summary>
    /// <param name="key">The key to use for this object</param>
    /// <param name="item">The <see cref="string"/> to add</param>
    public void Add(string key, string item)
    {
      // Null and empty strings both map to the shared JsonString.Empty.
      if (string.IsNullOrEmpty(item)) { base.Add(key, JsonString.Empty); return; }
      base.Add(key, new JsonString(item));
    }

    /// <summary>
    /// Add a <see cref="bool"/> with the specified key
    /// </summary>
    /// <param name="key">The key to use for this object</param>
    /// <param name="item">The <see cref="bool"/> to add</param>
    public void Add(string key, bool item)
    {
      base.Add(key, JsonBoolean.Get((bool)item));
    }

    /// <summary>
    /// Add a <see cref="byte"/> with the specified key
    /// </summary>
    /// <param name="key">The key to use for this object</param>
    /// <param name="item">The <see cref="byte"/> to add</param>
    public void Add(string key, byte item)
    {
      base.Add(key, new JsonNumber(item));
    }

    /// <summary>
    /// Add a <see cref="sbyte"/> with the specified key
    /// </summary>
    /// <param name="key">The key to use for this object</param>
    /// <param name="item">The <see cref="sbyte"/> to add</param>
    public void Add(string key, sbyte item)
    {
      base.Add(key, new JsonNumber(item));
    }

    /// <summary>
    /// Add a <see cref="short"/> with the specified key
    /// </summary>
    /// <param name="key">The key to use for this object</param>
    /// <param name="item">The <see cref="short"/> to add</param>
    public void Add(string key, short item)
    {
      base.Add(key, new JsonNumber(item));
    }

    /// <summary>
    /// Add a <see cref="ushort"/> with the specified key
    /// </summary>
    /// <param name="key">The key to use for this object</param>
    /// <param name="item">The <see cref="ushort"/> to add</param>
    public void Add(string key, ushort item)
    {
      base.Add(key, new JsonNumber(item));
    }

    /// <summary>
    /// Add a <see cref="int"/> with the specified key
    /// </summary>
    /// <param name="key">The key to use for this object</param>
    /// <param name="item">The <see cref="int"/> to add</param>
    public void Add(string key, int item)
    {
      base.Add(key, new JsonNumber(item));
    }

    /// <summary>
    /// Add a <see cref="uint"/> with the specified key
    /// </summary>
    /// <param name="key">The key to use for this object</param>
    /// <param name="item">The <see cref="uint"/> to add</param>
    public void Add(string key, uint item)
    {
      base.Add(key, new JsonNumber(item));
    }

    /// <summary>
    /// Add a <see cref="long"/> with the specified key
    /// </summary>
    /// <param name="key">The key to use for this object</param>
    /// <param name="item">The <see cref="long"/> to add</param>
    public void Add(string key, long item)
    {
      base.Add(key, new JsonNumber(item));
    }

    /// <summary>
    /// Add a <see cref="ulong"/> with the specified key
    /// </summary>
    /// <param name="key">The key to use for this object</param>
    /// <param name="item">The <see cref="ulong"/> to add</param>
    public void Add(string key, ulong item)
    {
      base.Add(key, new JsonNumber(item));
    }

    /// <summary>
    /// Add a <see cref="double"/> with the specified key
    /// </summary>
    /// <param name="key">The key to use for this object</param>
    /// <param name="item">The <see cref="double"/> to add</param>
    public void Add(string key, double item)
    {
      base.Add(key, new JsonNumber(item));
    }

    #endregion

    public JsonTypeCode JsonTypeCode
    {
      get { return JsonTypeCode.Object; }
    }

    /// <summary>
    /// Any JsonNull converts to a null JsonObject reference, so a cast from JsonNull yields null
    /// rather than an object.
    /// </summary>
    public static implicit operator JsonObject (JsonNull value)
    {
      return null;
    }
  }
}
