namespace InstallerStudio.Core.Building;

using System.Text;
using System.Text.RegularExpressions;
using InstallerStudio.Core.Database;
using InstallerStudio.Core.Models;

/// <summary>
/// Generates MSI CustomAction + InstallExecuteSequence rows that run
/// <c>appcmd.exe</c> to install/configure/uninstall IIS websites,
/// application pools, and web applications.
///
/// Each command is run from the <c>[SystemFolder]inetsrv</c> directory
/// through a type-51 / type-50 custom action pair.
///
/// Execution order during install:
/// 1. CreatePool                  → appcmd add  apppool
/// 2. PoolIdentity                → appcmd set  apppool /processModel.*
/// 3. PoolOptions                 → appcmd set  apppool
/// 4. CreateSite                  → appcmd add  site
/// 5. SetPool                     → appcmd set  site (set app pool)
/// 6. AddApp per entry             → appcmd add  app
/// </summary>
public static class IisPopulator
{
    // MSI CustomAction type constants
    private const int TypeExeFromProperty = 50;
    /// <summary>
    /// Type 51 sets the property named in Source to the formatted Target text.
    /// </summary>
    private const int TypeSetProperty = 51;
    /// <summary>
    /// Deferred plus no-impersonate runs the command in the install script under the system
    /// account, which IIS configuration needs.
    /// </summary>
    private const int FlagDeferred = 1024;
    private const int FlagNoImpersonate = 2048;
    /// <summary>
    /// 0x40 makes the installer ignore the command's exit code, so a failed step does not roll back
    /// the install.
    /// </summary>
    private const int FlagContinueOnError = 0x40;
    /// <summary>
    /// 0x2000 keeps the installer from writing the action's Target to its log.
    /// </summary>
    private const int FlagHideTarget = 0x2000;

    // Standard InstallExecuteSequence anchors
    private const int InstallInitialize = 1501;
    private const int InstallFiles = 4000;
    private const int RemoveFiles = 3500;

    // Immediate set-property CAs must run BEFORE the deferred CA they feed into.
    // Sequences ~1470-1495 are between InstallValidate (1400) and InstallInitialize (1501).
    private const int ImmediateBaseSeq = 1470;
    // Deferred CAs run after InstallFiles (4000) — sequences 4060+.
    private const int InstallBaseSeq = 4060;
    // Uninstall deferred CAs run before RemoveFiles (3500) — sequences ~3470+.
    private const int UninstallBaseSeq = 3470;

    // Install-time CAs run on the first install only: not during a full uninstall, and not on a
    // repair or modify, where the IIS objects they add already exist.
    private const string InstallCondition = "NOT Installed";

