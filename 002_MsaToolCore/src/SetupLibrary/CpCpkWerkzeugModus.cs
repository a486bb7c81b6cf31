/*
 * Cp/Cpk tool modes with fixed values: Einzelmerkmal 1, Mehrfachwerkzeug 2.
 */
namespace MsaTool.Core.SetupLibrary;

public enum CpCpkWerkzeugModus
{

    Einzelmerkmal = 1,

    Mehrfachwerkzeug = 2,
}
