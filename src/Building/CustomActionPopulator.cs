using InstallerStudio.Core.Database;
using InstallerStudio.Core.Models;

namespace InstallerStudio.Core.Building;

/// <summary>
/// Populates CustomAction, Binary, and InstallExecuteSequence tables from model data.
/// </summary>
public static class CustomActionPopulator
{
    // CA type bitmask values per Windows Installer SDK
    private const int TypeDllInBinary = 1;
    private const int TypeExeInBinary = 2;
    private const int TypeJScriptInBinary = 5;
    private const int TypeVBScriptInBinary = 6;
    private const int TypeExeFromProperty = 50;  // 2 + property source
    private const int TypeSetDirectory = 35;      // 3 + directory source
    private const int TypeSetProperty = 51;        // 3 + property source

    // CA execution flags
    private const int FlagContinueOnError = 0x0040;
    private const int FlagRollback = 0x0100;
    private const int FlagCommit = 0x0200;
    private const int FlagDeferred = 0x0400;
    private const int FlagNoImpersonate = 0x0800;

    /// <summary>
    /// Populates CustomAction, Binary, and InstallExecuteSequence tables.
    /// </summary>
    public static void Populate(MsiDatabase database, List<CustomAction>? actions, BuildConfig? config = null, Action<string>? log = null)
    {
        if (actions == null || actions.Count == 0)
            return;

        // The offsets are static and live for the whole process, so they are reset here to start
        // each build at the timing defaults. Without this, a second Populate call would inherit
        // numbers shifted by the first run. Concurrent builds share this field.
        _sequenceOffsets.Clear();

        var populated = 0;

        foreach (var action in actions)
        {
            log?.Invoke($"  CustomAction dump: Name='{action.Name}', Type={action.Type}, Execution={action.Execution}, Timing={action.Timing}, Source='{action.Source}', Target='{action.Target}', Condition='{action.Condition}', ContinueOnError={action.ContinueOnError}");

            if (!ValidateAction(action, log))
                continue;

            // Every character outside letters, digits, underscore and dot becomes an underscore,
            // so "My Action!" becomes "My_Action_". Two names that differ only in such characters
            // map to the same key and produce duplicate primary keys.
            var safeName = SanitizeName(action.Name);

            switch (action.Type)
            {
                case CustomActionType.PowerShellScript:
                    PopulatePowerShellAction(database, action, safeName, log);
                    break;

                case CustomActionType.VBScript:
                    PopulateScriptAction(database, action, safeName, TypeVBScriptInBinary, "VBScript", log);
                    break;

                case CustomActionType.JScript:
                    PopulateScriptAction(database, action, safeName, TypeJScriptInBinary, "JScript", log);
                    break;

                case CustomActionType.ExeFile:
                    PopulateExeFileAction(database, action, safeName, log);
                    break;

                case CustomActionType.ExeCommand:
                    PopulateExeCommandAction(database, action, safeName, log);
                    break;

                case CustomActionType.DllFunction:
                    PopulateDllAction(database, action, safeName, log);
                    break;

                case CustomActionType.ManagedCode:
                    if (!PopulateManagedCodeAction(database, action, safeName, config, log))
                        continue;
                    break;

                case CustomActionType.SetProperty:
                    PopulateSimpleAction(database, action, safeName, TypeSetProperty, log);
                    break;

                case CustomActionType.DirectorySet:
                    PopulateSimpleAction(database, action, safeName, TypeSetDirectory, log);
                    break;
            }

            // A managed-code action whose tools are missing or whose packaging fails wrote no rows
            // and is not counted, so the skipped warning below includes it.
            populated++;
        }

        if (populated < actions.Count)
            log?.Invoke($"  WARNING: {actions.Count - populated} custom action(s) skipped due to validation or packaging errors.");

        log?.Invoke($"  {populated} custom action(s) configured.");
    }

