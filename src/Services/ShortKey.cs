using System.Security.Cryptography;
using System.Text;

namespace ArtworkFixPro.Services;

/// <summary>
/// Short per-machine keys: AFP followed by 20 Crockford-Base32 characters.
///
/// The 20 characters carry 100 bits. The low 80 bits are the first 10 bytes of an HMAC over
/// prefix, machine, expiry day count and type; the top 20 bits hold the expiry day count
/// (16 bits) and the type (4 bits), XOR-masked with 20 bits of a SHA-256 over that tag.
/// </summary>
public static class ShortKey
{
    public const string Prefix = "AFP";
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";   // no I, L, O, U

    /// <summary>Is this what a short key looks like?</summary>
    public static bool LooksShort(string key) => Normalise(key, Prefix) is not null;

    /// <summary>Fold a typed code down to plain characters, undoing the usual slips.</summary>
    private static string? Normalise(string key, string prefix)
    {
        var s = new StringBuilder();
        foreach (char c in key.ToUpperInvariant())
        {
            // Spaces, dashes and underscores between groups don't count.
            if (char.IsWhiteSpace(c) || c == '-' || c == '–' || c == '—' || c == '_')
                continue;
            s.Append(c);
        }
        string t = s.ToString();
        if (!t.StartsWith(prefix, StringComparison.Ordinal)) return null;
        string body = t[prefix.Length..]
            .Replace('O', '0').Replace('I', '1').Replace('L', '1');   // classic human misreads
        // 20 characters at 5 bits each give exactly 100 bits: 80 for the tag and 20 for the masked
        // expiry and type.
        if (body.Length != 20) return null;
        foreach (char c in body)
            if (c is not (>= '0' and <= '9') and not (>= 'A' and <= 'Z')) return null;
        return body;
    }

    // 20 bits of a SHA-256 over the tag, used to mask the expiry day count and the type.
    private static int Mask20(byte[] tag)
    {
        byte[] h = SHA256.HashData(tag);
        // Takes h[0], h[1] and the high nibble of h[2]. For example, bytes AB CD EF give 0xABCDE.
        return ((h[0] << 12) | (h[1] << 4) | (h[2] >> 4)) & 0xFFFFF;
    }

    /// <summary>The first 10 bytes (80 bits) of HMAC(prefix|machine|expiryDays|type)</summary>
    public static byte[] TagFor(byte[] secret, string prefix, string machineId,
                                int expiryDays, int type)
    {
        // Each field is joined with '|', so machine, days and type are all bound into the tag;
        // changing the format makes every issued key fail.
        string material = $"{prefix}|{machineId}|{expiryDays}|{type}";
        byte[] full = HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(material));
        return full[..10];
    }

    /// <summary>
    /// Check a code for this machine. Wrong code → WrongMachine; stale on the calendar → Expired.
    /// </summary>
    public static KeyResult Verify(string key, string machineId, byte[] secret,
                                   DateTime utcNow, out string expires)
    {
        expires = "";
        string? clean = Normalise(key, Prefix);
        if (clean is null) return KeyResult.Malformed;

        // read back out to ten bytes
        UInt128 acc = 0;
        foreach (char c in clean)
        {
            int v = Alphabet.IndexOf(c);
            if (v < 0) return KeyResult.Malformed;
            // 20 rounds of 5 bits fill 100 bits, which fits in UInt128. After the loop below
            // removes 80 bits, acc holds only the top 20.
            acc = (acc << 5) | (uint)v;
        }
        var raw = new byte[10];
        for (int i = 9; i >= 0; i--) { raw[i] = (byte)(acc & 0xFF); acc >>= 8; }

        // The top 20 bits, unmasked, hold the expiry day count and the type.
        int mask = ((int)(uint)acc ^ Mask20(raw)) & 0xFFFFF;
        int days = mask >> 4, type = mask & 0xF;
        // The machine id is upper-cased so it matches whatever casing the key was issued with; the
        // issuer must upper-case it the same way.
        var expect = TagFor(secret, Prefix, machineId.ToUpperInvariant(), days, type);
        // The comparison runs in constant time, so its timing does not reveal how many leading tag
        // bytes matched.
        if (!CryptographicOperations.FixedTimeEquals(expect, raw))
            return KeyResult.WrongMachine;          // Or it's a tampered code.

        // Zero days means the key never expires. Otherwise day 1 is the epoch, so days = 32
        // expires on 2026-02-01.
        if (days != 0)                              // Day 1 is 2026-01-01.
        {
            DateTime exp = Epoch.AddDays(days - 1);
            expires = exp.ToString("yyyy-MM-dd");
            // The key is valid through the whole expiry day in UTC and stops at midnight after it.
            if (exp.AddDays(1) <= utcNow)
                return KeyResult.Expired;
        }
        return KeyResult.Ok;
    }

    private static readonly DateTime Epoch = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
}
