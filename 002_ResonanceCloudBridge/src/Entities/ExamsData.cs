/*
 * Holds one ear's raw measurement data for an exam, linked to its exam by ExamId and to its
 * transfer batch by TransferIdKey.
 */
namespace ResonanceCloudBridge.Entities;

public class ExamsData
{
    public string Guid { get; set; } = null!;
    public string ExamId { get; set; } = null!;
    public string TransferIdKey { get; set; } = null!;
    /// <summary>
    /// Zero marks the right ear and any other value the left, which is how the ear counts in Exams
    /// split these rows.
    /// </summary>
    public int IsLeftEar { get; set; }
    public string RawData { get; set; } = null!;
    public DateTime Timestamp { get; set; }

    // Required navigation property
    public virtual Exams Exam { get; set; } = null!;
    public virtual CloudTransferLog CloudTransferLog { get; set; } = null!;

}
