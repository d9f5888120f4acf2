/*
 * Finds the Windows shell icon for a file extension and appends it, as base64 PNG, to the caller's
 * StringBuilder. GetIcon follows the registry chain: the extension key's default value names a
 * type key, and that key's DefaultIcon default value gives "path,index". ExtractIconInfo splits
 * that value, the private GetIcon extracts the small icon with ExtractIconEx, and EncodeIcon
 * converts it. Any missing step returns false with nothing appended. The finally block destroys
 * the native icon handle and closes every registry key that was opened.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace Plugin.FileEditor.Support
{
  class IconReader
  {
    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    static extern uint ExtractIconEx(string szFileName, int nIconIndex, IntPtr[] phiconLarge, IntPtr[] phiconSmall, uint nIcons);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    extern static bool DestroyIcon(IntPtr handle);

    /// <summary>
    /// Holds the icon source file path and icon index parsed from a DefaultIcon value.
    /// </summary>
    class IconInfo
    {
      public string AppName;
      public int IconIndex;
      public IconInfo(string app_name, int icon_index)
      {
        AppName = app_name;
        IconIndex = icon_index;
      }
    }

    public static bool GetIcon(string extension, StringBuilder string_builder)
    {
      // если расширение пришло без "." - добавляем
      if (!extension.StartsWith("."))
        extension = "." + extension;

      // Открываем ветку реестра, описывающую расширение
      RegistryKey extension_key = Registry.ClassesRoot.OpenSubKey(extension);
      RegistryKey extension_type_key = null;
      RegistryKey def_icon_key = null;
      System.Drawing.Icon icon = null;
      // This return comes before the try, since no key is open yet that would need closing.
      if (extension_key == null)
        return false;

      try
      {
        // Выясняем её описательное значение
        object extension_description = extension_key.GetValue("");
        if (extension_description == null)
          return false;

        extension_type_key = Registry.ClassesRoot.OpenSubKey(extension_description.ToString());
        if (extension_type_key == null)
          return false;

        // Ищем ключ DefaultIcon
        def_icon_key = extension_type_key.OpenSubKey("DefaultIcon");
        if (def_icon_key == null)
          return false;

        //Выясняем, где находится иконка
        object def_icon_value = def_icon_key.GetValue("");
        if (def_icon_value == null)
          return false;

        IconInfo info;
        // info stays null when the value is not in "path,index" form.
        ExtractIconInfo(out info, def_icon_value.ToString());
        if (info == null)
          return false;

        icon = GetIcon(info);
        if (icon == null)
          return false;

        EncodeIcon(icon, string_builder);
      }
      finally
      {
        // An Icon made by Icon.FromHandle does not own its native handle, so the handle returned
        // by ExtractIconEx is released here.
        if (icon != null)
          DestroyIcon(icon.Handle);

        if (def_icon_key != null)
          def_icon_key.Close();

        if (extension_type_key != null)
          extension_type_key.Close();

        // extension_key is non-null at this point, because the null case returned before the try.
        extension_key.Close();
      }

      return true;
    }

    private static void EncodeIcon(Icon icon, StringBuilder string_builder)
    {
      Stream st = new MemoryStream();

      // The icon is drawn to a bitmap so that it can be saved as PNG.
      icon.ToBitmap().Save(st, ImageFormat.Png);
      // The stream is rewound, because saving leaves the position at the end and the read would
      // otherwise return no bytes.
      st.Seek(0, SeekOrigin.Begin);
      byte[] data;
      using (BinaryReader r = new BinaryReader(st))
      {
        if (st.Length > Int32.MaxValue)
          return;

        data = r.ReadBytes((int)st.Length);
      }

      string_builder.Append(Convert.ToBase64String(data));
    }

    private static Icon GetIcon(IconInfo icon_info)
    {
      IntPtr[] ptr = new IntPtr[1];
      // No array is passed for the large icon, and one small icon is requested. Any count other
      // than 1 is treated as failure.
      if (ExtractIconEx(icon_info.AppName, icon_info.IconIndex, null, ptr, 1) != 1)
        return null;

      System.Drawing.Icon icon = Icon.FromHandle(ptr[0]);
      return icon;
    }

    private static void ExtractIconInfo(out IconInfo result, string def_icon_value)
    {
      result = null;
      if (def_icon_value == null)
        return;

      // For example, "\"C:\\x\\app.exe\",1" splits into a quoted path and "1", which yields the
      // path without quotes and index 1. A value with no comma or with several commas gives null.
      string[] splitted = def_icon_value.Split(new char[] { ',' });
      if (splitted.Length != 2)
        return;

      splitted[0] = splitted[0].Replace("\"", "");

      int icon_index;
      // TryParse with default styles accepts surrounding spaces, so "app.exe, 0" still parses.
      if (!Int32.TryParse(splitted[1], out icon_index))
        return;

      result = new IconInfo(splitted[0], icon_index);
    }
  }
}
