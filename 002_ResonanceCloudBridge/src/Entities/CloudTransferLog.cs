/*
 * Records one cloud transfer batch, keyed by TransferIdKey, with its upload and success counts and
 * the exams and exam data it carried.
 */
namespace ResonanceCloudBridge.Entities;

public class CloudTransferLog
{
    public string TransferIdKey { get; set; } = null!;
    public DateTime Timestamp { get; set; }
    public int Uploaded { get; set; }
    public int Succeeded {  get; set; }

    public virtual ICollection<Exams> Exams { get; set; } = new List<Exams>();
    public virtual ICollection<ExamsData> ExamData { get; set; } = new List<ExamsData>();
}
