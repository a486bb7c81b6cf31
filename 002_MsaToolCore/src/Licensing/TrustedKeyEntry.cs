namespace MsaTool.Core.Licensing;

/// <summary>
/// Ein vertrauenswuerdiger oeffentlicher Signaturschluessel, nachgeschlagen ueber die keyId des
/// Lizenz-Envelopes.
/// </summary>
public sealed record TrustedKeyEntry
{
    public required string KeyId { get; init; }

    /// <summary>Oeffentlicher Schluessel als SubjectPublicKeyInfo (DER).</summary>
    public required byte[] PublicKeySubjectPublicKeyInfo { get; init; }

    /// <summary>Algorithmusname, den der Envelope angeben muss (z. B. ECDSA-P256-SHA256-IEEEP1363).</summary>
    public required string ExpectedAlgorithm { get; init; }
}
