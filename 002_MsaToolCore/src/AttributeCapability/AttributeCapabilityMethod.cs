/*
 * Two calculation methods for attribute capability: Binomial and Poisson.
 */
namespace MsaTool.Core.AttributeCapability;

public enum AttributeCapabilityMethod
{
    Binomial,

    Poisson,
}
