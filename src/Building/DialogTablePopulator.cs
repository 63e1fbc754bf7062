/*
 * Builds the Windows Installer user interface of an MSI database. CreateTables defines the text,
 * dialog, control, event and list tables, and Populate then fills them with a fixed setup wizard
 * plus the repair, remove, cancel, error and files-in-use dialogs. Populate embeds the optional
 * banner and dialog bitmaps first, because whether each embed succeeded decides which bitmap
 * controls and text styles the later dialogs get. Every dialog is then written through the two row
 * helpers Ctrl and Event. Dialogs, controls and Binary rows refer to one another only by name
 * strings, so a renamed dialog, control or bitmap must be renamed at every place that uses it.
 * Last, Populate writes the sequence rows that pick the first dialog and the three termination
 * dialogs.
 */
using System;
using System.IO;
using InstallerStudio.Core.Database;

namespace InstallerStudio.Core.Building;

/// <summary>
/// All members are static and no field is ever written after initialization, so repeated calls
/// share nothing but the constants below and the decoded default icon.
/// </summary>
public static class DialogTablePopulator
{
    /// <summary>
    /// Size of the standard wizard page. Most dialogs use it, but BrowseDlg is 370 by 255,
    /// CancelDlg is 260 by 85, and ErrorDlg takes DlgH as its width with a height of 105.
    /// </summary>
    private const int DlgW = 370;
    private const int DlgH = 270;

    /// <summary>
    /// Dialog attribute bits. DlgAttrStandard is 7, the sum 1 + 2 + 4 of the three single bits
    /// above it. DlgAttrModeless is 5, that is 1 + 4 without the modal bit, and only ProgressDlg
    /// uses it.
    /// </summary>
    private const int DlgAttrVisible = 1;
    private const int DlgAttrModal = 2;
    private const int DlgAttrMinimize = 4;
    private const int DlgAttrStandard = 7;
    private const int DlgAttrModeless = 5;
    /// <summary>
    /// Used only by ErrorDlg.
    /// </summary>
    private const int DlgAttrError = 65539;

    /// <summary>
    /// Control attribute bits. CtrlDefault is 3 (1 + 2) and CtrlSunkenEnabled is 7 (1 + 2 + 4).
    /// CtrlIndirect is ORed onto those for the controls bound through _BrowseProperty, giving 7 | 8
    /// = 15 and 3 | 8 = 11.
    /// </summary>
    private const int CtrlVisible = 1;
    private const int CtrlEnabled = 2;
    private const int CtrlSunken = 4;
    private const int CtrlIndirect = 8;
    private const int CtrlDefault = 3;
    private const int CtrlSunkenEnabled = 7;
    /// <summary>
    /// CtrlTransparent is used for header texts when no banner was embedded and for text that sits
    /// on the dialog bitmap. CtrlBitmapFixed is used for the page-sized bitmaps and for the error
    /// icon.
    /// </summary>
    private const int CtrlTransparent = 65539;
    /// <summary>
    /// Same value as CtrlDefault; kept separate for the progress bar only.
    /// </summary>
    private const int CtrlProgress = 3;
    private const int CtrlBitmapFixed = 1048579;

    /// <summary>
    /// Header layout: the title spans y 6 to 21 and the subtitle y 23 to 38, both inside the band
    /// that ends at the separator line at y 44. The banner bitmap is drawn with height BannerLineY
    /// so it ends exactly at that line.
    /// </summary>
    private const int BannerTitleX = 15, BannerTitleY = 6, BannerTitleW = 340, BannerTitleH = 15;
    private const int BannerSubX = 15, BannerSubY = 23, BannerSubW = 340, BannerSubH = 15;
    private const int BannerLineY = 44;

    /// <summary>
    /// Content starts under the banner line. Starting at x 20 with width 330 ends at x 350, leaving
    /// the same 20-unit margin on the right of a 370-wide dialog.
    /// </summary>
    private const int ContentX = 20, ContentY = 60, ContentW = 330;

    /// <summary>
    /// BtnY works out to 234 + 9 = 243, so the 17-high buttons span y 243 to 260, inside the
    /// 270-high dialog.
    /// </summary>
    private const int BottomLineY = 234;
    private const int BtnY = BottomLineY + 9;
    private const int BtnW = 56;
    private const int BtnH = 17;
    /// <summary>
    /// Back spans x 180 to 236 and Next 236 to 292, so those two buttons touch. Cancel spans 304 to
    /// 360, leaving a 12-unit gap after Next and 10 units before the right edge at 370.
    /// </summary>
    private const int BtnCancelX = 304;
    private const int BtnNextX = 236;
    private const int BtnBackX = 180;

    /// <summary>
    /// Text positions for the welcome and end pages. Both blocks start at x 135 and end at 135 +
    /// 220 = 355; the title spans y 10 to 70 and the body y 70 to 150.
    /// </summary>
    private const int FpTitleX = 135, FpTitleY = 10, FpTitleW = 220, FpTitleH = 60;
    private const int FpBodyX = 135, FpBodyY = 70, FpBodyW = 220, FpBodyH = 80;

    /// <summary>
    /// Creates the empty UI tables. It must run before Populate, which inserts into every table
    /// created here. Each call passes the table name, the SQL definition and the column names in
    /// SQL order; the object arrays built in the Populate helpers are laid out in that same order.
    /// </summary>
    public static void CreateTables(MsiDatabase database)
    {
        database.CreateTable("TextStyle",
            "CREATE TABLE `TextStyle` (`TextStyle` CHAR(72) NOT NULL, `FaceName` CHAR(32) NOT NULL, `Size` SHORT NOT NULL, `Color` LONG, `StyleBits` SHORT PRIMARY KEY `TextStyle`)",
            "TextStyle", "FaceName", "Size", "Color", "StyleBits");

        database.CreateTable("UIText",
            "CREATE TABLE `UIText` (`Key` CHAR(72) NOT NULL, `Text` CHAR(255) PRIMARY KEY `Key`)",
            "Key", "Text");

        database.CreateTable("ActionText",
            "CREATE TABLE `ActionText` (`Action` CHAR(72) NOT NULL, `Description` CHAR(255), `Template` CHAR(255) PRIMARY KEY `Action`)",
            "Action", "Description", "Template");

        // One row per dialog, keyed by the dialog name. The Control_First, Control_Default and
        // Control_Cancel columns name controls of that same dialog, so those names must match rows
        // later added through Ctrl.
        database.CreateTable("Dialog",
            "CREATE TABLE `Dialog` (`Dialog` CHAR(72) NOT NULL, `HCentering` SHORT NOT NULL, `VCentering` SHORT NOT NULL, `Width` SHORT NOT NULL, `Height` SHORT NOT NULL, `Attributes` LONG, `Title` LONGCHAR, `Control_First` CHAR(50) NOT NULL, `Control_Default` CHAR(50), `Control_Cancel` CHAR(50) PRIMARY KEY `Dialog`)",
            "Dialog", "HCentering", "VCentering", "Width", "Height", "Attributes", "Title", "Control_First", "Control_Default", "Control_Cancel");

        // Keyed by dialog and control together, which lets the same control name such as Title,
        // BottomLine or Cancel appear in many dialogs. Control_Next names the next control in the
        // tab order of the same dialog.
        database.CreateTable("Control",
            "CREATE TABLE `Control` (`Dialog_` CHAR(72) NOT NULL, `Control` CHAR(50) NOT NULL, `Type` CHAR(20) NOT NULL, `X` SHORT NOT NULL, `Y` SHORT NOT NULL, `Width` SHORT NOT NULL, `Height` SHORT NOT NULL, `Attributes` LONG, `Property` CHAR(50), `Text` LONGCHAR, `Control_Next` CHAR(50), `Help` CHAR(255) PRIMARY KEY `Dialog_`, `Control`)",
            "Dialog_", "Control", "Type", "X", "Y", "Width", "Height", "Attributes", "Property", "Text", "Control_Next", "Help");

        // The key covers Argument and Condition but not Ordering. That lets one control carry two
        // events of the same name with different arguments, as ProgressDlg's Cancel does with
        // SpawnDialog and EndDialog. Ordering only sets the run order among a control's events.
        database.CreateTable("ControlEvent",
            "CREATE TABLE `ControlEvent` (`Dialog_` CHAR(72) NOT NULL, `Control_` CHAR(50) NOT NULL, `Event` CHAR(50) NOT NULL, `Argument` CHAR(255) NOT NULL, `Condition` CHAR(255), `Ordering` SHORT PRIMARY KEY `Dialog_`, `Control_`, `Event`, `Argument`, `Condition`)",
            "Dialog_", "Control_", "Event", "Argument", "Condition", "Ordering");

        // All four columns form the key, so a control can hold both a Show and a Hide row, or a
        // Disable and an Enable row, each with its own condition.
        database.CreateTable("ControlCondition",
            "CREATE TABLE `ControlCondition` (`Dialog_` CHAR(72) NOT NULL, `Control_` CHAR(50) NOT NULL, `Action` CHAR(50) NOT NULL, `Condition` CHAR(255) NOT NULL PRIMARY KEY `Dialog_`, `Control_`, `Action`, `Condition`)",
            "Dialog_", "Control_", "Action", "Condition");

        database.CreateTable("EventMapping",
            "CREATE TABLE `EventMapping` (`Dialog_` CHAR(72) NOT NULL, `Control_` CHAR(50) NOT NULL, `Event` CHAR(50) NOT NULL, `Attribute` CHAR(50) NOT NULL PRIMARY KEY `Dialog_`, `Control_`, `Event`)",
            "Dialog_", "Control_", "Event", "Attribute");

        // Keyed by property and order, so the two IAgree rows with orders 1 and 2 coexist. X and Y
        // are relative to the RadioButtonGroup control that is bound to the property.
        database.CreateTable("RadioButton",
            "CREATE TABLE `RadioButton` (`Property` CHAR(72) NOT NULL, `Order` SHORT NOT NULL, `Value` CHAR(64) NOT NULL, `X` SHORT NOT NULL, `Y` SHORT NOT NULL, `Width` SHORT NOT NULL, `Height` SHORT NOT NULL, `Text` CHAR(255), `Help` CHAR(255) PRIMARY KEY `Property`, `Order`)",
            "Property", "Order", "Value", "X", "Y", "Width", "Height", "Text", "Help");

        database.CreateTable("ListBox",
            "CREATE TABLE `ListBox` (`Property` CHAR(72) NOT NULL, `Order` SHORT NOT NULL, `Value` CHAR(64) NOT NULL, `Text` CHAR(255) PRIMARY KEY `Property`, `Order`)",
            "Property", "Order", "Value", "Text");
    }

