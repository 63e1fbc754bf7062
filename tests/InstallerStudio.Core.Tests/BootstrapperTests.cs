/*
 * Checks the bootstrapper step: BootstrapperGenerator.Generate takes a BuildConfig whose MSI
 * already exists and writes setup.exe beside it, made of the runner with a zip archive appended.
 * It reports the file's size, or an error, through its result, and sends progress lines to an
 * optional log callback. The archive holds the MSI, the external cabinet when one is used, each
 * bundled prerequisite file taken from the package cache, and a setup.json manifest that lists the
 * prerequisites by install order.
 */
using System.IO.Compression;
using System.Text.Json;
using InstallerStudio.Core.Building;
using InstallerStudio.Core.Building.Bootstrapper;
using InstallerStudio.Core.Models;

namespace InstallerStudio.Core.Tests;

public class BootstrapperTests
{
    /// <summary>
    /// The prerequisites are listed in reverse of their InstallOrder, so the manifest's order must
    /// come from sorting. Only "First" is bundled, and its file is looked up under
    /// PackageCachePath.
    /// </summary>
    private static BuildConfig Config(TempDir dir) => new()
    {
        ProductName = "Boot",
        OutputMsiPath = dir.File("out/Boot.msi", "msi bytes"),
        PackageCachePath = Path.Combine(dir.Path, "cache"),
        MsiArguments = "/qb",
        Prerequisites =
        [
            new() { DisplayName = "Later", InstallOrder = 2, Remediation = new() { Source = PrerequisiteSource.Download, DownloadUrl = "https://example.invalid/later.exe" } },
            new() { DisplayName = "First", InstallOrder = 1, Type = PrerequisiteType.VCRedist, Remediation = new() { Source = PrerequisiteSource.Bundled, BundledFileName = "first.exe" } },
        ],
    };

    [Fact]
    public void Generate_appends_the_msi_its_external_cabinet_bundled_files_and_an_ordered_manifest_to_the_runner()
    {
        using var dir = new TempDir();
        var config = Config(dir);
        dir.File("cache/first.exe", "bundled installer");
        // With EmbedCab off, the cabinet sits next to the MSI as data.cab and must be packed into
        // the archive as well.
        config.EmbedCab = false;
        dir.File("out/data.cab", "external cabinet");
        var log = new List<string>();

        var result = new BootstrapperGenerator().Generate(config, log.Add);

        Assert.True(result.Success, result.ErrorMessage);
        var setup = Path.Combine(dir.Path, "out", "setup.exe");
        Assert.Equal(new FileInfo(setup).Length, result.SetupExeSize);
        Assert.StartsWith("Stand-in for the setup runner", File.ReadAllText(setup));
        // ZipFile can open setup.exe directly because a zip is read from its central directory at
        // the end of the file, which comes after the runner's bytes.
        using var zip = ZipFile.OpenRead(setup);
        Assert.Equal(["Boot.msi", "data.cab", "first.exe", "setup.json"], zip.Entries.Select(e => e.FullName).Order());
        using var manifest = JsonDocument.Parse(zip.GetEntry("setup.json")!.Open());
        var root = manifest.RootElement;
        // The title is the product name followed by " Setup", and the MSI arguments are passed
        // through unchanged.
        Assert.Equal(("Boot Setup", "Boot.msi", "/qb"), (root.GetProperty("title").GetString(), root.GetProperty("msi").GetString(), root.GetProperty("msiArguments").GetString()));
        var prerequisites = root.GetProperty("prerequisites").EnumerateArray().ToList();
        Assert.Equal(["First", "Later"], prerequisites.Select(p => p.GetProperty("name").GetString()));
        Assert.Equal("Bundled", prerequisites[0].GetProperty("remediation").GetProperty("source").GetString());
        Assert.Equal("https://example.invalid/later.exe", prerequisites[1].GetProperty("remediation").GetProperty("downloadUrl").GetString());
        Assert.Contains("  Bundled: first.exe", log);
    }

    [Fact]
    public void Generate_fails_naming_a_bundled_file_missing_from_the_cache()
    {
        using var dir = new TempDir();

        // cache/first.exe is never created here, so generation has to stop without leaving a
        // setup.exe behind.
        var result = new BootstrapperGenerator().Generate(Config(dir));

        Assert.False(result.Success);
        Assert.Contains("'First'", result.ErrorMessage);
        Assert.Contains("first.exe", result.ErrorMessage);
        Assert.False(File.Exists(Path.Combine(dir.Path, "out", "setup.exe")));
    }
}
