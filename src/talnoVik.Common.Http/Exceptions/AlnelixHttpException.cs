/*
 * Exception types for failed HTTP calls: an abstract base that passes a message and inner
 * exception to Exception, and one subclass each for GET, POST and PUT, so callers can catch every
 * verb through the base or a single verb.
 */
using System;

namespace talnoVik.Common.Http.Exceptions
{

    public class AlnelixHttpGetException : AlnelixHttpException
    {
        public AlnelixHttpGetException(string message, Exception ex) : base(message, ex)
        {
        }
    }

    public class AlnelixHttpPostException : AlnelixHttpException
    {
        public AlnelixHttpPostException(string message, Exception ex) : base(message, ex)
        {
        }
    }

    public class AlnelixHttpPutException : AlnelixHttpException
    {
        public AlnelixHttpPutException(string message, Exception ex) : base(message, ex)
        {
        }
    }

    public abstract class AlnelixHttpException : Exception
    {
        protected AlnelixHttpException(string message, Exception ex) : base(message, ex)
        {
        }
    }




}
