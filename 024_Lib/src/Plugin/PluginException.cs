/*
 * Exception for plugin errors, passing the message, inner exception and error type unchanged to
 * TorvoviaException.
 */
using System;
using Lib;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Plugin
{
    [Serializable()]
    public class PluginException : TorvoviaException
    {
        public PluginException(string message, string errorType = "")
            : base(message, errorType)
        {
        }

        public PluginException(string message, Exception innerException, string errorType = "")
            : base(message, innerException, errorType)
        {
        }

        /// <summary>
        /// The base constructor restores the message and reads errorType back, so nothing extra is
        /// needed here.
        /// </summary>
        protected PluginException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
