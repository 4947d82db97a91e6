/*
 * Keeps a WPF Dispatcher supplied after startup and runs actions synchronously on its thread.
 * Invoke first checks that one was set and throws DispatcherNotSetException otherwise.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace talnoVik.Common.Desktop.Threading
{
    /// <summary>
    /// Simple dispatch Provider implementation.
    /// </summary>
    public class DispatchProvider : IDispatchProvider
    {
        private Dispatcher _dispatcher;

        /// <inheritdoc cref="IDispatchProvider"/>
        public void SetDispatcher(Dispatcher dispatcher)
        {
            // Replaces any earlier dispatcher; passing null returns the provider to the unset
            // state, so later Invoke calls throw.
            _dispatcher = dispatcher;
        }

        /// <inheritdoc cref="IDispatchProvider"/>
        public void Invoke(Action action)
        {
            CheckDispatcher();

            _dispatcher.Invoke(action);
        }

        /// <exception cref="DispatcherNotSetException"></exception>
        private void CheckDispatcher([CallerMemberName] string callerMemberName = default)
        {
            //exit if dispatcher was set
            if (_dispatcher is not null)
                return;
            
            // CallerMemberName fills the caller's name, so a failed Invoke reports "tried to call
            // Invoke but no dispatcher was set."
            throw new DispatcherNotSetException("tried to call " + callerMemberName + " but no dispatcher was set.");
        }
    }
}
