/*
 * Merges JSON trees in place and pretty-prints JSON text. The two Merge overloads walk the source
 * object or array. They call each other whenever both sides hold a container of the same kind, and
 * they pass every value they insert through CloneOrCopy. CloneOrCopy deep-copies containers by
 * merging them into fresh empty ones, so the three methods form one recursion. FormatJson stands
 * apart: it makes a single character pass that tracks nesting depth and whether it is inside a
 * string literal.
 */
namespace Json
{
	using System;
	using System.Text;

	public class JsonHelper
	{
		/// <summary>
		/// One indentation level that FormatJson writes per nesting depth.
		/// </summary>
		private const string INDENT_STRING = "    ";

		/// <summary>
		/// Merges two objects of JsonTypeCode.Object. Usefull for merging configs. By default values from <paramref name="from"/> overwrite values in <paramref name="to"/>.
		/// </summary>
		/// <param name="preferSource">Keep existing values of <paramref name="to"/>. Set it to False to overwrite them with values from <paramref name="from"/>.</param>
		public static JsonObject Merge(JsonObject to, JsonObject from, bool preferSource = false, bool recursive = true, bool create = true, bool clone = false)
		{
			// Mutates and returns to. With the defaults, to {a:1, b:{x:1}} merged with from {a:2,
			// b:{y:2}, c:3} becomes {a:2, b:{x:1, y:2}, c:3}. With preferSource true it becomes
			// {a:1, b:{x:1, y:2}, c:3}, because existing scalars are kept and only nested
			// containers are merged.
			foreach (var it in from)
			{
				if (!to.ContainsKey(it.Key))
				{
					// Keys absent from to are added only when create is true; otherwise they are
					// skipped.
					if(create == true)
						to.Add(it.Key, CloneOrCopy(it.Value, clone));
					continue;
				}

				if (preferSource == false)
				{
					if (recursive && to[it.Key].JsonTypeCode == JsonTypeCode.Object && it.Value.JsonTypeCode == JsonTypeCode.Object)
					{
						Merge((JsonObject)to[it.Key], (JsonObject)it.Value, preferSource, recursive, create, clone);
						continue;
					}

					if (recursive && to[it.Key].JsonTypeCode == JsonTypeCode.Array && it.Value.JsonTypeCode == JsonTypeCode.Array)
					{
						Merge((JsonArray)to[it.Key], (JsonArray)it.Value, preferSource, recursive, create, clone);
						continue;
					}

					// Reached for scalars, for containers of different kinds, or when recursive is
					// false: the source value replaces the target value.
					to[it.Key] = CloneOrCopy(it.Value, clone);
				}
				else
				{
					// With preferSource true and recursive false, every key that already exists is
					// left untouched.
					if (!recursive)
						continue;

					if (to.ContainsKey(it.Key) && to[it.Key].JsonTypeCode == JsonTypeCode.Object && it.Value.JsonTypeCode == JsonTypeCode.Object)
						Merge((JsonObject)to[it.Key], (JsonObject)it.Value, preferSource, recursive, create, clone);

					if (to.ContainsKey(it.Key) && to[it.Key].JsonTypeCode == JsonTypeCode.Array && it.Value.JsonTypeCode == JsonTypeCode.Array)
						Merge((JsonArray)to[it.Key], (JsonArray)it.Value, preferSource, recursive, create, clone);

				}
			}

			return to;
		}

		/// <summary>
		/// Merges two jsonObjects of JsonTypeCode.Array
		/// </summary>
		public static JsonArray Merge(JsonArray to, JsonArray from, bool preferSource = false, bool recursive = true, bool create = true, bool clone = false)
		{
			// Arrays merge by index. With the defaults, to [1, 2] and from [9, 8, 7] give [9, 8,
			// 7]. With preferSource true they give [1, 2, 7]. With create false the extra index 2
			// is not appended.
			for (var i = 0; i < from.Count; i++)
			{
				// The index is paired with its element so the body can mirror the object overload,
				// with Key standing for the position.
				var it = new { Value = from[i], Key = i };
				if (it.Key >= to.Count)
				{
					if (create == true)
					{
						to.Add(CloneOrCopy(it.Value, clone));
					}
					continue;
				}

				if (preferSource == false)
				{
					if (recursive && to[it.Key].JsonTypeCode == JsonTypeCode.Object && it.Value.JsonTypeCode == JsonTypeCode.Object)
					{
						Merge((JsonObject)to[it.Key], (JsonObject)it.Value, preferSource, recursive, create, clone);
						continue;
					}

					if (recursive && to[it.Key].JsonTypeCode == JsonTypeCode.Array && it.Value.JsonTypeCode == JsonTypeCode.Array)
					{
						Merge((JsonArray)to[it.Key], (JsonArray)it.Value, preferSource, recursive, create, clone);
						continue;
					}

					to[it.Key] = CloneOrCopy(it.Value, clone);
				}
				else
				{
					if (!recursive)
						continue;

					if (to[it.Key] != null && to[it.Key].JsonTypeCode == JsonTypeCode.Object && it.Value.JsonTypeCode == JsonTypeCode.Object)
						Merge((JsonObject)to[it.Key], (JsonObject)it.Value, preferSource, recursive, create, clone);

					if (to[it.Key] != null && to[it.Key].JsonTypeCode == JsonTypeCode.Array && it.Value.JsonTypeCode == JsonTypeCode.Array)
						Merge((JsonArray)to[it.Key], (JsonArray)it.Value, preferSource, recursive, create, clone);

				}
			}

			return to;
		}

