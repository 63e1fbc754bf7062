namespace InstallerStudio.Core.Models;

/// <summary>
/// Service start types.
/// </summary>
public enum ServiceStartType
{
    /// <summary>Start automatically at boot</summary>
    Auto,

    /// <summary>Start on demand (manual)</summary>
    Demand,

    /// <summary>Disabled</summary>
    Disabled,

    /// <summary>Boot start (driver only)</summary>
    Boot,

    /// <summary>System start (driver only)</summary>
    System
}

/// <summary>
/// Service types.
/// </summary>
public enum ServiceType
{
    /// <summary>Own process</summary>
    OwnProcess,

    /// <summary>Share process</summary>
    ShareProcess
}

/// <summary>
/// Service account options.
/// </summary>
public enum ServiceAccount
{
    /// <summary>Local System account</summary>
    LocalSystem,

    /// <summary>Local Service account</summary>
    LocalService,

    /// <summary>Network Service account</summary>
    NetworkService,

    /// <summary>Custom username/password</summary>
    Custom
}

/// <summary>
/// Service error control.
/// </summary>
public enum ServiceErrorControl
{
    /// <summary>Ignore errors</summary>
    Ignore,

    /// <summary>Normal error</summary>
    Normal,

    /// <summary>Critical error</summary>
    Critical
}
