using System.Text.Json.Serialization;

namespace ResonanceCloudBridge.Objects
{
    /// <summary>
    /// A request in a JSON frame: from the device, which names the cloud call to make, or from the
    /// bridge to the cloud. The "requestType" key is what Decode tells it by.
    /// </summary>
    public class ResonanceJsonRequest
    {
        [JsonPropertyName("requestType")]
        public string RequestType { get; set; } = string.Empty;

        [JsonPropertyName("guid")]
        public string Guid { get; set; } = string.Empty;

        [JsonPropertyName("expectedResponseType")]
        public string ExpectedResponseType { get; set; } = string.Empty;

        [JsonPropertyName("internalOnly")]
        public bool InternalOnly { get; set; }

        [JsonPropertyName("url")]
        public string Url { get; set; } = string.Empty;

        /// <summary>
        /// "get" or "post", in lower case.
        /// </summary>
        [JsonPropertyName("method")]
        public string Method { get; set; } = string.Empty;

        /// <summary>
        /// Seconds; zero or less keeps HttpClient's default.
        /// </summary>
        [JsonPropertyName("timeout")]
        public int Timeout { get; set; }

        /// <summary>
        /// Settable, so a request read from the device keeps its headers.
        /// </summary>
        [JsonPropertyName("headers")]
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

        [JsonPropertyName("body")]
        public object? Body { get; set; }
    }
}