    /// <summary>
    /// Adds IIS website management custom actions for the given sites.
    /// Ensures the CustomAction and InstallExecuteSequence tables exist via
    /// <see cref="CustomActionPopulator.CreateTables"/>.
    ///
    /// Each operation produces a <b>pair</b> of CA rows:
    /// a type-51 (Immediate Set Property) row that assembles the full
    /// appcmd path+args into a public property, and a type-50 (Deferred
    /// Exe-from-Property) row that reads the property and runs it elevated.
    /// </summary>
    public static void Populate(
        MsiDatabase database,
        List<IisSiteEntry> sites,
        Action<string>? log = null)
    {
        if (sites == null || sites.Count == 0)
            return;

        CustomActionPopulator.CreateTables(database);

        // All three counters run across every site, so each site's actions follow the previous
        // site's in sequence order.
        int immediateSeq = ImmediateBaseSeq;
        int deferredSeq = InstallBaseSeq;
        int uninstallSeq = UninstallBaseSeq;
        int siteCount = 0;
        // Sites that share a pool name share one pool: the first creates it and removes it.
        var createdPools = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Properties that carry a pool password, kept out of the installer's log.
        var hiddenProperties = new List<string>();

        foreach (var site in sites)
        {
            if (!ValidateSite(site, log))
                continue;

            var safeName = SanitizeName(site.Name);

            log?.Invoke($"  IIS Site: '{site.Name}' (Pool={site.AppPoolName}, Site={site.SiteName})");

            // ── Install sequence ──

            // 1. Create application pool
            var createsPool = createdPools.Add(site.AppPoolName);
            if (createsPool)
            {
                var createPoolArgs = BuildCreatePoolArgs(site);
                // Pool creation comes first because the site and apps created later refer to the
                // pool by name.
                EmitCaPair(database, $"IIS_{safeName}_CreatePool",
                    createPoolArgs, ref immediateSeq, ref deferredSeq,
                    condition: InstallCondition, continueOnError: false);
                log?.Invoke($"    CA: Create app pool '{site.AppPoolName}'");
            }

            // 2. Configure app pool identity (only when non-default)
            if (site.Identity != IisAppPoolIdentity.ApplicationPoolIdentity)
            {
                var identityArgs = BuildPoolIdentityArgs(site);
                EmitCaPair(database, $"IIS_{safeName}_PoolIdent",
                    identityArgs, ref immediateSeq, ref deferredSeq,
                    condition: InstallCondition, continueOnError: false, hiddenProperties);
                log?.Invoke($"    CA: Set pool identity → {site.Identity}");
            }

            // 3. Configure app pool options (only when non-default)
            if (site.Enable32Bit || !site.AutoStart)
            {
                var poolOptionsArgs = BuildPoolOptionsArgs(site);
                EmitCaPair(database, $"IIS_{safeName}_PoolOpts",
                    poolOptionsArgs, ref immediateSeq, ref deferredSeq,
                    condition: InstallCondition, continueOnError: false);
                log?.Invoke($"    CA: Set pool options (32bit={site.Enable32Bit}, autoStart={site.AutoStart})");
            }

            // 4. Create website
            var createSiteArgs = BuildCreateSiteArgs(site);
            EmitCaPair(database, $"IIS_{safeName}_CreateSite",
                createSiteArgs, ref immediateSeq, ref deferredSeq,
                condition: InstallCondition, continueOnError: false);
            log?.Invoke($"    CA: Create site '{site.SiteName}' with {site.Bindings.Count} binding(s)");

            // 5. Bind website to app pool
            var setPoolArgs = $"set site /site.name:\"{EscapeArg(site.SiteName)}\" /[\\[]path='/'[\\]].applicationPool:\"{EscapeArg(site.AppPoolName)}\"";
            // The site is created first and then moved to the pool in a separate step; the pool
            // name is set on the root application "/".
            EmitCaPair(database, $"IIS_{safeName}_SetPool",
                BuildAppcmdCommand(setPoolArgs), ref immediateSeq, ref deferredSeq,
                condition: InstallCondition, continueOnError: false);
            log?.Invoke($"    CA: Assign pool '{site.AppPoolName}' → site '{site.SiteName}'");

            // 6. Add web applications
            for (int i = 0; i < site.WebApplications.Count; i++)
            {
                var app = site.WebApplications[i];
                if (string.IsNullOrWhiteSpace(app.VirtualPath))
                    continue;

                // An app with no pool of its own falls back to the site's pool.
                var appPool = string.IsNullOrWhiteSpace(app.AppPoolName)
                    ? site.AppPoolName
                    : app.AppPoolName;

                var addAppArgs = BuildAddAppArgs(site.SiteName, app, appPool);
                // Sanitizing the virtual path lets "api/v1" and "api_v1" produce the same text, so
                // the app's index goes into the action name to keep CustomAction keys apart.
                var addAppName = $"IIS_{safeName}_App{i}_{SanitizeName(app.VirtualPath.TrimStart('/'))}";
                EmitCaPair(database, addAppName,
                    addAppArgs, ref immediateSeq, ref deferredSeq,
                    condition: InstallCondition, continueOnError: false);
                log?.Invoke($"    CA: Add web app '{app.VirtualPath}' (pool={appPool})");
            }

            // ── Uninstall sequence ──
            if (site.RemoveOnUninstall)
            {
                var removeCondition = "REMOVE=\"ALL\"";

                // Remove web applications first (reverse order)
                for (int i = site.WebApplications.Count - 1; i >= 0; i--)
                {
                    var app = site.WebApplications[i];
                    if (string.IsNullOrWhiteSpace(app.VirtualPath))
                        continue;

                    var safeVPath = SanitizeName(app.VirtualPath.TrimStart('/'));
                    var vpath = app.VirtualPath.StartsWith('/') ? app.VirtualPath : "/" + app.VirtualPath;
                    var deleteAppArgs = BuildAppcmdCommand($"delete app /app.name:\"{EscapeArg(site.SiteName + vpath)}\"");
                    // Uninstall steps continue on error, so one IIS object already gone does not
                    // stop the remaining cleanup.
                    EmitCaPair(database, $"IIS_{safeName}_DelApp{i}_{safeVPath}",
                        deleteAppArgs, ref immediateSeq, ref uninstallSeq,
                        removeCondition, continueOnError: true);
                }

                // Stop then delete website
                var stopSiteArgs = BuildAppcmdCommand($"stop site /site.name:\"{EscapeArg(site.SiteName)}\"");
                EmitCaPair(database, $"IIS_{safeName}_StopSite",
                    stopSiteArgs, ref immediateSeq, ref uninstallSeq,
                    removeCondition, continueOnError: true);

                var deleteSiteArgs = BuildAppcmdCommand($"delete site \"{EscapeArg(site.SiteName)}\"");
                EmitCaPair(database, $"IIS_{safeName}_DelSite",
                    deleteSiteArgs, ref immediateSeq, ref uninstallSeq,
                    removeCondition, continueOnError: true);

                // Delete application pool, from the site that created it
                if (createsPool)
                {
                    var deletePoolArgs = BuildAppcmdCommand($"delete apppool \"{EscapeArg(site.AppPoolName)}\"");
                    EmitCaPair(database, $"IIS_{safeName}_DelPool",
                        deletePoolArgs, ref immediateSeq, ref uninstallSeq,
                        removeCondition, continueOnError: true);
                }

                log?.Invoke("    CA: Uninstall cleanup (stop → delete site → delete pool)");
            }

            siteCount++;
        }

        if (hiddenProperties.Count > 0)
            database.InsertRow("Property", "MsiHiddenProperties", string.Join(";", hiddenProperties));

        if (log != null)
            log.Invoke($"  {siteCount} IIS website(s) configured.");
    }

