/*
 * Drives the native layers beneath MsiBuilder directly. MsiDatabase writes tables, rows, streams
 * and summary information; RegistryManager works over a raw database handle opened with the Msi
 * P/Invoke calls; CabCompressor writes data.cab. Each test creates its package or cabinet in a
 * TempDir, commits or closes it, and then inspects it with msiinfo or gcab through Tools. The
 * MsiDatabase tests also pin down which misuse raises which exception type.
 */
using InstallerStudio.Core.Building;
using InstallerStudio.Core.Components;
using InstallerStudio.Core.Database;
using InstallerStudio.Core.Models;
using InstallerStudio.Core.Native;
using InstallerStudio.Core.Scanning;

namespace InstallerStudio.Core.Tests;

/// <summary>
/// MsiDatabase and RegistryManager over the msi.dll stand-in, and CabCompressor over the
/// cabinet.dll stand-in, read back with msitools and gcab.
/// </summary>
public class NativeTests
{
    /// <summary>
    /// This Property schema is shared by both MsiDatabase tests, and the column names passed with
    /// it to CreateTable set how many values InsertRow accepts.
    /// </summary>
    private const string PropertySql = "CREATE TABLE `Property` (`Property` CHAR(72) NOT NULL, `Value` CHAR(255) PRIMARY KEY `Property`)";

    [Fact]
    public void MsiDatabase_writes_tables_rows_streams_and_summary_information()
    {
        using var dir = new TempDir();
        var msi = Path.Combine(dir.Path, "t.msi");
        var payload = dir.File("payload.bin", "stream bytes");
        // Writing a file at the path first checks that Create replaces it, since only the three
        // new Property rows are read back.
        File.WriteAllText(msi, "an older file");

        using (var db = new MsiDatabase())
        {
            db.Create(msi);
            db.CreateTable("Property", PropertySql, "Property", "Value");
            db.CreateTable("Binary", "CREATE TABLE `Binary` (`Name` CHAR(72) NOT NULL, `Data` OBJECT NOT NULL PRIMARY KEY `Name`)", "Name", "Data");
            // All four sequence tables are created first because AddStandardSequences writes rows
            // into them.
            db.CreateTable("InstallExecuteSequence", "CREATE TABLE `InstallExecuteSequence` (`Action` CHAR(72) NOT NULL, `Condition` CHAR(255), `Sequence` SHORT PRIMARY KEY `Action`)", "Action", "Condition", "Sequence");
            foreach (var t in new[] { "InstallUISequence", "AdminExecuteSequence", "AdminUISequence" })
                db.CreateTable(t, $"CREATE TABLE `{t}` (`Action` CHAR(72) NOT NULL, `Condition` CHAR(255), `Sequence` SHORT PRIMARY KEY `Action`)", "Action", "Condition", "Sequence");
            db.InsertRow("Property", "Name", "Value");
            // A null value becomes an empty column, seen as the empty second field of the Empty
            // row.
            db.InsertRow("Property", "Empty", null!);
            // ExecuteQuery binds its extra arguments to the ? markers in order.
            db.ExecuteQuery("INSERT INTO `Property` (`Property`, `Value`) VALUES (?, ?)", "Bound", "42");
            // Column index 1 is Data, which is filled from the file; the stream then appears as
            // Binary.Blob, the table name joined to the row key.
            db.InsertRowWithStream("Binary", 1, "Blob", payload);
            // This adds a bare stream with no table row, the form an embedded cabinet takes.
            db.EmbedStream("data.cab", payload);
            db.AddStandardSequences();
            db.WriteSummaryInfo("Title", isX64: true, requireElevation: true);
            // Commit runs before the using block disposes the database, so msiinfo below reads
            // committed data.
            db.Commit();
        }

        Assert.Equal(["Name\tValue", "Empty\t", "Bound\t42"], Tools.Rows(msi, "Property").Select(r => string.Join("\t", r)));
        // Standard actions carry fixed numbers, such as 6600 for InstallFinalize and 500 for
        // CCPSearch with its CCP_TEST condition, and the admin execute sequence gets eight
        // actions.
        Assert.Equal(["InstallFinalize", "", "6600"], Tools.Row(msi, "InstallExecuteSequence", "InstallFinalize"));
        Assert.Equal(["CCPSearch", "CCP_TEST", "500"], Tools.Row(msi, "InstallExecuteSequence", "CCPSearch"));
        Assert.Equal(8, Tools.Rows(msi, "AdminExecuteSequence").Count);
        var streams = Tools.Run("msiinfo", "streams", msi);
        Assert.Contains("data.cab", streams);
        Assert.Contains("Binary.Blob", streams);
        Assert.Equal("stream bytes", Tools.Run("msiinfo", "extract", msi, "Binary.Blob"));
        var summary = Tools.Run("msiinfo", "suminfo", msi);
        Assert.Contains("Title: Title", summary);
        // isX64 shows as the x64 platform in Template, with language 1033.
        Assert.Contains("Template: x64;1033", summary);
        Assert.Contains("Source: 2 ", summary);
        // The revision number is a fresh braced GUID in uppercase hex.
        Assert.Matches(@"Revision number \(UUID\): \{[0-9A-F-]{36}\}", summary);
    }

