using System.Diagnostics;

namespace InstallerStudio.Core.Building;

/// <summary>
/// Signs an MSI file using signtool.exe from the Windows SDK.
/// </summary>
public class MsiSigner
{
    /// <summary>
    /// Locates signtool.exe on the system, checking PATH first then common install locations.
    /// Returns null if not found.
    /// </summary>
    public static string? FindSignTool()
    {
        // Check PATH first
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "where",
                Arguments = "signtool",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // The where command prints every match on PATH, one per line; only the first is used,
            // and it must exist on disk to be returned.
            using var proc = Process.Start(psi);
            if (proc != null)
            {
                var output = proc.StandardOutput.ReadToEnd();
                // The wait is capped at five seconds; if where has not exited by then, reading
                // ExitCode throws and the catch falls through to the directory search.
                proc.WaitForExit(5000);
                if (proc.ExitCode == 0)
                {
                    var firstLine = output
                        .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                        .FirstOrDefault() ?? "";
                    if (!string.IsNullOrEmpty(firstLine) && File.Exists(firstLine))
                    {
                        return firstLine;
                    }
                }
            }
        }
        catch
        {
            // PATH lookup failed
        }

        // Check common SDK install locations
        var basePaths = new List<string>
        {
            @"C:\Program Files (x86)\Windows Kits\10\bin",
            @"C:\Program Files\Windows Kits\10\bin"
        };

        // The x86 Program Files root is searched before the 64-bit one, so a match there wins even
        // when both exist.
        foreach (var basePath in basePaths)
        {
            var result = SearchSdkBinDirs(basePath);
            if (result != null)
                return result;
        }

        // Legacy SDK bin path
        var legacyPath = @"C:\Program Files (x86)\Microsoft SDKs\Windows\v10.0A\bin\NETFX 4.8 Tools\x64\signtool.exe";
        if (File.Exists(legacyPath))
        {
            return legacyPath;
        }

        return null;
    }

    /// <summary>
    /// Version folders are sorted by name, descending, so the newest-looking SDK is tried first.
    /// This is an ordinal-style string sort, not a numeric one; names like 10.0.22621.0 and
    /// 10.0.19041.0 compare correctly because their digit counts match.
    /// </summary>
    private static string? SearchSdkBinDirs(string basePath)
    {
        if (!Directory.Exists(basePath))
            return null;

        try
        {
            var dirs = Directory.GetDirectories(basePath)
                .OrderByDescending(d => Path.GetFileName(d));

            foreach (var dir in dirs)
            {
                // Only the x64 tool is considered; an SDK folder that has only x86 or arm64 builds
                // is skipped.
                var candidate = Path.Combine(dir, "x64", "signtool.exe");
                if (File.Exists(candidate))
                    return candidate;
            }
        }
        catch
        {
            // Access denied or other filesystem error
        }

        return null;
    }

    /// <summary>
    /// Signs the MSI file using the specified certificate configuration.
    /// Returns true on success (or if signing is disabled).
    /// </summary>
    public bool Sign(string msiPath, BuildConfig config, Action<string> log)
    {
        // Disabled signing counts as success, so callers can treat the result as "package is
        // ready".
        if (!config.EnableSigning)
            return true;

        // An explicit SignToolPath is used as given, without checking that it exists; a bad path
        // surfaces later as a start failure inside the try.
        var signToolPath = !string.IsNullOrWhiteSpace(config.SignToolPath)
            ? config.SignToolPath
            : FindSignTool();

        if (signToolPath == null)
        {
            log("ERROR: signtool.exe not found. Install Windows SDK or set SignToolPath.");
            return false;
        }

        log($"  Using signtool: {signToolPath}");

        // Build arguments -- use SHA256 for both hash and timestamp
        var args = new List<string> { "sign" };
        args.AddRange(["/fd", "sha256"]);

        // A PFX file takes precedence over a thumbprint; if both are set, the thumbprint is
        // ignored. If neither is set, signtool is left to pick a certificate itself.
        if (!string.IsNullOrWhiteSpace(config.SigningPfxPath))
        {
            args.AddRange(["/f", config.SigningPfxPath]);
            if (!string.IsNullOrWhiteSpace(config.SigningPfxPassword))
            {
                args.AddRange(["/p", config.SigningPfxPassword]);
            }
        }
        else if (!string.IsNullOrWhiteSpace(config.SigningThumbprint))
        {
            args.AddRange(["/sha1", config.SigningThumbprint]);
        }

        if (!string.IsNullOrWhiteSpace(config.SigningTimestampUrl))
        {
            args.AddRange(["/tr", config.SigningTimestampUrl]);
            // The /td digest is only added together with /tr, since signtool accepts it only with
            // RFC 3161 timestamping.
            args.AddRange(["/td", "sha256"]);
        }

        if (!string.IsNullOrWhiteSpace(config.SigningDescription))
        {
            args.AddRange(["/d", config.SigningDescription]);
        }

        // The file to sign must be the last argument, after all options.
        args.Add(msiPath);

        // Do NOT log the raw command line (contains password)
        var logArgs = args.Select((a, i) => i > 0 && args[i - 1] == "/p" ? "****" : a);
        // Only the value right after /p is masked, so the password never reaches the log.
        log($"  Command: signtool {string.Join(" ", logArgs)}");

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = signToolPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList quotes each entry separately, so paths and descriptions containing
            // spaces stay as single arguments.
            foreach (var arg in args)
                psi.ArgumentList.Add(arg);

            using var proc = Process.Start(psi);
            if (proc == null)
            {
                log("ERROR: Failed to start signtool.exe process.");
                return false;
            }

            // Stderr is read alongside stdout, so a tool that fills the stderr pipe while stdout is
            // still open does not block here.
            var stderrRead = proc.StandardError.ReadToEndAsync();
            var stdout = proc.StandardOutput.ReadToEnd();
            var stderr = stderrRead.Result;
            // ReadToEnd only returns once both streams close, so the 60-second cap rarely applies.
            // If it is reached, ExitCode throws and the exception becomes a logged failure.
            proc.WaitForExit(60000);

            if (!string.IsNullOrWhiteSpace(stdout))
                log($"  {stdout.Trim()}");

            if (!string.IsNullOrWhiteSpace(stderr))
                log($"  {stderr.Trim()}");

            if (proc.ExitCode == 0)
            {
                log("  Code signing succeeded.");
                return true;
            }

            log($"  Code signing failed (exit code {proc.ExitCode}).");
            return false;
        }
        catch (Exception ex)
        {
            log($"ERROR: signtool execution failed: {ex.Message}");
            return false;
        }
    }
}
