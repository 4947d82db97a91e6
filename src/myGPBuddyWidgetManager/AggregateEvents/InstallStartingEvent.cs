/*
 * Announces that an install is beginning for the given product type; no version is carried, unlike
 * the completed and failed events.
 */
using talnoVik.Common.Composition;
using myGPBuddyWidgetManager.Data;

namespace myGPBuddyWidgetManager.AggregateEvents
{
    public class InstallStartingEvent : PubSubEvent
    {
        public ProductType ProductType { get; }

        public InstallStartingEvent(object sender, ProductType productType) : base(sender)
        {
            ProductType = productType;
        }
    }
}
