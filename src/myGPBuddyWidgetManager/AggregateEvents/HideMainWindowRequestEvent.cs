/*
 * An event that carries only its sender; its arrival is the whole request.
 */
using talnoVik.Common.Composition;

namespace myGPBuddyWidgetManager.AggregateEvents
{
    public class HideMainWindowRequestEvent : PubSubEvent
    {
        public HideMainWindowRequestEvent(object sender)
            : base(sender)
        {
        }
    }
}
