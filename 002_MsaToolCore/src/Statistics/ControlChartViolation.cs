namespace MsaTool.Core.Statistics;

/// <summary>
/// Eine Verletzung in der Einzelwert-Regelkarte.
/// </summary>
public sealed record ControlChartViolation
{
    public required ControlChartViolationKind Kind { get; init; }

    /// <summary>
    /// 1-based; for a run it names the last point of the run.
    /// </summary>
    public required int MeasurementNumber { get; init; }

    /// <summary>
    /// The measured value for a point out of limits; null for a run.
    /// </summary>
    public double? Value { get; init; }

    public required ControlChartSide Side { get; init; }

    public int? RunLength { get; init; }
}
