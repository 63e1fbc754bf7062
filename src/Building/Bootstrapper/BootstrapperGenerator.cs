using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using InstallerStudio.Core.Models;

namespace InstallerStudio.Core.Building.Bootstrapper;

/// <summary>
/// Writes setup.exe beside the built MSI: the setup runner followed by a zip archive holding the
/// MSI (with data.cab when the cabinet is external), a manifest (setup.json) of the title, MSI
/// arguments and prerequisites in install order, and the installers of the bundled prerequisites.
/// The runner reads that archive at install time.
/// </summary>
public class BootstrapperGenerator
{
    /// <summary>
    /// File name of the setup runner, looked for beside this library's assembly.
    /// </summary>
    private const string RunnerFileName = "SetupRunner.exe";

    private static readonly JsonSerializerOptions ManifestOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    public BootstrapperResult Generate(BuildConfig config, Action<string>? log = null)
    {
        if (!File.Exists(config.OutputMsiPath))
            return BootstrapperResult.Fail($"MSI not found: {config.OutputMsiPath}");

        var runnerPath = Path.Combine(Path.GetDirectoryName(typeof(BootstrapperGenerator).Assembly.Location) ?? "", RunnerFileName);
        if (!File.Exists(runnerPath))
            return BootstrapperResult.Fail($"Setup runner not found: {runnerPath}");

        var prerequisites = config.Prerequisites.OrderBy(p => p.InstallOrder).ToList();

        // Every bundled installer is found before setup.exe is started, so a missing one leaves
        // no half-written file.
        var bundled = new List<(string FileName, string Path)>();
        foreach (var p in prerequisites.Where(p => p.Remediation.Source == PrerequisiteSource.Bundled))
        {
            var fileName = p.Remediation.BundledFileName ?? "";
            var path = Path.Combine(config.PackageCachePath, fileName);
            if (fileName.Length == 0 || !File.Exists(path))
                return BootstrapperResult.Fail($"Bundled file for prerequisite '{p.DisplayName}' not found: {path}");
            bundled.Add((fileName, path));
        }

        var msiFileName = Path.GetFileName(config.OutputMsiPath);
        var manifest = new
        {
            Title = string.IsNullOrWhiteSpace(config.BootstrapperTitle) ? $"{config.ProductName} Setup" : config.BootstrapperTitle,
            Msi = msiFileName,
            config.MsiArguments,
            Prerequisites = prerequisites.Select(p => new
            {
                Name = p.DisplayName,
                p.Type,
                p.Architecture,
                p.Version,
                p.IsRequired,
                p.OnFailure,
                p.Detection,
                p.Remediation,
            }),
        };

        var setupPath = Path.Combine(Path.GetDirectoryName(config.OutputMsiPath) ?? "", "setup.exe");
        using (var output = File.Create(setupPath))
        {
            using (var runner = File.OpenRead(runnerPath))
                runner.CopyTo(output);

            using var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
            archive.CreateEntryFromFile(config.OutputMsiPath, msiFileName);
            // An external cabinet is named by the MSI's Media row and must sit beside it.
            if (!config.EmbedCab)
                archive.CreateEntryFromFile(Path.Combine(Path.GetDirectoryName(config.OutputMsiPath) ?? "", "data.cab"), "data.cab");
            foreach (var p in prerequisites)
                log?.Invoke($"  Prerequisite {p.InstallOrder}: {p.DisplayName} ({p.Remediation.Source})");
            foreach (var (fileName, path) in bundled)
            {
                archive.CreateEntryFromFile(path, fileName);
                log?.Invoke($"  Bundled: {fileName}");
            }
            using var manifestStream = archive.CreateEntry("setup.json").Open();
            JsonSerializer.Serialize(manifestStream, manifest, ManifestOptions);
        }

        return new BootstrapperResult { Success = true, SetupExeSize = new FileInfo(setupPath).Length };
    }
}

/// <summary>
/// Outcome of BootstrapperGenerator.Generate.
/// </summary>
public class BootstrapperResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public long SetupExeSize { get; set; }

    internal static BootstrapperResult Fail(string message) => new() { ErrorMessage = message };
}
