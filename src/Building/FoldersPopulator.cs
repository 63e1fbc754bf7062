using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using InstallerStudio.Core.Database;
using InstallerStudio.Core.Models;
using InstallerStudio.Core.Utilities;

namespace InstallerStudio.Core.Building;

/// <summary>
/// Populates MSI Folders tables: Directory (chain), Component, FeatureComponents,
/// CreateFolder, RemoveFile (for uninstall), and MsiLockPermissionsEx.
///
/// Each FolderEntry spawns:
///   1. A Component owning the CreateFolder row for the leaf directory
///   2. CreateFolder row linking the Directory → Component
///   3. Optional RemoveFile row when RemoveOnUninstall=true
///   4. Optional MsiLockPermissionsEx row + SDDL string per permission entry
///   5. FeatureComponents row linking back to the "Complete" feature
///
/// Custom Path roots use a Property named CDIR_* that the user can
/// override during installation.
/// </summary>
public static class FoldersPopulator
{
    /// <summary>
    /// Feature ID used for FeatureComponents rows ("Complete" feature).
    /// </summary>
    private const string FeatureId = "Complete";

    /// <summary>
    /// Creates the MSI tables required for Folder support (CreateFolder, RemoveFile,
    /// MsiLockPermissionsEx). Safe to call multiple times — checks TableExists before creating.
    /// </summary>
    public static void CreateTables(MsiDatabase database)
    {
        // Each table is created only when missing, so Populate can call this even if the tables
        // were created earlier.
        if (!database.TableExists("CreateFolder"))
        {
            database.CreateTable("CreateFolder",
                "CREATE TABLE `CreateFolder` (`Directory_` CHAR(72) NOT NULL, `Component_` CHAR(72) NOT NULL PRIMARY KEY `Directory_`, `Component_`)",
                "Directory_", "Component_");
        }

        if (!database.TableExists("RemoveFile"))
        {
            database.CreateTable("RemoveFile",
                "CREATE TABLE `RemoveFile` (`FileKey` CHAR(72) NOT NULL, `Component_` CHAR(72) NOT NULL, `FileName` CHAR(255), `DirProperty` CHAR(72) NOT NULL, `InstallMode` SHORT NOT NULL PRIMARY KEY `FileKey`)",
                "FileKey", "Component_", "FileName", "DirProperty", "InstallMode");
        }

        if (!database.TableExists("MsiLockPermissionsEx"))
        {
            database.CreateTable("MsiLockPermissionsEx",
                "CREATE TABLE `MsiLockPermissionsEx` (`MsiLockPermissionsEx` CHAR(72) NOT NULL, `LockObject` CHAR(72) NOT NULL, `Table` CHAR(32) NOT NULL, `SDDLText` CHAR(0) NOT NULL, `Condition` CHAR(255) PRIMARY KEY `MsiLockPermissionsEx`)",
                "MsiLockPermissionsEx", "LockObject", "Table", "SDDLText", "Condition");
        }
    }

