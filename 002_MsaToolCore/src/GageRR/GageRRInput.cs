namespace MsaTool.Core.GageRR;

/// <summary>One measured value of a Gage R&amp;R study.</summary>
public sealed class GageRRMeasurement
{
    /// <summary>
    /// Part, operator and repetition numbers are 1-based and must not exceed the matching count.
    /// The calculator rejects any others.
    /// </summary>
    public required int PartNumber { get; init; }
    public required int OperatorNumber { get; init; }
    public required int Repetition { get; init; }
    public required double Value { get; init; }
}

/// <summary>
/// Study setup and measuring data of a Gage R&amp;R study. The measurement plan follows a
/// crossed study design: every operator measures every part for every repetition.
/// </summary>
public sealed class GageRRInput
{
    /// <summary>Measurement values; expected count is PartCount x OperatorCount x RepetitionCount.</summary>
    public required IReadOnlyList<GageRRMeasurement> Measurements { get; init; }

    /// <summary>
    /// Each count must be at least 2, and Measurements must hold exactly their product.
    /// </summary>
    public required int PartCount { get; init; }
    public required int OperatorCount { get; init; }
    public required int RepetitionCount { get; init; }

    /// <summary>Tolerance/specification span (USL - LSL) in product measurement units; 0 disables the tolerance scale.</summary>
    public double Tolerance { get; init; }

    /// <summary>Significance level for the interaction term pooling decision (default 0.05).</summary>
    public double Alpha { get; init; } = 0.05d;
}
