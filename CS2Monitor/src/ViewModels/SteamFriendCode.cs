using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using CS2Monitor.Services.Steam;

namespace CS2Monitor.ViewModels;

/// <summary>
/// The friend code CS2 shows for an account, such as SUCVS-FADA: the account id's nibbles
/// interleaved with bits of an MD5 check, written in 5-bit letters of an alphabet without the
/// look-alike characters.
/// </summary>
public static class SteamFriendCode
{
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>The code of an individual account's SteamID64, or "" for any other text.</summary>
    public static string Generate(string steamId64)
    {
        var accountId = SteamId.ToAccountId32(steamId64);
        if (accountId == 0) return string.Empty;

        // The check is the MD5 of the account id with "CSGO" above it, little-endian.
        Span<byte> seed = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(seed, 0x4353474F_00000000UL | accountId);
        var check = BinaryPrimitives.ReadUInt32LittleEndian(MD5.HashData(seed));
        ulong packed = 0;
        for (var i = 0; i < 8; i++)
        {
            var shifted = (packed << 4) | ((accountId >> (4 * i)) & 0xF);
            packed = ((packed >> 28) << 32) | shifted;
            packed = ((packed >> 31) << 32) | (shifted << 1) | ((check >> i) & 1);
        }
        packed = BinaryPrimitives.ReverseEndianness(packed);

        // Thirteen letters in groups of 4, 5 and 4; the first group is always AAAA and is dropped.
        var code = new StringBuilder();
        for (var i = 0; i < 13; i++)
        {
            if (i is 4 or 9) code.Append('-');
            code.Append(Alphabet[(int)(packed & 31)]);
            packed >>= 5;
        }
        return code.ToString(5, 10);
    }
}
