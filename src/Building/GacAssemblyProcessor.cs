namespace InstallerStudio.Core.Building;

using System.Reflection;
using InstallerStudio.Core.Database;
using InstallerStudio.Core.Models;

/// <summary>
/// Handles GAC (Global Assembly Cache) installation for .NET assemblies.
/// Writes <c>MsiAssembly</c> and <c>MsiAssemblyName</c> rows for the
/// components that carry strong-named assemblies.
///
/// The MSI engine natively handles GAC registration via these tables — no
/// custom action code needed.
/// </summary>
public static class GacAssemblyProcessor
{
    /// <summary>
    /// Creates the MsiAssembly/MsiAssemblyName tables in the given database.
    /// Must be called before any <see cref="Populate"/> calls.
    /// </summary>
    public static void CreateTables(MsiDatabase database)
    {
        // MsiAssembly: Component, Feature, File_Manifest, File_Application, Attributes
        database.CreateTable("MsiAssembly",
            "CREATE TABLE `MsiAssembly` (`Component_` CHAR(72) NOT NULL, `Feature_` CHAR(38) NOT NULL, `File_Manifest` CHAR(72), `File_Application` CHAR(72), `Attributes` SHORT PRIMARY KEY `Component_`)",
            "Component_", "Feature_", "File_Manifest", "File_Application", "Attributes");

        // MsiAssemblyName: Component, Name, Value
        database.CreateTable("MsiAssemblyName",
            "CREATE TABLE `MsiAssemblyName` (`Component_` CHAR(72) NOT NULL, `Name` CHAR(255) NOT NULL, `Value` CHAR(255) NOT NULL PRIMARY KEY `Component_`, `Name`)",
            "Component_", "Name", "Value");
    }

    /// <summary>
    /// Inserts MsiAssembly and MsiAssemblyName rows for each GAC-deployed DLL.
    /// Missing, unreadable and non-strong-named assemblies are skipped.
    /// </summary>
    public static void Populate(
        MsiDatabase database,
        string sourceFolder,
        string featureId,
        List<GacMapping> gacMappings,
        Action<string>? log = null)
    {
        // An empty list adds no rows, and the tables created by CreateTables stay empty.
        if (gacMappings.Count == 0)
            return;

        log?.Invoke($"  Processing {gacMappings.Count} GAC assembl{(gacMappings.Count == 1 ? "y" : "ies")}...");

        foreach (var mapping in gacMappings)
        {
            string absolutePath = Path.Combine(sourceFolder, mapping.RelativePath);
            if (!File.Exists(absolutePath))
            {
                log?.Invoke($"  WARNING: GAC assembly not found: {mapping.RelativePath} — skipping.");
                continue;
            }

            // Each skip leaves the component with no MsiAssembly row, so that file installs as a
            // plain file rather than into the GAC.
            var metadata = ReadAssemblyMetadata(absolutePath);
            if (metadata == null)
            {
                log?.Invoke($"  WARNING: Cannot read assembly metadata from {mapping.RelativePath} — skipping.");
                continue;
            }

            if (string.IsNullOrEmpty(metadata.PublicKeyToken))
            {
                log?.Invoke($"  WARNING: {mapping.RelativePath} is not strong-named (no PublicKeyToken) — skipping GAC registration.");
                continue;
            }

            // File_Manifest and File_Application are null and Attributes is 0, which marks a .NET
            // assembly bound for the global cache, not a private one.
            database.InsertRow(
                "MsiAssembly",
                mapping.ComponentId, featureId, null, null, 0);

            // These four name/value pairs make up the strong name the cache uses as its key;
            // MsiAssemblyName's key is Component_ plus Name, so one row per attribute per
            // component.
            InsertNameRow(database, mapping.ComponentId, "Name", metadata.Name);
            InsertNameRow(database, mapping.ComponentId, "Version", metadata.Version);
            InsertNameRow(database, mapping.ComponentId, "Culture", metadata.Culture);
            InsertNameRow(database, mapping.ComponentId, "PublicKeyToken", metadata.PublicKeyToken);

            log?.Invoke($"  GAC: {metadata.Name} v{metadata.Version} [{metadata.PublicKeyToken}] → component {mapping.ComponentId}");

            // Store metadata on the component override.
            mapping.Override.AssemblyFullName = metadata.FullName;
            mapping.Override.AssemblyVersion = metadata.Version;
            mapping.Override.AssemblyCulture = metadata.Culture;
            mapping.Override.AssemblyPublicKeyToken = metadata.PublicKeyToken;
        }
    }

    private static AssemblyMetadata? ReadAssemblyMetadata(string dllPath)
    {
        try
        {
            // AssemblyName.GetAssemblyName reads metadata only — does not load the
            // assembly, won't cause version conflicts at build time.
            var asmName = AssemblyName.GetAssemblyName(dllPath);
            var pubKeyToken = asmName.GetPublicKeyToken();
            // A zero-length token means not strong-named; the empty string leads Populate to skip
            // the file.
            string pkt = pubKeyToken is { Length: > 0 }
                ? Convert.ToHexStringLower(pubKeyToken)
                : string.Empty;

            // An empty culture name means the invariant culture, which the strong name spells
            // "neutral".
            string culture = string.IsNullOrEmpty(asmName.CultureName)
                ? "neutral"
                : asmName.CultureName;

            return new AssemblyMetadata
            {
                Name = asmName.Name ?? Path.GetFileNameWithoutExtension(dllPath),
                Version = asmName.Version?.ToString() ?? "0.0.0.0",
                Culture = culture,
                PublicKeyToken = pkt,
                FullName = asmName.FullName,
            };
        }
        catch
        {
            return null;
        }
    }

    private static void InsertNameRow(MsiDatabase database, string componentId, string name, string value)
    {
        database.InsertRow(
            "MsiAssemblyName",
            componentId, name, value);
    }

    private class AssemblyMetadata
    {
        public string Name { get; set; } = string.Empty;
        public string Version { get; set; } = "0.0.0.0";
        public string Culture { get; set; } = "neutral";
        public string PublicKeyToken { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string? ProcessorArchitecture { get; set; }
    }
}

/// <summary>
/// Describes a single GAC-deployed assembly: component ID + source path + metadata.
/// </summary>
public class GacMapping
{
    public string ComponentId { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public ComponentOverride Override { get; set; } = new();
}
