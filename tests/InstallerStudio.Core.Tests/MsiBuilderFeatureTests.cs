/*
 * Builds a real MSI through MsiBuilder for each optional feature and reads its tables and streams
 * back through Tools to check the rows written. Each test starts from dir.Config() in its own
 * temporary folder, sets one group of options and runs the build with its log captured. It then
 * compares the custom actions, services, file associations, IIS commands, folders, dialogs,
 * upgrade data, bootstrapper output or step numbering. An entry that cannot be used is skipped
 * with a log line, while prerequisites that share an install order make the build throw before the
 * output folder is created.
 */
using InstallerStudio.Core.Building;
using InstallerStudio.Core.Models;

namespace InstallerStudio.Core.Tests;

/// <summary>
/// The optional build steps through MsiBuilder.Build, and the builder's own rules.
/// </summary>
public class MsiBuilderFeatureTests
{
    [Fact]
    public void Custom_actions_of_each_type_get_their_rows_flags_and_sequence()
    {
        using var dir = new TempDir();
        var config = dir.Config();
        var exe = Path.Combine(config.SourceFolder, "App.exe");
        // Bad, a DllFunction with no Target, is the one action expected to be skipped, so it has
        // no row below.
        config.CustomActions =
        [
            new() { Name = "Ps", Type = CustomActionType.PowerShellScript, Source = "Write-Host hi", Execution = CustomActionExecution.Deferred, Timing = CustomActionTiming.AfterInstallFiles },
            new() { Name = "Vb", Type = CustomActionType.VBScript, Source = "MsgBox 1", Timing = CustomActionTiming.BeforeInstallFinalize },
            new() { Name = "Js", Type = CustomActionType.JScript, Source = "var a;", Condition = "A OR B", Timing = CustomActionTiming.OnUninstallBeforeRemoveFiles },
            new() { Name = "Exe", Type = CustomActionType.ExeFile, Source = exe, Target = "/q", Execution = CustomActionExecution.Commit, ContinueOnError = true },
            new() { Name = "Cmd", Type = CustomActionType.ExeCommand, Source = "[SystemFolder]cmd.exe", Target = "/c echo", Execution = CustomActionExecution.Rollback },
            new() { Name = "Dll", Type = CustomActionType.DllFunction, Source = exe, Target = "Entry", Sequence = 4500 },
            new() { Name = "SetP", Type = CustomActionType.SetProperty, Source = "MYPROP", Target = "[INSTALLDIR]" },
            new() { Name = "SetD", Type = CustomActionType.DirectorySet, Source = "INSTALLDIR", Target = @"C:\X" },
            new() { Name = "Bad", Type = CustomActionType.DllFunction, Source = exe },
            new() { Name = "Early", Type = CustomActionType.SetProperty, Source = "EARLY", Target = "1", Timing = CustomActionTiming.BeforeInstallFiles },
        ];

        var log = new MsiBuilder().Log(config);

        var msi = config.OutputMsiPath;
        var types = Tools.Rows(msi, "CustomAction").ToDictionary(r => r[0], r => r[1]);
        // Each type value is a sum of Windows Installer bits. Ps is 50 (run an exe named by a
        // property) + 1024 (deferred) + 2048 (no impersonation) = 3122. Exe is 2 (exe stored in
        // Binary) + 64 (continue on error) + 512 (commit) + 1024 + 2048 = 3650. Cmd is 50 + 256
        // (rollback) + 1024 + 2048 = 3378. 51 sets a property and 35 sets a directory.
        Assert.Equal(new Dictionary<string, string>
        {
            ["Ps_Cmd"] = "51", ["Ps"] = "3122", ["Vb"] = "6", ["Js"] = "5", ["Exe"] = "3650",
            ["Cmd_Cmd"] = "51", ["Cmd"] = "3378", ["Dll"] = "1", ["SetP"] = "51", ["SetD"] = "35", ["Early"] = "51",
        }, types);
        // Only the setter holds PowerShell's command line; the exe row would append its Target.
        Assert.Equal(["Ps", "3122", "Ps_Cmd", ""], Tools.Row(msi, "CustomAction", "Ps"));
        // Each timing counts its own slots, so ten earlier actions do not push Early onto InstallFiles.
        var sequence = Tools.Rows(msi, "InstallExecuteSequence").ToDictionary(r => r[0], r => r[1] + "|" + r[2]);
        // AfterInstallFiles follows InstallFiles at 4000, with the setter at 4005 and the action
        // at 4006. BeforeInstallFinalize goes just before 6600, and the uninstall timing goes just
        // before RemoveFiles at 3500 and adds REMOVE="ALL" to the bracketed user condition. The
        // explicit Sequence 4500 is kept, and Early takes 3990.
        Assert.Equal(["|4005", "|4006", "|6590", "(A OR B) AND REMOVE=\"ALL\"|3490", "|4500", "|3990"],
            new[] { "Ps_Cmd", "Ps", "Vb", "Js", "Dll", "Early" }.Select(a => sequence[a]));
        // Exe and script sources are stored as Binary streams named CA_ plus the action name.
        Assert.Equal("MZ app", Tools.Run("msiinfo", "extract", msi, "Binary.CA_Exe"));
        Assert.Equal("MsgBox 1", Tools.Run("msiinfo", "extract", msi, "Binary.CA_Vb"));
        Assert.Contains("  CustomAction: 'Vb' (VBScript, Immediate, seq 6590)", log);
        // The skipped action is counted in a warning; it does not stop the build.
        Assert.Contains("  WARNING: 1 custom action(s) skipped due to validation or packaging errors.", log);
    }

