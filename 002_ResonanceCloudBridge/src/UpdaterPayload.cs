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
    string ManifestVersion);
