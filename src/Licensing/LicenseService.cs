/*
 * Keeps one per-user license state on disk and moves it between Trial, TrialExpired, Activated and
 * Deactivated. The constructor loads the state once, and every method that changes it writes the
 * whole record back at once. Activation checks the key with the validator, then checks the
 * activation code against the key's id and this machine's fingerprint. Expiry is checked only when
 * GetCurrentState is called; the other getters read the stored state as it is.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InstallerStudio.Core.Licensing;

[SupportedOSPlatform("windows")]
public class LicenseService
{
    private static LicenseService? _instance;
    /// <summary>
    /// Created on first access; the constructor loads the license file at that point.
    /// </summary>
    public static LicenseService Instance => _instance ??= new LicenseService();

    private const int TrialDays = 30;
    /// <summary>
    /// Sits in the user's roaming application data folder, so each Windows account has its own
    /// license state.
    /// </summary>
    private static readonly string LicenseFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "raldeNo", "InstallerStudio", "license.json");

    /// <summary>
    /// The enum converter writes State by name rather than by number.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private StoredLicenseData _data;
    private readonly LicenseValidator _validator = new();

    private LicenseService()
    {
        _data = LoadData();
    }

    public LicenseState GetCurrentState()
    {
        if (_data.State == LicenseState.Trial)
        {
            var daysUsed = (DateTime.UtcNow - _data.TrialStartDate).TotalDays;
            // The check is strictly greater than, so at exactly 30.0 days the state is still Trial
            // while GetTrialDaysRemaining already returns 0.
            if (daysUsed > TrialDays)
            {
                _data.State = LicenseState.TrialExpired;
                SaveData();
                return LicenseState.TrialExpired;
            }
        }
        else if (_data.State == LicenseState.Activated)
        {
            if (_data.ExpiryDate.HasValue && DateTime.UtcNow > _data.ExpiryDate.Value)
            {
                // An activated license past its expiry date is stored as TrialExpired, the same
                // state as an ended trial.
                _data.State = LicenseState.TrialExpired;
                SaveData();
                return LicenseState.TrialExpired;
            }
        }

        return _data.State;
    }

    public int GetTrialDaysRemaining()
    {
        if (_data.State != LicenseState.Trial) return 0;
        var days = (DateTime.UtcNow - _data.TrialStartDate).TotalDays;
        // Days are cut down to whole numbers, not rounded: 10.7 days used gives 30 - 10 = 20 days
        // left.
        return Math.Max(0, TrialDays - (int)days);
    }

    public int? DaysUntilExpiry
    {
        get
        {
            // Reads the stored state without the expiry check in GetCurrentState, so a license
            // past its date returns 0 here until that check runs.
            if (_data.State != LicenseState.Activated || !_data.ExpiryDate.HasValue)
                return null;
            var days = (_data.ExpiryDate.Value - DateTime.UtcNow).TotalDays;
            // Time already past the expiry date is clamped to 0, and part days are dropped, so 0.9
            // days left returns 0.
            return Math.Max(0, (int)days);
        }
    }

    public bool IsExpiringSoon
    {
        get
        {
            var days = DaysUntilExpiry;
            return days.HasValue && days.Value <= 14;
        }
    }

    public string? ActivatedLicenseType =>
        _data.State == LicenseState.Activated ? _data.LicenseType : null;

    public void StartTrial()
    {
        // Runs only while the start date still has its default value. A fresh record from LoadData
        // already has a start date, so there this does nothing.
        if (_data.TrialStartDate == default)
        {
            _data.TrialStartDate = DateTime.UtcNow;
            _data.State = LicenseState.Trial;
            SaveData();
        }
    }

    public (bool Success, string? Error) Activate(string licenseKey, string activationCode)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return (false, "License key is required.");
        if (string.IsNullOrWhiteSpace(activationCode))
            return (false, "Activation code is required.");

        LicensePayload? payload;
        try
        {
            // A key that is past its date throws and is handled separately from a key that fails
            // checks, which returns null.
            payload = _validator.ValidateLicenseKey(licenseKey.Trim());
        }
        catch (LicenseExpiredException ex)
        {
            return (false, ex.Message);
        }

        if (payload == null)
            return (false, "Invalid license key. The key may be corrupted or not valid for this product.");

        var fingerprint = MachineFingerprint.Generate();

        // The code is tied to both the license id and this machine, so a code made for another
        // machine fails here.
        if (!_validator.ValidateActivationCode(
            activationCode.Trim(), payload.LicenseId.ToString(), fingerprint))
        {
            return (false, "Invalid activation code for this machine. " +
                "Please verify the code was generated for this machine's fingerprint.");
        }

        _data.State = LicenseState.Activated;
        // Trimmed values are stored so that later checks see the same strings that passed
        // validation.
        _data.LicenseKey = licenseKey.Trim();
        _data.ActivationCode = activationCode.Trim();
        _data.LicenseId = payload.LicenseId.ToString();
        _data.CustomerName = payload.CustomerName;
        _data.Email = payload.Email;
        _data.Product = payload.Product;
        _data.LicenseType = payload.LicenseType;
        _data.ActivationDate = DateTime.UtcNow;
        _data.ExpiryDate = payload.ExpiryDate;
        SaveData();

        return (true, null);
    }

    public string Deactivate()
    {
        if (_data.State != LicenseState.Activated)
            throw new InvalidOperationException("Cannot deactivate: no active license.");

        var fingerprint = MachineFingerprint.Generate();
        // The code is built before the fields are cleared. LicenseId, key and customer fields are
        // kept, so only the activation data is removed.
        var code = LicenseValidator.GenerateDeactivationCode(
            _data.LicenseId!, fingerprint);

        _data.State = LicenseState.Deactivated;
        _data.ActivationCode = null;
        _data.ActivationDate = null;
        _data.ExpiryDate = null;
        SaveData();

        return code;
    }

    public LicensePayload? GetActivatedLicense()
    {
        if (_data.State != LicenseState.Activated) return null;
        return new LicensePayload
        {
            CustomerName = _data.CustomerName ?? string.Empty,
            Email = _data.Email ?? string.Empty,
            Product = _data.Product ?? string.Empty,
            LicenseType = _data.LicenseType ?? string.Empty,
            LicenseId = Guid.TryParse(_data.LicenseId, out var id) ? id : Guid.Empty,
            IssueDate = _data.ActivationDate ?? DateTime.MinValue,
            ExpiryDate = _data.ExpiryDate,
        };
    }

    private StoredLicenseData LoadData()
    {
        try
        {
            if (File.Exists(LicenseFilePath))
            {
                var encrypted = File.ReadAllBytes(LicenseFilePath);
                // Uses CurrentUser scope, so only the same Windows account can decrypt the file.
                var decrypted = ProtectedData.Unprotect(
                    encrypted, null, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(decrypted);
                var data = JsonSerializer.Deserialize<StoredLicenseData>(json, JsonOptions);
                if (data != null) return data;
            }
        }
        catch { }

        // Any failure to read, decrypt or parse the file gives a new trial starting now. This
        // record is written only when a later change calls SaveData.
        return new StoredLicenseData
        {
            State = LicenseState.Trial,
            TrialStartDate = DateTime.UtcNow,
        };
    }

    private void SaveData()
    {
        try
        {
            var dir = Path.GetDirectoryName(LicenseFilePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(_data, JsonOptions);
            var plainBytes = Encoding.UTF8.GetBytes(json);
            var encrypted = ProtectedData.Protect(
                plainBytes, null, DataProtectionScope.CurrentUser);
            // Write errors are caught and ignored, so the in-memory state still changes even when
            // the file is not updated.
            File.WriteAllBytes(LicenseFilePath, encrypted);
        }
        catch (Exception)
        {
        }
    }
}
