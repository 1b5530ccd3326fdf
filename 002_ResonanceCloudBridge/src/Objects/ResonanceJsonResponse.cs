using System.Text.Json.Serialization;

namespace ResonanceCloudBridge.Objects
{
    /// <summary>
    /// A response in a JSON frame. The "responseType" key is what Decode tells it by; a failure is
    /// answered with the type "error".
    /// </summary>
    public class ResonanceJsonResponse
    {
        [JsonPropertyName("responseType")]
        public string ResponseType { get; set; } = string.Empty;

        [JsonPropertyName("originalRequest")]
        public string OriginalRequest { get; set; } = string.Empty;

        [JsonPropertyName("originalRequestGUID")]
        public string OriginalRequestGUID { get; set; } = string.Empty;

        [JsonPropertyName("errorDescription")]
        public string ErrorDescription { get; set; } = string.Empty;

        [JsonPropertyName("httpStatusCode")]
        public string HttpStatusCode { get; set; } = string.Empty;

        /// <summary>
        /// The cloud's answer as JSON text.
        /// </summary>
        [JsonPropertyName("body")]
        public string Body { get; set; } = string.Empty;
    }
}
