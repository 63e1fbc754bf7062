using System.Diagnostics;
using InstallerStudio.Core.Building;

// CabCompressor's handle map and CustomActionPopulator's sequence offset are static, so builds
// must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallerStudio.Core.Tests;

/// <summary>
/// A temporary folder with a small source tree, and msitools to read written packages back.
/// </summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("istests").FullName;

    public string File(string relativePath, string content = "data")
    {
        var full = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, content);
        return full;
    }

    /// <summary>
    /// src/App.exe, src/readme.txt, src/bin/lib.dll and src/bin/x/deep.txt, and a config that
    /// builds them to out/App.msi.
    /// </summary>
    public BuildConfig Config()
    {
        File("src/App.exe", "MZ app");
        File("src/readme.txt", "read me");
        File("src/bin/lib.dll", "library");
        File("src/bin/x/deep.txt", "deep");
        return new BuildConfig
        {
            ProductName = "Test App",
            Manufacturer = "Test Co",
            Version = "2.0.0.0",
            SourceFolder = System.IO.Path.Combine(Path, "src"),
            OutputMsiPath = System.IO.Path.Combine(Path, "out", "App.msi"),
            IsX64 = true,
            Compression = Models.CompressionLevel.Low,
            SigningTimestampUrl = "",
        };
    }

    public void Dispose() => Directory.Delete(Path, true);
}

public static class Tools
{
    public static string Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{file} {string.Join(" ", args)}: {output}");
        return output;
    }

    /// <summary>
    /// The rows of a table as `msiinfo export` writes them, header lines left out.
    /// </summary>
    public static List<string[]> Rows(string msi, string table) =>
        Run("msiinfo", "export", msi, table).Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Skip(3).Select(line => line.TrimEnd('\r').Split('\t')).ToList();

    public static string[] Row(string msi, string table, string key) =>
        Rows(msi, table).Single(r => r[0] == key);

    public static List<string> Log(this MsiBuilder builder, BuildConfig config)
    {
        var log = new List<string>();
        builder.Build(config, log.Add);
        return log;
    }
}
