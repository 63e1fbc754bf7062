using System.Runtime.InteropServices;

namespace InstallerStudio.Core.Native;

/// <summary>
/// P/Invoke declarations for the Windows Installer API (msi.dll). Handles are passed as nint;
/// string functions bind to their wide (W) entry points.
/// </summary>
public static class Msi
{
    private const string MsiDll = "msi.dll";

    public const uint ERROR_SUCCESS = 0;

    /// <summary>
    /// Predefined szPersist value of MsiOpenDatabase that creates a new database.
    /// </summary>
    public const int MSIDBOPEN_CREATE = 3;

    // Summary information property ids
    public const uint PID_TITLE = 2;
    public const uint PID_TEMPLATE = 7;
    public const uint PID_REVNUMBER = 9;

    // Summary information value types
    public const uint VT_I4 = 3;
    public const uint VT_LPSTR = 30;

    [DllImport(MsiDll, EntryPoint = "MsiOpenDatabaseW", CharSet = CharSet.Unicode)]
    public static extern uint MsiOpenDatabase(string szDatabasePath, nint szPersist, out nint phDatabase);

    [DllImport(MsiDll, EntryPoint = "MsiDatabaseOpenViewW", CharSet = CharSet.Unicode)]
    public static extern uint MsiDatabaseOpenView(nint hDatabase, string szQuery, out nint phView);

    [DllImport(MsiDll, EntryPoint = "MsiCreateRecord")]
    public static extern nint MsiCreateRecord(uint cParams);

    [DllImport(MsiDll, EntryPoint = "MsiRecordSetStringW", CharSet = CharSet.Unicode)]
    public static extern uint MsiRecordSetString(nint hRecord, uint iField, string? szValue);

    [DllImport(MsiDll, EntryPoint = "MsiRecordSetInteger")]
    public static extern uint MsiRecordSetInteger(nint hRecord, uint iField, int iValue);

    /// <summary>
    /// Fills the field with the contents of the file at szFilePath.
    /// </summary>
    [DllImport(MsiDll, EntryPoint = "MsiRecordSetStreamW", CharSet = CharSet.Unicode)]
    public static extern uint MsiRecordSetStream(nint hRecord, uint iField, string szFilePath);

    [DllImport(MsiDll, EntryPoint = "MsiViewExecute")]
    public static extern uint MsiViewExecute(nint hView, nint hRecord);

    [DllImport(MsiDll, EntryPoint = "MsiViewModify")]
    public static extern uint MsiViewModify(nint hView, int eModifyMode, nint hRecord);

    [DllImport(MsiDll, EntryPoint = "MsiCloseHandle")]
    public static extern uint MsiCloseHandle(nint hAny);

    [DllImport(MsiDll, EntryPoint = "MsiDatabaseCommit")]
    public static extern uint MsiDatabaseCommit(nint hDatabase);

    [DllImport(MsiDll, EntryPoint = "MsiGetSummaryInformationW", CharSet = CharSet.Unicode)]
    public static extern uint MsiGetSummaryInformation(nint hDatabase, string? szDatabasePath, uint uiUpdateCount, out nint phSummaryInfo);

    [DllImport(MsiDll, EntryPoint = "MsiSummaryInfoSetPropertyW", CharSet = CharSet.Unicode)]
    public static extern uint MsiSummaryInfoSetProperty(nint hSummaryInfo, uint uiProperty, uint uiDataType, int iValue, nint pftValue, string? szValue);

    [DllImport(MsiDll, EntryPoint = "MsiSummaryInfoPersist")]
    public static extern uint MsiSummaryInfoPersist(nint hSummaryInfo);
}

/// <summary>
/// Closes the Windows Installer handle it was given when disposed.
/// </summary>
public sealed class MsiHandle : IDisposable
{
    private nint _handle;

    public MsiHandle(nint handle) => _handle = handle;

    public void Dispose()
    {
        if (_handle != nint.Zero)
        {
            Msi.MsiCloseHandle(_handle);
            _handle = nint.Zero;
        }
    }
}

/// <summary>
/// Modes of MsiViewModify, with the Windows SDK's values.
/// </summary>
public enum MsiViewModify
{
    MSIMODIFY_INSERT = 1,
}
