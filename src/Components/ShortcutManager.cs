/*
 * Turns a display name and a scanned file into a Shortcut record. It forces a .lnk extension, gets
 * an MSI file name from MsiFileNameGenerator, and builds an identifier from the file's FileId. The
 * counter keeps repeated shortcuts for the same file distinct.
 */
using System;
using InstallerStudio.Core.Scanning;
using InstallerStudio.Core.Utilities;

namespace InstallerStudio.Core.Components
{
    /// <summary>
    /// Manages shortcut creation and icon file handling
    /// </summary>
    public class ShortcutManager
    {
        /// <summary>
        /// Creates a shortcut definition for MSI
        /// </summary>
        public static Shortcut CreateShortcut(string name, FileEntry file, string directoryId, int counter = 1)
        {
            string shortcutName = name;
            // The check ignores case: "App" becomes "App.lnk", while "App.LNK" is left unchanged.
            if (!shortcutName.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                shortcutName += ".lnk";

            // Generate MSI-compliant filename and shortcut ID
            string msiFilename = MsiFileNameGenerator.GenerateMsiFileName(shortcutName, counter);
            // Only slashes are replaced, so FileId "bin/app.exe" gives "SC_bin_app.exe".
            string baseShortcutId = $"SC_{file.FileId.Replace("/", "_").Replace("\\", "_")}";
            // Counter 1 adds no suffix; counter 3 gives "SC_bin_app.exe_3". The same counter is
            // also passed to the file-name generator.
            string shortcutId = counter == 1 ? baseShortcutId : $"{baseShortcutId}_{counter}";

            // Description uses the name as passed in, without the added ".lnk".
            return new Shortcut
            {
                Id = shortcutId,
                DirectoryId = directoryId,
                Name = msiFilename,
                Description = "Launch " + name,
                Target = file.Target
            };
        }
    }

    public class Shortcut
    {
        public string Id { get; set; } = string.Empty;
        public string DirectoryId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Target { get; set; } = string.Empty;
    }
}
