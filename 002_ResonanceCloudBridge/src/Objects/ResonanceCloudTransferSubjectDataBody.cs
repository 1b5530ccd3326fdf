using System.Text.Json.Serialization;

namespace ResonanceCloudBridge.Objects
{
    /// <summary>
    /// The body of a cloud upload (ActionPayloadUpload), from the device's transfer or the bridge's
    /// own upload. Payload is a ResonanceJsonExamPayload as JSON text.
    /// </summary>
    public class ResonanceCloudTransferSubjectDataBody
    {
        [JsonPropertyName("DeviceName")]
        public String DeviceName { get; set; } = String.Empty;

        [JsonPropertyName("DeviceSerialNumber")]
        public String DeviceSerialNumber { get; set; } = String.Empty;

        [JsonPropertyName("TransferIdKey")]
        public String TransferIdKey { get; set; } = String.Empty;

        [JsonPropertyName("IntegrationIdKey")]
        public String IntegrationIdKey { get; set; } = String.Empty;

        [JsonPropertyName("Payload")]
        public String Payload { get; set; } = String.Empty;
    }
}
