/*
 * Carries a property name and its boxed new value; ClinicalSystemManager reacts only when the name
 * is "ClinicalSystemType", and a null value stops monitoring.
 */
using talnoVik.Common.Composition;

namespace myGPBuddyWidgetManager.AggregateEvents
{
    public class SystemPropertyChangedEvent : PubSubEvent
    {
        public SystemPropertyChangedEvent(object sender, string propertyName, object newValue) : base(sender)
        {
            PropertyName = propertyName;
            NewValue = newValue;
        }

        public string PropertyName { get; }
        public object NewValue { get; }
    }
}
