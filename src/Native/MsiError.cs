namespace InstallerStudio.Core.Native;

/// <summary>
/// MSI (Windows Installer) error codes returned by P/Invoke calls.
/// See: https://learn.microsoft.com/en-us/windows/win32/msi/error-codes
/// </summary>
public enum MsiError : uint
{
    /// <summary>
    /// Values must equal the codes the native calls return, so never renumber; zero is also the
    /// default.
    /// </summary>
    Success = 0,
    AccessDenied = 5,
    InvalidHandle = 6,
    InvalidParameter = 87,
    OpenFailed = 110,
    AlreadyExists = 183,
    UnknownProperty = 1608,
    FunctionFailed = 1627,
}
