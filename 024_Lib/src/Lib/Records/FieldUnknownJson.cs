using System;

namespace Lib.Records
{
	using Json;

	/// <summary>
	/// Unknown yet JSON object field
	/// </summary>
	public class FieldUnknownJson : Field
	{
		/// <summary>
		/// Value
		/// </summary>
		public IJsonType Value { get; set; }

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="typeName">Type name.</param>
		/// <param name="val">Value.</param>
		public FieldUnknownJson(string typeName, IJsonType val) : base(typeName) { Value = val; }


		/// <summary>
		/// Converts a JsonType object into Field according to the converter's type.
		/// </summary>
		/// <param name="json">JSON object.</param>
		/// <returns>Created Field.</returns>
		public static Field FromJson(IJsonType json, string typeName)
		{
			// Keeps the JSON as it is and returns the same instance from ToJson, so changes to it
			// are seen by the caller that passed it in.
			FieldUnknownJson result = new FieldUnknownJson(typeName, json);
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
				return Value;
			}
		}
	}

}
