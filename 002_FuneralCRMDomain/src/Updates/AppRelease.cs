using System;

namespace FuneralCRM.Domain.Updates;

/// <summary>A published Windows release: version and build, the installer's name, SHA-256 and size.</summary>
public sealed record AppRelease(string Version, int Build, string FileName, string Sha256, long SizeBytes, string? Notes)
{
    /// <summary>
    /// Newer when its version is higher, or the same with a higher build. When either version does
    /// not parse, it is not newer.
    /// </summary>
    public bool IsNewerThan(string installedVersion, int installedBuild)
    {
        if (!System.Version.TryParse(Version, out var offered)
            || !System.Version.TryParse(installedVersion, out var installed)) return false;
        var order = offered.CompareTo(installed);
        return order > 0 || order == 0 && Build > installedBuild;
    }
}
