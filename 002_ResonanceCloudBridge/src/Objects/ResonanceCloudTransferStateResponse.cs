/*
 * Holds the state of one cloud transfer for JSON: the payload size, whether sending failed and the
 * exception text, several identifying keys, the device name and serial number, the endpoint URL
 * and the sender IP.
 */
using System;
using System.Text.Json.Serialization;

namespace ResonanceCloudBridge.Objects
{
    public class ResonanceCloudTransferStateResponse
    {
        /// <summary>
        /// Each JsonPropertyName repeats its property name exactly. Default System.Text.Json
        /// matching is case-sensitive, so a key spelled with different casing is ignored.
        /// </summary>
        [JsonPropertyName("PayloadSize")]
        public Int32 PayloadSize { get; set; }

        [JsonPropertyName("SendFail")]
        public Boolean SendFail { get; set; }

        [JsonPropertyName("PartitionKey")]
        public String PartitionKey { get; set; } = String.Empty;

        [JsonPropertyName("RowKey")]
        public String RowKey { get; set; } = String.Empty;

        [JsonPropertyName("IdKey")]
        public String IdKey { get; set; } = String.Empty;

        [JsonPropertyName("TransferIdKey")]
        public String TransferIdKey { get; set; } = String.Empty;

        [JsonPropertyName("IntegrationIdKey")]
        public String IntegrationIdKey { get; set; } = String.Empty;

        [JsonPropertyName("DeviceName")]
        public String DeviceName { get; set; } = String.Empty;

        [JsonPropertyName("DeviceSerialNumber")]
        public String DeviceSerialNumber { get; set; } = String.Empty;

        [JsonPropertyName("EndpointURL")]
        public String EndpointURL { get; set; } = String.Empty;

        [JsonPropertyName("SenderIP")]
        public String SenderIP { get; set; } = String.Empty;

        [JsonPropertyName("SendException")]
        public String SendException { get; set; } = String.Empty;

        /// <summary>
        /// Typed as Object, so System.Text.Json reads any JSON value here as a JsonElement rather
        /// than a string.
        /// </summary>
        [JsonPropertyName("ETag")]
        public Object ETag { get; set; } = String.Empty;
    }
}
