/*
 * Kappa rating levels, with a separate value for Kappa not determinable.
 */
namespace MsaTool.Core.AttributeMsa;

public enum KappaCategory
{
    NotDeterminable,

    VeryGood,

    ConditionallyAcceptable,

    NotAcceptable,
}
