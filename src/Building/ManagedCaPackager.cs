namespace InstallerStudio.Core.Building;

using System.Diagnostics;
using System.Xml.Linq;

/// <summary>
/// Packages managed DLLs as MSI custom actions using MakeSfxCA.exe tooling.
///
/// Discovers MakeSfxCA.exe and its SfxCA.dll from a user-supplied path, the PATH,
/// WiX Toolset v3 installations, the .NET tool store or the NuGet cache.
/// </summary>
public static class ManagedCaPackager
{
    /// <summary>
    /// Finds MakeSfxCA.exe and its matching SfxCA.dll from known WiX locations.
    /// Returns the tool paths, or nulls if not found.
    /// </summary>
    public static (string? ToolPath, string? SfxCaDllPath) FindWixTools(string? userPath = null)
    {
        // If user pointed to a valid path, trust it and find SfxCA.dll next to it.
        if (!string.IsNullOrWhiteSpace(userPath) && File.Exists(userPath))
        {
            // A user path whose folder has no SfxCA.dll is not rejected; the search falls through
            // to the automatic locations below.
            string? adjacent = FindSfxCaDllNear(userPath);
            if (adjacent != null)
                return (userPath, adjacent);
        }

        // Try `where MakeSfxCA` (on PATH via WiX installer or .NET tool)
        string? fromPath = FindViaWhere("MakeSfxCA");
        if (fromPath != null)
        {
            // Each source must yield both files; a MakeSfxCA.exe without an SfxCA.dll near it is
            // passed over in favour of the next source.
            string? adjacent = FindSfxCaDllNear(fromPath);
            if (adjacent != null) return (fromPath, adjacent);
        }

        // Search known WiX Toolset v3 install directories
        string? wixV3 = SearchWixV3Locations();
        if (wixV3 != null)
        {
            string? adjacent = FindSfxCaDllNear(wixV3);
            if (adjacent != null) return (wixV3, adjacent);
        }

        // Search the .NET global tool store (WiX v4)
        string? wixV4Tool = SearchWixV4DotnetTool();
        if (wixV4Tool != null)
        {
            string? adjacent = FindSfxCaDllNear(wixV4Tool);
            if (adjacent != null) return (wixV4Tool, adjacent);
        }

        // Search NuGet cache
        string? nugetCache = SearchNuGetCache();
        if (nugetCache != null)
        {
            string? adjacent = FindSfxCaDllNear(nugetCache);
            if (adjacent != null) return (nugetCache, adjacent);
        }

        // Callers get both nulls or both paths, never a tool path without its DLL.
        return (null, null);
    }

