/*
 * Turns the project's file associations into MSI ProgId, Extension, Verb and MIME rows, and embeds
 * an Icon row when an association's icon file exists. CreateTables adds each of those four tables
 * only if it is missing; the Icon table is not created here. Populate walks the associations in
 * order and skips, with a warning, any whose extension, ProgId or executable path is blank, or
 * whose executable or owning component cannot be found. Each kept association links its bare
 * extension to that executable's component and to featureId, and always gets at least one verb.
 */
using System.Text.RegularExpressions;
using InstallerStudio.Core.Components;
using InstallerStudio.Core.Database;
using InstallerStudio.Core.Models;
using InstallerStudio.Core.Scanning;

namespace InstallerStudio.Core.Building;

/// <summary>
/// Populates MSI File Association tables:
///   ProgId    - application registration (label, description, icon)
///   Extension - file extension → ProgId mapping
///   Verb      - context menu actions (Open, Edit, Print, etc.)
///   MIME      - optional MIME type mapping
/// </summary>
public static class FileAssociationPopulator
{
    public static void CreateTables(MsiDatabase database)
    {
        // Each guard turns a repeat call into a no-op for tables that already exist.
        if (!database.HasTable("ProgId"))
            database.CreateTable("ProgId",
                "CREATE TABLE `ProgId` (`ProgId` CHAR(255) NOT NULL, `ProgId_Parent` CHAR(255), `Class_` CHAR(38), `Description` CHAR(255), `Icon_` CHAR(72), `IconIndex` SHORT PRIMARY KEY `ProgId`)",
                "ProgId", "ProgId_Parent", "Class_", "Description", "Icon_", "IconIndex");

        if (!database.HasTable("Extension"))
            database.CreateTable("Extension",
                "CREATE TABLE `Extension` (`Extension` CHAR(255) NOT NULL, `Component_` CHAR(72) NOT NULL, `ProgId_` CHAR(255), `MIME_` CHAR(64), `Feature_` CHAR(38) NOT NULL PRIMARY KEY `Extension`, `Component_`)",
                "Extension", "Component_", "ProgId_", "MIME_", "Feature_");

        // The key pairs extension with verb name, so each verb name can occur only once per
        // extension.
        if (!database.HasTable("Verb"))
            database.CreateTable("Verb",
                "CREATE TABLE `Verb` (`Extension_` CHAR(255) NOT NULL, `Verb` CHAR(32) NOT NULL, `Sequence` SHORT, `Command` CHAR(255), `Argument` CHAR(255) PRIMARY KEY `Extension_`, `Verb`)",
                "Extension_", "Verb", "Sequence", "Command", "Argument");

        if (!database.HasTable("MIME"))
            database.CreateTable("MIME",
                "CREATE TABLE `MIME` (`ContentType` CHAR(64) NOT NULL, `Extension_` CHAR(255) NOT NULL, `CLSID` CHAR(38) PRIMARY KEY `ContentType`)",
                "ContentType", "Extension_", "CLSID");
    }

