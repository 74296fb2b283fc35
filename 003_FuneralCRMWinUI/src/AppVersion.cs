/*
 * Reads this assembly's version into two static values, each computed by a separate Resolve call.
 * The informational version is preferred, with any "+metadata" suffix removed. Otherwise the first
 * three parts of the file version are used. The build number always comes from the fourth
 * file-version part.
 */
using System.Diagnostics;
using System.Reflection;

namespace FuneralCRM.WinUI;

internal static class AppVersion
{
    public static string Semantic { get; } = Resolve().Version;

    public static int Build { get; } = Resolve().Build;

    private static (string Version, int Build) Resolve()
    {
        var assembly = typeof(AppVersion).Assembly;

        // "1.4.2+abc" becomes "1.4.2"; the suffix is dropped.
        string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0];
        string? fileVersion = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
        string[] parts = (fileVersion ?? string.Empty).Split('.');

        string core;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            core = informational;
        }
        else if (parts.Length < 3)
        {
            // A file version with fewer than three parts is kept whole, or becomes "0.0.0" when
            // absent.
            core = fileVersion ?? "0.0.0";
        }
        else
        {
            core = string.Join('.', parts.Take(3));
        }

        int build = parts.Length == 4 && int.TryParse(parts[3], out int b) ? b : 0;
        return (core, build);
    }
}
