/*
 * Carries the outcome of raising a counter together with the counter's current value.
 */
namespace MsaTool.Core.DataStorage;

public sealed record CounterRaiseResult(CounterRaiseOutcome Outcome, long Current);
