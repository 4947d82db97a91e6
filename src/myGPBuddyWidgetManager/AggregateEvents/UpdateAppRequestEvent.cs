/*
 * Requests an update to the release described by AppInfo, whose installer id and file name
 * identify what to install.
 */
using talnoVik.Common.Composition;
using myGPBuddyWidgetManager.Data;

namespace myGPBuddyWidgetManager.AggregateEvents
{
    public class UpdateAppRequestEvent : PubSubEvent
    {
        public ApplicationVersionInfo AppInfo { get; }

        public UpdateAppRequestEvent(object sender, ApplicationVersionInfo appInfo) : base(sender)
        {
            AppInfo = appInfo;
        }
    }
}
