using System.ComponentModel;
using System.Windows;

namespace talnoVik.Desktop.Common.ViewModels
{
    /// <summary>
    /// Implemented for all view models.
    /// </summary>
    public interface IViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets or sets a value indicating whether this instance is input enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is input enabled; otherwise, <c>false</c>.
        /// </value>
        bool IsInputEnabled { get; set; }

        /// <summary>
        /// Sets the owning window to this view model.
        /// </summary>
        /// <param name="owner">The owning window.</param>
        void SetOwningWindow(Window owner);
    }
}
