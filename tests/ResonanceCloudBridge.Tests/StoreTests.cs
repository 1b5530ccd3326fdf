/*
 * Checks the delete rules of the store's model on a new temporary database per test, since xUnit
 * builds the class and runs this constructor for each test. The seed ties one patient to a device,
 * one exam and one ExamsData row, both stamped with transfer key T1 of the single CloudTransferLog
 * row.
 */
using Microsoft.EntityFrameworkCore;
using ResonanceCloudBridge.Entities;

namespace ResonanceCloudBridge.Tests;

/// <summary>
/// The model rules that the pages rely on, on a temporary store.
/// </summary>
public class StoreTests
{
    public StoreTests()
    {
        TestStore.UseTemporaryDatabase();
        using var context = new ResonanceContext();
        var device = new Devices { SerialNumber = "RS15-0042" };
        context.Devices.Add(device);
        context.CloudTransferLog.Add(new CloudTransferLog { TransferIdKey = "T1", Uploaded = 1 });
        context.Patients.Add(new Patients
        {
            Guid = "P1",
            Device = device,
            Exams = { new Exams { Guid = "E1", TransferIdKey = "T1", ExamsData = { new ExamsData { Guid = "D1", TransferIdKey = "T1", RawData = "" } } } }
        });
        context.SaveChanges();
    }

    [Fact]
    public void NewDeviceGetsItsGuidOnInsert()
    {
        using var context = new ResonanceContext();
        // The constructor set no Guid, so a non-empty one shows the store fills it on insert.
        Assert.False(string.IsNullOrEmpty(Assert.Single(context.Devices).Guid));
    }

    [Fact]
    public void DeletingAPatientDeletesItsExamsAndPictures()
    {
        using (var context = new ResonanceContext())
        {
            // The exams are not loaded, as when the pages delete patients.
            context.Patients.RemoveRange(context.Patients.ToList());
            // Exams and ExamsData are removed though never loaded, so the delete has to cascade in
            // the database rather than in the change tracker.
            context.SaveChanges();
        }

        using var check = new ResonanceContext();
        Assert.Empty(check.Exams);
        Assert.Empty(check.ExamsData);
    }

    [Fact]
    public void RemovingATransferLogRowUnstampsItsExamsAndPictures()
    {
        using (var context = new ResonanceContext())
        {
            context.CloudTransferLog.Remove(context.CloudTransferLog.Find("T1")!);
            context.SaveChanges();
        }

        using var check = new ResonanceContext();
        // Single shows the rows stay; only their transfer key is cleared.
        Assert.Null(check.Exams.AsNoTracking().Single().TransferIdKey);
        Assert.Null(check.ExamsData.AsNoTracking().Single().TransferIdKey);
    }
}
