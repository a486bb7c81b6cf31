/*
 * Series tool modes with fixed values: Einzelmerkmal 1, Mehrfachwerkzeug 2.
 */
namespace MsaTool.Core.SeriesCapability;

public enum SeriesWerkzeugModus
{

    Einzelmerkmal = 1,

    Mehrfachwerkzeug = 2,
}
