/*
 * Models one dependency (identity, authors, vulnerabilities, deprecation and links to newer
 * releases) and classifies its health. Instances come from either a loaded assembly name or NuGet
 * search metadata through the Make overloads. Each assignment to FullVersion passes through
 * formatVersion, so stored versions are normalized NuGet strings. UpdateStatus reads
 * Vulnerabilities, LatestVersion and LatestMinorVersion, so it should run after those are filled
 * in. Equality and hashing depend on Name plus the normalized version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;

namespace Eltavo.DependencyCheck.Models;

public class DependencyInfo
{

    public string Name { get; set; } = null!;

    public string Authors { get; set; } = null!;

    public string FullVersion
    {
        get => this._fullVersion;
        set => this._fullVersion = formatVersion(value);
    }

    /// <summary>
    /// If NuGet parsing fails, the string is split on dots and major, minor and patch are read as
    /// integers, with unreadable parts becoming 0. A tag is taken from after the first hyphen in
    /// the third segment. For example, "1.x.3-beta" becomes 1.0.3-beta, and null becomes 0.0.0.
    /// </summary>
    public static string formatVersion(string? version)
    {
        if (NuGetVersion.TryParse(version?.Trim(), out var versionObject))
        {
            return versionObject.ToNormalizedString();
        }
        var split = (version ?? "0.0.0").Trim().Split('.');
        var major = 0;
        if (split.Length >= 1)
        {
            int.TryParse(split[0], out major);
        }
        var minor = 0;
        if (split.Length > 1)
        {
            int.TryParse(split[1], out minor);
        }
        var patch = 0;
        if (split.Length > 2)
        {
            int.TryParse(split[2].Split('-')[0], out patch);
        }
        var tag = "";
        if (split.Length > 2 && split[2].Contains('-'))
        {
            tag = split[2].Split('-')[1];
        }
        return new NuGetVersion(major, minor, patch, tag).ToNormalizedString();
    }

    /// <summary>
    /// Relies on the normalized form, where a hyphen marks a release label.
    /// </summary>
    public bool IsPreVersion => this.FullVersion.Contains('-');

    public EDependencyState State { get; set; }

    public List<string> ReferencedBy { get; set; } = [];

    public IEnumerable<PackageVulnerabilityMetadata> Vulnerabilities { get; set; } = [];

    public DateTimeOffset? Published { get; set; }

    public DependencyInfo? LatestVersion { get; set; }

    public string? PackageIconUrl { get; set; }

    public string? PackageDetailsUrl { get; set; }

    public PackageDeprecationMetadata? Deprecation { get; set; }

    public DependencyInfo? LatestMinorVersion { get; set; }

    public DependencyInfo(string name = "", string fullVersion = "0.0.0", EDependencyState state = EDependencyState.UNKNOWN, DependencyInfo? latestVersion = null)
    {
        this.Name = name;
        this.FullVersion = fullVersion;
        this.State = state;
        this.LatestVersion = latestVersion;
    }

    /// <summary>
    /// Compares hash codes only, so Name and normalized FullVersion decide equality. Inputs "1.0"
    /// and "1.0.0" with the same name therefore compare equal.
    /// </summary>
    public override bool Equals(object? obj)
    {
        return GetHashCode() == obj?.GetHashCode();
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(this.Name, this.FullVersion);
    }

    /// <summary>
    /// Throws NullReferenceException when the name or version is missing. Otherwise it loads the
    /// assembly to read its attributes, and a failed load just leaves them absent. The version is
    /// chosen in this order: the informational version, then the loaded assembly's four-part
    /// version, then the four-part version in the given AssemblyName.
    /// </summary>
    public static DependencyInfo Make(AssemblyName assembly)
    {
        if (assembly == null || assembly.Version == null || assembly.Name == null)
        {
            throw new NullReferenceException();
        }
        Assembly? inMemoryAssembly;
        try
        {
            inMemoryAssembly = AppDomain.CurrentDomain.Load(assembly.Name);
        }
        catch (Exception)
        {
            inMemoryAssembly = null;
        }
        var informationVersionAttribute = inMemoryAssembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        var companyAttribute = inMemoryAssembly?.GetCustomAttribute<AssemblyCompanyAttribute>();
        return new DependencyInfo(assembly.Name, (informationVersionAttribute?.InformationalVersion ?? inMemoryAssembly?.GetName()?.Version?.ToString(4)) ?? assembly.Version.ToString(4))
        {
            Authors = companyAttribute?.Company ?? ""
        };
    }

    /// <summary>
    /// The details link prefers PackageDetailsUrl over ProjectUrl. Missing vulnerabilities become
    /// an empty array so UpdateStatus can enumerate them.
    /// </summary>
    public static DependencyInfo Make(IPackageSearchMetadata metadata)
    {
        return new DependencyInfo(metadata.Identity.Id, metadata.Identity.Version.ToString())
        {

            PackageIconUrl = metadata.IconUrl?.ToString(),

            PackageDetailsUrl = metadata.PackageDetailsUrl?.ToString() ?? metadata.ProjectUrl?.ToString(),

            Published = metadata.Published,

            Authors = metadata.Authors,

            Vulnerabilities = metadata.Vulnerabilities ?? Array.Empty<PackageVulnerabilityMetadata>()
        };
    }

    /// <summary>
    /// The first matching branch wins, so any vulnerability outranks version freshness, graded by
    /// severity (3 or more critical, 2 major, 1 medium, anything lower minor). Then the version is
    /// compared to LatestVersion, then to LatestMinorVersion. Example: 2.1.0 with latest 3.0.0 and
    /// latest minor 2.1.0 gives MINOR_UP_TO_DATE. A parse failure sets VERIFICATION_ERROR and logs
    /// to the console.
    /// </summary>
    public void UpdateStatus()
    {
        try
        {
            if (Vulnerabilities.Any(v => v.Severity >= 3))
            {
                State = EDependencyState.CRITICAL_VULNERABILITY;
            }
            else if (Vulnerabilities.Any(v => v.Severity >= 2))
            {
                State = EDependencyState.MAJOR_VULNERABILITY;
            }
            else if (Vulnerabilities.Any(v => v.Severity >= 1))
            {
                State = EDependencyState.MEDIUM_VULNERABILITY;
            }
            else if (Vulnerabilities.Any())
            {
                State = EDependencyState.MINOR_VULNERABILITY;
            }
            else if (LatestVersion != null && GetParsedVersion() >= NuGetVersion.Parse(LatestVersion.FullVersion))
            {
                State = EDependencyState.UP_TO_DATE;
            }
            else if (LatestMinorVersion != null && GetParsedVersion() >= NuGetVersion.Parse(LatestMinorVersion.FullVersion))
            {
                State = EDependencyState.MINOR_UP_TO_DATE;
            }
            else if (LatestVersion != null)
            {
                State = EDependencyState.OUTDATED;
            }
            else
            {
                State = EDependencyState.UNKNOWN;
            }
        }
        catch (Exception e)
        {
            this.State = EDependencyState.VERIFICATION_ERROR;
            Console.WriteLine($"Exception Update Dependency Status : {e.Message}\n------\n{e.StackTrace}\n-------\n");
        }
    }

    /// <summary>
    /// Throws on an unparsable version; UpdateStatus catches this.
    /// </summary>
    public NuGetVersion GetParsedVersion()
    {
        return NuGetVersion.Parse(this.FullVersion);
    }

    private string _fullVersion = null!;
}
