/*
 * Three rating levels for a Gage R&R rating on study variation.
 */
namespace MsaTool.Core.GageRR;

public enum GageRRStudyVarRatingCategory
{
    Good,

    Conditional,

    NotSuitable,
}
