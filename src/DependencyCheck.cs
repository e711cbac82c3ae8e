/*
 * Lists the assemblies loaded in the current app domain with everything they reference, then looks
 * each one up on NuGet feeds for latest versions, vulnerabilities, deprecation and package
 * details. GetLoadedDependencies builds the DependencyInfo objects, and LoadDependencyStatus fills
 * in those same objects in place, so callers pass the first method's result to the second. Feeds
 * live in a per-instance set that starts with the public nuget.org feed and grows through
 * RegisterNugetSource, and each status lookup queries all of them.
 */
using System.Linq;
using NuGet.Common;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using Eltavo.DependencyCheck.Models;

namespace Eltavo.DependencyCheck;

public interface IDependencyCheckService
{
    Task RegisterNugetSource(string source);
    
    Task<IEnumerable<DependencyInfo>> GetLoadedDependencies(CancellationToken cancellationToken = default);
    
    Task LoadDependencyStatus(IEnumerable<DependencyInfo> dependencyInfos, CancellationToken cancellationToken = default);
}

public class DependencyCheckService : IDependencyCheckService
{
    /// <summary>
    /// Only builds the repository and stores it, so nothing is contacted until a status load and
    /// the returned task is already complete.
    /// </summary>
    public Task RegisterNugetSource(string source)
    {
        var repository = Repository.Factory.GetCoreV3(source);
        _nugetSources.Add(repository);
        return Task.CompletedTask;
    }
    
    public Task<IEnumerable<DependencyInfo>> GetLoadedDependencies(CancellationToken cancellationToken = default)
    {
        var loadedAssemblies = AppDomain.CurrentDomain
            .GetAssemblies();

        // Seeded with the loaded assemblies themselves so they appear even when nothing references
        // them.
        var dependencies = new HashSet<DependencyInfo>(loadedAssemblies
            .Select(a => DependencyInfo.Make(a.GetName())));

        foreach (var assembly in loadedAssemblies)
        {
            foreach (var dependency in assembly
                         .GetReferencedAssemblies()
                         .Select(DependencyInfo.Make))
            {
                dependencies.Add(dependency);
                // Add does nothing when an equal entry already exists, so TryGetValue fetches the
                // stored instance and the referrer is recorded on that single merged entry rather
                // than on the discarded duplicate.
                dependencies.TryGetValue(dependency, out var info);
                info!.ReferencedBy.Add(assembly.GetName().Name!);
            }
        }

        return Task.FromResult((IEnumerable<DependencyInfo>)dependencies.OrderBy(d => d.Name));
    }

    public async Task LoadDependencyStatus(IEnumerable<DependencyInfo> dependencyInfos, CancellationToken cancellationToken = default)
    {
        // Dependencies are resolved concurrently, at most one per processor, and cancellation
        // stops further items from being scheduled.
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = Environment.ProcessorCount,
            CancellationToken = cancellationToken
        };

