/*
 * Converts between text and hexadecimal strings through a caller-chosen encoding. ToString turns
 * each pair of hex digits into one byte and decodes the bytes. FromString encodes the text and
 * writes each byte as two uppercase digits, so FromString("A", UTF8) gives "41" and ToString("41",
 * UTF8) gives "A". Empty input returns "" in both directions.
 */
using System;
using System.Text;

namespace Plugin.FileEditor.Support
{
  class Hex
  {
    /// <summary>
    /// Конвертация строки из hex
    /// </summary>
    public static string ToString(string hex, Encoding enc)
    {
      if (hex.Length < 1)
        return "";

      if (hex.Length % 2 != 0)
        throw new Exception("Нечётное кол-во символов");

      byte[] buffer = new byte[hex.Length / 2];
      for (int i = 0; i < buffer.Length; i++)
        buffer[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
      return enc.GetString(buffer);
    }

    public static String FromString(String text, Encoding enc)
    {
      if (text.Length < 1)
        return "";

      Byte[] buffer = enc.GetBytes(text);
      StringBuilder sb = new StringBuilder();
      for (int i = 0; i < buffer.Length; i++)
        sb.Append(String.Format("{0:X2}", buffer[i]));
      return sb.ToString();
    }
  }
}
