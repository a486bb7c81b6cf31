/*
 * Turns attribute MSA result categories into German labels and builds the narrative for the
 * suitability assessment. SuitabilityNarrative formats overall agreement, repeatability and kappa.
 * It then picks one of three paragraphs: fully good, critical, or limited suitability as the
 * fallback. In the last two it appends the anomaly sentence that DescribeAnomalies builds from the
 * per-part rows, using the caller's function to turn operator numbers into names.
 */
using System.Linq;
using MsaTool.Core.AttributeMsa;

namespace MsaTool.App.Common;

/// <summary>
/// Each label method maps its enum with a switch and returns "-" for any value it does not list.
/// </summary>
public static class AttributeMsaLabels
{
    public static string AgreementText(AgreementCategory category) => category switch
    {
        AgreementCategory.VeryGood => "Sehr gute Übereinstimmung",
        AgreementCategory.Good => "Gute Übereinstimmung",
        AgreementCategory.NeedsImprovement => "Verbesserungsbedarf",
        _ => "-",
    };

    public static string RepeatabilityText(RepeatabilityCategory category) => category switch
    {
        RepeatabilityCategory.Stable => "Stabil",
        RepeatabilityCategory.LimitedStable => "Eingeschränkt stabil",
        RepeatabilityCategory.Unstable => "Instabil",
        _ => "-",
    };

    /// <summary>
    /// NotDeterminable is worded as "no variation in the data" and is kept apart from the
    /// acceptability grades.
    /// </summary>
    public static string KappaText(KappaCategory category) => category switch
    {
        KappaCategory.NotDeterminable => "nicht bestimmbar (keine Streuung in den Daten)",
        KappaCategory.VeryGood => "Sehr gute Übereinstimmung (Kappa)",
        KappaCategory.ConditionallyAcceptable => "Bedingt akzeptabel (Kappa)",
        KappaCategory.NotAcceptable => "Nicht akzeptabel (Kappa)",
        _ => "-",
    };

    public static string SuitabilityText(SuitabilityCategory category) => category switch
    {
        SuitabilityCategory.Suitable => "Messsystem geeignet",
        SuitabilityCategory.NotSuitable => "Messsystem nicht geeignet",
        SuitabilityCategory.LimitedSuitable => "Messsystem eingeschränkt geeignet",
        _ => "-",
    };

    // Gesamtstatus-Text; entspricht dem Text der Eignungsbewertung.
    public static string OverallStatusText(AttributeMsaResult result)
        => SuitabilityText(result.Suitability);
}

/// <summary>Fachliche Aussage und automatische Erlaeuterung der Eignungsbewertung.</summary>
public static class AttributeMsaNarrative
{
    /// <summary>Nennt je auffaelligem Pruefobjekt die beteiligten Pruefer und die Art der Abweichung;
    /// leer, wenn keine Auffaelligkeiten vorliegen.</summary>
    public static string DescribeAnomalies(AttributeMsaResult result, Func<int, string> appraiserDisplayName)
    {
        // Keeps only rows whose repetitions disagree or whose rating differs from the reference,
        // then groups them by part so each part is reported once, in ascending part number.
        var groups = result.PartRows
            .Where(r => !r.IsSelfConsistent || !r.MatchesReference)
            .GroupBy(r => r.PartNumber)
            .OrderBy(g => g.Key)
            .ToList();

        // The empty string is the "nothing found" signal; SuitabilityNarrative tests its Length to
        // decide whether to append a sentence.
        if (groups.Count == 0) return "";

        var parts = groups.Select(group =>
        {
            // Distinct works on the display names, so an operator with several rows for the part,
            // or two operators with the same name, appear once, in order of first occurrence.
            var who = string.Join(", ", group.Select(r => appraiserDisplayName(r.OperatorNumber)).Distinct());
            var anySelf = group.Any(r => !r.IsSelfConsistent);
            var anyRef = group.Any(r => !r.MatchesReference);
            // Self-consistency and reference findings are combined per part. For example, part 3
            // with one row not repeatable and another off-reference gets the combined wording.
            var kind = anySelf && anyRef ? "abweichende und nicht wiederholbare Bewertungen"
                     : anySelf ? "nicht wiederholbare Bewertungen (die Wiederholungen stimmen nicht überein)"
                     : anyRef ? "von der Referenz abweichende Bewertungen"
                     : "Auffälligkeiten";
            // Gives entries such as "Prüfobjekt 3 (A, B): ...", with the part number taken from
            // the group key.
            return $"Prüfobjekt {group.Key} ({who}): {kind}";
        });

        // Entries are joined with "; " and closed with a single period, yielding one sentence.
        return "Auffällig: " + string.Join("; ", parts) + ".";
    }

