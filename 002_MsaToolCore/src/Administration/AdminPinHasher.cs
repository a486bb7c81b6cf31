/*
 * Derives the PIN hash with PBKDF2-HMAC-SHA256 and a fresh random salt. The salt and iteration
 * count are stored with the hash so that Verify can derive it again with the same parameters.
 */
using System.Security.Cryptography;

namespace MsaTool.Core.Administration;

/// <summary>
/// Verwaltungs-PIN per PBKDF2-HMAC-SHA256 mit zufaelligem Salt.
/// </summary>
public static class AdminPinHasher
{
    private const int DefaultIterations = 200000;
    private const int SaltLengthBytes = 16;
    private const int HashLengthBytes = 32;

    public static AdminPinHash Hash(string pin)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(SaltLengthBytes);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(pin, salt, DefaultIterations, HashAlgorithmName.SHA256, HashLengthBytes);

        return new AdminPinHash
        {
            Hash = hash,
            Salt = salt,
            Iterations = DefaultIterations,
        };
    }

    public static bool Verify(string pin, AdminPinHash stored)
    {
        // Takes the stored iterations and hash length, not the current constants, so hashes saved
        // with other parameters still verify. FixedTimeEquals keeps the comparison time
        // independent of where the bytes differ.
        byte[] derived = Rfc2898DeriveBytes.Pbkdf2(pin, stored.Salt, stored.Iterations, HashAlgorithmName.SHA256, stored.Hash.Length);
        return CryptographicOperations.FixedTimeEquals(derived, stored.Hash);
    }
}
