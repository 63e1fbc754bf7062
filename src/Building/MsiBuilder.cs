/*
 * Turns a folder of files plus a BuildConfig into a Windows Installer package, then optionally
 * signs it and builds a setup.exe bootstrapper. Build creates the database and its schema, then
 * walks the scanned files once. For each file it assigns a sequence number, a File key, a
 * directory, a component and a short name, and records the file in _filesByRelativePath for the
 * shortcut, service and file-association steps. Optional steps then add rows to tables that
 * InitializeSchema has already created. The files are packed into data.cab, sequences, UI and
 * summary info are written, and the database is committed and closed before signing and
 * bootstrapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using InstallerStudio.Core.Components;
using InstallerStudio.Core.Database;
using InstallerStudio.Core.Models;
using InstallerStudio.Core.Scanning;

namespace InstallerStudio.Core.Building
{
    /// <summary>
    /// Orchestrates the complete MSI build process.
    /// </summary>
    public partial class MsiBuilder
    {
        /// <summary>
        /// One database object serves the builder's whole lifetime. Build creates the package file
        /// through it, every step writes rows into it, and Build disposes it on both success and
        /// failure.
        /// </summary>
        private readonly MsiDatabase _database;
        /// <summary>
        /// Build replaces this with one created for config.IsX64 at the start of each run. The
        /// constructor's instance passes false.
        /// </summary>
        private ComponentManager _componentMgr;
        /// <summary>
        /// Maps each file's relative folder to a Directory key. Build sets up its default Program
        /// Files structure before any file asks it for a key.
        /// </summary>
        private readonly DirectoryBuilder _dirBuilder;
        private readonly CabCompressor _cabCompressor;
        /// <summary>
        /// Counts how often GenerateMsiFileName has handed out each six-character base name plus
        /// extension, so repeated bases get rising counters. Build does not reset it.
        /// </summary>
        private readonly Dictionary<string, int> _shortNameCounters;
        /// <summary>
        /// Set from the callback passed to Build. It may be null, in which case Log does nothing.
        /// </summary>
        private Action<string> _log;
        /// <summary>
        /// The file loop in Build fills this, keyed case-insensitively by relative path.
        /// ProcessShortcuts and the service and file-association populators read it to find a
        /// packaged file and its component. Build does not clear it.
        /// </summary>
        private readonly Dictionary<string, FileEntry> _filesByRelativePath = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Matches every character that is not an ASCII letter, digit or underscore. It is used to
        /// strip or replace such characters when building MSI keys and short names.
        /// </summary>
        [GeneratedRegex(@"[^A-Za-z0-9_]")]
        private static partial Regex FileNameCleanupRegex();

        /// <summary>
        /// Only creates the helpers; all per-build settings come later from the BuildConfig given
        /// to Build.
        /// </summary>
        public MsiBuilder()
        {
            _database = new MsiDatabase();
            _componentMgr = new ComponentManager(false);
            _dirBuilder = new DirectoryBuilder();
            _cabCompressor = new CabCompressor();
            _shortNameCounters = new Dictionary<string, int>();
        }

        private void Log(string message)
        {
            _log?.Invoke(message);
        }

        /// <summary>
        /// Build a complete MSI from a source folder with backward-compatible signature.
        /// </summary>
        public void BuildFromFolder(string sourceFolder, string outputMsiPath, bool isX64 = false, List<string> includedFiles = null)
        {
            // Fills the product fields with fixed placeholder values. Description and UpgradeCode
            // keep whatever BuildConfig gives them by default.
            var config = new BuildConfig
            {
                SourceFolder = sourceFolder,
                OutputMsiPath = outputMsiPath,
                IsX64 = isX64,
                Manufacturer = "Your Manufacturer",
                ProductName = "Your Product",
                Version = "1.0.0.0",
            };
            // A null list keeps the config's default list. An empty list is passed on, and Build
            // then applies no filter, because it filters only when the list has entries.
            if (includedFiles != null) config.IncludedFiles = includedFiles;
            // Passing null for the callback means Build's progress messages are dropped.
            Build(config, null);
        }

        /// <summary>
        /// Build a complete MSI from a source folder with legacy method signature.
        /// </summary>
        public void BuildFromFolder(
            string sourceFolder,
            string outputMsiPath,
            bool isX64,
            List<string> includedFiles,
            string manufacturer,
            string productName,
            string version,
            string description,
            string upgradeCode,
            Action<string> logCallback = null)
        {
            // When upgradeCode is null, a new GUID is made in braced, upper-case "B" format, so
            // two builds without an upgrade code get different codes.
            var config = new BuildConfig
            {
                SourceFolder = sourceFolder,
                OutputMsiPath = outputMsiPath,
                IsX64 = isX64,
                Manufacturer = manufacturer,
                ProductName = productName,
                Version = version,
                Description = description ?? string.Empty,
                UpgradeCode = upgradeCode ?? Guid.NewGuid().ToString("B").ToUpper(),
            };
            if (includedFiles != null) config.IncludedFiles = includedFiles;

            Build(config, logCallback);
        }

        /// <summary>
        /// Build a complete MSI from a BuildConfig.
        /// </summary>
        public void Build(BuildConfig config, Action<string> logCallback = null)
        {
            // The callback stays set on the instance after Build returns. The Log delegate handed
            // to helper populators uses it during this build.
            _log = logCallback;

            // === BOOTSTRAPPER RULE ===
            // When bootstrapper generation is enabled, setup.exe is built if prerequisites
            // are present or if it is requested unconditionally.
            bool buildBootstrapper = config.GenerateBootstrapper
                                     && (config.Prerequisites?.Count > 0 || config.AlwaysGenerateBootstrapper);

            // === PRE-BUILD VALIDATION ===
            // Run before any file I/O to fail fast on common config errors
            if (config.GenerateBootstrapper && config.Prerequisites?.Count > 0)
            {
                // Groups prerequisites by InstallOrder. For orders 1, 2, 2, the group with key 2
                // and two entries is the only one found.
                var duplicateOrders = config.Prerequisites
                    .GroupBy(p => p.InstallOrder)
                    .Where(g => g.Count() > 1)
                    .ToList();
                if (duplicateOrders.Count > 0)
                {
                    // Only the first duplicated group is reported. Its display names are joined,
                    // so three entries sharing one order read 'A' and 'B' and 'C'.
                    var pair = string.Join("' and '", duplicateOrders[0].Select(p => p.DisplayName));
                    throw new InvalidOperationException(
                        $"Prerequisites validation failed: Install order {duplicateOrders[0].Key} is assigned to multiple prerequisites — '{pair}'. Each prerequisite must have a unique install order.");
                }
            }

            // Everything from here runs inside the try. Any failure is logged with its stack trace
            // and rethrown, and the finally block closes the database.
            try
            {
                _componentMgr = new ComponentManager(config.IsX64);

                // Map component overrides by relative path
                var componentMap = new Dictionary<string, ComponentOverride>(StringComparer.OrdinalIgnoreCase);
                // Overrides with an empty RelativePath are dropped. When two overrides share a
                // path, the later one replaces the earlier.
                if (config.ComponentOverrides?.Count > 0)
                {
                    foreach (var ov in config.ComponentOverrides)
                    {
                        if (!string.IsNullOrEmpty(ov.RelativePath))
                            componentMap[ov.RelativePath] = ov;
                    }
                }

                // Track NeverOverwrite file paths for quick lookup
                var neverOverwriteSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Both path sets compare case-insensitively, like the keys of componentMap.
                if (config.NeverOverwriteFiles?.Count > 0)
                    foreach (var f in config.NeverOverwriteFiles) neverOverwriteSet.Add(f);

                // Track Permanent (KeepOnUninstall) file paths
                var permanentSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (config.PermanentFiles?.Count > 0)
                    foreach (var f in config.PermanentFiles) permanentSet.Add(f);

                // Detect which optional build steps are needed
                bool hasShortcuts = config.Shortcuts?.Count > 0;
                bool hasRegistry = config.RegistryKeys?.Count > 0;
                bool hasActions = config.CustomActions?.Count > 0;
                bool hasServices = config.Services?.Count > 0;
                bool hasFileAssoc = config.FileAssociations?.Count > 0;
                bool hasIisSites = config.IisSites?.Count > 0;
                bool hasFolders = config.Folders?.Count > 0;
                // An icon path that does not exist on disk counts as no icon, so the icon step
                // falls back to the main executable.
                bool hasIcon = !string.IsNullOrEmpty(config.IconPath) && System.IO.File.Exists(config.IconPath);

                // Twelve steps always run: database, properties, directories, scanning, feature,
                // files, directory table, icon, cabinet, upgrade, finalize and UI. Each enabled
                // optional step adds one, so shortcuts plus signing give a total of 14. Every
                // "Step" log line takes its number from ++step.
                int total = 12
                    + (hasShortcuts ? 1 : 0)
                    + (hasRegistry ? 1 : 0)
                    + (hasActions ? 1 : 0)
                    + (hasServices ? 1 : 0)
                    + (hasFileAssoc ? 1 : 0)
                    + (hasIisSites ? 1 : 0)
                    + (hasFolders ? 1 : 0)
                    + (config.EnableSigning ? 1 : 0)
                    + (buildBootstrapper ? 1 : 0);
                int step = 0;

                Log($"Step {++step}/{total}: Creating MSI database...");
                // The output folder is created if missing. A bare file name yields an empty
                // directory part, and nothing is created.
                var msiDir = System.IO.Path.GetDirectoryName(config.OutputMsiPath);
                if (!string.IsNullOrEmpty(msiDir) && !System.IO.Directory.Exists(msiDir))
                {
                    System.IO.Directory.CreateDirectory(msiDir);
                    Log($"  Creating output directory: {msiDir}");
                }

                // The database must exist and have its tables before any InsertRow call below.
                _database.Create(config.OutputMsiPath);
                InitializeSchema(includeIconTable: true);
                Log("  Schema initialized.");

                Log($"Step {++step}/{total}: Setting product properties...");
                PropertyManager.SetProductInfo(config, _database);
                // REBOOT=ReallySuppress suppresses restarts during installation.
                // SecureCustomProperties names public properties that are passed to the
                // server-side part of the install.
                _database.InsertRow("Property", "REBOOT", "ReallySuppress");
                _database.InsertRow("Property", "SecureCustomProperties", "NEWPRODUCTSFOUND;OLDPRODUCTSFOUND");
                Log("  Product properties written.");

                Log($"Step {++step}/{total}: Creating directory structure...");
                // The directory builder gets its base structure here, before any file asks it for
                // a directory key.
                _dirBuilder.CreateDefaultStructure(config.Manufacturer, config.ProductName, config.IsX64);
                Log($"  Install directory: [Program Files]\\{config.Manufacturer}\\{config.ProductName}");

                Log($"Step {++step}/{total}: Scanning source folder...");
                List<FileEntry> files = FileScanner.ScanDirectory(config.SourceFolder);
                Log($"  Found {files.Count} files in source folder.");

                // Filter to included files (if specified)
                if (config.IncludedFiles?.Count > 0)
                {
                    // This set uses the default case-sensitive comparer. An included path must
                    // therefore match the scanned RelativePath exactly in case, unlike the
                    // override and NeverOverwrite sets.
                    var includedSet = new HashSet<string>(config.IncludedFiles);
                    files = files.Where(f => includedSet.Contains(f.RelativePath)).ToList();
                    Log($"  Filtered to {files.Count} included files.");
                }

                // Raised both for an empty source folder and for an inclusion list that matches
                // nothing.
                if (files.Count == 0)
                    throw new InvalidOperationException("No files to package. Check source folder and file inclusion settings.");

                // Dividing by 1024 twice gives megabytes; 3,145,728 bytes logs as 3.00 MB.
                long totalSize = files.Sum(f => f.FileSize);
                Log($"  Total size: {totalSize / 1024.0 / 1024.0:F2} MB");

                Log($"Step {++step}/{total}: Creating feature...");
                // The file loop attaches every component to this one feature through
                // FeatureComponents rows. The feature row has no parent and points at INSTALLDIR.
                var feature = FeatureManager.CreateCompleteFeature();
                _database.InsertRow("Feature",
                    feature.Id, null, feature.Title, feature.Description,
                    feature.Display, feature.Level, "INSTALLDIR", feature.Attributes);
                Log($"  Feature '{feature.Id}' created.");

                Log($"Step {++step}/{total}: Processing files and components...");
                var components = new List<Component>();
                var gacMappings = new List<GacMapping>();
                // Sequences start at 1 and rise by one per file. After the loop the last sequence
                // equals files.Count, which the Media row relies on.
                int fileSequence = 1;
                // Logs about every tenth of the files. For example, 25 files give an interval of
                // 2, and fewer than 20 give 1, so every file is logged.
                int progressInterval = Math.Max(1, files.Count / 10);
                int overrideCount = 0;
                // Collect RemoveFile entries for NeverOverwrite files (batch insert after components)
                var removeFileRows = new List<(string FileId, string ComponentId, string FileName, string DirId)>();

                // Find main executable for shortcuts
                FileEntry mainExe = FileScanner.FindMainExecutable(files, config.ProductName, config.MainExecutablePath);
                if (mainExe != null)
                    Log($"  Main executable: {mainExe.FileName}");

                foreach (var file in files)
                {
                    file.Sequence = fileSequence++;
                    // The File key is the relative path with path separators and hyphens turned
                    // into underscores. Other characters, such as dots and spaces, stay as they
                    // are.
                    string sanitizedId = file.RelativePath.Replace('\\', '_').Replace('/', '_').Replace('-', '_');
                    // File keys are limited to 72 characters. A longer key keeps its head and ends
                    // in "_" plus the sequence. For sequence 5 it keeps 70 characters and appends
                    // "_5", giving exactly 72.
                    if (sanitizedId.Length > 72)
                    {
                        var suffix = "_" + file.Sequence;
                        sanitizedId = sanitizedId[..(72 - suffix.Length)] + suffix;
                    }
                    file.FileId = sanitizedId;
                    // Files at the root have an empty directory part, which is passed on as "".
                    var dirPath = System.IO.Path.GetDirectoryName(file.RelativePath) ?? "";
                    var dirId = _dirBuilder.GetDirectoryId(dirPath);
                    // DestinationDirectory and ComponentId set on the FileEntry here are what
                    // later steps read back through _filesByRelativePath.
                    file.DestinationDirectory = dirId;
                    // CreateComponent makes one component per file. Its Id becomes the file's
                    // ComponentId, which shortcuts, services and file associations later use to
                    // find the component.
                    var component = _componentMgr.CreateComponent(file, dirId);
                    file.ComponentId = component.Id;

                    // Apply per-component override if present
                    if (componentMap.TryGetValue(file.RelativePath, out var ov))
                    {
                        // Override attributes replace those CreateComponent chose. The
                        // NeverOverwrite and Permanent bits below are OR'd in afterwards, so they
                        // survive either way.
                        component.Attributes = ov.ComputeAttributes(config.IsX64);
                        if (!string.IsNullOrEmpty(ov.Condition))
                            component.Condition = ov.Condition;

                        // Track GAC-eligible files
                        if (ov.InstallToGac)
                        {
                            // Only overridden files can reach the GAC. The mappings go to
                            // GacAssemblyProcessor after the loop.
                            gacMappings.Add(new GacMapping
                            {
                                ComponentId = component.Id,
                                RelativePath = file.RelativePath,
                                Override = ov,
                            });
                        }
                        // Counts only files matched by an override, for the log lines and the
                        // closing summary.
                        overrideCount++;
                    }

                    // Each call advances the short-name counter for this file's base name, so the
                    // same file must not be named twice: the File row and a RemoveFile row share
                    // this name.
                    var msiFileName = GenerateMsiFileName(file.FileName);

                    // NeverOverwrite: set Attribute bit 128 on the Component row
                    if (neverOverwriteSet.Contains(file.RelativePath))
                        component.Attributes |= 128;

                    // KeepOnUninstall: set the Permanent bit on Component
                    if (permanentSet.Contains(file.RelativePath))
                        component.Attributes |= (int)ComponentAttributes.Permanent;

                    // NeverOverwrite components also get the Permanent bit.
                    // Permanent files do not get a per-file RemoveFile entry.
                    if ((component.Attributes & 128) != 0)
                    {
                        // A file listed only in NeverOverwriteFiles gets bit 128 plus Permanent
                        // and one queued RemoveFile row. A file that is also in PermanentFiles, or
                        // whose override sets Permanent, gets the same bits but no row. Bit 128
                        // set by override attributes takes this path too.
                        component.Attributes |= (int)ComponentAttributes.Permanent;
                        // Only add RemoveFile for NeverOverwrite files, not Permanent ones.
                        bool isPermanent = permanentSet.Contains(file.RelativePath)
                            || (componentMap.TryGetValue(file.RelativePath, out var ov2) && ov2.Permanent);
                        if (!isPermanent)
                        {
                            // The queued row carries the same short name as the File row, so
                            // removal targets exactly that file name in that directory.
                            removeFileRows.Add((file.FileId, component.Id, msiFileName, dirId));
                        }
                    }

                    components.Add(component);

                    // Values follow the column order given for Component in InitializeSchema.
                    _database.InsertRow("Component",
                        component.Id, component.Guid, component.DirectoryId,
                        component.Attributes, component.Condition, component.KeyPath);
                    // The File row uses the short name computed once above. The size is cast to
                    // int, Language is "0" and Attributes is left null.
                    _database.InsertRow("File",
                        file.FileId, component.Id, msiFileName,
                        (int)file.FileSize, file.Version, "0", null, file.Sequence);
                    _database.InsertRow("FeatureComponents", feature.Id, component.Id);
                    // Lets later steps look up a packaged file by relative path,
                    // case-insensitively.
                    _filesByRelativePath[file.RelativePath] = file;

                    // fileSequence has already been incremented, so fileSequence - 1 is the number
                    // of files processed so far.
                    if ((fileSequence - 1) % progressInterval == 0)
                        Log($"  Processed {fileSequence - 1}/{files.Count} files...");
                }

                Log($"  Created {components.Count} components for {files.Count} files.");
                if (overrideCount > 0)
                    Log($"  Applied {overrideCount} component override(s).");

                // Insert RemoveFile entries for NeverOverwrite files (batch, after all components exist)
                if (removeFileRows.Count > 0)
                {
                    // rfCount numbers the queued rows from 1 in order. It is what keeps a
                    // shortened key unique.
                    int rfCount = 0;
                    foreach (var (fileId, componentId, fileName, dirId) in removeFileRows)
                    {
                        // The "RNO_" prefix keeps these keys apart from the "RM_" Start Menu
                        // folder rows. A key longer than 72 characters keeps its head and ends
                        // with "_" plus the row's number, as long file keys do, so it stays unique.
                        string rfKey = "RNO_" + fileId;
                        rfCount++;
                        // For row 3, a 76-character key keeps its first 70 characters and gets
                        // "_3", for 72 in all.
                        if (rfKey.Length > 72) rfKey = rfKey[..(72 - 1 - rfCount.ToString().Length)] + "_" + rfCount;
                        // The short name is the one the File row was given.
                        // InstallMode = 2 (msidbRemoveFileInstallModeOnRemove)
                        _database.InsertRow("RemoveFile", rfKey, componentId, fileName, dirId, 2);
                    }
                    Log($"  Added {removeFileRows.Count} RemoveFile entry(ies) for NeverOverwrite files.");
                }

                // Populate GAC-eligible assemblies (from overridden components)
                if (gacMappings.Count > 0)
                {
                    // Runs after the loop because it needs the component ids recorded in
                    // gacMappings and the feature id.
                    GacAssemblyProcessor.Populate(_database, config.SourceFolder, feature.Id, gacMappings, Log);
                }

                Log($"Step {++step}/{total}: Writing directory table...");
                // Directory rows are written only after the file loop, once every GetDirectoryId
                // call for the files has been made.
                var directories = _dirBuilder.GetAllDirectories().ToList();
                foreach (var dir in directories)
                    _database.InsertRow("Directory", dir.Id, dir.ParentId, dir.DefaultDir);

                // Define standard shortcut folder directory IDs that are referenced — guard with HashSet.
                var existingDirIds = new HashSet<string>(directories.Select(d => d.Id), StringComparer.OrdinalIgnoreCase);
                if (hasShortcuts)
                {
                    // Each standard folder is added only when some shortcut uses that location.
                    // Each sits directly under TARGETDIR.
                    bool hasStartMenu = config.Shortcuts!.Any(s => s.Location == ShortcutLocation.StartMenu);
                    bool hasDesktop = config.Shortcuts!.Any(s => s.Location == ShortcutLocation.Desktop);
                    bool hasStartup = config.Shortcuts!.Any(s => s.Location == ShortcutLocation.Startup);
                    if (hasStartMenu && existingDirIds.Add("ProgramMenuFolder"))
                        _database.InsertRow("Directory", "ProgramMenuFolder", "TARGETDIR", "Programs");
                    if (hasDesktop && existingDirIds.Add("DesktopFolder"))
                        _database.InsertRow("Directory", "DesktopFolder", "TARGETDIR", "Desktop");
                    if (hasStartup && existingDirIds.Add("StartupFolder"))
                        _database.InsertRow("Directory", "StartupFolder", "TARGETDIR", "Startup");
                }
                // The count covers the builder's directories only, not the standard shortcut
                // folders added above.
                Log($"  {directories.Count} directory entries written.");

                // Icon handling: user-uploaded icon takes priority; fall back to
                // extracting the default icon from the main executable.
                string? iconId = null;
                Log($"Step {++step}/{total}: Processing application icon...");
                // An uploaded icon wins. Otherwise the main executable in the source folder is
                // embedded. With neither, iconId stays null.
                if (hasIcon)
                {
                    iconId = EmbedIcon(config.IconPath!);
                }
                else if (mainExe != null)
                {
                    var exePath = System.IO.Path.Combine(config.SourceFolder, mainExe.RelativePath);
                    // A main executable that is missing from its expected path in the source
                    // folder only produces a warning, and no icon is set.
                    if (System.IO.File.Exists(exePath))
                    {
                        iconId = EmbedIcon(exePath);
                        Log($"  Auto-extracted icon from main executable: {mainExe.FileName}");
                    }
                    else
                        Log($"  WARNING: Main executable not found for icon extraction.");
                }
                else
                    Log("  No icon configured and no main executable detected — shortcuts will use default icon.");

                if (hasShortcuts)
                {
                    Log($"Step {++step}/{total}: Creating shortcuts...");
                    // Shortcuts need the components and the icon id, so they run after the file
                    // loop and the icon step.
                    ProcessShortcuts(config, mainExe, components, iconId, feature.Id);
                }

                if (hasRegistry)
                {
                    Log($"Step {++step}/{total}: Writing registry entries...");
                    // Registry rows reuse a component from the file loop rather than creating
                    // their own.
                    ProcessRegistryEntries(config, mainExe, components);
                }

                if (hasActions)
                {
                    Log($"Step {++step}/{total}: Processing custom actions...");
                    CustomActionPopulator.Populate(_database, config.CustomActions, config, Log);
                }

                if (hasServices)
                {
                    Log($"Step {++step}/{total}: Configuring Windows services...");
                    // Services and file associations find their executables through
                    // _filesByRelativePath and the components built in the file loop.
                    ServicePopulator.Populate(_database, config.Services, _filesByRelativePath, components, Log);
                }

                if (hasFileAssoc)
                {
                    Log($"Step {++step}/{total}: Configuring file associations...");
                    FileAssociationPopulator.Populate(_database, config.FileAssociations, _filesByRelativePath, components, feature.Id, Log);
                }

                if (hasIisSites)
                {
                    Log($"Step {++step}/{total}: Configuring IIS websites and app pools...");
                    IisPopulator.Populate(_database, config.IisSites, Log);
                }

                if (hasFolders)
                {
                    Log($"Step {++step}/{total}: Configuring folders and permissions...");
                    // existingDirIds holds the builder's directories plus any standard shortcut
                    // folders, so the populator can check which directory ids already exist.
                    FoldersPopulator.Populate(_database, config.Folders, config.IsX64, existingDirIds, Log);
                }

                Log($"Step {++step}/{total}: Creating cabinet file...");
                Log($"  Compressing {files.Count} files (level: {config.Compression})...");
                // CreateCab receives the output package path. The next lines expect it to have
                // written data.cab in that same folder.
                _cabCompressor.CreateCab(files, config.OutputMsiPath, config.Compression);

                var cabTempDir = System.IO.Path.GetDirectoryName(config.OutputMsiPath);
                // With a bare output file name the directory part is empty, and the path becomes
                // just "data.cab".
                var cabPath = System.IO.Path.Combine(cabTempDir!, "data.cab");
                if (!System.IO.File.Exists(cabPath))
                    throw new System.IO.FileNotFoundException("Cabinet file was not created.");
                var cabInfo = new System.IO.FileInfo(cabPath);
                Log($"  Cabinet created: {cabInfo.Length / 1024.0 / 1024.0:F2} MB");

                if (config.EmbedCab)
                {
                    // LastSequence is files.Count, which equals the last file sequence because
                    // sequences ran from 1 to n. In the Media table, a Cabinet value starting with
                    // "#" names a stream inside the package.
                    _database.InsertRow("Media", 1, files.Count, "Installation Disk", "#data.cab", null, null);
                    Log($"  Embedding cabinet into MSI...");
                    // The stream name must match the "#data.cab" value in the Media row just
                    // written.
                    _database.EmbedStream("data.cab", cabPath);
                    Log($"  Cabinet embedded — MSI is now self-contained.");
                }
                else
                {
                    // Without "#", the installer looks for data.cab as a separate file beside the
                    // package.
                    _database.InsertRow("Media", 1, files.Count, "Installation Disk", "data.cab", null, null);
                    Log($"  Using external cabinet (data.cab must ship alongside MSI).");
                }

                // Upgrade support
                Log($"Step {++step}/{total}: Configuring MajorUpgrade...");
                UpgradeTablePopulator.Populate(_database, config.UpgradeCode, config.ProductVersion, Log);

                Log($"Step {++step}/{total}: Finalizing MSI...");
                // Standard action sequences are added after the tables they act on already have
                // rows.
                _database.AddStandardSequences();
                Log("  Install sequences added.");

                // Populate Error table
                ErrorTablePopulator.Populate(_database, Log);

                // Dialog population (after all tables are created and populated)
                Log($"Step {++step}/{total}: Creating installer UI...");
                // A license path that is set but missing counts as no license, and the UI is built
                // without license text.
                bool hasRtf = !string.IsNullOrEmpty(config.LicenseRtfPath) && System.IO.File.Exists(config.LicenseRtfPath);
                string? licenseRtfContent = null;
                if (hasRtf)
                {
                    // FileShare.ReadWrite lets the file be read even while another program holds
                    // it open for writing.
                    using var rtfStream = new System.IO.FileStream(config.LicenseRtfPath!, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                    using var reader = new System.IO.StreamReader(rtfStream);
                    licenseRtfContent = reader.ReadToEnd();

                    // Set IAgree property so the license agreement checkbox is not pre-checked (mandatory acceptance)
                    _database.InsertRow("Property", "IAgree", "No");
                }
                // Custom theme assets — trim to null if empty/whitespace
                string? customErrorIconPath = !string.IsNullOrWhiteSpace(config.ErrorIconPath) ? config.ErrorIconPath : null;
                // Blank or whitespace-only settings become null, so the dialog populator receives
                // null rather than an empty path or font name.
                string? customBannerPath = !string.IsNullOrWhiteSpace(config.BannerBitmapPath) ? config.BannerBitmapPath : null;
                string? customDialogBmpPath = !string.IsNullOrWhiteSpace(config.DialogBitmapPath) ? config.DialogBitmapPath : null;
                string? customFontTitle = !string.IsNullOrWhiteSpace(config.InstallerFontTitle) ? config.InstallerFontTitle : null;
                string? customFontBody = !string.IsNullOrWhiteSpace(config.InstallerFontBody) ? config.InstallerFontBody : null;

                // Runs after the other tables are filled. It receives the license text read above,
                // or null.
                DialogTablePopulator.Populate(_database, config.ProductName, hasRtf, licenseRtfContent,
                    customErrorIconPath, customBannerPath, customDialogBmpPath,
                    config.FullPageBitmap,
                    customFontTitle, customFontBody,
                    Log);

                // The summary title is the product name plus " Installer", written along with the
                // platform and elevation settings.
                _database.WriteSummaryInfo(
                    $"{config.ProductName} Installer", config.IsX64, config.RequireAdministrator);
                Log("  Summary information written.");

                // ICE validation table (enables MSI validation)
                ValidationTablePopulator.CreateTable(_database);
                // Validation data is created and filled just before the commit, after every other
                // table.
                ValidationTablePopulator.Populate(_database, Log);

                // Commit runs before the temporary cabinet is deleted and before the database is
                // closed.
                _database.Commit();
                Log("  Database committed.");

                // Clean up temp cab file after embedding
                if (config.EmbedCab)
                {
                    try
                    {
                        // Only the embedded case deletes data.cab. With an external cabinet, the
                        // file must stay beside the package.
                        if (System.IO.File.Exists(cabPath))
                        {
                            System.IO.File.Delete(cabPath);
                            Log("  Temp cabinet file cleaned up.");
                        }
                    }
                    catch (System.IO.IOException)
                    {
                        // A failed delete only produces a warning, because the package already
                        // holds the cabinet stream.
                        Log($"  WARNING: Could not delete temp cabinet file — it can be removed manually.");
                    }
                }

                _database.Dispose(); // Close the database before signing

                // Sign MSI before building setup.exe, since signing modifies the MSI file.
                if (config.EnableSigning)
                {
                    Log($"Step {++step}/{total}: Signing MSI...");
                    var msiSigner = new MsiSigner();
                    // A false result from Sign stops the build with an exception, which the catch
                    // block logs and rethrows.
                    if (!msiSigner.Sign(config.OutputMsiPath, config, Log))
                        throw new InvalidOperationException("Code signing failed. See build log for details.");
                }

                if (buildBootstrapper)
                {
                    Log($"Step {++step}/{total}: Generating bootstrapper setup.exe...");
                    var bootstrapper = new Bootstrapper.BootstrapperGenerator();
                    var bootstrapperResult = bootstrapper.Generate(config, Log);

                    // A failed bootstrapper ends the build even though the package file has
                    // already been written.
                    if (!bootstrapperResult.Success)
                        throw new InvalidOperationException($"Bootstrapper generation failed: {bootstrapperResult.ErrorMessage}");

                    Log($"  Setup.exe: {bootstrapperResult.SetupExeSize / 1024.0 / 1024.0:F2} MB");
                }

                Log("");

                // The size is read after signing and bootstrapping, so it reflects the final
                // package file.
                var msiInfo = new System.IO.FileInfo(config.OutputMsiPath);
                Log($"✅ Build completed successfully!");
                // Notes whether the package is self-contained or needs data.cab beside it.
                Log($"  MSI: {msiInfo.Length / 1024.0 / 1024.0:F2} MB{(config.EmbedCab ? " (self-contained)" : " + data.cab")}");
                Log($"  Files: {files.Count}");
                Log($"  Components: {components.Count}");
                Log($"  Directories: {directories.Count}");
                if (hasShortcuts)
                    Log($"  Shortcuts: {config.Shortcuts!.Count}");
                if (hasRegistry)
                    Log($"  Registry entries: {config.RegistryKeys!.Count}");
                if (gacMappings.Count > 0)
                    Log($"  GAC assemblies: {gacMappings.Count}");
                if (overrideCount > 0)
                    Log($"  Component overrides: {overrideCount}");
                if (hasActions)
                    Log($"  Custom actions: {config.CustomActions!.Count}");
                if (hasServices)
                    Log($"  Services: {config.Services!.Count}");
                if (hasFileAssoc)
                    Log($"  File associations: {config.FileAssociations!.Count}");
                if (hasIisSites)
                    Log($"  IIS websites: {config.IisSites!.Count}");
                if (hasFolders)
                    Log($"  Folders: {config.Folders!.Count}");
                if (iconId != null)
                    Log($"  Icon: {iconId}");
                if (buildBootstrapper)
                    Log($"  Bootstrapper: setup.exe generated");
            }
            catch (Exception ex)
            {
                // The blank line and banner separate the failure from the step log.
                Log("");
                Log($"!!! CRITICAL BUILD FAILURE !!!");
                Log($"Error: {ex.Message}");
                Log($"Stack Trace: {ex.StackTrace ?? "N/A"}");
                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
            finally
            {
                _database.Dispose();
            }
        }

        /// <summary>
        /// Embeds an icon file (.ico or .exe) into the MSI Icon table.
        /// Returns the icon reference for shortcuts.
        /// </summary>
        private string? EmbedIcon(string iconPath)
        {
            // Any extension other than .ico, including .exe, gets the name ProductIcon.exe. The
            // chosen name is both the Icon key and the ARPPRODUCTICON value.
            string iconName = "ProductIcon.exe";
            var ext = System.IO.Path.GetExtension(iconPath).ToLowerInvariant();
            if (ext == ".ico") iconName = "ProductIcon.ico";
            else if (ext == ".exe") iconName = "ProductIcon.exe";

            _database.InsertRowWithStream("Icon", 1, iconName, iconPath);

            // Set ARPPRODUCTICON property so Add/Remove Programs shows the icon
            _database.InsertRow("Property", "ARPPRODUCTICON", iconName);

            Log($"  Icon embedded: {iconName} ({new System.IO.FileInfo(iconPath).Length / 1024.0:F1} KB)");
            // The returned name becomes the default icon for shortcuts that have none of their
            // own.
            return iconName;
        }

        /// <summary>
        /// Processes shortcut entries: creates directory entries + Shortcut table rows.
        /// Uses StartMenu folder via GetOrCreateDirectory helper.
        /// </summary>
        private void ProcessShortcuts(
            BuildConfig config,
            FileEntry? mainExe,
            List<Component> components,
            string? iconId,
            string featureId)
        {
            // Build calls this only when shortcuts exist; the guard returns early otherwise.
            if (config.Shortcuts == null || config.Shortcuts.Count == 0) return;

            // shortcutCount rises for every shortcut, including those skipped below, so ids and
            // short-name counters keep gaps where entries were skipped.
            int shortcutCount = 0;
            // Holds the Start Menu folder ids created during this call. Each gets one RemoveFile
            // row at the end.
            var createdFolders = new HashSet<string>();

            foreach (var sc in config.Shortcuts)
            {
                shortcutCount++;
                // DEBUG: Log shortcut icon values
                Log($"  DEBUG: sc.Name='{sc.Name}', sc.IconPath='{sc.IconPath}', exists={(!string.IsNullOrEmpty(sc.IconPath) && System.IO.File.Exists(sc.IconPath))}");

                // Resolve target executable
                FileEntry? targetFile = null;
                // The shortcut's own target wins. The main executable is used when sc.Target is
                // empty or names no packaged file.
                if (!string.IsNullOrEmpty(sc.Target))
                    _filesByRelativePath.TryGetValue(sc.Target, out targetFile);
                // A Target that names a packaged file stops the fallback. A non-executable target
                // is then skipped rather than replaced by the main executable.
                targetFile ??= mainExe;

                // Only targets ending in .exe are kept, compared case-insensitively.
                if (targetFile != null && !targetFile.FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    Log($"  WARNING: Skipping shortcut '{sc.Name}' — resolved target '{targetFile.FileName}' is not an executable.");
                    continue;
                }

                if (targetFile == null)
                {
                    Log($"  WARNING: Skipping shortcut '{sc.Name}' — no executable target found.");
                    continue;
                }

                // The component is found through the ComponentId that the file loop stored on the
                // FileEntry.
                var component = components.FirstOrDefault(c => c.Id == targetFile.ComponentId);
                if (component == null)
                {
                    Log($"  WARNING: Skipping shortcut '{sc.Name}' — component not found.");
                    continue;
                }

                // Determine destination directory
                string dirId;
                // Any location other than Desktop and Startup, including unknown values, goes to a
                // Start Menu folder.
                switch (sc.Location)
                {
                    case ShortcutLocation.StartMenu:
                        dirId = GetOrCreateStartMenuFolder(config, sc, createdFolders);
                        break;
                    case ShortcutLocation.Desktop:
                        dirId = "DesktopFolder";
                        break;
                    case ShortcutLocation.Startup:
                        dirId = GetOrCreateStartupFolder();
                        break;
                    default:
                        dirId = GetOrCreateStartMenuFolder(config, sc, createdFolders);
                        break;
                }

                // A shortcut named 'My App' in second position gets SC_My_App_2. A longer id is
                // cut to its first 72 characters.
                string shortcutId = $"SC_{FileNameCleanupRegex().Replace(sc.Name, "_")}_{shortcutCount}";
                if (shortcutId.Length > 72)
                    shortcutId = shortcutId[..72];

                // ".lnk" is added to the name before the short name is generated, with
                // shortcutCount as the counter.
                string shortcutName = Utilities.MsiFileNameGenerator.GenerateMsiFileName(sc.Name + ".lnk", shortcutCount);

                // Per-shortcut icon: use custom icon from sc.IconPath, fall back to main executable icon
                string? scIconId = null;
                // The shortcut's own IconIndex is used only with its own icon. The product-icon
                // fallback uses index 0.
                int scIconIndex = sc.IconIndex;
                // Resolve relative paths against source folder (e.g., ".\Icons\app.ico" → real path)
                string iconSourcePath = sc.IconPath;
                // A relative icon path is resolved against the source folder. For example,
                // "Icons\app.ico" with source C:\Src becomes C:\Src\Icons\app.ico.
                if (!string.IsNullOrEmpty(iconSourcePath) && !System.IO.Path.IsPathRooted(iconSourcePath))
                {
                    iconSourcePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(config.SourceFolder, iconSourcePath));
                }
                if (!string.IsNullOrEmpty(iconSourcePath) && System.IO.File.Exists(iconSourcePath))
                {
                    // Each custom icon gets its own Icon key, numbered by shortcut position and
                    // always ending in .ico.
                    scIconId = $"ShortcutIcon_{shortcutCount}.ico";
                    _database.InsertRowWithStream("Icon", 1, scIconId, iconSourcePath);
                }
                else if (iconId != null)
                {
                    scIconId = iconId;
                    scIconIndex = 0;
                }

                // Target is the feature id rather than a file key, which in the Shortcut table
                // makes this an advertised shortcut. A Hotkey of 0 and empty text fields become
                // null. IconIndex is null whenever there is no icon, and the working directory is
                // INSTALLDIR.
                _database.InsertRow("Shortcut",
                    shortcutId,
                    dirId,
                    shortcutName,
                    component.Id,
                    featureId,
                    string.IsNullOrEmpty(sc.Arguments) ? null : sc.Arguments,
                    string.IsNullOrEmpty(sc.Description) ? null : sc.Description,
                    sc.Hotkey == 0 ? null : (object)sc.Hotkey,
                    scIconId,
                    scIconId != null ? (object)scIconIndex : null,
                    (int)sc.WindowState,
                    "INSTALLDIR");

                Log($"  Shortcut: '{sc.Name}' → {sc.Location} ({targetFile.FileName})");
            }

            // Add RemoveFile entries for created Start Menu folders
            foreach (var folderId in createdFolders)
            {
                // Every folder-removal row is attached to the first component in the list.
                var firstComp = components.FirstOrDefault();
                if (firstComp != null)
                {
                    // A null FileName makes the RemoveFile row target the folder itself, which is
                    // removed on uninstall (mode 2) when empty. The RM_ prefix keeps these keys
                    // apart from the RNO_ file keys.
                    string rmKey = "RM_" + folderId;
                    if (rmKey.Length > 72) rmKey = rmKey.Substring(0, 72);
                    _database.InsertRow("RemoveFile", rmKey, firstComp.Id, null, folderId, 2);
                }
            }

            // The count includes shortcuts that were skipped with a warning.
            Log($"  {shortcutCount} shortcut(s) created.");
        }

        /// <summary>
        /// Gets or creates a Start Menu folder directory entry.
        /// </summary>
        private string GetOrCreateStartMenuFolder(
            BuildConfig config,
            ShortcutEntry sc,
            HashSet<string> createdFolders)
        {
            // A shortcut without its own Start Menu folder uses the manufacturer name.
            var folderName = !string.IsNullOrEmpty(sc.StartMenuFolder)
                ? sc.StartMenuFolder!
                : config.Manufacturer;

            // Names are reduced to id characters, so 'My App' and 'My-App' both give SMF_My_App.
            // They share one folder, whose display name comes from whichever shortcut came first.
            var folderId = "SMF_" + FileNameCleanupRegex().Replace(folderName, "_");
            if (folderId.Length > 72)
                folderId = folderId[..72];

            // Add returns false for a folder already created in this call, so each folder gets
            // exactly one Directory row under ProgramMenuFolder.
            if (createdFolders.Add(folderId))
            {
                // The counter is always 1 for folder names.
                var msiFolderName = Utilities.MsiFileNameGenerator.GenerateMsiFileName(folderName, 1);
                _database.InsertRow("Directory", folderId, "ProgramMenuFolder", msiFolderName);
            }

            return folderId;
        }

        /// <summary>
        /// Gets the Startup folder directory ID.
        /// </summary>
        private static string GetOrCreateStartupFolder()
        {
            // Every Startup shortcut uses the standard StartupFolder id. Build adds its Directory
            // row when a Startup shortcut exists.
            return "StartupFolder";
        }

        /// <summary>
        /// Processes registry entries: creates Registry table rows.
        /// Each registry entry must be associated with a real component.
        /// </summary>
        private void ProcessRegistryEntries(
            BuildConfig config,
            FileEntry? mainExe,
            List<Component> components)
        {
            // Returns early when there are no keys. Otherwise all rows share one component: the
            // main executable's, else the first in the list, and with neither an exception is
            // thrown.
            if (config.RegistryKeys == null || config.RegistryKeys.Count == 0) return;

            // Use the component from the main executable,
            // or the first available component as fallback.
            string componentId = mainExe?.ComponentId
                ?? components.FirstOrDefault()?.Id
                ?? throw new InvalidOperationException("No components available for registry entries.");

            // regCount counts only written entries, so skipped ones leave no gap in the id
            // suffixes.
            int regCount = 0;
            foreach (var reg in config.RegistryKeys)
            {
                if (string.IsNullOrWhiteSpace(reg.SubKey))
                {
                    Log($"  Skipping registry entry '{reg.Name}': SubKey is empty.");
                    continue;
                }

                regCount++;
                string regId = GenerateRegistryId(reg, regCount);
                // Converts the enum into the numeric Root column value.
                int root = MapRegistryRoot(reg.Root);
                // Adds the Registry-table type prefix. A missing value becomes null and is written
                // as an empty string.
                string? value = FormatRegistryValue(reg);

                Log($"  DEBUG: regId={regId}, root={root}, key={reg.SubKey}, name={reg.Name}, value={value}, component={componentId}");
                // A null Name is written as an empty string, as is a null value.
                _database.InsertRow("Registry",
                    regId, root, reg.SubKey, reg.Name ?? "", value ?? "", componentId);

                Log($"  Registry: [{reg.Root}] {reg.SubKey}\\{reg.Name} = {reg.Value}");
            }

            Log($"  {regCount} registry entry/entries written.");
        }

        /// <summary>
        /// Root HKLM, SubKey 'Software\My Co', Name 'Install Path' and counter 3 give
        /// REG_HKLM_Software_My_Co_Install_Path_3.
        /// </summary>
        private static string GenerateRegistryId(RegistryEntry entry, int counter)
        {
            var sb = new StringBuilder("REG_");
            sb.Append(entry.Root.ToString());
            sb.Append('_');

            // The id is built from the root, key and name, cut so that "_" and the counter still fit
            // in 72 characters, and ends with them. The counter keeps ids unique.
            string cleanKey = entry.SubKey.Replace('\\', '_').Replace('/', '_').Replace(' ', '_');
            sb.Append(cleanKey);

            if (!string.IsNullOrEmpty(entry.Name))
            {
                sb.Append('_');
                sb.Append(entry.Name.Replace(' ', '_'));
            }

            string suffix = "_" + counter;

            string result = sb.ToString();
            // The regex turns any remaining character that is not a letter, digit or underscore,
            // such as '.' or '-', into '_'.
            result = FileNameCleanupRegex().Replace(result, "_");
            // With counter 12 the suffix is "_12", so the body is cut to 69 characters.
            if (result.Length > 72 - suffix.Length)
                result = result[..(72 - suffix.Length)];

            return result + suffix;
        }

        private static int MapRegistryRoot(RegistryRoot root)
        {
            // HKCR maps to 0, HKCU to 1, HKLM to 2 and HKU to 3. HKCC and any other value also map
            // to 2.
            return root switch
            {
                RegistryRoot.HKCR => 0,
                RegistryRoot.HKCU => 1,
                RegistryRoot.HKLM => 2,
                RegistryRoot.HKU => 3,
                RegistryRoot.HKCC => 2,
                _ => 2,
            };
        }

        /// <summary>
        /// In the Registry table's Value column, "#" marks an integer, "#x" hexadecimal binary
        /// data, "#%" an expandable string and "[~]" a multi-string. DWord gets "#", QWord and
        /// Binary both get "#x", and other types keep the raw text.
        /// </summary>
        private static string? FormatRegistryValue(RegistryEntry entry)
        {
            // An empty or null value gives null, which the caller writes as an empty string.
            if (string.IsNullOrEmpty(entry.Value)) return null;

            // Type-specific value prefixes
            return entry.Type switch
            {
                RegistryValueType.DWord => "#" + entry.Value,
                RegistryValueType.QWord => "#x" + entry.Value,
                RegistryValueType.ExpandString => "#%" + entry.Value,
                RegistryValueType.MultiString => "[~]" + entry.Value,
                RegistryValueType.Binary => "#x" + entry.Value,
                _ => entry.Value,
            };
        }

        /// <summary>
        /// Creates every table that Build and its helpers write to. Each call gives the table name,
        /// its SQL definition and the column names in column order, which is also the order of the
        /// values InsertRow receives in Build. Build always passes true here.
        /// </summary>
        private void InitializeSchema(bool includeIconTable)
        {
            _database.CreateTable("Property",
                "CREATE TABLE `Property` (`Property` CHAR(72) NOT NULL, `Value` CHAR(255) NOT NULL PRIMARY KEY `Property`)",
                "Property", "Value");

            _database.CreateTable("Component",
                "CREATE TABLE `Component` (`Component` CHAR(72) NOT NULL, `ComponentId` CHAR(38), `Directory_` CHAR(72) NOT NULL, `Attributes` SHORT NOT NULL, `Condition` CHAR(255), `KeyPath` CHAR(72) PRIMARY KEY `Component`)",
                "Component", "ComponentId", "Directory_", "Attributes", "Condition", "KeyPath");

            _database.CreateTable("Directory",
                "CREATE TABLE `Directory` (`Directory` CHAR(72) NOT NULL, `Directory_Parent` CHAR(72), `DefaultDir` CHAR(255) NOT NULL PRIMARY KEY `Directory`)",
                "Directory", "Directory_Parent", "DefaultDir");

            _database.CreateTable("Feature",
                "CREATE TABLE `Feature` (`Feature` CHAR(38) NOT NULL, `Feature_Parent` CHAR(38), `Title` CHAR(64), `Description` CHAR(255), `Display` SHORT, `Level` SHORT NOT NULL, `Directory_` CHAR(72), `Attributes` SHORT NOT NULL PRIMARY KEY `Feature`)",
                "Feature", "Feature_Parent", "Title", "Description", "Display", "Level", "Directory_", "Attributes");

            // FeatureComponents has a two-column key, so each feature–component pair can appear
            // only once.
            _database.CreateTable("FeatureComponents",
                "CREATE TABLE `FeatureComponents` (`Feature_` CHAR(38) NOT NULL, `Component_` CHAR(72) NOT NULL PRIMARY KEY `Feature_`, `Component_`)",
                "Feature_", "Component_");

            // The File key, like the other CHAR(72) keys here, is why Build keeps generated ids at
            // 72 characters or fewer.
            _database.CreateTable("File",
                "CREATE TABLE `File` (`File` CHAR(72) NOT NULL, `Component_` CHAR(72) NOT NULL, `FileName` CHAR(255) NOT NULL, `FileSize` LONG NOT NULL, `Version` CHAR(72), `Language` CHAR(20), `Attributes` SHORT, `Sequence` SHORT NOT NULL PRIMARY KEY `File`)",
                "File", "Component_", "FileName", "FileSize", "Version", "Language", "Attributes", "Sequence");

            // LastSequence, like the File table's Sequence, is a SHORT column.
            _database.CreateTable("Media",
                "CREATE TABLE `Media` (`DiskId` SHORT NOT NULL, `LastSequence` SHORT NOT NULL, `DiskPrompt` CHAR(64), `Cabinet` CHAR(255), `VolumeLabel` CHAR(32), `Source` CHAR(72) PRIMARY KEY `DiskId`)",
                "DiskId", "LastSequence", "DiskPrompt", "Cabinet", "VolumeLabel", "Source");

            // The four sequence tables share one layout keyed by Action. AddStandardSequences
            // fills them while finalizing.
            _database.CreateTable("InstallExecuteSequence",
                "CREATE TABLE `InstallExecuteSequence` (`Action` CHAR(72) NOT NULL, `Condition` CHAR(255), `Sequence` SHORT PRIMARY KEY `Action`)",
                "Action", "Condition", "Sequence");

            _database.CreateTable("InstallUISequence",
                "CREATE TABLE `InstallUISequence` (`Action` CHAR(72) NOT NULL, `Condition` CHAR(255), `Sequence` SHORT PRIMARY KEY `Action`)",
                "Action", "Condition", "Sequence");

            _database.CreateTable("AdminExecuteSequence",
                "CREATE TABLE `AdminExecuteSequence` (`Action` CHAR(72) NOT NULL, `Condition` CHAR(255), `Sequence` SHORT PRIMARY KEY `Action`)",
                "Action", "Condition", "Sequence");

            _database.CreateTable("AdminUISequence",
                "CREATE TABLE `AdminUISequence` (`Action` CHAR(72) NOT NULL, `Condition` CHAR(255), `Sequence` SHORT PRIMARY KEY `Action`)",
                "Action", "Condition", "Sequence");

            _database.CreateTable("Registry",
                "CREATE TABLE `Registry` (`Registry` CHAR(72) NOT NULL, `Root` SHORT NOT NULL, `Key` CHAR(255) NOT NULL, `Name` CHAR(255), `Value` CHAR(255), `Component_` CHAR(72) NOT NULL PRIMARY KEY `Registry`)",
                "Registry", "Root", "Key", "Name", "Value", "Component_");

            // Both the NeverOverwrite rows and the Start Menu folder cleanup rows land here, keyed
            // by FileKey.
            _database.CreateTable("RemoveFile",
                "CREATE TABLE `RemoveFile` (`FileKey` CHAR(72) NOT NULL, `Component_` CHAR(72) NOT NULL, `FileName` CHAR(255), `DirProperty` CHAR(72) NOT NULL, `InstallMode` SHORT NOT NULL PRIMARY KEY `FileKey`)",
                "FileKey", "Component_", "FileName", "DirProperty", "InstallMode");

            // Target is CHAR(72) and receives the feature id in ProcessShortcuts.
            _database.CreateTable("Shortcut",
                "CREATE TABLE `Shortcut` (`Shortcut` CHAR(72) NOT NULL, `Directory_` CHAR(72) NOT NULL, `Name` CHAR(128) NOT NULL, `Component_` CHAR(72) NOT NULL, `Target` CHAR(72) NOT NULL, `Arguments` CHAR(255), `Description` CHAR(255), `Hotkey` SHORT, `Icon_` CHAR(72), `IconIndex` SHORT, `ShowCmd` SHORT, `WkDir` CHAR(72) PRIMARY KEY `Shortcut`)",
                "Shortcut", "Directory_", "Name", "Component_", "Target", "Arguments", "Description", "Hotkey", "Icon_", "IconIndex", "ShowCmd", "WkDir");

            if (includeIconTable)
            {
                _database.CreateTable("Icon",
                    "CREATE TABLE `Icon` (`Name` CHAR(72) NOT NULL, `Data` OBJECT NOT NULL PRIMARY KEY `Name`)",
                    "Name", "Data");
            }

            // Error table — created early so it's available for standard + custom error strings
            ErrorTablePopulator.CreateTable(_database);
            // The helper populators create their tables here, before any rows are written, so each
            // later Populate call finds its tables in place.
            UpgradeTablePopulator.CreateTable(_database);
            GacAssemblyProcessor.CreateTables(_database);
            CustomActionPopulator.CreateTables(_database);
            ServicePopulator.CreateTables(_database);
            FileAssociationPopulator.CreateTables(_database);
            DialogTablePopulator.CreateTables(_database);
        }

        /// <summary>
        /// Builds a base from the file name with every non-id character removed, keeps its first
        /// six characters in upper case and adds the upper-cased extension. 'my-app.config.json'
        /// becomes 'myappconfigjson', cut to 'MYAPPC', giving 'MYAPPC.JSON'. Each call raises that
        /// base's counter by one, and the original name goes to the short-name generator with that
        /// counter.
        /// </summary>
        private string GenerateMsiFileName(string fileName)
        {
            string cleaned = FileNameCleanupRegex().Replace(fileName, "");
            // A name made only of removed characters falls back to "FILE".
            if (string.IsNullOrEmpty(cleaned)) cleaned = "FILE";
            if (cleaned.Length > 6) cleaned = cleaned[..6];
            cleaned = cleaned.ToUpperInvariant();

            string extension = System.IO.Path.GetExtension(fileName).ToUpperInvariant();
            string baseName = cleaned + extension;

            // A base seen for the first time starts at 0, so it gets counter 1; the next file with
            // the same base gets 2.
            if (!_shortNameCounters.TryGetValue(baseName, out int counter))
            {
                counter = 0;
                _shortNameCounters[baseName] = 0;
            }
            counter++;
            _shortNameCounters[baseName] = counter;

            return Utilities.MsiFileNameGenerator.GenerateMsiFileName(fileName, counter);
        }
    }
}
