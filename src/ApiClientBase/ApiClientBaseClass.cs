/*
 * Turns each HTTP verb into one synchronous JSON call through a single HttpClient shared by all
 * instances. The four public Send methods only choose the method and whether a body is allowed,
 * then hand off to SendRequest. SendRequest builds the URI, serializes the body with Json.NET,
 * copies the caller's headers and blocks until the response body is read. A non-success status is
 * described as "code reason", with the response text kept separately. HeaderValue is an immutable
 * name/value pair; ClientInfo has no members.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using Brimerel.Adapt.BaseModel;
using Newtonsoft.Json;

namespace Brimerel.ApiClientBase
{
    /// <summary>
    /// Sends JSON requests to baseUri + actionPath. Every outcome, a failure included, comes back as a
    /// BaseResult with the body size sent and the elapsed time; nothing is thrown.
    /// </summary>
    public class ApiClientBaseClass
    {
        /// <summary>
        /// Static, so every client instance shares one connection pool and HttpClient's default
        /// timeout and settings.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly string _baseUri;
        private readonly string _serviceId;
        private readonly ClientInfo _clientInfo;

        public ApiClientBaseClass(string baseUri, string serviceId, ClientInfo clientInfo)
        {
            _baseUri = baseUri;
            _serviceId = serviceId;
            _clientInfo = clientInfo;
        }

        public bool IsGatewayClient { get; set; }

        public BaseResult<T> SendGetRequest<T>(string actionPath, List<HeaderValue> headers = null)
        {
            return SendRequest<T>(HttpMethod.Get, null, actionPath, headers);
        }

        public BaseResult<T> SendPostRequest<T>(object data, string actionPath, List<HeaderValue> headers = null)
        {
            return SendRequest<T>(HttpMethod.Post, data, actionPath, headers);
        }

        public BaseResult<T> SendPutRequest<T>(object data, string actionPath, List<HeaderValue> headers = null)
        {
            return SendRequest<T>(HttpMethod.Put, data, actionPath, headers);
        }

        public BaseResult<T> SendDeleteRequest<T>(string actionPath, List<HeaderValue> headers = null)
        {
            return SendRequest<T>(HttpMethod.Delete, null, actionPath, headers);
        }

        private BaseResult<T> SendRequest<T>(HttpMethod method, object data, string actionPath, List<HeaderValue> headers)
        {
            var result = new BaseResult<T>();
            var stopwatch = Stopwatch.StartNew();
            try
            {
                using (var request = new HttpRequestMessage(method, _baseUri + actionPath))
                {
                    byte[] body = null;
                    if (data != null)
                    {
                        // The byte array is kept so that SentContentSize counts UTF-8 bytes, not
                        // characters. For example, the string principal-2 serializes to
                        // "principal-2" with quotes, which is 13 bytes.
                        body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
                        request.Content = new ByteArrayContent(body);
                        request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                    }
                    // A null header list is treated as empty. TryAddWithoutValidation skips format
                    // checks, and its false return is ignored, so a header it refuses is dropped
                    // silently.
                    foreach (var header in headers ?? new List<HeaderValue>())
                        request.Headers.TryAddWithoutValidation(header.Name, header.Value);

                    // Blocks on the async call. ConfigureAwait(false) keeps the continuation off
                    // any captured context, and GetResult rethrows the original exception rather
                    // than an AggregateException, so the catch below sees it directly.
                    using (var response = _httpClient.SendAsync(request).ConfigureAwait(false).GetAwaiter().GetResult())
                    {
                        // Set only once a response has arrived; when sending throws, the size
                        // stays 0.
                        result.SentContentSize = body?.Length ?? 0;
                        var content = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                        if (!response.IsSuccessStatusCode)
                        {
                            // For example, "404 NOT FOUND", using the reason phrase exactly as the
                            // server sent it.
                            result.Error = (int)response.StatusCode + " " + response.ReasonPhrase;
                            result.ErrorDetail = content;
                        }
                        else if (!string.IsNullOrEmpty(content))
                        {
                            // An empty success body leaves Result at default(T), such as null or
                            // false. A body that fails to deserialize throws into the catch, which
                            // leaves SentContentSize already filled in.
                            result.Result = JsonConvert.DeserializeObject<T>(content);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Covers refused connections, timeouts and JSON errors alike; the exception itself
                // is kept so callers can inspect it.
                result.Error = exception.Message;
                result.Exception = exception;
            }
            // Set on every path, failures included, and measured in milliseconds including time
            // spent reading and deserializing the body.
            result.Elapsed = stopwatch.Elapsed.TotalMilliseconds;
            return result;
        }
    }

    /// <summary>
    /// One request header; its name and value are fixed at construction.
    /// </summary>
    public class HeaderValue
    {
        public HeaderValue(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }

    /// <summary>
    /// Holds no data.
    /// </summary>
    public class ClientInfo
    {
    }
}