        await Parallel.ForEachAsync(dependencyInfos, options, async (dependencyInfo, token) =>
        {
            await LoadDependencyStatus(dependencyInfo, token);
        });
    }
    
    /// <summary>
    /// Pools metadata from every feed, then picks three candidates: the highest version overall,
    /// the highest version sharing the current major version, and the exact match on the normalized
    /// version string.
    /// </summary>
    private async Task LoadDependencyStatus(DependencyInfo dependencyInfo, CancellationToken cancellationToken = default)
    {
        using var cache = new SourceCacheContext();
        var packages = new List<IPackageSearchMetadata> ();
        
        foreach (var repository in _nugetSources)
        {
            var packageSearchMetadatas = await GetPackageSearchMetadatas(repository, dependencyInfo, cache, cancellationToken);
            packages.AddRange(packageSearchMetadatas);
        }

        var latest = packages
            .OrderByDescending(p => p.Identity.Version)
            .FirstOrDefault();
        // Where keeps the descending order, so with current 2.1.0 and feed versions 1.0.0, 2.3.1
        // and 3.0.0 this yields 2.3.1 while latest is 3.0.0.
        var latestMinor = packages
            .OrderByDescending(p => p.Identity.Version)
            .Where(a => a.Identity.Version.Major == dependencyInfo.GetParsedVersion().Major)
            .FirstOrDefault();
        var current = packages
            .FirstOrDefault(p => p.Identity.Version.ToNormalizedString() == dependencyInfo.FullVersion);
        
        // No feed returned anything, so all three candidates are null and the entry is left
        // untouched.
        if(latest is null) return;

        dependencyInfo.LatestVersion = DependencyInfo.Make(latest);
        // The nested latest entry gets references carrying its own name and version before
        // UpdateStatus runs on it.
        dependencyInfo.LatestVersion.LatestVersion = new DependencyInfo(dependencyInfo.LatestVersion.Name, dependencyInfo.LatestVersion.FullVersion,
            EDependencyState.UP_TO_DATE, null);
        dependencyInfo.LatestVersion.LatestMinorVersion = new DependencyInfo(dependencyInfo.LatestVersion.Name, dependencyInfo.LatestVersion.FullVersion,
            EDependencyState.UP_TO_DATE, null);
        dependencyInfo.LatestVersion.Deprecation = await latest.GetDeprecationMetadataAsync();
        dependencyInfo.LatestVersion.UpdateStatus();

        if (latestMinor is not null)
        {
            dependencyInfo.LatestMinorVersion = DependencyInfo.Make(latestMinor);
            // Unlike the latest-minor reference below, this one points at the overall latest
            // version.
            dependencyInfo.LatestMinorVersion.LatestVersion = new DependencyInfo(dependencyInfo.LatestVersion.Name, dependencyInfo.LatestVersion.FullVersion,
                EDependencyState.UP_TO_DATE, null);
            dependencyInfo.LatestMinorVersion.Deprecation = await latestMinor.GetDeprecationMetadataAsync();
            dependencyInfo.LatestMinorVersion.LatestMinorVersion = new DependencyInfo(dependencyInfo.LatestMinorVersion.Name, dependencyInfo.LatestMinorVersion.FullVersion,
                EDependencyState.MINOR_UP_TO_DATE, null);
            dependencyInfo.LatestMinorVersion.UpdateStatus();
        }

        // Without an exact match the entry gets no vulnerabilities, deprecation, icon, link or
        // date, while authors that are already set are kept.
        dependencyInfo.Vulnerabilities = current?.Vulnerabilities ?? [];
        dependencyInfo.Deprecation = current is not null ? await current.GetDeprecationMetadataAsync() : null;
        dependencyInfo.Authors ??= current?.Authors;
        dependencyInfo.PackageIconUrl = current?.IconUrl?.ToString();
        dependencyInfo.PackageDetailsUrl = current?.PackageDetailsUrl?.ToString() ?? current?.ProjectUrl?.ToString();
        dependencyInfo.Published = current?.Published;
        // Runs last so it sees every field set above.
        dependencyInfo.UpdateStatus();
    }

    private async Task<IEnumerable<IPackageSearchMetadata>> GetPackageSearchMetadatas(
        SourceRepository repository,
        DependencyInfo dependencyInfo,
        SourceCacheContext cache,
        CancellationToken cancellationToken)
    {
        var resource = await repository.GetResourceAsync<PackageMetadataResource>(cancellationToken);
        // Prereleases are included only when the installed version is itself a prerelease, and
        // unlisted packages are excluded.
        return await resource.GetMetadataAsync(dependencyInfo.Name, dependencyInfo.IsPreVersion, false, cache, _logger,
            cancellationToken);
    }

    private readonly HashSet<SourceRepository> _nugetSources =
    [
        Repository.Factory.GetCoreV3("https://api.nuget.org/v3/index.json")
    ];

    /// <summary>
    /// Discards NuGet client log output.
    /// </summary>
    private readonly ILogger _logger = new NullLogger();
}
