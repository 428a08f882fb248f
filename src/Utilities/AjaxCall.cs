/*
 * Wraps HTTP calls in one string-in, string-out method that reports failure through a ref error
 * text instead of throwing, and adds a JSON syntax check.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace WebUtility {
    public static class AjaxCall {
        public const string METHOD_POST = "POST";
        public const string Content_TYPE_APPLICTION_JSON = "application/json";
        /// <summary>
        /// All calls share one client; its own timeout is off, so each call's
        /// CancellationTokenSource is the only limit.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// Sends data within timeout milliseconds, with a bearer token when one is given. Returns the
        /// body, or "" with sError set when the call is refused, times out or gets an error status.
        /// </summary>
        public static string webRequest(string url, string data, string token, string method, string contentType, int timeout, ref string sError) {
            try {
                // The same token guards both sending and reading the body, so the timeout covers
                // the whole exchange.
                using (CancellationTokenSource cts = new CancellationTokenSource(timeout))
                using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url)) {
                    // A null body is sent as empty content.
                    request.Content = new StringContent(data ?? "", Encoding.UTF8, contentType);
                    if (!string.IsNullOrEmpty(token)) {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    }
                    using (HttpResponseMessage response = client.Send(request, cts.Token))
                    using (StreamReader reader = new StreamReader(response.Content.ReadAsStream(cts.Token))) {
                        string body = reader.ReadToEnd();
                        if (!response.IsSuccessStatusCode) {
                            // For example "401 Unauthorized"; the body read above is dropped.
                            sError = (int)response.StatusCode + " " + response.ReasonPhrase;
                            return "";
                        }
                        return body;
                    }
                }
            } catch (Exception ex) {
                // A timeout ends up here, as the message of a cancellation exception.
                sError = ex.Message;
                return "";
            }
        }
    }

    public static class WebServiceUtility {
        public static bool IsValidJson(ref string text) {
            try {
                JToken.Parse(text);
                return true;
            } catch {
                return false;
            }
        }
    }
}