    /// <summary>
    /// Creates standard MSI tables required for custom action support.
    /// </summary>
    public static void CreateTables(MsiDatabase database)
    {
        if (!database.HasTable("CustomAction"))
        {
            // The CustomAction and Binary tables are created only when they are absent, so calling
            // this again on the same database has no effect.
            database.CreateTable("CustomAction",
                "CREATE TABLE `CustomAction` (`Action` CHAR(72) NOT NULL, `Type` SHORT NOT NULL, `Source` CHAR(72), `Target` CHAR(255) PRIMARY KEY `Action`)",
                ["Action", "Type", "Source", "Target"]);
        }

        if (!database.HasTable("Binary"))
        {
            database.CreateTable("Binary",
                "CREATE TABLE `Binary` (`Name` CHAR(72) NOT NULL, `Data` OBJECT NOT NULL PRIMARY KEY `Name`)",
                ["Name", "Data"]);
        }
    }

    /// <summary>
    /// Embeds a PowerShell script and adds a property-setting CA plus an exe CA that runs it.
    /// </summary>
    private static void PopulatePowerShellAction(MsiDatabase database, CustomAction action, string safeName, Action<string>? log)
    {
        // PowerShell requires a wrapper: a property-setting CA followed by an exe CA that reads that property

        var wrapperActionName = safeName + "_Cmd";
        // The Action and Name columns are CHAR(72). Truncating can make two long names collide
        // after the suffix is cut off.
        if (wrapperActionName.Length > 72)
            wrapperActionName = wrapperActionName[..72];

        // Step 1: Embed the .ps1 as a binary named CA_{safeName}_ps1
        var scriptBinaryName = "CA_" + safeName + "_ps1";
        if (scriptBinaryName.Length > 72)
            scriptBinaryName = scriptBinaryName[..72];
        EmbedBinarySource(database, scriptBinaryName, action.Source, log);

        // Step 2: Create a property-setting CA that computes the powershell command line
        var args = string.IsNullOrEmpty(action.Target) ? "" : " " + action.Target;
        // The [#name] form is written with the Binary key, and only the property holds the command
        // line: the exe row's Target would be appended to it as arguments.
        var cmdLine = "powershell.exe -NoProfile -ExecutionPolicy Bypass -File [#" + scriptBinaryName + "]" + args;
        // The setter runs immediately whatever the action's execution: a property set inside the
        // install script is not published, and a deferred exe row reads its property when the
        // script is written.
        var propType = TypeSetProperty | GetContinueFlag(action);
        // The property name equals the wrapper action name, so the exe row's Source points at the
        // property this row sets. The setter must run first, and the sequence below gives it the
        // lower number.
        database.InsertRow("CustomAction", [wrapperActionName, propType, wrapperActionName, cmdLine]);

        // Step 3: Create the actual exe CA that reads that property
        var exeType = TypeExeFromProperty | GetExecutionFlags(action) | GetContinueFlag(action);
        database.InsertRow("CustomAction", [safeName, exeType, wrapperActionName, null]);

        // Step 4: Wrapper + main CA both sequenced, main CA in the following slot
        var seqNum = GetSequenceNumber(action);
        var condition = GetCondition(action);
        // The condition is the same on both rows, so the setter and the runner run or skip
        // together.
        database.InsertRow("InstallExecuteSequence", [wrapperActionName, condition, seqNum]);
        database.InsertRow("InstallExecuteSequence", [safeName, condition, seqNum + 1]);

        // The two rows used seqNum and seqNum + 1, so two slots are reserved. The next action of
        // the same timing therefore lands after the main action rather than on top of it.
        _sequenceOffsets[action.Timing] = _sequenceOffsets.GetValueOrDefault(action.Timing) + 2;

        log?.Invoke($"  CustomAction: '{action.Name}' (PowerShell, {action.Execution}, seq {seqNum})");
    }

    private static void PopulateScriptAction(MsiDatabase database, CustomAction action, string safeName, int baseType, string label, Action<string>? log)
    {
        var binaryName = "CA_" + safeName;
        if (binaryName.Length > 72)
            binaryName = binaryName[..72];

        EmbedBinarySource(database, binaryName, action.Source, log);

        var type = baseType | GetExecutionFlags(action) | GetContinueFlag(action);
        var target = string.IsNullOrEmpty(action.Target) ? null : action.Target;

        database.InsertRow("CustomAction", [safeName, type, binaryName, target]);

        var seq = InsertSequenceEntry(database, action, safeName);

        log?.Invoke($"  CustomAction: '{action.Name}' ({label}, {action.Execution}, seq {seq})");
    }

