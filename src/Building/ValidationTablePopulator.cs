/*
 * Builds the _Validation metadata table of an MSI database. One call creates the table's schema,
 * and a second fills it with one row per column of a fixed list of standard MSI tables, giving
 * each column's nullability, numeric range, foreign-key target, data category and description.
 * CreateTable must run before Populate, because Populate only inserts into "_Validation" and never
 * creates it. Populate sends every row through a local helper that turns the optional numbers into
 * boxed ints or nulls for InsertRow and counts the rows, and that count is reported through the
 * optional log callback at the end. Both methods are static and keep no state between calls.
 */
using System;
using InstallerStudio.Core.Database;

namespace InstallerStudio.Core.Building;

/// <summary>
/// Populates the _Validation table with column metadata.
/// </summary>
public static class ValidationTablePopulator
{
    /// <summary>
    /// Creates the _Validation table schema in the database.
    /// </summary>
    public static void CreateTable(MsiDatabase database)
    {
        // The SQL declares ten columns, and the trailing arguments name the same ten in the same
        // order. AddColumn passes its values to InsertRow in this order, so a column added or
        // moved here must be matched there. The composite primary key on Table and Column allows
        // one metadata row per column of a given table. MinValue and MaxValue are LONG, KeyColumn
        // is SHORT, and the rest are strings, which is why AddColumn boxes numbers and passes
        // strings through unchanged.
        database.CreateTable("_Validation",
            "CREATE TABLE `_Validation` (" +
            "`Table` CHAR(32) NOT NULL, " +
            "`Column` CHAR(32) NOT NULL, " +
            "`Nullable` CHAR(4) NOT NULL, " +
            "`MinValue` LONG, " +
            "`MaxValue` LONG, " +
            "`KeyTable` CHAR(255), " +
            "`KeyColumn` SHORT, " +
            "`Category` CHAR(32), " +
            "`Set` CHAR(255), " +
            "`Description` CHAR(255) " +
            "PRIMARY KEY `Table`, `Column`)",
            "Table", "Column", "Nullable", "MinValue", "MaxValue", "KeyTable", "KeyColumn", "Category", "Set", "Description");
    }

