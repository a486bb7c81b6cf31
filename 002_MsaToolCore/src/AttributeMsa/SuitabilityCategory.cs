/*
 * Three suitability levels: suitable, limited suitable and not suitable.
 */
namespace MsaTool.Core.AttributeMsa;

public enum SuitabilityCategory
{
    Suitable,

    LimitedSuitable,

    NotSuitable,
}
