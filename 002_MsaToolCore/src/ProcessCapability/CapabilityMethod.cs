/*
 * Capability study kinds with fixed integer values 1 to 3, plus the status categories a capability
 * assessment can yield.
 */
namespace MsaTool.Core.ProcessCapability;

public enum CapabilityMethod
{

    MachineCapability = 1,

    ProcessPerformance = 2,

    ProcessCapability = 3,
}

public enum CapabilityStatusCategory
{
    NotAssessable,

    ImplausibleZeroVariance,

    Unstable,

    LimitedAssessability,

    Capable,

    NotCapable,
}
