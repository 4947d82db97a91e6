/*
 * Base class for repositories that talk JSON over HTTP. The constructor asks the client factory
 * for a provider built from the host configuration, and the protected GET, POST and PUT helpers
 * send requests through it. They turn non-success status codes into exceptions and log every
 * failure before wrapping it in the matching verb exception. Subclasses then turn the returned
 * content into objects with GetDataFromContentAsync, which reports read or parse failures as
 * DeserializationException.
 */
using talnoVik.Common.Http.Exceptions;
using talnoVik.Common.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace talnoVik.Common.Http
{
    public abstract class HttpRepositoryBase
    {
        private readonly IHttpClientProvider _client;
        protected IBuddyLogger Logger { get; }


        protected HttpRepositoryBase(IHostConfiguration hostConfig, IHttpClientFactory clientFactory, IBuddyLogger logger)
        {
            Logger = logger;
            // The provider is built once per repository instance and reused for every call it
            // makes.
            _client = clientFactory.Get(hostConfig);
        }

        protected async Task<HttpContent> GetAsync(string endPoint, Dictionary<string, string> queryParams = null)
        {
            Logger.Debug("About to make HTTP GET request.");

            try
            {
                Logger.Debug($"Making HTTP GET request to '{_client.BaseAddress}{endPoint}'.");
                // The path is escaped as a whole, then the query string is appended with each key
                // and value escaped on its own; for example endPoint "items" with {a: "1", b: "x
                // y"} becomes "items?a=1&b=x%20y".
                var endpointWithQueryParams = Uri.EscapeUriString(endPoint) + GetQueryString(queryParams);

                var response = await _client.GetAsync(endpointWithQueryParams);

                Logger.Debug($"HTTP GET response status was {response.StatusCode}.");

                // A non-success status throws HttpRequestException here, which the catch below
                // wraps like any other failure, so callers only ever see AlnelixHttpGetException.
                response.EnsureSuccessStatusCode();

                return response.Content;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ex.Message);
                var errorMessage = $"An exception was thrown executing a get call to '{_client.BaseAddress}{endPoint}'.";
                Logger.Error(ex, errorMessage);
                throw new AlnelixHttpGetException(errorMessage, ex);
            }
        }

        /// <summary>
        /// Returns an empty string for a null or empty dictionary; otherwise it puts "?" before the
        /// first pair and "&amp;" before each later one, in the dictionary's enumeration order.
        /// </summary>
        private string GetQueryString(Dictionary<string, string> queryParams)
        {
            if (queryParams == null || queryParams.Count == 0)
            {
                return string.Empty;
            }

            var prefix = "?";
            var queryStringBuilder = new StringBuilder();

            foreach (var queryParam in queryParams)
            {
                queryStringBuilder.Append(prefix + Uri.EscapeDataString(queryParam.Key) + "=" + Uri.EscapeDataString(queryParam.Value));

                prefix = "&";
            }

            return queryStringBuilder.ToString();
        }

        protected async Task<HttpContent> PostAsync(string endPoint)
        {
            // Sends a POST with no body: the null object serialises to an empty string that is
            // still labelled application/json.
            return await PostAsync<object>(endPoint, null);
        }

        protected async Task<HttpContent> PostAsync<T>(string endPoint, T body)
        {
            Logger.Debug("About to make HTTP POST request.");
            // Built before the try so every catch can name the URL; it is only text for logging,
            // while the request passes endPoint for HttpClient to resolve against its base
            // address.
            var callUrl = $"{_client.BaseAddress}{endPoint}";

            try
            {
                Logger.Debug("Making HTTP POST request.");

                var httpContent = new StringContent(SerializeAsJson(body), Encoding.UTF8, "application/json");
                // A non-success status makes EnsureSuccessStatusCode throw HttpRequestException,
                // which the second catch handles.
                var response = (await _client.PostAsync(endPoint, httpContent)).EnsureSuccessStatusCode();

                Logger.Debug("Made HTTP POST Request.");

                return response.Content;
            }
            catch (InvalidOperationException iox)
            {
                // HttpClient raises InvalidOperationException when, for instance, a relative URI
                // is used with no base address set. The catches run from specific to general, and
                // each wraps the error in AlnelixHttpPostException with the URL in the message.
                var message = $"An attempt to execute a POST call to {callUrl} was invalid, possibly because of a bad url.";
                Logger.Error(iox, message);
                throw new AlnelixHttpPostException(message, iox);
            }
            catch (HttpRequestException hrex)
            {
                var message = $"An exception was thrown by the HTTP request operation executing a POST call to {callUrl}, possibly because of an infrastructure issue or a bad request.";
                Logger.Error(hrex, message);
                throw new AlnelixHttpPostException(message, hrex);
            }
            catch (Exception ex)
            {
                var message = $"An unexpected exception was thrown executing a put call to {callUrl}.";
                Logger.Error(ex, message);
                throw new AlnelixHttpPostException(message, ex);
            }
        }

        protected async Task<HttpContent> PutAsync(string endPoint)
        {
            return await PutAsync<object>(endPoint, null);
        }

        protected async Task<HttpContent> PutAsync<T>(string endPoint, T body)
        {
            Logger.Debug($"about to make HTTP PUT request.");
            var callUrl = $"{_client.BaseAddress}{endPoint}";

            try
            {
                var httpContent = new StringContent(SerializeAsJson(body), Encoding.UTF8, "application/json");

                Logger.Debug($"Making HTTP PUT request.");
                var response = (await _client.PutAsync(endPoint, httpContent)).EnsureSuccessStatusCode();
                Logger.Debug($"Made HTTP PUT request.");
                return response.Content;
            }
            catch (InvalidOperationException iox)
            {
                // These catches follow the same order as in PostAsync, wrapping each error in
                // AlnelixHttpPutException instead.
                var message = $"An attempt to execute a PUT call to {callUrl} was invalid, possibly because of a bad url.";
                Logger.Error(iox, message);
                throw new AlnelixHttpPutException(message, iox);
            }
            catch (HttpRequestException hrex)
            {
                var message = $"An exception was thrown by the HTTP request operation executing a PUT call to {callUrl}, possibly because of an infrastructure issue or a bad request.";
                Logger.Error(hrex, message);
                throw new AlnelixHttpPutException(message, hrex);
            }
            catch (Exception ex)
            {
                var message = $"An unexpected exception was thrown executing a put call to {callUrl}.";
                Logger.Error(ex, message);
                throw new AlnelixHttpPutException(message, ex);
            }
        }

        protected static string SerializeAsJson<T>(T obj)
        {
            // Null yields an empty string rather than the JSON literal null, so bodyless calls
            // send no content bytes.
            if (obj != null)
            {
                return JsonConvert.SerializeObject(obj);
            }

            return string.Empty;
        }

        protected static async Task<T> GetDataFromContentAsync<T>(HttpContent content)
        {
            try
            {
                // Reading and parsing sit in one try, so a failure in either surfaces as
                // DeserializationException with the original exception as its inner exception.
                return JsonConvert.DeserializeObject<T>(await content.ReadAsStringAsync());
            }
            catch (Exception ex)
            {
                throw new DeserializationException("The content returned could not be deserialized", ex);
            }
        }
    }
}