    /// <summary>Aussage und Erlaeuterung der Eignungsbewertung; Auffaelligkeits-Satz aus <see cref="DescribeAnomalies"/>.</summary>
    public static string SuitabilityNarrative(AttributeMsaResult result, Func<int, string> appraiserDisplayName)
    {
        // The custom "0%" format multiplies by 100 and drops decimals, so the results hold
        // fractions: 0.87 becomes "87%".
        var agreement = result.OverallAgreementPercent.ToString("0%");
        var repeatability = result.OverallRepeatabilityPercent.ToString("0%");
        // A missing kappa is printed as "n/a"; otherwise three decimals are used, with the decimal
        // separator taken from the current culture.
        var kappa = result.OverallKappaVsReference.HasValue
            ? result.OverallKappaVsReference.Value.ToString("0.000")
            : "n/a";
        var kappaCategory = AttributeMsaLabels.KappaText(result.KappaCategory);
        var anomaly = DescribeAnomalies(result, appraiserDisplayName);
        // The leading space lets the sentence follow the previous period directly; with no
        // anomalies nothing is inserted.
        var anomalySentence = anomaly.Length > 0 ? " " + anomaly : "";

        // Checked before IsCritical, so a result flagged both ways gets the fully-good text, which
        // never mentions anomalies.
        if (result.IsFullyGood)
        {
            return $"Das Messsystem erfüllt die Anforderungen gemäß AIAG MSA Type 3 in vollem Umfang. " +
                   $"Die Gesamtübereinstimmung beträgt {agreement}, die Gesamtwiederholbarkeit {repeatability}, " +
                   $"der Kappa-Wert {kappa} wird als {kappaCategory} eingestuft. " +
                   $"Das Prüfmittel kann uneingeschränkt für Serienprüfungen eingesetzt werden.";
        }

        // The critical text states that no release for series inspection exists and embeds the
        // anomaly sentence after the kappa rating.
        if (result.IsCritical)
        {
            return $"Das Messsystem erfüllt die Anforderungen gemäß AIAG MSA Type 3 nicht. " +
                   $"Die Gesamtübereinstimmung beträgt {agreement}, die Gesamtwiederholbarkeit {repeatability}, " +
                   $"der Kappa-Wert {kappa} wird als {kappaCategory} eingestuft.{anomalySentence} " +
                   $"Es liegt keine Freigabe für Serienprüfungen vor - das Prüfmittel muss vor dem Einsatz überarbeitet " +
                   $"bzw. die Ursache der Abweichung analysiert werden.";
        }

        // Every result that is neither fully good nor critical lands here, including the demand
        // for release by the QM manager.
        return $"Gesamtbewertung: Messsystem eingeschränkt geeignet. " +
               $"Die Gesamtübereinstimmung beträgt {agreement}, die Gesamtwiederholbarkeit {repeatability}. " +
               $"Der Kappa-Wert von {kappa} wird gemäß den hinterlegten Bewertungskriterien als {kappaCategory} eingestuft.{anomalySentence} " +
               $"Vor dem uneingeschränkten Einsatz für Serienprüfungen sind die Abweichungen zu prüfen und geeignete " +
               $"Maßnahmen festzulegen. Die Verwendung bedarf der Freigabe durch den QM-Verantwortlichen.";
    }
}
