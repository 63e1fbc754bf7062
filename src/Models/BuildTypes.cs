namespace InstallerStudio.Core.Models;

/// <summary>
/// How hard the cabinet is compressed.
/// </summary>
public enum CompressionLevel
{
    None,
    Low,
    Medium,
    High
}

/// <summary>
/// Target platform of the package.
/// </summary>
public enum Architecture
{
    x86,
    x64
}
