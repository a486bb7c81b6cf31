/*
 * Results of raising a counter: raised, unchanged, too low, invalid.
 */
namespace MsaTool.Core.DataStorage;

public enum CounterRaiseOutcome
{
    Raised,

    Unchanged,

    TooLow,

    Invalid,
}
