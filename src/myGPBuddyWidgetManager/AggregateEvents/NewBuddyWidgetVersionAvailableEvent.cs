/*
 * Event carrying a newly available Buddy version; BuddyDownloader subscribes to it and then checks
 * for, or downloads, that version's installer.
 */
using myGPBuddyWidgetManager.Data;
using talnoVik.Common.Composition;

namespace myGPBuddyWidgetManager.AggregateEvents
{
	public class NewBuddyWidgetVersionAvailableEvent : PubSubEvent
	{
		public ApplicationVersionInfo ApplicationVersionInfo { get; }

		public NewBuddyWidgetVersionAvailableEvent(object sender, ApplicationVersionInfo info)
			: base(sender)
		{
			ApplicationVersionInfo = info;
		}
	}
}
