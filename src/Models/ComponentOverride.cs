namespace InstallerStudio.Core.Models;

/// <summary>
/// Per-file component settings, matched to a scanned file by RelativePath.
/// </summary>
public class ComponentOverride
{
    public string RelativePath { get; set; } = string.Empty;
    public string Condition { get; set; } = string.Empty;
    public bool InstallToGac { get; set; }
    public bool Permanent { get; set; }

    // Filled from the assembly's metadata when the file goes to the GAC.
    public string AssemblyFullName { get; set; } = string.Empty;
    public string AssemblyVersion { get; set; } = string.Empty;
    public string AssemblyCulture { get; set; } = string.Empty;
    public string AssemblyPublicKeyToken { get; set; } = string.Empty;

    /// <summary>
    /// The Component table attribute bits this override asks for.
    /// </summary>
    public int ComputeAttributes(bool isX64)
    {
        var attributes = ComponentAttributes.None;
        if (isX64) attributes |= ComponentAttributes.Is64Bit;
        if (Permanent) attributes |= ComponentAttributes.Permanent;
        return (int)attributes;
    }
}

/// <summary>
/// Component table attribute bits.
/// </summary>
[Flags]
public enum ComponentAttributes
{
    None = 0,
    Permanent = 16,
    Is64Bit = 256
}
