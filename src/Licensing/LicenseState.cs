namespace InstallerStudio.Core.Licensing;

/// <summary>
/// Where the product's licence stands on this machine.
/// </summary>
public enum LicenseState
{
    Trial,
    TrialExpired,
    Activated,
    Deactivated
}
