/*
 * Exercises LicenseService, LicenseValidator and MachineFingerprint from the outside. It covers
 * the trial state of the shared LicenseService.Instance, the input checks and signature rejection
 * in Activate, and deactivation when no licence is active. It also checks that fingerprints and
 * deactivation codes come out the same each time for the same inputs.
 */
using System.Buffers.Text;
using System.Text;
using InstallerStudio.Core.Licensing;

namespace InstallerStudio.Core.Tests;

/// <summary>
/// The licence check as the front end meets it: no valid key or code is made here, so every
/// test starts, and stays, behind it.
/// </summary>
public class LicensingTests
{
    /// <summary>
    /// Keys are base64url text of UTF-8 JSON, which lets the tests hand-make keys that parse but
    /// carry no valid signature.
    /// </summary>
    private static string Encode(string text) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(text));

    private const string Payload = """{"customerName":"C","email":"e@x","product":"InstallerStudio","licenseType":"Pro","licenseId":"0f8fad5b-d9cb-469f-a165-70867728950e"}""";

    [Fact]
    public void A_fresh_service_is_in_a_30_day_trial_with_no_licence()
    {
        // LicenseService.Instance is one shared object, so every test that uses it relies on no
        // test activating a licence.
        var service = LicenseService.Instance;

        Assert.Equal(LicenseState.Trial, service.GetCurrentState());
        Assert.Equal(30, service.GetTrialDaysRemaining());
        Assert.Null(service.DaysUntilExpiry);
        Assert.Null(service.GetActivatedLicense());
        Assert.Null(service.ActivatedLicenseType);
    }

    [Fact]
    public void Activate_refuses_missing_input_and_keys_that_do_not_verify()
    {
        var service = LicenseService.Instance;

        // Blank or whitespace-only input is refused with its own message before any key is parsed.
        Assert.Equal((false, "License key is required."), service.Activate(" ", "code"));
        Assert.Equal((false, "Activation code is required."), service.Activate("key", ""));
        // Plain text, a payload with no signature part, a payload followed by a 64-byte signature
        // that does not verify, and characters outside base64url must each fail with "Invalid
        // license key".
        foreach (var key in new[] { "not a key", Encode(Payload), Encode(Payload) + "." + Encode(new string('x', 64)), "%%%.%%%" })
        {
            var (success, error) = service.Activate(key, "code");
            Assert.False(success);
            Assert.StartsWith("Invalid license key", error);
        }
        Assert.Equal(LicenseState.Trial, service.GetCurrentState());
    }

    [Fact]
    public void Deactivate_without_an_active_licence_throws()
    {
        Assert.Throws<InvalidOperationException>(() => LicenseService.Instance.Deactivate());
    }

    [Fact]
    public void Activation_codes_must_be_signed_for_the_licence_and_machine()
    {
        var validator = new LicenseValidator();
        var fingerprint = MachineFingerprint.Generate();

        Assert.Equal(fingerprint, MachineFingerprint.Generate());
        // 64 bytes of 'a' give a signature of plausible size that still does not verify, and text
        // that is not base64 returns false instead of throwing.
        Assert.False(validator.ValidateActivationCode(Encode(new string('a', 64)), "id", fingerprint));
        Assert.False(validator.ValidateActivationCode("not base64!", "id", fingerprint));
    }

    [Fact]
    public void Deactivation_code_is_stable_for_its_inputs_and_differs_by_machine()
    {
        // The code depends only on the licence id and the machine string, so repeated calls match
        // and changing either input changes the code.
        var code = LicenseValidator.GenerateDeactivationCode("id", "machine-1");

        Assert.Equal(code, LicenseValidator.GenerateDeactivationCode("id", "machine-1"));
        Assert.NotEqual(code, LicenseValidator.GenerateDeactivationCode("id", "machine-2"));
        Assert.NotEqual(code, LicenseValidator.GenerateDeactivationCode("id2", "machine-1"));
    }
}
