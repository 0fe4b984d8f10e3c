using System.Text;
using static System.Security.Cryptography.RandomNumberGenerator;

namespace Guardian.Core;

/// <summary>The recovery code's format: capital letters and digits, with the
/// two ambiguous pairs (O/0, I/1) removed.</summary>
public static class RecoveryCode
{
    /// <summary>
    /// With 32 symbols, GetInt32 picks each one uniformly at 5 bits apiece. The default 16 symbols
    /// carry 80 bits.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // 32, no O/0, I/1

    /// <summary>A fresh code, by default four groups of four joined by dashes.</summary>
    public static string Generate(int groups = 4, int groupLen = 4)
    {
        var sb = new StringBuilder();
        for (var g = 0; g < groups; g++)
        {
            if (g > 0)
            {
                sb.Append('-');
            }

            for (var i = 0; i < groupLen; i++)
            {
                sb.Append(Alphabet[GetInt32(Alphabet.Length)]);
            }
        }

        return sb.ToString();
    }

    /// <summary>The code upper-cased with only letters and digits kept, so case,
    /// dashes and spaces all come back equal.</summary>
    public static string Normalize(string input)
    {
        var sb = new StringBuilder();
        var upper = input.ToUpperInvariant();
        foreach (var ch in upper)
        {
            // Any Unicode letter or digit is kept, not only characters from Alphabet.
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(ch);
            }
        }

        return sb.ToString();
    }
}
