using System.Collections.Generic;
using MsaTool.Core.Licensing;

namespace MsaTool.App.En.Licensing;

/// <summary>
/// The lookup is by key id, and each dictionary key must equal the entry's KeyId.
/// </summary>
internal static class TrustedKeys
{
    // Real public keys for the QM-Toolbox English license signing key:
    // key_id 2026-08, SPKI DER Base64, algorithm ECDSA-P256-SHA256-IEEEP1363.
    public static IReadOnlyDictionary<string, TrustedKeyEntry> Production { get; } =
        new Dictionary<string, TrustedKeyEntry>
        {
            ["2026-08"] = new TrustedKeyEntry
            {
                KeyId = "2026-08",
                PublicKeySubjectPublicKeyInfo = System.Convert.FromBase64String(
                    "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEA6TTs8mn04CF3ntddUNg/Uay6UdV+cnREGBsN8wfonmVcQL0IkT5FDUyFv/jxPy+7/rzj6nMu+KXoD5WpJvEEA=="),
                ExpectedAlgorithm = "ECDSA-P256-SHA256-IEEEP1363"
            }
        };
}
