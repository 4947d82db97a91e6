/*
 * Creates a client provider configured for a given host.
 */
namespace talnoVik.Common.Http
{
    public interface IHttpClientFactory
    {
        IHttpClientProvider Get(IHostConfiguration hostConfig);
    }
}
