/*
 * Basis for a Gage R&R rating: tolerance or study variation.
 */
namespace MsaTool.Core.GageRR;

public enum GageRRRatingBasis
{
    Tolerance,

    StudyVar,
}
