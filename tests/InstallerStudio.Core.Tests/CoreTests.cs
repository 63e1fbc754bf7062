/*
 * Covers the build jobs that run without producing a package: copying project settings into a
 * BuildConfig, scanning a source folder, choosing the main executable, and making MSI short file
 * names. It also covers the prerequisite catalog and the shortcut, directory, component and
 * feature helpers. Each test calls static methods or fresh instances, so no state passes from one
 * test to the next.
 */
using InstallerStudio.Core.Building;
using InstallerStudio.Core.Components;
using InstallerStudio.Core.Models;
using InstallerStudio.Core.Scanning;
using InstallerStudio.Core.Utilities;

namespace InstallerStudio.Core.Tests;

/// <summary>
/// The jobs that need no package: settings, scanning, names, the catalog and the Components
/// classes.
/// </summary>
public class CoreTests
{
    [Fact]
    public void FromProject_carries_the_settings_and_derives_an_upgrade_code_when_none_is_set()
    {
        // An empty IncludedFiles list comes out as null in the config, while NeverOverwriteFiles
        // is copied with its one name.
        var project = new Project
        {
            ProductName = "P", Manufacturer = "M", ProductVersion = "1.2.3.4",
            SourceFolder = "src", OutputPath = "out/p.msi", Architecture = Architecture.x86,
            Compression = CompressionLevel.Medium, EmbedCab = false, MsiArguments = "/qb",
            IncludedFiles = [], NeverOverwriteFiles = ["a.ini"],
        };
        project.Services.Add(new ServiceEntry { ServiceName = "S" });

        var config = BuildConfig.FromProject(project);

        Assert.Equal(("P", "M", "1.2.3.4", "src", "out/p.msi"),
            (config.ProductName, config.Manufacturer, config.ProductVersion, config.SourceFolder, config.OutputMsiPath));
        Assert.False(config.IsX64);
        Assert.Equal((CompressionLevel.Medium, false, "/qb"), (config.Compression, config.EmbedCab, config.MsiArguments));
        Assert.Null(config.IncludedFiles);
        Assert.Equal(["a.ini"], config.NeverOverwriteFiles!);
        // Services is the same list object, not a copy, so later changes to the project's services
        // show up in the config.
        Assert.Same(project.Services, config.Services);
        Assert.Equal(project.UpgradeCode, config.UpgradeCode);

        // When no UpgradeCode is set, it is derived from ProductName and Manufacturer. The same
        // pair always gives the same braced upper-case GUID, and a different product name gives a
        // different one.
        var derived = new BuildConfig { ProductName = "P", Manufacturer = "M" };
        Assert.Matches("^{[0-9A-F-]{36}}$", derived.UpgradeCode);
        Assert.Equal(derived.UpgradeCode, new BuildConfig { ProductName = "P", Manufacturer = "M" }.UpgradeCode);
        Assert.NotEqual(derived.UpgradeCode, new BuildConfig { ProductName = "Q", Manufacturer = "M" }.UpgradeCode);
    }

    [Fact]
    public void ScanDirectory_lists_files_with_relative_paths_and_leaves_out_symbols_xml_and_obj()
    {
        using var dir = new TempDir();
        // "12345" is five bytes, which is the FileSize checked below.
        dir.File("a.exe", "12345");
        dir.File("sub/b.dll");
        // The .pdb, the .XML (matched whatever its case) and everything under obj are expected to
        // be left out of the scan.
        dir.File("a.pdb");
        dir.File("sub/doc.XML");
        dir.File("obj/Debug/cache.bin");

        var files = FileScanner.ScanDirectory(dir.Path).OrderBy(f => f.RelativePath).ToList();

        Assert.Equal(["a.exe", Path.Combine("sub", "b.dll")], files.Select(f => f.RelativePath));
        // A file at the root has an empty RelativeDirectory, and a text file with no version
        // resource reports 1.0.0.0.
        Assert.Equal((5L, "", "1.0.0.0"), (files[0].FileSize, files[0].RelativeDirectory, files[0].Version));
        Assert.Equal(32, files[0].Hash.Length);
        // A folder that does not exist yields an empty list rather than an exception.
        Assert.Empty(FileScanner.ScanDirectory(Path.Combine(dir.Path, "missing")));
    }

