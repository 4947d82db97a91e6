using System;

namespace talnoVik.Common.Desktop.Threading
{
    /// <summary>
    /// Exception thrown when <see cref="DispatchProvider"/>
    /// is used without setting the dispatcher.
    /// </summary>
    public class DispatcherNotSetException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DispatcherNotSetException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error</param>
        public DispatcherNotSetException(string message) : base(message)
        {
        }
    }
}
