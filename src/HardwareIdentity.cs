/*
 * Derives a machine identifier from the SMBIOS system UUID. It reads the raw firmware table, walks
 * its structures to the System Information entry, and hashes a fixed prefix plus the UUID with
 * SHA-256. The result is the first 32 hex digits, lowercased, or null when any step fails.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SysaNia;

internal static class HardwareIdentity
{
    private const uint RawSmbiosProvider = 0x52534D42; // 'RSMB'

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern uint GetSystemFirmwareTable(uint signature, uint id, [Out] byte[]? buffer, uint size);

    public static string? ReadHash()
    {
        // Passing a null buffer returns the required size; sizes below 12 bytes or above 1 MiB are
        // rejected.
        uint needed = GetSystemFirmwareTable(RawSmbiosProvider, 0, null, 0);
        if (needed is < 12 or > 1024 * 1024) return null;
        var buffer = new byte[(int)needed];
        uint read = GetSystemFirmwareTable(RawSmbiosProvider, 0, buffer, needed);
        if (read is < 12 || read > needed) return null;

        // Structures start after the 8-byte raw header. The +2 step skips the double zero that
        // ends each string set.
        for (int offset = 8; offset + 4 <= read; offset += 2)
        {
            int formattedLength = buffer[offset + 1];
            if (formattedLength < 4 || offset + formattedLength > read || buffer[offset] == 127) return null;
            if (buffer[offset] == 1 && formattedLength >= 24)
            {
                var uuid = new Guid(buffer.AsSpan(offset + 8, 16).ToArray());
                if (uuid == Guid.Empty || uuid == Guid.Parse("ffffffff-ffff-ffff-ffff-ffffffffffff")) return null;
                using var sha256 = SHA256.Create();
                var value = Convert.ToHexString(sha256.ComputeHash(Encoding.UTF8.GetBytes("FOX GUARD HWID v1:" + uuid.ToString("N"))))[..32];
                return value.ToLowerInvariant();
            }
            offset += formattedLength;
            while (offset + 1 < read && (buffer[offset] != 0 || buffer[offset + 1] != 0)) offset++;
        }
        return null;
    }
}
