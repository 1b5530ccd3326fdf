using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ResonanceCloudBridge.Objects
{
    /// <summary>
    /// Root of the exam upload; the JSON names are lower case and snake_case, unlike the transfer
    /// state response.
    /// </summary>
    public class ResonanceJsonExamPayload
    {
        [JsonPropertyName("transferIdKey")]
        public String TransferIdKey { get; set; } = String.Empty;

        [JsonPropertyName("deviceSerialNumber")]
        public String DeviceSerialNumber { get; set; } = String.Empty;

        [JsonPropertyName("subjects")]
        public List<ResonanceJsonExamSubjects> Subjects { get; set; } = new List<ResonanceJsonExamSubjects>();
    }

    /// <summary>
    /// One subject with its examinations and attachments; Subject is nullable because the JSON may
    /// omit it, while the lists default to empty.
    /// </summary>
    public class ResonanceJsonExamSubjects
    {
        [JsonPropertyName("subject")]
        public ResonanceJsonExamSubject? Subject { get; set; }

        [JsonPropertyName("examinations")]
        public List<ResonanceJsonExamExamination> Examinations { get; set; } = new List<ResonanceJsonExamExamination>();

        [JsonPropertyName("attachments")]
        public List<ResonanceJsonExamAttachment> Attachments { get; set; } = new List<ResonanceJsonExamAttachment>();
    }

    public class ResonanceJsonExamDevice
    {
        [JsonPropertyName("serial_number")]
        public String SerialNumber { get; set; } = String.Empty;
    }

    /// <summary>
    /// Has no members, so serializing it always yields an empty object.
    /// </summary>
    public class ResonanceJsonExamCalibrationDates
    {

    }

    public class ResonanceJsonExamConfig
    {

    }

    public class ResonanceJsonExamExamData
    {
        /// <summary>
        /// Either ear may be absent, so both sides are nullable.
        /// </summary>
        [JsonPropertyName("Right")]
        public ResonanceJsonExamExamDataEar? Right { get; set; }

        [JsonPropertyName("Left")]
        public ResonanceJsonExamExamDataEar? Left { get; set; }
    }

    public class ResonanceJsonExamExamDataEar
    {
        [JsonPropertyName("items_id")]
        public List<String> ItemsId { get; set; } = new List<String>();
    }
}
