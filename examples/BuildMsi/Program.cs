// The library's start: does what the desktop front end does with a saved project, and no more.
// Usage: dotnet run --project examples/BuildMsi -- <project.json>
using System.Text.Json;
using System.Text.Json.Serialization;
using InstallerStudio.Core.Building;
using InstallerStudio.Core.Licensing;
using InstallerStudio.Core.Models;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: BuildMsi <project.json>");
    return 2;
}

// The front end builds only while the trial runs or a licence is activated.
var state = LicenseService.Instance.GetCurrentState();
if (state is not (LicenseState.Trial or LicenseState.Activated))
{
    Console.Error.WriteLine($"Licence state {state}: building is not available.");
    return 3;
}

var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
try
{
    var project = JsonSerializer.Deserialize<Project>(File.ReadAllText(args[0]), options)
        ?? throw new InvalidDataException($"{args[0]} holds no project.");
    project.FilePath = args[0];
    new MsiBuilder().Build(BuildConfig.FromProject(project), Console.WriteLine);
    return 0;
}
catch (Exception ex)
{
    // A broken project file, or a check MsiBuilder makes before its log starts, is otherwise
    // reported nowhere.
    Console.Error.WriteLine(ex.Message);
    return 1;
}
