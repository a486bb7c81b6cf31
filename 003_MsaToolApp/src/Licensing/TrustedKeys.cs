/*
 * Supplies the pinned production verification keys, indexed by key id, which LicenseGateService
 * passes to LicenseValidator.Evaluate.
 */
using MsaTool.Core.Licensing;

namespace MsaTool.App.Licensing;

/// <summary>
/// Pinned production public keys used to verify license signatures.
/// </summary>
internal static class TrustedKeys
{
    /// <summary>
    /// Used both as the dictionary key and as the entry's KeyId, so the two stay in step.
    /// </summary>
    private const string ProductionKeyId = "2026-08";
    /// <summary>
    /// SubjectPublicKeyInfo in Base64, decoded once when the type initializes; an invalid string
    /// would make that initialization throw.
    /// </summary>
    private const string ProductionSpkiBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEA6TTs8mn04CF3ntddUNg/Uay6UdV+cnREGBsN8wfonmVcQL0IkT5FDUyFv/jxPy+7/rzj6nMu+KXoD5WpJvEEA==";
    /// <summary>
    /// Names ECDSA on P-256 with SHA-256 and signatures encoded as fixed-length IEEE P1363 r||s.
    /// </summary>
    private const string ProductionAlgorithm = "ECDSA-P256-SHA256-IEEEP1363";

    /// <summary>
    /// Built once and exposed read-only; it holds exactly one entry.
    /// </summary>
    public static IReadOnlyDictionary<string, TrustedKeyEntry> Production { get; } =
        new Dictionary<string, TrustedKeyEntry>
        {
            [ProductionKeyId] = new TrustedKeyEntry
            {
                KeyId = ProductionKeyId,
                PublicKeySubjectPublicKeyInfo = Convert.FromBase64String(ProductionSpkiBase64),
                ExpectedAlgorithm = ProductionAlgorithm,
            },
        };
}
