/*
 * Tests the dependency check service through dependency injection: resolving it, listing the
 * assemblies loaded in the test process, and grading packages against a temporary local feed. The
 * feed test writes minimal .nupkg files into a temp folder, registers that folder as a source,
 * then checks the state, latest versions and metadata for each version.
 */
using System.IO.Compression;
using Eltavo.DependencyCheck.Extent;
using Eltavo.DependencyCheck.Models;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Eltavo.DependencyCheck.Tests;

public class DependencyCheckServiceTests
{
    private static IDependencyCheckService Resolve() =>
        new ServiceCollection().RegisterDependencyCheckService().BuildServiceProvider()
            .GetRequiredService<IDependencyCheckService>();

    [Fact]
    public void RegisterDependencyCheckService_ResolvesOneSharedService()
    {
        var provider = new ServiceCollection().RegisterDependencyCheckService().BuildServiceProvider();

        var service = provider.GetRequiredService<IDependencyCheckService>();

        Assert.IsType<DependencyCheckService>(service);
        // Resolving twice from the same provider must give back the same instance.
        Assert.Same(service, provider.GetRequiredService<IDependencyCheckService>());
    }

    [Fact]
    public async Task GetLoadedDependencies_ListsLoadedAssembliesWithTheirReferences()
    {
        var dependencies = (await Resolve().GetLoadedDependencies()).ToList();

        // The library must appear exactly once and list this test assembly among the assemblies
        // that reference it.
        var library = Assert.Single(dependencies, d => d.Name == "Eltavo.DependencyCheck");
        Assert.Contains("Eltavo.DependencyCheck.Tests", library.ReferencedBy);
        // No name and version pair may repeat, and the list must already be sorted by name.
        Assert.All(dependencies.GroupBy(d => (d.Name, d.FullVersion)), g => Assert.Single(g));
        Assert.Equal(dependencies.Select(d => d.Name).OrderBy(n => n), dependencies.Select(d => d.Name));
    }

    [Fact]
    public async Task LoadDependencyStatus_WithLocalFeed_SetsStateFromFeedVersions()
    {
        // A random id means no real feed can answer for this package, so only the versions in the
        // temp folder count.
        var id = "Eltavo.Test.Feed." + Guid.NewGuid().ToString("N");
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The prerelease 3.0.0-beta must be skipped as the latest version for stable dependencies
        // but offered to the 3.0.0-alpha one.
        foreach (var version in new[] { "1.0.0", "1.4.0", "2.1.0", "3.0.0-beta" })
        {
            WritePackage(folder, id, version);
        }
        var service = Resolve();
        await service.RegisterNugetSource(folder);
        var old = new DependencyInfo(id, "1.0.0");
        var minor = new DependencyInfo(id, "1.4.0");
        var newest = new DependencyInfo(id, "2.1.0");
        var preview = new DependencyInfo(id, "3.0.0-alpha");
        var unknown = new DependencyInfo(id + ".Missing", "1.0.0");

        await service.LoadDependencyStatus([old, minor, newest, preview, unknown]);

        // 1.0.0 is behind both the newest stable version, 2.1.0, and the newest 1.x version,
        // 1.4.0, so it is outdated. Its authors and project URL come from the nuspec of its own
        // version.
        Assert.Equal(EDependencyState.OUTDATED, old.State);
        Assert.Equal("2.1.0", old.LatestVersion!.FullVersion);
        Assert.Equal("1.4.0", old.LatestMinorVersion!.FullVersion);
        Assert.Equal("author 1.0.0", old.Authors);
        Assert.Equal("https://example.com/1.0.0", old.PackageDetailsUrl);
        Assert.Equal(EDependencyState.MINOR_UP_TO_DATE, minor.State);
        Assert.Equal(EDependencyState.UP_TO_DATE, newest.State);
        Assert.Equal(EDependencyState.OUTDATED, preview.State);
        Assert.Equal("3.0.0-beta", preview.LatestVersion!.FullVersion);
        // An id that no source knows stays UNKNOWN and gets no latest version.
        Assert.Equal(EDependencyState.UNKNOWN, unknown.State);
        Assert.Null(unknown.LatestVersion);
    }

    private static void WritePackage(string folder, string id, string version)
    {
        // Each file is named {id}.{version}.nupkg and holds {id}.nuspec. The authors and
        // projectUrl values include the version, so the asserts show which file's metadata was
        // read. The writer is declared after the zip, so it is disposed and flushed first.
        using var zip = ZipFile.Open(Path.Combine(folder, $"{id}.{version}.nupkg"), ZipArchiveMode.Create);
        using var writer = new StreamWriter(zip.CreateEntry(id + ".nuspec").Open());
        writer.Write($"""
            <?xml version="1.0"?>
            <package xmlns="http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd">
              <metadata>
                <id>{id}</id>
                <version>{version}</version>
                <authors>author {version}</authors>
                <description>Test package</description>
                <projectUrl>https://example.com/{version}</projectUrl>
              </metadata>
            </package>
            """);
    }
}
