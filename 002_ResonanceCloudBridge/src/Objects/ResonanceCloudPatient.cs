/*
 * Describes one patient entry from the cloud's patient list, with each property bound to a
 * lowercase JSON name by its attribute; the string properties start empty, so a key absent from
 * the JSON leaves "" rather than null.
 */
using System.Text.Json.Serialization;

namespace ResonanceCloudBridge.Objects
{
    public class ResonanceCloudPatient
    {
        [JsonPropertyName("guid")]
        public Guid Guid { get; set; }

        [JsonPropertyName("lastname")]
        public string Lastname { get; set; } = string.Empty;

        [JsonPropertyName("firstname")]
        public string Firstname { get; set; } = string.Empty;

        [JsonPropertyName("student_id")]
        public string StudentId { get; set; } = string.Empty;

        [JsonPropertyName("gender")]
        public string Gender { get; set; } = string.Empty;

        [JsonPropertyName("birthdate")]
        public DateTime Birthdate { get; set; }

        [JsonPropertyName("homeroom_teacher")]
        public string HomeroomTeacher { get; set; } = string.Empty;
    }
}
