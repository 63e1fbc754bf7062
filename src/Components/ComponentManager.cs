using System;
using InstallerStudio.Core.Models;
using InstallerStudio.Core.Scanning;

namespace InstallerStudio.Core.Components
{
    /// <summary>
    /// Creates one Component per packaged file, with that file as its key path.
    /// </summary>
    public class ComponentManager
    {
        private readonly bool _isX64;

        public ComponentManager(bool isX64)
        {
            _isX64 = isX64;
        }

        /// <summary>
        /// The component's GUID is new for each build, as the ProductCode is: the earlier product
        /// is removed whole before the new one installs, and no unrelated product shares it.
        /// </summary>
        public Component CreateComponent(FileEntry file, string directoryId)
        {
            var id = file.FileId.Length > 72 ? file.FileId[..72] : file.FileId;
            var guid = Guid.NewGuid();

            return new Component
            {
                Id = id,
                Guid = "{" + guid.ToString().ToUpperInvariant() + "}",
                DirectoryId = directoryId,
                Attributes = _isX64 ? (int)ComponentAttributes.Is64Bit : 0,
                KeyPath = file.FileId,
            };
        }
    }

    /// <summary>
    /// One row of the Component table.
    /// </summary>
    public class Component
    {
        public string Id { get; set; } = string.Empty;
        public string Guid { get; set; } = string.Empty;
        public string DirectoryId { get; set; } = string.Empty;
        public int Attributes { get; set; }
        public string? Condition { get; set; }
        public string? KeyPath { get; set; }
    }
}
