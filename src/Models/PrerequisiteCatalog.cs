/*
 * Holds a fixed list of common runtime prerequisites and lets callers sort them into groups and
 * copy them. BuildCatalog runs once, when the static Entries property is initialized, and produces
 * 21 PrerequisiteDefinition objects: .NET 8 and 10 runtimes and SDKs, .NET Framework 4.x, Visual
 * C++ redistributables and WebView2. Each entry has registry-based detection data and a download
 * remediation. GetCategory puts any definition into a display group using its Type and the start
 * of its Version. CloneFromCatalog turns a catalog entry into an independent copy with a new Id,
 * so a project can edit its prerequisites without changing the shared objects in Entries.
 */
using System;
using System.Collections.Generic;

namespace InstallerStudio.Core.Models;

/// <summary>
/// All members are static and the class keeps no state besides Entries, so it needs no instance and
/// no setup call before use.
/// </summary>
public static class PrerequisiteCatalog
{
    /// <summary>
    /// Built once by the static initializer calling BuildCatalog, so every caller sees the same
    /// list and the same PrerequisiteDefinition objects. The IReadOnlyList type stops callers from
    /// adding or removing entries through this property. The definitions themselves still have
    /// public setters, so changing one here changes it for every later reader; use CloneFromCatalog
    /// to get a copy to edit.
    /// </summary>
    public static IReadOnlyList<PrerequisiteDefinition> Entries { get; } = BuildCatalog();

    /// <summary>
    /// Arms are tried from top to bottom and the first match wins. Framework, VC++ and WebView2
    /// entries are grouped by Type alone, so WebView2's version "evergreen" never matters. SDK and
    /// runtime entries share a group chosen by the major version plus its dot: "10.0.0" goes to
    /// ".NET 10", while "9.0.0", "1.0" or an empty Version fall through to "Other", as does any
    /// Type not listed. Testing "8." rather than "8" keeps a version such as "80.1" out of the .NET
    /// 8 group. A null entry or null Version throws NullReferenceException.
    /// </summary>
    public static string GetCategory(PrerequisiteDefinition entry) => entry.Type switch
    {
        PrerequisiteType.DotNetFramework => ".NET Framework",
        PrerequisiteType.VCRedist => "VC++ Redistributables",
        PrerequisiteType.WebView2 => "Windows Components",
        PrerequisiteType.DotNetSdk when entry.Version.StartsWith("8.") => ".NET 8",
        PrerequisiteType.DotNetSdk when entry.Version.StartsWith("10.") => ".NET 10",
        PrerequisiteType.DotNetRuntime when entry.Version.StartsWith("8.") => ".NET 8",
        PrerequisiteType.DotNetRuntime when entry.Version.StartsWith("10.") => ".NET 10",
        _ => "Other"
    };

    /// <summary>
    /// Copies a template field by field into a new definition. Id gets a fresh Guid, so adding the
    /// same template twice gives two distinct items. Detection and Remediation are built as new
    /// objects instead of reusing the template's, so editing the copy's detection or remediation
    /// leaves the template unchanged; sharing the string fields is harmless because strings are
    /// immutable. IsFromCatalog is set to true whatever the template holds. InstallOrder is copied
    /// as is, and catalog entries leave it at 0, so the caller must give each copy its own
    /// position. A template whose Detection or Remediation is null throws NullReferenceException.
    /// </summary>
    public static PrerequisiteDefinition CloneFromCatalog(PrerequisiteDefinition template) => new()
    {
        Id = Guid.NewGuid(),
        DisplayName = template.DisplayName,
        Type = template.Type,
        Architecture = template.Architecture,
        Version = template.Version,
        IsRequired = template.IsRequired,
        InstallOrder = template.InstallOrder,
        OnFailure = template.OnFailure,
        IsFromCatalog = true,
        Detection = new()
        {
            RegistryKey = template.Detection.RegistryKey,
            RegistryValue = template.Detection.RegistryValue,
            RegistryMinimumData = template.Detection.RegistryMinimumData,
            FilePath = template.Detection.FilePath,
            FileMinimumVersion = template.Detection.FileMinimumVersion,
            MinimumVersion = template.Detection.MinimumVersion
        },
        Remediation = new()
        {
            Source = template.Remediation.Source,
            DownloadUrl = template.Remediation.DownloadUrl,
            BundledFileName = template.Remediation.BundledFileName,
            SilentInstallArguments = template.Remediation.SilentInstallArguments,
            RequiresReboot = template.Remediation.RequiresReboot,
            ExpectedExitCode = template.Remediation.ExpectedExitCode
        },
        Notes = template.Notes
    };

