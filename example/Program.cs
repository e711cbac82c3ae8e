using Eltavo.DependencyCheck;
using Eltavo.DependencyCheck.Extent;
using Microsoft.Extensions.DependencyInjection;

var service = new ServiceCollection()
    .RegisterDependencyCheckService()
    .BuildServiceProvider()
    .GetRequiredService<IDependencyCheckService>();

// Each argument is a feed to ask besides the public one: a V3 index URL or a local folder of .nupkg files.
foreach (var source in args)
{
    await service.RegisterNugetSource(source);
}

var dependencies = (await service.GetLoadedDependencies()).ToList();
await service.LoadDependencyStatus(dependencies);

foreach (var dependency in dependencies)
{
    Console.WriteLine(string.Join("\t", dependency.Name, dependency.FullVersion, dependency.State,
        dependency.LatestVersion?.FullVersion ?? "", dependency.LatestMinorVersion?.FullVersion ?? "",
        string.Join(", ", dependency.ReferencedBy)));
}