    /// <summary>
    /// Packages a managed DLL as an MSI custom action.
    /// </summary>
    /// <param name="managedDllPath">Path to the managed DLL.</param>
    /// <param name="entryPoint">Namespace-qualified type name + method to call.</param>
    /// <param name="actionName">MSI CustomAction Name (max 72 chars).</param>
    /// <param name="outputDir">Directory to write the temp config file and the packaged DLL.</param>
    /// <param name="log">Optional logging callback.</param>
    /// <returns>Path to the packaged CA DLL, or null on failure.</returns>
    public static string? Package(
        string managedDllPath,
        string? entryPoint,
        string actionName,
        string outputDir,
        string makeSfxCaPath,
        string? sfxCaDllPath,
        Action<string>? log = null)
    {
        if (!File.Exists(managedDllPath))
        {
            log?.Invoke("  ERROR: Managed DLL not found: " + managedDllPath);
            return null;
        }

        if (string.IsNullOrWhiteSpace(makeSfxCaPath) || !File.Exists(makeSfxCaPath))
        {
            log?.Invoke("  ERROR: MakeSfxCA.exe not found. Install WiX Toolset or set MakeSfxCaPath in project settings.");
            return null;
        }

        if (string.IsNullOrWhiteSpace(sfxCaDllPath) || !File.Exists(sfxCaDllPath))
        {
            log?.Invoke("  ERROR: SfxCA.dll not found alongside MakeSfxCA.exe.");
            return null;
        }

        // The config and the packaged DLL share a name built from actionName, so two actions whose
        // names differ only by space versus underscore write to the same files.
        string tempConfig = Path.Combine(outputDir, "CA_" + actionName.Replace(" ", "_") + ".config");
        string tempCaDll = Path.Combine(outputDir, "CA_" + actionName.Replace(" ", "_") + ".dll");

        try
        {
            // Generate the config file that maps the action id to the DLL entry point.
            var configDoc = new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                new XElement("CustomActions",
                    new XElement("CustomAction",
                        new XAttribute("id", actionName.Replace(" ", "_")),
                        new XAttribute("dllEntry", entryPoint!))));

            configDoc.Save(tempConfig);
            log?.Invoke($"    Generated CustomAction.config: {tempConfig}");

            // Argument order is output DLL, SfxCA host, managed DLL, then the config; each path is
            // quoted so spaces in folders survive. The paths of SfxCA.dll and the managed DLL are
            // made full, since the tool runs in outputDir.
            var args = $"\"{tempCaDll}\" \"{Path.GetFullPath(sfxCaDllPath)}\" \"{Path.GetFullPath(managedDllPath)}\" \"{tempConfig}\"";
            log?.Invoke($"    Running: MakeSfxCA {args}");

            var psi = new ProcessStartInfo
            {
                FileName = makeSfxCaPath,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = outputDir,
            };

            using var proc = Process.Start(psi);
            if (proc == null)
            {
                log?.Invoke("  ERROR: Failed to start MakeSfxCA.exe process.");
                return null;
            }

            // Both pipes are read to the end before waiting, the error stream alongside the output;
            // if the child fills one pipe while the parent waits on the other, neither can proceed.
            var stderrRead = proc.StandardError.ReadToEndAsync();
            string stdout = proc.StandardOutput.ReadToEnd();
            string stderr = stderrRead.Result;
            // After ReadToEnd returns, the process has closed its output, so the 60-second limit
            // rarely applies; a timeout is not reported as an error by itself.
            proc.WaitForExit(60000);

            if (!string.IsNullOrWhiteSpace(stdout))
                log?.Invoke("    " + stdout.Trim());
            if (!string.IsNullOrWhiteSpace(stderr))
                log?.Invoke("    " + stderr.Trim());

            if (proc.ExitCode != 0)
            {
                log?.Invoke($"  ERROR: MakeSfxCA.exe failed (exit code {proc.ExitCode}).");
                return null;
            }

            // A zero exit code alone is not trusted; the output file must also exist.
            if (!File.Exists(tempCaDll))
            {
                log?.Invoke("  ERROR: MakeSfxCA.exe completed but output DLL not found: " + tempCaDll);
                return null;
            }

            log?.Invoke($"    Packaged managed CA: {tempCaDll}");
            return tempCaDll;
        }
        catch (Exception ex)
        {
            log?.Invoke("  ERROR: MakeSfxCA execution failed: " + ex.Message);
            return null;
        }
        finally
        {
            // Clean up the temp config file.
            try
            {
                // This runs on success, failure and early return alike, so only the packaged DLL
                // is left in outputDir.
                if (File.Exists(tempConfig))
                    File.Delete(tempConfig);
            }
            catch { /* ignore */ }
        }
    }

    // ── Private: locate MakeSfxCA.exe ──────────────────────────

    private static string? FindViaWhere(string toolName)
    {
        try
        {
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = "where",
                Arguments = toolName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (proc != null)
            {
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit(5000);
                if (proc.ExitCode == 0)
                {
                    // where prints one match per line; the first is the one PATH order would run.
                    string firstPath = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                    if (!string.IsNullOrEmpty(firstPath) && File.Exists(firstPath))
                        return firstPath;
                }
            }
        }
        catch { /* ignore */ }
        return null;
    }

    /// <summary>
    /// Searches known WiX Toolset v3 installation directories: the
    /// "WiX Toolset v3*" subdirectories under Program Files (x86).
    /// </summary>
    private static string? SearchWixV3Locations()
    {
        string pf86 = @"C:\Program Files (x86)";
        if (!Directory.Exists(pf86))
            return null;

        try
        {
            // Descending name order puts higher v3 minor releases first, so "v3.14" is tried
            // before "v3.11".
            var wixDirs = Directory.GetDirectories(pf86, "WiX Toolset v3*")
                .OrderByDescending(d => d);
            foreach (var wixDir in wixDirs)
            {
                string sfxPath = Path.Combine(wixDir, "SDK", "MakeSfxCA.exe");
                if (File.Exists(sfxPath))
                    return sfxPath;
            }
        }
        catch { /* ignore */ }
        return null;
    }

    /// <summary>
    /// Searches the .NET global tools directory for the WiX v4 .NET tool store.
    /// </summary>
    private static string? SearchWixV4DotnetTool()
    {
        string dotnetToolsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".dotnet", "tools", ".store", "wix");
        if (!Directory.Exists(dotnetToolsDir))
            return null;

        try
        {
            // Ordering is by full path string, which approximates newest version but is lexical,
            // so "10.0" sorts below "9.0".
            var candidates = Directory.GetFiles(dotnetToolsDir, "MakeSfxCA.exe", SearchOption.AllDirectories)
                .OrderByDescending(f => f);
            return candidates.FirstOrDefault();
        }
        catch { /* ignore */ }
        return null;
    }

    /// <summary>
    /// Searches the NuGet cache for the WixToolset.Dtf.CustomAction and WiX packages.
    /// </summary>
    private static string? SearchNuGetCache()
    {
        string nugetRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".nuget", "packages");

        string customActionDir = Path.Combine(nugetRoot, "wixtoolset.dtf.customaction");
        // The DTF custom-action package is searched before the general wix package; a hit in it
        // wins even if the wix package holds a newer tool.
        if (Directory.Exists(customActionDir))
        {
            try
            {
                var candidates = Directory.GetFiles(customActionDir, "MakeSfxCA.exe", SearchOption.AllDirectories)
                    .OrderByDescending(f => f);
                string? newest = candidates.FirstOrDefault();
                if (newest != null) return newest;
            }
            catch { /* ignore */ }
        }

        string wixDir = Path.Combine(nugetRoot, "wix");
        if (Directory.Exists(wixDir))
        {
            try
            {
                var candidates = Directory.GetFiles(wixDir, "MakeSfxCA.exe", SearchOption.AllDirectories)
                    .OrderByDescending(f => f);
                string? newest = candidates.FirstOrDefault();
                if (newest != null) return newest;
            }
            catch { /* ignore */ }
        }
        return null;
    }

    /// <summary>
    /// Given a path to MakeSfxCA.exe, finds SfxCA.dll in the same directory.
    /// Also checks the x86/ and x64/ subdirectories and the parent directory.
    /// </summary>
    private static string? FindSfxCaDllNear(string makeSfxCaPath)
    {
        string? dir = Path.GetDirectoryName(makeSfxCaPath);
        if (dir == null) return null;

        // Direct sibling
        string candidate = Path.Combine(dir, "SfxCA.dll");
        if (File.Exists(candidate)) return candidate;

        // Arch-specific subdirectories
        candidate = Path.Combine(dir, "x86", "SfxCA.dll");
        if (File.Exists(candidate)) return candidate;

        candidate = Path.Combine(dir, "x64", "SfxCA.dll");
        if (File.Exists(candidate)) return candidate;

        // WiX v3 layout: MakeSfxCA.exe is in SDK/, check the install dir above it
        string? wixInstallDir = Path.GetDirectoryName(dir); // SDK -> install dir
        if (wixInstallDir != null)
        {
            candidate = Path.Combine(wixInstallDir, "SfxCA.dll");
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }
}
