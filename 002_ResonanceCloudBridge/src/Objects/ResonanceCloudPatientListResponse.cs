/*
 * Wraps the cloud reply whose patient array sits under the JSON key "subjects".
 */
using System.Text.Json.Serialization;

namespace ResonanceCloudBridge.Objects
{
    public class ResonanceCloudPatientListResponse
    {
        [JsonPropertyName("subjects")]
        public List<ResonanceCloudPatient> Patients { get; set; } = [];
    }
}
