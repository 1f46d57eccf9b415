/*
 * Exception carrying a numeric Code beside its message and optional inner exception. KioskUtil
 * uses codes 23 to 28 to tell its failure points apart.
 */
using System;
using System.Runtime.Serialization;

namespace TeldaBex
{
    [Serializable()]
    public class TeldaBexException : Exception
    {
        public int Code { get; }

        public TeldaBexException(int code, string message) : base(message)
        {
            Code = code;
        }

        public TeldaBexException(int code, string message, Exception ex) : base(message, ex)
        {
            Code = code;
        }

        protected TeldaBexException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
