using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using talnoVik.Common.Logging;

namespace talnoVik.Desktop.Common.ViewModels
{
    /// <summary>
    /// Base class for View models.
    /// </summary>
    public abstract class ViewModelBase : IViewModel
    {
        private const string NullStr = "<null>";
        
        /// <summary>
        /// Starts true, so input is enabled before any caller sets it.
        /// </summary>
        private bool _isInputEnabled = true;

        /// <summary>
        /// Creates a view model that uses the given logger.
        /// </summary>
        protected ViewModelBase(IBuddyLogger logger)
        {
            Logger = logger;
        }

        /// <summary>
        /// Gets the owning window.
        /// </summary>
        /// <value>
        /// The owning window.
        /// </value>
        protected Window OwningWindow { get; private set; }

        /// <summary>
        /// Gets the logger.
        /// </summary>
        /// <remarks>
        /// Use this property to get a valid logger instance.
        /// </remarks>
        /// <value>
        /// The logger.
        /// </value>
        protected IBuddyLogger Logger { get; }

        /// <inheritdoc cref="IViewModel" />
        public bool IsInputEnabled
        {
            get => _isInputEnabled;
            set
            {
                // Returning early on an unchanged value skips both the trace and the notification,
                // so bindings do not refresh for no reason.
                if (_isInputEnabled == value)
                {
                    return;
                }

                // The field is assigned before notifying, so handlers reading IsInputEnabled see
                // the new value.
                _isInputEnabled = value;

                Logger.Trace($"{nameof(IsInputEnabled)} value changed ({value}).",nameof(IsInputEnabled));
                
                OnPropertyChanged(nameof(IsInputEnabled));
            }
        }

        /// <summary>
        /// Sets the owning window to this view model.
        /// </summary>
        /// <param name="owner">The owning window.</param>
        public virtual void SetOwningWindow(Window owner)
        {
            OwningWindow = owner;

            // A null owner is accepted; the log then shows NullStr instead of a type name.
            Logger.Trace($"OwningWindow changed, owner type is {owner?.GetType().Name ?? NullStr}.",nameof(SetOwningWindow));
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the <see cref="PropertyChanged" /> event.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            Logger.Trace($"Notifying change for property {propertyName}.",nameof(OnPropertyChanged));
            
            // With no subscribers this does nothing. When called from a property setter,
            // CallerMemberName supplies that property's name.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sets a property and calls On Property Changed if the value changes.
        /// </summary>
        /// <typeparam name="T">The type of the property.</typeparam>
        /// <param name="field">The field.</param>
        /// <param name="value">The value.</param>
        /// <param name="propertyName">Name of the property.</param>
        protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // The default comparer uses Equals, which means reference equality for classes that do
            // not override it. Two nulls count as equal, so setting null twice raises nothing.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            
            Logger.Trace($"Setting value for property {propertyName} to '{value}'", nameof(SetProperty));
            
            // The value is stored before notifying, so listeners read the updated value.
            field = value;
            
            OnPropertyChanged(propertyName);
        }
    }
}
