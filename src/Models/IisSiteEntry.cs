namespace InstallerStudio.Core.Models;

/// <summary>
/// An IIS website with its application pool and web applications.
/// </summary>
public class IisSiteEntry
{
    public string Name { get; set; } = string.Empty;
    public string SiteName { get; set; } = string.Empty;
    public string AppPoolName { get; set; } = string.Empty;
    public string PhysicalPath { get; set; } = string.Empty;
    public List<IisBinding> Bindings { get; set; } = new();
    public List<IisWebApplication> WebApplications { get; set; } = new();
    public IisRuntimeVersion RuntimeVersion { get; set; } = IisRuntimeVersion.V4;
    public IisPipelineMode PipelineMode { get; set; } = IisPipelineMode.Integrated;
    public IisAppPoolIdentity Identity { get; set; } = IisAppPoolIdentity.ApplicationPoolIdentity;
    public string CustomAccountName { get; set; } = string.Empty;
    public string CustomAccountPassword { get; set; } = string.Empty;
    public bool Enable32Bit { get; set; }
    public bool AutoStart { get; set; } = true;
    public bool RemoveOnUninstall { get; set; } = true;
}

/// <summary>
/// One binding of an IIS website.
/// </summary>
public class IisBinding
{
    public string Protocol { get; set; } = "http";
    public string IpAddress { get; set; } = "*";
    public int Port { get; set; } = 80;
    public string HostName { get; set; } = string.Empty;
}

/// <summary>
/// A web application under an IIS website; an empty AppPoolName uses the site's pool.
/// </summary>
public class IisWebApplication
{
    public string VirtualPath { get; set; } = string.Empty;
    public string PhysicalPath { get; set; } = string.Empty;
    public string AppPoolName { get; set; } = string.Empty;
}

/// <summary>
/// Managed runtime of an application pool.
/// </summary>
public enum IisRuntimeVersion
{
    V4,
    V2,
    NoManagedCode
}

/// <summary>
/// Request pipeline mode of an application pool.
/// </summary>
public enum IisPipelineMode
{
    Integrated,
    Classic
}

/// <summary>
/// Account an application pool runs as.
/// </summary>
public enum IisAppPoolIdentity
{
    ApplicationPoolIdentity,
    LocalSystem,
    LocalService,
    NetworkService,
    Custom
}
