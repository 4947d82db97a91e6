/*
 * Keeps one clinical system monitor in step with the configured clinical system type. Start
 * subscribes to SystemPropertyChangedEvent and, if a type is given, starts monitoring at once;
 * later changes to the ClinicalSystemType property start, switch or stop the monitor, and Stop
 * unsubscribes and stops it. The current monitor lives in one field read and written through a
 * locked property. A stopped monitor stays in that field, so a later request for the same type
 * restarts it instead of asking the factory for another.
 */
using talnoVik.Common.Composition;
using talnoVik.Common.Logging;
using myGPBuddyWidgetManager.AggregateEvents;
using System;

namespace myGPBuddyWidgetManager.ClinicalSystems
{
    public class ClinicalSystemManager : IClinicalSystemManager
    {
        #region Constructor and Private Fields
        private readonly IClinicalSystemMonitorFactory _monitorFactory;
        private readonly IEventAggregator _eventAggregator;
        private readonly IBuddyLogger _logger;
        private IClinicalSystemMonitor _monitor;
        /// <summary>
        /// Guards each single read or write of _monitor made through the Monitor property.
        /// </summary>
        private readonly object _monitorLock = new object();

        public ClinicalSystemManager(IClinicalSystemMonitorFactory monitorFactory, IEventAggregator eventAggregator, IBuddyLoggerFactory loggerFactory)
        {
            _monitorFactory = monitorFactory;
            _eventAggregator = eventAggregator;
            _logger = loggerFactory.GetLoggerFor<ClinicalSystemManager>();
            _logger.Debug("Creating clinical records system manager.", nameof(ClinicalSystemManager));
        }
        #endregion // Constructor and Private Fields

        #region Private Properties
        private IClinicalSystemMonitor Monitor
        {
            get
            {
                lock (_monitorLock)
                {
                    return _monitor;
                }
            }
            set
            {
                lock (_monitorLock)
                {
                    _monitor = value;
                }
            }
        }
        #endregion // Private Properties

        #region IClinicalSystemManager Members

        /// <summary>
        /// A null type still subscribes, so monitoring can begin later when the property gets a
        /// value.
        /// </summary>
        public void Start(ClinicalSystemType? clinicalSystemType)
        {
            _logger.Debug($"Starting {nameof(ClinicalSystemManager)}  ({clinicalSystemType}).", nameof(Start));

            _eventAggregator.Subscribe<SystemPropertyChangedEvent>(this, OnSystemPropertyChanged);

            if (!clinicalSystemType.HasValue)
            {
                return;
            }

            StartMonitoring(clinicalSystemType.Value);
        }

        /// <summary>
        /// Unsubscribing first means later property changes cannot restart the monitor that this
        /// call stops.
        /// </summary>
        public void Stop()
        {
            _eventAggregator.Unsubscribe<SystemPropertyChangedEvent>(this);
            StopMonitoring();
        }
        #endregion // IClinicalSystemManager Members

        #region Private Methods

        /// <summary>
        /// We only care about changes to the clinical records system type property - a new value starts monitoring
        /// and a change to null stops it.
        /// </summary>
        private void OnSystemPropertyChanged(SystemPropertyChangedEvent actionInfo)
        {
            _logger.Trace($"Received change notification from property {actionInfo.PropertyName}, new value is {actionInfo.NewValue}.", nameof(OnSystemPropertyChanged));

            // nameof gives the literal "ClinicalSystemType", the same string as
            // SystemStatePropertyNames.ClinicalRecordsSystemType.
            if (actionInfo.PropertyName != nameof(ClinicalSystemType))
            {
                return;
            }

            CheckMonitor(actionInfo.NewValue);
        }

        private void CheckMonitor(object newClinicalRecordsSystemType)
        {
            ClinicalSystemType clinicalSystemType;
            // Three outcomes: null stops monitoring, a ClinicalSystemType such as Emis starts it,
            // and any other value, for example the string "Emis", is ignored.
            switch (newClinicalRecordsSystemType)
            {
                case null:
                    StopMonitoring();

                    return;
                case ClinicalSystemType aSystemType:
                    clinicalSystemType = aSystemType;

                    break;
                default:
                    return;
            }

            StartMonitoring(clinicalSystemType);
        }

        private void StartMonitoring(ClinicalSystemType clinicalSystemType)
        {
            var monitor = Monitor;

            // True only for a non-null monitor whose IsMonitoring is set; a stopped or missing
            // monitor skips the Stop call.
            if (monitor is {IsMonitoring: true})
            {
                _logger.Info("Stopping Clinical Systems Monitor.", nameof(StartMonitoring));
                monitor.Stop();
            }

            // Example: current monitor is Emis and Emis is requested, so the same instance is
            // kept; if SystmOne is requested, the factory supplies a new one and the old, already
            // stopped, is replaced.
            monitor = monitor != null && monitor.ClinicalSystemType == clinicalSystemType ? monitor : _monitorFactory.Get(clinicalSystemType);

            Monitor = monitor;

            // Start runs even for a reused monitor, so one stopped just above begins polling
            // again.
            monitor.Start();
        }

        private void StopMonitoring()
        {
            var monitor = Monitor;

            // Null only until the first StartMonitoring, because stopping leaves the monitor in
            // the field.
            if (monitor == null)
            {
                _logger.Debug("Asked to to clinical records system monitoring, but there is no running monitor to stop.", nameof(StopMonitoring));

                return;
            }

            monitor.Stop();
        }
        #endregion // Private Methods
    }
}
