using Microsoft.Win32;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace WASenderPro.License;

/// <summary>Derives a stable, hashed machine identifier from the Windows MachineGuid.
/// The raw GUID never leaves the device.</summary>
[SupportedOSPlatform("windows")]
public static class MachineFingerprint
{
    /// <summary>Returns a 32-hex-character fingerprint unique to this machine.</summary>
    public static string Get()
    {
        // The machine name is the fallback when the registry value is absent or unreadable, so
        // renaming the machine then changes the fingerprint.
        string raw = GetMachineGuid() ?? Environment.MachineName;
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("WASenderPro|" + raw));
        // 32 hex characters are the first 16 of the 32 hash bytes.
        return Convert.ToHexString(hash)[..32];
    }

    private static string? GetMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch { return null; }
    }
}
