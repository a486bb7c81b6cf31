/*
 * Three Gage R&R rating levels: capable, conditionally capable, not capable.
 */
namespace MsaTool.Core.GageRR;

public enum GageRRRatingCategory
{
    Capable,

    ConditionallyCapable,

    NotCapable,
}
