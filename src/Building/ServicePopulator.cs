using System.Text.RegularExpressions;

using InstallerStudio.Core.Components;
using InstallerStudio.Core.Database;
using InstallerStudio.Core.Models;
using InstallerStudio.Core.Scanning;

namespace InstallerStudio.Core.Building;

/// <summary>
/// Populates ServiceInstall and ServiceControl tables in an MSI database.
/// Generates Service Control Manager registrations for installed services.
/// </summary>
public static class ServicePopulator
{
    // Win32 service type flags
    private const int SERVICE_WIN32_OWN_PROCESS = 0x00000010;
    /// <summary>
    /// Share-process services run several services in one host process; own-process services run
    /// alone.
    /// </summary>
    private const int SERVICE_WIN32_SHARE_PROCESS = 0x00000020;
    /// <summary>
    /// Interactive is a flag that is OR-ed onto the base type, not a separate type of its own.
    /// </summary>
    private const int SERVICE_INTERACTIVE_PROCESS = 0x00000100;

    // Start types
    private const int SERVICE_BOOT_START = 0x00000000;
    /// <summary>
    /// Boot and system start values are meant for drivers; using them for a Win32 service is
    /// accepted here as given.
    /// </summary>
    private const int SERVICE_SYSTEM_START = 0x00000001;
    private const int SERVICE_AUTO_START = 0x00000002;
    private const int SERVICE_DEMAND_START = 0x00000003;
    private const int SERVICE_DISABLED = 0x00000004;

    // Error control types
    private const int SERVICE_ERROR_IGNORE = 0x00000000;
    private const int SERVICE_ERROR_NORMAL = 0x00000001;
    /// <summary>
    /// The value 2 is not mapped from any option, so only ignore, normal and critical can be
    /// produced.
    /// </summary>
    private const int SERVICE_ERROR_CRITICAL = 0x00000003;

    // ServiceControl event flags
    private const int msidbServiceControlEventStart = 0x00000001;
    /// <summary>
    /// The install-time start and stop flags sit in the low bits; the uninstall variants are these
    /// values shifted left by four.
    /// </summary>
    private const int msidbServiceControlEventStop = 0x00000002;
    private const int msidbServiceControlEventStopUninstall = 0x00000020;
    /// <summary>
    /// 0x80 deletes the service only on uninstall; no delete-on-install flag is ever set.
    /// </summary>
    private const int msidbServiceControlEventDeleteUninstall = 0x00000080;

    /// <summary>
    /// Verifies that the ServiceInstall and ServiceControl tables exist in the database.
    /// Creates them from scratch if they do not (for databases without pre-existing template tables).
    /// </summary>
    public static void CreateTables(MsiDatabase database)
    {
        if (!database.HasTable("ServiceInstall"))
        {
            // The primary key is the ServiceInstall column; keys are limited to 72 characters by
            // the CHAR(72) column, which is why generated keys are truncated to 72.
            database.CreateTable(
                "ServiceInstall",
                "CREATE TABLE `ServiceInstall` (`ServiceInstall` CHAR(72) NOT NULL, `Name` CHAR(255) NOT NULL, `DisplayName` CHAR(255), `ServiceType` LONG NOT NULL, `StartType` LONG NOT NULL, `ErrorControl` LONG NOT NULL, `LoadOrderGroup` CHAR(255), `Dependencies` CHAR(255), `StartName` CHAR(255), `Password` CHAR(255), `Arguments` CHAR(255), `Component_` CHAR(72) NOT NULL, `Description` CHAR(255) PRIMARY KEY `ServiceInstall`)",
                "ServiceInstall", "Name", "DisplayName", "ServiceType", "StartType", "ErrorControl", "LoadOrderGroup", "Dependencies", "StartName", "Password", "Arguments", "Component_", "Description");
        }

        if (!database.HasTable("ServiceControl"))
        {
            database.CreateTable(
                "ServiceControl",
                "CREATE TABLE `ServiceControl` (`ServiceControl` CHAR(72) NOT NULL, `Name` CHAR(255) NOT NULL, `Event` SHORT NOT NULL, `Arguments` CHAR(255), `Wait` SHORT, `Component_` CHAR(72) NOT NULL PRIMARY KEY `ServiceControl`)",
                "ServiceControl", "Name", "Event", "Arguments", "Wait", "Component_");
        }
    }