    private static void PopulateExeFileAction(MsiDatabase database, CustomAction action, string safeName, Action<string>? log)
    {
        var binaryName = "CA_" + safeName;
        if (binaryName.Length > 72)
            binaryName = binaryName[..72];

        EmbedBinarySource(database, binaryName, action.Source, log);

        var type = TypeExeInBinary | GetExecutionFlags(action) | GetContinueFlag(action);
        var target = string.IsNullOrEmpty(action.Target) ? null : action.Target;

        database.InsertRow("CustomAction", [safeName, type, binaryName, target]);

        var seq = InsertSequenceEntry(database, action, safeName);

        log?.Invoke($"  CustomAction: '{action.Name}' (ExeFile, {action.Execution}, seq {seq})");
    }

    private static void PopulateDllAction(MsiDatabase database, CustomAction action, string safeName, Action<string>? log)
    {
        var binaryName = "CA_" + safeName;
        if (binaryName.Length > 72)
            binaryName = binaryName[..72];

        EmbedBinarySource(database, binaryName, action.Source, log);

        var type = TypeDllInBinary | GetExecutionFlags(action) | GetContinueFlag(action);

        database.InsertRow("CustomAction", [safeName, type, binaryName, action.Target]);

        var seq = InsertSequenceEntry(database, action, safeName);

        log?.Invoke($"  CustomAction: '{action.Name}' (DllFunction, {action.Execution}, seq {seq})");
    }

    private static bool PopulateManagedCodeAction(MsiDatabase database, CustomAction action, string safeName, BuildConfig? config, Action<string>? log)
    {
        // Find WiX tools (MakeSfxCA.exe + SfxCA.dll)
        var (makeSfxCa, sfxCaDll) = ManagedCaPackager.FindWixTools(config?.MakeSfxCaPath);

        if (makeSfxCa == null || sfxCaDll == null)
        {
            log?.Invoke($"  ERROR: Skipping '{action.Name}' — WiX tools (MakeSfxCA.exe / SfxCA.dll) not found. Install WiX Toolset or set MakeSfxCaPath.");
            return false;
        }

        log?.Invoke($"    Using MakeSfxCA: {makeSfxCa}");
        log?.Invoke($"    Using SfxCA.dll: {sfxCaDll}");

        // Package the managed DLL into a DTF custom action
        var tempDir = Path.GetTempPath();
        // The managed DLL is packaged into a DTF self-extracting DLL in the temp folder. A null
        // result means packaging failed, and the action is skipped with no rows written.
        var dtfPath = ManagedCaPackager.Package(
            action.Source,
            action.Target,
            safeName,
            tempDir,
            makeSfxCa,
            sfxCaDll,
            log);

        if (dtfPath == null)
        {
            log?.Invoke($"  ERROR: Failed to package managed DLL for '{action.Name}'. Skipping.");
            return false;
        }

        try
        {
            // Embed the DTF as Binary
            var binaryName = "CA_" + safeName;
            if (binaryName.Length > 72)
                binaryName = binaryName[..72];

            // The packaged file is embedded as a stream, and the finally block deletes the temp
            // copy whether or not the insert succeeds.
            database.InsertRowWithStream("Binary", 1, [binaryName, dtfPath]);

            // Create DLL CA pointing to the embedded DTF
            var type = TypeDllInBinary | GetExecutionFlags(action) | GetContinueFlag(action);

            database.InsertRow("CustomAction", [safeName, type, binaryName, action.Target]);

            var seq = InsertSequenceEntry(database, action, safeName);

            log?.Invoke($"  CustomAction: '{action.Name}' (ManagedCode/DTF, {action.Execution}, seq {seq})");
            return true;
        }
        finally
        {
            // Clean up temp DTF
            try { if (File.Exists(dtfPath)) File.Delete(dtfPath); } catch { }
        }
    }

