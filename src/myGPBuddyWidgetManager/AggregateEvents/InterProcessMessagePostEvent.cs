/*
 * Asks InterProcessCommsServer to queue Message, which it writes as one line to its pipe client.
 */
using talnoVik.Common.Composition;

namespace myGPBuddyWidgetManager.AggregateEvents
{
    public class InterProcessMessagePostEvent : PubSubEvent
    {
        public string Message { get; }

        public InterProcessMessagePostEvent(object sender, string message) : base(sender)
        {
            Message = message;
        }
    }
}
