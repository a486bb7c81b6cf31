/*
 * Holds fixed values for license envelopes: the algorithm label that the envelope writer stamps
 * into each envelope, plus signature and size bounds, field length caps, expiry warning thresholds
 * and the set of accepted editions.
 */
namespace MsaTool.Core.Licensing;

public static class LicenseConstants
{
    public const string ProductName = "QM-Toolbox";
    public const int MaxSupportedFormatVersion = 1;
    public const string ExpectedAlgorithm = "ECDSA-P256-SHA256-IEEEP1363";

    /// <summary>
    /// A P-256 signature in IEEE P1363 form is r and s as two 32-byte integers joined, giving 64
    /// bytes.
    /// </summary>
    public const int SignatureLengthBytes = 64;
    public const int MaxEnvelopeFileSizeBytes = 16 * 1024;
    public const int MaxPayloadSizeBytes = 8 * 1024;

    public const int MaxLicenseeLength = 200;
    public const int MaxCustomerReferenceLength = 200;
    public const int MaxProductLength = 100;
    public const int MaxEditionLength = 40;
    public const int MaxKeyIdLength = 64;
    public const int MaxAlgorithmLength = 64;
    public const int MaxInstallationIdLength = 64;

    public const int MonthlyWarningThresholdDays = 8;
    public const int AnnualWarningThresholdDays = 21;
    public const int MaxValidityDaySpanDays = 800;

    public static readonly IReadOnlySet<string> SupportedEditions = new HashSet<string>
    {
        "Standard"
    };
}