    private static void PopulateExeCommandAction(MsiDatabase database, CustomAction action, string safeName, Action<string>? log)
    {
        // ExeCommand requires a wrapper pattern:
        // 1. SetProperty action that sets a property to the command line
        // 2. ExeFromProperty action that Runs the property value

        var propertyName = safeName + "_Cmd";
        if (propertyName.Length > 72)
            propertyName = propertyName[..72];

        // SetProperty CA — sets the property to the actual command. It runs immediately whatever
        // the action's execution, since a deferred exe row reads its property when the script is
        // written.
        var propType = TypeSetProperty | GetContinueFlag(action);
        // Source holds the executable path, and the command line is built in the property from it.
        // Target, which holds the arguments, goes on the exe row below.
        database.InsertRow("CustomAction", [propertyName, propType, propertyName, action.Source]);

        // ExeFromProperty CA — runs whatever is in the property
        var exeType = TypeExeFromProperty | GetExecutionFlags(action) | GetContinueFlag(action);
        var target = string.IsNullOrEmpty(action.Target) ? null : action.Target;
        database.InsertRow("CustomAction", [safeName, exeType, propertyName, target]);

        // Sequence both — property setter first, then the actual CA
        var seqNum = GetSequenceNumber(action);
        var condition = GetCondition(action);
        database.InsertRow("InstallExecuteSequence", [propertyName, condition, seqNum]);
        database.InsertRow("InstallExecuteSequence", [safeName, condition, seqNum + 1]);

        // Both rows took a slot, so the offset moves by two to keep the next action from reusing
        // seqNum + 1.
        _sequenceOffsets[action.Timing] = _sequenceOffsets.GetValueOrDefault(action.Timing) + 2; // reserved an extra slot

        log?.Invoke($"  CustomAction: '{action.Name}' (ExeCommand, {action.Execution}, seq {seqNum})");
    }

    private static void PopulateSimpleAction(MsiDatabase database, CustomAction action, string safeName, int baseType, Action<string>? log)
    {
        var type = baseType | GetExecutionFlags(action) | GetContinueFlag(action);

        database.InsertRow("CustomAction", [safeName, type, action.Source, action.Target]);

        var seq = InsertSequenceEntry(database, action, safeName);
        // The type is read back from baseType for the log only. Any other value is shown as
        // Unknown.
        string typeStr = baseType switch
        {
            TypeSetProperty => "SetProperty",
            TypeSetDirectory => "DirectorySet",
            _ => "Unknown"
        };

        log?.Invoke($"  CustomAction: '{action.Name}' ({typeStr}, {action.Execution}, seq {seq})");
    }

