using System.Text.Json;
using System.Text.Json.Serialization;

namespace ResonanceCloudBridge;

/// <summary>
/// Carries everything the separate updater process needs to download, verify and relaunch.
/// </summary>
public sealed record UpdaterPayload(
    string InstallerUrl,
    string Sha256,
    string AppExe,
    string AppArgs,
    int    AppPid,
    string TargetDir,
    string LogDir,
    string ManifestVersion)
{
    /// <summary>
    /// The value of the updater's --payload argument: this record as JSON, in base64.
    /// </summary>
    public string ToBase64() => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this)));
}