    [Fact]
    public void Services_are_installed_and_controlled_from_their_executables_component()
    {
        using var dir = new TempDir();
        var config = dir.Config();
        // The second service points at nope.exe, which is expected to match no packaged file, so
        // only one ServiceInstall row results.
        config.Services =
        [
            new() { Name = "Test Service", ServiceName = "TestSvc", DisplayName = "Test", ExecutablePath = Path.Combine("bin", "lib.dll"), Account = ServiceAccount.LocalService, Dependencies = "Tcpip; ;RpcSs", WaitTimeout = 30 },
            new() { ServiceName = "Missing", ExecutablePath = "nope.exe" },
        ];

        new MsiBuilder().Log(config);

        // The row id is SI_ plus Name with spaces turned into underscores. 16 is an own-process
        // service, 2 is automatic start and 1 is normal error control. The dependency list drops
        // the blank entry and ends each name with [~], and the service is tied to the component of
        // bin/lib.dll.
        Assert.Equal(["SI_Test_Service", "TestSvc", "Test", "16", "2", "1", "", "Tcpip[~]RpcSs[~]", @"NT AUTHORITY\LocalService", "", "", "bin_lib.dll", ""],
            Tools.Rows(config.OutputMsiPath, "ServiceInstall").Single());
        // 161 is 1 (start on install) + 32 (stop on uninstall) + 128 (delete on uninstall), and
        // the 1 that follows makes the installer wait for the action.
        Assert.Equal(["SC_Test_Service", "TestSvc", "161", "", "1", "bin_lib.dll"], Tools.Rows(config.OutputMsiPath, "ServiceControl").Single());
    }

    [Fact]
    public void File_associations_register_prog_id_extension_verbs_and_mime_type()
    {
        using var dir = new TempDir();
        var config = dir.Config();
        // The blank verb should be dropped, so print is numbered 2. The second association has no
        // leading dot and no verbs, and the third reuses the first ProgId.
        config.FileAssociations =
        [
            new() { Name = "Test Doc", Extension = ".tdoc", ProgId = "Test.Doc", ExecutablePath = "App.exe", ContentType = "application/x-tdoc", IconPath = dir.File("doc.ico"), IconIndex = 1,
                    Verbs = [new() { Verb = "open", Command = "&Open", Arguments = "\"%1\"" }, new() { Verb = "" }, new() { Verb = "print", Command = "&Print" }] },
            new() { Extension = "plain", ProgId = "Test.Plain", ExecutablePath = "App.exe" },
            new() { Extension = "tdoc2", ProgId = "Test.Doc", ExecutablePath = "App.exe" },
        ];

        new MsiBuilder().Log(config);

        var msi = config.OutputMsiPath;
        Assert.Equal(["Test.Doc", "", "", "", "FA_Test_Doc.ico", "1"], Tools.Row(msi, "ProgId", "Test.Doc"));
        // The extension loses its leading dot and is attached to the Complete feature.
        Assert.Equal(["tdoc", "App.exe", "Test.Doc", "application/x-tdoc", "Complete"], Tools.Row(msi, "Extension", "tdoc"));
        // A ProgId shared by two extensions is written once.
        Assert.Equal(2, Tools.Rows(msi, "ProgId").Count);
        Assert.Equal("Test.Doc", Tools.Row(msi, "Extension", "tdoc2")[2]);
        Assert.Equal(["application/x-tdoc", "tdoc", ""], Tools.Rows(msi, "MIME").Single());
        // An association with no verbs gets a default open verb with &Open and "%1", and each
        // extension numbers its verbs from 1.
        Assert.Equal(["tdoc open 1 &Open \"%1\"", "tdoc print 2 &Print ", "plain open 1 &Open \"%1\"", "tdoc2 open 1 &Open \"%1\""],
            Tools.Rows(msi, "Verb").Select(r => string.Join(" ", r)));
    }

