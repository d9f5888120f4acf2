using System;

namespace Lib.Records
{
	using Json;

	/// <summary>
	/// UUID (Guid) field.
	/// </summary>
	internal class FieldUUID : Field
	{
		/// <summary>
		/// Value
		/// </summary>
		public string Value { get; set; }

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="val">Value. String in UUID format.</param>
		public FieldUUID(string val) : base("UUID") { Value = val; }


		/// <summary>
		/// Converts a JsonType object into Field according to the converter's type.
		/// </summary>
		/// <param name="json">JSON object.</param>
		/// <returns>Created Field.</returns>
		public static FieldUUID FromJson(IJsonType json)
		{
			// Any non-string JSON value, null included, yields a null Value, which ToJson writes
			// back as JSON null.
			string uuid = json is JsonString ? ((JsonString)json).Value : null;
			FieldUUID result = new FieldUUID(uuid);
			return result;
		}

		/// <summary>
		/// Conversion to JsonType object.
		/// </summary>
		/// <returns>JSON object.</returns>
		public override IJsonType ToJson()
		{
			lock (Sync)
			{
				if (Value == null)
					return JsonNull.Null;
				else
					return new JsonString(Value);
			}
		}
	}

}
