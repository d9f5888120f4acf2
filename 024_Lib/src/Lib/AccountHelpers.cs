using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using Json;
#if !REM_SERVICE
using Microsoft.Win32;
#endif


namespace Lib
{
  /// <summary>
  /// Различные методы для получения информации об аккаунте пользователя или взаимодействия с ним.
  /// </summary>
  public static class AccountHelpers
  {
    /// <summary>
    /// Зашифровать строку для текущего пользователя операционной системы и компьютера
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public static string EncodeString(string data)
    {
      int codeVersion = 0;

      if (codeVersion != 0)
        throw new Exception("Невозможно зашифровтаь данные. Неверный код кодировки.");

      MemoryStream encrypted = new MemoryStream();
      encrypted.WriteByte((byte)(codeVersion));
      encrypted.WriteByte((byte)(0)); // Стуб, чтобы при дальнейшем расширении версии вычисление производилось верно, т.к. необходима сменность типа последнего байта в массиве

      byte[] rawStr = _StringToByteArray(data);
      byte[] encStr = new byte[rawStr.Length];
      byte[] key = _GetKey(codeVersion);

      for (int i = 0; i < encStr.Length; i++)
        rawStr[i] ^= key[i % key.Length];

      for (int i = 0; i < encStr.Length; i++)
        encStr[i] = rawStr[rawStr.Length - 1 - i];

      encrypted.Write(encStr, 0, encStr.Length);

      return _ByteArrayToBase64(encrypted.ToArray());
    }


    /// <summary>
    /// Расшифровать строку для текущего пользователя операционной системы и компьютера
    /// </summary>
    /// <param name="base64Encrypted"></param>
    /// <returns></returns>
    public static string DecodeString(string base64Encrypted)
    {
      byte[] encrypted = _Base64ToByteArray(base64Encrypted);

      int codeVersion = encrypted[0];

      if (codeVersion != 0)
        throw new Exception("Невозможно расшифорвать данные. Неверный код кодировки.");

      byte[] rawStr = new byte[encrypted.Length - 2];
      byte[] key = _GetKey(codeVersion);

      for (int i = 0; i < rawStr.Length; i++)
        rawStr[i] = encrypted[encrypted.Length - 1 - i];

      for (int i = 0; i < rawStr.Length; i++)
        rawStr[i] ^= key[i % key.Length];      

      return _ByteArrayToString(rawStr);
    }

    /// <summary>
    /// Получить причину 500 ошибки по сформированному в результате запроса WebException
    /// </summary>
    public static ReasonsFor500WebException GetReasonFor500BLResponse(WebException wex) {
      string errorGuid = _GetErrorGuidFrom500BLResponse(wex);
      if (String.IsNullOrEmpty(errorGuid)) {
        return ReasonsFor500WebException.NoErrorGUIDDetected;
      }
      switch (errorGuid.ToUpperInvariant())
      {
        case "{96E2117A-F55E-11E4-995C-74D4358824C7}":
          return ReasonsFor500WebException.BadUAK;          
        case "{B4975830-374A-42E2-9644-7CD02025B93E}":
          return ReasonsFor500WebException.UserBanned;
        case "{8CE58748-2C3C-4FB4-9096-D3B6DF8D8577}":
          return ReasonsFor500WebException.AccessDeniedByIP;          
        case "{9860C514-0654-41FD-954A-596D1B6F1B99}":
          return ReasonsFor500WebException.UserUnauthorized;
      }
      return ReasonsFor500WebException.NoErrorGUIDDetected;
    }


    /// <summary>
    /// Конвертировать байты в строку base64
    /// </summary>
    /// <param name="src"></param>
    /// <returns></returns>
    private static string _ByteArrayToBase64(byte[] src)
    {
      return Convert.ToBase64String(src);
    }


    /// <summary>
    /// Конвертировать строку base64 в байты.
    /// </summary>
    /// <param name="base64"></param>
    /// <returns></returns>
    private static byte[] _Base64ToByteArray(string base64)
    {
      byte[] res = Convert.FromBase64String(base64);

      return res;
    }


    /// <summary>
    /// Конвертировать в строку юникода
    /// </summary>
    /// <param name="unicodeStr"></param>
    /// <returns></returns>
    private static string _ByteArrayToString(byte[] unicodeStr)
    {
      return Encoding.Unicode.GetString(unicodeStr);
    }


    /// <summary>
    /// Конвертировать в байты юникода
    /// </summary>
    /// <param name="unicodeStr"></param>
    /// <returns></returns>
    private static byte[] _StringToByteArray(string unicodeStr)
    {
      return Encoding.Unicode.GetBytes(unicodeStr);
    }


    /// <summary>
    /// Получить ключ для текущего аккаунта
    /// </summary>
    /// <param name="codeVersion">Версия кода, для которого подбирается ключ</param>
    /// <returns></returns>
    private static byte[] _GetKey(int codeVersion)
    {
      if (codeVersion == 0)
      {
        byte[] key = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18 };
        byte[] machineName = Encoding.UTF8.GetBytes(Environment.MachineName);
        byte[] userName = Encoding.UTF8.GetBytes(Environment.UserName);

        for (int i = 0; i < key.Length; i++)
          key[i] = (byte)((key[i] + machineName[i % machineName.Length] * userName[i % userName.Length]) % 255);

        return key;
      }
      else
      {
        return new byte[1];
      }      
    }

    /// <summary>
    /// Возвращает GUID ошибки из тела 500 ответа БЛ
    /// </summary>
    private static string _GetErrorGuidFrom500BLResponse(WebException wex)
    {
      try
      {
        HttpWebResponse httpResponse = (HttpWebResponse)wex.Response;
        if (httpResponse == null || httpResponse.StatusCode != HttpStatusCode.InternalServerError)
        {
          Log.WriteDebug("WebResponse в WebException отсутствует либо статус-код не InternalServerError");
          return String.Empty;
        }
        Encoding encoding = String.IsNullOrEmpty(httpResponse.CharacterSet) ? Encoding.UTF8 : Encoding.GetEncoding(httpResponse.CharacterSet);
        String responseContent;
        using (StreamReader sr = new StreamReader(httpResponse.GetResponseStream(),
                                                      encoding))
          responseContent = sr.ReadToEnd();

        JsonObject res = JsonConvert.Deserialize<JsonObject>(responseContent);
        var err = (JsonObject)res["error"];
        var data = (JsonObject)err["data"];
        var guid = (JsonString)data["classid"];
        Log.WriteDebug(" В 500 ошибке взяли GUID: "+guid.Value);
        return guid.Value;
      }
      catch (Exception ex)
      {
        Log.WriteError("Ответ БЛ не распознан. Исключение: "+ex);
        return String.Empty;
      }
    }    
  }
}