    [Fact]
    public void Iis_sites_become_appcmd_actions_for_pool_site_bindings_apps_and_removal()
    {
        using var dir = new TempDir();
        var config = dir.Config();
        // The custom identity's password contains brackets. NoBindings has no bindings and must be
        // skipped, and Other names its pool in different case, so pool names match without regard
        // to case.
        config.IisSites =
        [
            new() { Name = "Web", SiteName = "Test Site", AppPoolName = "TestPool", PhysicalPath = "[INSTALLDIR]web", Identity = IisAppPoolIdentity.Custom, CustomAccountName = "svc", CustomAccountPassword = "p[w]",
                    Bindings = [new() { Port = 8080, HostName = "test.local" }, new() { Protocol = "https", IpAddress = "", Port = 443 }, new() { IpAddress = "[::1]", Port = 81 }],
                    WebApplications = [new() { VirtualPath = "api", PhysicalPath = "[INSTALLDIR]api" }] },
            new() { Name = "NoBindings", SiteName = "S", AppPoolName = "P" },
            new() { Name = "Other", SiteName = "Other Site", AppPoolName = "testpool", Bindings = [new() { Port = 8081 }] },
        ];

        var log = new MsiBuilder().Log(config);

        var actions = Tools.Rows(config.OutputMsiPath, "CustomAction").ToDictionary(r => r[0], r => r[3]);
        const string appcmd = @"[SystemFolder]inetsrv\appcmd.exe ";
        // Brackets that are not a property reference are escaped in the formatted text; the
        // password's pair is hidden from the installer's log.
        Assert.Equal(appcmd + "set apppool /apppool.name:\"TestPool\" /processModel.identityType:\"SpecificUser\" /processModel.userName:\"svc\" /processModel.password:\"p[\\[]w[\\]]\"", actions["IIS_Web_PoolIdent_Set"]);
        // 8192 is the hide-target bit, added to 51 for the setter and to 3122 for the deferred
        // action. MsiHiddenProperties names the property that carries the command line.
        Assert.Equal(["8243", "11314"], new[] { "IIS_Web_PoolIdent_Set", "IIS_Web_PoolIdent" }.Select(a => Tools.Row(config.OutputMsiPath, "CustomAction", a)[1]));
        Assert.Equal("IIS_Web_PoolIdent", Tools.Row(config.OutputMsiPath, "Property", "MsiHiddenProperties")[1]);
        // Each binding becomes protocol/ip:port:host, and the bindings are joined with commas. The
        // first binding, with no IpAddress given, shows *, the empty one stays empty, and the IPv6
        // brackets are escaped.
        Assert.Equal(appcmd + "add site /name:\"Test Site\" /bindings:\"http/*:8080:test.local,https/:443:,http/[\\[]::1[\\]]:81:\" /physicalPath:\"[INSTALLDIR]web\"", actions["IIS_Web_CreateSite_Set"]);
        // [path='/'] is not a property reference, so its brackets are escaped too.
        Assert.Equal(appcmd + "set site /site.name:\"Test Site\" /[\\[]path='/'[\\]].applicationPool:\"TestPool\"", actions["IIS_Web_SetPool_Set"]);
        Assert.Equal(appcmd + "add app /site.name:\"Test Site\" /path:\"/api\" /physicalPath:\"[INSTALLDIR]api\" /applicationPool:\"TestPool\"", actions["IIS_Web_App0_api_Set"]);
        Assert.Equal(appcmd + "delete apppool \"TestPool\"", actions["IIS_Web_DelPool_Set"]);
        // No pool options are set, so no PoolOpts action is written.
        Assert.DoesNotContain("IIS_Web_PoolOpts_Set", actions.Keys);
        // The second site shares the first one's pool, which is created and removed once.
        Assert.DoesNotContain("IIS_Other_CreatePool", actions.Keys);
        Assert.DoesNotContain("IIS_Other_DelPool", actions.Keys);
        // The deferred action reads its command from a property of the same name, which its _Set
        // action fills, and it runs as type 3122 like the other deferred commands.
        Assert.Equal(["IIS_Web_CreatePool", "3122", "IIS_Web_CreatePool", ""], Tools.Row(config.OutputMsiPath, "CustomAction", "IIS_Web_CreatePool"));
        // Adds run on the first install only, not again on a repair or modify.
        Assert.Equal("NOT Installed", Tools.Row(config.OutputMsiPath, "InstallExecuteSequence", "IIS_Web_CreatePool")[1]);
        // The pool is deleted only on full removal, at 3473, which is ahead of RemoveFiles at
        // 3500.
        Assert.Equal(["REMOVE=\"ALL\"", "3473"], Tools.Row(config.OutputMsiPath, "InstallExecuteSequence", "IIS_Web_DelPool")[1..]);
        Assert.Contains("  WARNING: Skipping IIS entry 'NoBindings' — at least one binding is required.", log);
    }

