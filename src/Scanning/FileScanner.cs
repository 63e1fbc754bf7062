using System.Security.Cryptography;
using InstallerStudio.Core.Utilities;

namespace InstallerStudio.Core.Scanning;

public class FileScanner
{
    /// <summary>
    /// A missing folder gives an empty list, not an exception. Every file is read in full for its
    /// hash, so the time grows with total size.
    /// </summary>
    public static List<FileEntry> ScanDirectory(string path)
    {
        var files = new List<FileEntry>();
        
        if (!Directory.Exists(path))
        {
            return new List<FileEntry>();
        }

        var allFiles = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories);
        int excludedCount = 0;

        foreach (var filePath in allFiles)
        {
            if (ShouldExcludeFile(filePath))
            {
                excludedCount++;
                continue;
            }

            var fileEntry = CreateFileEntry(filePath, path);
            files.Add(fileEntry);
        }

        return files;
    }

    private static bool ShouldExcludeFile(string filePath)
    {
        // Exclude .pdb debug symbols
        var fileName = filePath.ToLowerInvariant().Replace(Path.DirectorySeparatorChar, '\\');
        if (fileName.EndsWith(".pdb")) return true;
        
        if (fileName.EndsWith(".xml")) return true;

        // Exclude .vs and build directories (separators were made '\' above on every platform)
        if (fileName.Contains("\\.vs\\")) return true;
        if (fileName.Contains("\\obj\\")) return true;
        if (fileName.Contains("\\ref\\")) return true;

        return false;
    }

    private static FileEntry CreateFileEntry(string filePath, string rootPath)
    {
        var fileInfo = new FileInfo(filePath);
        
        // Calculate relative directory path
        var relativePath = Path.GetRelativePath(rootPath, filePath);
        // Files directly in the root get an empty RelativeDirectory. FindMainExecutable and
        // GetAllDirectories rely on that.
        var relativeDir = Path.GetDirectoryName(relativePath) ?? "";

        return new FileEntry
        {
            SourcePath = filePath,
            RelativePath = relativePath,
            RelativeDirectory = relativeDir,
            FileName = fileInfo.Name,
            FileSize = fileInfo.Length,
            Version = GetFileVersion(filePath),
            Hash = CalculateHash(filePath)
        };
    }

    private static string GetFileVersion(string filePath)
    {
        try
        {
            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(filePath);
            var major = versionInfo.FileMajorPart;
            var minor = versionInfo.FileMinorPart;
            var build = versionInfo.FileBuildPart;
            var revision = versionInfo.FilePrivatePart;
            
            // If no version info (0.0.0.0), default to 1.0.0.0
            if (major == 0 && minor == 0 && build == 0 && revision == 0)
            {
                return "1.0.0.0";
            }
            
            return $"{major}.{minor}.{build}.{revision}";
        }
        catch
        {
            return "1.0.0.0";
        }
    }

    private static string CalculateHash(string filePath)
    {
        using var md5 = MD5.Create();
        using var stream = File.OpenRead(filePath);
        var hash = md5.ComputeHash(stream);
        // The result is 32 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Finds the main executable from the file list.
    /// Prefers the executable at the explicit path or matching the preferred name if specified,
    /// otherwise returns the first executable in the root directory.
    /// </summary>
    public static FileEntry? FindMainExecutable(List<FileEntry> files, string? preferredName = null, string? explicitPath = null)
    {
        // If explicit path is provided, try to find it first
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            // The explicit path is matched, ignoring case, against RelativePath, which uses the
            // platform separator and is relative to the scanned root.
            var exactMatch = files.FirstOrDefault(f => 
                string.Equals(f.RelativePath, explicitPath, StringComparison.OrdinalIgnoreCase));
            if (exactMatch != null) return exactMatch;
        }

        var allExecutables = files.Where(f => f.FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).ToList();

        if (allExecutables.Count == 0)
            return null;

        // Exclude utility executables so that e.g. createdump.exe isn't picked as main exe
        var utilityExeNames = new[] { 
            "createdump.exe", 
            "restartagent.exe",
            "unins000.exe",
            "uninstall.exe",
            "setup.exe", 
            "install.exe",
            "update.exe",
            "launcher.exe"
        };

        var filteredExecutables = allExecutables
            .Where(f => !utilityExeNames.Contains(f.FileName.ToLowerInvariant()))
            .ToList();

        // If every executable is a utility, the utility names are allowed again rather than
        // returning nothing.
        if (filteredExecutables.Count == 0)
            filteredExecutables = allExecutables;

        // If only one executable, it's the main one
        if (filteredExecutables.Count == 1)
            return filteredExecutables[0];

        // Filter to root-level executables (not in subdirectories)
        var rootExecutables = filteredExecutables.Where(f => string.IsNullOrEmpty(f.RelativeDirectory)).ToList();

        // If preferred name specified, try to find matching executable
        if (!string.IsNullOrEmpty(preferredName) && rootExecutables.Count > 0)
        {
            // Substring match: "App" matches both "MyApp.exe" and "AppUpdater.exe". The first in
            // scan order wins.
            var preferred = rootExecutables.FirstOrDefault(f =>
                f.FileName.Contains(preferredName, StringComparison.OrdinalIgnoreCase));
            if (preferred != null)
                return preferred;
        }

        // If only one root executable, it's the main one
        if (rootExecutables.Count == 1)
            return rootExecutables[0];

        // Fallback: try to find matching executable among all, even in subdirectories
        if (!string.IsNullOrEmpty(preferredName))
        {
            var preferred = filteredExecutables.FirstOrDefault(f =>
                f.FileName.Contains(preferredName, StringComparison.OrdinalIgnoreCase));
            if (preferred != null)
            {
                return preferred;
            }
        }

        // Return first root executable, or if none, the first in general set
        return rootExecutables.FirstOrDefault() ?? filteredExecutables[0];
    }

    /// <summary>
    /// Gets a list of all unique directories that contain files.
    /// </summary>
    public static List<string> GetAllDirectories(List<FileEntry> files)
    {
        var directories = new HashSet<string>();

        foreach (var file in files)
        {
            if (!string.IsNullOrEmpty(file.RelativeDirectory))
            {
                // Add this directory and all parent directories
                var currentDir = file.RelativeDirectory;
                // "a\\b\\c" adds "a\\b\\c", "a\\b" and "a", so parent folders are listed even when
                // they hold no files of their own.
                while (!string.IsNullOrEmpty(currentDir))
                {
                    directories.Add(currentDir);
                    currentDir = Path.GetDirectoryName(currentDir) ?? "";
                }
            }
        }

        // A parent sorts before its children because it is a prefix of them.
        return directories.OrderBy(d => d).ToList();
    }
}

public class FileEntry
{
    public string SourcePath { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public string RelativeDirectory { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string Version { get; set; } = "1.0.0.0";
    public string Hash { get; set; } = string.Empty;
    
    public string ComponentId { get; set; } = string.Empty;
    public string FileId { get; set; } = string.Empty;
    public string DestinationDirectory { get; set; } = string.Empty;
    public int Sequence { get; set; } = 0;
    /// <summary>
    /// Gives "[]" until FileId is set.
    /// </summary>
    public string Target => $"[{FileId}]";
}