    [Fact]
    public void FindMainExecutable_prefers_the_explicit_path_then_the_product_name_and_skips_utilities()
    {
        static FileEntry F(string dir, string name) => new() { FileName = name, RelativeDirectory = dir, RelativePath = dir.Length == 0 ? name : dir + "/" + name };
        var files = new List<FileEntry> { F("", "setup.exe"), F("", "Tool.exe"), F("", "MyApp.exe"), F("bin", "Other.exe"), F("", "lib.dll") };

        // The explicit path wins even over a product-name match, and it is compared without regard
        // to case: BIN/other.exe finds bin/Other.exe.
        Assert.Equal("bin/Other.exe", FileScanner.FindMainExecutable(files, "MyApp", "BIN/other.exe")!.RelativePath);
        Assert.Equal("MyApp.exe", FileScanner.FindMainExecutable(files, "myapp")!.FileName);
        // With neither hint, setup.exe is passed over as a utility and the first other executable
        // in list order, Tool.exe, is chosen. A utility is still returned when it is the only
        // executable, and a list with no .exe gives null.
        Assert.Equal("Tool.exe", FileScanner.FindMainExecutable(files)!.FileName);
        Assert.Equal("setup.exe", FileScanner.FindMainExecutable([F("", "setup.exe")])!.FileName);
        Assert.Null(FileScanner.FindMainExecutable([F("", "lib.dll")]));
    }

    [Fact]
    public void GenerateMsiFileName_keeps_8_3_names_and_gives_others_a_counted_short_name()
    {
        // A name that already fits 8.3 is kept as it is. A longer name becomes
        // SHORT~N.EXT|LongName, where SHORT is up to six letters and digits in upper case, N is
        // the count argument (1 when it is left out) and the extension is cut to three upper-case
        // letters. For example, "My-App 2.exe" drops the '-' and the space to give MYAPP2~1.EXE,
        // and "app.config" with count 2 gives APP~2.CON.
        Assert.Equal("App.exe", MsiFileNameGenerator.GenerateMsiFileName("App.exe"));
        Assert.Equal("LONGAP~1.DLL|LongApplicationName.dll", MsiFileNameGenerator.GenerateMsiFileName("LongApplicationName.dll"));
        Assert.Equal("APP~2.CON|app.config", MsiFileNameGenerator.GenerateMsiFileName("app.config", 2));
        Assert.Equal("MYAPP2~1.EXE|My-App 2.exe", MsiFileNameGenerator.GenerateMsiFileName("My-App 2.exe"));
    }

    [Fact]
    public void Catalog_groups_entries_and_clones_are_independent_copies()
    {
        // A category comes from the entry's type and, for runtimes, from its major version. A
        // Custom entry falls into "Other".
        var runtime8 = PrerequisiteCatalog.Entries.First(e => e.Type == PrerequisiteType.DotNetRuntime && e.Version.StartsWith("8."));
        Assert.Equal(".NET 8", PrerequisiteCatalog.GetCategory(runtime8));
        Assert.Equal("VC++ Redistributables", PrerequisiteCatalog.GetCategory(PrerequisiteCatalog.Entries.First(e => e.Type == PrerequisiteType.VCRedist)));
        Assert.Equal("Other", PrerequisiteCatalog.GetCategory(new PrerequisiteDefinition { Type = PrerequisiteType.Custom }));

        // The clone gets a new Id and its own copies of Detection and Remediation, so editing it
        // cannot change the shared catalog entry.
        var clone = PrerequisiteCatalog.CloneFromCatalog(runtime8);
        Assert.NotEqual(runtime8.Id, clone.Id);
        Assert.Equal(runtime8.Detection.RegistryKey, clone.Detection.RegistryKey);
        clone.Detection.RegistryKey = "changed";
        clone.Remediation.DownloadUrl = "changed";
        Assert.NotEqual("changed", runtime8.Detection.RegistryKey);
        Assert.NotEqual("changed", runtime8.Remediation.DownloadUrl);
    }

