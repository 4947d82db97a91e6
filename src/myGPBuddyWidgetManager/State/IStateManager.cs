using myGPBuddyWidgetManager.ClinicalSystems;
using myGPBuddyWidgetManager.Data;
using System;

namespace myGPBuddyWidgetManager.State
{
    /// <summary>
    /// Entry-point to the state-management parts of the app.
    /// </summary>
    public interface IStateManager
    {
        /// <summary>
        /// Raised when the state has an update for listeners.
        /// </summary>
        event EventHandler<StateUpdatedEventArgs> UpdateAvailable;

        bool IsRunning { get; }

        /// <summary>
        /// Takes the same nullable type as IClinicalSystemManager.Start.
        /// </summary>
        void Start(ClinicalSystemType? clinicalSystemType);
        void Stop();

        string GetInstalledBuddyVersion();
    }
}