    /// <summary>
    /// Populates ServiceInstall and ServiceControl rows for each configured service.
    /// </summary>
    /// <param name="database">Target MSI database.</param>
    /// <param name="services">Service entries to register.</param>
    /// <param name="filesByRelativePath">File lookup for resolving executable paths to components.</param>
    /// <param name="components">Component list for assignment (ServiceInstall must be nested in the component that contains the service executable).</param>
    /// <param name="log">Optional logging callback.</param>
    public static void Populate(
        MsiDatabase database,
        List<ServiceEntry> services,
        Dictionary<string, FileEntry> filesByRelativePath,
        List<Component> components,
        Action<string>? log = null)
    {
        // A null or empty list adds no rows and logs nothing, not even the zero count.
        if (services == null || services.Count == 0)
            return;

        var installedCount = 0;

        // Each skipped service only logs a warning; the build goes on with the remaining services.
        foreach (var service in services)
        {
            // Skip services with no name or executable
            if (string.IsNullOrWhiteSpace(service.ServiceName))
            {
                log?.Invoke($"  WARNING: Skipping service with empty ServiceName (Name='{service.Name}').");
                continue;
            }

            if (string.IsNullOrWhiteSpace(service.ExecutablePath))
            {
                log?.Invoke($"  WARNING: Skipping service '{service.ServiceName}' with empty ExecutablePath.");
                continue;
            }

            // Resolve the executable file → component
            if (!filesByRelativePath.TryGetValue(service.ExecutablePath, out var exeFile))
            {
                log?.Invoke($"  WARNING: Skipping service '{service.ServiceName}' — executable '{service.ExecutablePath}' not found in file set.");
                continue;
            }

            // The service rows must point at the component that holds the executable, so
            // installing and removing that component also registers and unregisters the service.
            var component = components.FirstOrDefault(c => c.Id == exeFile.ComponentId);
            if (component == null)
            {
                log?.Invoke($"  WARNING: Skipping service '{service.ServiceName}' — component '{exeFile.ComponentId}' not found.");
                continue;
            }

            // Generate safe table key (service name sanitized to 72 chars)
            var serviceKey = SanitizeName(string.IsNullOrWhiteSpace(service.Name) ? service.ServiceName : service.Name);
            // Names that differ only in disallowed characters, such as "A B" and "A-B" (both
            // become "A_B"), or that differ only after 69 characters, produce the same key. A
            // second insert with that key then collides on the primary key.
            var tableKey = Truncate("SI_" + serviceKey, 72);

            // Map enum values to Win32 constants
            var serviceType = MapServiceType(service);
            var startType = MapStartType(service.StartType);
            var errorControl = MapErrorControl(service.ErrorControl);
            var startName = MapStartName(service);
            // A password is written only for custom accounts. The built-in accounts have no
            // password, and LocalSystem also leaves StartName null.
            var password = service.Account == ServiceAccount.Custom && !string.IsNullOrEmpty(service.Password)
                ? service.Password
                : null;

            var dependenciesField = FormatDependencies(service.Dependencies);
            var loadOrderGroupField = NullIfEmpty(service.LoadOrderGroup);
            var argumentsField = NullIfEmpty(service.Arguments);
            var displayNameField = NullIfEmpty(service.DisplayName);
            var descriptionField = NullIfEmpty(service.Description);

            // INSERT ServiceInstall
            database.InsertRow("ServiceInstall", new object?[]
            {
                tableKey,               // ServiceInstall (key)
                service.ServiceName,    // Name
                displayNameField,       // DisplayName
                serviceType,            // ServiceType
                startType,              // StartType
                errorControl,           // ErrorControl
                loadOrderGroupField,    // LoadOrderGroup
                dependenciesField,      // Dependencies
                startName,              // StartName
                password,               // Password
                argumentsField,         // Arguments
                component.Id,           // Component_
                descriptionField        // Description
            });

            // Build event flags for ServiceControl
            var eventFlags = 0;
            // The flags combine; for example, stop plus start on install plus stop and delete on
            // uninstall gives 0x2|0x1|0x20|0x80 = 0xA3.
            if (service.StopOnInstall)
                eventFlags |= msidbServiceControlEventStop;
            if (service.StartOnInstall)
                eventFlags |= msidbServiceControlEventStart;
            if (service.StopOnUninstall)
                eventFlags |= msidbServiceControlEventStopUninstall;
            if (service.DeleteOnUninstall)
                eventFlags |= msidbServiceControlEventDeleteUninstall;

            // ServiceControl key — same sanitized name prefixed with SC_
            var controlKey = Truncate("SC_" + serviceKey, 72);
            // Wait field: 1 if a wait timeout is specified, otherwise 0
            int waitValue = service.WaitTimeout > 0 ? 1 : 0;

            // INSERT ServiceControl
            database.InsertRow("ServiceControl", new object?[]
            {
                controlKey,             // ServiceControl (key)
                service.ServiceName,    // Name
                eventFlags,             // Event
                null,                   // Arguments
                waitValue,              // Wait
                component.Id            // Component_
            });

            installedCount++;
            log?.Invoke($"  Service: '{service.Name}' ({service.ServiceName}, {service.StartType}, Component={component.Id})");
        }

        log?.Invoke($"  {installedCount} service(s) configured.");
    }