    [Fact]
    public void CreateShortcut_names_the_link_and_numbers_repeated_shortcuts()
    {
        var file = new FileEntry { FileId = "bin_App.exe" };

        // "My App" has ".lnk" appended and gets a short name. The Id is SC_ plus the file's
        // FileId, and the target is the formatted reference [FileId]. "App.LNK" already ends in
        // .lnk and fits 8.3, so it is kept, and count 2 adds _2 to its Id.
        var first = ShortcutManager.CreateShortcut("My App", file, "DesktopFolder");
        var second = ShortcutManager.CreateShortcut("App.LNK", file, "DesktopFolder", 2);

        Assert.Equal(("SC_bin_App.exe", "MYAPP~1.LNK|My App.lnk", "[bin_App.exe]", "Launch My App"),
            (first.Id, first.Name, first.Target, first.Description));
        Assert.Equal(("SC_bin_App.exe_2", "App.LNK"), (second.Id, second.Name));
    }

    [Fact]
    public void DirectoryBuilder_chains_install_dir_under_program_files_and_adds_sub_folders_once()
    {
        var builder = new DirectoryBuilder();
        builder.CreateDefaultStructure("My Co", "My Product", isX64: true);

        // The empty relative path maps to INSTALLDIR itself.
        Assert.Equal("INSTALLDIR", builder.GetDirectoryId(""));
        var deep = builder.GetDirectoryId(@"bin\x64");
        // Backslash and slash separators give the same id, but "bin-x64", whose text is close to
        // that path, still gets an id of its own.
        Assert.Equal(deep, builder.GetDirectoryId("bin/x64"));
        var other = builder.GetDirectoryId("bin-x64");

        var rows = builder.GetAllDirectories().ToDictionary(d => d.Id);
        Assert.Equal(("TARGETDIR", "PFiles"), (rows["ProgramFiles64Folder"].ParentId, rows["ProgramFiles64Folder"].DefaultDir));
        Assert.Equal("MYCO~1|My Co", rows[rows["INSTALLDIR"].ParentId!].DefaultDir);
        Assert.Equal("MYPROD~1|My Product", rows["INSTALLDIR"].DefaultDir);
        var bin = rows[deep].ParentId!;
        Assert.Equal(("INSTALLDIR", "bin"), (rows[bin].ParentId, rows[bin].DefaultDir));
        Assert.Equal("x64", rows[deep].DefaultDir);
        // The seven rows are TARGETDIR, ProgramFiles64Folder, the manufacturer folder, INSTALLDIR,
        // bin, x64 and bin-x64. Asking for bin\x64 a second time adds no row.
        Assert.Equal(7, rows.Count);
        Assert.NotEqual(deep, other);
        // Ids stay within 72 characters, the Windows Installer identifier limit, even when the
        // folder name is 100 characters long.
        Assert.All(rows.Keys, id => Assert.True(id.Length <= 72));
        Assert.True(builder.GetDirectoryId(new string('d', 100) + "/e").Length <= 72);

        // Every parent row comes before its children, so the rows can be written in list order.
        var list = builder.GetAllDirectories().ToList();
        Assert.All(list.Where(d => d.ParentId != null), d => Assert.True(list.FindIndex(p => p.Id == d.ParentId) < list.IndexOf(d)));
    }

    [Fact]
    public void Component_guid_is_new_for_each_build_of_the_same_file()
    {
        var file = new FileEntry { FileId = "bin_App.exe", RelativePath = "bin/App.exe" };

        // Two managers given the same relative path still produce different GUIDs, so the GUID is
        // not taken from the path. Attributes 256 marks a 64-bit component, and x86 gives 0.
        var a = new ComponentManager(isX64: true).CreateComponent(file, "DIR_bin");
        var b = new ComponentManager(isX64: false).CreateComponent(new FileEntry { FileId = "x", RelativePath = "bin/App.exe" }, "DIR_bin");

        Assert.Equal(("bin_App.exe", "DIR_bin", 256, "bin_App.exe"), (a.Id, a.DirectoryId, a.Attributes, a.KeyPath));
        Assert.Matches("^{[0-9A-F-]{36}}$", a.Guid);
        Assert.NotEqual(a.Guid, b.Guid);
        Assert.Equal(0, b.Attributes);
    }

    [Fact]
    public void Complete_feature_is_shown_and_installed_by_default()
    {
        // Level 1 installs the feature by default, and a nonzero Display shows it in the feature
        // tree.
        var feature = FeatureManager.CreateCompleteFeature();
        Assert.Equal(("Complete", 1, 1), (feature.Id, feature.Level, feature.Display));
    }
}
