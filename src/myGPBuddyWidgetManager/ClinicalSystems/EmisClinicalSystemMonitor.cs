/*
 * Reports EmisWeb as running whenever at least one process with that name exists on the machine;
 * ClinicalSystemMonitorBase supplies the timer, polling and change events around this check.
 */
using talnoVik.Common.Composition;
using talnoVik.Common.Logging;
using talnoVik.Common.Timers;
using myGPBuddyWidgetManager.Settings;
using System.Diagnostics;
using System.Linq;

namespace myGPBuddyWidgetManager.ClinicalSystems
{
    public class EmisClinicalSystemMonitor : ClinicalSystemMonitorBase
    {
        #region Constructor and private fields
        /// <summary>
        /// GetProcessesByName matches a process name without its .exe extension.
        /// </summary>
        private const string EmisProcessName = "EmisWeb";

        public EmisClinicalSystemMonitor(IEventAggregator eventAggregator, IThreadingTimer timer, ISettingsProvider settingsProvider, IBuddyLoggerFactory loggerFactory)
            : base(eventAggregator, timer, settingsProvider, loggerFactory.GetLoggerFor<EmisClinicalSystemMonitor>())
        {
        }
        #endregion // Constructor and private fields

        #region IClinicalSystemMonitor Members

        /// <summary>
        /// ClinicalSystemManager compares this with the requested type to decide whether to reuse
        /// this monitor.
        /// </summary>
        public override ClinicalSystemType ClinicalSystemType => ClinicalSystemType.Emis;
        #endregion // IClinicalSystemMonitor Members

        #region Private Methods

        protected override ClinicSystemState GetClinicSystemState()
        {
            Logger.Debug("Checking Emis state.", nameof(GetClinicSystemState));
            // Get a list containing any running EmisWeb processes
            var processList = Process.GetProcessesByName(EmisProcessName).ToList();
            // If there are none - EMIS is shut down, and vice versa
            var state = processList.Any() ? ClinicSystemState.Running : ClinicSystemState.Shutdown;
            Logger.Trace($"Emis state is {state}.", nameof(GetClinicSystemState));

            return state;
        }
        #endregion // Private Methods
    }
}
