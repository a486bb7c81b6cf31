/*
 * Normality test outcome: not computable, confirmed, or not confirmed.
 */
namespace MsaTool.Core.Statistics;

public enum NormalityStatus
{
    NotComputable,

    Confirmed,

    NotConfirmed,
}
