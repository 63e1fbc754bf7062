/*
 * Holds every setting of one installer project as plain mutable properties with defaults, grouped
 * by the editor tabs that fill them, plus row types for registry values and shortcuts. There is no
 * behaviour here: the initializers only give a new project usable starting values, including a
 * fresh ProductCode and UpgradeCode.
 */
using System;
using System.Collections.Generic;

namespace InstallerStudio.Core.Models;

public class Project
{
    /// <summary>
    /// Nullable, unlike the other string settings, which start as empty strings.
    /// </summary>
    public string? FilePath { get; set; }
    /// <summary>
    /// Nothing in this class sets the flag, so code that changes a property must set it itself.
    /// </summary>
    public bool IsDirty { get; set; }

    // General + Customization
    public string ProductName { get; set; } = string.Empty;
    public string ProductVersion { get; set; } = "1.0.0.0";
    public string Manufacturer { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Each new Project gets its own Guid in braced, upper-case form. The "B" format wraps the
    /// hyphenated groups in braces, and ToUpper turns the hex letters upper case, giving a value
    /// like {3F2504E0-4F89-11D3-9A0C-0305E82C3301}.
    /// </summary>
    public string ProductCode { get; set; } = Guid.NewGuid().ToString("B").ToUpper();
    public string UpgradeCode { get; set; } = Guid.NewGuid().ToString("B").ToUpper();
    public string SourceFolder { get; set; } = string.Empty;           // folder to package
    public string OutputPath { get; set; } = string.Empty;              // where MSI is written
    public string IconPath { get; set; } = string.Empty;                // .ico
    /// <summary>
    /// Bracketed names are Windows Installer property references that are resolved when the MSI
    /// runs. The default puts the product under the 64-bit program files folder.
    /// </summary>
    public string InstallDirectory { get; set; } = @"[ProgramFiles64Folder]\[Manufacturer]\[ProductName]";
    public Architecture Architecture { get; set; } = Architecture.x64;
    public bool RequireAdministrator { get; set; } = true;
    public string HelpLink { get; set; } = string.Empty;
    public string AboutUrl { get; set; } = string.Empty;
    public string SupportPhone { get; set; } = string.Empty;

    // Compile tab switches
    public CompressionLevel Compression { get; set; } = CompressionLevel.High;
    public bool EmbedCab { get; set; } = true;

    // File Filter tab
    public List<string> IncludedFiles { get; set; } = new();
    public List<string> ExcludedFolders { get; set; } = new();
    public List<string> NeverOverwriteFiles { get; set; } = new();
    public List<string> PermanentFiles { get; set; } = new();

    // Setup The Application > Add EXE / Digital Signature tabs
    public string MainExecutablePath { get; set; } = string.Empty;
    public bool EnableSigning { get; set; }
    public string SigningPfxPath { get; set; } = string.Empty;
    public string SigningPfxPassword { get; set; } = string.Empty;
    public string SigningThumbprint { get; set; } = string.Empty;
    public string SigningTimestampUrl { get; set; } = "http://timestamp.digicert.com";
    public string SigningDescription { get; set; } = string.Empty;
    public string SignToolPath { get; set; } = string.Empty;
    public string MakeSfxCaPath { get; set; } = string.Empty;

    // Registry tab
    public List<RegistryEntry> RegistryKeys { get; set; } = new();

    // Shortcuts tab
    public List<ShortcutEntry> Shortcuts { get; set; } = new();

    // ComponentID tab
    public List<ComponentOverride> ComponentOverrides { get; set; } = new();

    // Customization: Wix license RTF, error icon, banner/background bitmap path
    public string LicenseRtfPath { get; set; } = string.Empty;
    public string ErrorIconPath { get; set; } = string.Empty;
    public string BannerBitmapPath { get; set; } = string.Empty;
    public string DialogBitmapPath { get; set; } = string.Empty;
    public bool FullPageBitmap { get; set; }
    public string InstallerFontTitle { get; set; } = string.Empty;
    public string InstallerFontBody { get; set; } = string.Empty;

    public List<CustomAction> CustomActions { get; set; } = new();
    public List<ServiceEntry> Services { get; set; } = new();
    public List<FileAssociation> FileAssociations { get; set; } = new();
    public List<IisSiteEntry> IisSites { get; set; } = new();
    public List<FolderEntry> Folders { get; set; } = new();

    // Bootstrapper
    public bool GenerateBootstrapper { get; set; }
    /// <summary>
    /// Entries taken from PrerequisiteCatalog should be copies made by CloneFromCatalog, so that
    /// editing them leaves the shared catalog objects untouched.
    /// </summary>
    public List<PrerequisiteDefinition> Prerequisites { get; set; } = new();
    public string BootstrapperTitle { get; set; } = string.Empty;
    public string MsiArguments { get; set; } = string.Empty;
    public bool AlwaysGenerateBootstrapper { get; set; }
}

/// <summary>
/// One registry value to write. Value is kept as text whatever kind of data Type names.
/// </summary>
public class RegistryEntry
{
    public RegistryRoot Root { get; set; }
    public string SubKey { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public RegistryValueType Type { get; set; }
    public string Description { get; set; } = string.Empty;
}

public class ShortcutEntry
{
    public string Name { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public string WorkingDirectory { get; set; } = string.Empty;
    public string Arguments { get; set; } = string.Empty;
    public string IconPath { get; set; } = string.Empty;
    public int IconIndex { get; set; }
    public string Description { get; set; } = string.Empty;
    public ShortcutLocation Location { get; set; }
    public string StartMenuFolder { get; set; } = string.Empty;
    public ShortcutWindowState WindowState { get; set; } = ShortcutWindowState.Normal;
    public int Hotkey { get; set; }                              // 0 = no hotkey
    /// <summary>
    /// Uses the default "D" Guid format, lower case and without braces, unlike ProductCode and
    /// UpgradeCode.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();  // stable key across renames
}
