/*
 * Builds small packages from a TempDir source tree through MsiBuilder.Build, using the Log
 * extension that gathers log lines, then reads the written tables back with msiinfo export through
 * Tools.Rows and Tools.Row. Each row is an array of column strings in table order, and Row picks
 * the one whose first column matches the key. Each test adjusts the default config from
 * TempDir.Config, which lays down four source files, before it builds, and some tests rebuild the
 * same output after changing it. Extracting with msiextract checks that file content, not just
 * table rows, reaches the expected install paths.
 */
using System.Runtime.InteropServices;
using InstallerStudio.Core.Building;
using InstallerStudio.Core.Models;

namespace InstallerStudio.Core.Tests;

/// <summary>
/// Each build step through MsiBuilder.Build, as the example calls it, read back with msitools.
/// </summary>
public class MsiBuilderTests
{
    [Fact]
    public void Files_land_in_components_of_the_complete_feature_under_nested_directories()
    {
        using var dir = new TempDir();
        var config = dir.Config();
        // With IsX64 false, msiextract lays the files out under "Program Files", whereas the x64
        // default config used in the next test extracts under "PFiles".
        config.IsX64 = false;

        new MsiBuilder().Log(config);

        var msi = config.OutputMsiPath;
        // Each of the four source files gets one File row, and every FeatureComponents row names
        // the single Complete feature in its first column.
        Assert.Equal(4, Tools.Rows(msi, "File").Count);
        Assert.All(Tools.Rows(msi, "FeatureComponents"), r => Assert.Equal("Complete", r[0]));
        // Feature columns in order are name, empty parent, title, description, display, level, the
        // INSTALLDIR directory and attributes.
        Assert.Equal(["Complete", "", "Complete", "The complete package.", "1", "1", "INSTALLDIR", "0"], Tools.Row(msi, "Feature", "Complete"));
        // File ids join the relative path with underscores, so bin/x/deep.txt becomes
        // bin_x_deep.txt. Column 1 of its File row is its component, and column 2 of that
        // Component row is its directory, whose DefaultDir is just x.
        var deep = Tools.Row(msi, "Component", Tools.Row(msi, "File", "bin_x_deep.txt")[1]);
        Assert.Equal("x", Tools.Row(msi, "Directory", deep[2])[2]);
        Tools.Run("msiextract", "-C", Path.Combine(dir.Path, "x"), msi);
        Assert.Equal("deep", File.ReadAllText(Path.Combine(dir.Path, "x", "Program Files", "Test Co", "Test App", "bin", "x", "deep.txt")));
        Assert.Equal("MZ app", File.ReadAllText(Path.Combine(dir.Path, "x", "Program Files", "Test Co", "Test App", "App.exe")));
    }

    /// <summary>
    /// The levels alternate between an embedded and an external cabinet, so both placements are
    /// built with more than one level.
    /// </summary>
    [Theory]
    [InlineData(CompressionLevel.None, true)]
    [InlineData(CompressionLevel.Low, false)]
    [InlineData(CompressionLevel.Medium, true)]
    [InlineData(CompressionLevel.High, false)]
    public void The_cabinet_is_embedded_as_a_stream_or_shipped_beside_the_msi(CompressionLevel level, bool embed)
    {
        using var dir = new TempDir();
        var config = dir.Config();
        (config.Compression, config.EmbedCab) = (level, embed);

        new MsiBuilder().Log(config);

        var cab = Path.Combine(dir.Path, "out", "data.cab");
        // Column 3 of Media row 1 is the cabinet, where a leading # names a stream inside the
        // package. Column 1 is 4 because all four files go into this one cabinet.
        Assert.Equal(embed ? "#data.cab" : "data.cab", Tools.Row(config.OutputMsiPath, "Media", "1")[3]);
        Assert.Equal("4", Tools.Row(config.OutputMsiPath, "Media", "1")[1]);
        // Exactly one placement holds: the cab is either a stream in the msi or a data.cab file in
        // the output folder, never both.
        Assert.Equal(embed, Tools.Run("msiinfo", "streams", config.OutputMsiPath).Contains("data.cab"));
        Assert.Equal(!embed, File.Exists(cab));
        // Extraction must succeed either way, which also shows msiextract finds the external
        // cabinet beside the msi.
        Tools.Run("msiextract", "-C", Path.Combine(dir.Path, "x"), config.OutputMsiPath);
        Assert.Equal("library", File.ReadAllText(Path.Combine(dir.Path, "x", "PFiles", "Test Co", "Test App", "bin", "lib.dll")));
    }

    [Fact]
    public void IncludedFiles_limits_the_package_and_nothing_left_to_package_is_an_error()
    {
        using var dir = new TempDir();
        var config = dir.Config();
        // Paths are relative to SourceFolder and use the platform separator.
        config.IncludedFiles = ["App.exe", Path.Combine("bin", "lib.dll")];

        new MsiBuilder().Log(config);
        // Only the two listed files remain, and sorted by File id they are App.exe and
        // bin_lib.dll.
        Assert.Equal(["App.exe", "bin_lib.dll"], Tools.Rows(config.OutputMsiPath, "File").Select(r => r[0]).Order());

        config.IncludedFiles = ["nothing.txt"];
        // A list that matches no source file leaves nothing to package, so the build throws
        // instead of writing an empty package.
        var ex = Assert.Throws<InvalidOperationException>(() => new MsiBuilder().Log(config));
        Assert.StartsWith("No files to package", ex.Message);
    }