    /// <summary>
    /// Populate writes to the Binary, InstallUISequence and AdminUISequence tables as well, and
    /// CreateTables does not create those three, so they must already exist in the database. log
    /// receives progress lines when it is not null.
    /// </summary>
    public static void Populate(MsiDatabase database, string productName, bool hasEula,
        string? eulaRtfContent = null, string? errorIconPath = null, string? bannerBitmapPath = null,
        string? dialogBitmapPath = null, bool fullPageBitmap = false,
        string? fontTitle = null, string? fontBody = null,
        Action<string>? log = null)
    {
        log?.Invoke("  Populating installer UI dialogs...");

        // Text styles come first because the dialog texts name them inside braces, such as
        // {\VerdanaBold13}.
        PopulateTextStyles(database, fontTitle, fontBody);
        PopulateUIText(database);
        PopulateActionText(database);

        // Each embed returns false when its path is blank or the file is absent. The flags then
        // pick the bitmap controls and header attributes below, so no control ever names a Binary
        // row that was not written.
        bool hasBanner = EmbedBannerBitmap(database, bannerBitmapPath, log);
        bool hasDialogBmp = EmbedDialogBitmap(database, dialogBitmapPath, log);

        // With an EULA, WelcomeDlg goes forward to LicenseAgreementDlg and InstallDirDlg's Back
        // returns there. Without one, both links skip it: Welcome Next goes straight to
        // InstallDirDlg, and InstallDirDlg Back returns to WelcomeDlg.
        string licenseNext = hasEula ? "LicenseAgreementDlg" : "InstallDirDlg";
        string exitPreviousDialog = hasEula ? "LicenseAgreementDlg" : "WelcomeDlg";

        AddWelcomeDialog(database, licenseNext, hasDialogBmp, fullPageBitmap);
        log?.Invoke("    WelcomeDlg");

        if (hasEula)
        {
            // A null EULA text becomes an empty string, so the ScrollableText control still gets a
            // non-null Text value.
            AddLicenseDialog(database, eulaRtfContent ?? "", hasBanner);
            log?.Invoke("    LicenseAgreementDlg");
        }

        // AddInstallDirDialog also adds BrowseDlg, which is why that dialog has no call of its own
        // here.
        AddInstallDirDialog(database, exitPreviousDialog, hasBanner);
        log?.Invoke("    InstallDirDlg");

        AddVerifyReadyDialog(database, hasBanner);
        log?.Invoke("    VerifyReadyDlg");

        AddProgressDialog(database, hasBanner);
        log?.Invoke("    ProgressDlg");

        AddExitDialog(database, hasDialogBmp, fullPageBitmap);
        log?.Invoke("    Exit");

        // The icon is embedded on every run. When no usable custom file is given it falls back to
        // the built-in default, so the ErrorIconData row that ErrorDlg's icon control names is
        // always present.
        EmbedErrorIcon(database, errorIconPath, log);

        log?.Invoke($"    hasDialogBmp={hasDialogBmp} (passed to FatalError, UserExit)");

        // These two and Exit get the same bitmap flags as WelcomeDlg, so all four share one look.
        AddFatalErrorDialog(database, hasDialogBmp, fullPageBitmap, log);
        AddUserExitDialog(database, hasDialogBmp, fullPageBitmap, log);

        // ErrorDlg, CancelDlg and FilesInUse use fixed text and no bitmaps, so they take no flags.
        AddErrorDialog(database);
        AddCancelDialog(database);
        AddFilesInUseDialog(database);
        log?.Invoke("    FilesInUse");

        // The maintenance pages are reached from MaintenanceTypeDlg, which the InstallUISequence
        // row written below shows on an installed product.
        AddMaintenanceTypeDlg(database, hasBanner);
        log?.Invoke("    MaintenanceTypeDlg");

        AddVerifyRepairDlg(database, hasBanner);
        log?.Invoke("    VerifyRepairDlg");

        AddVerifyRemoveDlg(database, hasBanner);
        log?.Invoke("    VerifyRemoveDlg");

        // Sequence rows are written after all dialogs so each Dialog row they name already exists.
        UpdateInstallUISequence(database);
        UpdateAdminUISequence(database);

        // The count matches the dialogs added above, BrowseDlg included. With an EULA that is 12 +
        // 3 = 15; without one it is 11 + 3 = 14.
        int count = (hasEula ? 12 : 11) + 3;
        log?.Invoke($"  {count} dialogs created.");
    }

    /// <summary>
    /// Fills TextStyle with seven named styles. A blank or whitespace font name falls back to a
    /// built-in face. The style names stay fixed whatever font is chosen: with fontTitle set to
    /// "Segoe UI", the VerdanaBold13 row still carries that name but uses the Segoe UI face.
    /// </summary>
    private static void PopulateTextStyles(MsiDatabase db, string? fontTitle = null, string? fontBody = null)
    {
        string body = string.IsNullOrWhiteSpace(fontBody) ? "Tahoma" : fontBody;
        string title = string.IsNullOrWhiteSpace(fontTitle) ? "Verdana" : fontTitle;

        // Columns are name, face, size, color and style bits. Only the two White rows set Color,
        // and only the rows whose names include Bold set StyleBits to 1; every other cell is left
        // null.
        db.InsertRow("TextStyle", new object[] { "DlgFont8",       body,  8,  null, null });
        db.InsertRow("TextStyle", new object[] { "DlgFontBold8",   body,  8,  null, 1 });
        db.InsertRow("TextStyle", new object[] { "DlgFont10",      body,  10, null, null });
        db.InsertRow("TextStyle", new object[] { "VerdanaBold13",  title, 13, null, 1 });
        db.InsertRow("TextStyle", new object[] { "VerdanaBold10",  title, 10, null, 1 });
        db.InsertRow("TextStyle", new object[] { "WhiteBold13",    title, 13, 16777215, 1 });
        db.InsertRow("TextStyle", new object[] { "WhiteBody8",     body,  8,  16777215, null });
    }

    /// <summary>
    /// Writes the fixed UIText strings, keyed by the names in the left column. The TimeRemaining
    /// entry keeps its {[1]} and {[2]} placeholders so they can be filled in when the text is
    /// displayed.
    /// </summary>
    private static void PopulateUIText(MsiDatabase db)
    {
        var entries = new[]
        {
            ("AbsentPath",         "Absent"),
            ("bytes",              "bytes"),
            ("GB",                 "GB"),
            ("KB",                 "KB"),
            ("MB",                 "MB"),
            ("MenuAbsent",         "Entire feature will be unavailable."),
            ("MenuAdvertise",      "Feature will be installed when required."),
            ("MenuAllCD",          "Entire feature will be installed to run from CD."),
            ("MenuAllLocal",       "Entire feature will be installed on local hard drive."),
            ("MenuAllNetwork",     "Entire feature will be installed to run from network."),
            ("MenuCD",             "Will be installed to run from CD."),
            ("MenuLocal",          "Will be installed on local hard drive."),
            ("MenuNetwork",        "Will be installed to run from network."),
            ("ScriptInProgress",   "Gathering required information..."),
            ("SelAbsentAbsent",    "This feature will remain uninstalled."),
            ("SelAbsentAdvertise", "This feature will be set to be installed when required."),
            ("SelAbsentCD",        "This feature will be installed to run from CD."),
            ("SelAbsentLocal",     "This feature will be installed on the local hard drive."),
            ("SelAbsentNetwork",   "This feature will be installed to run from the network."),
            ("SelAdvertiseAbsent",    "This feature will become unavailable."),
            ("SelAdvertiseAdvertise", "Will be installed when required."),
            ("SelAdvertiseCD",        "This feature will be available to run from CD."),
            ("SelAdvertiseLocal",     "This feature will be installed on your local hard drive."),
            ("SelAdvertiseNetwork",   "This feature will be available to run from the network."),
            ("SelCDAbsent",        "This feature will be uninstalled completely."),
            ("SelCDAdvertise",     "This feature will be set to be installed when required."),
            ("SelCDCD",            "This feature will remain installed to run from CD."),
            ("SelCDLocal",         "This feature will be installed on the local hard drive."),
            ("SelLocalAbsent",     "This feature will be completely removed."),
            ("SelLocalAdvertise",  "This feature will be removed. It will be set to be installed when required."),
            ("SelLocalCD",         "This feature will be installed to run from CD."),
            ("SelLocalLocal",      "This feature will remain installed on the local hard drive."),
            ("SelLocalNetwork",    "This feature will be installed to run from the network."),
            ("SelNetworkAbsent",   "This feature will be uninstalled completely."),
            ("SelNetworkAdvertise","This feature will be removed. It will be set to be installed when required."),
            ("SelNetworkLocal",    "This feature will be installed on the local hard drive."),
            ("SelNetworkNetwork",  "This feature will remain installed to run from the network."),
            ("TimeRemaining",       "Time remaining: {[1]} minutes {[2]} seconds"),
            ("VolumeCostAvailable", "Available"),
            ("VolumeCostDifference","Difference"),
            ("VolumeCostRequired",  "Required"),
            ("VolumeCostSize",      "Disk Size"),
            ("VolumeCostVolume",    "Volume"),
        };

        // The tuples are deconstructed and written in array order, one row each; a repeated key
        // here would collide on the table's primary key.
        foreach (var (key, text) in entries)
            db.InsertRow("UIText", new object[] { key, text });
    }

