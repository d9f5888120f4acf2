using System;
using System.IO;
using System.Text;

namespace Plugin.FileEditor.Support
{
  class PathUtils
  {
    public class PathUtilsException : Exception
    {
      public PathUtilsException() 
      { 
      }
    }

    /// <summary>
    /// Only Cyrillic а-я and ё stay literal; every other character, including Latin letters and
    /// digits, counts at its escaped length.
    /// </summary>
    private static bool NeedEncode(char ch)
    {
      char lower_case_char = ch.ToString().ToLower()[0];

      return !((lower_case_char >= 0x430) && (lower_case_char <= 0x44F) || // Русская а-я
               (lower_case_char == 0x451));                                // Русская ё
    }

    /// <summary>
    /// Stops at the first character that would reach max_len and appends "~", so the result can be
    /// one character longer than the counted budget.
    /// </summary>
    private static string Encode(string text, int max_len)
    {
      if (text == null)
        throw new Exception("PathUtils.Encode: text == null");

      if (max_len < 1)
        throw new Exception("Кодирование имени файла: Не могу сократить имя");

      StringBuilder res = new StringBuilder();
      int new_len = 0;
      // Runs over at most max_len characters, since each one adds at least one to new_len.
      for (int i = 0; i < Math.Min(text.Length, max_len); i++)
      {
        if (NeedEncode(text[i]))
        {
          string chr = text[i].ToString();
          string encoded = Uri.EscapeDataString(chr);
          // The test uses >= rather than >, so the encoded length is kept strictly below max_len.
          // With max_len 3, "ab" becomes "a~".
          if (new_len + encoded.Length >= max_len)
            return res.Append("~").ToString();

          new_len += encoded.Length;
          res.Append(encoded);
        }
        else
        {
          ++new_len;
          if (new_len >= max_len)
            return res.Append("~").ToString();

          res.Append(text[i]);
        }
      }

      return res.ToString();
    }

    /// <summary>
    /// Сокращение имени файла.
    /// Количество символов считается с учётом кодирования для веб-страницы:
    /// Русские буквы не кодируются - 1 символ
    /// Прочие символы считаются по длине их кодированного представления
    /// </summary>
    /// <param name="file_name">Полное имя файла/папки</param>
    /// <param name="max_len">Максимальная длина имени файла вместе с расширением</param>
    public static string ShortenFileName(string file_name, int max_len)
    {
      if (max_len < 1)
        throw new Exception("Не положительная макс. длина имени");

      string name = Path.GetFileNameWithoutExtension(file_name);
      string extension = Path.GetExtension(file_name);
      // If the extension is as long as max_len or longer, the budget drops below 1 and Encode
      // throws.
      string short_file_name = Encode(name, max_len - extension.Length);
      return short_file_name + extension;
    }

    /// <summary>
    /// В имени файла не должно быть зарезервированного символа +.
    /// Плюсы на входе должны быть закодированны. Чтоб не вводить пользователя в заблуждение такими символами - меняем их на _.
    /// </summary>
    public static void ReplaceIllegalChars(ref string file_name)
    {
      if (file_name.Length < 1)
        return;

      StringBuilder string_builder = new StringBuilder(file_name.Length);
      for (int i = 0; i < file_name.Length; ++i)
      {
        string lit = file_name[i].ToString();
        // Only '+' is replaced; every other character passes through unchanged.
        string_builder.Append((("+".Contains(lit)) ? "_" : lit));
      }

      file_name = string_builder.ToString();
    }
  }
}
