/*
 * Reports that an install finished, carrying the product type and the version string so
 * subscribers can tell which product changed.
 */
using talnoVik.Common.Composition;
using myGPBuddyWidgetManager.Data;

namespace myGPBuddyWidgetManager.AggregateEvents
{
    public class InstallCompletedEvent : PubSubEvent
    {
        public InstallCompletedEvent(object sender, ProductType productType, string version) : base(sender)
        {
            ProductType = productType;
            Version = version;
        }

        public ProductType ProductType { get; }
        public string Version { get; }
    }
}