    [Fact]
    public void Folders_on_each_root_get_directories_components_permissions_and_removal()
    {
        using var dir = new TempDir();
        var config = dir.Config();
        config.Folders =
        [
            new() { Name = "Data", Root = WellKnownRoot.CommonAppData, SubPath = @"Test\Data", RemoveOnUninstall = true,
                    Permissions = [new() { Account = "Users", Permission = FolderPermissionLevel.Modify }, new() { Account = " users", Permission = FolderPermissionLevel.FullControl }, new() { Account = @"NT AUTHORITY\SYSTEM", Permission = FolderPermissionLevel.Read, Inherit = false }] },
            new() { Name = "Logs", Root = WellKnownRoot.InstallDir, SubPath = "logs" },
            new() { Name = "Menu", Root = WellKnownRoot.ProgramMenu },
            new() { Name = "Desk", Root = WellKnownRoot.Desktop, SubPath = "d" },
            new() { Name = "Tmp", Root = WellKnownRoot.Temp, SubPath = "t" },
            new() { Name = "Win", Root = WellKnownRoot.Windows, SubPath = "w" },
            new() { Name = "Sys", Root = WellKnownRoot.System, SubPath = "s" },
            new() { Name = "Custom", Root = WellKnownRoot.CustomPath, CustomPath = @"D:\Test", SubPath = "c" },
            new() { Name = "Deep", Root = WellKnownRoot.CommonAppData, SubPath = @"logs\archive\logs" },
        ];

        new MsiBuilder().Log(config);

        var msi = config.OutputMsiPath;
        var parents = Tools.Rows(msi, "Directory").ToDictionary(r => r[0], r => r[1]);
        // Each root maps to its standard folder property, InstallDir maps to INSTALLDIR, and a
        // custom path gets a CDIR_ directory of its own.
        Assert.Equal(["CommonAppDataFolder", "INSTALLDIR", "ProgramMenuFolder", "DesktopFolder", "TempFolder", "WindowsFolder", "SystemFolder", "CDIR_Custom"],
            new[] { "FD_Data_Test", "FD_Logs_logs", "FD_Menu", "FD_Desk_d", "FD_Tmp_t", "FD_Win_w", "FD_Sys_s", "FD_Custom_c" }.Select(d => parents[d]));
        Assert.Equal("FD_Data_Test", parents["FD_Data_Test_Data"]);
        // A segment name repeated deeper down is a folder of its own.
        Assert.Equal(["FD_Deep_logs", "FD_Deep_logs_archive"], new[] { "FD_Deep_logs_archive", "FD_Deep_logs_archive_logs" }.Select(d => parents[d]));
        // A folder's component sits in the deepest directory of its path.
        Assert.Equal("FD_Deep_logs_archive_logs", Tools.Row(msi, "Component", "FD_Deep_Comp")[2]);
        // Each of the nine folders gets one CreateFolder row.
        Assert.Equal(9, Tools.Rows(msi, "CreateFolder").Count);
        // 256 is the 64-bit component bit.
        Assert.Equal(["FD_Data_Test_Data", "256"], Tools.Row(msi, "Component", "FD_Data_Comp")[2..4]);
        Assert.Equal(["RF_Data", "FD_Data_Comp", "", "FD_Data_Test_Data", "3"], Tools.Row(msi, "RemoveFile", "RF_Data"));
        // OICI passes the Users rule on to subfolders and files. The SYSTEM rule has no such flags
        // because Inherit is false.
        Assert.Equal(["D:(A;OICI;FA;;;BU)", "D:(A;;FR;;;SY)"], Tools.Rows(msi, "MsiLockPermissionsEx").Select(r => r[3]));
        // The custom root's path reaches its directory through a property of the same name.
        Assert.Equal(@"D:\Test", Tools.Row(msi, "Property", "CDIR_Custom")[1]);
    }

