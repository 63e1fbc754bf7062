/*
 * Holds every setting the MSI build needs and builds itself from a Project through FromProject.
 * FromProject copies each project value, turning null strings and lists into empty ones. The three
 * file-name lists are the exception: null or empty becomes null. UpgradeCode is either an explicit
 * value or a GUID computed from Manufacturer and ProductName whenever it is read, so the same pair
 * always yields the same code. ProductVersion only mirrors Version.
 */
using InstallerStudio.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace InstallerStudio.Core.Building;

/// <summary>
/// Configuration for MSI building process
/// </summary>
public class BuildConfig
{
    /// <summary>
    /// Backing value for UpgradeCode; null means "compute from Manufacturer and ProductName", while
    /// any non-null string, even an empty one, is returned as is.
    /// </summary>
    private string? _upgradeCode;

    public string ProductName { get; set; } = string.Empty;
    /// <summary>
    /// ProductVersion reads this property, so changing Version changes both.
    /// </summary>
    public string Version { get; set; } = "1.0.0";
    public string Manufacturer { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string SourceFolder { get; set; } = string.Empty;
    public string OutputMsiPath { get; set; } = string.Empty;
    public string IconPath { get; set; } = string.Empty;
    /// <summary>
    /// FromProject sets this true only for Architecture.x64; every other architecture gives false.
    /// </summary>
    public bool IsX64 { get; set; } = false;
    public bool RequireAdministrator { get; set; } = true;

    // UpgradeCode: custom value or auto-generated
    public string UpgradeCode
    {
        // The fallback is not cached: it is recomputed on each read from the current Manufacturer
        // and ProductName, so changing either one changes the returned code until a value is
        // assigned.
        get => _upgradeCode ?? GenerateUpgradeCode();
        // Assigning null switches back to the computed code; FromProject passes
        // project.UpgradeCode straight through, so a null there also yields the computed one.
        set => _upgradeCode = value;
    }

    // ProductVersion: always equals Version
    public string ProductVersion => Version;

    // Dialog images
    public string LicenseRtfPath { get; set; } = string.Empty;
    public string ErrorIconPath { get; set; } = string.Empty;
    public string BannerBitmapPath { get; set; } = string.Empty;
    public string DialogBitmapPath { get; set; } = string.Empty;
    /// <summary>
    /// Copied straight from the project's FullPageBitmap flag by FromProject.
    /// </summary>
    public bool FullPageBitmap { get; set; } = false;

    /// <summary>Font name for the installer UI title.</summary>
    public string InstallerFontTitle { get; set; } = string.Empty;

    /// <summary>Font name for the installer UI body text.</summary>
    public string InstallerFontBody { get; set; } = string.Empty;

    // Component overrides
    public List<ComponentOverride> ComponentOverrides { get; set; } = new();

    // Main executable path
    public string MainExecutablePath { get; set; } = string.Empty;

    // Shortcut entries
    public List<ShortcutEntry> Shortcuts { get; set; } = new();

    // Registry entries
    public List<RegistryEntry> RegistryKeys { get; set; } = new();

    // Included files
    public List<string>? IncludedFiles { get; set; }

    // Files that are never overwritten
    public List<string>? NeverOverwriteFiles { get; set; }

    // Files that are kept on uninstall
    public List<string>? PermanentFiles { get; set; }

    // Custom actions
    public List<CustomAction> CustomActions { get; set; } = new();

    // Windows services
    public List<ServiceEntry> Services { get; set; } = new();

    // File type associations
    public List<FileAssociation> FileAssociations { get; set; } = new();

    // Cabinet / compression
    public bool EmbedCab { get; set; } = true;
    /// <summary>
    /// Defaults to High, but FromProject always replaces it with project.Compression.
    /// </summary>
    public CompressionLevel Compression { get; set; } = CompressionLevel.High;

    // Signing
    public bool EnableSigning { get; set; } = false;
    public string SigningPfxPath { get; set; } = string.Empty;
    /// <summary>
    /// Copied from the project as a plain string with no null check, like the other signing fields.
    /// </summary>
    public string SigningPfxPassword { get; set; } = string.Empty;
    public string SigningThumbprint { get; set; } = string.Empty;
    /// <summary>
    /// This default only survives when the config is built by hand; FromProject overwrites it with
    /// project.SigningTimestampUrl.
    /// </summary>
    public string SigningTimestampUrl { get; set; } = "http://timestamp.digicert.com";
    public string SigningDescription { get; set; } = string.Empty;
    public string SignToolPath { get; set; } = string.Empty;
    /// <summary>
    /// Path to MakeSfxCA.exe.
    /// </summary>
    public string MakeSfxCaPath { get; set; } = string.Empty;

    // IIS Sites
    public List<IisSiteEntry> IisSites { get; set; } = new();

    // Folder structure
    public List<FolderEntry> Folders { get; set; } = new();

    // Prerequisites
    public List<PrerequisiteDefinition> Prerequisites { get; set; } = new();

    // Bootstrapper
    public bool GenerateBootstrapper { get; set; }
    /// <summary>
    /// Copied from the project alongside GenerateBootstrapper; FromProject does not combine or
    /// check the two flags.
    /// </summary>
    public bool AlwaysGenerateBootstrapper { get; set; }
    public string BootstrapperTitle { get; set; } = string.Empty;

    /// <summary>
    /// Raw MSI arguments taken from Project.MsiArguments by FromProject.
    /// </summary>
    public string MsiArguments { get; set; } = string.Empty;

    /// <summary>
    /// Browse path for external package payloads.
    /// </summary>
    public string PackageCachePath { get; set; } = string.Empty;

    /// <summary>
    /// Generates a deterministic UpgradeCode GUID based on ProductName and Manufacturer
    /// </summary>
    private string GenerateUpgradeCode()
    {
        // Generate a GUID from ProductName + Manufacturer hash
        string hashInput = Manufacturer + "_" + ProductName;
        // Manufacturer "Maker" and ProductName "Tool" hash the UTF-8 text "Maker_Tool". MD5 yields
        // exactly 16 bytes, the length the Guid byte-array constructor requires.
        byte[] hashBytes = MD5.HashData(Encoding.UTF8.GetBytes(hashInput));
        // The Guid constructor reads the first three groups little-endian, so the printed GUID
        // does not show the hash bytes in their original order.
        Guid guid = new Guid(hashBytes);
        // Produces the braced, uppercase form, 38 characters in all, for example "{0A1B2C3D-...}".
        return "{" + guid.ToString().ToUpperInvariant() + "}";
    }

    /// <summary>
    /// Creates a BuildConfig from an InstallerProject
    /// </summary>
    public static BuildConfig FromProject(Project project)
    {
        // Lists are assigned by reference, so the config and the project share the same list
        // objects, and later edits to one are seen by the other. Empty IncludedFiles,
        // NeverOverwriteFiles and PermanentFiles collapse to null, so callers only need a null
        // check for "no list".
        return new BuildConfig
        {
            ProductName = project.ProductName,
            Version = project.ProductVersion,
            Manufacturer = project.Manufacturer,
            Description = project.Description,
            SourceFolder = project.SourceFolder,
            OutputMsiPath = project.OutputPath,
            IconPath = project.IconPath,
            IsX64 = project.Architecture == Architecture.x64,
            RequireAdministrator = project.RequireAdministrator,
            UpgradeCode = project.UpgradeCode,  // Pass through UpgradeCode from Project
            IncludedFiles = project.IncludedFiles?.Count > 0 ? project.IncludedFiles : null,
            NeverOverwriteFiles = project.NeverOverwriteFiles?.Count > 0 ? project.NeverOverwriteFiles : null,
            PermanentFiles = project.PermanentFiles?.Count > 0 ? project.PermanentFiles : null,
            MainExecutablePath = project.MainExecutablePath ?? string.Empty,
            Shortcuts = project.Shortcuts ?? new List<ShortcutEntry>(),
            RegistryKeys = project.RegistryKeys ?? new List<RegistryEntry>(),
            ComponentOverrides = project.ComponentOverrides ?? new List<ComponentOverride>(),
            // Dialog images
            LicenseRtfPath = project.LicenseRtfPath ?? string.Empty,
            ErrorIconPath = project.ErrorIconPath ?? string.Empty,
            BannerBitmapPath = project.BannerBitmapPath ?? string.Empty,
            DialogBitmapPath = project.DialogBitmapPath ?? string.Empty,
            FullPageBitmap = project.FullPageBitmap,
            InstallerFontTitle = project.InstallerFontTitle ?? string.Empty,
            InstallerFontBody = project.InstallerFontBody ?? string.Empty,
            EmbedCab = project.EmbedCab,
            Compression = project.Compression,
            CustomActions = project.CustomActions ?? new List<CustomAction>(),
            Services = project.Services ?? new List<ServiceEntry>(),
            FileAssociations = project.FileAssociations ?? new List<FileAssociation>(),
            EnableSigning = project.EnableSigning,
            SigningPfxPath = project.SigningPfxPath,
            SigningPfxPassword = project.SigningPfxPassword,
            SigningThumbprint = project.SigningThumbprint,
            SigningTimestampUrl = project.SigningTimestampUrl,
            SigningDescription = project.SigningDescription,
            SignToolPath = project.SignToolPath,
            MakeSfxCaPath = project.MakeSfxCaPath,
            IisSites = project.IisSites ?? new(),
            Folders = project.Folders ?? new List<FolderEntry>(),
            Prerequisites = project.Prerequisites ?? new List<PrerequisiteDefinition>(),
            GenerateBootstrapper = project.GenerateBootstrapper,
            AlwaysGenerateBootstrapper = project.AlwaysGenerateBootstrapper,
            BootstrapperTitle = project.BootstrapperTitle,
            MsiArguments = project.MsiArguments,
        };
    }
}
