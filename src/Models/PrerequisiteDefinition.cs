namespace InstallerStudio.Core.Models;

/// <summary>
/// One prerequisite the bootstrapper checks for and installs before the MSI.
/// </summary>
public class PrerequisiteDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string DisplayName { get; set; } = string.Empty;
    public PrerequisiteType Type { get; set; }
    public PrerequisiteArch Architecture { get; set; } = PrerequisiteArch.Any;
    public string Version { get; set; } = string.Empty;
    public bool IsRequired { get; set; } = true;
    /// <summary>
    /// Position in the install order; each prerequisite of a project needs its own.
    /// </summary>
    public int InstallOrder { get; set; }
    public PrerequisiteFailureAction OnFailure { get; set; } = PrerequisiteFailureAction.AbortInstallation;
    public bool IsFromCatalog { get; set; }
    public PrerequisiteDetection Detection { get; set; } = new();
    public PrerequisiteRemediation Remediation { get; set; } = new();
    public string Notes { get; set; } = string.Empty;
}

/// <summary>
/// Processor architecture a prerequisite is for.
/// </summary>
public enum PrerequisiteArch
{
    Any,
    X86,
    X64
}

/// <summary>
/// Rules for deciding whether a prerequisite is already present; every field is optional, and each
/// catalog entry fills only the registry fields it needs.
/// </summary>
public class PrerequisiteDetection
{
    /// <summary>
    /// Registry path written with a hive prefix such as HKLM, as the catalog entries use.
    /// </summary>
    public string? RegistryKey { get; set; }
    public string? RegistryValue { get; set; }
    /// <summary>
    /// Compared against the registry value's data; the .NET Framework entries use the Release
    /// number and the Visual C++ entries use "1" for Installed.
    /// </summary>
    public string? RegistryMinimumData { get; set; }
    public string? FilePath { get; set; }
    public string? FileMinimumVersion { get; set; }
    public string? MinimumVersion { get; set; }
}

/// <summary>
/// How to install a missing prerequisite; the defaults give a downloaded installer run with quiet,
/// no-restart switches.
/// </summary>
public class PrerequisiteRemediation
{
    public PrerequisiteSource Source { get; set; } = PrerequisiteSource.Download;
    public string? DownloadUrl { get; set; }
    public string? BundledFileName { get; set; }
    public string SilentInstallArguments { get; set; } = "/quiet /norestart";
    public bool RequiresReboot { get; set; }
    /// <summary>
    /// Defaults to 0, the conventional success exit code for an installer process.
    /// </summary>
    public int ExpectedExitCode { get; set; }
}