    /// <summary>
    /// Writes the progress text for standard actions. Description is the line shown while an action
    /// runs, and Template formats its per-item detail from numbered fields. A null Template is
    /// stored as a null cell, as for InstallValidate.
    /// </summary>
    private static void PopulateActionText(MsiDatabase db)
    {
        var entries = new (string Action, string? Description, string? Template)[]
        {
            ("InstallValidate",        "Validating install",             null),
            ("InstallInitialize",      "Initializing installation",      null),
            ("InstallFinalize",        "Finalizing installation",        null),
            ("InstallFiles",           "Copying new files",              "File: [1], Directory: [9], Size: [6]"),
            ("RemoveFiles",            "Removing files",                 "File: [1], Directory: [9]"),
            ("CreateFolders",          "Creating folders",               "Folder: [1]"),
            ("RemoveFolders",          "Removing folders",               "Folder: [1]"),
            ("CreateShortcuts",        "Creating shortcuts",             "Shortcut: [1]"),
            ("RemoveShortcuts",        "Removing shortcuts",             "Shortcut: [1]"),
            ("WriteRegistryValues",    "Writing registry values",        "Key: [1], Name: [2], Value: [3]"),
            ("RemoveRegistryValues",   "Removing registry values",       "Key: [1], Name: [2]"),
            ("RegisterProduct",        "Registering product",            "[1]"),
            ("PublishFeatures",        "Publishing product features",    "Feature: [1]"),
            ("PublishProduct",         "Publishing product information", null),
            ("RegisterUser",           "Registering user",               "[1]"),
            ("ProcessComponents",      "Updating component registration", null),
            ("RemoveExistingProducts", "Removing previous versions",     "Application: [1], Command: [2]"),
            ("GenerateScript",         "Generating script operations",   null),
            ("MsiPublishAssemblies",   "Publishing assembly information", "Application Context: [1], Assembly Name: [2]"),
            ("MsiUnpublishAssemblies", "Removing assembly information",  "Application Context: [1], Assembly Name: [2]"),
            ("FindRelatedProducts",    "Searching for related applications", "Found application: [1]"),
            ("LaunchConditions",       "Evaluating launch conditions",   null),
            ("AllocateRegistrySpace",  "Allocating registry space",      "Free space: [1]"),
            ("AppSearch",              "Searching for installed applications", "Property: [1], Signature: [2]"),
            ("BindImage",              "Binding executables",            "File: [1]"),
            ("CostFinalize",           "Computing space requirements",   null),
            ("CostInitialize",         "Computing space requirements",   null),
            ("FileCost",               "Computing space requirements",   null),
            ("InstallAdminPackage",    "Copying network install files",  "File: [1], Directory: [9], Size: [6]"),
            ("RegisterClassInfo",      "Registering class servers",      "Class Id: [1]"),
            ("RegisterExtensionInfo",  "Registering extension servers",  "Extension: [1]"),
            ("RegisterMIMEInfo",       "Registering MIME info",          "MIME Content Type: [1], Extension: [2]"),
            ("RegisterProgIdInfo",     "Registering program identifiers","ProgId: [1]"),
            ("RegisterTypeLibraries",  "Registering type libraries",     "LibID: [1]"),
            ("UnregisterClassInfo",    "Unregistering class servers",    "Class Id: [1]"),
            ("UnregisterExtensionInfo","Unregistering extension servers","Extension: [1]"),
            ("UnregisterMIMEInfo",     "Unregistering MIME info",        "MIME Content Type: [1], Extension: [2]"),
            ("UnregisterProgIdInfo",   "Unregistering program identifiers","ProgId: [1]"),
            ("UnregisterTypeLibraries","Unregistering type libraries",   "LibID: [1]"),
            ("StartServices",          "Starting services",              "Service: [1]"),
            ("StopServices",           "Stopping services",              "Service: [1]"),
            ("DeleteServices",         "Deleting services",              "Service: [1]"),
            ("InstallServices",        "Installing services",            "Service: [1]"),
            ("WriteEnvironmentStrings","Updating environment strings",   "Name: [1], Value: [2], Action: [3]"),
            ("SelfRegModules",         "Registering modules",            "File: [1], Folder: [2]"),
            ("SelfUnregModules",       "Unregistering modules",          "File: [1], Folder: [2]"),
            ("DuplicateFiles",         "Creating duplicate files",       "File: [1], Directory: [9], Size: [6]"),
            ("MoveFiles",              "Moving files",                   "File: [1], Directory: [9], Size: [6]"),
            ("PatchFiles",             "Patching files",                 "File: [1], Directory: [2], Size: [3]"),
            ("RemoveDuplicateFiles",   "Removing duplicated files",      "File: [1], Directory: [9]"),
            ("RemoveEnvironmentStrings","Removing environment strings",  "Name: [1], Value: [2], Action: [3]"),
            ("RemoveIniValues",        "Removing INI file entries",      "File: [1], Section: [2], Key: [3], Value: [4]"),
            ("WriteIniValues",         "Writing INI file values",        "File: [1], Section: [2], Key: [3], Value: [4]"),
            ("RollbackCleanup",        "Removing backup files",          "File: [1]"),
            ("Rollback",               "Rolling back action:",           "[1]"),
        };

        // The named tuple fields deconstruct by position into action, desc and template, which is
        // also the column order of ActionText.
        foreach (var (action, desc, template) in entries)
            db.InsertRow("ActionText", new object[] { action, desc, template });
    }

    /// <summary>
    /// Builds the first wizard page. nextDialog is where Next leads, so Populate can skip the
    /// license page. The bitmap flags decide between a plain page, text drawn over the bitmap, or
    /// the bitmap alone.
    /// </summary>
    private static void AddWelcomeDialog(MsiDatabase db, string nextDialog,
        bool hasDialogBmp = false, bool fullPage = false)
    {
        // Dialog row order: name, horizontal and vertical centering, width, height, attributes,
        // title, first control, default control and cancel control. Next is both focused first and
        // the default button, and Cancel is the cancel control.
        db.InsertRow("Dialog", new object[]
        {
            "WelcomeDlg", 50, 50, DlgW, DlgH, DlgAttrStandard,
            "[ProductName] Setup", "Next", "Next", "Cancel"
        });

        // The bitmap fills the page from the top down to the bottom line, 370 by 234, and its Text
        // names the Binary row that EmbedDialogBitmap writes.
        if (hasDialogBmp)
            Ctrl(db, "WelcomeDlg", "ABitmap", "Bitmap", 0, 0, DlgW, BottomLineY,
                CtrlBitmapFixed, null, "dlgbmp", null);

        string bottomNextTarget;

        // Text controls are left out only when a bitmap exists and fullPage is set. Without a
        // bitmap, fullPage has no effect.
        if (!(hasDialogBmp && fullPage))
        {
            // On the bitmap, text uses the White styles and a transparent description; on a plain
            // page it uses VerdanaBold13 and the default body style. The style prefix is glued
            // onto the front of the text.
            string titleText = hasDialogBmp ? "{\\WhiteBold13}" : "{\\VerdanaBold13}";
            string bodyText = hasDialogBmp ? "{\\WhiteBody8}" : "";
            int descAttrs = hasDialogBmp ? CtrlTransparent : CtrlDefault;

            // The title is transparent in both cases, because CtrlTransparent is passed directly
            // rather than descAttrs.
            Ctrl(db, "WelcomeDlg", "Title", "Text", FpTitleX, FpTitleY, FpTitleW, FpTitleH,
                CtrlTransparent, null, titleText + "Welcome to the [ProductName] Setup Wizard", "Next");

            Ctrl(db, "WelcomeDlg", "Description", "Text", FpBodyX, FpBodyY, FpBodyW, FpBodyH,
                descAttrs, null, bodyText + "The Setup Wizard will install [ProductName] version [ProductVersion] on your computer. Click Next to continue or Cancel to exit the Setup Wizard.", "Title");
        }

        Ctrl(db, "WelcomeDlg", "BottomLine", "Line", 0, BottomLineY, DlgW, 0,
            CtrlDefault, null, null, null);

        // Closes the tab cycle. With text it runs Next, Cancel, Back, Description, Title and back
        // to Next. With a full-page bitmap the text controls do not exist, so Back links straight
        // to Next, giving Next, Cancel, Back.
        bottomNextTarget = hasDialogBmp && fullPage ? "Next" : "Description";

        // Only the visible bit is set, without the enabled bit, so Back shows but cannot be
        // clicked on the first page.
        Ctrl(db, "WelcomeDlg", "Back", "PushButton", BtnBackX, BtnY, BtnW, BtnH,
            CtrlVisible, null, "< &Back", bottomNextTarget);

        Ctrl(db, "WelcomeDlg", "Next", "PushButton", BtnNextX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "&Next >", "Cancel");

        Ctrl(db, "WelcomeDlg", "Cancel", "PushButton", BtnCancelX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "Cancel", "Back");

        // Condition "1" makes both events run on every click. Next replaces this page, while
        // Cancel opens CancelDlg over it.
        Event(db, "WelcomeDlg", "Next", "NewDialog", nextDialog, "1", 1);
        Event(db, "WelcomeDlg", "Cancel", "SpawnDialog", "CancelDlg", "1", 1);
    }

