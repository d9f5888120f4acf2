/*
 * Sends retail cheques to an EGAIS UTM and checks whether a UTM endpoint answers and belongs to
 * the expected FSRAR address. ChequeToUtm passes the cheque head and positions to the remote
 * method EGAIS.BuildCheque, using the cloud and session captured by the constructor. It validates
 * the returned Host, Port, FSRAR and Cheque1 fields and hands them to SendFileToUtm, which posts
 * the XML to the UTM through HttpRequest.UploadFile. CheckUtm does not call the remote method: it
 * pings the given URL and reports a UtmStatus code and message in a JSON object rather than
 * throwing on network failure.
 */
using Json;
using Lib;
using Lib.Records;
using System;
using System.Text.RegularExpressions;

namespace Plugin.EGAISRetail
{
  /// <summary>
  /// The numeric values are what CheckUtm writes to the "code" field of its result, so changing
  /// them changes what callers receive.
  /// </summary>
  public enum UtmStatus
  {
    /// <summary>
    /// УТМ доступна и корректна
    /// </summary>
    Correct = 0,
    /// <summary>
    /// фсрар адрес не совпадает с указащным в УТМ
    /// </summary>
    IncorrectFsrar = 1,
    /// <summary>
    /// Не удалось соединиться c УТМ
    /// </summary>
    Unavailable = 2,
    /// <summary>
    /// Некорректный адрес
    /// </summary>
    IncorrectAddress = 3
  }

  /// <summary>
  /// Плагин алкогольной декларации
  /// </summary>
  public class EgaisRetail : ISBISPlugin
  {
    /// <summary>
    /// Both values are read once in the constructor and passed unchanged to every EGAIS.BuildCheque
    /// call.
    /// </summary>
    private readonly string _cloud;
    private readonly string _session;

    /// <summary>
    /// Конструктор плагина алкогольной декларации
    /// </summary>
    public EgaisRetail(JsonObject Params)
    {
      IJsonType cloud;
      // Both keys are required and a missing one stops construction with ArgumentException; a
      // present value of any JSON type is accepted and turned into a string below.
      if (!Params.TryGetValue("cloud", out cloud))
        throw new ArgumentException("Не задано значение cloud");

      IJsonType session;
      if (!Params.TryGetValue("session", out session))
        throw new ArgumentException("Не задано значение session");

      _cloud = cloud.ToString();
      _session = session.ToString();
    }

    /// <summary>
    /// !!! WARNING !!! ТОЛЬКО КАССОВЫЙ ЧЕК
    /// Отправляет информацию о выручке в УТМ
    /// </summary>
    /// <param name="head">Шапка документа</param>
    /// <param name="positions">Массив позиций</param>
    public string ChequeToUtm(
      JsonObject head,
      JsonArray positions)
    {
      Log.WriteInfo(String.Format("Отправка чека в УТМ, head={0}, positions={1}",
        Json.JsonConvert.Serialize(head, false),
        Json.JsonConvert.Serialize(positions, false)));

      var cloud = _cloud;
      var session = _session;

      JsonObject inputParameters = new JsonObject();

      inputParameters.Add("Warehouse", head["warehouse"]);
      inputParameters.Add("Kassa", head["numberCashbox"]);
      inputParameters.Add("Shift", head["numberShift"]);
      inputParameters.Add("Number", head["numberCheque"]);
      inputParameters.Add("DateTime", head["dateTime"]);
      // PositionList is sent as a JSON string rather than a nested array, so the positions are
      // serialized again here after being logged above.
      inputParameters.Add("PositionList", Json.JsonConvert.Serialize(positions, false));

      IJsonType outputParameters;
      try
      {
        Log.WriteInfo(String.Format("Вызов метода EGAIS.BuildCheque с параметрами {0} ...", Json.JsonConvert.Serialize(inputParameters, false)));
        outputParameters = NetHelper.CallBLObject(cloud, session, "EGAIS.BuildCheque", inputParameters);
        Log.WriteInfo(String.Format("Получен результат вызова метода: {0}.", Json.JsonConvert.Serialize(outputParameters, false)));
      }
      catch (BLObjectException blEx)
      {
        // Only errors raised by the remote method are rewrapped, with the code CHEQUE_BL_ERROR;
        // any other exception from the call propagates unchanged.
        throw new TorvoviaException(blEx.BlErrorMessage, "CHEQUE_BL_ERROR");
      }

      var result = Record.FromJson(outputParameters);

      // The reply must carry a UTM host with a nonzero port, the organisation's FSRAR and the
      // generated cheque XML in Cheque1; each missing piece raises its own TorvoviaException with
      // an empty code.
      if (String.IsNullOrEmpty(result.GetString("Host")) || result.GetInteger("Port") == 0)
        throw new TorvoviaException("Не удалось получить адрес УТМ", "");
      if (String.IsNullOrEmpty(result.GetString("FSRAR")))
        throw new TorvoviaException("Не удалось получить ФСРАР организации", "");
      if (String.IsNullOrEmpty(result.GetString("Cheque1")))
        throw new TorvoviaException("Не удалось сгенерировать чек", "");

      return SendFileToUtm(result.GetString("Host") + ":" + result.GetInteger("Port"), result.GetString("FSRAR"), result.GetString("Cheque1"));
    }

