namespace myGPBuddyWidgetManager.InterProcess
{
    /// <summary>
    /// Clients can reach the server only between Start and Stop.
    /// </summary>
    public interface IInterProcessCommsServer
    {
        /// <summary>
        /// Starts the server. This starts the service that listens for client requests.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the server.
        /// </summary>
        void Stop();
    }
}
