/*
 * Base event class that keeps the sender given at construction, read-only afterwards.
 */
namespace talnoVik.Common.Composition
{
	public abstract class PubSubEvent : IPubSubEvent
	{
		protected PubSubEvent(object sender)
		{
			Sender = sender;
		}

		public object Sender { get; }
	}
}