    [Fact]
    public void Licence_page_bitmaps_and_fonts_reach_the_dialog_tables()
    {
        using var dir = new TempDir();
        var config = dir.Config();
        config.LicenseRtfPath = dir.File("licence.rtf", @"{\rtf1 Licence text}");
        config.BannerBitmapPath = dir.File("banner.bmp", "BM banner");
        config.DialogBitmapPath = dir.File("dialog.bmp", "BM dialog");
        config.InstallerFontTitle = "Title Font";
        config.InstallerFontBody = "Body Font";

        new MsiBuilder().Log(config);

        var msi = config.OutputMsiPath;
        var controls = Tools.Rows(msi, "Control");
        // Column 9 of the Control table is the control's text, which for the licence control holds
        // the RTF itself.
        Assert.Equal(@"{\rtf1 Licence text}", controls.Single(c => c[0] == "LicenseAgreementDlg" && c[1] == "LicenseText")[9]);
        Assert.Contains(controls, c => c[0] == "WelcomeDlg" && c[9] == "dlgbmp");
        Assert.Contains(controls, c => c[0] == "InstallDirDlg" && c[9] == "bannrbmp");
        // The bitmaps are stored as the Binary streams bannrbmp and dlgbmp, which the dialogs'
        // controls name.
        Assert.Equal("BM banner", Tools.Run("msiinfo", "extract", msi, "Binary.bannrbmp"));
        Assert.Equal("BM dialog", Tools.Run("msiinfo", "extract", msi, "Binary.dlgbmp"));
        // The agreement property starts as No.
        Assert.Equal("No", Tools.Row(msi, "Property", "IAgree")[1]);
        // DlgFont8 uses the body font at size 8, and another style uses the title font.
        Assert.Equal(["Body Font", "8"], Tools.Row(msi, "TextStyle", "DlgFont8")[1..3]);
        Assert.Contains(Tools.Rows(msi, "TextStyle"), r => r[1] == "Title Font");
        // Cancel during progress ends the install only after Yes in the confirmation dialog.
        var events = Tools.Rows(msi, "ControlEvent");
        Assert.Equal("CancelConfirmed", events.Single(e => e[0] == "ProgressDlg" && e[2] == "EndDialog")[4]);
        Assert.Contains(events, e => e[0] == "CancelDlg" && e[1] == "Yes" && e[2] == "[CancelConfirmed]");
    }

