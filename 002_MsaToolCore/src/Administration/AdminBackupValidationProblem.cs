/*
 * Outcomes a backup archive check can report; Keines means no problem found.
 */
namespace MsaTool.Core.Administration;

public enum AdminBackupValidationProblem
{
    Keines,
    UnbekannteHerkunft,
    NichtUnterstuetzteStrukturversion,
    UnsichererZipPfad,
    PruefsummeStimmtNichtUeberein,
    DateiFehltImArchiv,
}
