/*
 * Maps attribute control chart stability results to German display text: a status category becomes
 * a one-line verdict, and each rule violation becomes a sentence naming the subgroup and the value
 * or run it concerns.
 */
using MsaTool.Core.AttributeCapability;
using MsaTool.Core.Statistics;

namespace MsaTool.App.Common;

/// <summary>Deutsche Bezeichnungen der Stabilitätsbewertung und ihrer Erkenntnisse.</summary>
public static class AttributeControlChartLabels
{
    /// <summary>
    /// Degenerate categories get their own wording, because with all subgroups at zero defects or
    /// all defective no stability statement is possible; any unmapped category shows "-".
    /// </summary>
    public static string StatusText(AttributeControlChartStatusCategory category) => category switch
    {
        AttributeControlChartStatusCategory.Unstable => "NICHT STABIL (Sonderursachen erkennbar)",
        AttributeControlChartStatusCategory.DegenerateAllGood => "Stabilität nicht separat bewertbar - in allen Untergruppen wurden 0 Fehler beobachtet.",
        AttributeControlChartStatusCategory.DegenerateAllDefective => "Stabilität nicht separat bewertbar - in allen Untergruppen wurden ausschließlich fehlerhafte Teile beobachtet.",
        AttributeControlChartStatusCategory.Stable => "STABIL (keine Sonderursachen erkennbar)",
        _ => "-",
    };

    /// <summary>
    /// An out-of-limits point prints its value with four decimals (0.125 shows as "0.1250"); for a
    /// run, SubgroupNumber is the run's last subgroup; any other kind yields an empty string.
    /// </summary>
    public static string FormatViolation(AttributeControlChartViolation v) => v.Kind switch
    {
        AttributeControlChartViolationKind.PointOutOfLimits =>
            $"Subgruppe \"{v.SubgroupLabel}\" (Nr. {v.SubgroupNumber}): Wert {v.Value:0.0000} liegt außerhalb der Eingriffsgrenzen.",
        AttributeControlChartViolationKind.RunOnOneSide =>
            $"Lauf von {v.RunLength} Subgruppen in Folge auf {(v.Side == ControlChartSide.Upper ? "oberer" : "unterer")} Seite der Mittellinie (bis Nr. {v.SubgroupNumber}).",
        _ => "",
    };
}
