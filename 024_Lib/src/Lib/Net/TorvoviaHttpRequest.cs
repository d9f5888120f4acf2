using System;
using System.Net;
using System.IO;
using System.Net.Cache;
using System.Threading;
using System.Reflection;

namespace Lib.Net
{
  public class TorvoviaHttpRequest
  {
    private HttpWebRequest      _HttpWebRequest;

    private TorvoviaHttpRequest(Uri requestUri)
    {
      // The "as" cast yields null for a URI whose scheme does not create an HttpWebRequest, such
      // as file or ftp, and the next line then throws.
      _HttpWebRequest = WebRequest.Create(requestUri) as HttpWebRequest;
      if (_HttpWebRequest == null)
        throw new NullReferenceException("TorvoviaHttpRequest constructor: can't create instance of HttpWebRequest");

      _HttpWebRequest.Proxy = WebRequest.DefaultWebProxy;
      // Defaults: redirects are not followed, and request bodies are not buffered. Without
      // buffering, HttpWebRequest generally needs ContentLength or SendChunked set before the body
      // is written.
      AllowAutoRedirect = false;
      AllowWriteStreamBuffering = false;
      try
      {
        // A failure to build the User-Agent is only logged; the request stays usable with the
        // framework default.
        UserAgent = Helpers.TorvoviaPluginUserAgent();
      }
      catch (Exception ex)
      {
        Log.WriteWarning("TorvoviaHttpRequest set default User-Agent error: " + ex);
      }
    }

    /// <summary>
    ///     Gets or sets the method for the request.
    /// </summary>
    public string Method
    {
      get { return _HttpWebRequest.Method; }
      set { _HttpWebRequest.Method = value; }
    }
    
    /// <summary>
    ///     Gets the original Uniform Resource Identifier (URI) of the request.
    /// </summary>
    public Uri RequestUri
    {
      get { return _HttpWebRequest.RequestUri; }
    }

    /// <summary>
    ///     Gets or sets the value of the System.Net.HttpRequestHeader.ContentType HTTP header.
    /// </summary>
    public string ContentType
    {
      get { return _HttpWebRequest.ContentType; }
      set { _HttpWebRequest.ContentType = value; }
    }

    /// <summary>
    ///     Gets or sets the Content-length HTTP header.
    /// </summary>
    public long ContentLength
    {
      get { return _HttpWebRequest.ContentLength; }
      set { _HttpWebRequest.ContentLength = value; }
    }
    
    /// <summary>
    ///     Gets or sets the value of the UserAgent HTTP header.
    /// </summary>
    public string UserAgent
    {
      get { return _HttpWebRequest.UserAgent; }
      set { _HttpWebRequest.UserAgent = value; }
    }

    /// <summary>
    ///     Gets or sets the value of the Accept HTTP header.
    /// </summary>
    public string Accept
    {
      get { return _HttpWebRequest.Accept; }
      set { _HttpWebRequest.Accept = value; }
    }

    /// <summary>
    ///     Gets or sets the value of the Referer HTTP header.
    /// </summary>
    public string Referer
    {
      get { return _HttpWebRequest.Referer; }
      set { _HttpWebRequest.Referer = value; }
    }

    /// <summary>
    ///     Gets or sets a Boolean value that specifies whether to make a persistent connection 
    ///     to the Internet resource.
    /// </summary>
    public bool KeepAlive
    {
      get { return _HttpWebRequest.KeepAlive; }
      set { _HttpWebRequest.KeepAlive = value; }
    }


    /// <summary>
    ///     Gets or sets a value indicating whether the request should follow redirection responses.
    /// </summary>
    public bool AllowAutoRedirect
    {
      get { return _HttpWebRequest.AllowAutoRedirect; }
      set { _HttpWebRequest.AllowAutoRedirect = value; }
    }

    /// <summary>
    ///     Gets or sets the time-out value in milliseconds for the System.Net.HttpWebRequest.GetResponse() 
    ///     and System.Net.HttpWebRequest.GetRequestStream() methods.
    /// </summary>
    public int Timeout
    {
      get { return _HttpWebRequest.Timeout; }
      set { _HttpWebRequest.Timeout = value; }
    }

