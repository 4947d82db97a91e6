/*
 * Event that carries an ApplicationVersionInfo, a copy of the struct, identifying the release
 * whose installer is expected but not found.
 */
using talnoVik.Common.Composition;
using myGPBuddyWidgetManager.Data;

namespace myGPBuddyWidgetManager.AggregateEvents
{
    public class ExpectedInstallerMissingEvent : PubSubEvent
    {
        public ApplicationVersionInfo AppInfo { get; }

        public ExpectedInstallerMissingEvent(object sender, ApplicationVersionInfo appInfo)
            : base(sender)
        {
            AppInfo = appInfo;
        }
    }
}
