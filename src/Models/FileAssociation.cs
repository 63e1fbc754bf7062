namespace InstallerStudio.Core.Models;

/// <summary>
/// A file extension registered to one of the packaged executables.
/// </summary>
public class FileAssociation
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// With or without the leading dot.
    /// </summary>
    public string Extension { get; set; } = string.Empty;
    public string ProgId { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Relative path of the executable within the source folder.
    /// </summary>
    public string ExecutablePath { get; set; } = string.Empty;
    public string IconPath { get; set; } = string.Empty;
    public int IconIndex { get; set; }
    /// <summary>
    /// MIME type; empty writes no MIME row.
    /// </summary>
    public string ContentType { get; set; } = string.Empty;
    public List<FileAssociationVerb> Verbs { get; set; } = new();
}

/// <summary>
/// A context-menu verb of a file association.
/// </summary>
public class FileAssociationVerb
{
    public string Verb { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string Arguments { get; set; } = string.Empty;
}
