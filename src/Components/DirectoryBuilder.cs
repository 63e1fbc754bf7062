using System;
using System.Collections.Generic;
using System.Linq;
using InstallerStudio.Core.Utilities;

namespace InstallerStudio.Core.Components
{
    /// <summary>
    /// Builds the Directory table: TARGETDIR → Program Files → manufacturer → INSTALLDIR, and the
    /// packaged sub-folders under INSTALLDIR.
    /// </summary>
    public class DirectoryBuilder
    {
        private readonly List<DirectoryEntry> _directories = new();
        // Relative folder path (with "/" separators) → directory id.
        private readonly Dictionary<string, string> _idsByPath = new(StringComparer.OrdinalIgnoreCase);

        public void CreateDefaultStructure(string manufacturer, string productName, bool isX64)
        {
            _directories.Clear();
            _idsByPath.Clear();

            var programFiles = isX64 ? "ProgramFiles64Folder" : "ProgramFilesFolder";
            _directories.Add(new DirectoryEntry { Id = "TARGETDIR", ParentId = null, DefaultDir = "SourceDir" });
            _directories.Add(new DirectoryEntry { Id = programFiles, ParentId = "TARGETDIR", DefaultDir = "PFiles" });
            _directories.Add(new DirectoryEntry { Id = "ManufacturerFolder", ParentId = programFiles, DefaultDir = MsiFileNameGenerator.GenerateMsiFileName(manufacturer) });
            _directories.Add(new DirectoryEntry { Id = "INSTALLDIR", ParentId = "ManufacturerFolder", DefaultDir = MsiFileNameGenerator.GenerateMsiFileName(productName) });
        }

        /// <summary>
        /// Returns INSTALLDIR for "" and otherwise the id of that sub-folder, adding the folders of
        /// the path that are not there yet.
        /// </summary>
        public string GetDirectoryId(string relativeDir)
        {
            var parentId = "INSTALLDIR";
            var path = string.Empty;
            foreach (var segment in relativeDir.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries))
            {
                path = path.Length == 0 ? segment : path + "/" + segment;
                if (!_idsByPath.TryGetValue(path, out var id))
                {
                    id = UniqueId(MsiFileNameGenerator.GenerateFileIdentifier(path, "DIR_"));
                    // Siblings that shorten to the same 8.3 name are told apart by the counter.
                    int siblings = _directories.Count(d => d.ParentId == parentId);
                    _directories.Add(new DirectoryEntry
                    {
                        Id = id,
                        ParentId = parentId,
                        DefaultDir = MsiFileNameGenerator.GenerateMsiFileName(segment, siblings + 1),
                    });
                    _idsByPath[path] = id;
                }
                parentId = id;
            }
            return parentId;
        }

        /// <summary>
        /// Rows in the order they were added, so every parent comes before its children.
        /// </summary>
        public IEnumerable<DirectoryEntry> GetAllDirectories() => _directories;

        private string UniqueId(string id)
        {
            string candidate = id.Length > 72 ? id[..72] : id;
            for (int n = 2; _directories.Any(d => string.Equals(d.Id, candidate, StringComparison.OrdinalIgnoreCase)); n++)
            {
                var suffix = "_" + n;
                candidate = (id.Length > 72 - suffix.Length ? id[..(72 - suffix.Length)] : id) + suffix;
            }
            return candidate;
        }
    }

    /// <summary>
    /// One row of the Directory table.
    /// </summary>
    public class DirectoryEntry
    {
        public string Id { get; set; } = string.Empty;
        public string? ParentId { get; set; }
        public string DefaultDir { get; set; } = string.Empty;
    }
}