    private static bool ValidateAction(CustomAction action, Action<string>? log)
    {
        if (string.IsNullOrWhiteSpace(action.Name))
        {
            log?.Invoke("  WARNING: Skipping custom action with empty Name.");
            return false;
        }

        switch (action.Type)
        {
            case CustomActionType.ExeCommand:
                if (string.IsNullOrWhiteSpace(action.Source))
                {
                    log?.Invoke($"  WARNING: Skipping '{action.Name}' — ExeCommand requires an executable path in Source.");
                    return false;
                }
                // This is only a warning. An unquoted path with spaces is still accepted and
                // passed through unchanged.
                if (action.Source.Contains(' ') && !action.Source.StartsWith('"'))
                    log?.Invoke($"  WARNING: '{action.Name}' Source contains spaces — ensure only the executable path is in Source, arguments go in Target.");
                break;

            case CustomActionType.PowerShellScript:
                if (string.IsNullOrWhiteSpace(action.Source))
                {
                    log?.Invoke($"  WARNING: Skipping '{action.Name}' — PowerShellScript requires script content or file path in Source.");
                    return false;
                }
                break;

            case CustomActionType.VBScript:
            case CustomActionType.JScript:
                if (string.IsNullOrWhiteSpace(action.Source))
                {
                    log?.Invoke($"  WARNING: Skipping '{action.Name}' — {action.Type} requires script content or file path in Source.");
                    return false;
                }
                break;

            case CustomActionType.ExeFile:
                if (string.IsNullOrWhiteSpace(action.Source))
                {
                    log?.Invoke($"  WARNING: Skipping '{action.Name}' — ExeFile requires an EXE file path in Source.");
                    return false;
                }
                break;

            case CustomActionType.DllFunction:
                if (string.IsNullOrWhiteSpace(action.Source))
                {
                    log?.Invoke($"  WARNING: Skipping '{action.Name}' — DllFunction requires a DLL file path in Source.");
                    return false;
                }
                if (string.IsNullOrWhiteSpace(action.Target))
                {
                    log?.Invoke($"  WARNING: Skipping '{action.Name}' — DllFunction requires a function entry point in Target.");
                    return false;
                }
                break;

            case CustomActionType.ManagedCode:
                if (string.IsNullOrWhiteSpace(action.Source))
                {
                    log?.Invoke($"  WARNING: Skipping '{action.Name}' — ManagedCode requires a managed DLL file path in Source.");
                    return false;
                }
                // ManagedCode is the only type that requires Source to exist on disk at validation
                // time. Script and exe sources may be inline text instead.
                if (!File.Exists(action.Source))
                {
                    log?.Invoke($"  WARNING: Skipping '{action.Name}' — Managed DLL not found: {action.Source}");
                    return false;
                }
                if (string.IsNullOrWhiteSpace(action.Target))
                {
                    log?.Invoke($"  WARNING: Skipping '{action.Name}' — ManagedCode requires an entry point method name in Target.");
                    return false;
                }
                break;

            case CustomActionType.SetProperty:
                if (string.IsNullOrWhiteSpace(action.Source))
                {
                    log?.Invoke($"  WARNING: Skipping '{action.Name}' — SetProperty requires a property name in Source.");
                    return false;
                }
                if (string.IsNullOrWhiteSpace(action.Target))
                {
                    log?.Invoke($"  WARNING: Skipping '{action.Name}' — SetProperty requires a value in Target.");
                    return false;
                }
                break;

            case CustomActionType.DirectorySet:
                if (string.IsNullOrWhiteSpace(action.Source))
                {
                    log?.Invoke($"  WARNING: Skipping '{action.Name}' — DirectorySet requires a directory identifier in Source.");
                    return false;
                }
                if (string.IsNullOrWhiteSpace(action.Target))
                {
                    log?.Invoke($"  WARNING: Skipping '{action.Name}' — DirectorySet requires a path value in Target.");
                    return false;
                }
                break;
        }

        return true;
    }

    /// <summary>
    /// Embed a file as a binary stream, or inline content as a binary blob.
    /// </summary>
    private static void EmbedBinarySource(MsiDatabase database, string binaryName, string source, Action<string>? log)
    {
        // If Source names an existing file, that file is embedded. Otherwise the Source text
        // itself becomes the payload, so a mistyped path gets embedded as literal text instead of
        // failing.
        if (File.Exists(source))
        {
            database.InsertRowWithStream("Binary", 1, [binaryName, source]);
        }
        else
        {
            // Inline content — write to temp, embed, then delete
            var tempPath = Path.Combine(Path.GetTempPath(), $"{binaryName}_{Guid.NewGuid():N}.tmp");
            try
            {
                File.WriteAllText(tempPath, source);

                database.InsertRowWithStream("Binary", 1, [binaryName, tempPath]);
            }
            finally
            {
                // The delete always runs, even if writing or inserting threw. Any exception from
                // those steps still propagates to the caller.
                try { File.Delete(tempPath); } catch { }
            }

            log?.Invoke($"    Embedded inline content as binary '{binaryName}'.");
        }
    }

    /// <summary>
    /// Compute execution timing flags.
    /// </summary>
    private static int GetExecutionFlags(CustomAction action)
    {
        // Deferred, rollback and commit actions also get the no-impersonate flag, so they run in
        // system context. Rollback and commit actions run in the script too: without the in-script
        // bit 0x400, 0x100 and 0x200 mean first-sequence and once-per-process. Immediate execution
        // adds no bits.
        return action.Execution switch
        {
            CustomActionExecution.Deferred => FlagDeferred | FlagNoImpersonate,
            CustomActionExecution.Rollback => FlagDeferred | FlagRollback | FlagNoImpersonate,
            CustomActionExecution.Commit => FlagDeferred | FlagCommit | FlagNoImpersonate,
            _ => 0
        };
    }

    /// <summary>
    /// If ContinueOnError, add the appropriate flag to the CA type.
    /// </summary>
    private static int GetContinueFlag(CustomAction action)
    {
        // With this flag set, a nonzero return from the action is ignored and does not fail the
        // install.
        return action.ContinueOnError ? FlagContinueOnError : 0;
    }

