/*
 * Holds the data of a desktop update check. The manifest type mirrors a published release
 * description whose fields are mostly optional. The result type pairs a manifest with current and
 * latest versions and two flags.
 */
using System;
using System.Text.Json.Serialization;

namespace WorkshopSuite.Models;

public sealed class DesktopUpdateManifest
{
    public string Version { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string? Sha256 { get; set; }
    public bool Mandatory { get; set; }
    public string? MinSupportedVersion { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public string? ReleaseNotes { get; set; }
    public string? ReleaseNotesUrl { get; set; }
    public string? AnnouncementMessage { get; set; }
    public string? Channel { get; set; }
    public string? ManifestUrl { get; set; }
}

public sealed class DesktopUpdateCheckResult
{
    public bool IsUpdateAvailable { get; set; }
    public bool IsMandatory { get; set; }
    public Version CurrentVersion { get; set; } = new Version(0, 0, 0, 0);
    public Version LatestVersion { get; set; } = new Version(0, 0, 0, 0);
    /// <summary>
    /// Manifest starts as an empty instance rather than null.
    /// </summary>
    public DesktopUpdateManifest Manifest { get; set; } = new DesktopUpdateManifest();
}