    /// <summary>
    /// Populates _Validation with standard MSI table column definitions.
    /// </summary>
    public static void Populate(MsiDatabase database, Action<string>? log = null)
    {
        // The count is captured by AddColumn and read once by the final log message. If an
        // InsertRow call throws, the exception leaves Populate before the log line runs, so a
        // partial count is never reported.
        int count = 0;

        // Each parameter maps to one _Validation column except Set, which has no parameter and is
        // always written as null. The bounds are long? so wide literals such as -0x80000000, which
        // C# types as long, are accepted. keyColumn is short? to match the SHORT schema column.
        // Any null argument is stored as null. Example: the Feature.Level call stores Table
        // "Feature", Column "Level", Nullable "N", MinValue 0 and MaxValue 32767, with null for
        // KeyTable, KeyColumn, Category and Set.
        void AddColumn(string table, string column, string nullable, long? minValue, long? maxValue, string? keyTable, short? keyColumn, string? category, string description)
        {
            // Each optional number is unwrapped, narrowed to int and boxed, or replaced with null.
            // The (object) cast gives both branches of the conditional a common type. The
            // narrowing changes no value passed in this method, because the widest range used,
            // -0x80000000 to 0x7FFFFFFF, is exactly the Int32 range. The ninth value, null, fills
            // Set, so category and description must stay on either side of it to keep schema
            // order.
            database.InsertRow("_Validation",
                table, column, nullable,
                minValue.HasValue ? (object)(int)minValue.Value : null,
                maxValue.HasValue ? (object)(int)maxValue.Value : null,
                keyTable,
                keyColumn.HasValue ? (object)(int)keyColumn.Value : null,
                category, null,
                description);
            // There is one increment per call, so the sequence-table loop below adds three per
            // pass and twelve in total.
            count++;
        }

        // Property table
        AddColumn("Property", "Property", "N", null, null, null, null, "Identifier", "Primary key, property name");
        // Nullable is stored as the string "Y" or "N" in the CHAR(4) column rather than as a bool,
        // and every row in this method uses one of those two strings.
        AddColumn("Property", "Value", "Y", null, null, null, null, "Text", "Property value");

        // Component table
        AddColumn("Component", "Component", "N", null, null, null, null, "Identifier", "Primary key, component name");
        // ComponentId uses the Guid category and is nullable, while the Component key above is an
        // Identifier and must be present.
        AddColumn("Component", "ComponentId", "Y", null, null, null, null, "Guid", "GUID identifying the component");
        // A foreign-key row sets KeyTable to the referenced table and KeyColumn to the 1-based
        // position of the referenced column in that table's key. Directory's key is its single
        // Directory column, so the position here is 1.
        AddColumn("Component", "Directory_", "N", null, null, "Directory", 1, "Identifier", "Foreign key to Directory table");
        // Attributes rows pass null for range, key and category alike, so a bitmask column is
        // described only by its nullability and description text.
        AddColumn("Component", "Attributes", "N", null, null, null, null, null, "Component attributes bitmask");
        AddColumn("Component", "Condition", "Y", null, null, null, null, "Condition", "Condition for component installation");
        AddColumn("Component", "KeyPath", "Y", null, null, "File", 1, "Identifier", "Foreign key to File, Registry, or ODBCDataSource");

        // Directory table
        AddColumn("Directory", "Directory", "N", null, null, null, null, "Identifier", "Primary key, directory name");
        // Directory_Parent points back at Directory column 1 of its own table. Because it is "Y",
        // a row may have no parent.
        AddColumn("Directory", "Directory_Parent", "Y", null, null, "Directory", 1, "Identifier", "Foreign key to parent directory");
        AddColumn("Directory", "DefaultDir", "N", null, null, null, null, "DefaultDir", "Default install path for the directory");

        // Feature table
        AddColumn("Feature", "Feature", "N", null, null, null, null, "Identifier", "Primary key, feature name");
        // Feature_Parent points back at Feature column 1 and, like Directory_Parent, is nullable.
        AddColumn("Feature", "Feature_Parent", "Y", null, null, "Feature", 1, "Identifier", "Foreign key to parent feature");
        AddColumn("Feature", "Title", "Y", null, null, null, null, "Text", "Short feature title for UI");
        AddColumn("Feature", "Description", "Y", null, null, null, null, "Text", "Longer feature description");
        // 0x7FFF is 32767, the largest positive signed 16-bit value. Display and Level both span 0
        // to 32767, and that upper bound recurs on most integer columns below.
        AddColumn("Feature", "Display", "Y", 0, 0x7FFF, null, null, null, "Display order in feature tree");
        AddColumn("Feature", "Level", "N", 0, 0x7FFF, null, null, null, "Installation level (0 = disabled)");
        AddColumn("Feature", "Directory_", "Y", null, null, "Directory", 1, "Identifier", "Default install directory for feature");
        AddColumn("Feature", "Attributes", "N", null, null, null, null, null, "Feature attributes bitmask");

        // FeatureComponents table
        AddColumn("FeatureComponents", "Feature_", "N", null, null, "Feature", 1, "Identifier", "Foreign key to Feature table");
        AddColumn("FeatureComponents", "Component_", "N", null, null, "Component", 1, "Identifier", "Foreign key to Component table");

        // File table
        AddColumn("File", "File", "N", null, null, null, null, "Identifier", "Primary key, file identifier");
        AddColumn("File", "Component_", "N", null, null, "Component", 1, "Identifier", "Foreign key to Component table");
        // The Filename category is shared with Shortcut.Name, and both descriptions give the
        // short|long form.
        AddColumn("File", "FileName", "N", null, null, null, null, "Filename", "File name on target (short|long)");
        // FileSize is bounded by 0x7FFFFFFF (2147483647), the largest positive 32-bit value,
        // rather than the 16-bit limit used by the Sequence column below.
        AddColumn("File", "FileSize", "N", 0, 0x7FFFFFFF, null, null, null, "File size in bytes");
        AddColumn("File", "Version", "Y", null, null, null, null, "Version", "File version string");
        AddColumn("File", "Language", "Y", null, null, null, null, "Language", "Language IDs for the file");
        AddColumn("File", "Attributes", "Y", null, null, null, null, null, "File attributes bitmask");
        // Sequence starts at 1, so a file sequence of 0 lies outside the recorded range, while
        // Media.LastSequence below starts at 0.
        AddColumn("File", "Sequence", "N", 1, 0x7FFF, null, null, null, "Sequence number within media cabinet");

        // Media table
        AddColumn("Media", "DiskId", "N", 1, 0x7FFF, null, null, null, "Primary key, disk ID");
        AddColumn("Media", "LastSequence", "N", 0, 0x7FFF, null, null, null, "Last file sequence on this disk");
        AddColumn("Media", "DiskPrompt", "Y", null, null, null, null, "Text", "UI prompt for disk swap");
        AddColumn("Media", "Cabinet", "Y", null, null, null, null, "Cabinet", "Cabinet file name or stream");
        AddColumn("Media", "VolumeLabel", "Y", null, null, null, null, "Text", "Volume label of the disk");
        // Source uses the Property category, so it holds a property name rather than a path.
        AddColumn("Media", "Source", "Y", null, null, null, null, "Property", "Property specifying source location");

        // Sequence tables (share same column structure)
        foreach (string seqTable in new[] { "InstallExecuteSequence", "InstallUISequence", "AdminExecuteSequence", "AdminUISequence" })
        {
            // Within the loop the table name changes on each pass while the three column names
            // repeat, so every (Table, Column) pair stays distinct under the composite primary
            // key. Four tables times three rows gives twelve inserts.
            AddColumn(seqTable, "Action", "N", null, null, null, null, "Identifier", "Primary key, action name");
            AddColumn(seqTable, "Condition", "Y", null, null, null, null, "Condition", "Optional condition for running action");
            // The range -4 to 32767 lets the negative values named in the description fall inside
            // the bounds, and the column is also nullable.
            AddColumn(seqTable, "Sequence", "Y", -4, 0x7FFF, null, null, null, "Sequence number; negative = special");
        }

        // Registry table
        AddColumn("Registry", "Registry", "N", null, null, null, null, "Identifier", "Primary key, registry entry identifier");
        // Root is bounded -1 to 3, which covers exactly the five values listed in its description.
        AddColumn("Registry", "Root", "N", -1, 3, null, null, null, "Registry root: -1=user, 0=HKCR, 1=HKCU, 2=HKLM, 3=HKU");
        AddColumn("Registry", "Key", "N", null, null, null, null, "RegPath", "Registry key path");
        AddColumn("Registry", "Name", "Y", null, null, null, null, "Formatted", "Registry value name; null = default");
        AddColumn("Registry", "Value", "Y", null, null, null, null, "Formatted", "Registry value data");
        AddColumn("Registry", "Component_", "N", null, null, "Component", 1, "Identifier", "Foreign key to Component table");

        // RemoveFile table
        AddColumn("RemoveFile", "FileKey", "N", null, null, null, null, "Identifier", "Primary key, remove-file entry identifier");
        AddColumn("RemoveFile", "Component_", "N", null, null, "Component", 1, "Identifier", "Foreign key to Component table");
        // WildCardFilename appears only on this column. It lets FileName hold a pattern, unlike
        // the Filename category used by File.FileName and Shortcut.Name.
        AddColumn("RemoveFile", "FileName", "Y", null, null, null, null, "WildCardFilename", "File name pattern to remove; null = remove directory");
        AddColumn("RemoveFile", "DirProperty", "N", null, null, null, null, "Identifier", "Property holding directory path");
        // The range 1 to 3 matches the three listed modes, so 0 falls outside it.
        AddColumn("RemoveFile", "InstallMode", "N", 1, 3, null, null, null, "When to remove: 1=install, 2=uninstall, 3=both");

        // Shortcut table
        AddColumn("Shortcut", "Shortcut", "N", null, null, null, null, "Identifier", "Primary key, shortcut identifier");
        AddColumn("Shortcut", "Directory_", "N", null, null, "Directory", 1, "Identifier", "Target directory for shortcut");
        AddColumn("Shortcut", "Name", "N", null, null, null, null, "Filename", "Shortcut file name (short|long)");
        AddColumn("Shortcut", "Component_", "N", null, null, "Component", 1, "Identifier", "Foreign key to Component table");
        // Target has its own Shortcut category, since its description allows either an advertised
        // feature or a non-advertised target.
        AddColumn("Shortcut", "Target", "N", null, null, null, null, "Shortcut", "Advertised feature or non-advertised target");
        AddColumn("Shortcut", "Arguments", "Y", null, null, null, null, "Formatted", "Command-line arguments");
        AddColumn("Shortcut", "Description", "Y", null, null, null, null, "Text", "Shortcut description");
        // Hotkey is nullable with the usual 0 to 32767 range.
        AddColumn("Shortcut", "Hotkey", "Y", 0, 0x7FFF, null, null, null, "Hot key for shortcut");
        AddColumn("Shortcut", "Icon_", "Y", null, null, "Icon", 1, "Identifier", "Foreign key to Icon table");
        // -0x8000 to 0x7FFF is -32768 to 32767, the full signed 16-bit range, so icon indexes may
        // be negative. ProgId.IconIndex below uses the same bounds.
        AddColumn("Shortcut", "IconIndex", "Y", -0x8000, 0x7FFF, null, null, null, "Index of icon within icon file");
        AddColumn("Shortcut", "ShowCmd", "Y", null, null, null, null, null, "Show state: 1=normal, 3=max, 7=min");
        AddColumn("Shortcut", "WkDir", "Y", null, null, null, null, "Identifier", "Property name for working directory");

        // Icon table
        AddColumn("Icon", "Name", "N", null, null, null, null, "Identifier", "Primary key, icon identifier");
        // The Binary category marks stream data here and in Binary.Data.
        AddColumn("Icon", "Data", "N", null, null, null, null, "Binary", "Icon binary stream data");

        // Error table
        AddColumn("Error", "Error", "N", 0, 0x7FFF, null, null, null, "Primary key, error code number");
        // Template is the category used here and by ActionText.Template.
        AddColumn("Error", "Message", "Y", null, null, null, null, "Template", "Error message template string");

        // Upgrade table
        AddColumn("Upgrade", "UpgradeCode", "N", null, null, null, null, "Guid", "Upgrade code GUID shared across versions");
        AddColumn("Upgrade", "VersionMin", "Y", null, null, null, null, "Version", "Minimum version (inclusive or exclusive)");
        AddColumn("Upgrade", "VersionMax", "Y", null, null, null, null, "Version", "Maximum version (exclusive)");
        AddColumn("Upgrade", "Language", "Y", null, null, null, null, "Language", "Language filter; null = all");
        AddColumn("Upgrade", "Attributes", "N", null, null, null, null, null, "Detection and migration attribute bitmask");
        AddColumn("Upgrade", "Remove", "Y", null, null, null, null, "Formatted", "Features to remove from old product");
        AddColumn("Upgrade", "ActionProperty", "N", null, null, null, null, "Identifier", "Property set to old product's ProductCode");

        // LaunchCondition table
        AddColumn("LaunchCondition", "Condition", "N", null, null, null, null, "Condition", "Primary key, launch condition expression");
        AddColumn("LaunchCondition", "Description", "N", null, null, null, null, "Formatted", "Message shown when condition is false");

        // TextStyle table
        AddColumn("TextStyle", "TextStyle", "N", null, null, null, null, "Identifier", "Primary key, text style name");
        AddColumn("TextStyle", "FaceName", "N", null, null, null, null, "Text", "Font face name");
        AddColumn("TextStyle", "Size", "N", 0, 0x7FFF, null, null, null, "Font size in points");
        // 0xFFFFFF is 16777215, the largest value three packed 8-bit channels can hold. The column
        // is nullable, so a style may leave color unset.
        AddColumn("TextStyle", "Color", "Y", 0, 0xFFFFFF, null, null, null, "RGB color value");
        // 0x0F is 15, the sum 1+2+4+8 of the four listed bits, so any combination of them is
        // within range.
        AddColumn("TextStyle", "StyleBits", "Y", 0, 0x0F, null, null, null, "Style bits: 1=bold,2=italic,4=underline,8=strike");

        // UIText table
        AddColumn("UIText", "Key", "N", null, null, null, null, "Identifier", "Primary key, UI text key");
        AddColumn("UIText", "Text", "Y", null, null, null, null, "Text", "Localizable UI text value");

        // ActionText table
        AddColumn("ActionText", "Action", "N", null, null, null, null, "Identifier", "Primary key, action name");
        AddColumn("ActionText", "Description", "Y", null, null, null, null, "Text", "Action description shown in progress");
        AddColumn("ActionText", "Template", "Y", null, null, null, null, "Template", "Template for ActionData messages");

        // Dialog table
        AddColumn("Dialog", "Dialog", "N", null, null, null, null, "Identifier", "Primary key, dialog name");
        // Centering is bounded 0 to 100 as a percentage, unlike the 0 to 32767 size limits that
        // follow.
        AddColumn("Dialog", "HCentering", "N", 0, 100, null, null, null, "Horizontal centering percentage");
        AddColumn("Dialog", "VCentering", "N", 0, 100, null, null, null, "Vertical centering percentage");
        AddColumn("Dialog", "Width", "N", 0, 0x7FFF, null, null, null, "Dialog width in dialog units");
        AddColumn("Dialog", "Height", "N", 0, 0x7FFF, null, null, null, "Dialog height in dialog units");
        AddColumn("Dialog", "Attributes", "Y", null, null, null, null, null, "Dialog attribute bitmask");
        AddColumn("Dialog", "Title", "Y", null, null, null, null, "Formatted", "Dialog title bar text");
        // References to Control use KeyColumn 2 because the Control rows below list Dialog_ first
        // and Control second. Control_First must be present, while Control_Default and
        // Control_Cancel are nullable.
        AddColumn("Dialog", "Control_First", "N", null, null, "Control", 2, "Identifier", "Control that receives initial focus");
        AddColumn("Dialog", "Control_Default", "Y", null, null, "Control", 2, "Identifier", "Default push button control");
        AddColumn("Dialog", "Control_Cancel", "Y", null, null, "Control", 2, "Identifier", "Control invoked on Escape key");

        // Control table
        AddColumn("Control", "Dialog_", "N", null, null, "Dialog", 1, "Identifier", "Foreign key to Dialog table");
        AddColumn("Control", "Control", "N", null, null, null, null, "Identifier", "Primary key, control name within dialog");
        // Type is an Identifier-category string, so control types are stored as names rather than
        // numbers.
        AddColumn("Control", "Type", "N", null, null, null, null, "Identifier", "Control type: PushButton, Text, Edit, etc.");
        AddColumn("Control", "X", "N", 0, 0x7FFF, null, null, null, "Horizontal position in dialog units");
        AddColumn("Control", "Y", "N", 0, 0x7FFF, null, null, null, "Vertical position in dialog units");
        AddColumn("Control", "Width", "N", 0, 0x7FFF, null, null, null, "Control width in dialog units");
        AddColumn("Control", "Height", "N", 0, 0x7FFF, null, null, null, "Control height in dialog units");
        AddColumn("Control", "Attributes", "Y", null, null, null, null, null, "Control attribute bitmask");
        AddColumn("Control", "Property", "Y", null, null, null, null, "Identifier", "Property linked to this control");
        AddColumn("Control", "Text", "Y", null, null, null, null, "Formatted", "Displayed text or resource reference");
        // Control_Next points at Control column 2, like the Dialog references, and is nullable.
        AddColumn("Control", "Control_Next", "Y", null, null, "Control", 2, "Identifier", "Next control in tab order");
        AddColumn("Control", "Help", "Y", null, null, null, null, "Text", "Tooltip and accessible help text");

        // ControlEvent table
        AddColumn("ControlEvent", "Dialog_", "N", null, null, "Dialog", 1, "Identifier", "Foreign key to Dialog table");
        // As in the Dialog rows, Dialog_ references Dialog column 1 and Control_ references
        // Control column 2, so together they point at one control.
        AddColumn("ControlEvent", "Control_", "N", null, null, "Control", 2, "Identifier", "Foreign key to Control table");
        AddColumn("ControlEvent", "Event", "N", null, null, null, null, "Formatted", "Event name to publish");
        AddColumn("ControlEvent", "Argument", "N", null, null, null, null, "Formatted", "Argument passed with the event");
        AddColumn("ControlEvent", "Condition", "Y", null, null, null, null, "Condition", "Condition under which event fires");
        // Ordering is nullable and bounded 0 to 32767.
        AddColumn("ControlEvent", "Ordering", "Y", 0, 0x7FFF, null, null, null, "Relative ordering for multiple events");

        // ControlCondition table
        AddColumn("ControlCondition", "Dialog_", "N", null, null, "Dialog", 1, "Identifier", "Foreign key to Dialog table");
        AddColumn("ControlCondition", "Control_", "N", null, null, "Control", 2, "Identifier", "Foreign key to Control table");
        // The Set column is null for every row, so the allowed action names appear only in this
        // description text.
        AddColumn("ControlCondition", "Action", "N", null, null, null, null, "Identifier", "Action: Show, Hide, Enable, Disable, Default, Indeterminate");
        AddColumn("ControlCondition", "Condition", "N", null, null, null, null, "Condition", "Condition evaluated to apply action");

        // EventMapping table
        AddColumn("EventMapping", "Dialog_", "N", null, null, "Dialog", 1, "Identifier", "Foreign key to Dialog table");
        AddColumn("EventMapping", "Control_", "N", null, null, "Control", 2, "Identifier", "Foreign key to Control table");
        // Event and Attribute are plain Identifier strings with no key table.
        AddColumn("EventMapping", "Event", "N", null, null, null, null, "Identifier", "Event name this control subscribes to");
        AddColumn("EventMapping", "Attribute", "N", null, null, null, null, "Identifier", "Control attribute updated by the event");

        // RadioButton table
        AddColumn("RadioButton", "Property", "N", null, null, null, null, "Identifier", "Property set by selecting this button");
        // Order starts at 1 here and in ListBox.Order.
        AddColumn("RadioButton", "Order", "N", 1, 0x7FFF, null, null, null, "Display order within the group");
        AddColumn("RadioButton", "Value", "N", null, null, null, null, "Formatted", "Value assigned to property on selection");
        AddColumn("RadioButton", "X", "N", 0, 0x7FFF, null, null, null, "Horizontal position in dialog units");
        AddColumn("RadioButton", "Y", "N", 0, 0x7FFF, null, null, null, "Vertical position in dialog units");
        AddColumn("RadioButton", "Width", "N", 0, 0x7FFF, null, null, null, "Button width in dialog units");
        AddColumn("RadioButton", "Height", "N", 0, 0x7FFF, null, null, null, "Button height in dialog units");
        AddColumn("RadioButton", "Text", "Y", null, null, null, null, "Text", "Button label");
        AddColumn("RadioButton", "Help", "Y", null, null, null, null, "Text", "Tooltip and accessible help text");

        // ListBox table
        AddColumn("ListBox", "Property", "N", null, null, null, null, "Identifier", "Property set by selecting this item");
        AddColumn("ListBox", "Order", "N", 1, 0x7FFF, null, null, null, "Display order within the list");
        AddColumn("ListBox", "Value", "N", null, null, null, null, "Formatted", "Value assigned to property on selection");
        AddColumn("ListBox", "Text", "Y", null, null, null, null, "Text", "Item display label");

        // CustomAction table
        AddColumn("CustomAction", "Action", "N", null, null, null, null, "Identifier", "Primary key, custom action name");
        // Type starts at 1, so 0 is excluded, and its upper bound is 32767.
        AddColumn("CustomAction", "Type", "N", 1, 0x7FFF, null, null, null, "Custom action type bitmask");
        // CustomSource is the category used only by this column.
        AddColumn("CustomAction", "Source", "Y", null, null, null, null, "CustomSource", "Source: Binary key, file key, directory, or property");
        AddColumn("CustomAction", "Target", "Y", null, null, null, null, "Formatted", "Target: DLL entry point, script, EXE path, property value");

        // Binary table
        AddColumn("Binary", "Name", "N", null, null, null, null, "Identifier", "Primary key, binary stream identifier");
        AddColumn("Binary", "Data", "N", null, null, null, null, "Binary", "Binary stream data");

        // ProgId table
        AddColumn("ProgId", "ProgId", "N", null, null, null, null, "Text", "Primary key, COM ProgID string");
        AddColumn("ProgId", "ProgId_Parent", "Y", null, null, "ProgId", 1, "Text", "Parent ProgID (versioned/version-independent pair)");
        AddColumn("ProgId", "Class_", "Y", null, null, null, null, "Guid", "Associated COM CLSID");
        AddColumn("ProgId", "Description", "Y", null, null, null, null, "Text", "Friendly description shown in shell");
        AddColumn("ProgId", "Icon_", "Y", null, null, "Icon", 1, "Identifier", "Foreign key to Icon table");
        AddColumn("ProgId", "IconIndex", "Y", -0x8000, 0x7FFF, null, null, null, "Index of icon within icon file");

        // Extension table
        AddColumn("Extension", "Extension", "N", null, null, null, null, "Text", "Primary key, file extension (without dot)");
        AddColumn("Extension", "Component_", "N", null, null, "Component", 1, "Identifier", "Foreign key to Component table");
        AddColumn("Extension", "ProgId_", "Y", null, null, "ProgId", 1, "Text", "Foreign key to ProgId table");
        AddColumn("Extension", "Feature_", "N", null, null, "Feature", 1, "Identifier", "Foreign key to Feature table");
        // MIME_ points at MIME column 1 while MIME.Extension_ points back at Extension, so the two
        // tables reference each other.
        AddColumn("Extension", "MIME_", "Y", null, null, "MIME", 1, "Text", "Foreign key to MIME table");

        // Verb table
        AddColumn("Verb", "Extension_", "N", null, null, "Extension", 1, "Text", "Foreign key to Extension table");
        AddColumn("Verb", "Verb", "N", null, null, null, null, "Text", "Shell verb name (e.g., open, print)");
        AddColumn("Verb", "Sequence", "Y", 0, 0x7FFF, null, null, null, "Ordering among verbs for the extension");
        AddColumn("Verb", "Command", "Y", null, null, null, null, "Formatted", "Verb menu item display text");
        AddColumn("Verb", "Argument", "Y", null, null, null, null, "Formatted", "Arguments appended to executable path");

        // MIME table
        AddColumn("MIME", "ContentType", "N", null, null, null, null, "Text", "Primary key, MIME content type string");
        // Extension_ must be present here, while the MIME_ reference from Extension is nullable.
        AddColumn("MIME", "Extension_", "N", null, null, "Extension", 1, "Text", "Foreign key to Extension table");
        AddColumn("MIME", "CLSID", "Y", null, null, null, null, "Guid", "COM CLSID associated with this MIME type");

        // ServiceInstall table
        AddColumn("ServiceInstall", "ServiceInstall", "N", null, null, null, null, "Identifier", "Primary key, service install identifier");
        AddColumn("ServiceInstall", "Name", "N", null, null, null, null, "Formatted", "Internal service name (SCM registry key)");
        AddColumn("ServiceInstall", "DisplayName", "Y", null, null, null, null, "Formatted", "Localized display name shown in Services MMC");
        AddColumn("ServiceInstall", "ServiceType", "N", null, null, null, null, null, "Service type: 0x10=OwnProcess, 0x20=ShareProcess");
        // StartType 0 to 4 and ErrorControl 0 to 3 match the five and four values their
        // descriptions list.
        AddColumn("ServiceInstall", "StartType", "N", 0, 4, null, null, null, "Start type: 0=Boot,1=System,2=Auto,3=Demand,4=Disabled");
        AddColumn("ServiceInstall", "ErrorControl", "N", 0, 3, null, null, null, "Error control: 0=Ignore,1=Normal,2=Severe,3=Critical");
        AddColumn("ServiceInstall", "LoadOrderGroup", "Y", null, null, null, null, "Formatted", "Service load order group");
        AddColumn("ServiceInstall", "Dependencies", "Y", null, null, null, null, "Formatted", "Null-delimited dependency list");
        // StartName and Password are nullable Formatted strings, and their descriptions give null
        // its own meaning.
        AddColumn("ServiceInstall", "StartName", "Y", null, null, null, null, "Formatted", "Account name (null = LocalSystem)");
        AddColumn("ServiceInstall", "Password", "Y", null, null, null, null, "Formatted", "Account password (null = not used)");
        AddColumn("ServiceInstall", "Arguments", "Y", null, null, null, null, "Formatted", "Arguments passed to service at start");
        // As in Registry, RemoveFile, Shortcut and Extension, Component_ references Component
        // column 1 and must be present.
        AddColumn("ServiceInstall", "Component_", "N", null, null, "Component", 1, "Identifier", "Foreign key to Component table");
        AddColumn("ServiceInstall", "Description", "Y", null, null, null, null, "Formatted", "Long description shown in Services MMC");

        // ServiceControl table
        AddColumn("ServiceControl", "ServiceControl", "N", null, null, null, null, "Identifier", "Primary key, service control identifier");
        AddColumn("ServiceControl", "Name", "N", null, null, null, null, "Formatted", "Name of service to control");
        // 0xBB is 187, so Event is bounded 0 to 187.
        AddColumn("ServiceControl", "Event", "N", 0, 0xBB, null, null, null, "Control event bitmask: start/stop/delete on install/uninstall");
        AddColumn("ServiceControl", "Arguments", "Y", null, null, null, null, "Formatted", "Arguments passed to service start");
        // Wait is limited to 0 and 1 and may be null.
        AddColumn("ServiceControl", "Wait", "Y", 0, 1, null, null, null, "Wait for service to complete: 0=no, 1=yes (default)");
        AddColumn("ServiceControl", "Component_", "N", null, null, "Component", 1, "Identifier", "Foreign key to Component table");

        // CreateFolder table
        AddColumn("CreateFolder", "Directory_", "N", null, null, "Directory", 1, "Identifier", "Foreign key to Directory table");
        // Both columns are non-nullable references, one to Directory and one to Component, each at
        // column 1.
        AddColumn("CreateFolder", "Component_", "N", null, null, "Component", 1, "Identifier", "Foreign key to Component table");

        // MsiLockPermissionsEx table
        AddColumn("MsiLockPermissionsEx", "MsiLockPermissionsEx", "N", null, null, null, null, "Identifier", "Primary key, permission entry identifier");
        // LockObject records no KeyTable, and the Table column beside it holds the target table's
        // name as data.
        AddColumn("MsiLockPermissionsEx", "LockObject", "N", null, null, null, null, "Identifier", "Foreign key to target table (Directory, File, Registry, or ServiceInstall)");
        AddColumn("MsiLockPermissionsEx", "Table", "N", null, null, null, null, "Identifier", "Target table: CreateFolder, File, Registry, or ServiceInstall");
        // FormattedSDDLText is the category used only by this column.
        AddColumn("MsiLockPermissionsEx", "SDDLText", "N", null, null, null, null, "FormattedSDDLText", "SDDL security descriptor string");
        AddColumn("MsiLockPermissionsEx", "Condition", "Y", null, null, null, null, "Condition", "Optional condition for applying permissions");

        // MsiAssembly table
        AddColumn("MsiAssembly", "Component_", "N", null, null, "Component", 1, "Identifier", "Primary key, foreign key to Component table");
        AddColumn("MsiAssembly", "Feature_", "N", null, null, "Feature", 1, "Identifier", "Foreign key to Feature table");
        // Both File references are nullable and point at File column 1.
        AddColumn("MsiAssembly", "File_Manifest", "Y", null, null, "File", 1, "Identifier", "Foreign key to File for assembly manifest");
        AddColumn("MsiAssembly", "File_Application", "Y", null, null, "File", 1, "Identifier", "Foreign key to File for application file");
        // Attributes is limited to 0 and 1 and may be null.
        AddColumn("MsiAssembly", "Attributes", "Y", 0, 1, null, null, null, "Assembly type: 0=.NET, 1=Win32");

        // MsiAssemblyName table
        AddColumn("MsiAssemblyName", "Component_", "N", null, null, "Component", 1, "Identifier", "Foreign key to Component table");
        // Name and Value are both non-nullable Text strings with no range.
        AddColumn("MsiAssemblyName", "Name", "N", null, null, null, null, "Text", "Assembly name attribute (e.g., name, version, culture)");
        AddColumn("MsiAssemblyName", "Value", "N", null, null, null, null, "Text", "Assembly name attribute value");

        // MsiFileHash table
        AddColumn("MsiFileHash", "File_", "N", null, null, "File", 1, "Identifier", "Primary key, foreign key to File table");
        // MinValue and MaxValue are both 0, so 0 is the only value inside the range.
        AddColumn("MsiFileHash", "Options", "N", 0, 0, null, null, null, "Hash options; must be 0");
        // -0x80000000 to 0x7FFFFFFF is -2147483648 to 2147483647, the full signed 32-bit range.
        // These are the widest bounds in the method and still pass through AddColumn's int
        // narrowing unchanged.
        AddColumn("MsiFileHash", "HashPart1", "N", -0x80000000, 0x7FFFFFFF, null, null, null, "First 32-bit part of MD5 hash");
        AddColumn("MsiFileHash", "HashPart2", "N", -0x80000000, 0x7FFFFFFF, null, null, null, "Second 32-bit part of MD5 hash");
        AddColumn("MsiFileHash", "HashPart3", "N", -0x80000000, 0x7FFFFFFF, null, null, null, "Third 32-bit part of MD5 hash");
        AddColumn("MsiFileHash", "HashPart4", "N", -0x80000000, 0x7FFFFFFF, null, null, null, "Fourth 32-bit part of MD5 hash");

        // At this point the count equals the number of AddColumn calls, 207 with the rows above.
        // The leading spaces indent the message in the log, and when log is null nothing is
        // written.
        log?.Invoke($"  _Validation table populated with {count} column metadata rows.");
    }
}
