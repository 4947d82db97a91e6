/*
 * Exception that wraps any failure to read or parse response content.
 */
using System;

namespace talnoVik.Common.Http.Exceptions
{
    public class DeserializationException : Exception
    {
        public DeserializationException(string message, Exception ex) : base(message, ex)
        {
        }
    }
}
