/*
 * Describes one target host: its base URL, the headers sent on every request, and the accepted
 * media type.
 */
using System.Collections.Generic;
using System.Net.Http.Headers;

namespace talnoVik.Common.Http
{
    public interface IHostConfiguration
    {
        string BaseUrl { get; }
        Dictionary<string, string> DefaultHeaders { get; }
        MediaTypeWithQualityHeaderValue AcceptedContent { get; }
    }
}
