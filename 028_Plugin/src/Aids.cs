/*
 * Shared helpers for the plugin. They free native memory returned by the crypto library, turn its
 * error text into logged exceptions, and download files, send POST requests and run processes.
 * They also read, write and delete files, show a save dialog and load a JSON config. Most I/O
 * helpers log an event on entry, catch exceptions, log them and return false instead of throwing.
 * ThrowLastError and ThrowError are the exception: they always throw PluginException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Json;
using Lib.Nets;

namespace Plugin {
   internal class Aids
   {
      /// <summary>
      /// Mutable holder for two values; both fields can be reassigned after construction.
      /// </summary>
      public class Pair<T1, T2>
      {
         public T1 First;
         public T2 Second;

         public Pair(T1 first, T2 second)
         {
            First = first;
            Second = second;
         }
      }

      public static CertificateCache certificateCache = new CertificateCache();

      /// <summary>
      /// Pointer size of the running process, 4 or 8, for stepping through native pointer arrays.
      /// </summary>
      public static int PtrSize = Marshal.SizeOf(typeof(IntPtr));
      /// <summary>
      /// Always 4, the size of a uint, whatever the process bitness.
      /// </summary>
      public static int PtrSizeInt = Marshal.SizeOf(typeof(uint));

      /// <summary>
      /// Folder of the executing assembly; CodeBase is a URI, so LocalPath turns it into a
      /// file-system path before the directory is taken.
      /// </summary>
      public static string DllPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
      public static Version DllVersion = Assembly.GetExecutingAssembly().GetName().Version;

      public static class Global
      {
         public static string LastErrorText;
      }

      #region Dll attributes

      [DllImport("torvovia-crypto-c.dll")]
      public static extern void C_FreeArrayArray(IntPtr arr, int size);

      [DllImport("torvovia-crypto-c.dll")]
      public static extern void C_FreeArray(IntPtr arr);

      [DllImport("torvovia-crypto-c.dll")]
      public static extern void C_FreePtr(IntPtr ptr);

      [DllImport("torvovia-crypto-c.dll")]
      private static extern IntPtr C_LastErrorText();

      #endregion

      /// <summary>
      /// Deep copy by serializing to text and parsing it back, so the result shares no nested
      /// objects with the source.
      /// </summary>
      public static JsonObject copyJsonObject(JsonObject toCopy)
      {
         return JsonConvert.Deserialize<JsonObject>(JsonConvert.Serialize(toCopy));
      }

      /// <summary>
      /// Reads a 32-bit native int and frees the pointer, so callers must not touch ptr afterwards;
      /// any nonzero value gives true.
      /// </summary>
      public static bool getBool(IntPtr ptr)
      {
         int res = Marshal.ReadInt32(ptr);
         C_FreePtr(ptr);

         return res != 0;
      }

      public static int BoolToInt(bool b)
      {
         if (b)
            return 1;
         return 0;
      }

      /// <summary>
      /// Copies the native UTF-16 error string into a managed string before freeing the native
      /// buffer; the order matters because the text is gone once freed.
      /// </summary>
      public static string CryptoLastErrorText()
      {
         IntPtr ptr = C_LastErrorText();
         string result = Marshal.PtrToStringUni(ptr);
         C_FreePtr(ptr);
         return result;
      }

      /// <summary>
      /// Never returns normally: joins the caller's text and the native error text with a space,
      /// stores it in Global.LastErrorText, then logs and throws.
      /// </summary>
      public static void ThrowLastError(string err_text)
      {
         string crypt_error = CryptoLastErrorText();
         Global.LastErrorText =  err_text + " " + crypt_error;
         ThrowError(Global.LastErrorText);
      }

      public static void ThrowError(string err_text)
      {
         Logger.LogError(err_text);
         throw new PluginException(err_text, "");
      }

      /// <summary>
      /// Returns false on any download failure after logging the message; the caller does not see
      /// the exception.
      /// </summary>
      public static bool DownloadFile(string url, string path)
      {
         Logger.LogEvent("Aids::DownloadFile");
         TorvoviaWebClient wc = new TorvoviaWebClient();
         try
         {
            Logger.LogEvent("Aids::DownloadFile/Lib::Nets::TorvoviaWebClient::DownloadFile");
            wc.DownloadFile(url, path);
            return true;
         }
         catch (Exception e)
         {
            Logger.LogError("Aids::DownloadFile/" + e.Message);
         }

         return false;
      }

      /// <summary>
      /// On failure, response stays null and false is returned; on success, response holds the
      /// server's reply body.
      /// </summary>
      public static bool SendPOSTRequest(byte[] request, string url, string content_type, out byte[] response)
      {
         Logger.LogEvent("Aids::SendPOSTRequest");
         response = null;

         TorvoviaWebClient wc = new TorvoviaWebClient();
         wc.Headers["Content-Type"] = content_type;

         try
         {
            Logger.LogEvent("Aids::SendPOSTRequest/Lib::Nets::TorvoviaWebClient::UploadData " + url);
            response = wc.UploadData(url, request);
         }
         catch (Exception e)
         {
            Logger.LogError("Aids::SendPOSTRequest/" + e.Message);
            return false;
         }

         Logger.LogEvent("Aids::SendPOSTRequest/finish");
         return true;
      }

      /// <summary>
      /// Blocks until the started process exits and reports success only for exit code 0; a start
      /// failure is logged and gives false.
      /// </summary>
      public static bool ExecProcess(string file_path, string param)
      {
         Logger.LogEvent("Aids::ExecProcess");

         try
         {
            Logger.LogEvent("Aids::ExecProcess/Process::Start");
            Process process = Process.Start(file_path, param);
            Logger.LogEvent("Aids::ExecProcess/Process::WaitForExit");
            process.WaitForExit();
            return process.ExitCode == 0;
         }
         catch (Exception e)
         {
            Logger.LogError("Aids::ExecProcess/" + e.Message);
            return false;
         }
      }

      /// <summary>
      /// Recursive delete; a missing folder is silently ignored.
      /// </summary>
      public static void DeleteFolder(string folder)
      {
         Logger.LogEvent("Aids::DeleteFolder");
         if (Directory.Exists(folder))
            Directory.Delete(folder, true);
      }

      public static void DeleteFile(string file)
      {
         Logger.LogEvent("Aids::DeleteFile");
         if (File.Exists(file))
            File.Delete(file);
      }

      /// <summary>
      /// Serializes display of save dialogs so threads calling SaveFile show at most one at a time.
      /// </summary>
      private static object locker = new object();
      public static bool SaveFile(string file_name, byte[] data, string extension)
      {
         Logger.LogEvent("Aids::SaveFile");

         SaveFileDialog fd = new SaveFileDialog();
         Logger.LogEvent("Aids::SaveFile/GetValidFileName");
         fd.FileName = GetValidFileName(file_name);
         // The extension is expected with its leading dot: ".pdf" yields "*.pdf", while "pdf"
         // would yield "*pdf".
         fd.Filter = extension + " files (*" + extension + ")|*" + extension + "|All files (*.*)|*.*";

         Logger.LogEvent("Aids::SaveFile/lock");
         lock (locker)
         {
            // A cancelled or closed dialog returns false without writing anything.
            if (fd.ShowDialog() != DialogResult.OK)
               return false;
         }

         Logger.LogEvent("Aids::SaveFile/SaveData");
         return SaveData(fd.FileName, data);
      }

      /// <summary>
      /// FileMode.Create overwrites an existing file. Opening is in its own try so a failed open
      /// returns before there is a stream to close.
      /// </summary>
      public static bool SaveData(string full_path, byte[] data)
      {
         Logger.LogEvent("Aids::SaveData");

         FileStream outStream;
         try
         {
            Logger.LogEvent("Aids::SaveData/FileStream::FileStream");
            outStream = new FileStream(full_path, FileMode.Create, FileAccess.Write);
         }
         catch (Exception e)
         {
            Logger.LogError("Aids::SaveData/" + e.Message);
            return false;
         }

         bool result = false;
         try
         {
            Logger.LogEvent("Aids::SaveData/FileStream::Write");
            outStream.Write(data, 0, data.Length);
            result = true;
         }
         catch (Exception e)
         {
            Logger.LogError("Aids::SaveData/" + e.Message);
         }
         finally
         {
            // Runs whether or not Write threw, so the handle is released on both paths.
            outStream.Close();
         }

         return result;
      }

      /// <summary>
      /// On success, data is replaced by a new array sized to the file; if opening fails, data is
      /// left unchanged.
      /// </summary>
      public static bool ReadDataFromFile(string file_path, ref byte[] data)
      {
         Logger.LogEvent("Aids::ReadDataFromFile");

         FileStream inStream;
         try
         {
            Logger.LogEvent("Aids::ReadDataFromFile/FileStream::FileStream");
            inStream = new FileStream(file_path, FileMode.Open, FileAccess.Read);
         }
         catch (Exception e)
         {
            Logger.LogError("Aids::ReadDataFromFile/" + e);
            return false;
         }

         bool result = false;
         try
         {
            int file_length = (int)inStream.Length;
            data = new byte[file_length];

            int position = 0;
            int read;
            Logger.LogEvent("Aids::ReadDataFromFile/FileStream::Read");
            // Read may return fewer bytes than asked, so the loop keeps filling from position
            // until Read returns 0.
            while ((read = inStream.Read(data, position, file_length - position)) > 0)
            {
               position += read;
            }

            result = true;
         }
         catch (Exception e)
         {
            Logger.LogError("Aids::ReadDataFromFile/" + e.Message);
         }
         finally
         {
            inStream.Close();
         }

         return result;
      }

      /// <summary>
      /// A missing file or text not starting with '{' (including leading whitespace) gives an empty
      /// object. Malformed JSON after a '{' is not caught here, so the parser's exception reaches
      /// the caller.
      /// </summary>
      public static JsonObject ParseConfFile(string confFile)
      {
         if (!File.Exists(confFile))
            return new JsonObject();

         string confText = File.ReadAllText(confFile);

         if (confText.Length == 0 || confText[0] != '{')//не json формат
            return new JsonObject();

         return JsonConvert.Deserialize<JsonObject>(confText);
      }

      /// <summary>
      /// Spaces become underscores and the nine listed characters are dropped. For example, "a
      /// b:c.txt" becomes "a_bc.txt", and an empty name stays empty.
      /// </summary>
      public static string GetValidFileName(string file_name)
      {
         Logger.LogEvent("Aids::GetValidFileName");
         char[] invalidFileNameChars = new char[] {
                                                     '\\',
                                                     '/',
                                                     ':',
                                                     '*',
                                                     '?',
                                                     '"',
                                                     '<',
                                                     '>',
                                                     '|'
                                                   };
         string valid_file_name = "";
         for (int i = 0; i < file_name.Length; i++)
         {
            if (file_name[i] == ' ')
               valid_file_name += "_";
            else
            {
               if (Array.IndexOf(invalidFileNameChars, file_name[i]) < 0)
                  valid_file_name = valid_file_name + file_name[i];
            }
         }
         return valid_file_name;
      }
   }
}
