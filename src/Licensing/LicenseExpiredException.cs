namespace InstallerStudio.Core.Licensing;

/// <summary>
/// Thrown for a genuine licence key whose expiry date has passed.
/// </summary>
public class LicenseExpiredException : Exception
{
    public LicenseExpiredException(DateTime expiryDate)
        : base($"This license expired on {expiryDate:yyyy-MM-dd}. Please renew your license.")
    {
    }
}