    [Fact]
    public void Product_icon_and_shortcuts_on_start_menu_desktop_and_startup()
    {
        using var dir = new TempDir();
        var config = dir.Config();
        config.IconPath = dir.File("product.ico", "icon");
        var ownIcon = dir.File("src/icons/own.ico", "own");
        // The first shortcut has an absolute IconPath and the third one relative to the source
        // folder. The other two have none, so they fall back to the product icon.
        config.Shortcuts =
        [
            new() { Name = "App", Location = ShortcutLocation.StartMenu, StartMenuFolder = "Test Tools", IconPath = ownIcon },
            new() { Name = "App Desktop", Location = ShortcutLocation.Desktop },
            new() { Name = "App Startup", Location = ShortcutLocation.Startup, IconPath = Path.Combine("icons", "own.ico"), Arguments = "/min" },
            new() { Name = "Tool", Location = ShortcutLocation.Desktop, Target = Path.Combine("bin", "tool.exe") },
        ];
        dir.File("src/bin/tool.exe", "MZ tool");

        new MsiBuilder().Log(config);

        var msi = config.OutputMsiPath;
        Assert.Equal("ProductIcon.ico", Tools.Row(msi, "Property", "ARPPRODUCTICON")[1]);
        var shortcuts = Tools.Rows(msi, "Shortcut");
        // Start-menu shortcuts go into a directory named SMF_ plus the folder name with spaces
        // turned into underscores. Desktop and startup shortcuts use the standard folder
        // properties.
        Assert.Equal(["SMF_Test_Tools", "DesktopFolder", "StartupFolder", "DesktopFolder"], shortcuts.Select(s => s[1]));
        // Own icons are numbered by the shortcut's 1-based position in the list, giving
        // ShortcutIcon_1 and ShortcutIcon_3, even though both come from the same file.
        Assert.Equal(["ShortcutIcon_1.ico", "ProductIcon.ico", "ShortcutIcon_3.ico", "ProductIcon.ico"], shortcuts.Select(s => s[8]));
        // A shortcut with a Target of its own launches that file rather than the main executable.
        Assert.Equal(["App.exe", "App.exe", "App.exe", "bin_tool.exe"], shortcuts.Select(s => s[3]));
        Assert.All(shortcuts, s => Assert.Equal("Complete", s[4]));
        Assert.Equal("/min", shortcuts[2][5]);
        // The start-menu folder sits under ProgramMenuFolder, and its DefaultDir gives an 8.3
        // short name and the long name separated by |.
        Assert.Equal(["ProgramMenuFolder", "TESTTO~1|Test Tools"], Tools.Row(msi, "Directory", "SMF_Test_Tools")[1..]);
        // Only three Icon rows exist: the product icon once, however many shortcuts fall back to
        // it, plus one for each shortcut with its own icon.
        Assert.Equal(["ProductIcon.ico", "ShortcutIcon_1.ico", "ShortcutIcon_3.ico"], Tools.Rows(msi, "Icon").Select(r => r[0]).Order());

        // Without IconPath the main executable is the product icon.
        config.IconPath = "";
        config.Shortcuts = [];
        new MsiBuilder().Log(config);
        // The icon id takes the .exe extension of the main executable in place of .ico.
        Assert.Equal("ProductIcon.exe", Tools.Row(msi, "Property", "ARPPRODUCTICON")[1]);
    }

