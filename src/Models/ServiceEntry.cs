namespace InstallerStudio.Core.Models;

/// <summary>
/// A Windows service installed from one of the packaged executables.
/// </summary>
public class ServiceEntry
{
    public string Name { get; set; } = string.Empty;
    public string ServiceName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Relative path of the service executable within the source folder.
    /// </summary>
    public string ExecutablePath { get; set; } = string.Empty;
    public string Arguments { get; set; } = string.Empty;
    public ServiceType ServiceType { get; set; } = ServiceType.OwnProcess;
    public ServiceStartType StartType { get; set; } = ServiceStartType.Auto;
    public ServiceErrorControl ErrorControl { get; set; } = ServiceErrorControl.Normal;
    public ServiceAccount Account { get; set; } = ServiceAccount.LocalSystem;
    public string CustomAccountName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    /// <summary>
    /// Service names separated by semicolons.
    /// </summary>
    public string Dependencies { get; set; } = string.Empty;
    public string LoadOrderGroup { get; set; } = string.Empty;
    public bool InteractiveProcess { get; set; }
    public bool StartOnInstall { get; set; } = true;
    public bool StopOnInstall { get; set; }
    public bool StopOnUninstall { get; set; } = true;
    public bool DeleteOnUninstall { get; set; } = true;
    /// <summary>
    /// Seconds to wait for the service; zero does not wait.
    /// </summary>
    public int WaitTimeout { get; set; }
}
