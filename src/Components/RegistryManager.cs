using InstallerStudio.Core.Models;
using InstallerStudio.Core.Native;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace InstallerStudio.Core.Components
{
    /// <summary>
    /// Manages registry entry insertion into MSI database
    /// </summary>
    public class RegistryManager
    {
        private readonly nint _hDatabase;
        private const string RegistryTable = "Registry";

        public RegistryManager(nint hDatabase)
        {
            // A zero handle is rejected here so later MSI calls never receive it.
            if (hDatabase == IntPtr.Zero)
                throw new ArgumentNullException(nameof(hDatabase), "Database handle cannot be zero.");

            _hDatabase = hDatabase;
        }

        /// <summary>
        /// Adds all registry entries from the project to the MSI database
        /// </summary>
        public void AddRegistryEntries(Project project, string registryComponentId)
        {
            // A null project or an empty list is a no-op, so no view is opened.
            if (project?.RegistryKeys == null || project.RegistryKeys.Count == 0)
                return;


            // Each entry is inserted through its own view; the first failure stops the loop, and
            // rows already inserted stay in the database.
            foreach (var registryEntry in project.RegistryKeys)
            {
                AddSingleRegistryEntry(registryEntry, registryComponentId);
            }
        }

        /// <summary>
        /// Adds a single registry entry to the MSI Registry table
        /// </summary>
        private void AddSingleRegistryEntry(RegistryEntry entry, string componentId)
        {
            var registryId = GenerateRegistryId(entry.Root, entry.SubKey, entry.Name);
            const string sql = @"
            INSERT INTO `Registry` (`Registry`, `Root`, `Key`, `Name`, `Value`, `Component_`, `ValueType`)
            VALUES (?, ?, ?, ?, ?, ?, ?)";

            nint hView = IntPtr.Zero;
            nint hRecord = IntPtr.Zero;

            try
            {
                uint result = Msi.MsiDatabaseOpenView(_hDatabase, sql, out hView);
                if (result != Msi.ERROR_SUCCESS)
                    throw new InvalidOperationException($"Failed to open view for Registry table insertion. MSI Error Code: {result}");

                // The record has seven fields, matching the seven placeholders in the INSERT;
                // field indexes are 1-based.
                hRecord = Msi.MsiCreateRecord(7);
                if (hRecord == IntPtr.Zero)
                    throw new InvalidOperationException("Failed to create MSI record for Registry table insertion.");

                Msi.MsiRecordSetString(hRecord, 1, registryId);                    // Registry (Primary Key)
                Msi.MsiRecordSetInteger(hRecord, 2, MapRootToMsiConstant(entry.Root)); // Root
                Msi.MsiRecordSetString(hRecord, 3, entry.SubKey);                 // Key
                Msi.MsiRecordSetString(hRecord, 4, entry.Name);                   // Name
                Msi.MsiRecordSetString(hRecord, 5, entry.Value);                  // Value
                Msi.MsiRecordSetString(hRecord, 6, componentId);                  // Component_
                Msi.MsiRecordSetInteger(hRecord, 7, MapTypeToMsiConstant(entry.Type)); // ValueType

                // The insert fails if a row with the same Registry key already exists, and that
                // error propagates out.
                result = Msi.MsiViewModify(hView, (int)MsiViewModify.MSIMODIFY_INSERT, hRecord);
                if (result != Msi.ERROR_SUCCESS)
                {
                    throw new InvalidOperationException($"Failed to insert registry entry '{registryId}' into MSI database. MSI Error Code: {result}");
                }
            }
            finally
            {
                // Both handles are closed on every path, including when opening the view or the
                // insert throws.
                if (hView != IntPtr.Zero)
                    Msi.MsiCloseHandle(hView);
                if (hRecord != IntPtr.Zero)
                    Msi.MsiCloseHandle(hRecord);
            }
        }

        /// <summary>
        /// Generates a valid MSI identifier for a registry entry
        /// </summary>
        private static string GenerateRegistryId(RegistryRoot root, string subKey, string name)
        {
            // Combine root, subkey, and name to create unique ID
            var rootStr = root.ToString();
            // Both separators become underscores, so "Software\App" and "Software/App" yield the
            // same identifier and would collide on insert.
            var subKeyStr = subKey.Replace('\\', '_').Replace('/', '_');
            // An empty or null name is the key's default value; the placeholder keeps the
            // identifier from ending in a bare underscore.
            var nameStr = string.IsNullOrEmpty(name) ? "_default_" : name;

            // Sanitizing runs after joining, so characters invalid in the subkey or name become
            // underscores rather than failing the insert.
            return SanitizeIdentifier($"{rootStr}_{subKeyStr}_{nameStr}");
        }

        /// <summary>
        /// Maps RegistryRoot enum to MSI constant value
        /// </summary>
        private static int MapRootToMsiConstant(RegistryRoot root)
        {
            // These are the Registry table's Root values, not Win32 key handles. The table has no
            // HKEY_CURRENT_CONFIG, so it is written as HKEY_LOCAL_MACHINE, as MsiBuilder does.
            // Unmapped roots fall back to the HKEY_LOCAL_MACHINE code, so a new enum member writes
            // to the machine hive until it is added here.
            return root switch
            {
                RegistryRoot.HKCR => 0, // msidbRegistryRootClassesRoot
                RegistryRoot.HKCU => 1, // msidbRegistryRootCurrentUser
                RegistryRoot.HKLM => 2, // msidbRegistryRootLocalMachine
                RegistryRoot.HKU => 3,  // msidbRegistryRootUsers
                RegistryRoot.HKCC => 2, // HKEY_CURRENT_CONFIG, written as HKEY_LOCAL_MACHINE
                _ => 2 // Default to HKEY_LOCAL_MACHINE
            };
        }

        /// <summary>
        /// Maps RegistryValueType enum to MSI constant value
        /// </summary>
        private static int MapTypeToMsiConstant(RegistryValueType type)
        {
            // Unmapped value types fall back to the String code, so the value is stored as text
            // rather than rejected.
            return type switch
            {
                RegistryValueType.String => 0x00000001,      // msidbRegistryString
                RegistryValueType.ExpandString => 0x00000002, // msidbRegistryExpandString
                RegistryValueType.Binary => 0x00000003,       // msidbRegistryBinary
                RegistryValueType.DWord => 0x00000004,        // msidbRegistryDword
                RegistryValueType.MultiString => 0x00000007,  // msidbRegistryMultiString
                RegistryValueType.QWord => 0x00000008,        // msidbRegistryQword
                _ => 0x00000001 // Default to String
            };
        }

        /// <summary>
        /// Sanitizes an identifier to be MSI-compliant
        /// </summary>
        private static string SanitizeIdentifier(string input)
        {
            var sb = new StringBuilder(input.Length);
            bool firstChar = true;

            foreach (char c in input)
            {
                // A leading underscore or dot still takes the second branch, so the result always
                // starts with a letter or underscore.
                if ((firstChar && char.IsLetter(c)) ||
                    (!firstChar && (char.IsLetterOrDigit(c) || c == '_' || c == '.')))
                {
                    sb.Append(c);
                    firstChar = false;
                }
                else if (firstChar && !char.IsLetter(c))
                {
                    // A non-letter first character is replaced, not prefixed, so "1App" becomes
                    // "_App" and keeps its length.
                    sb.Append('_');
                    firstChar = false;
                }
                else
                {
                    sb.Append('_');
                }
            }

            var result = sb.ToString();
            // Output longer than 72 characters keeps its first 63 and ends with "_" and 8 hex digits
            // of a hash of the whole, so two long keys sharing a prefix still get their own
            // identifiers.
            return result.Length > 72
                ? result.Substring(0, 63) + "_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(result)))[..8]
                : result;
        }
    }
}
