/*
 * A plain record of the machine's licence standing, with the state, trial start, key, activation
 * code and licence details all held as settable properties.
 */
namespace InstallerStudio.Core.Licensing;

/// <summary>
/// What LicenseService saves between runs.
/// </summary>
public class StoredLicenseData
{
    public LicenseState State { get; set; }
    /// <summary>
    /// Unlike the two dates below, this one cannot be null, so a record that never set it reads as
    /// DateTime.MinValue.
    /// </summary>
    public DateTime TrialStartDate { get; set; }
    public string? LicenseKey { get; set; }
    public string? ActivationCode { get; set; }
    public string? LicenseId { get; set; }
    public string? CustomerName { get; set; }
    public string? Email { get; set; }
    public string? Product { get; set; }
    public string? LicenseType { get; set; }
    public DateTime? ActivationDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
}
