namespace InstallerStudio.Core.Models;

/// <summary>
/// One custom action of a project; CustomActionPopulator turns it into CustomAction, Binary and
/// InstallExecuteSequence rows.
/// </summary>
public class CustomAction
{
    public string Name { get; set; } = string.Empty;
    public CustomActionType Type { get; set; }
    public CustomActionExecution Execution { get; set; }
    public CustomActionTiming Timing { get; set; }
    /// <summary>
    /// A file path or inline script, a property or directory name, depending on Type.
    /// </summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>
    /// Arguments, entry point or value, depending on Type.
    /// </summary>
    public string Target { get; set; } = string.Empty;
    public string Condition { get; set; } = string.Empty;
    public bool ContinueOnError { get; set; }
    /// <summary>
    /// Zero takes the sequence number from Timing.
    /// </summary>
    public int Sequence { get; set; }
}

/// <summary>
/// Kinds of custom action.
/// </summary>
public enum CustomActionType
{
    PowerShellScript,
    VBScript,
    JScript,
    ExeFile,
    ExeCommand,
    DllFunction,
    ManagedCode,
    SetProperty,
    DirectorySet
}

/// <summary>
/// When in the install script a custom action runs.
/// </summary>
public enum CustomActionExecution
{
    Immediate,
    Deferred,
    Rollback,
    Commit
}

/// <summary>
/// Where a custom action is placed in InstallExecuteSequence.
/// </summary>
public enum CustomActionTiming
{
    BeforeInstallInitialize,
    AfterInstallInitialize,
    BeforeInstallFiles,
    AfterInstallFiles,
    BeforeInstallFinalize,
    AfterInstallFinalize,
    OnUninstallBeforeRemoveFiles,
    OnUninstallAfterRemoveFiles
}