    [Fact]
    public void Registry_entries_of_each_value_type_are_written_with_their_prefix()
    {
        using var dir = new TempDir();
        var config = dir.Config();
        // Each entry is named after its value type, so a row's Name shows which type produced it.
        RegistryEntry Entry(RegistryRoot root, RegistryValueType type, string value) =>
            new() { Root = root, SubKey = @"Software\Test", Name = type.ToString(), Value = value, Type = type };
        config.RegistryKeys =
        [
            Entry(RegistryRoot.HKLM, RegistryValueType.String, "text"),
            Entry(RegistryRoot.HKCU, RegistryValueType.ExpandString, "%TEMP%"),
            Entry(RegistryRoot.HKCR, RegistryValueType.MultiString, "a[~]b"),
            Entry(RegistryRoot.HKU, RegistryValueType.DWord, "42"),
            Entry(RegistryRoot.HKCC, RegistryValueType.QWord, "99"),
            Entry(RegistryRoot.HKLM, RegistryValueType.Binary, "0A0B"),
        ];
        // Ids cut to 72 characters keep their counter, so values under one long key stay apart.
        var longKey = @"Software\" + new string('k', 80);
        // Both entries share the root and the 80-character key, so any id built from them runs
        // past the 72-character limit of the Registry column.
        config.RegistryKeys.Add(new() { Root = RegistryRoot.HKLM, SubKey = longKey, Name = "First", Value = "1" });
        config.RegistryKeys.Add(new() { Root = RegistryRoot.HKLM, SubKey = longKey, Name = "Second", Value = "2" });

        new MsiBuilder().Log(config);

        var rows = Tools.Rows(config.OutputMsiPath, "Registry");
        var longRows = rows.Where(r => r[2] == longKey).ToList();
        Assert.Equal(["First", "Second"], longRows.Select(r => r[3]).Order());
        // Both ids are cut to exactly 72 characters yet stay distinct, as the Registry primary key
        // requires.
        Assert.All(longRows, r => Assert.Equal(72, r[0].Length));
        rows = rows.Except(longRows).ToList();
        // Root codes are HKLM 2, HKCU 1, HKCR 0 and HKU 3, and HKCC is also written as 2. Values
        // get a type prefix: none for String, #% for ExpandString, a leading [~] plus [~]
        // separators for MultiString, # for DWord, and #x for QWord and Binary.
        Assert.Equal(["2 text", "1 #%%TEMP%", "0 [~]a[~]b", "3 #42", "2 #x99", "2 #x0A0B"], rows.Select(r => r[1] + " " + r[4]));
        // Every row keeps the backslash key and is attached to the main executable's component,
        // App.exe.
        Assert.All(rows, r => Assert.Equal(("Software\\Test", "App.exe"), (r[2], r[5])));
    }

    [Fact]
    public void NeverOverwrite_permanent_and_overridden_components_and_gac_assemblies()
    {
        using var dir = new TempDir();
        var config = dir.Config();
        // A real assembly is taken from the running runtime, so the build can read its name,
        // version and public key token for the MsiAssembly tables.
        File.Copy(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "System.Runtime.dll"), Path.Combine(config.SourceFolder, "System.Runtime.dll"));
        // Two long paths whose RemoveFile keys share their first 72 characters.
        var longFolder = new string('f', 70);
        dir.File(Path.Combine("src", longFolder, "settings1.ini"));
        dir.File(Path.Combine("src", longFolder, "settings2.ini"));
        config.NeverOverwriteFiles = ["readme.txt", Path.Combine(longFolder, "settings1.ini"), Path.Combine(longFolder, "settings2.ini")];
        config.PermanentFiles = [Path.Combine("bin", "lib.dll")];
        config.ComponentOverrides =
        [
            new() { RelativePath = "System.Runtime.dll", InstallToGac = true, Condition = "VersionNT64" },
            new() { RelativePath = Path.Combine("bin", "x", "deep.txt"), Permanent = true },
        ];

        var log = new MsiBuilder().Log(config);

        var msi = config.OutputMsiPath;
        // Column 3 is Attributes. It is 400 for the never-overwrite file and 272 for both
        // permanent components, whether the flag came from PermanentFiles or from an override's
        // Permanent setting. The GAC assembly gets 256.
        Assert.Equal("400", Tools.Row(msi, "Component", "readme.txt")[3]);
        Assert.Equal("272", Tools.Row(msi, "Component", "bin_lib.dll")[3]);
        Assert.Equal("272", Tools.Row(msi, "Component", "bin_x_deep.txt")[3]);
        // Column 4 carries the override's condition.
        Assert.Equal(["256", "VersionNT64"], Tools.Row(msi, "Component", "System.Runtime.dll")[3..5]);
        // The RemoveFile row for a never-overwrite file is keyed RNO_ plus the file id, and it
        // points at that file's own component and INSTALLDIR.
        Assert.Equal(["RNO_readme.txt", "readme.txt", "readme.txt", "INSTALLDIR", "2"], Tools.Row(msi, "RemoveFile", "RNO_readme.txt"));
        // Each RemoveFile row names its file by the File row's short name, under a key of its own.
        var removeFiles = Tools.Rows(msi, "RemoveFile");
        // Three never-overwrite files give three distinct keys, even though two of them would
        // collide if simply cut to 72 characters.
        Assert.Equal(3, removeFiles.Select(r => r[0]).Distinct().Count());
        // Maps component id to short file name; ToDictionary would throw if two File rows shared a
        // component.
        var fileNames = Tools.Rows(msi, "File").ToDictionary(r => r[1], r => r[2]);
        Assert.All(removeFiles, r => Assert.Equal(fileNames[r[1]], r[2]));
        // The GAC component is tied to the Complete feature, with no manifest or application file.
        Assert.Equal(["System.Runtime.dll", "Complete", "", "", "0"], Tools.Row(msi, "MsiAssembly", "System.Runtime.dll"));
        Assert.Equal(["Culture neutral", "Name System.Runtime", "PublicKeyToken b03f5f7f11d50a3a", "Version 10.0.0.0"],
            Tools.Rows(msi, "MsiAssemblyName").Select(r => r[1] + " " + r[2]).Order());
        Assert.Contains("  Applied 2 component override(s).", log);
        // The build writes the token it read back into the override object, so the caller sees it
        // after Build returns.
        Assert.Equal("b03f5f7f11d50a3a", config.ComponentOverrides[0].AssemblyPublicKeyToken);
    }
}