    /// <summary>
    /// Populates all Folder-related MSI tables from the project's FolderEntry list.
    /// Each folder entry creates a Directory chain, a Component, CreateFolder row,
    /// optional RemoveFile, and optional MsiLockPermissionsEx with SDDL per permission.
    /// </summary>
    public static void Populate(MsiDatabase database, List<FolderEntry> folders, bool isX64 = false, IEnumerable<string>? existingDirectoryIds = null, Action<string>? log = null)
    {
        // A null or empty list returns before any tables are created.
        if (folders == null || folders.Count == 0) return;

        CreateTables(database);

        var populated = 0;

        // Seed created set with directories already in the MSI (avoids duplicates with app files).
        // Directory keys are case-sensitive, so IDs that differ only in case are both written.
        var createdDirIds = existingDirectoryIds != null
            ? new HashSet<string>(existingDirectoryIds, StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);

        foreach (var entry in folders)
        {
            // Only the Name is checked here. Every ID below is derived from the sanitized name, so
            // two entries whose names sanitize the same way will collide.
            if (!ValidateEntry(entry, log)) continue;

            var safeName = SanitizeName(entry.Name);

            // Resolve root: well-known MSI property OR custom path property
            string rootDirId;
            if (entry.Root == WellKnownRoot.CustomPath)
            {
                if (string.IsNullOrWhiteSpace(entry.CustomPath))
                {
                    log?.Invoke($"  WARNING: Skipping folder '{entry.Name}' — Custom Path is empty.");
                    continue;
                }

                // The custom root is always hung from TARGETDIR under the CDIR_ name. A later
                // entry with the same sanitized name reuses that Directory row.
                rootDirId = Truncate("CDIR_" + safeName, 72);
                log?.Invoke($"  Folder: '{entry.Name}' → {entry.CustomPath}\\{entry.SubPath}");

                // Create a Directory entry for this custom path so it's reusable by other folders
                if (createdDirIds.Add(rootDirId))
                {
                    database.InsertRow("Directory", rootDirId, "TARGETDIR", entry.CustomPath);
                    log?.Invoke($"    Directory: {rootDirId} → TARGETDIR ({entry.CustomPath})");
                }

                // The Property row is inserted on every pass, even when the Directory row already
                // existed. A second entry with the same sanitized name therefore inserts a
                // duplicate Property key.
                database.InsertRow("Property", rootDirId, entry.CustomPath);
                log?.Invoke($"    Property: {rootDirId} = {entry.CustomPath}");
            }
            else
            {
                // For the well-known roots, the MSI property name is used directly as the
                // Directory ID.
                rootDirId = FolderEntry.GetMsiProperty(entry.Root);
                log?.Invoke($"  Folder: '{entry.Name}' → {rootDirId}\\{entry.SubPath}");
            }

            // Create Directory chain - skip directories that already exist
            var leafDirId = CreateDirectoryChain(database, safeName, rootDirId, entry.SubPath, createdDirIds, log);

            // Create Component that owns this entire directory chain
            var compId = Truncate("FD_" + safeName + "_Comp", 72);
            // The GUID is derived from Root, SubPath and Name, so it stays the same from one build
            // to the next.
            var componentGuid = GenerateComponentGuid(entry);
            // The 64-bit attribute is set only for x64 packages. Otherwise the attributes are 0.
            var componentAttributes = isX64 ? (int)ComponentAttributes.Is64Bit : 0;
            // KeyPath and Condition are left null. The component is placed in the leaf directory.
            database.InsertRow("Component", compId, componentGuid, leafDirId, componentAttributes, null, null);
            database.InsertRow("FeatureComponents", FeatureId, compId);

            // CreateFolder row - creates the physical folder on the target machine
            database.InsertRow("CreateFolder", leafDirId, compId);
            log?.Invoke($"    CreateFolder: {leafDirId}");

            // RemoveFile row for cleanup on uninstall
            if (entry.RemoveOnUninstall)
            {
                var rfKey = Truncate("RF_" + safeName, 72);
                // InstallMode=3: install and remove
                database.InsertRow("RemoveFile", rfKey, compId, null, leafDirId, 3);
                log?.Invoke($"    RemoveFolder: {leafDirId} (on uninstall)");
            }

            // MsiLockPermissionsEx - one row per permission entry with SDDL
            var mergedPerms = MergePermissionsByAccount(entry.Permissions, log);
            for (var i = 0; i < mergedPerms.Count; i++)
            {
                var perm = mergedPerms[i];
                // The index comes from the merged list, not from the raw permissions, so the keys
                // run 0..n-1 with no gaps.
                var lpexKey = Truncate($"PERM_{safeName}_{i}", 72);
                var sddl = BuildSddl(perm);

                // Table column = 'CreateFolder' (the table that owns the LockObject)
                database.InsertRow("MsiLockPermissionsEx", lpexKey, leafDirId, "CreateFolder", sddl, null);
                log?.Invoke($"    Permission: {perm.Account} → {perm.Permission} (SDDL: {sddl})");
            }

            populated++;
        }

        log?.Invoke($"  {populated} folder(s) configured.");
    }