    [Fact]
    public void MsiDatabase_refuses_bad_inserts_duplicate_tables_and_missing_stream_files()
    {
        using var dir = new TempDir();
        using var db = new MsiDatabase();
        db.Create(Path.Combine(dir.Path, "t.msi"));
        db.CreateTable("Property", PropertySql, "Property", "Value");

        // Too few values raises ArgumentException. An unknown table or a second CreateTable of the
        // same name raises InvalidOperationException, and a missing stream file raises
        // FileNotFoundException.
        Assert.Throws<ArgumentException>(() => db.InsertRow("Property", "only one"));
        Assert.Throws<InvalidOperationException>(() => db.InsertRow("Nope", "a", "b"));
        Assert.Throws<InvalidOperationException>(() => db.CreateTable("Property", PropertySql, "Property", "Value"));
        Assert.Throws<FileNotFoundException>(() => db.EmbedStream("x", Path.Combine(dir.Path, "missing.bin")));
        db.InsertRow("Property", "A", "1");
        // A duplicate primary key is caught only by the Windows Installer call and surfaces as a
        // plain Exception naming MsiViewExecute; Assert.Throws requires that exact type.
        var duplicate = Assert.Throws<Exception>(() => db.InsertRow("Property", "A", "2"));
        Assert.StartsWith("MsiViewExecute failed", duplicate.Message);
    }