    /// <summary>
    /// Builds the license page. eulaRtfContent goes unchanged into the ScrollableText control, and
    /// the IAgree radio choice gates the Next button.
    /// </summary>
    private static void AddLicenseDialog(MsiDatabase db, string eulaRtfContent, bool hasBanner = false)
    {
        db.InsertRow("Dialog", new object[]
        {
            "LicenseAgreementDlg", 50, 50, DlgW, DlgH, DlgAttrStandard,
            "[ProductName] Setup", "LicenseText", "Next", "Cancel"
        });

        // The banner spans the full width and ends at y 44, where BannerLine is drawn; its Text
        // names the Binary row written by EmbedBannerBitmap.
        if (hasBanner)
            Ctrl(db, "LicenseAgreementDlg", "ABannerBmp", "Bitmap", 0, 0, DlgW, BannerLineY, CtrlDefault,
                null, "bannrbmp", null);

        // Header texts get the default attributes when drawn over the banner and the transparent
        // attributes when there is none. The same rule repeats in every bannered dialog.
        int headerAttrs = hasBanner ? CtrlDefault : CtrlTransparent;

        Ctrl(db, "LicenseAgreementDlg", "Title", "Text",
            BannerTitleX, BannerTitleY, BannerTitleW, BannerTitleH,
            headerAttrs, null, "{\\VerdanaBold13}License Agreement", "LicenseText");

        Ctrl(db, "LicenseAgreementDlg", "Subtitle", "Text",
            BannerSubX, BannerSubY, BannerSubW, BannerSubH,
            headerAttrs, null, "Please read the following license agreement carefully.", "Title");

        Ctrl(db, "LicenseAgreementDlg", "BannerLine", "Line", 0, BannerLineY, DlgW, 0,
            CtrlDefault, null, null, null);

        // The license box spans y 60 to 180 and is sunken. The text is stored as given, so the
        // caller must supply the format the control expects.
        Ctrl(db, "LicenseAgreementDlg", "LicenseText", "ScrollableText",
            ContentX, ContentY, ContentW, 120, CtrlSunkenEnabled, null, eulaRtfContent, "Buttons");

        // Binds the group to IAgree. It spans y 190 to 230, just above the bottom line at 234. Its
        // two options come from the RadioButton rows below.
        Ctrl(db, "LicenseAgreementDlg", "Buttons", "RadioButtonGroup",
            ContentX, 190, ContentW, 40, CtrlDefault, "IAgree", null, "Back");

        // Each option is 15 high. They sit at offsets 0 and 15 inside the 40-high group and carry
        // the values Yes and No.
        db.InsertRow("RadioButton", new object[] { "IAgree", 1, "Yes", 0, 0, ContentW, 15, "I &accept the terms in the License Agreement", null });
        db.InsertRow("RadioButton", new object[] { "IAgree", 2, "No", 0, 15, ContentW, 15, "I &do not accept the terms in the License Agreement", null });

        Ctrl(db, "LicenseAgreementDlg", "BottomLine", "Line", 0, BottomLineY, DlgW, 0,
            CtrlDefault, null, null, null);

        Ctrl(db, "LicenseAgreementDlg", "Back", "PushButton", BtnBackX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "< &Back", "Next");
        Ctrl(db, "LicenseAgreementDlg", "Next", "PushButton", BtnNextX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "&Next >", "Cancel");
        Ctrl(db, "LicenseAgreementDlg", "Cancel", "PushButton", BtnCancelX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "Cancel", "Subtitle");

        // Next moves on only when IAgree equals "Yes". The ControlCondition rows below also
        // disable the button otherwise, so the two checks agree.
        Event(db, "LicenseAgreementDlg", "Back", "NewDialog", "WelcomeDlg", "1", 1);
        Event(db, "LicenseAgreementDlg", "Next", "NewDialog", "InstallDirDlg", "IAgree = \"Yes\"", 1);
        Event(db, "LicenseAgreementDlg", "Cancel", "SpawnDialog", "CancelDlg", "1", 1);

        // The two conditions are complements, so for any IAgree value, empty included, exactly one
        // applies. Any value other than Yes leaves Next disabled.
        db.InsertRow("ControlCondition", new object[] { "LicenseAgreementDlg", "Next", "Disable", "IAgree <> \"Yes\"" });
        db.InsertRow("ControlCondition", new object[] { "LicenseAgreementDlg", "Next", "Enable", "IAgree = \"Yes\"" });
    }

    /// <summary>
    /// Builds the folder page. Its path box and Browse dialog edit INSTALLDIR indirectly through
    /// _BrowseProperty. previousDialog is where Back leads, which depends on whether the license
    /// page exists.
    /// </summary>
    private static void AddInstallDirDialog(MsiDatabase db, string previousDialog, bool hasBanner = false)
    {
        db.InsertRow("Dialog", new object[]
        {
            "InstallDirDlg", 50, 50, DlgW, DlgH, DlgAttrStandard,
            "[ProductName] Setup", "DirEdit", "Next", "Cancel"
        });

        if (hasBanner)
            Ctrl(db, "InstallDirDlg", "ABannerBmp", "Bitmap", 0, 0, DlgW, BannerLineY, CtrlDefault,
                null, "bannrbmp", null);

        int headerAttrs = hasBanner ? CtrlDefault : CtrlTransparent;

        Ctrl(db, "InstallDirDlg", "Title", "Text",
            BannerTitleX, BannerTitleY, BannerTitleW, BannerTitleH,
            headerAttrs, null, "{\\VerdanaBold13}Destination Folder", "DirEdit");

        Ctrl(db, "InstallDirDlg", "Subtitle", "Text",
            BannerSubX, BannerSubY, BannerSubW, BannerSubH,
            headerAttrs, null, "Click Next to install to the default folder, or click Change to choose another.", "Title");

        Ctrl(db, "InstallDirDlg", "BannerLine", "Line", 0, BannerLineY, DlgW, 0,
            CtrlDefault, null, null, null);

        // Content begins at y 60 here, the same value as ContentY, written out as a literal.
        Ctrl(db, "InstallDirDlg", "Description", "Text",
            ContentX, 60, ContentW, 20, CtrlDefault, null, "Install [ProductName] to:", "Subtitle");

        // Width 252 puts the box at x 20 to 272, so the Change button can sit at x 280 to 336.
        // CtrlIndirect makes the control edit the property whose name is stored in _BrowseProperty
        // rather than _BrowseProperty itself.
        Ctrl(db, "InstallDirDlg", "DirEdit", "PathEdit",
            ContentX, 85, 252, 18, CtrlSunkenEnabled | CtrlIndirect, "_BrowseProperty", null, "Change");

        Ctrl(db, "InstallDirDlg", "Change", "PushButton",
            280, 85, BtnW, BtnH, CtrlDefault, null, "C&hange...", "Back");

        Ctrl(db, "InstallDirDlg", "BottomLine", "Line", 0, BottomLineY, DlgW, 0,
            CtrlDefault, null, null, null);

        Ctrl(db, "InstallDirDlg", "Back", "PushButton", BtnBackX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "< &Back", "Next");
        Ctrl(db, "InstallDirDlg", "Next", "PushButton", BtnNextX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "&Next >", "Cancel");
        Ctrl(db, "InstallDirDlg", "Cancel", "PushButton", BtnCancelX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "Cancel", "Description");

        Event(db, "InstallDirDlg", "Back", "NewDialog", previousDialog, "1", 1);
        // SetTargetPath at Ordering 1 checks and applies INSTALLDIR before the page change at
        // Ordering 2. If it ran after, VerifyReadyDlg could show a path that had not been applied.
        Event(db, "InstallDirDlg", "Next", "SetTargetPath", "INSTALLDIR", "1", 1);
        Event(db, "InstallDirDlg", "Next", "NewDialog", "VerifyReadyDlg", "1", 2);
        Event(db, "InstallDirDlg", "Cancel", "SpawnDialog", "CancelDlg", "1", 1);
        // An event named in brackets sets that property. This sets _BrowseProperty to "INSTALLDIR"
        // before BrowseDlg opens at Ordering 2, so the indirect controls there also edit
        // INSTALLDIR.
        Event(db, "InstallDirDlg", "Change", "[_BrowseProperty]", "INSTALLDIR", "1", 1);
        Event(db, "InstallDirDlg", "Change", "SpawnDialog", "BrowseDlg", "1", 2);

        // BrowseDlg is written from here, so it is added whenever InstallDirDlg is.
        AddBrowseDialog(db);
    }

    private static void AddBrowseDialog(MsiDatabase db)
    {
        // At 255 high this dialog is shorter than the wizard pages; its buttons sit at y 228 to
        // 245. Both the directory combo and the list are indirect, so they read and write the
        // property named by _BrowseProperty.
        db.InsertRow("Dialog", new object[] { "BrowseDlg", 50, 50, DlgW, 255, DlgAttrStandard, "Browse for Folder", "DirectoryCombo", "OK", "Cancel" });

        Ctrl(db, "BrowseDlg", "Description", "Text", 10, 6, 350, 25, CtrlDefault, null, "Browse to the destination folder.", "DirectoryCombo");
        Ctrl(db, "BrowseDlg", "DirectoryCombo", "DirectoryCombo", 10, 36, 350, 80, CtrlDefault | CtrlIndirect, "_BrowseProperty", null, "DirectoryList");
        Ctrl(db, "BrowseDlg", "DirectoryList", "DirectoryList", 10, 60, 350, 120, CtrlSunkenEnabled | CtrlIndirect, "_BrowseProperty", null, "OK");
        Ctrl(db, "BrowseDlg", "OK", "PushButton", 240, 228, BtnW, BtnH, CtrlDefault, null, "OK", "Cancel");
        Ctrl(db, "BrowseDlg", "Cancel", "PushButton", 304, 228, BtnW, BtnH, CtrlDefault, null, "Cancel", "Description");

        // The target path is applied before EndDialog Return closes the browser. The indirect
        // controls change INSTALLDIR as a folder is picked, so Cancel resets the properties to
        // their values when the browser opened before it returns.
        Event(db, "BrowseDlg", "OK", "SetTargetPath", "INSTALLDIR", "1", 1);
        Event(db, "BrowseDlg", "OK", "EndDialog", "Return", "1", 2);
        Event(db, "BrowseDlg", "Cancel", "Reset", "0", "1", 1);
        Event(db, "BrowseDlg", "Cancel", "EndDialog", "Return", "1", 2);
    }

