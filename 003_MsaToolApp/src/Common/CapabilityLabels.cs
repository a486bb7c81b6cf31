using MsaTool.Core.ProcessCapability;
using MsaTool.Core.Statistics;

namespace MsaTool.App.Common;

/// <summary>
/// Deutsche Texte der Fähigkeitsbewertung, der Normalverteilungsprüfung und der Regelkarte.
/// Werte ohne eigenen Text ergeben "-".
/// </summary>
public static class CapabilityLabels
{
    /// <summary>
    /// NotAssessable (nicht bewertbar) und ImplausibleZeroVariance (Streuung = 0) sind getrennte
    /// Urteile mit eigenem Wortlaut.
    /// </summary>
    public static string StatusText(CapabilityStatusCategory category) => category switch
    {
        CapabilityStatusCategory.NotAssessable => "NICHT BEWERTBAR",
        CapabilityStatusCategory.ImplausibleZeroVariance => "ERGEBNIS NICHT PLAUSIBEL (STREUUNG = 0) - MESSDATEN PRÜFEN",
        CapabilityStatusCategory.Unstable => "INSTABIL - FÄHIGKEITSBEWERTUNG NICHT BELASTBAR",
        CapabilityStatusCategory.LimitedAssessability => "EINGESCHRAENKT BEWERTBAR",
        CapabilityStatusCategory.Capable => "FÄHIG",
        CapabilityStatusCategory.NotCapable => "NICHT FÄHIG",
        _ => "-",
    };

    public static string MethodLabel(CapabilityMethod method) => method switch
    {
        CapabilityMethod.MachineCapability => "Maschinenfähigkeit (Cm/Cmk)",
        CapabilityMethod.ProcessPerformance => "Prozessleistung (Pp/Ppk)",
        CapabilityMethod.ProcessCapability => "Prozessfähigkeit (Cp/Cpk)",
        _ => "-",
    };

    /// <summary>
    /// Ergebnis der Normalverteilungsprüfung, angezeigt in der Spalte "Normalverteilung".
    /// </summary>
    public static string NormalityStatusText(NormalityStatus status) => status switch
    {
        NormalityStatus.NotComputable => "NICHT BESTIMMBAR",
        NormalityStatus.Confirmed => "NICHT VERWORFEN",
        NormalityStatus.NotConfirmed => "VERWORFEN",
        _ => "-",
    };

    /// <summary>
    /// p-Wert mit 3 Nachkommastellen; ergibt das denselben Text wie alpha, wird er mit 4
    /// Nachkommastellen dargestellt. Nicht berechenbar → "-".
    /// </summary>
    public static string NormalityPValueText(AndersonDarlingResult normality, double alpha = 0.05)
    {
        // Ein nicht berechenbarer Test wird als "-" statt als Zahl dargestellt.
        if (!normality.IsComputable) return "-";
        var text = normality.PValue.ToString("0.000");
        // Bei p = 0,0496 ergibt sich "0,050" wie bei alpha; mit 4 Stellen ("0,0496") ist
        // erkennbar, dass p unter alpha liegt. Beide Seiten nutzen dieselbe Kultur.
        if (text == alpha.ToString("0.000")) text = normality.PValue.ToString("0.0000");
        return text;
    }

    /// <summary>
    /// Beschreibender Stabilitätsstatus der Regelkarte.
    /// </summary>
    public static string ControlChartStatusText(bool isStable) =>
        isStable ? "STABIL (keine Sonderursachen erkennbar)" : "NICHT STABIL (Sonderursachen erkennbar)";

    /// <summary>
    /// Werte mit 4 Nachkommastellen. Ein Lauf nennt den letzten Messwert des Laufs. Unbekannte
    /// Arten ergeben einen leeren Text.
    /// </summary>
    public static string FormatViolation(ControlChartViolation v) => v.Kind switch
    {
        ControlChartViolationKind.PointOutOfLimits => $"Messwert Nr. {v.MeasurementNumber} ({v.Value:0.0000}) liegt außerhalb der Eingriffsgrenzen.",
        ControlChartViolationKind.RunOnOneSide => $"Lauf von {v.RunLength} Werten in Folge auf {(v.Side == ControlChartSide.Upper ? "oberer" : "unterer")} Seite des Mittelwerts (bis Nr. {v.MeasurementNumber}).",
        _ => "",
    };
}
