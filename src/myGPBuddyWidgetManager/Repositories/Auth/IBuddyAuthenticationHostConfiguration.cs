/*
 * Host settings for the authentication service, adding its health check endpoint.
 */
using talnoVik.Common.Http;

namespace myGPBuddyWidgetManager.Repositories.Auth
{
    public interface IBuddyAuthenticationHostConfiguration : IHostConfiguration
    {
        string HealthCheckEndPoint { get; }
    }
}
