// MainWorker and the store's path are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ResonanceCloudBridge.Tests;

internal static class TestStore
{
    /// <summary>
    /// Points the store at a new temporary file and creates its schema, as the app does at start.
    /// </summary>
    public static void UseTemporaryDatabase()
    {
        ResonanceContext.DatabasePath = Path.Combine(Path.GetTempPath(), $"resonance-test-{Guid.NewGuid():N}.db");
        using var context = new ResonanceContext();
        context.Database.EnsureCreated();
    }
}
