/*
 * Sends the provider's API requests with the right credentials. CreateHttpRequestMessageWithToken
 * builds each request, and when user-specific authentication is on it sets a per-request
 * Authorization header from the editor's cookie token or from the common API key. The GET and POST
 * helpers then send the request through the provider's shared HttpClient. Without user-specific
 * authentication no header is set, so the client's default API key header applies.
 */
using AdaptiveImages.Providers;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Threading.Tasks;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Security;
using AdaptiveImages.Helpers;
using Microsoft.Extensions.Logging;

namespace AdaptiveImages.Teldevik
{
    internal static class TeldevikImageProviderExtensions
    {
        /// <summary>
        /// Resolved lazily from the service locator, since a static class cannot take constructor
        /// injection.
        /// </summary>
        private static readonly Injected<ILogger<TeldevikImageProvider>> _logger;

        internal static async Task<HttpRequestMessage> CreateHttpRequestMessageWithToken(this TeldevikImageProvider imageProvider, HttpMethod method, string url)
        {
            HttpRequestMessage requestMessage = new HttpRequestMessage(method, url);

            // If multi-user token-based authentication is enabled, we must use user-specific tokens for all outgoing API calls
            if (imageProvider.Settings.UserSpecificAuthentication)
            {
                string? cmsToken;
                // CMS editors get their own token through Authentication, which may call the token
                // endpoint and set a cookie; any other context uses the common key.
                if (SecurityUtil.IsCmsUser(PrincipalInfo.CurrentPrincipal))
                {
                    var auth = new Authentication(imageProvider);
                    cmsToken = await auth.GetCurrentToken();
                }
                else
                {
                    cmsToken = imageProvider.Settings.CommonUserApiKey;
                }

                if (string.IsNullOrWhiteSpace(cmsToken))
                    throw new SecurityException("Failed to generate API token.");


                // A header set on the request takes precedence over the HttpClient default, so the
                // configured API key is not sent as well.
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("APIKEY", cmsToken);

            }

            return requestMessage;
        }

        internal static async Task<string> GetStringAsyncWithToken(this TeldevikImageProvider imageProvider, string url)
        {
            using(var request = await imageProvider.CreateHttpRequestMessageWithToken(HttpMethod.Get, url))
            {
                var response = await imageProvider.HttpClient.SendAsync(request);
                // Non-success statuses throw HttpRequestException instead of returning an error
                // body.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }

        internal static async Task<byte[]> GetByteArrayAsyncWithToken(this TeldevikImageProvider imageProvider, string downloadUrl)
        {
            using (var request = await imageProvider.CreateHttpRequestMessageWithToken(HttpMethod.Get, downloadUrl))
            {
                var response = await imageProvider.HttpClient.SendAsync(request);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync();
            }
        }

        internal static async Task<HttpResponseMessage> PostAsyncWithToken(this TeldevikImageProvider imageProvider, string url, HttpContent payload)
        {
            using (var request = await imageProvider.CreateHttpRequestMessageWithToken(HttpMethod.Post, url))
            {
                request.Content = payload;
                HttpResponseMessage response = null;
                try
                {
                    response = await imageProvider.HttpClient.SendAsync(request);
                }
                catch (Exception ex)
                {
                    // Failures are logged and turned into a 500 response, so callers see one shape
                    // for network and server errors and must check the status themselves.
                    _logger.Service.LogError(ex, "Teldevik API POST request failed");
                    response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }

                return response;
            }
        }
    }
}
