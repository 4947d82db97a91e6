/*
 * Reports SystmOne as running when a process named java has a main window title beginning with
 * "SystmOne". The process name alone is the generic java, so the title check narrows the match to
 * this one client. ClinicalSystemMonitorBase supplies the timer, the polling and the change events
 * around this check.
 */
using talnoVik.Common.Composition;
using talnoVik.Common.Logging;
using talnoVik.Common.Timers;
using myGPBuddyWidgetManager.Settings;
using System.Diagnostics;
using System.Linq;

namespace myGPBuddyWidgetManager.ClinicalSystems
{
    public class SystmOneClinicalSystemMonitor : ClinicalSystemMonitorBase
    {
        #region Constructor and private fields
        private const string SystmOneProcessName = "java";
        /// <summary>
        /// StartsWith with a string argument is case-sensitive and culture-sensitive: "SystmOne -
        /// Practice" matches, "systmone" does not.
        /// </summary>
        private const string SystmOneWindowBeginsWith = "SystmOne";

        public SystmOneClinicalSystemMonitor(IEventAggregator eventAggregator, IThreadingTimer timer, ISettingsProvider settingsProvider, IBuddyLoggerFactory loggerFactory)
            : base(eventAggregator, timer, settingsProvider, loggerFactory.GetLoggerFor<SystmOneClinicalSystemMonitor>())
        {
        }
        #endregion // Constructor and private fields

        #region IClinicalSystemMonitor Members

        public override ClinicalSystemType ClinicalSystemType => ClinicalSystemType.SystmOne;
        #endregion // IClinicalSystemMonitor Members

        #region Private Methods

        /// <summary>
        /// A java process with no main window has an empty MainWindowTitle and is excluded.
        /// </summary>
        protected override ClinicSystemState GetClinicSystemState()
        {
            Logger.Debug("Checking TPP state.", nameof(GetClinicSystemState));
            // Get a list containing any running TPP processes whose main window title begins with a specific string
            var processList = Process.GetProcessesByName(SystmOneProcessName).Where(p => p.MainWindowTitle.StartsWith(SystmOneWindowBeginsWith)).ToList();
            // If there are none - TPP is shut down, and vice versa
            var state = processList.Any() ? ClinicSystemState.Running : ClinicSystemState.Shutdown;
            Logger.Trace($"TPP state is {state}.", nameof(GetClinicSystemState));

            return state;
        }
        #endregion // Private Methods
    }
}
