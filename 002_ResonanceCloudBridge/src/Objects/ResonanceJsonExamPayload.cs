/*
 * Describes exam results as nested JSON. A payload names a transfer and a device serial number and
 * lists subject entries, each pairing one person's details with their examinations and
 * attachments. An examination carries a device serial number and per-side item id lists under
 * exam_data, while an attachment stores one picture with its format, sizes and dimensions.
 * Properties map to mostly snake_case keys through JsonPropertyName, and string and list members
 * start empty, so a missing key leaves them empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ResonanceCloudBridge.Objects
{
    public class ResonanceJsonExamPayload
    {
        [JsonPropertyName("transferIdKey")]
        public String TransferIdKey { get; set; } = String.Empty;

        [JsonPropertyName("deviceSerialNumber")]
        public String DeviceSerialNumber { get; set; } = String.Empty;

        [JsonPropertyName("subjects")]
        public List<ResonanceJsonExamSubjects> Subjects { get; set; } = new List<ResonanceJsonExamSubjects>();
    }

    public class ResonanceJsonExamSubjects
    {
        /// <summary>
        /// Nullable, so the subject stays null when the key is absent, unlike the lists below,
        /// which default to empty. An explicit JSON null still sets a list to null.
        /// </summary>
        [JsonPropertyName("subject")]
        public ResonanceJsonExamSubject? Subject { get; set; }

        [JsonPropertyName("examinations")]
        public List<ResonanceJsonExamExamination> Examinations { get; set; } = new List<ResonanceJsonExamExamination>();

        [JsonPropertyName("attachments")]
        public List<ResonanceJsonExamAttachment> Attachments { get; set; } = new List<ResonanceJsonExamAttachment>();
    }

    public class ResonanceJsonExamSubject
    {
        [JsonPropertyName("guid")]
        public String Guid { get; set; } = String.Empty;

        [JsonPropertyName("student_id")]
        public String StudentId { get; set; } = String.Empty;

        [JsonPropertyName("subject_id")]
        public String SubjectId { get; set; } = String.Empty;

        [JsonPropertyName("firstname")]
        public String Firstname { get; set; } = String.Empty;

        [JsonPropertyName("lastname")]
        public String Lastname { get; set; } = String.Empty;

        /// <summary>
        /// yyyy-MM-dd, or empty when unknown.
        /// </summary>
        [JsonPropertyName("birthdate")]
        public String Birthdate { get; set; } = String.Empty;

        [JsonPropertyName("gender")]
        public String Gender { get; set; } = String.Empty;

        [JsonPropertyName("homeroom_teacher")]
        public String HomeroomTeacher { get; set; } = String.Empty;
    }

    public class ResonanceJsonExamExamination
    {
        [JsonPropertyName("name")]
        public String Name { get; set; } = String.Empty;

        /// <summary>
        /// Version and Code are read as JSON numbers; with default options a quoted value such as
        /// "3" fails deserialization.
        /// </summary>
        [JsonPropertyName("version")]
        public Int32 Version { get; set; }

        [JsonPropertyName("code")]
        public Int32 Code { get; set; }

        [JsonPropertyName("exam_guid")]
        public String ExamGuid { get; set; } = String.Empty;

        /// <summary>
        /// Date and Time are kept as the raw strings from the JSON and are not parsed here.
        /// </summary>
        [JsonPropertyName("date")]
        public String Date { get; set; } = String.Empty;

        [JsonPropertyName("time")]
        public String Time { get; set; } = String.Empty;

        [JsonPropertyName("device")]
        public ResonanceJsonExamDevice? Device { get; set; }

        [JsonPropertyName("exam_data")]
        public ResonanceJsonExamExamData? ExamData { get; set; }
    }

    /// <summary>
    /// One picture; Data holds it as base64 when Base64 is true.
    /// </summary>
    public class ResonanceJsonExamAttachment
    {
        [JsonPropertyName("attachment_guid")]
        public String AttachmentGuid { get; set; } = String.Empty;

        [JsonPropertyName("type")]
        public String Type { get; set; } = String.Empty;

        /// <summary>
        /// Carries the same exam_guid key as an examination.
        /// </summary>
        [JsonPropertyName("exam_guid")]
        public String ExamGuid { get; set; } = String.Empty;

        [JsonPropertyName("original_file_format")]
        public String OriginalFileFormat { get; set; } = String.Empty;

        [JsonPropertyName("base64")]
        public Boolean Base64 { get; set; }

        [JsonPropertyName("base64_size")]
        public Int32 Base64Size { get; set; }

        [JsonPropertyName("size")]
        public Int32 Size { get; set; }

        [JsonPropertyName("data")]
        public String Data { get; set; } = String.Empty;

        /// <summary>
        /// Width and Height stay 0 when their keys are absent.
        /// </summary>
        [JsonPropertyName("width")]
        public Int32 Width { get; set; }

        [JsonPropertyName("height")]
        public Int32 Height { get; set; }
    }

    public class ResonanceJsonExamDevice
    {
        [JsonPropertyName("serial_number")]
        public String SerialNumber { get; set; } = String.Empty;
    }

    public class ResonanceJsonExamCalibrationDates
    {

    }

    public class ResonanceJsonExamConfig
    {

    }

    public class ResonanceJsonExamExamData
    {
        /// <summary>
        /// These two keys are capitalized, unlike the rest. Default System.Text.Json matching is
        /// case-sensitive, so "right" or "left" would not bind.
        /// </summary>
        [JsonPropertyName("Right")]
        public ResonanceJsonExamExamDataEar? Right { get; set; }

        [JsonPropertyName("Left")]
        public ResonanceJsonExamExamDataEar? Left { get; set; }
    }

    public class ResonanceJsonExamExamDataEar
    {
        /// <summary>
        /// Item ids are kept as strings, and a side without this key keeps an empty list.
        /// </summary>
        [JsonPropertyName("items_id")]
        public List<String> ItemsId { get; set; } = new List<String>();
    }
}
