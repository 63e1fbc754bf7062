namespace InstallerStudio.Core.Models;

/// <summary>
/// Type of prerequisite.
/// </summary>
public enum PrerequisiteType
{
    /// <summary>.NET Runtime (Microsoft.NETCore.App)</summary>
    DotNetRuntime,
    
    /// <summary>.NET SDK</summary>
    DotNetSdk,
    
    /// <summary>.NET Framework (legacy)</summary>
    DotNetFramework,
    
    /// <summary>Visual C++ Redistributable</summary>
    VCRedist,
    
    /// <summary>WebView2 Runtime</summary>
    WebView2,
    
    /// <summary>Custom check/installer</summary>
    Custom
}

/// <summary>
/// Source for prerequisite installation.
/// </summary>
public enum PrerequisiteSource
{
    /// <summary>Bundled with the installer</summary>
    Bundled,
    
    /// <summary>Download from URL</summary>
    Download,
    
    /// <summary>Install via Windows Update</summary>
    WindowsUpdate
}

/// <summary>
/// Action to take when prerequisite installation fails.
/// </summary>
public enum PrerequisiteFailureAction
{
    /// <summary>Abort the main installation</summary>
    AbortInstallation,
    
    /// <summary>Show warning but continue</summary>
    WarnAndContinue,
    
    /// <summary>Skip silently</summary>
    Skip
}
