/*
 * Application exception that carries a free-form error type next to the message. The type survives
 * binary serialization because GetObjectData stores it and the protected constructor reads it
 * back.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Lib
{
    [Serializable()]
    public class TorvoviaException : Exception
    {
        public string errorType { get; set; }

        /// <summary>
        /// When no error type is given, it stays an empty string.
        /// </summary>
        public TorvoviaException(string message, string errorType = "")
            : base(message)
        {
            this.errorType = errorType;
        }

        public TorvoviaException(string message, Exception innerException, string errorType = "")
            : base(message, innerException)
        {
            this.errorType = errorType;
        }

        /// <summary>
        /// Returns only the message: no type name, stack trace or inner exception.
        /// </summary>
        public override string ToString()
        {
            return this.Message.ToString();
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            // The key "errorType" must match the one read in the deserialization constructor, or
            // that read fails.
            info.AddValue("errorType", errorType);
            base.GetObjectData(info, context);
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        protected TorvoviaException(SerializationInfo info, StreamingContext context) : base(info, context) 
        { 
            errorType = info.GetString("errorType");
        }
    }
}
