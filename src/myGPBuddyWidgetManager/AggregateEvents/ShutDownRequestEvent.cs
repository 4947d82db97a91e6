/*
 * An event that carries only its sender; subscribers treat its arrival as the request.
 */
using talnoVik.Common.Composition;

namespace myGPBuddyWidgetManager.AggregateEvents
{
    public class ShutDownRequestEvent : PubSubEvent
    {
        public ShutDownRequestEvent(object sender)
            : base(sender)
        {
        }
    }
}
