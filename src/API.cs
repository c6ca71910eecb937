/*
 * Sends one HTTP request and turns the outcome into an ErrorOr result: the response body as a
 * string on a 2xx status, otherwise an Error whose code names the status or the exception. Both
 * public entry points forward to BaseApiRawAsync. It builds the request, adds an optional
 * Authorization value and extra headers, and runs it on one shared HttpClient under a per-call
 * cancellation timeout. Every failure, whether a status or a thrown exception, is caught and
 * returned rather than thrown, with request details attached as error metadata.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ErrorOr;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using RALDAZA.Core;

namespace RALDAZA
{
    public static class API
    {
        /// <summary>
        /// Redirects are not followed, so a 3xx reply is not a success and comes back as an
        /// HTTP_3xx error. The client has no timeout of its own: each call's timeout applies.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient(
            new HttpClientHandler
            {
                AllowAutoRedirect = false
            }
        ) { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// The token becomes the raw Authorization header value, so any scheme prefix must already
        /// be in it. The timeout, in milliseconds, is forwarded explicitly, so the private method's
        /// own default never applies here.
        /// </summary>
        public static async Task<ErrorOr<string>> CallApiRawAsync(string urlAPI, string sMethod, string token, string sbody, int timeout = 250000, string contentType = "application/json")
        {
            return await BaseApiRawAsync(urlAPI, sMethod, token, sbody, timeout, contentType);
        }

        public static async Task<ErrorOr<string>> CallApiRawHeadersAsync(string urlAPI, string sMethod, Dictionary<string, string> headers, string sbody, int timeout = 250000, string contentType = "application/json")
        {
            // No token is passed, so any authorization must travel in the headers dictionary.
            return await BaseApiRawAsync(urlAPI, sMethod, "", sbody, timeout, contentType, headers);
        }

        private static async Task<ErrorOr<string>> BaseApiRawAsync(
            string urlAPI,
            string sMethod,
            string token,
            string sbody,
            int timeout = 25000,
            string contentType = "application/json",
            Dictionary<string, string> headers = null)
        {
            try
            {
                using var request = new HttpRequestMessage(new HttpMethod(sMethod), urlAPI);
                request.Headers.Accept.Clear();

                if (Common.IsNotEmpty(token))
                    request.Headers.TryAddWithoutValidation("Authorization", token);

                // Add custom headers
                if (headers != null && headers.Count > 0)
                {
                    foreach (var header in headers)
                    {
                        // The result of TryAddWithoutValidation is ignored, so a name the
                        // request-header collection rejects, such as a content header like
                        // Content-Type, is dropped without error. The content type comes only from
                        // the contentType parameter.
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }

                // Apply body only for methods that support it
                if (sMethod.Equals("POST", StringComparison.OrdinalIgnoreCase) ||
                    sMethod.Equals("PUT", StringComparison.OrdinalIgnoreCase) ||
                    sMethod.Equals("PATCH", StringComparison.OrdinalIgnoreCase))
                {
                    // For other methods such as GET or DELETE, sbody is ignored. A null sbody here
                    // makes StringContent throw, and that exception lands in the general catch.
                    request.Content = new StringContent(sbody, Encoding.UTF8, contentType);
                }

                // The shared client's Timeout is infinite, so this timeout alone ends the call.
                using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeout));
                using var response = await _httpClient.SendAsync(request, cts.Token);

                // The body is read before the status check so that a failed call can carry the
                // server's reply in its error.
                var resultString = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                    return resultString;

                var metadata = new ApiErrorMetadata
                {
                    RequestUrl = urlAPI,
                    RequestMethod = sMethod,
                    StatusCode = (int)response.StatusCode,
                    ReasonPhrase = response.ReasonPhrase ?? string.Empty,
                    ResponseBody = resultString
                };

                // Example: a 404 reply yields code HTTP_404 and a message naming the status as
                // NotFound, followed by the body.
                var error = ErrorOr.Error.Failure(
                    $"HTTP_{metadata.StatusCode}",
                    $"API call failed with status {response.StatusCode}: {resultString}",
                    metadata.ToDictionary());

                return error;
            }
            catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                // Both timeout catches return the same HTTP_Timeout code. This one matches only
                // cancellations whose inner exception is a TimeoutException, and the next catch
                // takes every other TaskCanceledException.
                var metadata = new ApiErrorMetadata
                {
                    RequestUrl = urlAPI,
                    RequestMethod = sMethod,
                    TimeoutMs = timeout,
                    ExceptionType = ex.GetType().Name,
                    ExceptionMessage = ex.Message
                };

                var error = ErrorOr.Error.Failure(
                    "HTTP_Timeout",
                    $"Request timeout after {timeout}ms",
                    metadata.ToDictionary());

                return error;
            }
            catch (TaskCanceledException ex)
            {
                var metadata = new ApiErrorMetadata
                {
                    RequestUrl = urlAPI,
                    RequestMethod = sMethod,
                    TimeoutMs = timeout,
                    ExceptionType = ex.GetType().Name,
                    ExceptionMessage = ex.Message
                };

                var error = ErrorOr.Error.Failure(
                    "HTTP_Timeout",
                    $"Request was cancelled or timed out: {ex.Message}",
                    metadata.ToDictionary());

                return error;
            }
            catch (HttpRequestException ex)
            {
                // Connection-level failures land here, and no status code exists for them, so the
                // inner exception's message and the stack trace are recorded instead.
                var metadata = new ApiErrorMetadata
                {
                    RequestUrl = urlAPI,
                    RequestMethod = sMethod,
                    ExceptionType = ex.GetType().Name,
                    ExceptionMessage = ex.Message,
                    InnerException = ex.InnerException?.Message ?? string.Empty,
                    StackTrace = ex.StackTrace ?? string.Empty
                };

                var error = ErrorOr.Error.Failure(
                    "HTTP_RequestException",
                    $"HTTP request error: {ex.Message}",
                    metadata.ToDictionary());

                return error;
            }
            catch (Exception ex)
            {
                var metadata = new ApiErrorMetadata
                {
                    RequestUrl = urlAPI,
                    RequestMethod = sMethod,
                    ExceptionType = ex.GetType().FullName ?? string.Empty,
                    ExceptionMessage = ex.Message,
                    InnerException = ex.InnerException?.Message ?? string.Empty,
                    StackTrace = ex.StackTrace ?? string.Empty
                };

                // Any other exception, for example one raised while building the request, gets the
                // exception's short type name as its error code, while the metadata records the
                // full type name.
                var error = ErrorOr.Error.Failure(
                    ex.GetType().Name,
                    ex.Message,
                    metadata.ToDictionary());

                return error;
            }
        }
    }
}
