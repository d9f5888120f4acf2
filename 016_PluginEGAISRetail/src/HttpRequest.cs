/*
 * Static helpers that send a multipart POST upload, a GET or a DELETE through
 * Lib.Net.TorvoviaHttpRequest and return the response body as a string. Each method treats a
 * WebException that carries a response as an ordinary reply and returns that body, so callers
 * cannot tell an HTTP error page from success. Other failures end in null. The shared static
 * timeout applies to every upload, and to GET and DELETE calls made without their own timeout.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace Plugin.EGAISRetail
{
  class HttpRequest
  {
    /// <summary>
    /// Таймаут для всех запросов
    /// </summary>
    public static TimeSpan timeout = new TimeSpan(0, 1, 0);

    /// <summary>
    /// Загружает файл на сервер по НТТР протоколу
    /// </summary>
    /// <returns>Ответный xml</returns>
    public static string UploadFile(string url, string file, string paramName, string contentType)
    {
      // The boundary is made unique per call from the current tick count in hex, which makes it
      // unlikely to appear inside the XML body.
      string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
      byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
      System.Text.Encoding.ASCII.GetBytes("--" + boundary + "\r\n");

      var request = Lib.Net.TorvoviaHttpRequest.Create(url);
      request.Method = "POST";
      request.KeepAlive = true;
      request.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";

      NameValueCollection col = new NameValueCollection();
      col.Add("Accepts-Language", "en-us,en;q=0.5");
      request.Headers.Add(col);

      // The boundary declared here must match the delimiter bytes written to the stream below, or
      // the server cannot split the parts.
      request.ContentType = "multipart/form-data; boundary=" + boundary;

      string formitem = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";
      // The part's file name is always "xml_file"; paramName and contentType come from the caller,
      // and the two-argument overload passes "xml_file" and "multipart/form-data".
      string header = string.Format(formitem, paramName, "xml_file", contentType);
      byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);

      byte[] filebytes = System.Text.Encoding.UTF8.GetBytes(file);
      byte[] trailer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
      // ContentLength is the exact sum of the four byte arrays, so exactly these arrays must be
      // written in full; any added or changed write would make the declared length wrong.
      request.ContentLength = boundarybytes.Length + headerbytes.Length + filebytes.Length + trailer.Length;

      try
      {
        // A failure while opening or writing the request stream, including a timeout, returns null
        // before any response is read.
        using (var dataStream = request.GetRequestStream(timeout))
        {
          dataStream.Write(boundarybytes, 0, boundarybytes.Length);
          dataStream.Write(headerbytes, 0, headerbytes.Length);
          dataStream.Write(filebytes, 0, filebytes.Length);
          dataStream.Write(trailer, 0, trailer.Length);
          dataStream.Close();
        }
      }
      catch (Exception e)
      {
        Lib.Log.WriteInfo("WebResponse IS NULL" + e);
        return null;
      }

      string responseData;
      try
      {
        // The same shared timeout bounds the wait for the response after the body is sent.
        using (var response = request.GetResponse(timeout))
        {
          using (var stream = response.GetResponseStream())
          using (var reader = new StreamReader(stream))
            responseData = reader.ReadToEnd();
        }
      }
      catch (System.Net.WebException w)
      {
        // A WebException that has a response, such as an HTTP error status, yields that response's
        // body; with no response, the access inside this try throws and the method returns null.
        try
        {
          using (var stream = w.Response.GetResponseStream())
          using (var reader = new StreamReader(stream))
            responseData = reader.ReadToEnd();
        }
        catch (Exception e)
        {
          Lib.Log.WriteInfo("WebException IS NULL" + e);
          return null;
        }
      }
      catch (Exception e)
      {
        Lib.Log.WriteInfo("WebResponse IS NULL" + e);
        return null;
      }

      return responseData;
    }

    /// <summary>
    /// Загружает файл на сервер по НТТР протоколу
    /// </summary>
    /// <param name="url">к куда загружать</param>
    /// <param name="file">содержимое файла</param>
    /// <returns>Ответ сервера</returns>
    public static string UploadFile(string url, string file)
    {
      return UploadFile(url, file, "xml_file", "multipart/form-data");
    }

    /// <summary>
    /// HTTP GET запрос
    /// </summary>
    /// <param name="url">Адрес</param>
    /// <param name="timeout">таймаут запроса</param>
    public static string Get(string url, TimeSpan? timeout = null)
    {
      var request = Lib.Net.TorvoviaHttpRequest.Create(url);

      string responseData;
      try
      {
        // An explicit timeout takes precedence, and null falls back to the shared one-minute
        // default.
        using (var response = request.GetResponse(timeout ?? HttpRequest.timeout))
        {
          using (var stream = response.GetResponseStream())
            responseData = new StreamReader(stream).ReadToEnd();
        }
      }
      catch (System.Net.WebException w)
      {
        try
        {
          // As in UploadFile, the body of an error response is returned as if the request had
          // succeeded.
          using (var stream = w.Response.GetResponseStream())
            responseData = new StreamReader(stream).ReadToEnd();
        }
        catch
        {
          return null;
        }
      }
      catch (Exception e)
      {
        Lib.Log.WriteInfo("WebResponse IS NULL" + e);
        return null;
      }

      return responseData;
    }

    /// <summary>
    /// HTTP DELETE запрос
    /// </summary>
    /// <param name="url">Адрес</param>
    /// <param name="timeout">таймаут запроса</param>
    public static string Delete(string url, TimeSpan? timeout = null)
    {
      var request = Lib.Net.TorvoviaHttpRequest.Create(url);
      // All headers set by the factory are removed before the method is switched to DELETE.
      request.Headers.Clear();
      request.Method = "DELETE";

      string responseData;
      try
      {
        // Error responses and failures are handled exactly as in Get.
        using (var response = request.GetResponse(timeout ?? HttpRequest.timeout))
        {
          using (var stream = response.GetResponseStream())
            responseData = new StreamReader(stream).ReadToEnd();
        }
      }
      catch (System.Net.WebException w)
      {
        try
        {
          using (var stream = w.Response.GetResponseStream())
            responseData = new StreamReader(stream).ReadToEnd();
        }
        catch
        {
          return null;
        }
      }
      catch (Exception e)
      {
        Lib.Log.WriteInfo("WebResponse IS NULL" + e);
        return null;
      }

      return responseData;
    }
  }
}
