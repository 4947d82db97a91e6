/*
 * Event published by BuddyDownloader once the installer for the carried version is in the local
 * cache.
 */
using myGPBuddyWidgetManager.Data;
using talnoVik.Common.Composition;

namespace myGPBuddyWidgetManager.AggregateEvents
{
	public class NewBuddyVersionReadyEvent : PubSubEvent
	{
		public ApplicationVersionInfo AppInfo { get; }

		public NewBuddyVersionReadyEvent(object sender, ApplicationVersionInfo appInfo)
			: base(sender)
		{
			AppInfo = appInfo;
		}
	}
}
