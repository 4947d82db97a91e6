/*
 * Publish and subscribe contract where each subscriber holds one callback per event type.
 */
namespace talnoVik.Common.Composition
{
    public interface IEventAggregator
    {
        void Publish<T>(T eventInfo) where T : IPubSubEvent;
        void Subscribe<T>(object subscriber, PubSubAction<T> action) where T : IPubSubEvent;
        void Unsubscribe<T>(object subscriber) where T : IPubSubEvent;
    }
}
