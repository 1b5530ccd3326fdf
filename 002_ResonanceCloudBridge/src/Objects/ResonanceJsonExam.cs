using System.Text.Json.Serialization;

namespace ResonanceCloudBridge.Objects
{
    /// <summary>
    /// One upload of the bridge's own exams, with the ids of the exams and pictures that it holds,
    /// so that they can be stamped once the cloud accepts it.
    /// </summary>
    public class ResonanceJsonExam : ResonanceCloudTransferSubjectDataBody
    {
        [JsonPropertyName("ExamsGUID")]
        public List<String> ExamsGUID { get; set; } = new List<String>();

        [JsonPropertyName("ExamsDataGUID")]
        public List<String> ExamsDataGUID { get; set; } = new List<String>();
    }
}