    /// <summary>
    /// Creates a chain of Directory rows for a subfolder path. Skips directories that
    /// already exist. Returns the leaf directory's ID for CreateFolder to reference.
    /// </summary>
    private static string CreateDirectoryChain(MsiDatabase database, string safeName, string rootDirId, string? subPath, HashSet<string> createdDirIds, Action<string>? log)
    {
        // Create TARGETDIR-level anchor only for system folders (ProgramFilesFolder, etc.)
        // Skip INSTALLDIR-based roots — it always exists
        if (!string.Equals(rootDirId, "INSTALLDIR", StringComparison.OrdinalIgnoreCase) && createdDirIds.Add(rootDirId))
        {
            // Every root that is not INSTALLDIR and has not been seen yet becomes a Directory
            // directly under TARGETDIR with DefaultDir ".". This includes CDIR_ roots only when a
            // Directory row was not already added earlier.
            database.InsertRow("Directory", rootDirId, "TARGETDIR", ".");
            log?.Invoke($"    Directory: {rootDirId} → TARGETDIR (system folder)");
        }

        // No subpath: the folder IS the root
        if (string.IsNullOrWhiteSpace(subPath))
        {
            // Without a subpath, the leaf is a FD_ directory with DefaultDir ".", which resolves
            // to the root itself.
            var leafIdNoPath = Truncate("FD_" + safeName, 72);
            if (createdDirIds.Add(leafIdNoPath))
            {
                database.InsertRow("Directory", leafIdNoPath, rootDirId, ".");
                log?.Invoke($"    Directory: {leafIdNoPath} → {rootDirId} (root)");
            }
            return leafIdNoPath;
        }

        // Walk each segment of the subpath, creating Directory rows as needed
        var segments = subPath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        var parentId = rootDirId;

        for (var i = 0; i < segments.Length; i++)
        {
            var segment = segments[i];
            // The ID uses the path down to this segment, so "x\logs" and "y\logs", or "logs" and
            // "logs\archive\logs", under the same entry name get IDs of their own.
            var safeSegment = SanitizeName(string.Join("_", segments[..(i + 1)]));
            var dirId = Truncate("FD_" + safeName + "_" + safeSegment, 72);

            // Skip if already created (e.g., a previous folder entry used the same prefix)
            if (createdDirIds.Add(dirId))
            {
                // MSI default_dir name generated from the segment
                var msiLongName = MsiFileNameGenerator.GenerateMsiFileName(segment, i + 1);
                database.InsertRow("Directory", dirId, parentId, msiLongName);
                log?.Invoke($"    Directory: {dirId} → {parentId} ({msiLongName})");
            }

            // Parents link even when the row was skipped. The existing ID then becomes the parent
            // of the next segment.
            parentId = dirId;
        }

        return parentId;
    }

    /// <summary>
    /// Merges duplicate permission entries per account, keeping the highest permission level.
    /// </summary>
    private static List<FolderPermission> MergePermissionsByAccount(List<FolderPermission> permissions, Action<string>? log)
    {
        // A zero count returns an empty list. The permissions list itself must not be null,
        // because it is dereferenced without a check.
        if (permissions.Count == 0) return [];

        // Track highest permission per account string (case-insensitive)
        var merged = new Dictionary<string, FolderPermission>(StringComparer.OrdinalIgnoreCase);

        foreach (var perm in permissions)
        {
            if (string.IsNullOrWhiteSpace(perm.Account))
            {
                log?.Invoke("    WARNING: Skipping permission entry with empty account name.");
                continue;
            }

            // Account names are trimmed and compared without regard to case, so " users" and
            // "Users" merge into one entry.
            var key = perm.Account.Trim();

            if (merged.TryGetValue(key, out var existing))
            {
                // Keep the higher permission level
                if (GetPermissionRank(perm.Permission) > GetPermissionRank(existing.Permission))
                {
                    log?.Invoke($"    Merged duplicate '{perm.Account}': elevated from {existing.Permission} to {perm.Permission}");
                    merged[key] = perm;
                }
                else
                {
                    log?.Invoke($"    Merged duplicate '{perm.Account}': kept {existing.Permission} (higher than {perm.Permission})");
                }
            }
            else
            {
                merged[key] = perm;
            }
        }

        // Dictionary value order is not guaranteed, so the index in each PERM_ key is not tied to
        // the input position.
        return merged.Values.ToList();
    }

