/*
 * Holds the decoded --payload settings that MainWindow reads at each update step.
 */
using System.Text.Json.Serialization;

namespace ResonanceCloudBridgeUpdater.Models;

public sealed record UpdaterPayload(
    string InstallerUrl,
    string Sha256,
    string AppExe,
    string? AppArgs,
    int AppPid,
    string TargetDir,
    string LogDir,
    string ManifestVersion
);