    [Fact]
    public void RegistryManager_writes_a_row_per_entry_with_mapped_root_and_type()
    {
        using var dir = new TempDir();
        var msi = Path.Combine(dir.Path, "r.msi");
        // The database and its Registry table are made through the raw P/Invoke calls, so
        // RegistryManager is given nothing but a handle. MsiHandle closes each handle when its
        // using ends.
        Assert.Equal(Msi.ERROR_SUCCESS, Msi.MsiOpenDatabase(msi, Msi.MSIDBOPEN_CREATE, out var handle));
        using (new MsiHandle(handle))
        {
            Assert.Equal(Msi.ERROR_SUCCESS, Msi.MsiDatabaseOpenView(handle,
                "CREATE TABLE `Registry` (`Registry` CHAR(72) NOT NULL, `Root` LONG NOT NULL, `Key` CHAR(255) NOT NULL, `Name` CHAR(255), `Value` CHAR(255), `Component_` CHAR(72) NOT NULL, `ValueType` SHORT PRIMARY KEY `Registry`)",
                out var view));
            using (new MsiHandle(view))
                Assert.Equal(Msi.ERROR_SUCCESS, Msi.MsiViewExecute(view, 0));

            var project = new Project
            {
                RegistryKeys =
                [
                    new() { Root = RegistryRoot.HKCU, SubKey = @"Software\Co", Name = "", Value = "v", Type = RegistryValueType.String },
                    new() { Root = RegistryRoot.HKLM, SubKey = "Software/Co", Name = "Count", Value = "7", Type = RegistryValueType.DWord },
                    // Values under one long key get identifiers of their own.
                    new() { Root = RegistryRoot.HKU, SubKey = new string('k', 80), Name = "A", Value = "a" },
                    new() { Root = RegistryRoot.HKU, SubKey = new string('k', 80), Name = "B", Value = "b" },
                ],
            };
            // Main is the component every row is attached to. Adding the same entries a second
            // time throws InvalidOperationException.
            new RegistryManager(handle).AddRegistryEntries(project, "Main");
            Assert.Throws<InvalidOperationException>(() => new RegistryManager(handle).AddRegistryEntries(project, "Main"));
            Assert.Equal(Msi.ERROR_SUCCESS, Msi.MsiDatabaseCommit(handle));
        }

        // Ids join root, key and name with underscores, turning both \ and / into _ and writing an
        // empty name as _default_, while the Key column keeps the key as given. HKCU maps to 1 and
        // HKLM to 2, and the last column holds the value type code, 1 for String and 4 for DWord
        // here.
        Assert.Equal(["HKCU_Software_Co__default_", "1", @"Software\Co", "", "v", "Main", "1"], Tools.Row(msi, "Registry", "HKCU_Software_Co__default_"));
        Assert.Equal(["HKLM_Software_Co_Count", "2", "Software/Co", "Count", "7", "Main", "4"], Tools.Row(msi, "Registry", "HKLM_Software_Co_Count"));
        // Both HKU values under the same 80-character key are written with root 3, so their ids
        // did not collide.
        Assert.Equal(["3 A", "3 B"], Tools.Rows(msi, "Registry").Where(r => r[0].StartsWith("HKU_")).Select(r => r[1] + " " + r[3]).Order());
        // A zero handle is refused by the constructor.
        Assert.Throws<ArgumentNullException>(() => new RegistryManager(0));
    }

    [Theory]
    [InlineData(CompressionLevel.None)]
    [InlineData(CompressionLevel.Low)]
    [InlineData(CompressionLevel.Medium)]
    [InlineData(CompressionLevel.High)]
    public void CreateCab_stores_every_file_under_its_id_beside_the_msi(CompressionLevel level)
    {
        using var dir = new TempDir();
        // 18 characters repeated 5000 times gives 90000 bytes, the size gcab lists for a.txt.
        var content = string.Concat(Enumerable.Repeat("compressible text ", 5000));
        var files = new List<FileEntry>
        {
            new() { SourcePath = dir.File("src/a.txt", content), FileId = "a.txt" },
            new() { SourcePath = dir.File("src/sub/b.bin", "b"), FileId = "sub_b.bin" },
        };

        // The cabinet is written as data.cab in the folder of the msi path; the msi itself does
        // not have to exist.
        new CabCompressor().CreateCab(files, Path.Combine(dir.Path, "x.msi"), level);

        var cab = Path.Combine(dir.Path, "data.cab");
        var listing = Tools.Run("gcab", "-l", cab);
        // Entries are stored under their FileId, so sub/b.bin appears flat as sub_b.bin.
        Assert.Matches(@"a\.txt\s+90000\s", listing);
        Assert.Matches(@"sub_b\.bin\s+1\s", listing);
        Tools.Run("gcab", "-x", "-C", Path.Combine(dir.Path, "x"), cab);
        Assert.Equal(content, File.ReadAllText(Path.Combine(dir.Path, "x", "a.txt")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(dir.Path, "x", "sub_b.bin")));
        // Only with CompressionLevel.None is the cabinet larger than the 90000 bytes of a.txt,
        // because every other level compresses the repeated text below that.
        Assert.Equal(level == CompressionLevel.None, new FileInfo(cab).Length > 90000);
    }

    [Fact]
    public void CreateCab_throws_for_a_file_that_vanished_after_the_scan()
    {
        using var dir = new TempDir();
        var files = new List<FileEntry> { new() { SourcePath = Path.Combine(dir.Path, "gone.txt"), FileId = "gone.txt" } };

        // The missing source file surfaces as a plain Exception from the FCIAddFile step.
        var ex = Assert.Throws<Exception>(() => new CabCompressor().CreateCab(files, Path.Combine(dir.Path, "x.msi")));
        Assert.StartsWith("FCIAddFile failed", ex.Message);
    }
}
