namespace talnoVik.Common.Composition
{
    // A delegate type for passing around subscriptions to the pub/sub mechanism in a type safe and storable fashion.
    public delegate void PubSubAction<in T>(T actionInfo) where T : IPubSubEvent;
}
