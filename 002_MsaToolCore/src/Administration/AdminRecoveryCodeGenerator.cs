using System.Security.Cryptography;
using System.Text;

namespace MsaTool.Core.Administration;

/// <summary>
/// Generiert kryptografisch zufaellige Wiederherstellungscodes. Der Code
/// besteht nur aus Grossbuchstaben und Ziffern ohne leicht verwechselbare
/// Zeichen, in drei Gruppen zu je vier Zeichen.
/// </summary>
public static class AdminRecoveryCodeGenerator
{
    /// <summary>
    /// 31 characters; I, L, O, 0 and 1 are left out as easily confused.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    private const int GroupCount = 3;
    private const int GroupLength = 4;

    public static string Generate()
    {
        StringBuilder builder = new();

        for (int gruppe = 0; gruppe < GroupCount; gruppe++)
        {
            if (gruppe > 0)
            {
                builder.Append('-');
            }

            for (int i = 0; i < GroupLength; i++)
            {
                // GetInt32 draws a uniform index, so every character is equally likely.
                int index = RandomNumberGenerator.GetInt32(Alphabet.Length);
                builder.Append(Alphabet[index]);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Normalisiert eine Nutzereingabe (Trim + Grossschreibung).
    /// </summary>
    public static string Normalize(string input) => input.Trim().ToUpperInvariant();
}