    /// <summary>
    /// Builds the confirmation page shown before installation. It displays the chosen folder and
    /// ends the wizard with Return when Install is clicked.
    /// </summary>
    private static void AddVerifyReadyDialog(MsiDatabase db, bool hasBanner = false)
    {
        db.InsertRow("Dialog", new object[]
        {
            "VerifyReadyDlg", 50, 50, DlgW, DlgH, DlgAttrStandard,
            "[ProductName] Setup", "Install", "Install", "Cancel"
        });

        if (hasBanner)
            Ctrl(db, "VerifyReadyDlg", "ABannerBmp", "Bitmap", 0, 0, DlgW, BannerLineY, CtrlDefault,
                null, "bannrbmp", null);

        int headerAttrs = hasBanner ? CtrlDefault : CtrlTransparent;

        Ctrl(db, "VerifyReadyDlg", "Title", "Text",
            BannerTitleX, BannerTitleY, BannerTitleW, BannerTitleH,
            headerAttrs, null, "{\\VerdanaBold13}Ready to Install", "Back");

        Ctrl(db, "VerifyReadyDlg", "Subtitle", "Text",
            BannerSubX, BannerSubY, BannerSubW, BannerSubH,
            headerAttrs, null, "The wizard is ready to begin installation.", "Title");

        Ctrl(db, "VerifyReadyDlg", "BannerLine", "Line", 0, BannerLineY, DlgW, 0,
            CtrlDefault, null, null, null);

        Ctrl(db, "VerifyReadyDlg", "Description", "Text",
            ContentX, 60, 330, 30, CtrlDefault, null,
            "Click Install to begin the installation. Click Back to review or change any of your installation settings. Click Cancel to exit the wizard.", "Subtitle");

        // The label spans x 20 to 100 and the value x 105 to 350 on the same row. The value text
        // [INSTALLDIR] is replaced with the property when shown, so it reflects what SetTargetPath
        // applied.
        Ctrl(db, "VerifyReadyDlg", "DirLabel", "Text",
            ContentX, 110, 80, 15, CtrlDefault, null, "Install to:", "Description");

        Ctrl(db, "VerifyReadyDlg", "DirValue", "Text",
            105, 110, 245, 15, CtrlDefault, null, "[INSTALLDIR]", "DirLabel");

        Ctrl(db, "VerifyReadyDlg", "BottomLine", "Line", 0, BottomLineY, DlgW, 0,
            CtrlDefault, null, null, null);

        Ctrl(db, "VerifyReadyDlg", "Back", "PushButton", BtnBackX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "< &Back", "Install");
        Ctrl(db, "VerifyReadyDlg", "Install", "PushButton", BtnNextX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "&Install", "Cancel");
        Ctrl(db, "VerifyReadyDlg", "Cancel", "PushButton", BtnCancelX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "Cancel", "DirValue");

        // Back always returns to InstallDirDlg, whether or not the license page exists.
        Event(db, "VerifyReadyDlg", "Back", "NewDialog", "InstallDirDlg", "1", 1);
        // Return ends the wizard normally, which lets installation go on past the UI sequence.
        Event(db, "VerifyReadyDlg", "Install", "EndDialog", "Return", "1", 1);
        Event(db, "VerifyReadyDlg", "Cancel", "SpawnDialog", "CancelDlg", "1", 1);
    }

    /// <summary>
    /// Builds the progress page. It uses the modeless attribute value 5, and every one of its
    /// focus, default and cancel controls is Cancel. The title and description texts come in three
    /// variants that share one spot; ControlCondition rows below show one and hide the others.
    /// </summary>
    private static void AddProgressDialog(MsiDatabase db, bool hasBanner = false)
    {
        db.InsertRow("Dialog", new object[]
        {
            "ProgressDlg", 50, 50, DlgW, DlgH, DlgAttrModeless,
            "[ProductName] Setup", "Cancel", "Cancel", "Cancel"
        });

        if (hasBanner)
            Ctrl(db, "ProgressDlg", "ABannerBmp", "Bitmap", 0, 0, DlgW, BannerLineY, CtrlDefault,
                null, "bannrbmp", null);

        int headerAttrs = hasBanner ? CtrlDefault : CtrlTransparent;

        // The three titles share one rectangle, as do the three descriptions, so at most one of
        // each may be visible at a time.
        Ctrl(db, "ProgressDlg", "TitleInstall", "Text",
            BannerTitleX, BannerTitleY, BannerTitleW, BannerTitleH,
            headerAttrs, null, "{\\VerdanaBold13}Installing [ProductName]", "Cancel");
        Ctrl(db, "ProgressDlg", "TitleRepair", "Text",
            BannerTitleX, BannerTitleY, BannerTitleW, BannerTitleH,
            headerAttrs, null, "{\\VerdanaBold13}Repairing [ProductName]", "TitleInstall");
        Ctrl(db, "ProgressDlg", "TitleRemove", "Text",
            BannerTitleX, BannerTitleY, BannerTitleW, BannerTitleH,
            headerAttrs, null, "{\\VerdanaBold13}Removing [ProductName]", "TitleRepair");

        Ctrl(db, "ProgressDlg", "DescInstall", "Text",
            BannerSubX, BannerSubY, BannerSubW, BannerSubH,
            headerAttrs, null, "Please wait while [ProductName] is being installed.", "TitleRemove");
        Ctrl(db, "ProgressDlg", "DescRepair", "Text",
            BannerSubX, BannerSubY, BannerSubW, BannerSubH,
            headerAttrs, null, "Please wait while [ProductName] is being repaired.", "DescInstall");
        Ctrl(db, "ProgressDlg", "DescRemove", "Text",
            BannerSubX, BannerSubY, BannerSubW, BannerSubH,
            headerAttrs, null, "Please wait while [ProductName] is being removed.", "DescRepair");

        Ctrl(db, "ProgressDlg", "BannerLine", "Line", 0, BannerLineY, DlgW, 0,
            CtrlDefault, null, null, null);

        Ctrl(db, "ProgressDlg", "StatusLabel", "Text",
            ContentX, 80, ContentW, 15, CtrlDefault, null, "Status:", "DescRemove");

        // The bar is driven by the SetProgress mapping below; its Text is only a caption.
        Ctrl(db, "ProgressDlg", "ProgressBar", "ProgressBar",
            ContentX, 100, ContentW, 10, CtrlProgress, null, "Progress done", "StatusLabel");

        // ActionText and ActionData start with null text; the EventMapping rows fill them from the
        // installer's events while actions run.
        Ctrl(db, "ProgressDlg", "ActionText", "Text",
            ContentX, 120, ContentW, 15, CtrlDefault, null, null, "ProgressBar");

        Ctrl(db, "ProgressDlg", "ActionData", "Text",
            ContentX, 140, ContentW, 15, CtrlDefault, null, null, "ActionText");

        Ctrl(db, "ProgressDlg", "BottomLine", "Line", 0, BottomLineY, DlgW, 0,
            CtrlDefault, null, null, null);

        Ctrl(db, "ProgressDlg", "Cancel", "PushButton", BtnCancelX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "Cancel", "ActionData");

        // Cancel first spawns the confirmation dialog and then, at Ordering 2, ends this dialog
        // with Exit only if the user answered Yes there.
        Event(db, "ProgressDlg", "Cancel", "SpawnDialog", "CancelDlg", "1", 1);
        Event(db, "ProgressDlg", "Cancel", "EndDialog", "Exit", "CancelConfirmed", 2);

        // Each row maps an installer event to an attribute of a control on this page: SetProgress
        // feeds the bar's Progress, and ActionText and ActionData feed the Text of the matching
        // controls.
        db.InsertRow("EventMapping", new object[] { "ProgressDlg", "ProgressBar", "SetProgress", "Progress" });
        db.InsertRow("EventMapping", new object[] { "ProgressDlg", "ActionText", "ActionText", "Text" });
        db.InsertRow("EventMapping", new object[] { "ProgressDlg", "ActionData", "ActionData", "Text" });

        // Example: with REMOVE set to ALL and REINSTALL empty, TitleInstall is hidden because
        // "REMOVE OR REINSTALL" is true, TitleRepair is hidden by "NOT REINSTALL", and TitleRemove
        // is shown. With both empty, only TitleInstall shows.
        db.InsertRow("ControlCondition", new object[] { "ProgressDlg", "TitleInstall", "Show", "NOT REMOVE AND NOT REINSTALL" });
        db.InsertRow("ControlCondition", new object[] { "ProgressDlg", "TitleInstall", "Hide", "REMOVE OR REINSTALL" });
        db.InsertRow("ControlCondition", new object[] { "ProgressDlg", "TitleRepair", "Show", "REINSTALL" });
        db.InsertRow("ControlCondition", new object[] { "ProgressDlg", "TitleRepair", "Hide", "NOT REINSTALL" });
        db.InsertRow("ControlCondition", new object[] { "ProgressDlg", "TitleRemove", "Show", "REMOVE" });
        db.InsertRow("ControlCondition", new object[] { "ProgressDlg", "TitleRemove", "Hide", "NOT REMOVE" });

        db.InsertRow("ControlCondition", new object[] { "ProgressDlg", "DescInstall", "Show", "NOT REMOVE AND NOT REINSTALL" });
        db.InsertRow("ControlCondition", new object[] { "ProgressDlg", "DescInstall", "Hide", "REMOVE OR REINSTALL" });
        db.InsertRow("ControlCondition", new object[] { "ProgressDlg", "DescRepair", "Show", "REINSTALL" });
        db.InsertRow("ControlCondition", new object[] { "ProgressDlg", "DescRepair", "Hide", "NOT REINSTALL" });
        db.InsertRow("ControlCondition", new object[] { "ProgressDlg", "DescRemove", "Show", "REMOVE" });
        db.InsertRow("ControlCondition", new object[] { "ProgressDlg", "DescRemove", "Hide", "NOT REMOVE" });
    }

