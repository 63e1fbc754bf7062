namespace InstallerStudio.Core.Models;

/// <summary>
/// Maps well-known install roots to Windows environment variables.
/// </summary>
public enum WellKnownRoot
{
    /// <summary>
    /// The installer output directory (selected by the user or per-computer default).
    /// At install time: the user-selected install path (e.g., C:\Program Files\MyApp).
    /// </summary>
    InstallDir,

    /// <summary>
    /// Machine-wide application data folder.
    /// At install time: %CommonAppData% (e.g., C:\ProgramData).
    /// </summary>
    CommonAppData,

    /// <summary>
    /// Machine-wide Start Menu programs folder.
    /// At install time: %CommonStartMenu% (e.g., C:\ProgramData\Microsoft\Windows\Start Menu).
    /// </summary>
    ProgramMenu,

    /// <summary>
    /// Machine-wide desktop folder.
    /// At install time: %CommonDesktop% (e.g., C:\Users\Public\Desktop).
    /// </summary>
    Desktop,

    /// <summary>
    /// Temporary working directory.
    /// At install time: %TEMP% (e.g., C:\Windows\Temp).
    /// </summary>
    Temp,

    /// <summary>
    /// Windows system root directory.
    /// At install time: %SystemRoot% (e.g., C:\Windows).
    /// </summary>
    Windows,

    /// <summary>
    /// System32 directory.
    /// At install time: %SystemRoot%\System32 (e.g., C:\Windows\System32).
    /// </summary>
    System,

    /// <summary>
    /// User-defined custom path relative to install dir.
    /// </summary>
    CustomPath,
}