    /// <summary>
    /// Emits an immediate Set Property (type 51) CA and its matching deferred
    /// Exec CA (type 50) in InstallExecuteSequence.  Type 51 stores the
    /// composed full command into a public property that the deferred CA
    /// reads via its <c>Source</c> column. With <paramref name="hiddenProperties"/> both rows
    /// hide their Target and the property is added to the list, so the command stays out of the
    /// installer's log.
    /// </summary>
    private static void EmitCaPair(
        MsiDatabase database,
        string actionName,
        string fullCommand,
        ref int immediateSeq,
        ref int deferredSeq,
        string? condition,
        bool continueOnError,
        List<string>? hiddenProperties = null)
    {
        // The base name is limited to 68 characters so the "_Set" suffix still fits within the
        // 72-character identifier limit.
        var safeName = Truncate(SanitizeName(actionName), 68);

        // ── Immediate Set Property CA (type 51) ──
        var setPropName = Truncate(safeName + "_Set", 72);
        int hideFlag = hiddenProperties != null ? FlagHideTarget : 0;
        hiddenProperties?.Add(safeName);

        // The property that the setter writes and the deferred CA's own name are the same
        // identifier; the installer hands a deferred action the property with its name.
        database.InsertRow(
            "CustomAction",
            setPropName, TypeSetProperty | hideFlag, safeName, fullCommand);

        // The setter shares the deferred CA's condition, so the property is set only when the
        // command will run.
        database.InsertRow(
            "InstallExecuteSequence",
            setPropName, condition, immediateSeq++);

        // ── Deferred Exe-from-Property CA (type 50) ──
        int flags = TypeExeFromProperty | FlagDeferred | FlagNoImpersonate | hideFlag;
        if (continueOnError)
            flags |= FlagContinueOnError;

        database.InsertRow(
            "CustomAction",
            safeName, flags, safeName, null);

        database.InsertRow(
            "InstallExecuteSequence",
            safeName, condition, deferredSeq++);
    }

