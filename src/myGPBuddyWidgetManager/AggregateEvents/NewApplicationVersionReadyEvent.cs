/*
 * Signals that a release described by the carried ApplicationVersionInfo is ready, with its
 * installer id and file name available to subscribers.
 */
using talnoVik.Common.Composition;
using myGPBuddyWidgetManager.Data;

namespace myGPBuddyWidgetManager.AggregateEvents
{
    public class NewApplicationVersionReadyEvent : PubSubEvent
    {
        public ApplicationVersionInfo AppInfo { get; }

        public NewApplicationVersionReadyEvent(object sender, ApplicationVersionInfo appInfo)
            : base(sender)
        {
            AppInfo = appInfo;
        }
    }
}
