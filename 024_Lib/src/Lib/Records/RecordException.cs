/*
 * An exception with a message and an optional inner exception, both passed straight to Exception.
 */
using System;

namespace Lib.Records
{
  public class RecordException : Exception
  {
    public RecordException(string message, Exception innerException = null)
      : base(message, innerException)
    {
      
    }
  }
}
