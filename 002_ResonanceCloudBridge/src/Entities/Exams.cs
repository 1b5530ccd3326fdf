namespace ResonanceCloudBridge.Entities;

/// <summary>
/// This table can be large. 
/// </summary>
public class Exams {
    public string Guid { get; set; } = null!;
    public string? PatientId { get; set; }
    public string TransferIdKey { get; set; } = null!;
    public DateTime Timestamp { get; set; }

    // Navigation property
    public virtual Patients Patient { get; set; } = null!;
    public virtual CloudTransferLog CloudTransferLog { get; set; } = null!;
    // Reverse navigation collection for updating, saving ... one to many relations
    public virtual ICollection<ExamsData> ExamsData { get; set; } = new List<ExamsData>();
    // not mapped to database, just for reading right and left ear data from navigation property!!
    public virtual int ExamRightEar => ExamsData.Count(e => e.IsLeftEar == 0);
    public virtual int ExamLeftEar => ExamsData.Count(e => e.IsLeftEar != 0);
}
