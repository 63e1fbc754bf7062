using System.ComponentModel;

namespace InstallerStudio.Core.Models;

/// <summary>
/// Registry root hives.
/// </summary>
public enum RegistryRoot
{
    /// <summary>HKEY_LOCAL_MACHINE</summary>
    HKLM,

    /// <summary>HKEY_CURRENT_USER</summary>
    HKCU,

    /// <summary>HKEY_USERS</summary>
    HKU,

    /// <summary>HKEY_CLASSES_ROOT</summary>
    HKCR,

    /// <summary>HKEY_CURRENT_CONFIG</summary>
    HKCC
}

/// <summary>
/// Registry value types.
/// </summary>
public enum RegistryValueType
{
    /// <summary>REG_SZ - String</summary>
    [Description("REG_SZ")]
    String,

    /// <summary>REG_EXPAND_SZ - Expandable String</summary>
    [Description("REG_EXPAND_SZ")]
    ExpandString,

    /// <summary>REG_MULTI_SZ - Multi String</summary>
    [Description("REG_MULTI_SZ")]
    MultiString,

    /// <summary>REG_DWORD - Double Word</summary>
    [Description("REG_DWORD")]
    DWord,

    /// <summary>REG_QWORD - Quad Word</summary>
    [Description("REG_QWORD")]
    QWord,

    /// <summary>REG_BINARY - Binary</summary>
    [Description("REG_BINARY")]
    Binary
}
