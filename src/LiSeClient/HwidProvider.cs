/*
 * Derives a machine identifier. It reads the registry MachineGuid, falls back to the machine name,
 * then trims and upper-cases the value. It returns the SHA-256 hash as 64 uppercase hex
 * characters.
 */
using System;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace AutoBak2.LiSeClient;

public static class HwidProvider
{
    public static string GetHwid()
    {
        var guid =
            (string?)Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                "MachineGuid",
                null
            );

        guid ??= Environment.MachineName;

        var normalized = guid.Trim().ToUpperInvariant();

        using var sha = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(normalized);
        var hash = sha.ComputeHash(bytes);

        return Convert.ToHexString(hash);
    }
}