    /// <summary>
    /// Builds the success page. Its first, default and cancel controls are all Finish, so both
    /// Enter and Escape end it. Its bitmap handling follows WelcomeDlg.
    /// </summary>
    private static void AddExitDialog(MsiDatabase db, bool hasDialogBmp = false, bool fullPage = false)
    {
        db.InsertRow("Dialog", new object[]
        {
            "Exit", 50, 50, DlgW, DlgH, DlgAttrStandard,
            "[ProductName] Setup", "Finish", "Finish", "Finish"
        });

        if (hasDialogBmp)
            Ctrl(db, "Exit", "ABitmap", "Bitmap", 0, 0, DlgW, BottomLineY,
                CtrlBitmapFixed, null, "dlgbmp", null);

        string bottomNextTarget;

        if (!(hasDialogBmp && fullPage))
        {
            string titleText = hasDialogBmp ? "{\\WhiteBold13}" : "{\\VerdanaBold13}";
            string bodyText = hasDialogBmp ? "{\\WhiteBody8}" : "";
            int descAttrs = hasDialogBmp ? CtrlTransparent : CtrlDefault;

            Ctrl(db, "Exit", "Title", "Text", FpTitleX, FpTitleY, FpTitleW, FpTitleH,
                CtrlTransparent, null, titleText + "Completed the [ProductName] Setup Wizard", "Finish");

            // Three stacked descriptions share the body rectangle. The condition rows at the end
            // show the one matching install, repair or remove.
            Ctrl(db, "Exit", "DescInstall", "Text", FpBodyX, FpBodyY, FpBodyW, FpBodyH,
                descAttrs, null, bodyText + "The Setup Wizard has successfully installed [ProductName]. Click Finish to exit the wizard.", "Title");

            Ctrl(db, "Exit", "DescRepair", "Text", FpBodyX, FpBodyY, FpBodyW, FpBodyH,
                descAttrs, null, bodyText + "[ProductName] has been successfully repaired. Click Finish to exit the wizard.", "DescInstall");

            Ctrl(db, "Exit", "DescRemove", "Text", FpBodyX, FpBodyY, FpBodyW, FpBodyH,
                descAttrs, null, bodyText + "[ProductName] has been successfully removed. Click Finish to exit the wizard.", "DescRepair");
        }

        Ctrl(db, "Exit", "BottomLine", "Line", 0, BottomLineY, DlgW, 0,
            CtrlDefault, null, null, null);

        // Example: with text present, the tab cycle runs Finish, DescRemove, DescRepair,
        // DescInstall, Title and back to Finish. With a full-page bitmap, Finish links to itself.
        bottomNextTarget = hasDialogBmp && fullPage ? "Finish" : "DescRemove";

        Ctrl(db, "Exit", "Finish", "PushButton", BtnNextX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "&Finish", bottomNextTarget);

        // Return here ends a run that succeeded.
        Event(db, "Exit", "Finish", "EndDialog", "Return", "1", 1);

        // Guarded by the same test as the controls, so no condition row names a control that was
        // never added.
        if (!(hasDialogBmp && fullPage))
        {
            db.InsertRow("ControlCondition", new object[] { "Exit", "DescInstall", "Show", "NOT REMOVE AND NOT REINSTALL" });
            db.InsertRow("ControlCondition", new object[] { "Exit", "DescInstall", "Hide", "REMOVE OR REINSTALL" });
            db.InsertRow("ControlCondition", new object[] { "Exit", "DescRepair", "Show", "REINSTALL" });
            db.InsertRow("ControlCondition", new object[] { "Exit", "DescRepair", "Hide", "NOT REINSTALL" });
            db.InsertRow("ControlCondition", new object[] { "Exit", "DescRemove", "Show", "REMOVE" });
            db.InsertRow("ControlCondition", new object[] { "Exit", "DescRemove", "Hide", "NOT REMOVE" });
        }
    }

    /// <summary>
    /// Builds the page shown when setup fails. It matches the Exit layout but has a single
    /// description, and its Finish ends with Exit instead of Return.
    /// </summary>
    private static void AddFatalErrorDialog(MsiDatabase db, bool hasDialogBmp = false, bool fullPage = false,
        Action<string>? log = null)
    {
        log?.Invoke($"    FatalError: hasDialogBmp={hasDialogBmp}");

        db.InsertRow("Dialog", new object[]
        {
            "FatalError", 50, 50, DlgW, DlgH, DlgAttrStandard,
            "[ProductName] Setup", "Finish", "Finish", "Finish"
        });

        if (hasDialogBmp)
        {
            Ctrl(db, "FatalError", "ABitmap", "Bitmap", 0, 0, DlgW, BottomLineY,
                CtrlBitmapFixed, null, "dlgbmp", null);
            log?.Invoke($"    FatalError: ABitmap control inserted (dlgbmp)");
        }

        string bottomNextTarget;

        if (!(hasDialogBmp && fullPage))
        {
            string titleText = hasDialogBmp ? "{\\WhiteBold13}" : "{\\VerdanaBold13}";
            string bodyText = hasDialogBmp ? "{\\WhiteBody8}" : "";
            int descAttrs = hasDialogBmp ? CtrlTransparent : CtrlDefault;

            Ctrl(db, "FatalError", "Title", "Text", FpTitleX, FpTitleY, FpTitleW, FpTitleH,
                CtrlTransparent, null, titleText + "[ProductName] Setup Wizard ended prematurely", "Finish");

            Ctrl(db, "FatalError", "Description", "Text", FpBodyX, FpBodyY, FpBodyW, FpBodyH,
                descAttrs, null, bodyText + "[ProductName] setup ended prematurely because of an error. Your system has not been modified. To install this program at a later time, please run the setup again. Click Finish to exit the Setup Wizard.", "Title");
        }

        Ctrl(db, "FatalError", "BottomLine", "Line", 0, BottomLineY, DlgW, 0,
            CtrlDefault, null, null, null);

        // With text present the cycle runs Finish, Description, Title and back to Finish; with a
        // full-page bitmap, Finish links to itself.
        bottomNextTarget = hasDialogBmp && fullPage ? "Finish" : "Description";

        Ctrl(db, "FatalError", "Finish", "PushButton", BtnNextX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "&Finish", bottomNextTarget);

        Event(db, "FatalError", "Finish", "EndDialog", "Exit", "1", 1);
    }

    /// <summary>
    /// Builds the page shown when the user cancels. Apart from the wording and log lines, it
    /// matches the FatalError layout and events.
    /// </summary>
    private static void AddUserExitDialog(MsiDatabase db, bool hasDialogBmp = false, bool fullPage = false,
        Action<string>? log = null)
    {
        log?.Invoke($"    UserExit: hasDialogBmp={hasDialogBmp}");

        db.InsertRow("Dialog", new object[]
        {
            "UserExit", 50, 50, DlgW, DlgH, DlgAttrStandard,
            "[ProductName] Setup", "Finish", "Finish", "Finish"
        });

        if (hasDialogBmp)
        {
            Ctrl(db, "UserExit", "ABitmap", "Bitmap", 0, 0, DlgW, BottomLineY,
                CtrlBitmapFixed, null, "dlgbmp", null);
            log?.Invoke($"    UserExit: ABitmap control inserted (dlgbmp)");
        }

        string bottomNextTarget;

        if (!(hasDialogBmp && fullPage))
        {
            string titleText = hasDialogBmp ? "{\\WhiteBold13}" : "{\\VerdanaBold13}";
            string bodyText = hasDialogBmp ? "{\\WhiteBody8}" : "";
            int descAttrs = hasDialogBmp ? CtrlTransparent : CtrlDefault;

            Ctrl(db, "UserExit", "Title", "Text", FpTitleX, FpTitleY, FpTitleW, FpTitleH,
                CtrlTransparent, null, titleText + "[ProductName] Setup Wizard was interrupted", "Finish");

            Ctrl(db, "UserExit", "Description", "Text", FpBodyX, FpBodyY, FpBodyW, FpBodyH,
                descAttrs, null, bodyText + "[ProductName] setup was interrupted. Your system has not been modified. To install this program at a later time, please run the setup again. Click Finish to exit the Setup Wizard.", "Title");
        }

        Ctrl(db, "UserExit", "BottomLine", "Line", 0, BottomLineY, DlgW, 0,
            CtrlDefault, null, null, null);

        bottomNextTarget = hasDialogBmp && fullPage ? "Finish" : "Description";

        Ctrl(db, "UserExit", "Finish", "PushButton", BtnNextX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "&Finish", bottomNextTarget);

        Event(db, "UserExit", "Finish", "EndDialog", "Exit", "1", 1);
    }

    /// <summary>
    /// Returns true only after writing the Binary row. A blank path or a path with no file returns
    /// false without error, and the caller then adds no banner controls.
    /// </summary>
    private static bool EmbedBannerBitmap(MsiDatabase db, string? bannerBitmapPath, Action<string>? log)
    {
        if (string.IsNullOrWhiteSpace(bannerBitmapPath) || !File.Exists(bannerBitmapPath))
            return false;

        // The row name must equal the Text of the banner Bitmap controls; the file path is passed
        // as the stream source.
        db.InsertRowWithStream("Binary", 1, new object[] { "bannrbmp", bannerBitmapPath });
        log?.Invoke("    BannerBitmap: embedded from " + bannerBitmapPath);
        return true;
    }

    /// <summary>
    /// Same rule as EmbedBannerBitmap, but for the page-sized bitmap named dlgbmp.
    /// </summary>
    private static bool EmbedDialogBitmap(MsiDatabase db, string? dialogBitmapPath, Action<string>? log)
    {
        if (string.IsNullOrWhiteSpace(dialogBitmapPath) || !File.Exists(dialogBitmapPath))
            return false;

        db.InsertRowWithStream("Binary", 1, new object[] { "dlgbmp", dialogBitmapPath });
        log?.Invoke("    DialogBitmap: embedded from " + dialogBitmapPath);
        return true;
    }

