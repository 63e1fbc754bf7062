/*
 * Runs MsiBuilder.Build with two external tools it launches: a signtool that signs the package
 * with a throwaway certificate, and MakeSfxCA, which packs a managed custom action into a
 * self-extracting binary. The signing tests check the log, verify the signature with osslsigncode
 * and look for the DigitalSignature stream. The custom-action tests check the CustomAction,
 * sequence and Binary rows and unpack the binary. A missing signtool makes MsiSigner.Sign return
 * false with an error line, and missing WiX tools leave the action out of a package that is
 * otherwise built.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using InstallerStudio.Core.Building;
using InstallerStudio.Core.Models;

namespace InstallerStudio.Core.Tests;

/// <summary>
/// Signing through the signtool stand-in and ManagedCode custom actions through the MakeSfxCA
/// stand-in, run by MsiBuilder.Build.
/// </summary>
public class ToolStandInTests
{
    /// <summary>
    /// The PFX is always protected with "right password", while password is what the config hands
    /// to signtool, so any other value gives a mismatch. The certificate is valid from a day before
    /// now to a day after.
    /// </summary>
    private static (BuildConfig Config, string CertificatePem) SigningConfig(TempDir dir, string password)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Test Signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var pfx = Path.Combine(dir.Path, "signer.pfx");
        File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx, "right password"));
        var pem = Path.Combine(dir.Path, "signer.pem");
        // The PEM copy of the self-signed certificate serves as the CA file for osslsigncode.
        File.WriteAllText(pem, certificate.ExportCertificatePem());

        var config = dir.Config();
        config.EnableSigning = true;
        config.SigningPfxPath = pfx;
        config.SigningPfxPassword = password;
        config.SigningDescription = "Test App";
        // The signtool file is expected in the test output folder, beside the test assembly.
        config.SignToolPath = Path.Combine(AppContext.BaseDirectory, "signtool");
        return (config, pem);
    }

    [Fact]
    public void Signing_with_a_pfx_signs_the_msi_and_masks_the_password_in_the_log()
    {
        using var dir = new TempDir();
        var (config, pem) = SigningConfig(dir, "right password");

        var log = new MsiBuilder().Log(config);

        // The logged command shows /p **** where the password goes, and no log line contains the
        // password itself.
        Assert.Contains(log, l => l.StartsWith("  Command: signtool sign /fd sha256 /f ") && l.Contains(" /p **** /d Test App "));
        Assert.DoesNotContain(log, l => l.Contains("right password"));
        Assert.Contains("  Code signing succeeded.", log);
        // Verification against the certificate and the presence of the DigitalSignature stream
        // both show that the signature is inside the msi.
        Assert.Contains("Subject: /CN=Test Signer", Tools.Run("osslsigncode", "verify", "-CAfile", pem, "-in", config.OutputMsiPath));
        Assert.Contains("DigitalSignature", Tools.Run("msiinfo", "streams", config.OutputMsiPath));
    }

    [Fact]
    public void A_wrong_password_fails_the_build_and_leaves_the_unsigned_msi()
    {
        using var dir = new TempDir();
        var (config, _) = SigningConfig(dir, "wrong password");

        var ex = Assert.Throws<InvalidOperationException>(() => new MsiBuilder().Log(config));

        Assert.StartsWith("Code signing failed", ex.Message);
        // The package written before signing stays in place with all four files, only unsigned.
        Assert.Equal(4, Tools.Rows(config.OutputMsiPath, "File").Count);
        Assert.DoesNotContain("DigitalSignature", Tools.Run("msiinfo", "streams", config.OutputMsiPath));
    }

    [Fact]
    public void Without_a_signtool_signing_reports_it_missing()
    {
        var log = new List<string>();

        // With SignToolPath unset, no signtool is found, so Sign returns false and logs exactly
        // one line.
        Assert.False(new MsiSigner().Sign("x.msi", new BuildConfig { EnableSigning = true, SigningPfxPath = "x.pfx" }, log.Add));
        Assert.StartsWith("ERROR: signtool.exe not found", log.Single());
    }

    /// <summary>
    /// This builds a deferred managed action timed after InstallFiles, whose Target names the entry
    /// point written into the generated config.
    /// </summary>
    private static CustomAction ManagedAction(string source) => new()
    {
        Name = "Managed", Type = CustomActionType.ManagedCode, Source = source, Target = "Company.Actions.Run",
        Execution = CustomActionExecution.Deferred, Timing = CustomActionTiming.AfterInstallFiles,
    };

    [Fact]
    public void A_managed_custom_action_is_packaged_into_the_binary_table()
    {
        using var dir = new TempDir();
        var config = dir.Config();
        config.MakeSfxCaPath = Path.Combine(AppContext.BaseDirectory, "MakeSfxCA");
        dir.File("Actions.dll", "managed code");
        // A relative Source is found from the build's working folder.
        config.CustomActions = [ManagedAction("Actions.dll")];

        // The working folder is process-wide, so it is switched only for this build and restored
        // even if the build throws.
        var workingFolder = Environment.CurrentDirectory;
        Environment.CurrentDirectory = dir.Path;
        try { new MsiBuilder().Log(config); }
        finally { Environment.CurrentDirectory = workingFolder; }

        var msi = config.OutputMsiPath;
        // The action's source is a CA_ binary named after the action, its target is passed through
        // unchanged, and it is sequenced at 4005.
        Assert.Equal(["Managed", "3073", "CA_Managed", "Company.Actions.Run"], Tools.Row(msi, "CustomAction", "Managed"));
        Assert.Equal(["Managed", "", "4005"], Tools.Row(msi, "InstallExecuteSequence", "Managed"));
        // The Binary stream is SfxCA.dll with a cabinet appended, which holds the action assembly
        // and a CustomAction.config naming the entry point.
        var packaged = Extract(msi, "Binary.CA_Managed");
        var host = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "SfxCA.dll"));
        Assert.Equal(host, packaged[..host.Length]);
        var cab = Path.Combine(dir.Path, "payload.cab");
        File.WriteAllBytes(cab, packaged[host.Length..]);
        Tools.Run("gcab", "-x", "-C", Path.Combine(dir.Path, "cab"), cab);
        Assert.Equal("managed code", File.ReadAllText(Path.Combine(dir.Path, "cab", "Actions.dll")));
        Assert.Contains("dllEntry=\"Company.Actions.Run\"", File.ReadAllText(Path.Combine(dir.Path, "cab", "CustomAction.config")));
        // The intermediate CA_Managed files in the temp folder are removed after the build.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "CA_Managed.dll")));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "CA_Managed.config")));

        // A packaging tool that writes more to its error stream than a pipe holds, before it
        // closes its output, is read to the end rather than left blocked.
        var noisy = dir.File("noisy/MakeSfxCA", "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' e >&2\ncp \"$2\" \"$1\"\n");
        // The script must be executable for the build to start it.
        File.SetUnixFileMode(noisy, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        dir.File("noisy/SfxCA.dll", "host");
        config.MakeSfxCaPath = noisy;
        // Source is absolute here because the working folder has been restored.
        config.CustomActions = [ManagedAction(Path.Combine(dir.Path, "Actions.dll"))];
        // The build runs on a task so that a hang shows up as a failed 60-second wait instead of
        // stalling the test run.
        var build = Task.Run(() => new MsiBuilder().Log(config));
        Assert.True(build.Wait(TimeSpan.FromSeconds(60)), "the build hung on the packaging tool");
        // The tool's error output reaches the log as indented lines.
        Assert.Contains(build.Result, l => l.StartsWith("    eeee"));
        // The rebuild overwrites the same msi path, so the stream now holds the copied host.
        Assert.Equal("host", Tools.Run("msiinfo", "extract", msi, "Binary.CA_Managed"));
    }

    [Fact]
    public void Without_the_wix_tools_a_managed_action_is_logged_and_left_out()
    {
        using var dir = new TempDir();
        var config = dir.Config();
        // MakeSfxCaPath is left unset here.
        config.CustomActions = [ManagedAction(dir.File("Actions.dll"))];

        var log = new MsiBuilder().Log(config);

        Assert.Contains(log, l => l.StartsWith("  ERROR: Skipping 'Managed' — WiX tools (MakeSfxCA.exe / SfxCA.dll) not found."));
        // No CustomAction row and no CA_Managed binary are written.
        Assert.Empty(Tools.Rows(config.OutputMsiPath, "CustomAction"));
        Assert.DoesNotContain(Tools.Rows(config.OutputMsiPath, "Binary"), r => r[0] == "CA_Managed");
    }

    private static byte[] Extract(string msi, string stream)
    {
        // Reads the raw stream bytes, because Tools.Run returns decoded text with standard error
        // appended.
        using var p = Process.Start(new ProcessStartInfo("msiinfo") { ArgumentList = { "extract", msi, stream }, RedirectStandardOutput = true })!;
        using var bytes = new MemoryStream();
        p.StandardOutput.BaseStream.CopyTo(bytes);
        // Output is copied to the end before waiting, so the process cannot block on a full pipe.
        p.WaitForExit();
        return bytes.ToArray();
    }
}
