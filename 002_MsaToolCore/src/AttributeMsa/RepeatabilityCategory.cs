/*
 * Three repeatability levels: stable, limited stable and unstable.
 */
namespace MsaTool.Core.AttributeMsa;

public enum RepeatabilityCategory
{
    Stable,

    LimitedStable,

    Unstable,
}
