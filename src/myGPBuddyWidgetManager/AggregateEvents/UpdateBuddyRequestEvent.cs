/*
 * Event asking BuddyUpdater to run msiexec on the cached installer of the carried version.
 */
using myGPBuddyWidgetManager.Data;
using talnoVik.Common.Composition;

namespace myGPBuddyWidgetManager.AggregateEvents
{
	public class UpdateBuddyRequestEvent : PubSubEvent
	{
		public ApplicationVersionInfo AppInfo { get; }

		public UpdateBuddyRequestEvent(object sender, ApplicationVersionInfo appInfo)
			: base(sender)
		{
			AppInfo = appInfo;
		}
	}
}