    /// <summary>
    ///     Gets or sets the cache policy for this request.
    /// </summary>
    public RequestCachePolicy CachePolicy
    {
      get { return _HttpWebRequest.CachePolicy; }
      set { _HttpWebRequest.CachePolicy = value; }
    }

    /// <summary>
    ///     Gets or sets the collection of header name/value pairs associated with the request.
    /// </summary>
    public WebHeaderCollection Headers
    {
      get { return _HttpWebRequest.Headers; }
      set { _HttpWebRequest.Headers = value; }
    }

    /// <summary>
    ///     Gets or sets the cookies that are associated with this request.
    /// </summary>
    public CookieContainer CookieContainer
    {
      get { return _HttpWebRequest.CookieContainer; }
      set { _HttpWebRequest.CookieContainer = value; }
    }

    /// <summary>
    ///     Gets or sets the automatic decompression method used for the Internet resource.
    /// </summary>
    public DecompressionMethods AutomaticDecompression
    {
      get { return _HttpWebRequest.AutomaticDecompression; }
      set { _HttpWebRequest.AutomaticDecompression = value; }
    }

    /// <summary>
    ///     Gets or sets a Boolean value that specifies whether data is buffered during transmission.
    /// </summary>
    public bool AllowWriteStreamBuffering
    {
      get { return _HttpWebRequest.AllowWriteStreamBuffering; }
      set { _HttpWebRequest.AllowWriteStreamBuffering = value; }
    }

    /// <summary>
    ///     Gets or sets a Boolean value that indicates whether to send data in segments
    ///     to the Internet resource.
    /// </summary>
    public bool SendChunked
    {
      get { return _HttpWebRequest.SendChunked; }
      set { _HttpWebRequest.SendChunked = value; }
    }

    #region Public methods

    /// <summary>
    ///     Adds a byte range header to the request for a specified range.
    /// </summary>
    /// <param name="value"></param>
    public void AddRange(String value)
    {
      WebHeaderCollection headers = new WebHeaderCollection();
      // "Range" is a restricted header that Headers.Add rejects, so the non-public
      // AddWithoutValidate is called through reflection. It is looked up on a throwaway collection
      // but invoked on the request's own Headers, which have the same type. If the runtime lacks
      // the method, methodInfo is null and Invoke throws NullReferenceException.
      MethodInfo methodInfo = headers.GetType().GetMethod("AddWithoutValidate", BindingFlags.NonPublic | BindingFlags.Instance);
      methodInfo.Invoke(_HttpWebRequest.Headers, new Object[] { "Range", value });
    }

    /// <summary>
    ///     Adds a byte range header to the request for a specified range.
    /// </summary>
    /// <param name="from"></param>
    /// <param name="to"></param>
    public void AddRange(int from, int to)
    {
      _HttpWebRequest.AddRange(from, to);
    }

    /// <summary>
    ///     Initializes a new instance of the TorvoviaHttpRequest class.
    /// </summary>
    /// <param name="url"></param>
    public static TorvoviaHttpRequest Create(Uri url)
    {
      return new TorvoviaHttpRequest(url);
    }

    /// <summary>
    ///     Initializes a new instance of the TorvoviaHttpRequest class.
    /// </summary>
    /// <param name="url"></param>
    public static TorvoviaHttpRequest Create(String url)
    {
      return new TorvoviaHttpRequest(new Uri(url));
    }

    /// <summary>
    ///     Returns a System.IO.Stream for writing data to the Internet resource.
    /// </summary>
    /// <returns></returns>
    public Stream GetRequestStream(TimeSpan? maxWaitTimeSpan = null)
    {
      // Runs the asynchronous begin call and blocks until the callback signals. With a timeout,
      // Wait simply returns when the time elapses; no exception is then set, and RequestStream is
      // still null.
      TorvoviaHttpRequestAsyncState hrasState = new TorvoviaHttpRequestAsyncState();
      _Begin(() => _HttpWebRequest.BeginGetRequestStream(_GetRequestStreamCallback, hrasState));
      if (maxWaitTimeSpan == null)
        hrasState.Wait();
      else
        hrasState.Wait((TimeSpan)maxWaitTimeSpan);
      // An exception captured on the callback thread is rethrown here on the caller's thread.
      if (hrasState.Exception != null)
        throw hrasState.Exception;
      return hrasState.RequestStream;
    }