    /// <summary>
    /// Always writes the ErrorIconData row, from the custom file when that path is usable and from
    /// the built-in bytes otherwise. A custom file that exists but cannot be read makes
    /// ReadAllBytes throw out of this method.
    /// </summary>
    private static void EmbedErrorIcon(MsiDatabase db, string? errorIconPath, Action<string>? log)
    {
        byte[] iconBytes;
        if (!string.IsNullOrWhiteSpace(errorIconPath) && File.Exists(errorIconPath))
        {
            iconBytes = File.ReadAllBytes(errorIconPath);
            log?.Invoke("    ErrorIcon: using custom icon from " + errorIconPath);
        }
        else
        {
            iconBytes = DefaultErrorIconBytes;
            log?.Invoke("    ErrorIcon: using built-in default icon");
        }

        // The stream insert takes a file path, so the bytes go to a temp file first. The N format
        // gives 32 hex digits without dashes, so concurrent builds get distinct names.
        string tempPath = Path.Combine(Path.GetTempPath(), $"ErrorIcon_{Guid.NewGuid():N}.ico");
        try
        {
            File.WriteAllBytes(tempPath, iconBytes);
            db.InsertRowWithStream("Binary", 1, new object[] { "ErrorIconData", tempPath });
        }
        finally
        {
            // The temp file is removed even when the insert throws. Any failure to delete is
            // ignored, so cleanup never hides the insert's own exception.
            try { File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>
    /// Builds the dialog used for installer error messages: an icon, a message text and seven
    /// one-letter buttons. Each button ends the dialog with its own Error return value. The message
    /// text starts null.
    /// </summary>
    private static void AddErrorDialog(MsiDatabase db)
    {
        db.InsertRow("Dialog", new object[]
        {
            "ErrorDlg", 50, 50, DlgH, 105, DlgAttrError,
            "Installer Error", "ErrorText", "O", "O"
        });

        // The icon spans x 15 to 39 and names the ErrorIconData row that EmbedErrorIcon always
        // writes.
        Ctrl(db, "ErrorDlg", "ErrorIcon", "Icon", 15, 15, 24, 24, CtrlBitmapFixed, null, "ErrorIconData", null);
        Ctrl(db, "ErrorDlg", "ErrorText", "Text", 50, 15, 200, 45, CtrlDefault, null, null, "O");
        Ctrl(db, "ErrorDlg", "O", "PushButton", 107, 77, BtnW, BtnH, CtrlDefault, null, "&OK", "ErrorText");
        Ctrl(db, "ErrorDlg", "C", "PushButton", 107, 77, BtnW, BtnH, CtrlDefault, null, "Cancel", null);
        Ctrl(db, "ErrorDlg", "Y", "PushButton", 72, 77, BtnW, BtnH, CtrlDefault, null, "&Yes", null);
        Ctrl(db, "ErrorDlg", "N", "PushButton", 132, 77, BtnW, BtnH, CtrlDefault, null, "&No", null);
        Ctrl(db, "ErrorDlg", "A", "PushButton", 37, 77, BtnW, BtnH, CtrlDefault, null, "&Abort", null);
        Ctrl(db, "ErrorDlg", "R", "PushButton", 107, 77, BtnW, BtnH, CtrlDefault, null, "&Retry", null);
        Ctrl(db, "ErrorDlg", "I", "PushButton", 177, 77, BtnW, BtnH, CtrlDefault, null, "&Ignore", null);

        Event(db, "ErrorDlg", "O", "EndDialog", "ErrorOk", "1", 1);
        Event(db, "ErrorDlg", "C", "EndDialog", "ErrorCancel", "1", 1);
        Event(db, "ErrorDlg", "Y", "EndDialog", "ErrorYes", "1", 1);
        Event(db, "ErrorDlg", "N", "EndDialog", "ErrorNo", "1", 1);
        Event(db, "ErrorDlg", "A", "EndDialog", "ErrorAbort", "1", 1);
        Event(db, "ErrorDlg", "R", "EndDialog", "ErrorRetry", "1", 1);
        Event(db, "ErrorDlg", "I", "EndDialog", "ErrorIgnore", "1", 1);
    }

    /// <summary>
    /// Builds the dialog listing applications that hold files open. Its list box is bound to the
    /// FileInUseProcess property, and each of the three buttons ends the dialog with its own return
    /// value.
    /// </summary>
    private static void AddFilesInUseDialog(MsiDatabase db)
    {
        db.InsertRow("Dialog", new object[]
        {
            "FilesInUse", 50, 50, DlgW, DlgH, DlgAttrStandard,
            "[ProductName] Setup", "Retry", "Retry", "Exit"
        });

        // Title and Description have no Control_Next, so the tab cycle runs only through the list
        // and the three buttons.
        Ctrl(db, "FilesInUse", "Title", "Text", BannerTitleX, BannerTitleY, BannerTitleW, BannerTitleH,
            CtrlTransparent, null, "{\\VerdanaBold13}Files in Use", null);
        Ctrl(db, "FilesInUse", "Description", "Text", ContentX, 50, ContentW, 30, CtrlDefault, null,
            "The following applications are using files that need to be updated by this setup. Close these applications and click Retry to continue the installation, or click Exit to cancel.", null);
        Ctrl(db, "FilesInUse", "FileInUseProcess", "ListBox", ContentX, 85, ContentW, 130, CtrlSunkenEnabled,
            "FileInUseProcess", null, "Retry");

        Ctrl(db, "FilesInUse", "BottomLine", "Line", 0, BottomLineY, DlgW, 0, CtrlDefault, null, null, null);
        // The buttons use the wizard's slots: Retry at the Back slot, Ignore at the Next slot,
        // Exit at the Cancel slot. Tab order runs Retry, Ignore, Exit, the list and back to Retry.
        Ctrl(db, "FilesInUse", "Exit", "PushButton", BtnCancelX, BtnY, BtnW, BtnH, CtrlDefault, null, "&Exit", "FileInUseProcess");
        Ctrl(db, "FilesInUse", "Ignore", "PushButton", BtnNextX, BtnY, BtnW, BtnH, CtrlDefault, null, "&Ignore", "Exit");
        Ctrl(db, "FilesInUse", "Retry", "PushButton", BtnBackX, BtnY, BtnW, BtnH, CtrlDefault, null, "&Retry", "Ignore");

        Event(db, "FilesInUse", "Exit", "EndDialog", "Exit", "1", 1);
        Event(db, "FilesInUse", "Ignore", "EndDialog", "Ignore", "1", 1);
        Event(db, "FilesInUse", "Retry", "EndDialog", "Retry", "1", 1);
    }

    /// <summary>
    /// Builds the small yes/no prompt that every Cancel button spawns. No is focused first and is
    /// both the default and the cancel control, so pressing Enter or Escape keeps setup running.
    /// </summary>
    private static void AddCancelDialog(MsiDatabase db)
    {
        db.InsertRow("Dialog", new object[]
        {
            "CancelDlg", 50, 50, 260, 85, DlgAttrStandard,
            "[ProductName] Setup", "No", "No", "No"
        });

        Ctrl(db, "CancelDlg", "Text", "Text", 10, 10, 240, 30, CtrlDefault, null,
            "Are you sure you want to cancel [ProductName] installation?", "Yes");
        // Yes spans x 72 to 128 and No 132 to 188, so the pair centres on x 130, half of the
        // 260-wide dialog.
        Ctrl(db, "CancelDlg", "Yes", "PushButton", 72, 55, BtnW, BtnH, CtrlDefault, null, "&Yes", "No");
        Ctrl(db, "CancelDlg", "No", "PushButton", 132, 55, BtnW, BtnH, CtrlDefault, null, "&No", "Text");

        // Yes records the answer in CancelConfirmed and ends with Exit, which cancels the whole
        // run. No returns to the dialog that spawned this one.
        Event(db, "CancelDlg", "Yes", "[CancelConfirmed]", "1", "1", 1);
        Event(db, "CancelDlg", "Yes", "EndDialog", "Exit", "1", 2);
        Event(db, "CancelDlg", "No", "EndDialog", "Return", "1", 1);
    }

    /// <summary>
    /// Builds the first page shown for an installed product. Its two large buttons lead to the
    /// repair and remove confirmation pages.
    /// </summary>
    private static void AddMaintenanceTypeDlg(MsiDatabase db, bool hasBanner = false)
    {
        db.InsertRow("Dialog", new object[]
        {
            "MaintenanceTypeDlg", 50, 50, DlgW, DlgH, DlgAttrStandard,
            "[ProductName] Setup", "Repair", "Repair", "Cancel"
        });

        if (hasBanner)
            Ctrl(db, "MaintenanceTypeDlg", "ABannerBmp", "Bitmap", 0, 0, DlgW, BannerLineY, CtrlDefault,
                null, "bannrbmp", null);

        int headerAttrs = hasBanner ? CtrlDefault : CtrlTransparent;

        Ctrl(db, "MaintenanceTypeDlg", "Title", "Text",
            BannerTitleX, BannerTitleY, BannerTitleW, BannerTitleH,
            headerAttrs, null, "{\\VerdanaBold13}Modify [ProductName] Installation", "Repair");
        Ctrl(db, "MaintenanceTypeDlg", "Subtitle", "Text",
            BannerSubX, BannerSubY, BannerSubW, BannerSubH,
            headerAttrs, null, "Select the operation you wish to perform.", "Title");

        Ctrl(db, "MaintenanceTypeDlg", "BannerLine", "Line", 0, BannerLineY, DlgW, 0,
            CtrlDefault, null, null, null);

        Ctrl(db, "MaintenanceTypeDlg", "Description", "Text", ContentX, 60, ContentW, 30, CtrlDefault, null,
            "[ProductName] is already installed. Choose an option below or click Cancel to exit.", "Subtitle");

        // The two buttons are 120 by 30, at y 110 to 140 and 150 to 180, under the description
        // that spans y 60 to 90.
        Ctrl(db, "MaintenanceTypeDlg", "Repair", "PushButton",
            ContentX, 110, 120, 30, CtrlDefault, null, "&Repair", "Remove");
        Ctrl(db, "MaintenanceTypeDlg", "Remove", "PushButton",
            ContentX, 150, 120, 30, CtrlDefault, null, "Re&move", "Cancel");

        Ctrl(db, "MaintenanceTypeDlg", "BottomLine", "Line", 0, BottomLineY, DlgW, 0,
            CtrlDefault, null, null, null);

        Ctrl(db, "MaintenanceTypeDlg", "Cancel", "PushButton", BtnCancelX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "Cancel", "Description");

        // Both buttons replace this page. Each confirmation page's Back returns here.
        Event(db, "MaintenanceTypeDlg", "Repair", "NewDialog", "VerifyRepairDlg", "1", 1);
        Event(db, "MaintenanceTypeDlg", "Remove", "NewDialog", "VerifyRemoveDlg", "1", 1);
        Event(db, "MaintenanceTypeDlg", "Cancel", "SpawnDialog", "CancelDlg", "1", 1);
    }

    /// <summary>
    /// Builds the repair confirmation page. Its Repair button sets the reinstall properties and
    /// then ends the wizard.
    /// </summary>
    private static void AddVerifyRepairDlg(MsiDatabase db, bool hasBanner = false)
    {
        db.InsertRow("Dialog", new object[]
        {
            "VerifyRepairDlg", 50, 50, DlgW, DlgH, DlgAttrStandard,
            "[ProductName] Setup", "Repair", "Repair", "Cancel"
        });

        if (hasBanner)
            Ctrl(db, "VerifyRepairDlg", "ABannerBmp", "Bitmap", 0, 0, DlgW, BannerLineY, CtrlDefault,
                null, "bannrbmp", null);

        int headerAttrs = hasBanner ? CtrlDefault : CtrlTransparent;

        Ctrl(db, "VerifyRepairDlg", "Title", "Text",
            BannerTitleX, BannerTitleY, BannerTitleW, BannerTitleH,
            headerAttrs, null, "{\\VerdanaBold13}Repair [ProductName]", "Repair");
        Ctrl(db, "VerifyRepairDlg", "Subtitle", "Text",
            BannerSubX, BannerSubY, BannerSubW, BannerSubH,
            headerAttrs, null, "The wizard is ready to repair [ProductName].", "Title");

        Ctrl(db, "VerifyRepairDlg", "BannerLine", "Line", 0, BannerLineY, DlgW, 0,
            CtrlDefault, null, null, null);

        Ctrl(db, "VerifyRepairDlg", "Description", "Text", ContentX, 60, ContentW, 40, CtrlDefault, null,
            "Click Repair to restore [ProductName] to its original state. This will fix any missing or corrupted files. Click Back to change your selection or Cancel to exit.", "Subtitle");

        Ctrl(db, "VerifyRepairDlg", "BottomLine", "Line", 0, BottomLineY, DlgW, 0,
            CtrlDefault, null, null, null);

        Ctrl(db, "VerifyRepairDlg", "Back", "PushButton", BtnBackX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "< &Back", "Description");
        Ctrl(db, "VerifyRepairDlg", "Repair", "PushButton", BtnNextX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "&Repair", "Cancel");
        Ctrl(db, "VerifyRepairDlg", "Cancel", "PushButton", BtnCancelX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "Cancel", "Back");

        Event(db, "VerifyRepairDlg", "Back", "NewDialog", "MaintenanceTypeDlg", "1", 1);
        // The properties are set at Orderings 1 and 2, before EndDialog at 3, so they are in place
        // when the wizard returns. REINSTALL is also what ProgressDlg and Exit test to show their
        // repair text.
        Event(db, "VerifyRepairDlg", "Repair", "[REINSTALL]", "ALL", "1", 1);
        Event(db, "VerifyRepairDlg", "Repair", "[REINSTALLMODE]", "omus", "1", 2);
        Event(db, "VerifyRepairDlg", "Repair", "EndDialog", "Return", "1", 3);
        Event(db, "VerifyRepairDlg", "Cancel", "SpawnDialog", "CancelDlg", "1", 1);
    }

    /// <summary>
    /// Builds the remove confirmation page. Its Remove button sets REMOVE to ALL at Ordering 1 and
    /// then ends the wizard at Ordering 2.
    /// </summary>
    private static void AddVerifyRemoveDlg(MsiDatabase db, bool hasBanner = false)
    {
        db.InsertRow("Dialog", new object[]
        {
            "VerifyRemoveDlg", 50, 50, DlgW, DlgH, DlgAttrStandard,
            "[ProductName] Setup", "Remove", "Remove", "Cancel"
        });

        if (hasBanner)
            Ctrl(db, "VerifyRemoveDlg", "ABannerBmp", "Bitmap", 0, 0, DlgW, BannerLineY, CtrlDefault,
                null, "bannrbmp", null);

        int headerAttrs = hasBanner ? CtrlDefault : CtrlTransparent;

        Ctrl(db, "VerifyRemoveDlg", "Title", "Text",
            BannerTitleX, BannerTitleY, BannerTitleW, BannerTitleH,
            headerAttrs, null, "{\\VerdanaBold13}Remove [ProductName]", "Remove");
        Ctrl(db, "VerifyRemoveDlg", "Subtitle", "Text",
            BannerSubX, BannerSubY, BannerSubW, BannerSubH,
            headerAttrs, null, "You have chosen to remove [ProductName].", "Title");

        Ctrl(db, "VerifyRemoveDlg", "BannerLine", "Line", 0, BannerLineY, DlgW, 0,
            CtrlDefault, null, null, null);

        Ctrl(db, "VerifyRemoveDlg", "Description", "Text", ContentX, 60, ContentW, 40, CtrlDefault, null,
            "Click Remove to uninstall [ProductName] from your computer. Click Back to change your selection or Cancel to exit.", "Subtitle");

        Ctrl(db, "VerifyRemoveDlg", "BottomLine", "Line", 0, BottomLineY, DlgW, 0,
            CtrlDefault, null, null, null);

        Ctrl(db, "VerifyRemoveDlg", "Back", "PushButton", BtnBackX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "< &Back", "Description");
        Ctrl(db, "VerifyRemoveDlg", "Remove", "PushButton", BtnNextX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "&Remove", "Cancel");
        Ctrl(db, "VerifyRemoveDlg", "Cancel", "PushButton", BtnCancelX, BtnY, BtnW, BtnH,
            CtrlDefault, null, "Cancel", "Back");

        Event(db, "VerifyRemoveDlg", "Back", "NewDialog", "MaintenanceTypeDlg", "1", 1);
        // REMOVE set here is what ProgressDlg and Exit test to pick their remove texts.
        Event(db, "VerifyRemoveDlg", "Remove", "[REMOVE]", "ALL", "1", 1);
        Event(db, "VerifyRemoveDlg", "Remove", "EndDialog", "Return", "1", 2);
        Event(db, "VerifyRemoveDlg", "Cancel", "SpawnDialog", "CancelDlg", "1", 1);
    }

    /// <summary>
    /// Rows are action, condition and sequence number. WelcomeDlg runs at 1230 on a first install,
    /// and MaintenanceTypeDlg runs at 1231 on an installed product unless RESUME or Preselected is
    /// set. Both conditions include an Installed test with opposite sense, so only one of the two
    /// can show.
    /// </summary>
    private static void UpdateInstallUISequence(MsiDatabase db)
    {
        db.InsertRow("InstallUISequence", new object[] { "WelcomeDlg", "NOT Installed", 1230 });
        db.InsertRow("InstallUISequence", new object[] { "MaintenanceTypeDlg", "Installed AND NOT RESUME AND NOT Preselected", 1231 });
        // Negative numbers mark the termination dialogs: -1 for success, -2 for a user exit and -3
        // for a fatal error. These rows have no condition.
        db.InsertRow("InstallUISequence", new object[] { "Exit", null, -1 });
        db.InsertRow("InstallUISequence", new object[] { "UserExit", null, -2 });
        db.InsertRow("InstallUISequence", new object[] { "FatalError", null, -3 });
    }

    /// <summary>
    /// The administrative sequence gets only the three termination dialogs; it shows no wizard
    /// pages.
    /// </summary>
    private static void UpdateAdminUISequence(MsiDatabase db)
    {
        db.InsertRow("AdminUISequence", new object[] { "Exit", null, -1 });
        db.InsertRow("AdminUISequence", new object[] { "UserExit", null, -2 });
        db.InsertRow("AdminUISequence", new object[] { "FatalError", null, -3 });
    }

    /// <summary>
    /// Writes one Control row with the arguments in column order. The Help column is always null.
    /// controlNext must name a control of the same dialog, or be null to end the tab chain there.
    /// </summary>
    private static void Ctrl(MsiDatabase db, string dialog, string control, string type,
        int x, int y, int w, int h, int attributes, string? property, string? text, string? controlNext)
    {
        db.InsertRow("Control", new object[]
        {
            dialog, control, type, x, y, w, h, attributes, property, text, controlNext, null
        });
    }

    /// <summary>
    /// Writes one ControlEvent row. condition "1" makes the event run on every click, and ordering
    /// sets the run order among the events of one control.
    /// </summary>
    private static void Event(MsiDatabase db, string dialog, string control, string eventName,
        string argument, string condition, int ordering)
    {
        db.InsertRow("ControlEvent", new object[]
        {
            dialog, control, eventName, argument, condition, ordering
        });
    }

    /// <summary>
    /// Decoded once when the class is initialized and read only by EmbedErrorIcon, when no usable
    /// custom icon path is given.
    /// </summary>
    private static readonly byte[] DefaultErrorIconBytes = Convert.FromBase64String("AAABAAEAICAAAAEAIACoEAAAFgAAACgAAAAgAAAAQAAAAAEAIAAAAAAAABAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAOD/AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAD/////AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P//////AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA////////////////AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/////////////////AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAOD/AADg/////////////////wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P////////////////8AAOD/AADg/wAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA4P8AAOD/AADg/wAA4P////////////////8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/////////////////wAA4P8AAOD/AADg/wAA4P8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA4P8AAOD/AADg/wAA4P8AAOD/////////////////AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/////////////////AADg/wAA4P8AAOD/AADg/wAA4P8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P////////////////8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/////////////////AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/////////////////AADg/wAA4P8AAOD/AADg/wAA4P////////////////8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAAAAAAAAAAAAAAAAAAAAAAAAAAAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P////////////////8AAOD/AADg/wAA4P////////////////8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P////////////////8AAOD/////////////////AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAAAAAAAAAAAAAAAAAAAAAAAAAAAADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P///////////////////////////wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AAAAAAAAAAAAAAAAAAAAAAAAAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/////////////////AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAAAAAAAAAAAAAAAAAAAAAAAAAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD///////////////////////////AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P////////////////8AAOD/////////////////AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/////////////////wAA4P8AAOD/AADg/////////////////wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAAAAAAAAAAAAAAAAAAAAAAAAAAAADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P////////////////8AAOD/AADg/wAA4P8AAOD/AADg/////////////////wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P////////////////8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/////////////////AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA4P8AAOD/AADg/wAA4P8AAOD/////////////////AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/////////////////AADg/wAA4P8AAOD/AADg/wAA4P8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAADg/wAA4P8AAOD/AADg/////////////////wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/////////////////AADg/wAA4P8AAOD/AADg/wAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAADg/wAA4P////////////////8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/////////////////AADg/wAA4P8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA////////////////AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/////////////////AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA/////wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD//////wAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAA4P8AAOD/AADg/wAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA4P8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
}
