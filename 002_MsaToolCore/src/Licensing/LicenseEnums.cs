/*
 * License check outcomes, from no license or corrupt file through signature, machine and clock
 * problems to valid, plus monthly or annual terms.
 */
namespace MsaTool.Core.Licensing;

public enum LicenseStatus
{
    NoLicense,

    CorruptFile,

    FormatVersionTooNew,

    UnknownKey,

    InvalidSignature,

    WrongProduct,

    UnsupportedEdition,

    WrongMachine,

    ClockTampered,

    ClockRecoveryRequired,

    Expired,

    ValidExpiringSoon,

    Valid,
}

public enum LicenseType
{
    Monthly,

    Annual,
}
