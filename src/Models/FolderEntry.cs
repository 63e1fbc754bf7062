namespace InstallerStudio.Core.Models;

/// <summary>
/// A folder created at install time under a well-known root, with its permissions.
/// </summary>
public class FolderEntry
{
    public string Name { get; set; } = string.Empty;
    public WellKnownRoot Root { get; set; } = WellKnownRoot.InstallDir;
    /// <summary>
    /// Used when Root is CustomPath.
    /// </summary>
    public string CustomPath { get; set; } = string.Empty;
    /// <summary>
    /// Path below the root; \ and / both separate.
    /// </summary>
    public string SubPath { get; set; } = string.Empty;
    public bool RemoveOnUninstall { get; set; }
    public List<FolderPermission> Permissions { get; set; } = new();

    /// <summary>
    /// The Windows Installer folder property of a well-known root.
    /// </summary>
    public static string GetMsiProperty(WellKnownRoot root) => root switch
    {
        WellKnownRoot.CommonAppData => "CommonAppDataFolder",
        WellKnownRoot.ProgramMenu => "ProgramMenuFolder",
        WellKnownRoot.Desktop => "DesktopFolder",
        WellKnownRoot.Temp => "TempFolder",
        WellKnownRoot.Windows => "WindowsFolder",
        WellKnownRoot.System => "SystemFolder",
        _ => "INSTALLDIR",
    };
}

/// <summary>
/// One account's access to a folder.
/// </summary>
public class FolderPermission
{
    public string Account { get; set; } = string.Empty;
    public FolderPermissionLevel Permission { get; set; } = FolderPermissionLevel.ReadExecute;
    /// <summary>
    /// Whether files and sub-folders inherit the permission.
    /// </summary>
    public bool Inherit { get; set; } = true;
}

/// <summary>
/// Access levels of a folder permission, from least to most.
/// </summary>
public enum FolderPermissionLevel
{
    Read,
    ReadExecute,
    Write,
    Modify,
    FullControl
}
