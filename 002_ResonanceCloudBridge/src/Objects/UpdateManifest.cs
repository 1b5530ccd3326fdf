using System;

namespace ResonanceCloudBridge.Objects;

/// <summary>
/// Manifest describing an available update.
/// </summary>
/// <param name="AppId">Application identifier</param>
/// <param name="Version">New version string</param>
/// <param name="InstallerUrl">Download URL of the installer</param>
/// <param name="Sha256">SHA-256 of the installer</param>
/// <param name="PublishedAt">Publication timestamp</param>
/// <param name="Mandatory">Whether the update is mandatory</param>
public sealed record UpdateManifest(
    string        AppId,
    Version       Version,
    Uri           InstallerUrl,
    string        Sha256,
    DateTimeOffset PublishedAt,
    bool          Mandatory);
