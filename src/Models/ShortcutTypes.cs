using System.Text.Json.Serialization;

namespace InstallerStudio.Core.Models;

/// <summary>
/// Standard shortcut locations.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ShortcutLocation
{
    /// <summary>Start Menu Programs folder</summary>
    StartMenu,

    /// <summary>Desktop folder</summary>
    Desktop,

    /// <summary>Startup folder (runs at login)</summary>
    Startup,

    /// <summary>Quick Launch toolbar</summary>
    QuickLaunch
}

/// <summary>
/// Window state for shortcuts.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ShortcutWindowState
{
    /// <summary>Normal window</summary>
    Normal = 1,

    /// <summary>Minimized</summary>
    Minimized = 7,

    /// <summary>Maximized</summary>
    Maximized = 3
}
