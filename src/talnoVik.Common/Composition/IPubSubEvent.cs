/*
 * Minimal shape of any published event: it exposes the object that raised it.
 */
namespace talnoVik.Common.Composition
{
    public interface IPubSubEvent
    {
	    object Sender { get; }
	}
}
