using System;
using System.Windows.Threading;

namespace talnoVik.Common.Desktop.Threading
{
    /// <summary>
    /// Provide a way to invoke actions using the main UI thread dispatcher. 
    /// </summary>
    public interface IDispatchProvider
    {
        /// <summary>
        /// Call this method after creating the main window in App.OnStartup, passing
        /// the <see cref="System.Windows.Threading.Dispatcher"/> obtained by your
        /// main window instance (normally from .Dispatcher property).
        /// </summary>
        /// <param name="dispatcher">The dispatcher to use when invoking methods.</param>
        void SetDispatcher(Dispatcher dispatcher);

        /// <summary>
        /// Executes the specified delegate synchronously on the thread the Dispatcher is associated
        /// with. Calling this method will ensure that the code is executed on the UI thread
        /// of the main window, guaranteeing proper threading safety when updating application components. 
        /// </summary>
        /// <param name="action">A delegate to a method that takes no parameters and does not return a value</param>
        void Invoke(Action action);
    }
}