    /// <summary>
    /// Wraps an appcmd command string in the full <c>[SystemFolder]inetsrv</c> path.
    /// </summary>
    private static string BuildAppcmdCommand(string args)
    {
        // [SystemFolder] is resolved at install time; the path has no quotes because it contains
        // no spaces.
        return $"[SystemFolder]inetsrv\\appcmd.exe {args}";
    }

    // ═══════════════════════════════════════════════════
    //  appcmd command builders
    // ═══════════════════════════════════════════════════

    private static string BuildCreatePoolArgs(IisSiteEntry site)
    {
        var runtimeVersion = MapRuntimeVersion(site.RuntimeVersion);
        var pipelineMode = MapPipelineMode(site.PipelineMode);

        var sb = new StringBuilder();
        sb.Append($"add apppool /name:\"{EscapeArg(site.AppPoolName)}\"");
        if (!string.IsNullOrEmpty(runtimeVersion))
            sb.Append($" /managedRuntimeVersion:\"{runtimeVersion}\"");
        else
            sb.Append(" /managedRuntimeVersion:\"\"");
        sb.Append($" /managedPipelineMode:\"{pipelineMode}\"");

        return BuildAppcmdCommand(sb.ToString());
    }

    private static string BuildPoolIdentityArgs(IisSiteEntry site)
    {
        var sb = new StringBuilder();
        sb.Append($"set apppool /apppool.name:\"{EscapeArg(site.AppPoolName)}\"");
        sb.Append($" /processModel.identityType:\"{MapIdentityType(site.Identity)}\"");

        if (site.Identity == IisAppPoolIdentity.Custom)
        {
            if (!string.IsNullOrWhiteSpace(site.CustomAccountName))
                sb.Append($" /processModel.userName:\"{EscapeArg(site.CustomAccountName)}\"");
            // The password is stored in plain text in the CustomAction table and in the property
            // passed to the command, where the install reads it; the caller keeps both out of the
            // installer's log.
            if (!string.IsNullOrWhiteSpace(site.CustomAccountPassword))
                sb.Append($" /processModel.password:\"{EscapeFormatted(EscapeArg(site.CustomAccountPassword))}\"");
        }

        return BuildAppcmdCommand(sb.ToString());
    }

    private static string BuildPoolOptionsArgs(IisSiteEntry site)
    {
        var sb = new StringBuilder();
        sb.Append($"set apppool /apppool.name:\"{EscapeArg(site.AppPoolName)}\"");
        sb.Append($" /enable32BitAppOnWin64:{(site.Enable32Bit ? "true" : "false")}");
        sb.Append($" /autoStart:{(site.AutoStart ? "true" : "false")}");

        return BuildAppcmdCommand(sb.ToString());
    }

    private static string BuildCreateSiteArgs(IisSiteEntry site)
    {
        var bindings = FormatBindings(site.Bindings);

        // Paths stay formatted text, so [INSTALLDIR] and the like name install folders; the
        // brackets of an IPv6 binding address are kept as text.
        var args = $"add site /name:\"{EscapeArg(site.SiteName)}\" /bindings:\"{EscapeFormatted(EscapeArg(bindings))}\" /physicalPath:\"{EscapeArg(site.PhysicalPath)}\"";

        return BuildAppcmdCommand(args);
    }

