/*
 * Carries the method choice, the subgroups and the required index into
 * AttributeCapabilityCalculator.Calculate, which copies all three into its result.
 */
using System.Collections.Generic;

namespace MsaTool.Core.AttributeCapability;

public sealed class AttributeCapabilityInput
{
    public required AttributeCapabilityMethod Method { get; init; }
    public required IReadOnlyList<AttributeCapabilitySubgroup> Subgroups { get; init; }

    /// <summary>Geforderter Mindestfaehigkeitsindex (Kpk), Standard 1.33 (=Cpk).</summary>
    public double RequiredIndex { get; init; } = 1.33;
}