    /// <summary>
    /// Maps the ServiceType enum to Win32 service type flags.
    /// </summary>
    private static int MapServiceType(ServiceEntry service)
    {
        // Unknown enum values fall back to own-process rather than failing.
        var serviceType = service.ServiceType switch
        {
            ServiceType.OwnProcess => SERVICE_WIN32_OWN_PROCESS,
            ServiceType.ShareProcess => SERVICE_WIN32_SHARE_PROCESS,
            _ => SERVICE_WIN32_OWN_PROCESS
        };

        if (service.InteractiveProcess)
            serviceType |= SERVICE_INTERACTIVE_PROCESS;

        return serviceType;
    }

    /// <summary>
    /// Maps the ServiceStartType enum to the MSI start type constant.
    /// </summary>
    private static int MapStartType(ServiceStartType startType)
    {
        // Unknown start types default to auto start.
        return startType switch
        {
            ServiceStartType.Auto => SERVICE_AUTO_START,
            ServiceStartType.Demand => SERVICE_DEMAND_START,
            ServiceStartType.Disabled => SERVICE_DISABLED,
            ServiceStartType.Boot => SERVICE_BOOT_START,
            ServiceStartType.System => SERVICE_SYSTEM_START,
            _ => SERVICE_AUTO_START
        };
    }

    /// <summary>
    /// Maps the ServiceErrorControl enum to the MSI error control constant.
    /// </summary>
    private static int MapErrorControl(ServiceErrorControl errorControl)
    {
        return errorControl switch
        {
            ServiceErrorControl.Ignore => SERVICE_ERROR_IGNORE,
            ServiceErrorControl.Normal => SERVICE_ERROR_NORMAL,
            ServiceErrorControl.Critical => SERVICE_ERROR_CRITICAL,
            _ => SERVICE_ERROR_NORMAL
        };
    }

    /// <summary>
    /// Maps the service account enum and custom name to MSI StartName/Account values.
    /// </summary>
    private static string? MapStartName(ServiceEntry service)
    {
        // A null StartName makes the service run as LocalSystem; a custom account with no name
        // therefore also ends up as LocalSystem.
        return service.Account switch
        {
            ServiceAccount.LocalSystem => null,
            ServiceAccount.LocalService => @"NT AUTHORITY\LocalService",
            ServiceAccount.NetworkService => @"NT AUTHORITY\NetworkService",
            ServiceAccount.Custom => string.IsNullOrEmpty(service.CustomAccountName) ? null : service.CustomAccountName,
            _ => null
        };
    }

    /// <summary>
    /// Formats a semicolon-separated dependency list into the MSI Dependencies field format.
    /// Dependency names in the MSI Dependencies field: separated by [~]. Add trailing [~].
    /// </summary>
    private static string? FormatDependencies(string? dependencies)
    {
        if (string.IsNullOrWhiteSpace(dependencies))
            return null;

        // Example: "Tcpip; ;RpcSs" becomes "Tcpip[~]RpcSs[~]". Blank entries are dropped, and
        // input made only of separators returns null.
        var deps = dependencies
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (deps.Length == 0)
            return null;

        return string.Join("[~]", deps) + "[~]";
    }

    private static string? NullIfEmpty(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static string SanitizeName(string name)
    {
        // Only letters, digits, underscores and dots are kept; every other character, including
        // non-ASCII letters, becomes an underscore.
        return Regex.Replace(name, @"[^A-Za-z0-9_.]", "_");
    }

    private static string Truncate(string value, int maxLength)
    {
        if (value.Length <= maxLength)
            return value;

        return value.Substring(0, maxLength);
    }
}