    /// <summary>
    /// Running offsets, one per timing, that account for the sequence numbers already taken at
    /// that timing, multi-row actions taking two (e.g., ExeCommand wrapper: Sequence + 1).
    /// </summary>
    private static readonly Dictionary<CustomActionTiming, int> _sequenceOffsets = new();

    private static readonly Dictionary<CustomActionTiming, int> TimingSequenceNumbers = new()
    {
        [CustomActionTiming.BeforeInstallInitialize] = 1490,
        [CustomActionTiming.AfterInstallInitialize] = 1510,
        [CustomActionTiming.BeforeInstallFiles] = 3990,
        [CustomActionTiming.AfterInstallFiles] = 4005,
        [CustomActionTiming.BeforeInstallFinalize] = 6590,
        [CustomActionTiming.AfterInstallFinalize] = 6610,
        [CustomActionTiming.OnUninstallBeforeRemoveFiles] = 3490,
        [CustomActionTiming.OnUninstallAfterRemoveFiles] = 3510
    };

    /// <summary>
    /// Resolve the sequence number from either explicit setting or timing-based default.
    /// </summary>
    private static int GetSequenceNumber(CustomAction action)
    {
        if (action.Sequence > 0)
            return action.Sequence;

        // A Timing with no entry in the table falls back to 4002, which sits between the
        // BeforeInstallFiles and AfterInstallFiles defaults.
        var defaultSeq = TimingSequenceNumbers.GetValueOrDefault(action.Timing, 4002);

        // Timing-based numbers are shifted by the sequence slots already taken at the same timing
        // in this run, so actions at other timings do not push them toward the standard actions.
        // For example, two AfterInstallFiles actions get 4005 and 4006, and a two-row
        // AfterInstallFiles action before them pushes both up by 2. An explicit Sequence returns
        // early and ignores the offset.
        return defaultSeq + _sequenceOffsets.GetValueOrDefault(action.Timing);
    }

    /// <summary>
    /// Wrap user condition with REMOVE="ALL" for on-uninstall actions.
    /// </summary>
    private static string? GetCondition(CustomAction action)
    {
        var userCondition = action.Condition;

        if (string.IsNullOrWhiteSpace(userCondition))
            return action.Timing is CustomActionTiming.OnUninstallBeforeRemoveFiles or CustomActionTiming.OnUninstallAfterRemoveFiles
                ? "REMOVE=\"ALL\""
                : null;

        // The user condition is parenthesised so that an OR inside it cannot escape the
        // REMOVE="ALL" test. For example, A OR B becomes (A OR B) AND REMOVE="ALL".
        if (action.Timing is CustomActionTiming.OnUninstallBeforeRemoveFiles or CustomActionTiming.OnUninstallAfterRemoveFiles)
            return $"({userCondition}) AND REMOVE=\"ALL\"";

        return userCondition;
    }

    /// <summary>
    /// Insert an InstallExecuteSequence row and increment the running offset; returns the row's
    /// sequence number.
    /// </summary>
    private static int InsertSequenceEntry(MsiDatabase database, CustomAction action, string safeName)
    {
        var seqNum = GetSequenceNumber(action);
        var condition = GetCondition(action);

        // GetCondition already returns the REMOVE="ALL" condition for uninstall timings that have
        // a blank user condition. This branch only applies if that rule changes.
        if (condition == null &&
            action.Timing is CustomActionTiming.OnUninstallBeforeRemoveFiles or CustomActionTiming.OnUninstallAfterRemoveFiles)
        {
            condition = "REMOVE=\"ALL\"";
        }

        database.InsertRow("InstallExecuteSequence", [safeName, condition, seqNum]);

        // The offset is raised even when Sequence was set explicitly, so one explicit action still
        // shifts every later timing-based action of its Timing by one.
        _sequenceOffsets[action.Timing] = _sequenceOffsets.GetValueOrDefault(action.Timing) + 1;
        return seqNum;
    }

    /// <summary>
    /// Sanitize a custom action name to alphanumerics, underscores and dots only.
    /// </summary>
    private static string SanitizeName(string name)
    {
        return System.Text.RegularExpressions.Regex.Replace(name, @"[^A-Za-z0-9_.]", "_");
    }
}