    /// <summary>
    /// The collection expression produces a List&lt;PrerequisiteDefinition&gt; in declaration
    /// order, and that order is the order of Entries. No entry sets IsRequired, OnFailure or
    /// InstallOrder, so each takes the PrerequisiteDefinition defaults: required, AbortInstallation
    /// on failure, order 0. Each entry gets its Id from the property initializer when the list is
    /// built, and every entry sets IsFromCatalog.
    /// </summary>
    private static List<PrerequisiteDefinition> BuildCatalog() =>
    [
        new()
        {
            // The twelve .NET runtime and SDK entries follow one pattern. The registry key under
            // InstalledVersions is picked by architecture and by shared framework name (or sdk),
            // RegistryValue and MinimumVersion both hold the version string, and remediation comes
            // from DotNetRemediation. The four .NET Framework entries read the Release value
            // instead and set RegistryMinimumData. The four Visual C++ entries read Installed with
            // minimum data "1". The WebView2 entry names only a key and the pv value, with no
            // minimum. ASP.NET Core and SDK entries exist for x64 only, and no entry sets FilePath
            // or FileMinimumVersion, so all catalog detection is registry-based.
            DisplayName = ".NET 8 Runtime (x64)",
            Type = PrerequisiteType.DotNetRuntime,
            Architecture = PrerequisiteArch.X64,
            Version = "8.0.0",
            IsFromCatalog = true,
            Detection = new()
            {
                RegistryKey = @"HKLM\SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.NETCore.App",
                RegistryValue = "8.0.0",
                MinimumVersion = "8.0.0"
            },
            Remediation = DotNetRemediation("https://aka.ms/dotnet/8.0/dotnet-runtime-win-x64.exe")
        },

        new()
        {
            DisplayName = ".NET 8 Runtime (x86)",
            Type = PrerequisiteType.DotNetRuntime,
            Architecture = PrerequisiteArch.X86,
            Version = "8.0.0",
            IsFromCatalog = true,
            Detection = new()
            {
                RegistryKey = @"HKLM\SOFTWARE\dotnet\Setup\InstalledVersions\x86\sharedfx\Microsoft.NETCore.App",
                RegistryValue = "8.0.0",
                MinimumVersion = "8.0.0"
            },
            Remediation = DotNetRemediation("https://aka.ms/dotnet/8.0/dotnet-runtime-win-x86.exe")
        },

        new()
        {
            DisplayName = ".NET 8 Desktop Runtime (x64)",
            Type = PrerequisiteType.DotNetRuntime,
            Architecture = PrerequisiteArch.X64,
            Version = "8.0.0",
            IsFromCatalog = true,
            Detection = new()
            {
                RegistryKey = @"HKLM\SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App",
                RegistryValue = "8.0.0",
                MinimumVersion = "8.0.0"
            },
            Remediation = DotNetRemediation("https://aka.ms/dotnet/8.0/windowsdesktop-runtime-win-x64.exe")
        },

        new()
        {
            DisplayName = ".NET 8 Desktop Runtime (x86)",
            Type = PrerequisiteType.DotNetRuntime,
            Architecture = PrerequisiteArch.X86,
            Version = "8.0.0",
            IsFromCatalog = true,
            Detection = new()
            {
                RegistryKey = @"HKLM\SOFTWARE\dotnet\Setup\InstalledVersions\x86\sharedfx\Microsoft.WindowsDesktop.App",
                RegistryValue = "8.0.0",
                MinimumVersion = "8.0.0"
            },
            Remediation = DotNetRemediation("https://aka.ms/dotnet/8.0/windowsdesktop-runtime-win-x86.exe")
        },

        new()
        {
            DisplayName = ".NET 8 ASP.NET Core Runtime (x64)",
            Type = PrerequisiteType.DotNetRuntime,
            Architecture = PrerequisiteArch.X64,
            Version = "8.0.0",
            IsFromCatalog = true,
            Detection = new()
            {
                RegistryKey = @"HKLM\SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.AspNetCore.App",
                RegistryValue = "8.0.0",
                MinimumVersion = "8.0.0"
            },
            Remediation = DotNetRemediation("https://aka.ms/dotnet/8.0/aspnetcore-runtime-win-x64.exe")
        },

        new()
        {
            DisplayName = ".NET 8 SDK (x64)",
            Type = PrerequisiteType.DotNetSdk,
            Architecture = PrerequisiteArch.X64,
            Version = "8.0.0",
            IsFromCatalog = true,
            Detection = new()
            {
                RegistryKey = @"HKLM\SOFTWARE\dotnet\Setup\InstalledVersions\x64\sdk",
                RegistryValue = "8.0.0",
                MinimumVersion = "8.0.0"
            },
            Remediation = DotNetRemediation("https://aka.ms/dotnet/8.0/dotnet-sdk-win-x64.exe")
        },

        new()
        {
            DisplayName = ".NET 10 Runtime (x64)",
            Type = PrerequisiteType.DotNetRuntime,
            Architecture = PrerequisiteArch.X64,
            Version = "10.0.0",
            IsFromCatalog = true,
            Detection = new()
            {
                RegistryKey = @"HKLM\SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.NETCore.App",
                RegistryValue = "10.0.0",
                MinimumVersion = "10.0.0"
            },
            Remediation = DotNetRemediation("https://aka.ms/dotnet/10.0/dotnet-runtime-win-x64.exe")
        },

        new()
        {
            DisplayName = ".NET 10 Runtime (x86)",
            Type = PrerequisiteType.DotNetRuntime,
            Architecture = PrerequisiteArch.X86,
            Version = "10.0.0",
            IsFromCatalog = true,
            Detection = new()
            {
                RegistryKey = @"HKLM\SOFTWARE\dotnet\Setup\InstalledVersions\x86\sharedfx\Microsoft.NETCore.App",
                RegistryValue = "10.0.0",
                MinimumVersion = "10.0.0"
            },
            Remediation = DotNetRemediation("https://aka.ms/dotnet/10.0/dotnet-runtime-win-x86.exe")
        },

        new()
        {
            DisplayName = ".NET 10 Desktop Runtime (x64)",
            Type = PrerequisiteType.DotNetRuntime,
            Architecture = PrerequisiteArch.X64,
            Version = "10.0.0",
            IsFromCatalog = true,
            Detection = new()
            {
                RegistryKey = @"HKLM\SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App",
                RegistryValue = "10.0.0",
                MinimumVersion = "10.0.0"
            },
            Remediation = DotNetRemediation("https://aka.ms/dotnet/10.0/windowsdesktop-runtime-win-x64.exe")
        },

        new()
        {
            DisplayName = ".NET 10 Desktop Runtime (x86)",
            Type = PrerequisiteType.DotNetRuntime,
            Architecture = PrerequisiteArch.X86,
            Version = "10.0.0",
            IsFromCatalog = true,
            Detection = new()
            {
                RegistryKey = @"HKLM\SOFTWARE\dotnet\Setup\InstalledVersions\x86\sharedfx\Microsoft.WindowsDesktop.App",
                RegistryValue = "10.0.0",
                MinimumVersion = "10.0.0"
            },
            Remediation = DotNetRemediation("https://aka.ms/dotnet/10.0/windowsdesktop-runtime-win-x86.exe")
        },

        new()
        {
            DisplayName = ".NET 10 ASP.NET Core Runtime (x64)",
            Type = PrerequisiteType.DotNetRuntime,
            Architecture = PrerequisiteArch.X64,
            Version = "10.0.0",
            IsFromCatalog = true,
            Detection = new()
            {
                RegistryKey = @"HKLM\SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.AspNetCore.App",
                RegistryValue = "10.0.0",
                MinimumVersion = "10.0.0"
            },
            Remediation = DotNetRemediation("https://aka.ms/dotnet/10.0/aspnetcore-runtime-win-x64.exe")
        },

        new()
        {
            DisplayName = ".NET 10 SDK (x64)",
            Type = PrerequisiteType.DotNetSdk,
            Architecture = PrerequisiteArch.X64,
            Version = "10.0.0",
            IsFromCatalog = true,
            Detection = new()
            {
                RegistryKey = @"HKLM\SOFTWARE\dotnet\Setup\InstalledVersions\x64\sdk",
                RegistryValue = "10.0.0",
                MinimumVersion = "10.0.0"
            },
            Remediation = DotNetRemediation("https://aka.ms/dotnet/10.0/dotnet-sdk-win-x64.exe")
        },

        new()
        {
            DisplayName = ".NET Framework 4.6.2",
            Type = PrerequisiteType.DotNetFramework,
            Architecture = PrerequisiteArch.Any,
            Version = "4.6.2",
            IsFromCatalog = true,
            Detection = new()
            {
                RegistryKey = @"HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full",
                RegistryValue = "Release",
                RegistryMinimumData = "394802"
            },
            Remediation = new()
            {
                Source = PrerequisiteSource.Download,
                DownloadUrl = "https://go.microsoft.com/fwlink/?linkid=2099468",
                SilentInstallArguments = "/quiet /norestart"
            }
        },

        new()
        {
            DisplayName = ".NET Framework 4.7.2",
            Type = PrerequisiteType.DotNetFramework,
            Architecture = PrerequisiteArch.Any,
            Version = "4.7.2",
            IsFromCatalog = true,
            Detection = new()
            {
                RegistryKey = @"HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full",
                RegistryValue = "Release",
                RegistryMinimumData = "461808"
            },
            Remediation = new()
            {
                Source = PrerequisiteSource.Download,
                DownloadUrl = "https://go.microsoft.com/fwlink/?LinkId=863262",
                SilentInstallArguments = "/quiet /norestart"
            }
        },

        new()
        {
            DisplayName = ".NET Framework 4.8",
            Type = PrerequisiteType.DotNetFramework,
            Architecture = PrerequisiteArch.Any,
            Version = "4.8",
            IsFromCatalog = true,
            Detection = new()
            {
                RegistryKey = @"HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full",
                RegistryValue = "Release",
                RegistryMinimumData = "528040"
            },
            Remediation = new()
            {
                Source = PrerequisiteSource.Download,
                DownloadUrl = "https://go.microsoft.com/fwlink/?linkid=2088631",
                SilentInstallArguments = "/quiet /norestart"
            }
        },

        new()
        {
            DisplayName = ".NET Framework 4.8.1",
            Type = PrerequisiteType.DotNetFramework,
            Architecture = PrerequisiteArch.Any,
            Version = "4.8.1",
            IsFromCatalog = true,
            Detection = new()
            {
                RegistryKey = @"HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full",
                RegistryValue = "Release",
                RegistryMinimumData = "533320"
            },
            Remediation = new()
            {
                Source = PrerequisiteSource.Download,
                DownloadUrl = "https://go.microsoft.com/fwlink/?linkid=2203306",
                SilentInstallArguments = "/quiet /norestart"
            }
        },

        new()
        {
            DisplayName = "Visual C++ 2013 Redistributable (x64)",
            Type = PrerequisiteType.VCRedist,
            Architecture = PrerequisiteArch.X64,
            Version = "12.0",
            IsFromCatalog = true,
            Detection = new()
            {
                RegistryKey = @"HKLM\SOFTWARE\Microsoft\VisualStudio\12.0\VC\Runtimes\x64",
                RegistryValue = "Installed",
                RegistryMinimumData = "1"
            },
            Remediation = new()
            {
                Source = PrerequisiteSource.Download,
                DownloadUrl = "https://aka.ms/highdpimfc2013x64enu",
                SilentInstallArguments = "/quiet /norestart"
            }
        },

        new()
        {
            DisplayName = "Visual C++ 2013 Redistributable (x86)",
            Type = PrerequisiteType.VCRedist,
            Architecture = PrerequisiteArch.X86,
            Version = "12.0",
            IsFromCatalog = true,
            Detection = new()
            {
                RegistryKey = @"HKLM\SOFTWARE\Microsoft\VisualStudio\12.0\VC\Runtimes\x86",
                RegistryValue = "Installed",
                RegistryMinimumData = "1"
            },
            Remediation = new()
            {
                Source = PrerequisiteSource.Download,
                DownloadUrl = "https://aka.ms/highdpimfc2013x86enu",
                SilentInstallArguments = "/quiet /norestart"
            }
        },

        new()
        {
            DisplayName = "Visual C++ 2015-2022 Redistributable (x64)",
            Type = PrerequisiteType.VCRedist,
            Architecture = PrerequisiteArch.X64,
            Version = "14.0",
            IsFromCatalog = true,
            Detection = new()
            {
                RegistryKey = @"HKLM\SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64",
                RegistryValue = "Installed",
                RegistryMinimumData = "1"
            },
            Remediation = new()
            {
                Source = PrerequisiteSource.Download,
                DownloadUrl = "https://aka.ms/vs/17/release/vc_redist.x64.exe",
                SilentInstallArguments = "/quiet /norestart"
            }
        },

        new()
        {
            DisplayName = "Visual C++ 2015-2022 Redistributable (x86)",
            Type = PrerequisiteType.VCRedist,
            Architecture = PrerequisiteArch.X86,
            Version = "14.0",
            IsFromCatalog = true,
            Detection = new()
            {
                RegistryKey = @"HKLM\SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86",
                RegistryValue = "Installed",
                RegistryMinimumData = "1"
            },
            Remediation = new()
            {
                Source = PrerequisiteSource.Download,
                DownloadUrl = "https://aka.ms/vs/17/release/vc_redist.x86.exe",
                SilentInstallArguments = "/quiet /norestart"
            }
        },

        new()
        {
            DisplayName = "WebView2 Runtime",
            Type = PrerequisiteType.WebView2,
            Architecture = PrerequisiteArch.Any,
            Version = "evergreen",
            IsFromCatalog = true,
            Detection = new()
            {
                RegistryKey = @"HKLM\SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                RegistryValue = "pv"
            },
            Remediation = new()
            {
                Source = PrerequisiteSource.Download,
                DownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                SilentInstallArguments = "/silent /install"
            }
        }
    ];

    /// <summary>
    /// Makes a new remediation object on each call, so no two .NET entries share one and a change
    /// to one entry's remediation cannot reach another. Source and SilentInstallArguments match the
    /// PrerequisiteRemediation defaults; RequiresReboot stays false and ExpectedExitCode stays 0.
    /// </summary>
    private static PrerequisiteRemediation DotNetRemediation(string downloadUrl) => new()
    {
        Source = PrerequisiteSource.Download,
        DownloadUrl = downloadUrl,
        SilentInstallArguments = "/quiet /norestart"
    };
}