    [Fact]
    public void Upgrade_launch_condition_error_validation_and_summary_information()
    {
        using var dir = new TempDir();
        var config = dir.Config();
        config.UpgradeCode = "{11111111-2222-3333-4444-555555555555}";
        // Text outside the package's code page (Windows-1252) is stored with '?' in its place.
        (config.Manufacturer, config.ProductName) = ("Café ✓ Co", "Пример App");

        new MsiBuilder().Log(config);

        var msi = config.OutputMsiPath;
        Assert.Equal(["{11111111-2222-3333-4444-555555555555}\t0.0.0.0\t2.0.0.0\t\t256\t\tOLDPRODUCTSFOUND", "{11111111-2222-3333-4444-555555555555}\t2.0.0.0\t\t\t258\t\tNEWPRODUCTSFOUND"],
            Tools.Rows(msi, "Upgrade").Select(r => string.Join("\t", r)).Order());
        // The install is blocked when that same-or-newer check found a product.
        Assert.Equal("NOT NEWPRODUCTSFOUND", Tools.Rows(msi, "LaunchCondition").Single()[0]);
        // FindRelatedProducts runs at 25 in the UI sequence, which is early enough for the launch
        // condition to see NEWPRODUCTSFOUND.
        Assert.Equal(["FindRelatedProducts", "", "25"], Tools.Row(msi, "InstallUISequence", "FindRelatedProducts"));
        // The Error table is expected to hold 68 messages, so adding or removing one changes this
        // count.
        Assert.Equal(68, Tools.Rows(msi, "Error").Count);
        Assert.Contains(Tools.Rows(msi, "_Validation"), r => r[0] == "File" && r[1] == "Sequence");
        Assert.Equal(config.UpgradeCode, Tools.Row(msi, "Property", "UpgradeCode")[1]);
        Assert.Equal("Café ? Co", Tools.Row(msi, "Property", "Manufacturer")[1]);
        Assert.Equal("?????? App", Tools.Row(msi, "Property", "ProductName")[1]);
        var summary = Tools.Run("msiinfo", "suminfo", msi);
        Assert.Contains("Title: ?????? App Installer", summary);
        // The template names the platform, x64 or Intel, with language 1033.
        Assert.Contains("Template: x64;1033", summary);
        // Source 2 marks compressed files. With RequireAdministrator off, 8 (no elevation needed)
        // is added, giving 10.
        Assert.Contains("Source: 2 ", summary);
        // ALLUSERS 1 makes this a per-machine install.
        Assert.Equal("1", Tools.Row(msi, "Property", "ALLUSERS")[1]);

        (config.IsX64, config.RequireAdministrator) = (false, false);
        new MsiBuilder().Log(config);
        summary = Tools.Run("msiinfo", "suminfo", msi);
        Assert.Contains("Template: Intel;1033", summary);
        Assert.Contains("Source: 10 ", summary);
    }

    [Fact]
    public void Prerequisites_give_a_setup_exe_and_a_shared_install_order_fails_before_any_file()
    {
        using var dir = new TempDir();
        var config = dir.Config();
        // Turning on the bootstrapper with prerequisites adds a thirteenth step.
        config.GenerateBootstrapper = true;
        config.Prerequisites = [new() { DisplayName = "Runtime", InstallOrder = 1 }, new() { DisplayName = "Redist", InstallOrder = 2 }];

        var log = new MsiBuilder().Log(config);

        Assert.True(File.Exists(Path.Combine(dir.Path, "out", "setup.exe")));
        Assert.Contains("Step 13/13: Generating bootstrapper setup.exe...", log);

        using var other = new TempDir();
        var clash = other.Config();
        clash.GenerateBootstrapper = true;
        clash.Prerequisites = [new() { DisplayName = "Runtime", InstallOrder = 1 }, new() { DisplayName = "Redist", InstallOrder = 1 }];
        // Both prerequisites claim install order 1, so the build throws before it writes anything,
        // and no out folder exists afterwards.
        var ex = Assert.Throws<InvalidOperationException>(() => new MsiBuilder().Log(clash));
        Assert.Contains("Install order 1 is assigned to multiple prerequisites — 'Runtime' and 'Redist'", ex.Message);
        Assert.False(Directory.Exists(Path.Combine(other.Path, "out")));
    }

    [Fact]
    public void Steps_are_counted_and_unusable_shortcuts_and_registry_entries_are_skipped()
    {
        using var dir = new TempDir();
        var config = dir.Config();
        // Pointing the main executable at readme.txt gives the shortcut a target that is not an
        // exe.
        config.MainExecutablePath = "readme.txt";
        config.Shortcuts = [new() { Name = "Doc", Location = ShortcutLocation.Desktop }];
        // A whitespace-only SubKey counts as empty.
        config.RegistryKeys = [new() { SubKey = " ", Name = "NoKey", Value = "x" }];

        var log = new MsiBuilder().Log(config);

        var steps = log.Where(l => l.StartsWith("Step ")).ToList();
        // Steps are numbered against the number of steps that run for this config, so adding a
        // step changes the expected total.
        Assert.Equal(14, steps.Count);
        Assert.All(steps, (s, i) => Assert.StartsWith($"Step {i + 1}/14:", s));
        Assert.Contains("  WARNING: Skipping shortcut 'Doc' — resolved target 'readme.txt' is not an executable.", log);
        Assert.Contains("  Skipping registry entry 'NoKey': SubKey is empty.", log);
        Assert.Empty(Tools.Rows(config.OutputMsiPath, "Shortcut"));
        Assert.Empty(Tools.Rows(config.OutputMsiPath, "Registry"));
    }
}
