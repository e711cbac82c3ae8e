/*
 * Unit tests for DependencyInfo: how it normalizes versions, how it ranks status, and how it is
 * built from an assembly name. Each case creates the object directly, with no feed or service.
 */
using System.Reflection;
using Eltavo.DependencyCheck.Models;
using NuGet.Protocol;
using Xunit;

namespace Eltavo.DependencyCheck.Tests;

public class DependencyInfoTests
{
    /// <summary>
    /// A two-part version gets a zero patch, a trailing zero fourth part is dropped, and null
    /// becomes 0.0.0. The prerelease label keeps only the part before its next hyphen.
    /// </summary>
    [Theory]
    [InlineData("1.2", "1.2.0")]
    [InlineData("1.2.3.0", "1.2.3")]
    [InlineData("v1.2", "0.2.0")]
    [InlineData(null, "0.0.0")]
    [InlineData("1.2.3-rc-x y", "1.2.3-rc")]
    public void FullVersion_IsNormalized(string? version, string expected)
    {
        Assert.Equal(expected, DependencyInfo.formatVersion(version));
        // The constructor must store the same normalized form, null included.
        Assert.Equal(expected, new DependencyInfo("Package", version!).FullVersion);
    }

    /// <summary>
    /// Any advisory outranks version data: severities 3 down to 0 map to critical down to minor
    /// vulnerability, even when the version is current. Without an advisory, a current latest
    /// version gives UP_TO_DATE, a current latest minor gives MINOR_UP_TO_DATE, a newer minor gives
    /// OUTDATED, and no data gives UNKNOWN.
    /// </summary>
    [Theory]
    [InlineData(3, "1.0.0", null, EDependencyState.CRITICAL_VULNERABILITY)]
    [InlineData(2, "1.0.0", null, EDependencyState.MAJOR_VULNERABILITY)]
    [InlineData(1, "1.0.0", null, EDependencyState.MEDIUM_VULNERABILITY)]
    [InlineData(0, "1.0.0", null, EDependencyState.MINOR_VULNERABILITY)]
    [InlineData(null, "1.0.0", null, EDependencyState.UP_TO_DATE)]
    [InlineData(null, "2.0.0", "1.0.0", EDependencyState.MINOR_UP_TO_DATE)]
    [InlineData(null, "2.0.0", "1.5.0", EDependencyState.OUTDATED)]
    [InlineData(null, null, null, EDependencyState.UNKNOWN)]
    public void UpdateStatus_PutsVulnerabilitiesAheadOfVersions(int? severity, string? latest, string? latestMinor, EDependencyState expected)
    {
        var info = new DependencyInfo("Package", "1.0.0")
        {
            LatestVersion = latest is null ? null : new DependencyInfo("Package", latest),
            LatestMinorVersion = latestMinor is null ? null : new DependencyInfo("Package", latestMinor),
            Vulnerabilities = severity is null ? [] : [new PackageVulnerabilityMetadata(new Uri("https://example.com/advisory"), severity.Value)]
        };

        info.UpdateStatus();

        Assert.Equal(expected, info.State);
    }

    [Fact]
    public void Make_FromAssemblyName_NeedsVersionAndKeepsItWhenNotLoadable()
    {
        // A name without a version throws. A name with a version whose assembly cannot be loaded
        // keeps all four version parts.
        Assert.Throws<NullReferenceException>(() => DependencyInfo.Make(new AssemblyName("No.Such.Assembly")));

        var info = DependencyInfo.Make(new AssemblyName("No.Such.Assembly, Version=1.2.3.4"));

        Assert.Equal("1.2.3.4", info.FullVersion);
    }
}
