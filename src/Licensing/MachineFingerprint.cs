using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace InstallerStudio.Core.Licensing;

/// <summary>
/// Identifies this machine for activation codes.
/// </summary>
public static class MachineFingerprint
{
    /// <summary>
    /// A digest of the machine's name, OS, architecture and processor count, so the same machine
    /// always gives the same fingerprint.
    /// </summary>
    public static string Generate()
    {
        var identity = string.Join("|",
            Environment.MachineName,
            Environment.OSVersion.Platform,
            RuntimeInformation.OSArchitecture,
            Environment.ProcessorCount);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(identity));
        return Convert.ToHexString(hash, 0, 16);
    }
}
