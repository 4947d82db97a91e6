/*
 * Routes published events to callbacks registered per event type, keyed by the type's full name.
 * Subscribe finds or creates that type's dictionary and maps the subscriber object to one action,
 * so subscribing again replaces the earlier action. Publish invokes every stored action for the
 * type in turn. Unsubscribe removes the subscriber and drops the type's entry once it is empty.
 * Publishing a type with no entry adds an empty one as a side effect.
 */
using System.Collections.Generic;
using System.Linq;
using talnoVik.Common.Logging;

namespace talnoVik.Common.Composition
{
	public class EventAggregator : IEventAggregator
	{
		private readonly IBuddyLogger _logger;
		/// <summary>
		/// Static, so every aggregator instance shares one registry; each value is a
		/// Dictionary&lt;object, PubSubAction&lt;T&gt;&gt; for the T whose full name is its key.
		/// </summary>
		private static readonly Dictionary<string, object> Subscriptions = new Dictionary<string, object>();

		public EventAggregator(IBuddyLoggerFactory loggerFactory)
		{
			_logger = loggerFactory.GetLoggerFor<EventAggregator>();
			_logger.Trace("Created Event Aggregator.");
		}

		public void Publish<T>(T eventInfo) where T : IPubSubEvent
		{
			// Copying to an array lets a handler subscribe or unsubscribe during the loop without
			// breaking the enumeration.
			var subscribers = GetSubscribers<T>(GetEventKey<T>()).Values.ToArray();
			var eventTypeName = typeof(T).FullName;

			foreach (var subscriber in subscribers)
			{
				_logger.Trace($"Publishing {eventTypeName} event to {subscriber.GetType().Name}.");
				subscriber.Invoke(eventInfo);
			}
		}

		public void Subscribe<T>(object subscriber, PubSubAction<T> action) where T : IPubSubEvent
		{
			GetSubscribers<T>(GetEventKey<T>())[subscriber] = action;
		}

		public void Unsubscribe<T>(object subscriber) where T : IPubSubEvent
		{
			var eventKey = GetEventKey<T>();
			Dictionary<object, PubSubAction<T>> subscribers =
				Subscriptions.TryGetValue(eventKey, out object existingSubscribers)
					? (Dictionary<object, PubSubAction<T>>)existingSubscribers
					: null;

			if (subscribers == null) return;

			subscribers.Remove(subscriber);
			if (!subscribers.Any()) Subscriptions.Remove(eventKey);
		}

		private static Dictionary<object, PubSubAction<T>> GetSubscribers<T>(string eventKey) where T : IPubSubEvent
		{
			return Subscriptions.TryGetValue(eventKey, out object subscribers) 
				? (Dictionary<object, PubSubAction<T>>)subscribers 
				: GetNewSubscribersDictionary<T>(eventKey);
		}

		private static Dictionary<object, PubSubAction<T>> GetNewSubscribersDictionary<T>(string eventKey) where T : IPubSubEvent
		{
			var dict = new Dictionary<object, PubSubAction<T>>();
			Subscriptions.Add(eventKey, dict);
			return dict;
		}

		private static string GetEventKey<T>() where T : IPubSubEvent
		{
			return typeof(T).FullName;
		}
	}
}
