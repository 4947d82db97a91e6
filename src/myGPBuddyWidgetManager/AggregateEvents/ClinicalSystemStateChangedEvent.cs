/*
 * Carries the new clinical system state; ClinicalSystemMonitorBase publishes it, with itself as
 * sender, when a poll finds a state different from the last one.
 */
using talnoVik.Common.Composition;
using myGPBuddyWidgetManager.ClinicalSystems;

namespace myGPBuddyWidgetManager.AggregateEvents
{
    public class ClinicalSystemStateChangedEvent : PubSubEvent
    {
        public ClinicalSystemStateChangedEvent(object sender, ClinicSystemState newState)
            : base(sender)
        {
            NewState = newState;
        }

        public ClinicSystemState NewState { get; }
    }
}
