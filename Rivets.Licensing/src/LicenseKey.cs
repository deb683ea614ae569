using System.Text;

namespace Rivets.Licensing;

/// <summary>
/// Checksum for human-readable license keys.
///
/// Keys look like RVTS-XXXXX-XXXXX-XXXXX-XXXXX (19 random characters + 1 checksum character), using an
/// alphabet with no look-alikes, so a key can be read aloud or copied from a photo of a receipt
/// without retyping mistakes. The checksum lets the app reject a mistyped key before it
/// does a network round-trip.
/// </summary>
public static class LicenseKey
{
    /// <summary>Characters keys are made of.</summary>
    public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static string Normalize(string key)
    {
        var sb = new StringBuilder();
        foreach (char c in key.ToUpperInvariant())
        {
            char mapped = c switch { 'I' or 'L' => '1', 'O' => '0', _ => c };
            if (char.IsAsciiLetterOrDigit(mapped)) sb.Append(mapped);
        }
        string raw = sb.ToString();
        // The prefix is optional in input and is stripped so that 20 key characters remain.
        if (raw.StartsWith("RVTS", StringComparison.Ordinal)) raw = raw[4..];
        // Any other length is returned nearly raw, and IsWellFormed then rejects it.
        if (raw.Length != 20) return key.Trim().ToUpperInvariant();
        return $"RVTS-{raw[..5]}-{raw[5..10]}-{raw[10..15]}-{raw[15..]}";
    }

    public static bool IsWellFormed(string key)
    {
        // 28 = "RVTS-" (5) + four groups of 5 + 3 dashes.
        if (key.Length != 28 || !key.StartsWith("RVTS-", StringComparison.Ordinal)) return false;
        string raw = key[5..].Replace("-", "");
        if (raw.Length != 20 || raw.Any(c => !Alphabet.Contains(c))) return false;
        int sum = 0;
        // Base-31 running sum of the 19 alphabet indices, mod 1,000,003. The check character is
        // Alphabet[sum % 30]. This must stay identical to the loop in GenerateValidKey.
        for (int i = 0; i < 19; i++)
            sum = (sum * 31 + Alphabet.IndexOf(raw[i])) % 1_000_003;
        return raw[19] == Alphabet[sum % Alphabet.Length];
    }

    /// <summary>Build a valid key from 19 random characters (for tests and tooling).</summary>
    public static string GenerateValidKey(string seed19)
    {
        if (seed19.Length != 19 || seed19.Any(c => !Alphabet.Contains(c)))
            throw new ArgumentException("Seed must be 19 characters from the Rivets alphabet.", nameof(seed19));
        int sum = 0;
        for (int i = 0; i < 19; i++)
            sum = (sum * 31 + Alphabet.IndexOf(seed19[i])) % 1_000_003;
        string raw = seed19 + Alphabet[sum % Alphabet.Length];
        return $"RVTS-{raw[..5]}-{raw[5..10]}-{raw[10..15]}-{raw[15..]}";
    }
}
