/*
 * Sends one request described by a ResonanceJsonRequest over HTTP and returns the raw response for
 * the caller to read and dispose. It checks the method name, copies the headers and, for a POST,
 * attaches the serialized body, using a new TLS 1.2 client on every call.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ResonanceCloudBridge.Objects;

namespace ResonanceCloudBridge.Handlers
{
    public class ResonanceCloudHandler
    {
        public async static Task<HttpResponseMessage> RequestAsync(ResonanceJsonRequest request)
        {
            // Only the lowercase strings "get" and "post" pass; "GET" or "Post" throw before any
            // connection is made.
            if (request.Method != "get" && request.Method != "post")
            {
                throw new HttpRequestException("Invalid HTTP method: " + request.Method);
            }

            HttpClientHandler handler = new HttpClientHandler
            {
                SslProtocols = System.Security.Authentication.SslProtocols.Tls12,
            };

            using HttpClient client = new HttpClient(handler);
            using HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Get, request.Url);

            // Content headers such as Content-Type are rejected by request headers, and Add throws
            // for them; a POST body gets its content type from the StringContent instead.
            foreach (var kvp in request.Headers)
            {
                httpRequest.Headers.Add(kvp.Key, kvp.Value);
            }

            if (request.Method == "post")
            {
                httpRequest.Method = HttpMethod.Post;
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(request.Body), Encoding.UTF8, "application/json");
            }

            // Zero or a negative value keeps HttpClient's default timeout; any positive value is
            // taken as seconds.
            if (request.Timeout > 0)
            {
                client.Timeout = TimeSpan.FromSeconds(request.Timeout);
            }

            return await client.SendAsync(httpRequest);
        }
    }
}
