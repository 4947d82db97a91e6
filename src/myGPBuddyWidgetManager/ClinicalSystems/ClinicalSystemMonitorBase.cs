/*
 * Shared polling logic for clinical system monitors. The constructor sets a timer to call
 * CheckClinicalSystemState with a due time of 0 and a period of
 * ClinicalSystemsPollFrequencySeconds; Start and Stop switch both IsMonitoring and the timer. Each
 * tick asks the subclass's GetClinicSystemState for the current state and publishes
 * ClinicalSystemStateChangedEvent only when it differs from the last state stored. Subclasses
 * supply the process check and the ClinicalSystemType they report.
 */
using talnoVik.Common.Composition;
using talnoVik.Common.Logging;
using talnoVik.Common.Timers;
using myGPBuddyWidgetManager.AggregateEvents;
using myGPBuddyWidgetManager.Settings;

namespace myGPBuddyWidgetManager.ClinicalSystems
{
    /// <summary>
    /// Base class for all clinical records system monitors to derive from.
    /// The derived class must implement GetClinicSystemState. This should do the checking for the activity of the clinical records system
    /// </summary>
    public abstract class ClinicalSystemMonitorBase : IClinicalSystemMonitor
    {
        #region Constructor, private fields

        private readonly IEventAggregator _eventAggregator;
        private readonly IThreadingTimer _timer;
        /// <summary>
        /// Last state seen; it starts as Shutdown, the enum default, so a first poll finding
        /// Shutdown publishes nothing while one finding Running publishes.
        /// </summary>
        private ClinicSystemState _systemState;

        protected ClinicalSystemMonitorBase(IEventAggregator eventAggregator, IThreadingTimer timer, ISettingsProvider settingsProvider, IBuddyLogger logger)
        {
            _eventAggregator = eventAggregator;
            _timer = timer;
            Logger = logger;

            // Seconds become milliseconds: a setting of 30 gives 30000.
            var timerIntervalMilliseconds = settingsProvider.ClinicalSystemsPollFrequencySeconds * 1000;

            // Due time 0 puts the first check right after the timer starts instead of one full
            // period later.
            _timer.Set(CheckClinicalSystemState, 0, timerIntervalMilliseconds);
        }
        #endregion // Constructor, private fields

        #region IClinicalSystemMonitor Members

        public abstract ClinicalSystemType ClinicalSystemType { get; }
        /// <summary>
        /// Set by Start and cleared by Stop; ClinicalSystemManager reads it to decide whether to
        /// stop a monitor before reuse or replacement.
        /// </summary>
        public bool IsMonitoring { get; private set; }

        public void Start()
        {
            Logger.Debug("Starting clinical system monitor.", nameof(Start));

            IsMonitoring = true;
            _timer.Start();
        }

        public void Stop()
        {
            Logger.Debug("Stopping clinical system monitor.", nameof(Stop));

            IsMonitoring = false;
            _timer.Stop();
        }
        #endregion // IClinicalSystemMonitor Members

        #region Abstract and Protected members

        /// <summary>
        /// Called once per timer tick from CheckClinicalSystemState; its result is compared with
        /// the stored state.
        /// </summary>
        protected abstract ClinicSystemState GetClinicSystemState();

        #endregion // Abstract and Protected members

        #region Protected Properties

        protected IBuddyLogger Logger { get; }

        #endregion // Protected Properties

        #region Private Methods

        private void CheckClinicalSystemState(object state)
        {
            Logger.Debug("Checking Clinical System state.", nameof(CheckClinicalSystemState));

            var newState = GetClinicSystemState();

            Logger.Debug($"Clinical system state is {newState}.", nameof(CheckClinicalSystemState));

            // Turns polls into change events: a run of Running, Running, Shutdown after startup
            // publishes on the first Running and on Shutdown only.
            if (_systemState != newState)
            {
                _systemState = newState;
                Logger.Debug($"Publishing {nameof(ClinicalSystemStateChangedEvent)}.", nameof(CheckClinicalSystemState));
                _eventAggregator.Publish(new ClinicalSystemStateChangedEvent(this, newState));
            }
        }
        #endregion // Private Methods
    }
}
