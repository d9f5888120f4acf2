using System;
using System.Collections.Generic;
using System.Text;

namespace NormeVio.Common
{
    public static class StringHelper
    {
        /// <summary>
        /// Replaces only the first occurrence: ("A\A\b", "A\", "C\") gives "C\A\b".
        /// </summary>
        public static string ReplaceFirst(string text, string search, string replace)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(search))
                return text;
            int index = text.IndexOf(search, StringComparison.Ordinal);
            return index < 0 ? text : text.Substring(0, index) + replace + text.Substring(index + search.Length);
        }

        /// <summary>
        /// True when the text starts with any of the prefixes, ignoring case as Windows paths do.
        /// </summary>
        public static bool StartsWith(string text, IEnumerable<string> prefixes)
        {
            if (text == null)
                return false;
            foreach (string prefix in prefixes)
                if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Two lower-case hex digits a byte: {0x0a, 0xff} gives "0aff".
        /// </summary>
        public static string ConvertBytesToHexStringOfBytes(byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                builder.Append(b.ToString("x2"));
            return builder.ToString();
        }
    }

    /// <summary>
    /// Orders strings from the shortest to the longest.
    /// </summary>
    public class CompareByLength : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            return (x == null ? 0 : x.Length).CompareTo(y == null ? 0 : y.Length);
        }
    }

    public static class EncodeHelper
    {
        /// <summary>
        /// UTF-16LE bytes, as the overlay handlers read the shared memory back
        /// (Marshal.PtrToStringUni).
        /// </summary>
        public static byte[] GetBytesFromUnicodeString(string text)
        {
            return Encoding.Unicode.GetBytes(text);
        }
    }
}