    /// <summary>
    /// Populates File Association tables from the project's FileAssociation list.
    /// Each association creates: ProgId row, Extension row, Verb row(s), optional MIME row and optional Icon row.
    /// </summary>
    public static void Populate(
        MsiDatabase database,
        List<FileAssociation> associations,
        Dictionary<string, FileEntry> filesByRelativePath,
        List<Component> components,
        string featureId,
        Action<string>? log = null)
    {
        // A null or empty list returns before any logging, including the summary count.
        if (associations == null || associations.Count == 0) return;

        // Counts only associations that got all their rows; skipped ones are not counted.
        var populated = 0;
        // Associations may share a ProgId; its row is written once.
        var progIds = new HashSet<string>();

        // When several associations share a ProgId, the first kept one supplies that ProgId row's
        // Description and icon columns.
        foreach (var assoc in associations)
        {
            if (string.IsNullOrWhiteSpace(assoc.Extension))
            {
                log?.Invoke($"  WARNING: Skipping file association with empty Extension (Name='{assoc.Name}').");
                continue;
            }
            if (string.IsNullOrWhiteSpace(assoc.ProgId))
            {
                log?.Invoke($"  WARNING: Skipping file association '{assoc.Extension}' with empty ProgId.");
                continue;
            }
            if (string.IsNullOrWhiteSpace(assoc.ExecutablePath))
            {
                log?.Invoke($"  WARNING: Skipping file association '{assoc.Extension}' with empty ExecutablePath.");
                continue;
            }

            // TrimStart drops every leading dot, so ".txt" and "txt" both become "txt". Rows store
            // the bare extension, and log lines add one dot back.
            var ext = assoc.Extension.TrimStart('.');

            // Find the associated executable in the file set
            if (!filesByRelativePath.TryGetValue(assoc.ExecutablePath, out var fileEntry))
            {
                log?.Invoke($"  WARNING: Skipping file association '.{ext}' — executable '{assoc.ExecutablePath}' not found in file set.");
                continue;
            }

            // The component is found by matching its Id against the file's ComponentId; the first
            // match is used.
            var component = components.FirstOrDefault(c => c.Id == fileEntry.ComponentId);
            if (component == null)
            {
                log?.Invoke($"  WARNING: Skipping file association '.{ext}' — component '{fileEntry.ComponentId}' not found.");
                continue;
            }

            // Generate icon name and embed the icon if present
            var safeName = SanitizeName(string.IsNullOrWhiteSpace(assoc.Name) ? assoc.ProgId : assoc.Name);
            // Both stay null when there is no usable icon, which leaves Icon_ and IconIndex empty
            // in the ProgId row.
            string? iconKey = null;
            int? iconIndexValue = null;
            // The icon file must exist at build time. If it does not, the icon is dropped without
            // a warning.
            if (!string.IsNullOrEmpty(assoc.IconPath) && System.IO.File.Exists(assoc.IconPath))
            {
                // For example, Name "My Doc" sanitizes to "My_Doc" and gives the key
                // "FA_My_Doc.ico"; a blank Name falls back to the ProgId.
                iconKey = $"FA_{safeName}.ico";
                // Cutting the key to 72 characters matches the CHAR(72) Icon_ column, and for long
                // names can remove the ".ico" ending.
                if (iconKey.Length > 72) iconKey = iconKey[..72];
                database.InsertRowWithStream("Icon", 1, new object[] { iconKey, assoc.IconPath });
                iconIndexValue = assoc.IconIndex;
            }

            // Create ProgId row
            if (progIds.Add(assoc.ProgId))
                database.InsertRow("ProgId",
                    assoc.ProgId, // ProgId
                    null,         // ProgId_Parent
                    null,         // Class_
                    string.IsNullOrWhiteSpace(assoc.Description) ? null : assoc.Description, // Description
                    iconKey,      // Icon_
                    iconIndexValue);   // IconIndex

            // Create Extension row
            var mime = string.IsNullOrWhiteSpace(assoc.ContentType) ? null : assoc.ContentType;
            // One Extension row is written per kept association, always tied to the single
            // featureId passed in.
            database.InsertRow("Extension",
                ext,             // Extension (without dot)
                component.Id,    // Component_
                assoc.ProgId,    // ProgId_
                mime,            // MIME_
                featureId);      // Feature_

            // Create MIME row if ContentType specified
            if (mime != null)
            {
                // The MIME row points back to the dot-less extension and leaves CLSID null.
                database.InsertRow("MIME", mime, ext, null);
            }

            // Create Verb rows
            var verbCount = 0;
            if (assoc.Verbs != null && assoc.Verbs.Count > 0)
            {
                // seq advances only for named verbs, so sequences run 1, 2, 3 without gaps. For
                // example, the verbs Open, blank, Print become Open=1 and Print=2.
                var seq = 0;
                foreach (var fav in assoc.Verbs)
                {
                    if (string.IsNullOrWhiteSpace(fav.Verb)) continue;
                    seq++;
                    // NullIfEmpty turns a blank Command or Arguments into null.
                    database.InsertRow("Verb", ext, fav.Verb, seq,
                        NullIfEmpty(fav.Command), NullIfEmpty(fav.Arguments));
                    verbCount++;
                }
            }

            // Default "Open" verb if none specified
            if (verbCount == 0)
            {
                // Also used when every supplied verb was blank. "&Open" marks O as the menu
                // accelerator, and the quoted %1 passes the file path as one argument even when
                // the path contains spaces.
                database.InsertRow("Verb", ext, "open", 1, "&Open", "\"%1\"");
                verbCount = 1;
            }

            populated++;
            // For example, an association that uses the default verb logs ".txt → App.Doc (1
            // verbs, Component=C1)".
            log?.Invoke($"  File association: .{ext} → {assoc.ProgId} ({verbCount} verbs, Component={component.Id})");
        }

        log?.Invoke($"  {populated} file association(s) configured.");
    }

    /// <summary>
    /// Whitespace-only text also counts as empty.
    /// </summary>
    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Each character outside ASCII letters, digits, underscore and dot becomes one underscore, so
    /// the length is unchanged: "My Doc!" becomes "My_Doc_".
    /// </summary>
    private static string SanitizeName(string name) =>
        Regex.Replace(name, @"[^A-Za-z0-9_.]", "_");
}
