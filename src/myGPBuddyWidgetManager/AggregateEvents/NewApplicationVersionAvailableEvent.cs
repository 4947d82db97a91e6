/*
 * Announces a newer release found for a product, carrying its ApplicationVersionInfo by value; the
 * struct also holds the installer id and file name.
 */
using talnoVik.Common.Composition;
using myGPBuddyWidgetManager.Data;

namespace myGPBuddyWidgetManager.AggregateEvents
{
    public class NewApplicationVersionAvailableEvent : PubSubEvent
    {
        public ApplicationVersionInfo ApplicationVersionInfo { get; }

        public NewApplicationVersionAvailableEvent(object sender, ApplicationVersionInfo info) : base(sender)
        {
            ApplicationVersionInfo = info;
        }
    }
}