    private static string BuildAddAppArgs(string siteName, IisWebApplication app, string poolName)
    {
        var vpath = app.VirtualPath.StartsWith('/') ? app.VirtualPath : "/" + app.VirtualPath;

        var sb = new StringBuilder();
        sb.Append($"add app /site.name:\"{EscapeArg(siteName)}\" /path:\"{EscapeArg(vpath)}\"");

        if (!string.IsNullOrWhiteSpace(app.PhysicalPath))
            sb.Append($" /physicalPath:\"{EscapeArg(app.PhysicalPath)}\"");

        sb.Append($" /applicationPool:\"{EscapeArg(poolName)}\"");

        return BuildAppcmdCommand(sb.ToString());
    }

    // ═══════════════════════════════════════════════════
    //  Helpers
    // ═══════════════════════════════════════════════════

    private static bool ValidateSite(IisSiteEntry site, Action<string>? log)
    {
        if (string.IsNullOrWhiteSpace(site.AppPoolName))
        {
            log?.Invoke($"  WARNING: Skipping IIS entry '{site.Name}' — AppPoolName is required.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(site.SiteName))
        {
            log?.Invoke($"  WARNING: Skipping IIS entry '{site.Name}' — SiteName is required.");
            return false;
        }

        if (site.Bindings == null || site.Bindings.Count == 0)
        {
            log?.Invoke($"  WARNING: Skipping IIS entry '{site.Name}' — at least one binding is required.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Formats bindings as <c>protocol/IP:Port:HostName</c> joined by commas.
    /// </summary>
    private static string FormatBindings(List<IisBinding> bindings)
    {
        // An empty IP or host gives parts like "http/:80:"; appcmd reads an empty IP as all
        // addresses and an empty host as any host.
        return string.Join(",", bindings.Select(b => $"{b.Protocol}/{b.IpAddress}:{b.Port}:{b.HostName}"));
    }

    private static string MapRuntimeVersion(IisRuntimeVersion version) => version switch
    {
        IisRuntimeVersion.V4 => "v4.0",
        IisRuntimeVersion.V2 => "v2.0",
        IisRuntimeVersion.NoManagedCode => "",
        _ => "v4.0",
    };

    private static string MapPipelineMode(IisPipelineMode mode) => mode switch
    {
        IisPipelineMode.Integrated => "Integrated",
        IisPipelineMode.Classic => "Classic",
        _ => "Integrated",
    };

    private static string MapIdentityType(IisAppPoolIdentity identity) => identity switch
    {
        IisAppPoolIdentity.ApplicationPoolIdentity => "ApplicationPoolIdentity",
        IisAppPoolIdentity.LocalSystem => "LocalSystem",
        IisAppPoolIdentity.LocalService => "LocalService",
        IisAppPoolIdentity.NetworkService => "NetworkService",
        IisAppPoolIdentity.Custom => "SpecificUser",
        _ => "ApplicationPoolIdentity",
    };

    /// <summary>
    /// Escapes a value for use inside a double-quoted command-line argument:
    /// embedded quotes are escaped and backslashes preceding them or the
    /// closing quote are doubled.
    /// </summary>
    private static string EscapeArg(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;
        // For the input a\"b the result is a\\\"b: the backslash before the quote is doubled, then
        // the quote is escaped.
        var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
        // Trailing backslashes are doubled so they do not escape the closing quote the caller
        // adds, for example "C:\site\" becomes "C:\site\\".
        return Regex.Replace(escaped, @"(\\+)$", "$1$1");
    }

    /// <summary>
    /// Writes square brackets as [\[] and [\]], so the formatted Target text keeps them as text
    /// instead of reading a property reference.
    /// </summary>
    private static string EscapeFormatted(string value) => Regex.Replace(value, @"[\[\]]", @"[\$0]");

    private static string SanitizeName(string name)
    {
        // Alphanumerics, underscores, dots only for MSI identifiers
        return Regex.Replace(name, @"[^A-Za-z0-9_.]", "_");
    }

    private static string Truncate(string value, int maxLength)
    {
        if (value.Length <= maxLength)
            return value;
        return value[..maxLength];
    }
}
