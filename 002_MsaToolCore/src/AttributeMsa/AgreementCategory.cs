/*
 * Three rating levels for agreement, from very good to needs improvement.
 */
namespace MsaTool.Core.AttributeMsa;

public enum AgreementCategory
{
    VeryGood,

    Good,

    NeedsImprovement,
}
