namespace MsaTool.Core.Administration;

/// <summary>
/// Persistierte Repraesentation des Verwaltungs-PINs. Niemals im Klartext
/// ablegen - nur Salt, Iterationen und das PBKDF2-Ergebnis.
/// </summary>
public sealed record AdminPinHash
{
    public required byte[] Hash { get; init; }
    public required byte[] Salt { get; init; }
    /// <summary>
    /// Kept per hash so verification reuses the count it was created with.
    /// </summary>
    public required int Iterations { get; init; }
}