		/// <summary>
		/// Clones <item>obj</item> if clone is true, or just returns <item>obj</item> if clone is false.
		/// </summary>
		/// <param name="obj">Object to clone</param>
		/// <param name="clone">Clone if true. If false, obj itself is returned.</param>
		private static IJsonType CloneOrCopy(IJsonType obj, bool clone = false)
		{
			// When clone is false the same instance goes into to, so both trees then share it.
			if (clone == false)
				return obj;

			switch (obj.JsonTypeCode)
			{
				case JsonTypeCode.Null:
					return JsonNull.Null;
				case JsonTypeCode.Boolean:
					return (JsonBoolean)obj == JsonBoolean.True ? JsonBoolean.True : JsonBoolean.False;
				case JsonTypeCode.Number:
					return new JsonNumber(((JsonNumber)obj).Value);
				case JsonTypeCode.String:
					return new JsonString(obj.ToString());
				// Containers are deep-copied by merging into a new empty container with clone set
				// to true, which recurses through every nested value.
				case JsonTypeCode.Object:
					return Merge(new JsonObject(), (JsonObject)obj, false, true, true, true);
				case JsonTypeCode.Array:
					return Merge(new JsonArray(), (JsonArray)obj, false, true, true, true);
				default:
					return JsonNull.Null;
			}
		}

		/// <summary>
		/// Adds line breaks and indentation outside string literals: after each { [ and comma,
		/// before each } ], and a space after each colon. All other characters, including existing
		/// whitespace, are copied unchanged. For {"a":[1,2]} the output lines are {, "a": [, 1,, 2,
		/// ], } at depths 0, 1, 2, 2, 1, 0.
		/// </summary>
		public static string FormatJson(string str)
		{
			var indent = 0;
			var quoted = false;
			var sb = new StringBuilder();
			for (var i = 0; i < str.Length; i++)
			{
				var ch = str[i];
				switch (ch)
				{
					case '{':
					case '[':
						sb.Append(ch);
						if (!quoted)
						{
							sb.AppendLine();
							// The pre-increment raises the depth before indenting, so the line
							// after an opening bracket is one level deeper.
							Extensions.ForEach(Extensions.Range(0, ++indent), sb, INDENT_STRING);
						}
						break;
					case '}':
					case ']':
						if (!quoted)
						{
							sb.AppendLine();
							// The pre-decrement lowers the depth first, so the closing bracket
							// lines up with the line that opened it.
							Extensions.ForEach(Extensions.Range(0, --indent), sb, INDENT_STRING);
						}
						sb.Append(ch);
						break;
					case '"':
						sb.Append(ch);
						bool escaped = false;
						// Counts the backslashes directly before the quote. An odd count means the
						// quote is escaped and string state is unchanged. An even count, such as
						// two backslashes that escape each other, lets the quote open or close the
						// string.
						var index = i;
						while (index > 0 && str[--index] == '\\')
							escaped = !escaped;
						if (!escaped)
							quoted = !quoted;
						break;
					case ',':
						sb.Append(ch);
						if (!quoted)
						{
							sb.AppendLine();
							Extensions.ForEach(Extensions.Range(0, indent), sb, INDENT_STRING);
						}
						break;
					case ':':
						sb.Append(ch);
						if (!quoted)
							sb.Append(" ");
						break;
					default:
						sb.Append(ch);
						break;
				}
			}
			return sb.ToString();
		}
	}
}
