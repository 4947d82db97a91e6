/*
 * An event that carries only its sender, so subscribers act on its arrival alone.
 */
using talnoVik.Common.Composition;

namespace myGPBuddyWidgetManager.AggregateEvents
{
    public class FinishedShowingBuddyStateEvent : PubSubEvent
    {
        public FinishedShowingBuddyStateEvent(object sender)
            : base(sender)
        {
        }
    }
}