    /// <summary>
    ///     Returns a response from an Internet resource.
    /// </summary>
    /// <returns></returns>
    public WebResponse GetResponse(TimeSpan? maxWaitTimeSpan = null)
    {
      // Same pattern as GetRequestStream. If the timeout passes before the callback runs, the
      // result is null, not an exception.
      TorvoviaHttpRequestAsyncState hrasState = new TorvoviaHttpRequestAsyncState();
      _Begin(() => _HttpWebRequest.BeginGetResponse(_GetResponseCallback, hrasState));
      if (maxWaitTimeSpan == null)
        hrasState.Wait();
      else
        hrasState.Wait((TimeSpan)maxWaitTimeSpan);
      if (hrasState.Exception != null)
        throw hrasState.Exception;
      return hrasState.WebResponse;
    }

    /// <summary>
    ///     Starts an asynchronous call without the caller's synchronization context: Mono's
    ///     HttpWebRequest completes it through that context, and on a thread that has shown a form
    ///     (a file dialog) it is WinForms', which nothing pumps while the caller waits for the callback.
    /// </summary>
    private static void _Begin(Action begin)
    {
      SynchronizationContext context = SynchronizationContext.Current;
      SynchronizationContext.SetSynchronizationContext(null);
      try
      {
        begin();
      }
      finally
      {
        // Restored in finally so the caller gets its own context back even if the begin call
        // throws.
        SynchronizationContext.SetSynchronizationContext(context);
      }
    }

    /// <summary>
    ///     Cancels an asynchronous request to an Internet resource.
    /// </summary>
    public void Abort()
    {
      _HttpWebRequest.Abort();
    }

    #endregion

    #region Callbacks

    /// <summary>
    ///     Callback for async function.
    /// </summary>
    /// <param name="asynchronousResult"></param>
    private void _GetRequestStreamCallback(IAsyncResult asynchronousResult)
    {
      TorvoviaHttpRequestAsyncState hrasState = (TorvoviaHttpRequestAsyncState)asynchronousResult.AsyncState;
      try
      {
        hrasState.RequestStream = _HttpWebRequest.EndGetRequestStream(asynchronousResult);
      }
      catch (Exception ex)
      {
        hrasState.Exception = ex;
      }
      // Signalled after the try/catch so the waiting thread is released whether
      // EndGetRequestStream succeeds or throws.
      hrasState.StopWait();
    }

    /// <summary>
    ///     Callback for async function.
    /// </summary>
    /// <param name="asynchronousResult"></param>
    private void _GetResponseCallback(IAsyncResult asynchronousResult)
    {
      TorvoviaHttpRequestAsyncState hrasState = (TorvoviaHttpRequestAsyncState)asynchronousResult.AsyncState;
      try
      {
        hrasState.WebResponse = _HttpWebRequest.EndGetResponse(asynchronousResult);
      }
      catch (Exception ex)
      {
        hrasState.Exception = ex;
      }
      // Always signalled, on success or failure, so a waiter without a timeout cannot block
      // forever once the callback runs.
      hrasState.StopWait();
    }

    #endregion

    #region TorvoviaHttpRequestAsyncState

    /// <summary>
    /// Carries the result or exception from the callback thread to the waiting caller. It is used
    /// once per call.
    /// </summary>
    private class TorvoviaHttpRequestAsyncState
    {
      private EventWaitHandle           _WaitHandle;

      public Exception                    Exception;
      public Stream                 RequestStream;
      public WebResponse               WebResponse;

      public TorvoviaHttpRequestAsyncState()
      {
        // Manual reset: once set it stays set, so a Wait that starts after the callback has
        // already finished returns immediately.
        _WaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
      }

      /// <summary>
      /// The handle has no Dispose path, so it is closed only when the finalizer runs.
      /// </summary>
      ~TorvoviaHttpRequestAsyncState()
      {
        _WaitHandle.Close();
      }

      public void Wait()
      {
        _WaitHandle.WaitOne();
      }

      public void Wait(TimeSpan waitTimeSpan)
      {
        _WaitHandle.WaitOne(waitTimeSpan);
      }

      public void StopWait()
      {
        _WaitHandle.Set();
      }
    }

    #endregion
  }
}