    /// <summary>
    /// Отправляет выгруженный файл в УТМ
    /// </summary>
    /// <param name="url">Адрес УТМ</param>
    /// <param name="fsrar">ФСРАР адрес</param>
    /// <param name="xml">xml файл</param>
    private string SendFileToUtm(string url, string fsrar, string xml)
    {
      Log.WriteInfo( String.Format("Отправка в УТМ с ФСРАР '{0}' по адресу '{1}' xml файла:\n{2}", fsrar, url, xml));

      if (String.IsNullOrEmpty(url))
        throw new ArgumentException("Не задано значение url");

      if (String.IsNullOrEmpty(fsrar))
        throw new ArgumentException("Не задано значение fsrar");

      if (String.IsNullOrEmpty(xml))
        throw new ArgumentException("Не задано значение xml");

      var uri = new Uri(new Uri(url), "xml");

      Log.WriteInfo("Начало отправки файла в УТМ...");
      var response = HttpRequest.UploadFile(uri.ToString(), xml);
      Log.WriteInfo("Файл отправлен в УТМ.");
      // UploadFile returns null on transport failure but returns the body of HTTP error responses,
      // so only transport failure becomes an exception here; otherwise the raw UTM reply text goes
      // back to the caller.
      if (response == null)
      {
        Log.WriteInfo("Не удалось отправить файл в УТМ");
        throw new TorvoviaException("Не удалось отправить файл в УТМ", "");
      }

      return response;
    }

    /// <summary>
    /// Проверяет доступность и корректность УТМ
    /// </summary>
    /// <param name="url">Адрес УТМ</param>
    /// <param name="fsrar">ФСРАР адрес</param>
    public JsonObject CheckUtm(String url, String fsrar)
    {
      Log.WriteInfo(String.Format("Проверка доступности и корректности УТМ с ФСРАР '{0}' по адресу '{1}'", fsrar, url));

      if (String.IsNullOrEmpty(url))
        throw new ArgumentException("Не задано значение url");
      if (String.IsNullOrEmpty(fsrar))
        throw new ArgumentException("Не задано значение fsrar");

      var result = new JsonObject();

      try
      {
        Log.WriteInfo("Пинг УТМ...");
        // A one-second timeout keeps the check short, and any exception escaping the request is
        // reported below as Unavailable with the full exception text.
        var response = HttpRequest.Get(url, new TimeSpan(0, 0, 1));
        Log.WriteInfo("Результат пинга получен.");

        if (response == null)
        {
          result.Add("code", (int)UtmStatus.Unavailable);
          result.Add("message", "Не удалось получить ответ от УТМ");
        }
        else
        {
          // The lookbehind captures only the digits after the marker, so a reply containing
          // "FSRAR-RSA-1234" yields "1234"; with no match, ToString gives an empty string.
          var checkFsrar = Regex.Match(response, @"(?<=FSRAR-RSA-)(\d+)").ToString();
          var ping = Regex.Match(response, @"FSRAR-RSA-").ToString();
          // The marker test comes first, so a reply without it is reported as an incorrect address
          // even though the FSRAR comparison would also fail.
          if (ping == "")
          {
            result.Add("code", (int)UtmStatus.IncorrectAddress);
            result.Add("message", String.Format("Адрес УТМ '{0}' некорректный", url));
          }
          else if (fsrar != checkFsrar)
          {
            // The comparison is exact string equality against the first match, so leading zeros or
            // spaces in fsrar count as a mismatch.
            result.Add("code", (int)UtmStatus.IncorrectFsrar);
            result.Add("message", String.Format("ФСРАР УТМ '{0}' не совпадает с ожидаемым '{1}'", checkFsrar, fsrar));
          }
          else
          {
            result.Add("code", (int)UtmStatus.Correct);
            result.Add("message", "");
          }
        }
      }
      catch (Exception err)
      {
        result.Add("code", (int)UtmStatus.Unavailable);
        result.Add("message", err.ToString());
      }

      return result;
    }
  }
}