    /// <summary>
    /// Returns a numeric rank for permission comparison: FullControl > Modify > Write > ReadExecute > Read.
    /// </summary>
    private static int GetPermissionRank(FolderPermissionLevel level) => level switch
    {
        FolderPermissionLevel.Read => 1,
        FolderPermissionLevel.ReadExecute => 2,
        FolderPermissionLevel.Write => 3,
        FolderPermissionLevel.Modify => 4,
        FolderPermissionLevel.FullControl => 5,
        _ => 0,
    };

    /// <summary>
    /// Builds an SDDL string from a permission entry.
    /// Uses DACL (D:) format with OI (Object Inherit) + CI (Container Inherit) when Inherit is set.
    /// </summary>
    private static string BuildSddl(FolderPermission perm)
    {
        var sid = MapAccountToSid(perm.Account.Trim());
        var rights = MapPermissionToSddl(perm.Permission);
        var flags = perm.Inherit ? "OICI" : "";

        // Example: Users with Modify and Inherit set gives "D:(A;OICI;0x001301BF;;;BU)".
        return $"D:(A;{flags};{rights};;;{sid})";
    }

    private static string MapPermissionToSddl(FolderPermissionLevel perm) => perm switch
    {
        FolderPermissionLevel.FullControl => "FA",
        // Modify: read, write, execute and delete
        FolderPermissionLevel.Modify => "0x001301BF",
        // ReadExecute includes generic read + execute, no write/delete
        FolderPermissionLevel.ReadExecute => "0x001200A9",
        FolderPermissionLevel.Read => "FR",
        FolderPermissionLevel.Write => "FW",
        _ => "0x001200A9", // Default to ReadExecute
    };

    private static string MapAccountToSid(string account)
    {
        // The "NT AUTHORITY\" and "BUILTIN\" prefixes are removed wherever they appear in the
        // name, and the comparison ignores case. Example: "BUILTIN\Administrators" becomes "BA".
        var upper = account.Replace(@"NT AUTHORITY\", "", StringComparison.OrdinalIgnoreCase)
                            .Replace(@"BUILTIN\", "", StringComparison.OrdinalIgnoreCase)
                            .ToUpperInvariant();

        return upper switch
        {
            "AUTHENTICATED USERS" => "AU",
            "EVERYONE" => "WD",
            "ADMINISTRATORS" => "BA",
            "USERS" => "BU",
            "SYSTEM" => "SY",
            "LOCAL SERVICE" => "LS",
            "NETWORK SERVICE" => "NS",
            "CREATOR OWNER" => "CO",
            "IIS_IUSRS" => "S-1-5-32-568",
            _ => account, // Pass through custom local groups / domains as-is
        };
    }

    private static bool ValidateEntry(FolderEntry entry, Action<string>? log)
    {
        if (string.IsNullOrWhiteSpace(entry.Name))
        {
            log?.Invoke("  WARNING: Skipping folder entry — Name is required.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Generates a deterministic GUID from the folder root, subpath and name using MD5.
    /// Same folder always gets the same GUID → safe for MSI patch upgrades.
    /// </summary>
    private static string GenerateComponentGuid(FolderEntry entry)
    {
        // The seed uses the enum name of Root, not CustomPath. Renaming the folder or changing its
        // subpath produces a new GUID.
        var seed = $"Folder_{entry.Root}_{entry.SubPath}_{entry.Name}";
        var hash = MD5.HashData(Encoding.UTF8.GetBytes(seed));
        // An MD5 hash is 16 bytes, which is exactly the length a Guid needs. The bytes are used as
        // they are, without version or variant bits set.
        var guid = new Guid(hash);
        return "{" + guid.ToString().ToUpperInvariant() + "}";
    }

    private static string SanitizeName(string name) =>
        Regex.Replace(name, @"[^A-Za-z0-9_.]", "_");

    private static string Truncate(string value, int maxLength) =>
        value.Length <= maxLength ? value : value[..maxLength];
}
