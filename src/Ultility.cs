/*
 * Wraps the program's outbound HTTP calls: requesting a file id from a Seaweed assign endpoint,
 * uploading a stream, sending JSON, multipart, url-encoded or binary bodies, and downloading a
 * response stream. Most methods return an empty string on success and an error message otherwise,
 * and pass the response body or parsed object back through out parameters. The string-body
 * CallApiRaw overloads and the cookie and timeout variants all delegate to CallApiRawINOUTCookies.
 * Every request builder then hands off to WebResponse, which reads the body and turns HTTP error
 * replies into "StatusCode: body" messages. Several methods change process-wide
 * ServicePointManager settings before sending.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using static RALDAZA.Common;

namespace RALDAZA
{
    public static class Ultility
    {
       
		public static string NewSeaweedAssign(string seaweedSever, out Seaweed sea, string collection = "", int count = 0, int ttl = 0)
        {
            sea = new Seaweed();
            if (string.IsNullOrEmpty(seaweedSever))
            {
                return "Chưa có cấu hình SeaweedLink";
            }
            // The "m" suffix expresses the TTL in minutes. When there is no TTL, the query string
            // is opened with "?" below instead of "&".
            string urlTTL = ttl == 0 ? "" : "?ttl=" + ttl + "m";

            string urlCount = count > 0 ? $"count={count}" : "";
            if (!string.IsNullOrEmpty(collection))
            {
                collection = "&collection=" + collection;
            }
            string urlSeaweedServer = seaweedSever + urlTTL + (string.IsNullOrEmpty(urlTTL) ? "?" : "&") + urlCount + collection;
            string js;
            // isSynchronous true makes CallApiRaw wait for the reply and put its body in js. A
            // non-empty result is an error message, which is returned here with the URL appended.
            string result = CallApiRaw(true, urlSeaweedServer, "GET", "", "", out js);
            if (result.Length > 0)
            {
                return "CallApiRaw GetSeaweedAssign: " + result + ". " + urlSeaweedServer;
            }
            result = Convertor.JsonToObject(js, out sea);
            if (result.Length > 0)
            {
                return result;
            }
            if (!sea.url.StartsWith("http"))
            {
                sea.url = "http://" + sea.url;
            }
            return "";
        }
        /// <summary>
        /// Posts the stream as multipart/form-data with HttpClient and deserializes the JSON reply
        /// into result, which starts as an empty ExpandoObject. The stream must be seekable because
        /// it is rewound to the start before sending. The reply is parsed before
        /// EnsureSuccessStatusCode, so on a non-success status result still holds the server's
        /// parsed body while the method returns the message built in the catch.
        /// </summary>
        public static string UploadFileSeaweed(Stream stream, string fileName, string url, out object result)
        {
            result = new ExpandoObject();
            try
            {
                if (!url.StartsWith("http"))
                {
                    url = "http://" + url;
                }
                // These ServicePointManager settings are static, so they affect every later
                // request in the process and not just this upload.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using var client = new HttpClient();
                client.DefaultRequestHeaders.Accept.Clear();
                fileName = string.IsNullOrEmpty(fileName) ? "noname" : fileName;
                stream.Seek(0, SeekOrigin.Begin);
                using (var content = new MultipartFormDataContent())
                {
                    var streamContent = new StreamContent(stream);
                    streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    streamContent.Headers.Add("Content-Disposition", "form-data; name=\"import\"; filename=\"" + fileName + "\"");
                    content.Add(streamContent, "upload", fileName);
                    // The async send and read are blocked on with .Result and GetResult, so the
                    // method runs synchronously on the calling thread.
                    using var postResponse = client.PostAsync(url, content).Result;
                    string jsonResult = postResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    Convertor.JsonToObject<object>(jsonResult, out result);
                    postResponse.EnsureSuccessStatusCode();
                }
            }
            catch (Exception ex)
            {
                return $"[UploadFileSeaweed] error, Message: {ex.Message}, StackTrace: {ex.StackTrace}, InnerException: {ex.InnerException}, url: {url}";
            }
            return "";
        }
        /// <summary>
        /// Sends a string body without returning cookies. CallApiRawINOUTCookies applies the
        /// request rules and the default 25-second timeout.
        /// </summary>
        public static string CallApiRaw(bool isSynchronous, string urlAPI, string sMethod, string token, string sbody, out string dataWSResponse, List<Cookie> lstCookies = null)
        {
            return CallApiRawINOUTCookies(isSynchronous, urlAPI, sMethod, token, sbody, out dataWSResponse, out _, lstCookies);
        }
        /// <summary>
        /// Same as CallApiRaw, but with a caller-chosen timeout in milliseconds that defaults to
        /// 600000 (ten minutes) instead of 25000.
        /// </summary>
        public static string CallApiRawWithTimeOut(bool isSynchronous, string urlAPI, string sMethod, string token, string sbody, out string dataWSResponse, int Timeout = 600000)
        {
            return CallApiRawINOUTCookies(isSynchronous, urlAPI, sMethod, token, sbody, out dataWSResponse, out _, null, Timeout);
        }

        /// <summary>
        /// Returns the response cookies through oCookies. They stay null when the call fails before
        /// a response is read, or when isSynchronous is false.
        /// </summary>
        public static string CallApiRawGetCookies(bool isSynchronous, string urlAPI, string sMethod, string token, string sbody, out string dataWSResponse, out CookieCollection oCookies)
        {
            return CallApiRawINOUTCookies(isSynchronous, urlAPI, sMethod, token, sbody, out dataWSResponse, out oCookies);
        }
        public static string CallApiRawGetCookies(bool isSynchronous, string urlAPI, string sMethod, string token, string sbody, List<Cookie> lstCookies, out string dataWSResponse, out CookieCollection oCookies)
        {
            return CallApiRawINOUTCookies(isSynchronous, urlAPI, sMethod, token, sbody, out dataWSResponse, out oCookies, lstCookies);
        }

        /// <summary>
        /// Core string-body request: sets the JSON content type, an optional Authorization value,
        /// cookies and the body, then either fires the request or reads the reply through
        /// WebResponse. Any exception thrown while building or sending, such as a null sbody on
        /// POST, becomes the returned message instead of propagating.
        /// </summary>
        private static string CallApiRawINOUTCookies(bool isSynchronous, string urlAPI, string sMethod, string token, string sbody, out string dataWSResponse
            , out CookieCollection oCookies, List<Cookie> lstCookies = null, int Timeout = 25000)
        {
            dataWSResponse = "";
            oCookies = null;
            try
            {

                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlAPI);
                request.ServerCertificateValidationCallback += (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                request.Timeout = Timeout;
                request.Method = sMethod;
                request.ContentType = "application/json";
                // HttpWebRequest fills response.Cookies only when a CookieContainer is set, and
                // WebResponse hands those cookies back as oCookies. TryAddCookie also adds the
                // caller's cookies into this same container.
                request.CookieContainer = new CookieContainer();
                // Redirects are not followed, so the reply examined is the first one the server
                // sends.
                request.AllowAutoRedirect = false;

                if (lstCookies != null && lstCookies.Count > 0)
                {
                    lstCookies.ForEach(r => request.TryAddCookie(r));
                }

                if (!string.IsNullOrEmpty(token))
                {
                    // The token is sent verbatim, so the caller must include any scheme prefix
                    // such as "Bearer ".
                    request.Headers.Add("Authorization", token);
                }
                // Only POST and PUT carry a body, and sbody is ignored for other methods. The
                // comparison is case-sensitive, so "post" sends no body.
                if (sMethod == "POST" || sMethod == "PUT")
                {
                    var data = Encoding.UTF8.GetBytes(sbody);
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }

                // Fire-and-forget: the task is never awaited, so response, errors and cookies are
                // discarded (the response is disposed) and "" is returned whether or not the call
                // succeeds.
                if (isSynchronous == false)
                {
                    Task.Factory.FromAsync(request.BeginGetResponse, asyncResult => request.EndGetResponse(asyncResult).Dispose(), null);
                    return "";
                }
                return WebResponse(request, out dataWSResponse, out oCookies);
            }
            catch (Exception ex)
            {
                return ex.Message + $". Inner: {ex.InnerException}. Stacktrace: {ex.StackTrace}";
            }
        }

        /// <summary>
        /// Takes arbitrary headers instead of a token and always waits for the reply. It leaves
        /// ServicePointManager and redirect handling at whatever settings are current.
        /// </summary>
        public static string CallApiRaw(string urlAPI, string sMethod, Dictionary<string, string> headers, string sbody, out string dataWSResponse, List<Cookie> lstCookies = null)
        {
            dataWSResponse = "";
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlAPI);
                request.ServerCertificateValidationCallback += (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                request.Timeout = 25000;
                request.Method = sMethod;
                request.ContentType = "application/json";
                if (lstCookies != null && lstCookies.Count > 0)
                {
                    lstCookies.ForEach(r => request.TryAddCookie(r));
                }
                if (headers != null && headers.Count > 0)
                {
                    foreach (string key in headers.Keys)
                    {
                        // Adding a header that HttpWebRequest manages through a property, such as
                        // Content-Type, throws ArgumentException, which the catch turns into the
                        // returned message.
                        request.Headers.Add(key, headers[key]);
                    }
                }
                if (sMethod == "POST" || sMethod == "PUT")
                {
                    var data = Encoding.UTF8.GetBytes(sbody);
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
                return WebResponse(request, out dataWSResponse, out _);
            }
            catch (Exception ex)
            {
                return ex.Message + $". Inner: {ex.InnerException}. Stacktrace: {ex.StackTrace}";
            }
        }

        /// <summary>
        /// Sends formData as multipart/form-data with one text part per entry. A null or empty
        /// dictionary still produces an empty multipart body.
        /// </summary>
        public static string CallApiRaw(string urlAPI, string sMethod, Dictionary<string, string> formData, out string dataWSResponse, List<Cookie> lstCookies = null)
        {
            dataWSResponse = "";
            try
            {

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlAPI);
                request.ServerCertificateValidationCallback += (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                request.Timeout = 25000;
                request.Method = sMethod;
                if (lstCookies != null && lstCookies.Count > 0)
                {
                    lstCookies.ForEach(r => request.TryAddCookie(r));
                }

                var multipartContent = new MultipartFormDataContent();
                if (formData != null && formData.Count > 0)
                {
                    foreach (var item in formData)
                    {
                        // Each part is named by the dictionary key and carries its value.
                        multipartContent.Add(new StringContent(item.Value), item.Key);
                    }
                }

                // The content type has to come from the multipart content because it carries the
                // generated boundary the server uses to split the parts.
                request.ContentType = multipartContent.Headers.ContentType.ToString();
                // ContentLength covers the whole multipart body and has to match the bytes written
                // below.
                request.ContentLength = multipartContent.Headers.ContentLength.Value;
                if (sMethod == "POST" || sMethod == "PUT")
                {
                    var data = multipartContent.ReadAsByteArrayAsync().Result;
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
                return WebResponse(request, out dataWSResponse, out _);
            }
            catch (Exception ex)
            {
                return ex.Message + $". Inner: {ex.InnerException}. Stacktrace: {ex.StackTrace}";
            }
        }

        /// <summary>
        /// Sends requestData as an already-encoded form string. Unlike the other overloads, it
        /// writes the body for every method, not only POST and PUT.
        /// </summary>
        public static string CallApiRawUrlEncoded(string urlAPI, string sMethod, string requestData, out string dataWSResponse, List<Cookie> lstCookies = null)
        {
            dataWSResponse = "";
            try
            {

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlAPI);
                request.ServerCertificateValidationCallback += (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                request.Timeout = 25000;
                request.Method = sMethod;
                request.ContentType = @"application/x-www-form-urlencoded";
                if (lstCookies != null && lstCookies.Count > 0)
                {
                    lstCookies.ForEach(r => request.TryAddCookie(r));
                }
                // This turns off Expect: 100-continue for the whole process, so it affects later
                // requests made by other methods here until one of them sets it back to true.
                ServicePointManager.Expect100Continue = false;
                byte[] content = Encoding.UTF8.GetBytes(requestData);
                if (content != null)
                {
                    // ContentLength is the UTF-8 byte count, which differs from requestData.Length
                    // when the text has non-ASCII characters.
                    request.ContentLength = content.Length;
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(content, 0, content.Length);
                    }
                }

                return WebResponse(request, out dataWSResponse, out _);
            }
            catch (Exception ex)
            {
                return ex.Message + $". Inner: {ex.InnerException}. Stacktrace: {ex.StackTrace}";
            }
        }
        /// <summary>
        /// Binary counterpart of the string-body CallApiRaw: writes byteArr as
        /// application/octet-stream for POST and PUT. With isSynchronous false it starts the
        /// request, discards the reply and returns "".
        /// </summary>
        public static string CallApiRaw(bool isSynchronous, string urlAPI, string sMethod, string token, byte[] byteArr, out string dataWSResponse, List<Cookie> lstCookies = null)
        {
            dataWSResponse = "";
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlAPI);
                request.ServerCertificateValidationCallback += (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                request.Timeout = 25000;
                request.Method = sMethod;
                request.ContentType = "application/octet-stream";
                if (lstCookies != null && lstCookies.Count > 0)
                {
                    lstCookies.ForEach(r => request.TryAddCookie(r));
                }
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Add("Authorization", token);
                }
                if (sMethod == "POST" || sMethod == "PUT")
                {
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(byteArr, 0, byteArr.Length);
                    }
                }

                if (isSynchronous == false)
                {
                    Task.Factory.FromAsync(request.BeginGetResponse, asyncResult => request.EndGetResponse(asyncResult).Dispose(), null);
                    return "";
                }
                return WebResponse(request, out dataWSResponse, out _);
            }
            catch (Exception ex)
            {
                return ex.Message + $". Inner: {ex.InnerException}. Stacktrace: {ex.StackTrace}";
            }
        }
        /// <summary>
        /// Sends the request with GetResponse and reads the whole body as text into strRes. For an
        /// HTTP error reply it returns the status name and body (a 404 with body "missing" gives
        /// "NotFound: missing") and leaves strRes empty and cookies null. Only WebException is
        /// handled here; any other exception reaches the caller's catch block.
        /// </summary>
        private static string WebResponse(HttpWebRequest request, out string strRes, out CookieCollection cookies)
        {
            strRes = "";
            cookies = null;
            try
            {
                // The reader and stream are closed explicitly, and the using block disposes the
                // response after its cookies have been copied.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    var stream = response.GetResponseStream();
                    var sr = new StreamReader(stream);
                    strRes = sr.ReadToEnd();
                    sr.Close();
                    stream.Close();
                    cookies = response.Cookies;
                }
            }
            catch (WebException wex)
            {
                // A WebException without a response, such as a timeout or connection failure,
                // falls through to the generic message below.
                if (wex.Response != null)
                {
                    using (var errorResponse = wex.Response)
                    {
                        var httpResponse = (HttpWebResponse)errorResponse;
                        if (httpResponse == null) { return wex.Message; }
                        using (var data = errorResponse.GetResponseStream())
                        {
                            using (var reader = new StreamReader(data))
                            {
                                string text = reader.ReadToEnd();
                                return httpResponse.StatusCode + ": " + text;
                            }
                        }
                    }
                }
                return wex.Message + $". Inner: {wex.InnerException}. Stacktrace: {wex.StackTrace}";
            }
            return "";
        }
        /// <summary>
        /// Issues a GET (the default method) and returns the open response stream. The response is
        /// not disposed here, so the caller reads and closes the stream. Error statuses make
        /// GetResponse throw, so on any failure stream stays null and the message includes the URL.
        /// </summary>
        public static string DownloadFile(string urlAPI, string token, out Stream stream)
        {
            stream = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlAPI);
                request.ServerCertificateValidationCallback += (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                request.Timeout = 25000;
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Add("Authorization", token);
                }
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                if (request.ContentLength > 0)
                {
                    response.ContentLength = request.ContentLength;
                }
                stream = response.GetResponseStream();
            }
            catch (Exception ex)
            {
                return ex.Message + $" Url: {urlAPI}. Inner: {ex.InnerException}. Stacktrace: {ex.StackTrace}";
            }
            return "";
        }

        /// <summary>
        /// Extension used by every request builder to attach caller cookies, creating the container
        /// if it is missing. CookieContainer.Add throws when the cookie has no Domain, and that
        /// exception reaches the calling method's catch. Returns false only for a null request.
        /// </summary>
        public static bool TryAddCookie(this HttpWebRequest httpRequest, Cookie cookie)
        {
            if (httpRequest == null) { return false; }
            if (httpRequest.CookieContainer == null)
            {
                httpRequest.CookieContainer = new CookieContainer();
            }
            httpRequest.CookieContainer.Add(cookie);
            return true;
        }
    }
}
