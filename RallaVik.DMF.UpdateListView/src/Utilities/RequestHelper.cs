/*
 * Sends authenticated JSON GET and POST requests and turns the responses into typed objects. A
 * single static HttpClient is built on first use by InteropHelper for the scheme and authority of
 * the request URL, given OData verbose and gzip headers, and reused until ResetHttpClient disposes
 * it. Each response body is read through GetResponseStreamAsync, which unwraps gzip when the
 * server reports it, and is then deserialized with Json.NET. Request failures are logged and
 * rethrown.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;



namespace RallaVik.DMF.UpdateListView.Utilities
{
    internal static class RequestHelper
    {
        private static HttpClient s_client;
        /// <summary>
        /// Set by ResetHttpClient so the next request builds a fresh client instead of using the
        /// disposed one.
        /// </summary>
        private static bool s_httpClientIsDisposed;

        internal static void ResetHttpClient()
        {
            s_client?.Dispose();
            s_httpClientIsDisposed = true;
        }

        private static async Task<HttpClient> GetClientAsync(string url)
        {
            // Only scheme, host and port are passed for authentication, and only when a client is
            // created; later URLs on another host reuse the client made for the first.
            var baseUrl = new Uri(url).GetLeftPart(UriPartial.Authority);
            if (s_httpClientIsDisposed || s_client == null)
            {
                s_client = await InteropHelper.GetAuthenticatedHttpClientAsync(baseUrl);
                // Because gzip is requested explicitly, decompression is done by hand in
                // GetResponseStreamAsync.
                s_client.DefaultRequestHeaders.Add("Accept", "application/json; odata=verbose");
                s_client.DefaultRequestHeaders.Add("Accept-encoding", "gzip");
                s_httpClientIsDisposed = false;
            }
            return s_client;
        }

        internal static async Task<T> GetAsync<T>(string requestUrl) where T : class
        {
            try
            {
                var client = await GetClientAsync(requestUrl);
                var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
                using (var response = await client.SendAsync(request))
                {
                    // The status code is not checked here, so an error body is deserialized like
                    // any other.
                    return await DeserializeJsonResponseData<T>(response);
                }
            }
            catch (Exception e)
            {
                await Logging.LogAsync($"Could not get JSON request data. Turn on Information Logging for more info Exception Message:\"{e.Message}\"");
                throw;
            }
        }

        internal static async Task<T> PostAsync<T>(string requestUrl, string content) where T : class
        {
            try
            {
                var client = await GetClientAsync(requestUrl);
                var request = new HttpRequestMessage(HttpMethod.Post, requestUrl);
                request.Content = new StringContent(content, Encoding.UTF8, "application/json");
                using (var response = await client.SendAsync(request))
                {
                    // Statuses other than 200 and 202 are only logged; the body is still
                    // deserialized and returned.
                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.OK:
                        case HttpStatusCode.Accepted:
                            break;

                        default:
                            await Logging.LogAsync(response.ToString());
                            break;
                    }
                    return await DeserializeJsonResponseData<T>(response);
                }
            }
            catch (Exception e)
            {
                await Logging.LogAsync($"Could not get JSON request data. Turn on Information Logging for more info Exception Message:\"{e.Message}\"");
                throw;
            }
        }

        private static async Task<Stream> GetResponseStreamAsync(HttpResponseMessage response)
        {
            if (response == null)
            {
                await Logging.LogAsync("HttpWebResponse is null. Cannot get response stream.");
                return null;
            }

            var responseStream = await response.Content.ReadAsStreamAsync();
            if (responseStream == null)
            {
                await Logging.LogAsync("GetResponseStream did not return a Stream. Cannot get response string.");
                return null;
            }

            // TryGetValues leaves values null when the header is absent, which the null check
            // covers.
            response.Content.Headers.TryGetValues("Content-Encoding", out var values);
            if (values != null && values.Contains("gzip"))
            {
                await Logging.LogAsync($"Retrieving Request Response Stream Encoding:\"gzip ResponseCode:\"{response.StatusCode}\"");
                // Disposing the GZipStream also disposes the underlying response stream.
                return new GZipStream(responseStream, CompressionMode.Decompress);
            }

            await Logging.LogAsync($"Retrieving Request Response Stream Encoding:\"none ResponseCode:\"{response.StatusCode}\"");
            return responseStream;
        }

        internal static async Task<string> GetResponseString(HttpResponseMessage response)
        {
            using (var stream = await GetResponseStreamAsync(response))
            {
                using (var readStream = new StreamReader(stream, Encoding.UTF8))
                {
                    // The body is decoded as UTF-8 whatever charset the response declares.
                    return await readStream.ReadToEndAsync();
                }
            }
        }

        private static async Task<T> DeserializeJsonResponseData<T>(HttpResponseMessage response)
        {
            var responseString = await GetResponseString(response);
            return JsonConvert.DeserializeObject<T>(responseString);
        }
    }
}
