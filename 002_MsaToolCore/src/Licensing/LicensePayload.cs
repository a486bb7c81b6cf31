/*
 * Immutable record of the license terms that LicenseEnvelopeWriter.SerializePayload turns into the
 * signed JSON payload. Every member except CustomerReference must be set when the record is built,
 * and a missing CustomerReference is written as JSON null.
 */
namespace MsaTool.Core.Licensing;

public sealed record LicensePayload
{
    public required int SchemaVersion { get; init; }
    public required Guid LicenseId { get; init; }

    public required string Licensee { get; init; }
    public required string Product { get; init; }
    public required string Edition { get; init; }

    public required DateTimeOffset IssuedUtc { get; init; }
    public required DateOnly ValidFromDate { get; init; }
    public required DateOnly ValidThroughDate { get; init; }
    public required LicenseType LicenseType { get; init; }

    public required string InstallationId { get; init; }
    public required int MachineIdVersion { get; init; }
    public string? CustomerReference { get; init; }
}
