/*
 * Holds the license fields read from a license key, each mapped to a camelCase JSON property name.
 * The service rebuilds this record from its saved data for an activated license.
 */
using System.Text.Json.Serialization;

namespace InstallerStudio.Core.Licensing;

public record LicensePayload
{
    [JsonPropertyName("customerName")]
    public string CustomerName { get; init; } = string.Empty;

    [JsonPropertyName("email")]
    public string Email { get; init; } = string.Empty;

    [JsonPropertyName("product")]
    public string Product { get; init; } = string.Empty;

    [JsonPropertyName("licenseType")]
    public string LicenseType { get; init; } = string.Empty;

    [JsonPropertyName("issueDate")]
    public DateTime IssueDate { get; init; }

    [JsonPropertyName("licenseId")]
    public Guid LicenseId { get; init; }

    /// <summary>
    /// Null means the license has no end date, so it never expires.
    /// </summary>
    [JsonPropertyName("expiryDate")]
    public DateTime? ExpiryDate { get; init; }
}
